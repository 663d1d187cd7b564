// Stand-in for an Elasticsearch server, written for this project's tests: the in-memory indices and the
// document, _bulk, _search, _count and _delete_by_query requests over them. Callers hold the store's lock.
// Writes are visible at once, as if every request asked for a refresh.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElasticStandIn;

sealed class EsException(int status, string type, string reason, string? index = null) : Exception(reason)
{
    public int Status => status;

    public JsonObject Error()
    {
        var error = new JsonObject { ["type"] = type, ["reason"] = Message };
        if (index is not null) error["index"] = index;
        return error;
    }

    public JsonObject ToReply()
    {
        var error = Error();
        error["root_cause"] = new JsonArray(Error());
        return new JsonObject { ["error"] = error, ["status"] = status };
    }
}

sealed class Store
{
    readonly Dictionary<string, EsIndex> _indices = new(StringComparer.Ordinal);

    public EsIndex? Find(string index) => _indices.GetValueOrDefault(index);

    public EsIndex Existing(string index) => Find(index) ?? throw new EsException(404, "index_not_found_exception", $"no such index [{index}]", index);

    public (int, JsonObject) Get(string index, string id)
    {
        var idx = Existing(index);
        if (!idx.Docs.TryGetValue(id, out var doc))
            return (404, new JsonObject { ["_index"] = index, ["_id"] = id, ["found"] = false });
        return (200, new JsonObject
        {
            ["_index"] = index, ["_id"] = id, ["_version"] = doc.Version, ["_seq_no"] = doc.SeqNo,
            ["_primary_term"] = 1, ["found"] = true, ["_source"] = doc.Source.DeepClone()
        });
    }

    public (int, JsonObject) Index(string index, string? id, JsonObject source, bool create)
    {
        id ??= Guid.NewGuid().ToString("N")[..20];
        CheckId(id);
        var idx = Find(index) ?? Create(index);
        idx.Docs.TryGetValue(id, out var old);
        if (create && old is not null)
            throw new EsException(409, "version_conflict_engine_exception",
                $"[{id}]: version conflict, document already exists (current version [{old.Version}])", index);
        idx.MapDocument(id, source);
        var doc = idx.Docs[id] = new Doc(source, (old?.Version ?? 0) + 1, idx.NextSeqNo++);
        return (old is null ? 201 : 200, Written(idx, id, doc, old is null ? "created" : "updated"));
    }

    /// <summary>A partial update: `doc` merged into the stored source; a missing document is indexed from
    /// `doc` with `doc_as_upsert`, or from `upsert`, else it is a 404.</summary>
    public (int, JsonObject) Update(string index, string id, JsonObject body)
    {
        CheckId(id);
        // Any script, inline or stored, is refused with a 400 in this stub, unlike Elasticsearch,
        // which runs scripted updates and scripted upserts.
        if (body["script"] is not null)
            throw new EsException(400, "illegal_argument_exception", "scripted updates are not supported by this stand-in");
        var partial = body["doc"] as JsonObject;
        var idx = Find(index);
        if (idx is null || !idx.Docs.TryGetValue(id, out var old))
        {
            var upsert = body["doc_as_upsert"]?.GetValue<bool>() == true ? partial : body["upsert"] as JsonObject;
            return upsert is null
                ? throw new EsException(404, "document_missing_exception", $"[{id}]: document missing", index)
                : Index(index, id, upsert.DeepClone().AsObject(), create: false);
        }
        if (partial is null)
            throw new EsException(400, "action_request_validation_exception", "Validation Failed: 1: script or doc is missing;");

        var merged = old.Source.DeepClone().AsObject();
        Merge(merged, partial);
        if (JsonNode.DeepEquals(merged, old.Source)) return (200, Written(idx, id, old, "noop"));
        idx.MapDocument(id, merged);
        var doc = idx.Docs[id] = new Doc(merged, old.Version + 1, idx.NextSeqNo++);
        return (200, Written(idx, id, doc, "updated"));
    }

