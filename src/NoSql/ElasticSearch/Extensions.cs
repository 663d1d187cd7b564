/*
 * Registers Elasticsearch services for dependency injection. Settings bind from a configuration
 * section, and one client is built from them as a singleton. Open generic index and repository
 * types are added as scoped defaults. AddElasticIndex lets a caller pin an entity's index name.
 */
using BuildingBlocks.NoSql.ElasticSearch.Indexing;
using BuildingBlocks.NoSql.ElasticSearch.Services;
using Elastic.Clients.Elasticsearch;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace BuildingBlocks.NoSql.ElasticSearch;

public static class Extensions
{
    /// <summary>
    /// Registers the shared Elastic Cloud client and domain-agnostic repository infrastructure.
    /// Each service should own and register its index definition, optionally via
    /// <see cref="AddElasticIndex{TEntity}(IServiceCollection,string)"/>.
    /// </summary>
    public static IServiceCollection AddCustomElasticSearch(
        this IServiceCollection services,
        IConfiguration configuration,
        string sectionName = ElasticSearchSettings.SectionName)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        services.Configure<ElasticSearchSettings>(configuration.GetSection(sectionName));

        // TryAdd keeps any client registered earlier; the factory runs on first resolution, so the
        // bound settings are read at that point.
        services.TryAddSingleton(sp =>
            sp.GetRequiredService<IOptions<ElasticSearchSettings>>().Value.CreateClient());

        services.TryAddScoped(typeof(IElasticIndex<>), typeof(ElasticIndex<>));
        services.TryAddScoped(typeof(IElasticRepository<,>), typeof(ElasticRepository<,>));
        services.TryAddScoped(typeof(IElasticRepository<>), typeof(ElasticRepository<>));

        return services;
    }


    public static IServiceCollection AddElasticIndex<TEntity>(
        this IServiceCollection services,
        string indexName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(indexName);
        // Plain AddScoped is used here; a closed IElasticIndex<TEntity> registration takes
        // precedence over the open generic ElasticIndex<> for that entity, whichever is registered
        // first.
        services.AddScoped<IElasticIndex<TEntity>>(_ =>
            new StaticElasticIndex<TEntity>(indexName));

        return services;
    }

    private sealed class StaticElasticIndex<TEntity>(string indexName)
        : IElasticIndex<TEntity>
    {
        public string IndexName { get; } = indexName;
    }
}
