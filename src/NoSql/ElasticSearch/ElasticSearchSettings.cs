using System.Text;
using Elastic.Clients.Elasticsearch;
using Elastic.Transport;

namespace BuildingBlocks.NoSql.ElasticSearch;

/// <summary>
/// Configuration for connecting to an Elastic Cloud or self-managed Elasticsearch cluster.
/// </summary>
public sealed record ElasticSearchSettings
{
    public const string SectionName = "ElasticSearchSettings";

    /// <summary>
    /// Elasticsearch node URL, for example <c>http://localhost:9200</c>.
    /// </summary>
    public string Url { get; set; } = "http://localhost:9200";

    /// <summary>
    /// Optional Elasticsearch Cloud deployment identifier.
    /// When provided, authentication must be configured explicitly.
    /// </summary>
    public string? CloudId { get; set; }

    /// <summary>
    /// Basic-authentication username.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Basic-authentication password.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Elasticsearch API key. Use this instead of username/password where possible.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Optional SHA-256 certificate fingerprint for pinned TLS validation.
    /// </summary>
    public string? CertificateFingerprint { get; set; }

    /// <summary>
    /// Optional environment-neutral prefix applied to all index names,
    /// for example <c>app-staging</c>.
    /// </summary>
    public string? IndexPrefix { get; set; }

    /// <summary>
    /// Disables direct streaming in non-production diagnostics scenarios.
    /// </summary>
    public bool EnableDebugMode { get; set; }
    /// <summary>
    /// Only values above zero are applied; null, zero or negative leave the client's default
    /// timeout in place.
    /// </summary>
    public int? RequestTimeoutSeconds { get; set; }

    public ElasticsearchClient CreateClient()
    {
        // An API key wins over a username when both are set. A username with no password sends an
        // empty password.
        AuthorizationHeader? authorization = !string.IsNullOrEmpty(ApiKey)
            ? new ApiKey(ApiKey)
            : !string.IsNullOrEmpty(Username)
                ? new BasicAuthentication(Username!, Password ?? string.Empty)
                : null;

        // With a CloudId the Url is ignored, and credentials are required up front because the
        // cloud constructor takes them directly.
        ElasticsearchClientSettings settings =
            !string.IsNullOrWhiteSpace(CloudId)
                ? new ElasticsearchClientSettings(CloudId, authorization ?? throw new InvalidOperationException("Elastic Cloud requires ApiKey or Username/Password."))
                : new ElasticsearchClientSettings(new Uri(Url));

        // The cloud branch already passed the credentials to its constructor, so they are only
        // added here for a URL-based connection.
        if (string.IsNullOrWhiteSpace(CloudId) && authorization is not null)
            settings.Authentication(authorization);

        if (!string.IsNullOrWhiteSpace(CertificateFingerprint))
            settings.CertificateFingerprint(CertificateFingerprint);

        // Buffers request and response bodies so they can be inspected, which costs memory on
        // every call.
        if (EnableDebugMode)
            settings.DisableDirectStreaming();

        if (RequestTimeoutSeconds is > 0)
            settings.RequestTimeout(TimeSpan.FromSeconds(RequestTimeoutSeconds.Value));

        return new ElasticsearchClient(settings);
    }

    /// <summary>
    /// Replaces the record's generated ToString output so the password and API key print as "***"
    /// and never appear in logs.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Url = ").Append(Url);
        builder.Append(", CloudId = ").Append(CloudId);
        builder.Append(", Username = ").Append(Username);
        builder.Append(", Password = ").Append(Password is null ? null : "***");
        builder.Append(", ApiKey = ").Append(ApiKey is null ? null : "***");
        builder.Append(", CertificateFingerprint = ").Append(CertificateFingerprint);
        builder.Append(", IndexPrefix = ").Append(IndexPrefix);
        builder.Append(", EnableDebugMode = ").Append(EnableDebugMode);
        builder.Append(", RequestTimeoutSeconds = ").Append(RequestTimeoutSeconds);
        return true;
    }
}
