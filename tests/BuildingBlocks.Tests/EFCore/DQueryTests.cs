/*
 * Tests the common dynamic query end to end. DQueryHost starts an HTTP/2 Kestrel app on a free
 * loopback port, with SQLite databases per tenant in a temporary folder. It waits for migration
 * and seeding, then adds a Zeta row to tenant t2 only. DQueryTests shares that host and queries it
 * in three ways: over gRPC with a TenantId header, through the registered validator, and through
 * MediatR in a tenant scope. DrpcPluginTests checks on its own that a plugin resolves as a keyed
 * service under its class name.
 */
using System.Net;
using App.Grpc.Protobuf.Common.v1;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonDQueries.InternalPlugins;
using BuildingBlocks.EFCore;
using BuildingBlocks.GrpcServer.GrpcServerDQueries;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.Web;
using FluentValidation;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;
using MediatR;
using Mapster;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;
using IInvokePluginDRPC = BuildingBlocks.Grpcs.IInvokePluginDRPC;

namespace BuildingBlocks.Tests.EFCore;

// A host as a user writes it: tenants from configuration, the context migrated and seeded per tenant
// at start, AddCustomBBCommonDQuery and its gRPC endpoint on 127.0.0.1.
public class DQueryHost : IAsyncLifetime
{
    /// <summary>
    /// The folder holds the SQLite files and is deleted in DisposeAsync.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bb-dquery-").FullName;
    public WebApplication App = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the operating system choose a free port. The test reads the bound address
        // back from IServerAddressesFeature. gRPC over cleartext needs HTTP/2.
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.Protocols = HttpProtocols.Http2));
        builder.Configuration.AddInMemoryCollection(EfCoreFixture.Settings());
        builder.Services.AddValidateOptions<AppOptions>().AddSingleton<ILordezoTenantsService, LordezoTenantsAppSettingsStore>();
        builder.Services.AddCustomMultiTenantWithoutAuth(builder.Configuration, builder.Environment);
        builder.Services.AddCustomDbContext<ShopDb>().UseSqlite<ShopDb>(_dir).AddCustomDataSeeders(typeof(ShopDb).Assembly);
        builder.Services.AddGrpc();
        builder.Services.AddMapster();
        builder.Services.AddMediatR(c => c.RegisterServicesFromAssemblyContaining<DQueryHost>());
        builder.Services.AddCustomBBCommonDQuery([typeof(Item).Assembly]);
        App = builder.Build();
        App.UseCustomMultiTenant();
        App.UseCustomBBCommonDQuery([typeof(Item).Assembly]);
        await App.StartAsync();
        // StartAsync returns before the hosted service's ExecuteTask ends. Waiting on it ensures
        // that every tenant's schema and seed rows exist before the t2 insert and the tests.
        // Single fails unless exactly one such service is registered.
        await App.Services.GetServices<IHostedService>().OfType<MigrationAndSeedDatabaseHostedService<ShopDb>>().Single()
            .ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(60));

        // The tenant scope makes ShopDb resolve t2's database. Zeta therefore exists in t2 only,
        // which is why the t1 and t2 results differ.
        await using var t2 = App.Services.CreateTenantAsyncScope(EfCoreFixture.Tenant("t2"));
        var db = t2.ServiceProvider.GetRequiredService<ShopDb>();
        db.Items.Add(new Item { Name = "Zeta", Code = "Z9", Qty = 5 });
        await db.SaveChangesAsync();
    }

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        // Pooled SQLite connections can keep the files open, so the pools are cleared before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }
}

public class DQueryTests(DQueryHost host) : IClassFixture<DQueryHost>
{
    private readonly WebApplication _app = host.App;

    /// <summary>
    /// Builds a request Struct. "let" binds the name x to the given entity name, and an empty
    /// string gives an empty let, which is invalid. "expression" projects name and twice = Qty * 2.
    /// Each extra pair is added, or replaces a field of the same key.
    /// </summary>
    private static Struct Selector(string let, params (string Key, Value Value)[] more)
    {
        var s = new Struct
        {
            Fields =
            {
                ["let"] = Value.ForStruct(let.Length == 0 ? new Struct() : new Struct { Fields = { ["x"] = Value.ForString(let) } }),
                ["expression"] = Value.ForStruct(new Struct { Fields = { ["name"] = Value.ForString("x.Name"), ["twice"] = Value.ForString("x.Qty * 2") } }),
            }
        };
        foreach (var (key, value) in more) s.Fields[key] = value;
        return s;
    }

