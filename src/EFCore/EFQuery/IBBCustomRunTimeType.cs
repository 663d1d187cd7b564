namespace BuildingBlocks.EFCore.EFQuery;

/// <summary>
/// Marker for runtime-emitted row types; any property declared here is added to every emitted type.
/// </summary>
public interface IBBCustomRunTimeType;
