using System.Linq.Expressions;

using Microsoft.Extensions.DependencyInjection;
using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

namespace BuildingBlocks.CommonLinq.CommonLinqQueryPipeline;

/// <summary>
/// Concrete infrastructure/runtime bridge.
/// This is where an application maps query dataset source codes to actual EF sets, Mongo collections, or in-memory sequences.
/// Prefer stable cross-app source codes instead of exposing per-app collection names directly.
/// </summary>
public interface ICommonLinqQueryPipelineBuildContext
{
    /// <summary>
    /// The build context fixes the target, and expressions it builds must suit the provider that
    /// target names.
    /// </summary>
    CommonLinqQueryPipelineTarget Target { get; }

    /// <summary>
    /// Physical source bindings keyed by QueryDatasetDefinition.Source.
    /// Prefer shared source codes here so other apps do not reference this app's local collection names directly.
    /// </summary>
    IReadOnlyDictionary<string, CommonLinqQueryPipelineSource> Sources { get; }

    /// <summary>
    /// These are nullable, so pipeline code has to cope with an app that supplies no service
    /// provider or alias registry.
    /// </summary>
    IServiceProvider? Services { get; }
    ICommonLinqAliasRegistry? Aliases { get; }

    /// <summary>
    /// The Core context service, carrying TenantId, EntityId, AppId, CompanyId, etc.
    /// </summary>
    Core.IContextService ContextService { get; }
}
