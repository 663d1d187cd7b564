/*
 * Turns protobuf filter DTOs into MongoDB query parts. One helper gives the lowercase operator
 * name and another renders a value as a quoted literal. GetBsonFilterAsExpersion builds a typed
 * filter that requires one condition per dictionary entry.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using Google.Protobuf;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BuildingBlocks.NoSql.Services
{
    internal static class QueryExtensions
    {
        public static string GetCondOpBsonString(this CommonCondOpValue op)
        {
            // Lowercases the enum member name, so Gte gives gte.
            return Enum.GetName(op).ToLower();
        }
        public static string GetCondOpBsonValueAsString(this CommonCondOpValue op,string value)
        {
            // For In and Nin the comma list becomes an array literal, so a,b gives ["a","b"];
            // other operators give one quoted string.
            return op is CommonCondOpValue.In or CommonCondOpValue.Nin
                ? "[\"" + string.Join("\",\"",value.Split(",")) + "\"]"
                : "\"" + value + "\"";
        }

        /// <summary>
        /// conditional op value: nin, in, eq, gt, gte, lt, lte, ne
        /// </summary>
        public static FilterDefinition<TEntity> GetBsonFilterAsExpersion<TEntity>(this IDictionary<string, CommonPropFilterItemDto> filters)
        {
            // No filters gives the empty filter, which matches every document.
            if (filters == null || filters.Count == 0) return FilterDefinition<TEntity>.Empty;

            var builder = Builders<TEntity>.Filter;
            var filtersExpersion = filters.Select(filter =>
            {
                // Each key is used as the field name, and the value is compared as a string.
                switch (filter.Value.ConOp)
                {
                    case CommonCondOpValue.Eq:
                        return builder.Eq(filter.Key, filter.Value.Value);
                    case CommonCondOpValue.Gt:
                        return builder.Gt(filter.Key, filter.Value.Value);
                    case CommonCondOpValue.Gte:
                        return builder.Gte(filter.Key, filter.Value.Value);
                    case CommonCondOpValue.Lt:
                        return builder.Lt(filter.Key, filter.Value.Value);
                    case CommonCondOpValue.Lte:
                        return builder.Lte(filter.Key, filter.Value.Value);
                    case CommonCondOpValue.Ne:
                        return builder.Ne(filter.Key, filter.Value.Value);
                    case CommonCondOpValue.In:
                        // Splits on commas without trimming, so "a, b" yields a and " b".
                        return builder.In(filter.Key, filter.Value.Value.Split(","));
                    case CommonCondOpValue.Nin:
                        return builder.Nin(filter.Key, filter.Value.Value.Split(","));
                    default:
                        // An unrecognised operator adds an empty filter, which imposes no
                        // condition inside the And.
                        return builder.Empty;
                }
            }).ToList();

            // A document must meet every condition to match.
            return builder.And(filtersExpersion);
        }
    }
}
