using Finbuckle.MultiTenant.Abstractions;

namespace BuildingBlocks.LordezoTenants.Models;

/// <summary>
/// A tenant of the catalogue. Its group is the "Group" custom field, or its own Id when that is blank.
/// </summary>
public class ApplicationTenantInfo : ITenantInfo
{
    public string? Id { get; set; }
    public string? Identifier { get; set; }
    public string? Name { get; set; }
    public string? TenantId { get; set; }
    public string? ChallengeScheme { get; set; }
    public string? ConnectionString { get; set; }
    public string? OpenIdConnectAuthority { get; set; }
    public string? OpenIdConnectClientId { get; set; }
    public string? OpenIdConnectClientSecret { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime LastModified { get; set; }
    public string? LastModifiedBy { get; set; }
    public bool Frozen { get; set; }
    public bool IsAppMasterTenant { get; set; }
    public string? Logo { get; set; }
    public bool IsTenantGroupHead { get; set; }
    public Dictionary<string, string>? CustomFields { get; set; }
    public Dictionary<string, string>? SecretFields { get; set; }

    internal string? GroupId
        => CustomFields != null && CustomFields.TryGetValue("Group", out var group) && !string.IsNullOrWhiteSpace(group) ? group : Id;

    public bool IsInGroup(ApplicationTenantInfo? other)
        => other != null && (ReferenceEquals(this, other) || string.Equals(GroupId, other.GroupId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The tenant of data shared by all tenants: Id, Identifier and Name are "shared".
    /// </summary>
    public static ApplicationTenantInfo CreateDefaultSharedInstance()
        => new() { Id = "shared", Identifier = "shared", Name = "shared" };
}
