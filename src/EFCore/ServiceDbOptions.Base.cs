namespace BuildingBlocks.EFCore;

/// <summary>
/// The service's database settings, bound from the "ServiceDbOptions" section; unset flags count as false.
/// </summary>
public record ServiceDbOptions
{
    public string ConnectionString { get; set; } = string.Empty;
    public bool? EnableShared { get; set; }
    public bool? EnableAppsMaster { get; set; }
    public bool? ThrowIfError { get; set; }
    public bool? EnableTransferSchema { get; set; }
}
