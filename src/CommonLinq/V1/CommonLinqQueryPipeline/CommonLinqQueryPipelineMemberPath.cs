using BuildingBlocks.EFCore.EFQuery;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Resolves query field names (transparent aliases) and constructs member access expressions.
/// </summary>
internal static class CommonLinqQueryPipelineMemberPath
{
	/// <summary>
	/// An alias applies only when it is registered for this element type; otherwise the field name
	/// is returned unchanged.
	/// </summary>
	public static string ResolveField(ICommonLinqQueryPipelineStageContext context, Type elementType, string field)
	{
		var aliases = context.BuildContext.Aliases;
		if (aliases is not null && aliases.TryGetAliases(elementType, out var aliasMap) && aliasMap.TryGetValue(field, out var target))
		{
			return target;
		}

		return field;
	}

	/// <summary>
	/// Resolves the CLR type of a dot-separated property path on <paramref name="root"/>,
	/// or null when any segment cannot be resolved to a declared property (dictionary
	/// items, virtual root access or other dynamic contexts).
	/// </summary>
	public static Type? TryGetPathType(Type root, string path)
	{
		var type = root;
		// Example: Order with "Line.Rate" resolves Line's property type, then Rate on that type,
		// and returns Rate's type.
		foreach (var segment in path.Split('.'))
		{
			var property = type.GetProperty(segment, BindingFlags.Public | BindingFlags.Instance);
			if (property is null)
			{
				return null;
			}

			type = property.PropertyType;
		}

		return type;
	}

	/// <summary>
	/// Unlike TryGetPathType this does not return null: Expression.Property throws when a segment
	/// is not a member.
	/// </summary>
	public static Expression BuildPath(Expression instance, string path)
		=> path.Split('.').Aggregate(instance, Expression.Property);

	/// <summary>
	/// Parses an arithmetic formula expression against the current element <paramref name="parameter"/>.
	/// Inside the expression the current element is addressed by the <c>x</c> alias
	/// (use dot-separated segments for nested members, e.g. <c>x.Amount * x.Line.Rate</c>).
	/// </summary>
	public static Expression ParseFormula(
		ParameterExpression parameter,
		string expression,
		Dictionary<string, object>? constantsKv = null)
	{
		var parameters = new Dictionary<string, ParameterExpression> { ["x"] = parameter };
		// Only the alias "x" is bound, so any other identifier in the formula has no parameter to
		// bind to.
		return ExpressionParserExtension.GetFormulaExpressionFromString(parameters, expression, constantsKv: constantsKv)
			   ?? throw new InvalidOperationException($"Could not parse expression '{expression}'.");
	}

	public static string MakeUnique(string name, ISet<string> taken)
	{
		var candidate = name;
		var suffix = 2;
		// Set.Add returns false for a taken name, so "Total" becomes "Total_2", then "Total_3";
		// the name returned is also added to taken.
		while (!taken.Add(candidate))
		{
			candidate = $"{name}_{suffix++}";
		}
		return candidate;
	}
}
