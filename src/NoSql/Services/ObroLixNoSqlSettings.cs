namespace BuildingBlocks.NoSql.Services;

/// <summary>
/// Document-store connection settings, bound by the host. The default connection string points at
/// example.com, which callers read as "not configured".
/// </summary>
public class ObroLixNoSqlSettings
{
    public string ConnectionString { get; set; } = "mongodb://example.com:27017";

    public string DatabaseName { get; set; } = string.Empty;
}
