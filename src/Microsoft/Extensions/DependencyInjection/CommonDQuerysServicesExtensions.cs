/*
 * Registers and serves a generic gRPC query that projects, filters, sorts and pages the rows of an
 * aggregate type through Entity Framework Core. At startup the service registration runs first. It
 * initializes the expression parser from the given assemblies and registers the MediatR handler
 * and validator. The app mapping then exposes the gRPC server. A request is built from a protobuf
 * Struct, and its let and expression maps become a projection lambda. The generic query helper
 * runs that lambda over a no-tracking set after filters and orders, counting matches before taking
 * one page.
 */
using System.Linq.Expressions;
using System.Reflection;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Model;
using BuildingBlocks.EFCore;
using BuildingBlocks.EFCore.EFQuery;
using BuildingBlocks.GrpcServer.GrpcServerDQueries;
using BuildingBlocks.UtilsExtensions;
using BuildingBlocks.Web;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CommonDQuerysServicesExtensions
    {
        public static void AddCustomBBCommonDQuery(this IServiceCollection services, Assembly[] assemblies)
        {
            // Initializes the expression parser with the given assemblies at registration time,
            // before any request can build a projection.
            ExpressionParserExtension.InitExpressionParserExtension(assemblies);
            // Scoped lifetime gives each request scope its own handler and validator instances.
            services.AddScoped<IRequestHandler<GetCommonDQueryRequest, GetCommonDQueryResult>, GetCommonDQueryHandler>();
            services.AddScoped<IValidator<GetCommonDQueryRequest>, GetCommonDQueryValidator>();
        }

        /// <summary>
        /// The cast throws InvalidCastException at runtime if the builder passed in does not
        /// implement IEndpointRouteBuilder.
        /// </summary>
        public static void UseCustomBBCommonDQuery(this IApplicationBuilder app, Assembly[] assemblies)
        {
            ((IEndpointRouteBuilder)app).MapGrpcService<GrpcCommonDQueryServiceServer>();
        }
    }
}

namespace BuildingBlocks.GrpcServer.GrpcServerDQueries
{
    public static class CommonDQuerysExtensions
    {
        /// <summary>
        /// Passes the let parameters and the expression map to the parser; the result is typed
        /// object, so callers cast it to the lambda type they expect.
        /// </summary>
        public static object GetDictionaryDQueryExpression(this Dictionary<string, string> letParameters
            , Dictionary<string, string> expression)
        {
            return ExpressionParserExtension.GetDictionaryDynamicExpression(letParameters, expression);
        }
        /// <summary>
        /// Counts the projected query before Skip and Take, so TotalItems covers every filtered row
        /// rather than just the returned page.
        /// </summary>
        public static async Task<GetCommonDQueryResult> ApplyGetCommonDQueryAsync<TEntity, TEntityId>(IDbContext context
            , GetCommonDQueryRequest request, ILogger _logger
            , CancellationToken cancellationToken) where TEntity : Aggregate<TEntityId>
        {
            // The dynamic conversion happens at runtime; if the parser's result is not a lambda
            // from TEntity to a string-keyed dictionary, this assignment fails.
            Expression<Func<TEntity, Dictionary<string, object>>> expr = (dynamic)request.Let.GetDictionaryDQueryExpression(request.Expression);

            var orders = new Dictionary<string, CommonPropOrderValue>();
            if (!string.IsNullOrWhiteSpace(request.OrderBy))
            {
                // Each comma-separated key is trimmed, and any key containing a minus sign sorts
                // descending with leading and trailing minus signs removed. For example, "name,
                // -age" gives name ascending and age descending. TryAdd keeps the first direction
                // when a key repeats.
                foreach (var item in request.OrderBy.Split(','))
                {
                    if (item.Contains('-'))
                        orders.TryAdd(item.Trim().Trim('-'), CommonPropOrderValue.Desc);
                    else
                        orders.TryAdd(item.Trim(), CommonPropOrderValue.Asec);
                }
            }

            // Filters and orders run on entity properties before the projection replaces them with
            // dictionaries, and AsNoTracking keeps these read-only rows out of the change tracker.
            var query = context
                .Set<TEntity>()
                .AsNoTracking()
                .ApplyFilters(request.FiltersV3)
                .ApplyOrders<TEntity, TEntityId>(orders, _logger);

            var finalQuery = query.Select(expr);
            var pageInfo = new CommonPageInfoResDto
            {
                PageIndex = request.PageIndex,
                PageSize = request.PageSize,
                TotalItems = await finalQuery.CountAsync()
            };

            // Ceiling division: 101 items with page size 50 gives (101 + 49) / 50 = 3 pages.
            pageInfo.TotalPages = (pageInfo.TotalItems + request.PageSize - 1) / request.PageSize;

            // Pages are one-based, so page 2 of size 50 skips 50 rows and takes the next 50.
            finalQuery = finalQuery
                .Skip((request.PageIndex - 1) * request.PageSize)
                .Take(request.PageSize);

            // Writes the SQL generated for the paged query to the console between marker lines
            // before it runs.
            Console.WriteLine("begin-query: ");
            Console.WriteLine(finalQuery.ToQueryString());
            Console.WriteLine("end-query: ");
            var items = await finalQuery.ToListAsync(cancellationToken);

            // Each projected dictionary is boxed as object, so the result list carries no entity
            // type.
            return new GetCommonDQueryResult(items.ToList().Select(f => (object)f).ToList()
                , pageInfo);
        }

