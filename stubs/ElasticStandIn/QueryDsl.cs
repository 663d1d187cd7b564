// Stand-in for an Elasticsearch server, written for this project's tests: the query kinds and sorts the
// library's searches send (bool, match_all, match, multi_match, term, terms, range, wildcard, ids, exists),
// matched against the stored documents. Text fields match by their lower-cased tokens, keyword fields
// (a text field's `.keyword`) by their exact value. Scores are simple: matched query words first.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElasticStandIn;

static class QueryDsl
{
    /// <summary>The document's score, or null when the query does not match it. No query matches everything.</summary>
    public static double? Evaluate(JsonNode? query, EsIndex idx, string id, Doc doc)
    {
        if (query is null) return 1;
        if (query is not JsonObject { Count: 1 } q)
            throw new EsException(400, "parsing_exception", "a query must be an object with exactly one query kind");
        var (kind, node) = q.First();
        var body = node as JsonObject ?? throw new EsException(400, "parsing_exception", $"[{kind}] query malformed, no start_object after query name");
        var boost = body["boost"]?.GetValue<double>() ?? 1;
        double? score = kind switch
        {
            "match_all" => 1,
            "match_none" => null,
            "bool" => Bool(body, idx, id, doc),
            "match" => Match(idx, doc, [FieldOf(body, out var spec)], Text(spec is JsonObject o ? o["query"] : spec),
                (spec as JsonObject)?["operator"]?.GetValue<string>().Equals("and", StringComparison.OrdinalIgnoreCase) == true),
            "multi_match" => Match(idx, doc, body["fields"] is { } f ? EsIndex.Flatten(f).Select(x => EsIndex.Str(x!)) : ["*"],
                Text(body["query"]), body["operator"]?.GetValue<string>().Equals("and", StringComparison.OrdinalIgnoreCase) == true),
            "term" => Term(idx, id, doc, body, single: true),
            "terms" => Term(idx, id, doc, body, single: false),
            "range" => Range(idx, id, doc, body),
            "wildcard" => Wildcard(idx, id, doc, body),
            "ids" => EsIndex.Flatten(body["values"]).Any(v => v is not null && EsIndex.Str(v) == id) ? 1 : null,
            "exists" => idx.Values(doc.Source, Text(body["field"])).Count > 0 ? 1 : null,
            _ => throw new EsException(400, "parsing_exception", $"unknown query [{kind}]")
        };
        return score * boost;
    }

    static double? Bool(JsonObject body, EsIndex idx, string id, Doc doc)
    {
        double score = 0;
        foreach (var clause in Clauses(body["must"]))
            if (Evaluate(clause, idx, id, doc) is { } s) score += s;
            else return null;
        if (Clauses(body["filter"]).Any(c => Evaluate(c, idx, id, doc) is null)) return null;
        if (Clauses(body["must_not"]).Any(c => Evaluate(c, idx, id, doc) is not null)) return null;
        var should = Clauses(body["should"]).Select(c => Evaluate(c, idx, id, doc)).ToList();
        // minimum_should_match defaults to 1 when the bool has only should clauses, else 0.
        var minimum = body["minimum_should_match"] is { } m ? int.Parse(EsIndex.Str(m))
            : body["must"] is null && body["filter"] is null && should.Count > 0 ? 1 : 0;
        return should.Count(s => s is not null) < minimum ? null : score + should.Sum(s => s ?? 0);
    }

    /// <summary>match / multi_match (best_fields): the best score over the fields; `*` in a field name is a
    /// wildcard over the mapped fields and `^n` a boost.</summary>
    static double? Match(EsIndex idx, Doc doc, IEnumerable<string> fields, string text, bool all)
    {
        var words = EsIndex.Tokens(text).Distinct().ToList();
        double? best = null;
        foreach (var entry in fields)
        {
            var caret = entry.IndexOf('^');
            var pattern = caret < 0 ? entry : entry[..caret];
            var boost = caret < 0 ? 1 : double.Parse(entry[(caret + 1)..], System.Globalization.CultureInfo.InvariantCulture);
            var glob = EsIndex.Glob(pattern, false);
            var names = pattern.Contains('*')
                ? idx.Mapping.Where(m => m.Value != "object")
                    .SelectMany(m => m.Value == "text" ? new[] { m.Key, m.Key + ".keyword" } : [m.Key]).Where(n => glob.IsMatch(n))
                : [pattern];
            foreach (var field in names)
            {
                var values = idx.Values(doc.Source, field);
                double? score = idx.TypeOf(field) switch
                {
                    "text" => Words(values.SelectMany(v => EsIndex.Tokens(EsIndex.Str(v))).ToList(), words, all),
                    // Other field types take the query text as one exact value.
                    var type and not null => values.Any(v => Same(type, v, JsonValue.Create(text), false)) ? 1 : null,
                    _ => null
                };
                if (score is { } s) best = Math.Max(best ?? 0, s * boost);
            }
        }
        return best;
    }

