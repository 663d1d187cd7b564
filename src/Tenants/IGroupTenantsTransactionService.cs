namespace BuildingBlocks.Tenants;

public partial interface IGroupTenantsTransactionService
{
}