    public (int, JsonObject) Delete(string index, string id)
    {
        var idx = Find(index);
        if (idx is null || !idx.Docs.Remove(id, out var old))
            return (404, new JsonObject
            {
                ["_index"] = index, ["_id"] = id, ["_version"] = 1, ["result"] = "not_found",
                ["_shards"] = Shards(2, 1), ["_seq_no"] = idx?.NextSeqNo ?? 0, ["_primary_term"] = 1
            });
        return (200, Written(idx, id, new Doc(old.Source, old.Version + 1, idx.NextSeqNo++), "deleted"));
    }

    /// <summary>Newline-delimited action/document pairs; each item answers for itself and a failed one sets `errors`.</summary>
    public JsonObject Bulk(string? pathIndex, string ndjson)
    {
        var lines = ndjson.Split('\n').Where(l => l.Trim().Length > 0).ToList();
        var items = new JsonArray();
        var errors = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var action = JsonNode.Parse(lines[i]) as JsonObject;
            if (action is not { Count: 1 } || action.First().Key is not ("index" or "create" or "update" or "delete"))
                throw new EsException(400, "illegal_argument_exception",
                    $"Malformed action/metadata line [{i + 1}], expected one of [create, delete, index, update]");
            var (op, metaNode) = action.First();
            var meta = metaNode as JsonObject ?? [];
            var source = op == "delete" ? null
                : (i + 1 < lines.Count ? JsonNode.Parse(lines[++i]) as JsonObject : null)
                  ?? throw new EsException(400, "illegal_argument_exception", $"The bulk request must be terminated by a newline [{op}]");
            var index = meta["_index"] is { } n ? EsIndex.Str(n) : pathIndex
                ?? throw new EsException(400, "action_request_validation_exception", "Validation Failed: 1: index is missing;");
            var id = meta["_id"] is { } idNode ? EsIndex.Str(idNode) : null;

            JsonObject item;
            try
            {
                if (id is null && op is "update" or "delete")
                    throw new EsException(400, "action_request_validation_exception", "Validation Failed: 1: id is missing;");
                var (status, result) = op switch
                {
                    "index" => Index(index, id, source!, create: false),
                    "create" => Index(index, id, source!, create: true),
                    "update" => Update(index, id!, source!),
                    _ => Delete(index, id!)
                };
                item = result;
                item["status"] = status;
            }
            catch (EsException e)
            {
                errors = true;
                item = new JsonObject { ["_index"] = index, ["_id"] = id, ["status"] = e.Status, ["error"] = e.Error() };
            }
            items.Add(new JsonObject { [op] = item });
        }
        // The bulk reply reports zero milliseconds here, unlike Elasticsearch, whose took gives
        // the time the request actually took.
        return new JsonObject { ["took"] = 0, ["errors"] = errors, ["items"] = items };
    }

    public JsonObject Search(string index, JsonObject? body)
    {
        var idx = Existing(index);
        var from = (int)(body?["from"]?.GetValue<double>() ?? 0);
        var size = (int)(body?["size"]?.GetValue<double>() ?? 10);
        if (from < 0 || size < 0) throw new EsException(400, "illegal_argument_exception", "[from] and [size] must not be negative");
        if (from + size > 10000)
            throw new EsException(400, "illegal_argument_exception",
                $"Result window is too large, from + size must be less than or equal to: [10000] but was [{from + size}].");

        var sort = QueryDsl.SortSpec(body?["sort"]);
        var matches = Matches(idx, body?["query"]);
        var ordered = QueryDsl.Order(idx, matches, sort);
        var byScore = sort.Count == 0 || sort[0].Field == "_score";

        var hits = new JsonArray();
        foreach (var (id, doc, score, keys) in ordered.Skip(from).Take(size))
        {
            // Every hit carries its whole source in this stub; a _source filter or _source: false
            // in the request body is ignored, unlike Elasticsearch, which trims or drops the
            // returned source as asked.
            var hit = new JsonObject
            {
                ["_index"] = index, ["_id"] = id, ["_score"] = byScore ? score : null, ["_source"] = doc.Source.DeepClone()
            };
            if (sort.Count > 0) hit["sort"] = new JsonArray(keys.Select(k => k switch { string s => JsonValue.Create(s), double d => (JsonNode)d, _ => null }).ToArray());
            hits.Add(hit);
        }

        var result = new JsonObject();
        // track_total_hits: true counts exactly, false leaves the total out, a number (10000 by default) caps it.
        var track = body?["track_total_hits"];
        if (track?.GetValueKind() != JsonValueKind.False)
        {
            var cap = track?.GetValueKind() == JsonValueKind.True ? int.MaxValue : (int)(track?.GetValue<double>() ?? 10000);
            result["total"] = new JsonObject { ["value"] = Math.Min(matches.Count, cap), ["relation"] = matches.Count > cap ? "gte" : "eq" };
        }
        result["max_score"] = byScore && matches.Count > 0 ? matches.Max(m => m.Score) : null;
        result["hits"] = hits;
        return new JsonObject
        {
            ["took"] = 0, ["timed_out"] = false, ["_shards"] = Shards(1, 1), ["hits"] = result
        };
    }

    public JsonObject Count(string index, JsonObject? body) =>
        new() { ["count"] = Matches(Existing(index), body?["query"]).Count, ["_shards"] = Shards(1, 1) };

    public JsonObject DeleteByQuery(string index, JsonObject body)
    {
        var idx = Existing(index);
        var query = body["query"] ?? throw new EsException(400, "action_request_validation_exception", "Validation Failed: 1: query is missing;");
        var matches = Matches(idx, query);
        // Every match is removed in one step here, and max_docs, conflicts and slicing in the body
        // are ignored, unlike Elasticsearch, which honours them. The counters in the reply are
        // fixed values.
        foreach (var match in matches) idx.Docs.Remove(match.Id);
        idx.NextSeqNo += matches.Count;
        return new JsonObject
        {
            ["took"] = 0, ["timed_out"] = false, ["total"] = matches.Count, ["deleted"] = matches.Count, ["batches"] = matches.Count > 0 ? 1 : 0,
            ["version_conflicts"] = 0, ["noops"] = 0, ["retries"] = new JsonObject { ["bulk"] = 0, ["search"] = 0 },
            ["throttled_millis"] = 0, ["requests_per_second"] = -1.0, ["throttled_until_millis"] = 0, ["failures"] = new JsonArray()
        };
    }

    static List<(string Id, Doc Doc, double Score)> Matches(EsIndex idx, JsonNode? query) =>
        idx.Docs.Select(d => (d.Key, d.Value, Score: QueryDsl.Evaluate(query, idx, d.Key, d.Value)))
            .Where(m => m.Score is not null).Select(m => (m.Key, m.Value, m.Score!.Value)).ToList();

    EsIndex Create(string index)
    {
        // Names longer than 255 bytes, or named "." or "..", are not rejected by this stub, unlike
        // Elasticsearch, which refuses them as invalid index names.
        if (index.Length == 0 || index != index.ToLowerInvariant() || index[0] is '_' or '-' or '+'
            || index.IndexOfAny(['\\', '/', '*', '?', '"', '<', '>', '|', ' ', ',', '#', ':']) >= 0)
            throw new EsException(400, "invalid_index_name_exception",
                $"Invalid index name [{index}], must be lowercase, must not start with '_', '-' or '+' and must not contain \\, /, *, ?, \", <, >, |, space, comma, # or :", index);
        return _indices[index] = new EsIndex(index);
    }

    static void CheckId(string id)
    {
        if (id.Length == 0) throw new EsException(400, "action_request_validation_exception", "Validation Failed: 1: if _id is specified it must not be empty;");
        if (System.Text.Encoding.UTF8.GetByteCount(id) > 512)
            throw new EsException(400, "action_request_validation_exception",
                $"Validation Failed: 1: id [{id}] is too long, must be no longer than 512 bytes but was: {System.Text.Encoding.UTF8.GetByteCount(id)};");
    }

    static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (key, value) in patch.ToList())
            if (value is JsonObject inner && target[key] is JsonObject existing) Merge(existing, inner);
            else target[key] = value?.DeepClone();
    }

    static JsonObject Written(EsIndex idx, string id, Doc doc, string result) => new()
    {
        ["_index"] = idx.Name, ["_id"] = id, ["_version"] = doc.Version, ["result"] = result,
        ["_shards"] = result == "noop" ? Shards(0, 0) : Shards(2, 1), ["_seq_no"] = doc.SeqNo, ["_primary_term"] = 1
    };

    static JsonObject Shards(int total, int successful) =>
        new() { ["total"] = total, ["successful"] = successful, ["failed"] = 0 };
}
