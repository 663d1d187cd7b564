/*
 * Base of the pipeline steps, serialized polymorphically: the JSON "type" property selects the
 * concrete step, such as "filter", "sort" or "join". Twelve step kinds are registered here; a
 * derived type missing from this list, such as the predicate filter, gets no discriminator.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(FilterTransform), "filter")]
[JsonDerivedType(typeof(SortTransform), "sort")]
[JsonDerivedType(typeof(ProjectTransform), "project")]
[JsonDerivedType(typeof(GroupTransform), "group")]
[JsonDerivedType(typeof(JoinTransform), "join")]
[JsonDerivedType(typeof(PageTransform), "page")]
[JsonDerivedType(typeof(DistinctTransform), "distinct")]
[JsonDerivedType(typeof(CustomTransform), "custom")]
[JsonDerivedType(typeof(UnionTransform), "union")]
[JsonDerivedType(typeof(UnwindTransform), "unwind")]
[JsonDerivedType(typeof(FirstTransform), "first")]
[JsonDerivedType(typeof(LastTransform), "last")]
public abstract record QueryTransformDefinition {
}
