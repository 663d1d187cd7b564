using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Microsoft.EntityFrameworkCore.Infrastructure;


namespace BuildingBlocks.EFCore.Migrations;

public abstract class AbstractCustomEfCoreModelSnapshot : ModelSnapshot
{
    /// <summary>
    /// Only strings that contain "__" are rewritten, and only while a migration context is set on
    /// the current async flow. Otherwise the string comes back unchanged.
    /// </summary>
    protected string ReplaceArg(string str)
    {
        if (str.Contains("__"))
        {
            if (CustomEfCoreMigrationContext.Current.Value is { } ctx)
            {
                // The tenant's "Group" custom field is passed when present, and null otherwise,
                // including when CustomFields is null.
                str = str.ReplaceTenantPropValue(ctx.Item3, ctx.Item1.Identifier, ctx.Item1.Id, ctx.Item1.CustomFields?.TryGetValue("Group", out var group) ?? false ? group : null);
            }
        }
        return str;
    }
}

static class CustomEfCoreMigrationContext
{
    /// <summary>
    /// AsyncLocal keeps the tenant context separate for each async flow, so tenants migrating in
    /// parallel do not see each other's values.
    /// </summary>
    public static System.Threading.AsyncLocal<(ApplicationTenantInfo, ServiceDbOptions, AppOptions)?> Current = new();
}
