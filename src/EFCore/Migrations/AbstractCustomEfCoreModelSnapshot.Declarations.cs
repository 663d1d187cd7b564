using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Microsoft.EntityFrameworkCore.Infrastructure;


namespace BuildingBlocks.EFCore.Migrations;

public abstract partial class AbstractCustomEfCoreModelSnapshot : ModelSnapshot
{
}

static partial class CustomEfCoreMigrationContext
{
}
