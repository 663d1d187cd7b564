/*
 * Tests index naming, client settings and the Elasticsearch repository against a live cluster read
 * from BB_TEST_ELASTIC. ElasticTest.Provider builds services from configuration, and unless a
 * prefix is passed it uses a new random index prefix on each call, so tests do not share indices.
 * Its callback adds registrations before the container is built. The repository tests seed the
 * four Products and check create, read, update, upsert and delete, per-item bulk failures, and
 * search filters, sorting, paging, counting and delete-all.
 */
using BuildingBlocks.Grpcs;
using BuildingBlocks.NoSql.ElasticSearch;
using BuildingBlocks.NoSql.ElasticSearch.Indexing;
using BuildingBlocks.NoSql.ElasticSearch.Search;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.Tests.Elastic;

/// <summary>
/// ICustomGrpcResponseData lets the same type serve as the Data of the common store replies.
/// </summary>
public class ProductDocument : IElasticEntity<string>, ICustomGrpcResponseData
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public double Price { get; set; }
    public DateTime Created { get; set; }
}

/// <summary>
/// The attribute replaces the name derived from the type, but the configured prefix is still put in
/// front of it.
/// </summary>
[ElasticIndex("Fixed-Name")]
public class NamedDocument : IElasticEntity<string>
{
    public string Id { get; set; } = "";
}

public static class ElasticTest
{
    public static readonly string Url = Environment.GetEnvironmentVariable("BB_TEST_ELASTIC") ?? "http://127.0.0.1:9200";

    /// <summary>Services from AddCustomElasticSearch over the stand-in, with an index prefix unique to the caller.</summary>
    public static ServiceProvider Provider(string? prefix = null, Action<IServiceCollection>? more = null)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ElasticSearchSettings:Url"] = Url,
            ["ElasticSearchSettings:IndexPrefix"] = prefix ?? $"t{Guid.NewGuid():N}-",
            ["ElasticSearchSettings:RequestTimeoutSeconds"] = "10",
        }).Build();
        var services = new ServiceCollection().AddLogging().AddCustomElasticSearch(config);
        // The callback runs before the container is built, so registrations such as
        // AddElasticIndex take part in resolution.
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    public static ProductDocument[] Products() =>
    [
        new() { Id = "1", Name = "Red Hammer", Category = "tools", Price = 10, Created = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc) },
        new() { Id = "2", Name = "Blue Hammer", Category = "tools", Price = 25, Created = new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc) },
        new() { Id = "3", Name = "Green Apple", Category = "food", Price = 2, Created = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc) },
        new() { Id = "4", Name = "Red Apple", Category = "food", Price = 3, Created = new DateTime(2024, 4, 1, 0, 0, 0, DateTimeKind.Utc) },
    ];
}

public class ElasticRepositoryTests
{
    [Fact]
    public void Index_names_take_the_prefix_drop_Document_and_honour_overrides()
    {
        using var sp = ElasticTest.Provider("pre-", s => s.AddElasticIndex<ProductSearch>("as-given"));
        // ProductDocument becomes "product": the Document suffix is dropped, the name is
        // lower-cased and the prefix is added. Fixed-Name keeps its case, and a name passed to
        // AddElasticIndex gets no prefix.
        Assert.Equal("pre-product", sp.GetRequiredService<IElasticIndex<ProductDocument>>().IndexName);
        Assert.Equal("pre-Fixed-Name", sp.GetRequiredService<IElasticIndex<NamedDocument>>().IndexName);
        Assert.Equal("as-given", sp.GetRequiredService<IElasticIndex<ProductSearch>>().IndexName);
    }

    private class ProductSearch;

    [Fact]
    public void Settings_prefer_the_api_key_need_credentials_for_the_cloud_and_mask_secrets()
    {
        var settings = new ElasticSearchSettings { Url = ElasticTest.Url, Username = "u", Password = "pw-secret", ApiKey = "key-secret" };
        // Both an api key and a username/password are given, and the client ends up authenticating
        // with the api key.
        Assert.IsType<global::Elastic.Transport.ApiKey>(settings.CreateClient().ElasticsearchClientSettings.Authentication);
        // Neither the password nor the api key appears in ToString.
        Assert.DoesNotContain("secret", settings.ToString());
        // A CloudId with no credentials is rejected when the client is created.
        Assert.Throws<InvalidOperationException>(() => new ElasticSearchSettings { CloudId = "c:Y2xvdWQ=" }.CreateClient());
    }

