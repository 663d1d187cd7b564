/*
 * Marker attribute without members, placeable only on properties.
 */
namespace BuildingBlocks.Core.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class EntityCodePropAttribute : Attribute;
