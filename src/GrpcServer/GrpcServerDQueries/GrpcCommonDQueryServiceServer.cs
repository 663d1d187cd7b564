/*
 * Turns dynamic-query results into protobuf Structs: dictionary rows by their keys, other objects
 * by their non-indexer public properties, each value mapped to a protobuf Value. Only
 * CustomException with status 400 and KeyNotFoundException are turned into an RpcException here;
 * other exceptions leave the method unchanged.
 */
using System.Collections;
using System.Globalization;
using System.Net;
using App.Grpc.Protobuf.Common.v1;
using BuildingBlocks.Exceptions;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using MediatR;

namespace BuildingBlocks.GrpcServer.GrpcServerDQueries;

/// <summary>
/// gRPC endpoint of the dynamic query: the request Struct is read by GetCommonDQueryRequest.Of and
/// sent through MediatR; each result row becomes a Struct. A bad request is InvalidArgument.
/// </summary>
public class GrpcCommonDQueryServiceServer(ISender sender) : CommonDQueryService.CommonDQueryServiceBase
{
    public override async Task<CommonDQueryResDto> GetCommonDQuery(Struct request, ServerCallContext context)
    {
        GetCommonDQueryResult result;
        try
        {
            result = await sender.Send(GetCommonDQueryRequest.Of(request), context.CancellationToken);
        }
        catch (CustomException ex) when (ex.StatusCode == HttpStatusCode.BadRequest)
        {
            // Each entry becomes key: messages, for example Name with messages required and too
            // long gives Name: required, too long; entries are then joined with semicolons.
            var errors = string.Join("; ", ex.Errors.Select(e => e.Key + ": " + string.Join(", ", e.Value)));
            // With no errors the status detail is just the message; otherwise the joined errors
            // follow it in parentheses.
            throw new RpcException(new Status(StatusCode.InvalidArgument, errors.Length > 0 ? ex.Message + " (" + errors + ")" : ex.Message));
        }
        catch (KeyNotFoundException ex)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, ex.Message));
        }

        var reply = new CommonDQueryResDto { PageInfo = result.PageInfo };
        reply.Items.AddRange(result.Items.Select(ToStruct));
        return reply;
    }

    private static Struct ToStruct(object? row)
    {
        // A null row, or an object with no public properties, yields an empty Struct.
        var result = new Struct();
        if (row is IDictionary dictionary)
        {
            // Keys are rendered with the invariant culture, so keys that render the same overwrite
            // each other, the later one winning.
            foreach (DictionaryEntry entry in dictionary)
                result.Fields[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)!] = ToValue(entry.Value);
        }
        else if (row is not null)
        {
            // Indexers are skipped because GetValue would need index arguments for them.
            foreach (var property in row.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
                result.Fields[property.Name] = ToValue(property.GetValue(row));
        }

        return result;
    }

    /// <summary>
    /// Struct numbers are doubles, so each listed numeric type is converted to double, and long
    /// values beyond 2^53 are not kept exactly; anything else, such as dates or enums, is sent as
    /// its invariant-culture string.
    /// </summary>
    private static Value ToValue(object? value) => value switch
    {
        null => Value.ForNull(),
        string s => Value.ForString(s),
        bool b => Value.ForBool(b),
        byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal
            => Value.ForNumber(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        _ => Value.ForString(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)
    };
}
