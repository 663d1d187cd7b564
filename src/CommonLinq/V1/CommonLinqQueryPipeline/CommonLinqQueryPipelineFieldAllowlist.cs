using App.Grpc.Protobuf.Common.v1.DTO;
using System.Collections.Generic;
using System.Linq;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Enforces the per-source field allowlist (<see cref="CommonLinqQueryPipelineSource.AllowedFields"/>):
/// when a source restricts which fields may be referenced, every field referenced
/// by a transform - filter conditions, sort keys, projection sources, group
/// keys/aggregate fields, join keys, unwind paths and distinct fields - must be on
/// the allowlist, and raw formula expressions are rejected outright (they escape the allowlist).
/// Sources without an allowlist are never checked.
/// </summary>
internal static class CommonLinqQueryPipelineFieldAllowlist
{
	public static IEnumerable<CommonLinqQueryPipelineIssue> Check(
		QueryTransformDefinition transform,
		ICommonLinqQueryPipelineStageContext context)
	{
		// The cast requires the concrete stage context, because origin source and dataset state
		// are read from it.
		var stageContext = (CommonLinqQueryPipelineStageContext)context;

		// The allowlist belongs to the dataset's root source. Once a transform
		// changes the shape of the rows (project/group/join), the declared
		// source element type no longer describes them and property-level
		// checks would be wrong, so the check simply doesn't apply downstream.
		var source = stageContext.OriginSource;
		var allowed = source.AllowedFields;
		// The check runs only while rows still have the source's element type; after a shape
		// change nothing here is reported for the left side.
		if (allowed is not null && context.ElementType == source.ElementType)
		{
			foreach (var path in ExtractFields(transform))
			{
				if (!IsAllowed(allowed, path))
				{
					yield return new CommonLinqQueryPipelineIssue(
						Code: "field-not-allowed",
						Message: $"Field '{path}' is not in the allowlist of source '{source.ElementType.Name}'.");
				}
			}

			if (UsesRawExpressions(transform))
			{
				yield return new CommonLinqQueryPipelineIssue(
					Code: "raw-expression-not-allowed",
					Message: "Raw formula expressions are not allowed while the source has an allowlist.");
			}
		}

		// Join right keys are checked even when the left side no longer matches its source type,
		// because the right dataset's state is judged on its own.
		if (transform is JoinTransform join)
		{
			// Right keys are resolved against the joined dataset's origin
			// source, not the one being built - check it with its own list.
			var rightState = stageContext.GetDatasetState(join.DatasetId);
			var rightAllowed = rightState.OriginSource.AllowedFields;
			if (rightAllowed is not null
				&& rightState.ElementType == rightState.OriginSource.ElementType
				&& !IsAllowed(rightAllowed, join.RightKey))
			{
				yield return new CommonLinqQueryPipelineIssue(
					Code: "field-not-allowed",
					Message: $"Join right key '{join.RightKey}' is not in the allowlist of source '{rightState.OriginSource.ElementType.Name}'.");
			}
		}
	}

	/// <summary>
	/// A single-segment allowlist entry permits the root property and everything
	/// below it (nested paths).
	/// </summary>
	private static bool IsAllowed(IReadOnlySet<string> allowed, string path)
	{
		// Example: with "Customer" allowed, "Customer.Address.City" passes through the
		// root-segment test below, while "Customers" does not.
		if (allowed.Contains(path))
		{
			return true;
		}

		return allowed.Contains(path.Split('.')[0]);
	}

	private static IEnumerable<string> ExtractFields(QueryTransformDefinition transform) => transform switch
	{
		FilterTransform t => ExtractRuleFields(t.Filter),
		SortTransform t => t.Fields.Select(static f => f.Field),
		ProjectTransform t => t.Fields.Where(static f => !string.IsNullOrWhiteSpace(f.From)).Select(static f => f.From!),
		GroupTransform t => t.Keys.Concat(t.Aggregates.Where(static a => !string.IsNullOrWhiteSpace(a.Field)).Select(static a => a.Field!)),
		JoinTransform t => [t.LeftKey],
		UnwindTransform t => [t.Path],
		DistinctTransform t => t.Fields ?? [],
		_ => []
	};

	private static IEnumerable<string> ExtractRuleFields(FilterRuleSet ruleSet)
	{
		foreach (var item in ruleSet.Rules)
		{
			if (item.ValueCase == FilterRulesValue.ValueOneofCase.RuleSet)
			{
				foreach (var field in ExtractRuleFields(item.RuleSet))
				{
					yield return field;
				}
			}
			else if (item.Rule is { Field.Length: > 0 } rule && string.IsNullOrEmpty(rule.FieldExpression))
			{
				yield return rule.Field;
			}
		}
	}

	private static bool UsesRawExpressions(QueryTransformDefinition transform) => transform switch
	{
		FilterTransform t => HasRawExpressions(t.Filter),
		ProjectTransform t => t.Fields.Any(static f => !string.IsNullOrWhiteSpace(f.Expr) || f.Expression is not null),
		GroupTransform t => t.Aggregates.Any(static a => !string.IsNullOrWhiteSpace(a.Expr)),
		_ => false
	};

	/// <summary>
	/// Nested rule sets are searched recursively, so a raw field or value expression at any depth
	/// is found.
	/// </summary>
	private static bool HasRawExpressions(FilterRuleSet ruleSet) =>
		ruleSet.Rules.Any(static item =>
			item.ValueCase == FilterRulesValue.ValueOneofCase.RuleSet
				? HasRawExpressions(item.RuleSet)
				: item.Rule is { } rule
					&& (!string.IsNullOrEmpty(rule.FieldExpression) || !string.IsNullOrEmpty(rule.ValueExpression)));
}
