/*
 * Exercises the MongoDB store and NoSql service base classes against a live server, taken from
 * BB_TEST_MONGO or a local default. Provider builds a container with logging, Mapster, settings
 * pointing at a fresh randomly named database, and the stores under test. InTenant resolves a
 * service inside a tenant scope for "user-1", which is where the stores get the tenant and the
 * user they stamp on audit fields. The tests cover create, read, update and delete with status
 * codes, request mapping, filtered, ordered and paged reads, lookups and streams, and per-tenant
 * versus shared collections.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.Model;
using BuildingBlocks.Grpcs;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.NoSql.MongoDb;
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.Web;
using Mapster;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using Xunit;

namespace BuildingBlocks.Tests.Mongo;

public class MongoStoreTests
{
    /// <summary>
    /// Each new Note gets a fresh ObjectId string as its Id, and the store fills its audit fields.
    /// </summary>
    public class Note : IHasIdProp<string>, ICustomGrpcResponseData, IAudit
    {
        [BsonId, BsonRepresentation(BsonType.ObjectId)] public string Id { get; set; } = ObjectId.GenerateNewId().ToString();
        public string? Name { get; set; }
        public int? Rank { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? CreatedBy { get; set; }
        public DateTime? LastModified { get; set; }
        public string? LastModifiedBy { get; set; }
    }

    public class NoteStore(ILogger<NoteStore> logger, IServiceProvider sp, IOptions<ObroLixNoSqlSettings> options, ICurrentTenantAndUserProvider tenant)
        : AbstractMongoDbCommonStoreService<Note>(logger, sp, options.Value, tenant, 200);

    public class NoteAdd { public string? Name { get; set; } public int? Rank { get; set; } }

    public class NoteRename : IHasIdProp<string> { public string Id { get; set; } = ""; public string? Name { get; set; } }

    /// <summary>
    /// Add takes NoteAdd and update takes NoteRename; both are mapped onto Note.
    /// </summary>
    public class MappedNoteStore(ILogger<MappedNoteStore> logger, IServiceProvider sp, IOptions<ObroLixNoSqlSettings> options, ICurrentTenantAndUserProvider tenant)
        : AbstractMongoDbCommonStoreService<Note, string, Note, NoteAdd, NoteRename>(logger, sp, options.Value, tenant, 200);

    /// <summary>
    /// Exposes the protected collection so the tests can read and write it directly.
    /// </summary>
    public class TenantNotes(IServiceProvider sp, IOptions<ObroLixNoSqlSettings> options, ICurrentTenantAndUserProvider tenant)
        : EllaTixNoSqlService<Note>(sp, options, tenant, true)
    {
        public IMongoCollection<Note> Collection => _collection;
    }

    public class SharedNotes(IServiceProvider sp, IOptions<ObroLixNoSqlSettings> options, ICurrentTenantAndUserProvider tenant)
        : EllaTixNoSqlTenantlessService<Note>(sp, options, tenant)
    {
        public IMongoCollection<Note> Collection => _collection;
    }

    /// <summary>
    /// Set BB_TEST_MONGO to point the tests at another server.
    /// </summary>
    private static readonly string Mongo = Environment.GetEnvironmentVariable("BB_TEST_MONGO") ?? "mongodb://127.0.0.1:27017";

    // One database per provider, so tests never see each other's documents.
    private static ServiceProvider Provider()
    {
        var services = new ServiceCollection();
        // Registers Mapster, used by MappedNoteStore to map its request types onto Note.
        services.AddMapster();
        // The tuple assignment sets both settings, and the Guid gives each provider its own
        // database.
        return services.AddLogging()
            .Configure<ObroLixNoSqlSettings>(o => (o.ConnectionString, o.DatabaseName) = (Mongo, $"bb_{Guid.NewGuid():N}"))
            .AddScoped<ICurrentTenantAndUserProvider, CurrentTenantAndUserProvider>()
            .AddScoped<NoteStore>().AddScoped<MappedNoteStore>().AddScoped<TenantNotes>().AddScoped<SharedNotes>()
            .BuildServiceProvider();
    }

    /// <summary>
    /// The service is resolved inside the tenant scope, so it sees this tenant and "user-1".
    /// </summary>
    private static T InTenant<T>(IServiceProvider sp, string tenantId) where T : notnull
        => sp.CreateTenantAsyncScope(new ApplicationTenantInfo { Id = tenantId, Identifier = tenantId }, userId: "user-1")
            .ServiceProvider.GetRequiredService<T>();

    [Fact(Timeout = 30000)]
    public async Task Store_adds_gets_updates_sent_fields_deletes_and_answers_404_for_a_missing_id()
    {
        // Disposing the provider at the end of the test releases every service it created.
        await using var sp = Provider();
        var store = InTenant<NoteStore>(sp, "t-1");

        var added = await store.AddAsync(new Note { Name = "a", Rank = 1 });
        // Both CreatedBy and LastModifiedBy come from the scope's user.
        Assert.Equal((200, "user-1", "user-1"), (added.Status, added.Data.CreatedBy, added.Data.LastModifiedBy));
        var id = added.Data.Id;
        Assert.Equal("a", (await store.GetByIdAsync(new CommonActionByIdReqDto { Id = id })).Data.Name);

        // Name is not sent and stays "a", Rank becomes 5, and CreatedBy is kept.
        var updated = await store.UpdateAsync(new Note { Id = id, Rank = 5 });
        Assert.Equal((200, "a", 5, "user-1"), (updated.Status, updated.Data.Name, updated.Data.Rank, updated.Data.CreatedBy));

        var missing = ObjectId.GenerateNewId().ToString();
        // An unknown id gives 404 both with a field to set and with none.
        Assert.Equal(404, (await store.UpdateAsync(new Note { Id = missing, Rank = 1 })).Status);
        Assert.Equal(404, (await store.UpdateAsync(new Note { Id = missing })).Status);

        Assert.Equal(200, (await store.DeleteAsync(new CommonActionByIdReqDto { Id = id })).Status);
        // After the delete, reading the same id gives 404.
        Assert.Equal(404, (await store.GetByIdAsync(new CommonActionByIdReqDto { Id = id })).Status);
    }

    [Fact(Timeout = 30000)]
    public async Task Store_maps_an_add_request_to_the_entity_and_updates_from_another_request_type()
    {
        await using var sp = Provider();
        var store = InTenant<MappedNoteStore>(sp, "t-1");
        var added = await store.AddAsync(new NoteAdd { Name = "m", Rank = 2 });
        // The add request's Name and Rank are mapped onto the stored Note, and the audit user is
        // stamped as with a plain add.
        Assert.Equal((200, "m", 2, "user-1"), (added.Status, added.Data.Name, added.Data.Rank, added.Data.CreatedBy));
        var updated = await store.UpdateAsync(new NoteRename { Id = added.Data.Id, Name = "n" });
        // Only Name is sent and changes, and Rank keeps 2.
        Assert.Equal((200, "n", 2), (updated.Status, updated.Data.Name, updated.Data.Rank));
    }

    [Fact(Timeout = 30000)]
    public async Task Store_reads_with_filter_order_page_lookups_and_streams()
    {
        await using var sp = Provider();
        var store = InTenant<NoteStore>(sp, "t-1");
        var ids = new List<string>();
        // Insertion order c, a, b gives ids[0] = c, ids[1] = a and ids[2] = b.
        foreach (var (name, rank) in new[] { ("c", 3), ("a", 1), ("b", 2) })
            ids.Add((await store.AddAsync(new Note { Name = name, Rank = rank })).Data.Id);

        // Rank >= 2 keeps c (3) and b (2), and ordering Name descending gives c, b.
        var all = await store.GetAllAsync(new CommonGetAllReqDto
        {
            Filters = { ["Rank"] = new CommonPropFilterItemDto { ConOp = CommonCondOpValue.Gte, Value = "2" } },
            Orders = { ["Name"] = CommonPropOrderValue.Desc }
        });
        Assert.Equal(["c", "b"], all.Data.Items.Select(n => n.Name));
        var byIds = await store.GetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { ids[0], ids[2] } });
        Assert.Equal(["c", "b"], byIds.Data.Items.Select(n => n.Name));

        // Ascending rank gives a, b, c, so page 2 of size 2 holds only c. The page numbers start
        // at 1, and TotalCount counts all three.
        var page = await store.GetPageAsync(new CommonGetPageReqDto { PageIndex = 2, PageSize = 2, Orders = { ["Rank"] = CommonPropOrderValue.Asec } });
        Assert.Equal((3L, "c"), (page.Data.TotalCount, page.Data.Items.Single().Name));

        var lookup = await store.LookupGetByIdAsync(new CommonActionByIdReqDto { Id = ids[1] });
        // For this entity the lookup's Text equals its Id.
        Assert.Equal((ids[1], ids[1]), (lookup.Data.Id, lookup.Data.Text));
        var lookups = await store.LookupGetPageAsync(new CommonGetPageReqDto { PageIndex = 1, PageSize = 2 });
        // Page 1 holds two items, and the total is still 3.
        Assert.Equal((3L, 2), (lookups.Data.TotalCount, lookups.Data.Items.Count));

        Assert.Equal(3, (await store.StreamItemsAllAsync<Note>(new CommonGetAllReqDto()).ToListAsync()).Count);
        // A token that is already cancelled must end the stream with OperationCanceledException or
        // a subtype.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await store.StreamItemsAllAsync<Note>(new CommonGetAllReqDto(), new CancellationToken(true)).ToListAsync());
        // Descending rank gives c, b, a, so page 2 of size 2 holds a, which is ids[1].
        var streamed = await store.StreamLookupsPageAsync(new CommonGetPageReqDto { PageIndex = 2, PageSize = 2, Orders = { ["Rank"] = CommonPropOrderValue.Desc } }).ToListAsync();
        Assert.Equal(ids[1], streamed.Single().Id);
    }

    [Fact(Timeout = 30000)]
    public async Task NoSql_services_keep_a_collection_per_tenant_and_one_tenantless()
    {
        await using var sp = Provider();
        // The tenant-scoped service writes under t-1. The same tenant reads the note back, and t-2
        // sees an empty collection.
        await InTenant<TenantNotes>(sp, "t-1").Collection.InsertOneAsync(new Note { Name = "one" });
        Assert.Equal("one", (await InTenant<TenantNotes>(sp, "t-1").Collection.Find(_ => true).SingleAsync()).Name);
        Assert.Empty(await InTenant<TenantNotes>(sp, "t-2").Collection.Find(_ => true).ToListAsync());

        // The tenantless service shares one collection, so a note written under t-1 is visible
        // from t-2.
        await InTenant<SharedNotes>(sp, "t-1").Collection.InsertOneAsync(new Note { Name = "all" });
        Assert.Equal(["all"], (await InTenant<SharedNotes>(sp, "t-2").Collection.Find(_ => true).ToListAsync()).Select(n => n.Name));
    }
}
