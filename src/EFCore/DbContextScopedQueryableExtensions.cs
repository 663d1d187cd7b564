/*
 * Builds an entity query from a context or service provider, optionally narrowed by an
 * IEntityScopeQuery. The service-provider overloads fill a missing context or scope query from DI,
 * then call the context overloads. The Type-based path reaches the same generic code by reflection
 * through a private helper.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.EFCore;

public static class DbContextScopedQueryableExtensions
{
    public static async Task<IQueryable<TEntity>> GetScopedAsync<TEntity>(
        this IQueryable<TEntity> query,
        IEntityScopeQuery scopeQuery,
        CancellationToken cancellationToken) where TEntity : class
    {
        // A null scopeQuery returns the query unchanged; otherwise the scope query decides the
        // filtering.
        return scopeQuery == null ? query : await scopeQuery.ApplyScopeQueryAsync(query, cancellationToken);
    }

    public static Task<IQueryable<TEntity>> GetQueryableScopedAsync<TEntity>(
        this IDbContext dbContext,
        IEntityScopeQuery scopeQuery = null,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        var query = dbContext.Set<TEntity>();
        return query.GetScopedAsync(scopeQuery, cancellationToken);
    }

    /// <summary>
    /// Awaits the typed result so it can be returned as Task&lt;IQueryable&gt;, since
    /// Task&lt;IQueryable&lt;TEntity&gt;&gt; cannot be cast to that because Task is not covariant.
    /// </summary>
    private static async Task<IQueryable> GetQueryableScopedAsQueryableAsync<TEntity>(
        this IDbContext dbContext,
        IEntityScopeQuery scopeQuery = null,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        return await dbContext.GetQueryableScopedAsync<TEntity>(scopeQuery, cancellationToken);
    }
    public static Task<IQueryable> GetQueryableScopedAsync(
        this IDbContext dbContext,
        Type TEntity,
        IEntityScopeQuery scopeQuery = null,
        CancellationToken cancellationToken = default)
    {
        // The helper is found by name among non-public static methods, so renaming it or adding a
        // same-named overload breaks this lookup.
        var getQueryableScopedAsQueryableAsync = typeof(DbContextScopedQueryableExtensions)
            .GetMethod(nameof(GetQueryableScopedAsQueryableAsync),
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .MakeGenericMethod(TEntity);
        // All three arguments are passed explicitly because reflective invocation does not apply
        // optional defaults.
        return (Task<IQueryable>)getQueryableScopedAsQueryableAsync.Invoke(null, [dbContext, scopeQuery, cancellationToken])!;
    }

    public static Task<IQueryable<TEntity>> GetScopedQueryableAsync<TEntity>(
        this IServiceProvider sp,
        IDbContext dbContext = null,
        IEntityScopeQuery scopeQuery = null,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        // A missing context registration throws, but the scope query may resolve to null and leave
        // the query unscoped.
        dbContext ??= sp.GetRequiredService<IDbContext>();
        scopeQuery ??= sp.GetService<IEntityScopeQuery>();

        return dbContext.GetQueryableScopedAsync<TEntity>(scopeQuery, cancellationToken);
    }
    public static Task<IQueryable> GetScopedQueryableAsync(
        this IServiceProvider sp,
        Type TEntity,
        IDbContext dbContext = null,
        IEntityScopeQuery scopeQuery = null,
        CancellationToken cancellationToken = default)
    {
        dbContext ??= sp.GetRequiredService<IDbContext>();
        scopeQuery ??= sp.GetService<IEntityScopeQuery>();

        return dbContext.GetQueryableScopedAsync(TEntity, scopeQuery, cancellationToken);
    }
}
