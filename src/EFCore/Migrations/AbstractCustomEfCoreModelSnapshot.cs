/*
 * Lets EF model snapshots fill tenant-specific placeholders in strings, such as schema or table
 * names, from a tenant context that must be set in CustomEfCoreMigrationContext.Current before the
 * snapshot runs. Without that context, strings are returned as they are.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Threading;

namespace BuildingBlocks.EFCore.Migrations;

internal static partial class CustomEfCoreMigrationContext
{
    /// <summary>
    /// AsyncLocal gives each async flow its own value; null means no tenant context has been set in
    /// this flow.
    /// </summary>
    public static AsyncLocal<(ApplicationTenantInfo ApplicationTenantInfo, ServiceDbOptions Options, AppOptions AppOptions)?> Current = new();
}

public abstract partial class AbstractCustomEfCoreModelSnapshot : ModelSnapshot
{
    protected string ReplaceArg(string str)
    {
        // Only strings containing "__" are treated as holding placeholders; all others skip the
        // context lookup.
        if (str.Contains("__"))
        {
            var ctx = CustomEfCoreMigrationContext.Current.Value;
            if (ctx.HasValue)
            {
                // The tenant's "Group" custom field, or null when CustomFields is null or has no
                // such key.
                var grp = ctx.Value.ApplicationTenantInfo.CustomFields?.TryGetValue("Group", out string? v) ?? false ? v : null;
                str = str.ReplaceTenantPropValue(ctx.Value.AppOptions
                    , ctx.Value.ApplicationTenantInfo.Identifier,ctx.Value.ApplicationTenantInfo.Id,
                    grp);
            }
        }
        return str;
    }
}
