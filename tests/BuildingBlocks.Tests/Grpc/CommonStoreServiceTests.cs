/*
 * Checks how AbstractCommonStoreService turns the results of its Internal* methods into replies,
 * without any storage behind it. Store returns or throws whatever its outcome function gives: an
 * item leads to a success, null to a not-found, a CustomException to its own status and errors,
 * and any other exception to 500. The tests compare the status, title, errors and data of the
 * public methods' replies. LastGetAll records the request the base class passes down when asked
 * for several ids.
 */
using System.Net;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BuildingBlocks.Tests.Grpc;

public class CommonStoreServiceTests
{
    public class Item : IHasIdProp<string>, ICustomGrpcResponseData
    {
        public string Id { get; set; } = "";
    }

    // Every Internal* call takes its outcome from the function: a value, null, or a throw.
    private class Store(Func<Item?> outcome)
        : AbstractCommonStoreService<Item, string, Item, GenericGrpcResponseMessage<Item>, GenericGrpcListResDto<Item>,
            GenericGrpcResponseListMessage<Item>, GenericGrpcPageResDto<Item>, GenericGrpcResponsePageMessage<Item>, Item, Item>(
            NullLogger.Instance, new ServiceCollection().BuildServiceProvider())
    {
        /// <summary>
        /// Holds the last request handed to InternalGetAllAsync, so the test can inspect the filter
        /// the base class built.
        /// </summary>
        public CommonGetAllReqDto? LastGetAll;

        /// <summary>
        /// Calls outcome on each invocation and outside any async method, so a throwing function
        /// throws directly from the Internal* call instead of returning a faulted task.
        /// </summary>
        private Task<T> Run<T>(Func<Item?, T> map) => Task.FromResult(map(outcome()));
        protected override Task<Item> InternalAddAsync(Item req, CancellationToken ct = default) => Run(i => i!);
        protected override Task InternalDeleteAsync(CommonActionByIdReqDto req, CancellationToken ct = default) => Run(i => i);
        protected override Task<Item> InternalUpdateAsync(Item req, CancellationToken ct = default) => Run(i => i!);
        protected override Task<Item> InternalGetByIdAsync(CommonActionByIdReqDto req, CancellationToken ct = default) => Run(i => i!);
        protected override Task<GenericGrpcPageResDto<Item>> InternalGetPageAsync(CommonGetPageReqDto req, CancellationToken ct = default)
            => Run(i => new GenericGrpcPageResDto<Item> { Items = { i! }, TotalCount = 1 });
        protected override Task<GenericGrpcListResDto<Item>> InternalGetAllAsync(CommonGetAllReqDto req, CancellationToken ct = default)
        {
            LastGetAll = req;
            return Run(i => new GenericGrpcListResDto<Item> { Items = { i! } });
        }
        protected override Task<CommonLookupResDto> InternalLookupGetByIdAsync(CommonActionByIdReqDto req, CancellationToken ct = default)
            => Run(i => i is null ? null! : new CommonLookupResDto { Id = i.Id, Text = i.Id });
        protected override Task<CommonLookupListResDto> InternalLookupGetAllAsync(CommonGetAllReqDto req, CancellationToken ct = default)
            => Run(i => new CommonLookupListResDto { Items = { new CommonLookupResDto { Id = i!.Id } } });
        protected override Task<CommonLookupPageResDto> InternalLookupGetPageAsync(CommonGetPageReqDto req, CancellationToken ct = default)
            => Run(i => new CommonLookupPageResDto { Items = { new CommonLookupResDto { Id = i!.Id } }, TotalCount = 1 });
        /// <summary>
        /// The streaming members are not exercised by these tests.
        /// </summary>
        public override IAsyncEnumerable<CommonLookupResDto> StreamLookupsAsync(CommonGetAllReqDto req, CancellationToken ct = default)
            => throw new NotSupportedException();
        public override IAsyncEnumerable<CommonLookupResDto> StreamLookupsPageAsync(CommonGetPageReqDto req, CancellationToken ct = default)
            => throw new NotSupportedException();
    }

    [Fact]
    public async Task Success_replies_carry_data_and_ids_become_one_in_filter()
    {
        var store = new Store(() => new Item { Id = "a" });

        var byId = await store.GetByIdAsync(new CommonActionByIdReqDto { Id = "a" });
        Assert.Equal((200, "Success", "a"), (byId.Status, byId.Title, byId.Data.Id));

        // The single item comes from the outcome function, not from matching ids, so only the
        // status and the number of items are checked.
        var byIds = await store.LookupGetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { "a", "b" }, Context = { { "k", "v" } } });
        Assert.Equal(200, byIds.Status);
        Assert.Single(byIds.Data.Items);
        var list = await store.GetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { "a", "b" }, Context = { { "k", "v" } } });
        Assert.Single(list.Data.Items);
        // The ids a and b are joined into one In filter on "id" with the value "a,b" and the And
        // operator, and the request Context is carried over.
        var filter = store.LastGetAll!.Filters["id"];
        Assert.Equal((CommonCondOpValue.In, CommonLogicOpValue.And, "a,b"), (filter.ConOp, filter.LogOp, filter.Value));
        Assert.Equal("v", store.LastGetAll.Context["k"]);
    }

    [Fact]
    public async Task Failures_become_replies_custom_status_500_and_404()
    {
        // The exception's status and message become the reply's Status and Title, and its Errors
        // dictionary is copied key by key with the messages in order.
        var custom = new Store(() => throw new CustomException("taken", HttpStatusCode.Conflict) { Errors = { { "Name", ["in use", "reserved"] } } });
        var add = await custom.AddAsync(new Item());
        Assert.Equal((409, "taken"), (add.Status, add.Title));
        Assert.Equal(["in use", "reserved"], add.Errors["Name"]);
        var delete = await custom.DeleteAsync(new CommonActionByIdReqDto { Id = "a" });
        Assert.Equal((409, "taken"), (delete.Status, delete.Title));
        Assert.Contains("reserved", delete.Errors["Name"]);
        var list = await custom.GetAllAsync(new CommonGetAllReqDto());
        Assert.Equal(409, list.Status);
        // Even on failure, the list reply has a Data object with an empty Items list.
        Assert.Empty(list.Data.Items);

        var other = new Store(() => throw new InvalidOperationException("boom"));
        var update = await other.UpdateAsync(new Item());
        Assert.Equal((500, "boom"), (update.Status, update.Title));
        // An update that fails leaves Data null.
        Assert.Null(update.Data);
        var page = await other.LookupGetPageAsync(new CommonGetPageReqDto());
        Assert.Equal((500, "boom"), (page.Status, page.Title));

        var missing = new Store(() => null);
        var byId = await missing.GetByIdAsync(new CommonActionByIdReqDto { Id = "x" });
        Assert.Equal(404, byId.Status);
        // A null result gives 404 with a message under "Id" that names the requested id.
        Assert.Equal(["Not found record with id x"], byId.Errors["Id"]);
        var lookup = await missing.LookupGetByIdAsync(new CommonActionByIdReqDto { Id = "x" });
        Assert.Equal((404, "Not found record with id x"), (lookup.Status, lookup.Errors["Id"]));
    }
}