    [Fact]
    public async Task Documents_are_created_read_updated_upserted_and_deleted()
    {
        using var sp = ElasticTest.Provider();
        var repo = sp.GetRequiredService<IElasticRepository<ProductDocument>>();
        var doc = ElasticTest.Products()[0];

        Assert.True(await repo.CreateItemAsync(doc));
        // A second create with the same id returns false instead of overwriting the document.
        Assert.False(await repo.CreateItemAsync(doc));
        Assert.True(await repo.IsItemExistsAsync("1"));
        Assert.False(await repo.IsItemExistsAsync("9"));
        // Reading a missing id returns null rather than throwing.
        Assert.Null(await repo.GetItemByIdAsync("9"));

        doc.Price = 12;
        Assert.True(await repo.UpdateItemAsync(doc));
        // Updating an id that does not exist returns false.
        Assert.False(await repo.UpdateItemAsync(new ProductDocument { Id = "9" }));
        Assert.Equal(12, (await repo.GetItemByIdAsync("1"))!.Price);

        await repo.UpsetsItemAsync(new ProductDocument { Id = "1", Name = "Replaced" });
        // The upsert replaces the whole document: Price drops to 0 instead of keeping 12.
        Assert.Equal(("Replaced", 0d), ((await repo.GetItemByIdAsync("1"))!.Name, (await repo.GetItemByIdAsync("1"))!.Price));

        Assert.True(await repo.RemoveItemByIdAsync("1"));
        Assert.False(await repo.RemoveItemByIdAsync("1"));
        Assert.False(await repo.IsItemExistsAsync("1"));
    }

    [Fact]
    public async Task Bulk_reports_each_failed_item_and_throws_on_request()
    {
        using var sp = ElasticTest.Provider();
        var repo = sp.GetRequiredService<IElasticRepository<ProductDocument>>();
        // A 600-character id is over Elasticsearch's 512-byte document id limit, so only that item
        // is rejected.
        var tooLong = new string('x', 600);

        var result = await repo.BulkUpsetsAsync([.. ElasticTest.Products(), new ProductDocument { Id = tooLong }]);

        // TotalCount counts all five items attempted, and one failure is enough to make IsSuccess
        // false.
        Assert.Equal((5, false), (result.TotalCount, result.IsSuccess));
        Assert.Equal(["1", "2", "3", "4"], result.SucceededIds);
        var failure = Assert.Single(result.Failures);
        Assert.Equal((tooLong, 400), (failure.Id, failure.Status));
        Assert.Equal(4, await repo.CountAsync());
        // The thrown exception's Errors are keyed by document id and hold the same reason the
        // failure carried.
        var thrown = Assert.Throws<ElasticBulkOperationException>(result.ThrowIfAnyFailed);
        Assert.Equal(failure.Reason, Assert.Single(thrown.Errors[tooLong]));
    }

    [Fact]
    public async Task Search_applies_text_each_filter_sort_and_page_then_count_and_delete_all()
    {
        using var sp = ElasticTest.Provider();
        var repo = sp.GetRequiredService<IElasticRepository<ProductDocument>>();
        Assert.True((await repo.BulkUpsetsAsync(ElasticTest.Products())).IsSuccess);

        // Results are sorted by ascending price so the id order is fixed: 3 (2), 4 (3), 1 (10), 2
        // (25).
        async Task<string> Ids(params ElasticFilter[] filters) => string.Join(",", (await repo.SearchAsync(
            new ElasticSearchRequest { Filters = filters, Sorts = [ElasticSort.Asc("price")] })).Items.Select(p => p.Id));

        // Exact matches go on the keyword subfield, so "food" matches the whole category value.
        Assert.Equal("3,4", await Ids(ElasticFilter.Eq("category.keyword", "food")));
        Assert.Equal("1,2", await Ids(ElasticFilter.NotEq("category.keyword", "food")));
        // In matches prices 2 and 25, and the price order lists them as 3 then 2.
        Assert.Equal("3,2", await Ids(ElasticFilter.In("price", 2, 25)));
        Assert.Equal("1,2", await Ids(ElasticFilter.Gt("price", 3)));
        Assert.Equal("4,1,2", await Ids(ElasticFilter.Gte("price", 3)));
        Assert.Equal("3", await Ids(ElasticFilter.Lt("price", 3)));
        // A decimal bound 3.0m behaves the same as the integer 3.
        Assert.Equal("3,4", await Ids(ElasticFilter.Lte("price", 3.0m)));
        Assert.Equal("3,4", await Ids(ElasticFilter.Gte("created", new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc))));
        // Contains is case-insensitive here: "APP" finds both Apples.
        Assert.Equal("3,4", await Ids(ElasticFilter.Contains("name", "APP")));

        // "red" matches Red Hammer (10) and Red Apple (3). Descending price gives 1 then 4, so
        // page 2 of size 1 holds 4, with a total of 2 over 2 pages.
        var page = await repo.SearchAsync(new ElasticSearchRequest
        {
            SearchText = "red", SearchFields = ["name"], Sorts = [ElasticSort.Desc("price")], Page = 2, PageSize = 1
        });
        Assert.Equal(("4", 2L, 2), (Assert.Single(page.Items).Id, page.TotalCount, page.TotalPages));

        Assert.Equal(2, await repo.CountAsync(new ElasticSearchRequest { Filters = [ElasticFilter.Eq("category.keyword", "tools")] }));
        // DeleteAllAsync returns how many documents it removed.
        Assert.Equal(4, await repo.DeleteAllAsync());
        Assert.Equal(0, await repo.CountAsync());
    }
}
