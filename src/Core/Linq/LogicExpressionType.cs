namespace BuildingBlocks.Core.Linq;

/// <summary>
/// How a filter rule set combines its rules; parsed case-insensitively from <c>FilterRuleSet.Condition</c>.
/// </summary>
public enum LogicExpressionType
{
    And,
    NAnd,
    Or,
    Nor,
    Xor,
    XNor
}
