/*
 * Builds lookup queries over one entity type. A runtime-Type entry point reflects into the generic
 * method. The generic method takes the caller's scoped queryable and applies merged filters,
 * search text, an id list and optional orderings, in that order. It then projects the rows to
 * CommonLookupResDto through the service provider.
 */
using System.Reflection;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.EFCore;
using BuildingBlocks.EFCore.EFQuery;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.Lookups;

public static class LookupCommonEfExtensions
{
	/// <summary>
	/// Trả về IQueryable của CommonLookupResDto theo type runtime.
	/// </summary>
	public static Task<IQueryable<CommonLookupResDto>?> GetCommonLookupsQueryableByTypeAsync(
		this IServiceProvider _sp,
		Type type,                                      // <-- runtime Type
		IDictionary<string, CommonPropFilterItemDto>? filters = null,
		IDictionary<string, CommonPropOrderValue>? orders = null,
		IList<CommonPropOrderV3Dto>? ordersV3 = null,
		FilterRuleSet? filtersV3 = null,
		string? search = null,
		string? ids = null,
		CancellationToken cancellationToken = default)
	{
		// gọi phiên bản generic qua reflection
		var genericMethod = typeof(LookupCommonEfExtensions)
				.GetMethod(nameof(GetCommonLookupsQueryableAsync), BindingFlags.Static | BindingFlags.Public)!
				.MakeGenericMethod(type);

		// The argument array must follow the generic method's parameter order, with the service
		// provider first as the extension receiver; the target is null because the method is
		// static.
		return (Task<IQueryable<CommonLookupResDto>?>)genericMethod.Invoke(null, new object?[]
		{
            _sp, filters, orders, ordersV3, filtersV3, search, ids, cancellationToken
		})!;
	}

	public static async Task<IQueryable<CommonLookupResDto>> GetCommonLookupsQueryableAsync<TEntity>(
		this IServiceProvider _sp,
		IDictionary<string, CommonPropFilterItemDto>? filters = null,
		IDictionary<string, CommonPropOrderValue>? orders = null,
		IList<CommonPropOrderV3Dto>? ordersV3 = null,
		FilterRuleSet? filtersV3 = null,
		string? search = null,
		string? ids = null,
		CancellationToken cancellationToken = default)
		where TEntity : class
	{
		// Records are read within the caller's data scope first, so rule filters and search only
		// ever narrow that scoped set. The V1 map filters are ANDed with the V3 rule set.
		var req = new CommonGetAllReqDto { FiltersV3 = filtersV3 };
		// Copying the map into the request lets GetMergedFiltersV1NV3ToV3 fold it together with
		// FiltersV3 into one rule set for a single ApplyFilters call.
		if (filters is not null) req.Filters.Add(filters);
		var query = (await DbContextScopedQueryableExtensions.GetScopedQueryableAsync<TEntity>(_sp, null, null, cancellationToken))
						.ApplyFilters(req.GetMergedFiltersV1NV3ToV3());
		query = await EntitySearchQueryExtensions.ApplySearchAsync(_sp, query, search, cancellationToken);
		// Runs after search, so the id filter narrows rows that already passed both filters and
		// search.
		query = await EntityQueryFilterByIdsExtensions.QueryFilterByIdsAsync(_sp, query, ids!, cancellationToken);

		if (orders is not null)
		{
			// The logger factory is resolved only when orders exist, so a call without orders
			// never needs ILoggerFactory registered.
			var loggerFactory = _sp.GetRequiredService<ILoggerFactory>();
			var logger = loggerFactory.CreateLogger("GetCommonLookupsQueryableAsync");
			query = query.ApplyOrders(orders, logger);
		}

		// Projection comes last, so filters, search and ordering all run against entity
		// properties.
		return await EntityQueryLookupMapperExtensions.MapToQueryableLookupAsync(_sp, query, cancellationToken);
	}
}
