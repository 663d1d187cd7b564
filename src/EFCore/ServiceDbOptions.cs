/*
 * Adds only the context type to ServiceDbOptions, so options can be resolved per DbContext.
 */
namespace BuildingBlocks.EFCore;

public record ServiceDbOptions<TContext> : ServiceDbOptions where TContext : IDbContext;
