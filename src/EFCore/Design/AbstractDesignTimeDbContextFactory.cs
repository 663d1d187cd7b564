/*
 * Builds an EF Core DbContext for design-time tooling from a standalone service provider rather
 * than the application host. CreateDbContext first takes an optional --tenant argument into
 * TenantId. GetServiceCollection then loads configuration, picks the current tenant and registers
 * the tenant, tenant list, configuration, options, context and tenant services. It also publishes
 * the tenant and options to CustomEfCoreMigrationContext.Current before the context is resolved
 * from a new scope. Derived factories adjust it by overriding the tenant, the seed configuration
 * or the options section name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BuildingBlocks.EFCore.Migrations;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using IServiceProvider = System.IServiceProvider;

namespace BuildingBlocks.EFCore.Design;

public abstract class AbstractDesignTimeDbContextFactory<TContext> where TContext : DbContext, IDbContext
{
    /// <summary>
    /// CreateDbContext replaces this with the value after --tenant, and it is read only when
    /// CurrentApplicationTenantInfo returns null.
    /// </summary>
    protected virtual string TenantId { get; set; } = "__SANEDTENANTID__";
    /// <summary>
    /// Null selects the section named ServiceDbOptions, both for reading and for registering the
    /// database options.
    /// </summary>
    protected virtual string? optionsSectionName { get; set; } = null;

    /// <summary>
    /// This is non-null by default, so GetServiceCollection uses it directly; an override returning
    /// null switches to looking up TenantId in the configured tenant list.
    /// </summary>
    protected virtual ApplicationTenantInfo? CurrentApplicationTenantInfo =>
        new ApplicationTenantInfo
        {
            Id = "__SANEDTENANTID__",
            Identifier = "__SANEDTENANTIDENTIFIER__",
            Name = "__SANEDTENANTIDENTIFIER__",
            CustomFields = new Dictionary<string, string>() { { "Group", "__SANEDTENANTGROUP__" } }
        };

    /// <summary>
    /// Keys use configuration path syntax, so the :0: entries bind as the first element of
    /// DevListOfApplicationTenantInfo.
    /// </summary>
    protected virtual List<KeyValuePair<string, string>>?
        GetConfigInitData() =>
        new List<KeyValuePair<string, string>>()
        {
            new KeyValuePair<string, string>("DevListOfApplicationTenantInfo:0:id",
                "414aac6b-93b3-4c66-9fc7-907ecf4c4b0c"),
            new KeyValuePair<string, string>("DevListOfApplicationTenantInfo:0:identifier",
                "lordezo-dev-tenant-1"),
            new KeyValuePair<string, string>("DevListOfApplicationTenantInfo:0:name",
                "lordezo-dev-tenant-1"),
            new KeyValuePair<string, string>("AppOptions:ServicePlatform",
                "__SERVICEPLATFORM__"),
            new KeyValuePair<string, string>("AppOptions:ServiceClusterName",
                "__SANEDTENANTSERVICECLUSTER__"),
            new KeyValuePair<string, string>("AppOptions:Name",
                "__SANEDTENANTSERVICE__")
        };

    protected virtual ServiceCollection GetServiceCollection()
    {
        ServiceCollection services = new ServiceCollection();

        // Later sources win: these in-memory values override appsettings.json, and the optional
        // design-time file overrides both; a missing appsettings.json makes Build throw.
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", false)
            .AddInMemoryCollection(GetConfigInitData()!)
            .AddJsonFile("appsettings.DesignTimeDbContext.json", true)
            .Build();

        var appOptions = configuration.GetOptions<AppOptions>("AppOptions");
        var serviceDbOptions =
            configuration.GetOptions<ServiceDbOptions>(optionsSectionName ?? nameof(ServiceDbOptions));
        // A missing section gives an empty list through the ?? fallback.
        var listOfApplicationTenantInfo =
            configuration.BindOptions<List<ApplicationTenantInfo>>("DevListOfApplicationTenantInfo") ?? [];

        // Prepending puts the shared instance first, so the list is never empty and the fallbacks
        // below have an element to return.
        listOfApplicationTenantInfo = listOfApplicationTenantInfo.Prepend(ApplicationTenantInfo.CreateDefaultSharedInstance()).ToList();
        var currentApplicationTenantInfo = CurrentApplicationTenantInfo;
        if (currentApplicationTenantInfo == null)
        {
            // An empty TenantId matches the first entry, which is the shared instance; an Id not
            // in the list also falls back to that first entry.
            currentApplicationTenantInfo = listOfApplicationTenantInfo.FirstOrDefault(
                                               f => string.IsNullOrEmpty(TenantId) || TenantId == f.Id) ??
                                           listOfApplicationTenantInfo.FirstOrDefault();
        }
        else
        {
            // Puts the chosen tenant first and drops any list entry with the same Id, so that
            // tenant appears once.
            var allItems = new List<ApplicationTenantInfo> { currentApplicationTenantInfo! };
            allItems.AddRange(listOfApplicationTenantInfo.Where(f => f.Id != currentApplicationTenantInfo.Id));
            listOfApplicationTenantInfo = allItems;
        }

        if (currentApplicationTenantInfo is not null)
        {
            services.AddSingleton(currentApplicationTenantInfo!);
        }

        services.AddSingleton(listOfApplicationTenantInfo);

        services.AddSingleton<IConfiguration>(configuration);

        services.AddValidateOptions<AppOptions>();

        services.AddValidateOptions<ServiceDbOptions>(optionsSectionName ?? nameof(ServiceDbOptions));

        // Bound from the same section as the non-generic ServiceDbOptions registration.
        services.AddValidateOptions<ServiceDbOptions<TContext>>(optionsSectionName ?? nameof(ServiceDbOptions));

        services.AddDbContext<TContext>();

        // The app-settings store takes a logger.
        services.AddLogging();
        services.AddScoped<ILordezoTenantsService, LordezoTenantsAppSettingsStore>();

        // Built per scope from the chosen tenant and that scope's own provider.
        services.AddScoped<ICurrentTenantAndUserProvider>(_ =>
            new CurrentTenantAndUserProviderFromCtor((Guid.Empty).ToString(),
                currentApplicationTenantInfo, null, _));

        // Set before the provider is built and the context is resolved, so code reading Current
        // while the context is created gets this tenant and these options.
        CustomEfCoreMigrationContext.Current.Value =
            (currentApplicationTenantInfo!, serviceDbOptions, appOptions);

        return services;
    }

    public virtual TContext CreateDbContext(string[] args)
    {
        // For args ["--tenant", "abc"] this yields "abc"; with no flag, or with --tenant as the
        // last argument, it yields null and TenantId is left unchanged.
        var tenantId = args.SkipWhile(x => x != "--tenant").Skip(1).FirstOrDefault();
        if (!string.IsNullOrEmpty(tenantId))
        {
            TenantId = tenantId;
        }

        var serviceProvider = GetServiceCollection().BuildServiceProvider();
        // AddDbContext registers the context as scoped, so the context is resolved from a scope
        // rather than from the root provider.
        var scope = serviceProvider.CreateScope();
        return scope.ServiceProvider.GetRequiredService<TContext>();
    }
}
