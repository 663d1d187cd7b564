/*
 * Property attribute carrying a condition string, "contains" when none is given.
 */
namespace BuildingBlocks.Core.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class QuerySearchableAttribute(string condition = "contains") : Attribute
{
    public string Condition { get; } = condition;
}
