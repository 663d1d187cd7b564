using BuildingBlocks.Core.Model;

// Public: the dynamic query binds its projection to the entity type at run time.
public class Product : Aggregate<int>
{
    public string Name { get; set; } = "";
    public double Price { get; set; }
}
