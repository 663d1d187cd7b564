/*
 * Builds one canonical text description of a query pipeline and returns its SHA-256 digest as a
 * hex string, so that equal definitions built against equal sources and options give the same
 * hash. Compute writes the target, output settings, parameters, constants and sources into one
 * StringBuilder. It then hands that builder to HashDataset for each dataset, and HashDataset hands
 * it to HashTransform for each transform, so the text records that order. The finished string is
 * hashed only once, at the end.
 */
using Google.Protobuf;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Computes a stable hash of the pipeline definition (transform sequence, datasets,
/// sources and target).
/// </summary>
internal static class CommonLinqQueryPipelineDefinitionHasher
{
	public static string Compute(
		CommonLinqQueryPipelineDefinition definition,
		ICommonLinqQueryPipelineBuildContext context,
		CommonLinqQueryPipelineBuildOptions options)
	{
		var sb = new StringBuilder();

		// Every fragment is tagged and separated by '|' so adjacent values cannot run together.
		sb.Append("target:").Append(context.Target)
			.Append("|mode:").Append(options.OutputMode)
			.Append("|out:").Append(options.OutputType?.AssemblyQualifiedName)
			.Append("|outputDs:").Append(definition.OutputDatasetId)
			.Append('|');
		// A null parameter or constant dictionary is treated as empty, which gives the same text
		// as one with no entries.
		foreach (var (name, parameter) in definition.Parameters ?? [])
			sb.Append("param:").Append(name).Append('=').Append(parameter.Type.AssemblyQualifiedName).Append('|');
		foreach (var (name, value) in definition.Constants ?? [])
			sb.Append("const:").Append(name).Append('=').Append(value?.GetType().FullName).Append(':').Append(value).Append('|');

		// Sources are sorted by key with ordinal comparison, so the hash does not depend on the
		// order in which the dictionary enumerates them.
		foreach (var (name, source) in context.Sources.OrderBy(static x => x.Key, StringComparer.Ordinal))
		{
			sb.Append("src:").Append(name).Append('=').Append(source.ElementType.AssemblyQualifiedName);
			if (source.AllowedFields is { } allowed)
			{
				// The allowlist is sorted too, so {"B","A"} and {"A","B"} both give "[allow:A,B]".
				sb.Append("[allow:").Append(string.Join(",", allowed.OrderBy(static f => f, StringComparer.Ordinal))).Append(']');
			}
			if (source.BaseFilter is not null)
			{
				// Base filters are written as protobuf JSON text.
				sb.Append("[base:").Append(JsonFormatter.Default.Format(source.BaseFilter)).Append(']');
			}
			sb.Append('|');
		}

		// Datasets keep their declared order, so reordering them changes the hash.
		foreach (var dataset in definition.Datasets)
		{
			HashDataset(sb, dataset);
		}

		// SHA-256 yields 32 bytes, which ToHexString turns into 64 uppercase hex characters.
		var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
		return Convert.ToHexString(bytes);
	}

	private static void HashDataset(StringBuilder sb, QueryDatasetDefinition dataset)
	{
		sb.Append("ds:").Append(dataset.Id)
			.Append("|from:").Append(dataset.FromSource)
			.Append("|parent:").Append(dataset.FromDatasetId);
		if (dataset.Dimensions is not null)
		{
			// Dimensions are joined in declared order and are not sorted.
			sb.Append("|dims:").Append(string.Join(",", dataset.Dimensions));
		}
		sb.Append('|');

		foreach (var transform in dataset.Transforms)
		{
			HashTransform(sb, transform);
		}
	}

	private static void HashTransform(StringBuilder sb, QueryTransformDefinition transform)
	{
		// A transform type with no case here writes only the trailing ';'.
		switch (transform)
		{
			case FilterTransform t:
				sb.Append("filter:").Append(JsonFormatter.Default.Format(t.Filter));
				break;
			case SortTransform t:
				// For example, Amount descending then Name ascending gives "sort:Amount:D,Name:A".
				sb.Append("sort:").Append(string.Join(",", t.Fields.Select(static f => f.Field + (f.Descending ? ":D" : ":A"))));
				break;
			case ProjectTransform t:
				sb.Append("project:").Append(string.Join(",",
					t.Fields.Select(static f => f.Name + "=" + (f.From ?? f.Expr ?? f.Expression?.ToString()))))
					.Append("|type:").Append(t.ProjectType);
				break;
			case GroupTransform t:
				sb.Append("group:").Append(string.Join(",", t.Keys))
					.Append("|agg:").Append(string.Join(",",
						t.Aggregates.Select(static a => $"{a.Op}:{a.Field ?? a.Expr}:{a.As}:{a.Separator}")))
					.Append("|types:").Append(t.GroupKeysType).Append(',').Append(t.GroupProjectType);
				if (t.Having is not null)
				{
					sb.Append("|having:").Append(JsonFormatter.Default.Format(t.Having));
				}
				break;
			case JoinTransform t:
				sb.Append("join:").Append(t.DatasetId).Append(',').Append(t.Kind).Append(',')
					.Append(t.LeftKey).Append(',').Append(t.RightKey).Append(',').Append(t.As);
				break;
			case PageTransform t:
				sb.Append("page:").Append(t.Skip).Append(',').Append(t.Take);
				break;
			case DistinctTransform t:
				// Null fields write "*", so "all fields" differs from an empty list, which writes
				// "distinct:".
				sb.Append("distinct:").Append(t.Fields is null ? "*" : string.Join(",", t.Fields));
				break;
			case UnionTransform t:
				sb.Append("union:").Append(t.DatasetId).Append(',').Append(t.Distinct);
				break;
			case UnwindTransform t:
				sb.Append("unwind:").Append(t.Path);
				break;
			case FirstTransform t:
				sb.Append("first:").Append(t.OrDefault);
				break;
			case LastTransform t:
				sb.Append("last:").Append(t.OrDefault);
				break;
			case CustomTransform t:
				sb.Append("custom:").Append(t.Kind).Append(':').Append(t.Config?.ToJsonString());
				break;
		}

		// The ';' closes each transform so that one transform's text cannot merge into the next.
		sb.Append(';');
	}
}