    [Fact]
    public async Task Grpc_endpoint_returns_the_tenants_filtered_sorted_paged_rows_and_an_empty_let_or_page_size_is_invalid()
    {
        var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        using var channel = GrpcChannel.ForAddress(address);
        var client = new CommonDQueryService.CommonDQueryServiceClient(channel);
        // Sorts by Name descending, takes page 1 of size 2, and filters on Qty >= 2.
        var request = Selector(nameof(Item), ("sort", Value.ForString("-Name")), ("page", Value.ForNumber(1)), ("pageSize", Value.ForNumber(2)),
            ("filters", Value.ForString("""{"condition":"AND","rules":[{"rule":{"field":"Qty","operator":"gte","value":"2"}}]}""")));

        var reply = await client.GetCommonDQueryAsync(request, new Metadata { { "TenantId", "t2" } }, deadline: DateTime.UtcNow.AddSeconds(30));
        // In t2, Zeta (Qty 5), Gamma and Beta pass the filter. Descending order is Zeta, Gamma,
        // Beta, so page 1 of size 2 keeps Zeta with twice 10 and Gamma with twice 6. TotalItems is
        // 3 and TotalPages is ceil(3 / 2) = 2.
        Assert.Equal([("Zeta", 10d), ("Gamma", 6d)], reply.Items.Select(i => (i.Fields["name"].StringValue, i.Fields["twice"].NumberValue)));
        Assert.Equal((1, 2, 3, 2), (reply.PageInfo.PageIndex, reply.PageInfo.PageSize, reply.PageInfo.TotalItems, reply.PageInfo.TotalPages));

        var t1 = await client.GetCommonDQueryAsync(request, new Metadata { { "TenantId", "t1" } });
        // Without Zeta, t1's first page is the next two names down.
        Assert.Equal(["Gamma", "Beta"], t1.Items.Select(i => i.Fields["name"].StringValue));

        foreach (var bad in new[] { Selector(""), Selector(nameof(Item), ("pageSize", Value.ForNumber(0))) })
        {
            // ResponseAsync is awaited inside ThrowsAsync so that the RpcException surfaces there.
            // Both the empty let and pageSize 0 must map to InvalidArgument.
            var error = await Assert.ThrowsAsync<RpcException>(() => client.GetCommonDQueryAsync(bad, new Metadata { { "TenantId", "t1" } }).ResponseAsync);
            Assert.Equal(StatusCode.InvalidArgument, error.StatusCode);
        }
    }

    [Fact]
    public void Registered_validator_refuses_an_empty_let()
    {
        using var scope = _app.Services.CreateScope();
        var validator = scope.ServiceProvider.GetRequiredService<IValidator<GetCommonDQueryRequest>>();
        Assert.True(validator.Validate(GetCommonDQueryRequest.Of(Selector(nameof(Item)))).IsValid);
        // Only the Let property fails, so a rule on another field would show up here as an extra
        // name.
        Assert.Equal(["Let"], validator.Validate(GetCommonDQueryRequest.Of(Selector(""))).Errors.Select(e => e.PropertyName));
    }

    [Fact]
    public async Task Handler_through_mediatr_groups_rows_by_a_key_formula()
    {
        await using var scope = _app.Services.CreateTenantAsyncScope(EfCoreFixture.Tenant("t1"));
        // Groups t1's rows by the key big = Qty >= 2. The expression then reads Key.big and
        // Count() for each group.
        var selector = Selector(nameof(Item), ("groupBy", Value.ForStruct(new Struct { Fields = { ["big"] = Value.ForString("x.Qty >= 2") } })));
        selector.Fields["expression"] = Value.ForStruct(new Struct { Fields = { ["big"] = Value.ForString("Key.big"), ["n"] = Value.ForString("Count()") } });

        var result = await scope.ServiceProvider.GetRequiredService<ISender>().Send(GetCommonDQueryRequest.Of(selector));
        // The result rows are of a type built at run time, so their properties are read by
        // reflection. Order makes the check independent of group order. t1 yields one row with Qty
        // < 2 and two with Qty >= 2.
        Assert.Equal(["False:1", "True:2"], result.Items.Select(r => $"{r.GetType().GetProperty("big")!.GetValue(r)}:{r.GetType().GetProperty("n")!.GetValue(r)}").Order());
        // TotalItems counts groups, not rows.
        Assert.Equal(2, result.PageInfo.TotalItems);
    }
}

public class DrpcPluginTests
{
    /// <summary>
    /// Returns an empty message, since only the registration of the type is under test.
    /// </summary>
    public class EchoPlugin : IInvokePluginDRPC
    {
        public Task<CommonValueItemResDtoMessage> InvokePluginAsync(CommonDQueryInvokePluginReqDto request, CancellationToken cancellationToken)
            => Task.FromResult(new CommonValueItemResDtoMessage());
    }

    [Fact]
    public void Plugin_registrations_resolve_a_plugin_by_its_class_name()
    {
        var services = new ServiceCollection();
        services.AddBBInternalDRPCPlugins();
        services.AddCustomDRPCPlugins(typeof(EchoPlugin).Assembly);
        // The built-in plugins are registered first, then EchoPlugin is found by scanning its
        // assembly. The lookup key is the bare class name.
        Assert.IsType<EchoPlugin>(services.BuildServiceProvider().GetRequiredKeyedService<IInvokePluginDRPC>(nameof(EchoPlugin)));
    }
}
