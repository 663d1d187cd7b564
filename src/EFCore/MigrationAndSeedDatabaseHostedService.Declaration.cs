using BuildingBlocks.Core;
using BuildingBlocks.LordezoTenants.Models;

namespace BuildingBlocks.EFCore;

public partial class MigrationAndSeedDatabaseHostedService<TContext>
{
}
