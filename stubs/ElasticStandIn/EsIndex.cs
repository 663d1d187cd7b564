// Stand-in for an Elasticsearch server, written for this project's tests: one in-memory index, its documents
// and the mapping it builds from the documents it is sent (dynamic mapping: strings become text with a
// .keyword subfield, or date when they read as ISO-8601 dates; whole numbers long, others float).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ElasticStandIn;

sealed class Doc(JsonObject source, long version, long seqNo)
{
    public JsonObject Source { get; } = source;
    public long Version { get; } = version;
    public long SeqNo { get; } = seqNo;
}

sealed partial class EsIndex(string name)
{
    public string Name => name;
    public Dictionary<string, Doc> Docs { get; } = new(StringComparer.Ordinal);
    /// <summary>Field path → text, long, float, boolean, date or object.</summary>
    public SortedDictionary<string, string> Mapping { get; } = new(StringComparer.Ordinal);
    public long NextSeqNo { get; set; }

    /// <summary>The mapped type of a field; a text field's `.keyword` subfield is keyword.</summary>
    public string? TypeOf(string field) =>
        Mapping.TryGetValue(field, out var type) ? type
        : field.EndsWith(".keyword") && Mapping.GetValueOrDefault(field[..^8]) == "text" ? "keyword" : null;

    /// <summary>The non-null values at a field path, arrays flattened.</summary>
    public List<JsonNode> Values(JsonObject source, string field)
    {
        var keyword = !Mapping.ContainsKey(field) && TypeOf(field) == "keyword";
        var nodes = new List<JsonNode?> { source };
        foreach (var part in (keyword ? field[..^8] : field).Split('.'))
            nodes = nodes.OfType<JsonObject>().SelectMany(o => Flatten(o[part])).ToList();
        // The keyword subfield leaves out values longer than its ignore_above of 256.
        return nodes.OfType<JsonNode>().Where(v => !keyword || Str(v).Length <= 256).ToList();
    }

    /// <summary>The terms a field holds for a document: a text field's tokens, otherwise its values.</summary>
    public (string? Type, List<JsonNode> Terms) Indexed(string id, Doc doc, string field)
    {
        if (field == "_id") return ("keyword", [JsonValue.Create(id)]);
        var type = TypeOf(field);
        var values = Values(doc.Source, field);
        return type == "text"
            ? (type, values.SelectMany(v => Tokens(Str(v))).Select(t => (JsonNode)JsonValue.Create(t)).ToList())
            : (type, values);
    }

    /// <summary>Checks a document against the mapping, adding the fields it brings; a value that does not fit its
    /// field's type rejects the whole document.</summary>
    public void MapDocument(string id, JsonObject source)
    {
        var added = new Dictionary<string, string>(StringComparer.Ordinal);
        Walk(source, "");
        foreach (var (field, type) in added) Mapping[field] = type;

        void Walk(JsonObject o, string prefix)
        {
            foreach (var (key, node) in o)
                foreach (var value in Flatten(node).OfType<JsonNode>())
                {
                    var field = prefix + key;
                    var type = Mapping.GetValueOrDefault(field) ?? added.GetValueOrDefault(field);
                    if (value is JsonObject child)
                    {
                        if (type is not null and not "object") throw Unfit(field, type, value);
                        added[field] = "object";
                        Walk(child, field + ".");
                    }
                    else if (type == "object")
                        throw new EsException(400, "document_parsing_exception",
                            $"object mapping for [{field}] tried to parse field [{key}] as object, but found a concrete value");
                    else if (type is null) added[field] = Detect(value);
                    else if (!Fits(type, value)) throw Unfit(field, type, value);
                }
        }

        EsException Unfit(string field, string type, JsonNode value) => new(400, "document_parsing_exception",
            $"failed to parse field [{field}] of type [{type}] in document with id '{id}'. Preview of field's value: '{Str(value)}'");
    }

    static string Detect(JsonNode value) => value.GetValueKind() switch
    {
        JsonValueKind.String => DateMs(value) is null ? "text" : "date",
        JsonValueKind.Number => value.ToJsonString().IndexOfAny(['.', 'e', 'E']) < 0 ? "long" : "float",
        _ => "boolean"
    };

    static bool Fits(string type, JsonNode value) => type switch
    {
        "long" or "float" => Num(value) is not null,
        "boolean" => Bool(value) is not null,
        "date" => DateMs(value) is not null,
        _ => true
    };

    public static IEnumerable<JsonNode?> Flatten(JsonNode? node) => node is JsonArray a ? a.SelectMany(Flatten) : [node];

    public static string Str(JsonNode value) =>
        value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString();

    public static double? Num(JsonNode value) => value.GetValueKind() switch
    {
        JsonValueKind.Number => value.GetValue<double>(),
        JsonValueKind.String => double.TryParse(value.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
        _ => null
    };

    public static bool? Bool(JsonNode value) => value.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => value.GetValue<string>() switch { "true" => true, "false" => false, _ => null },
        _ => null
    };

    /// <summary>A date as epoch milliseconds: an ISO-8601 string (strict_date_optional_time) or a number of milliseconds.</summary>
    public static long? DateMs(JsonNode value) => value.GetValueKind() switch
    {
        JsonValueKind.Number => (long)value.GetValue<double>(),
        JsonValueKind.String => ParseDate(value.GetValue<string>())?.ToUnixTimeMilliseconds(),
        _ => null
    };

    public static DateTimeOffset? ParseDate(string s) =>
        IsoDate().IsMatch(s) && DateTimeOffset.TryParse(s.Length > 10 ? s : s + "T00:00:00", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date) ? date : null;

    /// <summary>The standard analyser, simply: lower-cased runs of letters and digits.</summary>
    public static IEnumerable<string> Tokens(string text) =>
        Word().Matches(text.ToLowerInvariant()).Select(m => m.Value);

    /// <summary>A wildcard pattern (`*`, `?`, `\` escapes) as a whole-value regular expression.</summary>
    public static Regex Glob(string pattern, bool ignoreCase)
    {
        var regex = new System.Text.StringBuilder("^");
        for (var i = 0; i < pattern.Length; i++)
            regex.Append(pattern[i] switch
            {
                '*' => ".*",
                '?' => ".",
                '\\' when i + 1 < pattern.Length => Regex.Escape(pattern[++i].ToString()),
                var c => Regex.Escape(c.ToString())
            });
        return new Regex(regex.Append('$').ToString(), RegexOptions.Singleline | (ignoreCase ? RegexOptions.IgnoreCase : 0));
    }

    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}(T\d{2}:\d{2}(:\d{2}([.,]\d{1,9})?)?)?(Z|[+-]\d{2}(:?\d{2})?)?$")]
    private static partial Regex IsoDate();

    [GeneratedRegex(@"[\p{L}\p{N}_]+(?:['.][\p{L}\p{N}_]+)*")]
    private static partial Regex Word();
}