        public static bool MapDefaultServer = true;
    }


    public record GetCommonDQueryRequest : IQuery<GetCommonDQueryResult>
    {
        public virtual FilterRuleSet? FiltersV3 { get; set; }
        public virtual string? Search { get; set; }
        public virtual string? Sorts { get; set; }
        public virtual string? OrderBy { get; set; }
        public virtual string? Filters { get; set; }
        public virtual int PageIndex { get; set; }

        public virtual int PageSize { get; set; }

        public virtual Dictionary<string, string> Expression { get; set; }
        public virtual Dictionary<string, string> Let { get; set; }
        public virtual Google.Protobuf.WellKnownTypes.Struct Selector { get; set; }
        /// <summary>
        /// The let and expression fields must be present as nested structs, because indexing Fields
        /// with a missing key throws, and only their string values are kept. Page defaults to 1 and
        /// page size to 50. Numbers arriving as double are truncated, so 2.7 becomes page 2.
        /// </summary>
        public static GetCommonDQueryRequest Of(Google.Protobuf.WellKnownTypes.Struct s)
        {
            var request = new GetCommonDQueryRequest();
            var dic = s.GrpcStructToDictionary().NotBeNull();
            var dicLetParameters = s.Fields["let"].StructValue.GrpcStructToDictionary().NotBeNull();

            var dicExpression = s.Fields["expression"].StructValue.GrpcStructToDictionary().NotBeNull();
            request.Selector = s;
            request.PageIndex = 1;
            request.PageSize = 50;

            request.Let = new Dictionary<string, string>();
            request.Expression = new Dictionary<string, string>();
            foreach (var item in dicLetParameters)
            {
                if (item.Value is string str)
                    request.Let[item.Key] = str;
            }

            foreach (var item in dicExpression)
            {
                if (item.Value is string str)
                    request.Expression[item.Key] = str;
            }

            if (dic.TryGetValue("page", out var p))
            {
                if (p is int i)
                    request.PageIndex = i;
                else if (p is double d)
                    request.PageIndex = (int)d;
            }

            if (dic.TryGetValue("pageSize", out var pSize))
            {
                if (pSize is int i)
                    request.PageSize = i;
                else if (pSize is double d)
                    request.PageSize = (int)d;
            }

            if (dic.TryGetValue("search", out var search))
            {
                if (search is string str)
                    request.Search = str;
            }

            // The sort string becomes OrderBy, which the query helper splits into ordering keys.
            if (dic.TryGetValue("sort", out var sorts))
            {
                if (sorts is string str)
                    request.OrderBy = str;
            }

            if (dic.TryGetValue("filters", out var filters))
            {
                // The raw string is kept in Filters as well. A string that is not valid protobuf
                // JSON for a FilterRuleSet makes ParseJson throw, so the whole request fails.
                if (filters is string str)
                {
                    request.Filters = str;
                    // The handler filters by FiltersV3: the string is a FilterRuleSet in protobuf JSON.
                    request.FiltersV3 = FilterRuleSet.Parser.ParseJson(str);
                }
            }

            return request;
        }
    }

    public record GetCommonDQueryResult(List<object> Items, CommonPageInfoResDto PageInfo);
    /// <summary>
    /// Rejects requests whose let or expression map is null or empty, since both feed the
    /// projection lambda.
    /// </summary>
    public class GetCommonDQueryValidator : AbstractValidator<GetCommonDQueryRequest>
    {
        public GetCommonDQueryValidator()
        {
            RuleFor(x => x.Let).NotNull().NotEmpty();
            RuleFor(x => x.Expression).NotNull().NotEmpty();
        }
    }
}
