namespace BuildingBlocks.EFCore;

/// <summary>
/// Seeds one tenant's database after its migrations; seeders run in ascending Order.
/// </summary>
public interface IDataSeeder
{
    int Order { get; }

    Task SeedAllAsync(CancellationToken cancellationToken);
}
