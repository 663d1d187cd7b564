namespace BuildingBlocks.Core;

/// <summary>
/// Replaces __TOKEN__ placeholders with service values from options and with current tenant values.
/// </summary>
public partial class ContextValueResolver : IContextValueResolver
{
}
