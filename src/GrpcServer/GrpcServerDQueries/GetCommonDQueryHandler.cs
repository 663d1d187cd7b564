/*
 * Answers a paged query request. It first rejects requests whose let config yields no variables or
 * whose paging is invalid. A selector with a "groupBy" field is turned into a grouped query over
 * the filters, which is counted, paged and listed here. Any other request is passed, through
 * reflection, to a generic extension method typed by the first let variable's entity.
 */
using System.Reflection;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.EFCore.EFQuery;
using BuildingBlocks.Exceptions;
using BuildingBlocks.UtilsExtensions;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BuildingBlocks.GrpcServer.GrpcServerDQueries;

public class GetCommonDQueryHandler
    : IQueryHandler<GetCommonDQueryRequest, GetCommonDQueryResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetCommonDQueryHandler> _logger;

    public GetCommonDQueryHandler(
        IDbContext context,
        ILogger<GetCommonDQueryHandler> logger,
        IMapper mapper
    )
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    public async Task<GetCommonDQueryResult> Handle(
        GetCommonDQueryRequest request,
        CancellationToken cancellationToken
    )
    {
        _logger.LogInformation(
            "QueryHandler {Query}, Request {Request}",
            nameof(GetCommonDQueryRequest),
            request
        );
        request.NotBeNull(nameof(GetCommonDQueryRequest));

        // An empty result means no entity could be resolved from the let config, so the request is
        // rejected before any database work.
        var letExpr = request.Let.GetLetVariable();
        if (letExpr.Count == 0)
        {
            throw new BadRequestException(
                "No entity was found",
                StatusCodes.Status400BadRequest,
                null
            )
            {
                Errors = new Dictionary<string, string[]>()
                {
                    {
                        "let",
                        new[]
                        {
                            "No entity with given let config "
                                + JsonConvert.SerializeObject(request.Let)
                        }
                    }
                }
            };
        }

        // The last clause keeps (PageIndex - 1) * PageSize, used in Skip below, within int range;
        // for example, PageSize 10 allows PageIndex up to int.MaxValue / 10 + 1.
        if (
            request.PageSize < 1
            || request.PageIndex < 1
            || request.PageIndex - 1 > int.MaxValue / request.PageSize
        )
        {
            throw new BadRequestException(
                "Invalid paging parameters",
                StatusCodes.Status400BadRequest,
                null
            )
            {
                Errors = new Dictionary<string, string[]>()
                {
                    {
                        "paging",
                        new[]
                        {
                            "PageIndex and PageSize must be positive, got PageIndex "
                                + request.PageIndex
                                + " and PageSize "
                                + request.PageSize
                        }
                    }
                }
            };
        }

        if (request.Selector.Fields.ContainsKey("groupBy"))
        {
            // A null query is answered with an empty list and page info left at its defaults,
            // instead of being treated as an error.
            var query = _context.CreateGroupByExpression(request.Selector, request.FiltersV3);
            if (query == null)
            {
                return new GetCommonDQueryResult(
                    new List<dynamic>(),
                    new CommonPageInfoResDto()
                );
            }

            // Writes the generated SQL of the unpaged grouped query to the console.
            System.Console.WriteLine(
                Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToQueryString(
                    query
                )
            );

            var pageInfo = new CommonPageInfoResDto
            {
                PageIndex = request.PageIndex,
                PageSize = request.PageSize,
                TotalItems = await query.CountAsync()
            };

            // Ceiling division: for example, 25 items with PageSize 10 give 25 / 10 = 2, plus 1
            // for the remainder of 5, so 3 pages.
            pageInfo.TotalPages =
                pageInfo.TotalItems / request.PageSize
                + (pageInfo.TotalItems % request.PageSize == 0 ? 0 : 1);

            // PageIndex is 1-based, so PageIndex 3 with PageSize 10 skips 20 rows and takes 10.
            query = query.Skip((request.PageIndex - 1) * request.PageSize).Take(request.PageSize);
            System.Console.WriteLine("begin-query: ");
            System.Console.WriteLine(
                Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToQueryString(
                    query
                )
            );

            System.Console.WriteLine("end-query: ");
            return new GetCommonDQueryResult((await query.ToListAsync(cancellationToken)).ToList(), pageInfo);
        }

        // Only the first let variable decides the entity type; any others are not used on this
        // path.
        var (key, value) = letExpr.First();
        var type = value.Type;
        // Single throws unless exactly one public method has this name. The entity type must have
        // a public Id property, because its property type is the second generic argument. The
        // Invoke result is cast to the task and awaited.
        return await (Task<GetCommonDQueryResult>)typeof(CommonDQuerysExtensions)
            .GetMethods()
            .Single(p => p.Name == "ApplyGetCommonDQueryAsync")
            .MakeGenericMethod(type, type.GetProperty("Id")!.PropertyType)
            .Invoke(null, [_context, request, _logger, cancellationToken])!;
    }
}
