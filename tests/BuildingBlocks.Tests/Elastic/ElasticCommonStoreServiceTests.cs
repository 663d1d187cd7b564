/*
 * Runs ElasticCommonStoreService against a live Elasticsearch index in one sequence of calls,
 * checking the status codes and payloads in its replies. The four products are added first, so
 * later calls see ids 1 and 2 in tools and 3 and 4 in food, priced 10, 25, 2 and 3.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.NoSql.ElasticSearch;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.Tests.Elastic;

public class ElasticCommonStoreServiceTests
{
    [Fact]
    public async Task Store_adds_reads_pages_looks_up_and_deletes()
    {
        using var sp = ElasticTest.Provider();
        // ActivatorUtilities builds the store from the container's services without the store
        // itself being registered.
        var store = ActivatorUtilities.CreateInstance<ElasticCommonStoreService<ProductDocument>>(sp);
        foreach (var product in ElasticTest.Products())
            Assert.Equal(200, (await store.AddAsync(product)).Status);
        // Adding id 1 a second time gives 500, not an overwrite.
        Assert.Equal(500, (await store.AddAsync(ElasticTest.Products()[0])).Status);

        Assert.Equal("Green Apple", (await store.GetByIdAsync(new CommonActionByIdReqDto { Id = "3" })).Data.Name);
        Assert.Equal(404, (await store.GetByIdAsync(new CommonActionByIdReqDto { Id = "9" })).Status);

        var food = await store.GetAllAsync(new CommonGetAllReqDto
        {
            Filters = { { "category", new CommonPropFilterItemDto { ConOp = CommonCondOpValue.Eq, Value = "food" } } },
            Orders = { { "price", CommonPropOrderValue.Desc } }
        });
        // The food items are 3 (price 2) and 4 (price 3), so descending price gives 4 then 3.
        Assert.Equal(["4", "3"], food.Data.Items.Select(p => p.Id));

        // Ascending price orders the items 3, 4, 1, 2. PageIndex 2 with size 3 skips three and
        // leaves only 2 out of a total of 4, which shows that pages count from 1.
        var page = new CommonGetPageReqDto { PageIndex = 2, PageSize = 3, Orders = { { "price", CommonPropOrderValue.Asec } } };
        var second = await store.GetPageAsync(page);
        Assert.Equal((4L, "2"), (second.Data.TotalCount, Assert.Single(second.Data.Items).Id));
        Assert.Equal(["2"], await store.StreamItemsPageAsync<ProductDocument>(page).Select(p => p.Id).ToListAsync());

        var lookup = await store.LookupGetByIdAsync(new CommonActionByIdReqDto { Id = "1" });
        // The lookup text comes back as "1", the id, not the product name.
        Assert.Equal(("1", "1"), (lookup.Data.Id, lookup.Data.Text));
        Assert.Equal(4, (await store.LookupGetAllAsync(new CommonGetAllReqDto())).Data.Items.Count);
        page.PageIndex = 1;
        // Page 1 of the same ascending order holds the first three ids.
        Assert.Equal(["3", "4", "1"], (await store.LookupGetPageAsync(page)).Data.Items.Select(l => l.Id));

        Assert.Equal(200, (await store.UpdateAsync(new ProductDocument { Id = "2", Name = "Hammer" })).Status);
        Assert.Equal("Hammer", (await store.GetByIdAsync(new CommonActionByIdReqDto { Id = "2" })).Data.Name);
        // Updating the missing id 9 gives 404, unlike a duplicate add, which gives 500.
        Assert.Equal(404, (await store.UpdateAsync(new ProductDocument { Id = "9" })).Status);

        Assert.Equal(200, (await store.DeleteAsync(new CommonActionByIdReqDto { Id = "1" })).Status);
        // A second delete of the same id finds nothing and gives 404.
        Assert.Equal(404, (await store.DeleteAsync(new CommonActionByIdReqDto { Id = "1" })).Status);
        Assert.Equal(3, (await store.GetAllAsync(new CommonGetAllReqDto())).Data.Items.Count);
    }
}
