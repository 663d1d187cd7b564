/*
 * Class attribute holding a name string set at construction.
 */
namespace BuildingBlocks.Core.Event;

[AttributeUsage(AttributeTargets.Class)]
public class EventNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