    static double? Words(List<string> tokens, List<string> words, bool all)
    {
        var found = words.Count(tokens.Contains);
        if (found == 0 || all && found < words.Count) return null;
        // More query words found score higher; among equals, the shorter field.
        return found + 1.0 / (1 + tokens.Count);
    }

    static double? Term(EsIndex idx, string id, Doc doc, JsonObject body, bool single)
    {
        var field = FieldOf(body, out var spec);
        var ignoreCase = spec is JsonObject o && o["case_insensitive"]?.GetValue<bool>() == true;
        var wanted = single ? [spec is JsonObject s ? s["value"] : spec] : EsIndex.Flatten(spec).ToList();
        var (type, terms) = idx.Indexed(id, doc, field);
        return type is not null && terms.Any(t => wanted.Any(w => w is not null && Same(type, t, w, ignoreCase))) ? 1 : null;
    }

    static double? Range(EsIndex idx, string id, Doc doc, JsonObject body)
    {
        var field = FieldOf(body, out var spec);
        var bounds = spec as JsonObject ?? throw new EsException(400, "parsing_exception", "[range] query malformed");
        var (type, terms) = idx.Indexed(id, doc, field);
        return type is not null && terms.Any(t => Bound(t, "gt", c => c > 0) && Bound(t, "gte", c => c >= 0)
            && Bound(t, "lt", c => c < 0) && Bound(t, "lte", c => c <= 0)) ? 1 : null;

        bool Bound(JsonNode term, string key, Func<int, bool> accept) =>
            bounds[key] is not { } bound || Compare(type!, term, bound) is { } c && accept(c);
    }

    static double? Wildcard(EsIndex idx, string id, Doc doc, JsonObject body)
    {
        var field = FieldOf(body, out var spec);
        var pattern = Text(spec is JsonObject o ? o["value"] ?? o["wildcard"] : spec);
        var ignoreCase = spec is JsonObject s && s["case_insensitive"]?.GetValue<bool>() == true;
        var (type, terms) = idx.Indexed(id, doc, field);
        if (type is not (null or "text" or "keyword"))
            throw new EsException(400, "query_shard_exception",
                $"Can only use wildcard queries on keyword and text fields - not on [{field}] which is of type [{type}]", idx.Name);
        var regex = EsIndex.Glob(pattern, ignoreCase);
        return terms.Any(t => regex.IsMatch(EsIndex.Str(t))) ? 1 : null;
    }

    /// <summary>Whether a stored term equals a query value, compared as the field's type.</summary>
    static bool Same(string type, JsonNode term, JsonNode value, bool ignoreCase) => type switch
    {
        "long" or "float" => EsIndex.Num(term) is { } a && a == EsIndex.Num(value),
        "date" => EsIndex.DateMs(term) is { } a && a == EsIndex.DateMs(value),
        "boolean" => EsIndex.Bool(term) is { } a && a == EsIndex.Bool(value),
        "text" or "keyword" => string.Equals(EsIndex.Str(term), EsIndex.Str(value), ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal),
        _ => false
    };

    /// <summary>A stored term against a query value, compared as the field's type; null when they cannot be compared.</summary>
    static int? Compare(string type, JsonNode term, JsonNode value) => type switch
    {
        "long" or "float" => EsIndex.Num(term) is { } a && EsIndex.Num(value) is { } b ? a.CompareTo(b) : null,
        "date" => EsIndex.DateMs(term) is { } a && EsIndex.DateMs(value) is { } b ? a.CompareTo(b) : null,
        "boolean" => EsIndex.Bool(term) is { } a && EsIndex.Bool(value) is { } b ? a.CompareTo(b) : null,
        "text" or "keyword" => Math.Sign(string.CompareOrdinal(EsIndex.Str(term), EsIndex.Str(value))),
        _ => null
    };

