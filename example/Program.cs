using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.NoSql.ElasticSearch;
using BuildingBlocks.Security;
using BuildingBlocks.Web;

var builder = WebApplication.CreateBuilder(args);

// Tenants come from the tenants-store service; each request's tenant from its TenantId header.
builder.Services.AddValidateOptions<AppOptions>();
builder.Services.AddCustomTenantsStoreGrpcClient(configureClient: (_, o) => o.Address = new Uri(builder.Configuration["TenantsStore:Address"]!));
builder.Services.AddCustomMultiTenant(builder.Configuration, builder.Environment);

builder.Services.AddCommonLinqQueryPipeline();
builder.Services.AddCustomElasticSearch(builder.Configuration);
builder.AddCustomSecurityServices();

var app = builder.Build();
app.UseCustomMultiTenant();

await app.RunAsync();
