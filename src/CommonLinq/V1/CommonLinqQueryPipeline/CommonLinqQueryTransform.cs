using System.Text.Json.Nodes;
using App.Grpc.Protobuf.Common.v1.DTO;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

// Project

public sealed record QueryProjectionField
{
    public required string Name { get; set; }
    /// <summary>
    /// The existing note in Vietnamese reads: null means the current row, or the group's local
    /// source inside a group.
    /// </summary>
    public string? From { get; set; }   // nếu null => current row HOẶC local source nếu group
    public string? Expr { get; set; }    // string parse
    public System.Linq.Expressions.Expression? Expression { get; set; }  // fast-path 
}

// Transforms
public sealed record ProjectTransform : QueryTransformDefinition
{
    public List<QueryProjectionField> Fields { get; set; } = [];

    // Alternative FE gửi nhanh: "Id,Name,Receiver"
    public string? ProjectType { get; set; }

    // Fast-path: FE/BE “convert ide” như Command 1.0
    public System.Linq.Expressions.Expression? Expression { get; set; }
}

// =========================
// GROUP BY + AGGREGATE (+ HAVING)
// =========================

public sealed record QueryAggregateField
{
    // AggregateOp: count/sum/avg/min/max/first/last/string_agg
    public string Op { get; set; } = QueryAggregateOp.Count.ToString();
    /// <summary>
    /// Field is optional in the type, yet sum, avg, min, max and string_agg need it, so a count can
    /// leave it null.
    /// </summary>
    public string? Field { get; set; }           // required cho sum/avg/min/max/string_agg
    public string? Expr { get; set; }             // string parse
    public string? Separator { get; set; }        // ", " for string_agg
    public required string As { get; set; }       // output alias
}

public sealed record GroupTransform : QueryTransformDefinition
{
    public List<string> Keys { get; set; } = [];            // ["RequesterId","EventType"]
    public List<QueryAggregateField> Aggregates { get; set; } = [];
    [System.Text.Json.Serialization.JsonConverter(typeof(FilterRuleSetJsonConverter))]
    public FilterRuleSet? Having { get; set; }              // optional

    // Alternative FE gửi nhanh:
    // GroupKeysType: "Id,Code" hoặc "Id,ParentId"
    // GroupProjectType: "Id,Code=GroupKey Key,Count=Count(),..."
    public string? GroupKeysType { get; set; }          // convert ide2 => build from Keys
    public string? GroupProjectType { get; set; }       // convert ide2 => build from Aggregates
}

// =========================
// JOIN(TABLE/VIEW/IN-MEMORY LIST) WITH SAME DB
// =========================

public sealed record JoinTransform : QueryTransformDefinition
{
    /// <summary>
    /// The id must match a dataset registered beforehand; nothing here checks that it exists.
    /// </summary>
    public required string DatasetId { get; set; }          // local dataset name => needs FE register artifact
    public QueryJoinKind Kind { get; set; }                 // inner/left/right/full
    public required string LeftKey { get; set; }            // main key
    public required string RightKey { get; set; }           // local dataset key || dataset key
    public string? As { get; set; }                         // prefix namespace
}

// =========================
// PAGE
// =========================

public sealed record PageTransform : QueryTransformDefinition
{
    /// <summary>
    /// Both are nullable so an unset Skip or Take can be told apart from an explicit zero; zero
    /// Take is a real value, not "no limit".
    /// </summary>
    public int? Skip { get; set; }
    public int? Take { get; set; }
}

// =========================
// DISTINCT
// =========================

public sealed record DistinctTransform : QueryTransformDefinition
{
    /// <summary>
    /// Fields has no initializer, so it stays null unless set; a consumer must treat null, like an
    /// empty list, as distinct over the whole row.
    /// </summary>
    public List<string> Fields { get; set; }
    // distinct whole row default
}

// =========================
// CUSTOMIZED (open-ended)
// =========================
public sealed record CustomTransform : QueryTransformDefinition
{
    public required string Kind { get; set; }
    /// <summary>
    /// Config stays untyped JSON; its shape depends only on Kind.
    /// </summary>
    public JsonNode? Config { get; set; }
}