    /// <summary>Sort entries: "field", {"field": "desc"} or {"field": {"order": "desc", "missing": "_first"}}, one or a list.</summary>
    public static List<(string Field, bool Desc, bool MissingFirst)> SortSpec(JsonNode? sort) =>
        EsIndex.Flatten(sort).OfType<JsonNode>().Select(entry =>
        {
            if (entry.GetValueKind() == JsonValueKind.String)
                return (EsIndex.Str(entry), EsIndex.Str(entry) == "_score", false);
            var (field, spec) = entry.AsObject().First();
            var order = spec is JsonObject o ? o["order"] : spec;
            var desc = order is null ? field == "_score" : EsIndex.Str(order) == "desc";
            return (field, desc, (spec as JsonObject)?["missing"] is { } m && EsIndex.Str(m) == "_first");
        }).ToList();

    /// <summary>Hits in sort order with their sort values; by score (then index order) when no sort is given.</summary>
    public static List<(string Id, Doc Doc, double Score, object?[] Keys)> Order(EsIndex idx,
        List<(string Id, Doc Doc, double Score)> matches, List<(string Field, bool Desc, bool MissingFirst)> sort)
    {
        var keyed = matches.Select(m => (m.Id, m.Doc, m.Score, Keys: sort.Select(s => SortKey(idx, m, s.Field, s.Desc)).ToArray())).ToList();
        keyed.Sort((a, b) =>
        {
            for (var i = 0; i < sort.Count; i++)
            {
                var (x, y) = (a.Keys[i], b.Keys[i]);
                if (x is null || y is null)
                {
                    if (x is null && y is null) continue;
                    // Missing values go last in either order unless asked first.
                    return (x is null) == sort[i].MissingFirst ? -1 : 1;
                }
                var c = x is string s ? string.CompareOrdinal(s, (string)y) : ((double)x).CompareTo((double)y);
                if (c != 0) return sort[i].Desc ? -c : c;
            }
            return sort.Count == 0 && a.Score != b.Score ? b.Score.CompareTo(a.Score) : a.Doc.SeqNo.CompareTo(b.Doc.SeqNo);
        });
        return keyed;
    }

    /// <summary>One sort value of a hit: the lowest value of the field ascending, the highest descending.</summary>
    static object? SortKey(EsIndex idx, (string Id, Doc Doc, double Score) hit, string field, bool desc)
    {
        if (field == "_score") return hit.Score;
        if (field == "_doc") return (double)hit.Doc.SeqNo;
        var type = idx.TypeOf(field) ?? throw new EsException(400, "query_shard_exception", $"No mapping found for [{field}] in order to sort on", idx.Name);
        if (type == "text")
            throw new EsException(400, "illegal_argument_exception",
                $"Fielddata is disabled on [{field}] in [{idx.Name}]. Text fields are not optimised for operations that require per-document field data like aggregations and sorting, so these operations are disabled by default. Please use a keyword field instead.",
                idx.Name);
        var keys = idx.Values(hit.Doc.Source, field).Select<JsonNode, object?>(v => type switch
        {
            "keyword" => EsIndex.Str(v),
            "date" => (double?)EsIndex.DateMs(v),
            "boolean" => EsIndex.Bool(v) is { } b ? (b ? 1.0 : 0.0) : null,
            _ => EsIndex.Num(v)
        }).OfType<object>().ToList();
        if (keys.Count == 0) return null;
        var ordered = keys.Order(Comparer<object>.Create((a, b) => a is string s ? string.CompareOrdinal(s, (string)b) : ((double)a).CompareTo((double)b)));
        return desc ? ordered.Last() : ordered.First();
    }

    static IEnumerable<JsonNode> Clauses(JsonNode? node) => EsIndex.Flatten(node).OfType<JsonNode>();

    /// <summary>The one field a field-level query names (other keys are its options).</summary>
    static string FieldOf(JsonObject body, out JsonNode? spec)
    {
        var entry = body.FirstOrDefault(p => p.Key is not ("boost" or "_name"));
        spec = entry.Value;
        return entry.Key ?? throw new EsException(400, "parsing_exception", "query does not name a field");
    }

    static string Text(JsonNode? node) => node is null ? throw new EsException(400, "parsing_exception", "query text or field is missing") : EsIndex.Str(node);
}
