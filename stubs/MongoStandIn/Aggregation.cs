// Stand-in for a MongoDB server, written for this project's tests: aggregation pipeline stages and
// projections (also used by find and findAndModify).
using MongoDB.Bson;

namespace MongoStandIn;

static class Aggregation
{
    public static List<BsonDocument> Run(IEnumerable<BsonDocument> input, BsonArray pipeline,
        IReadOnlyDictionary<string, BsonValue>? vars = null)
    {
        var docs = input.ToList();
        foreach (var stage in pipeline.Select(s => s.AsBsonDocument))
        {
            if (stage.ElementCount != 1)
                throw new MongoError(40323, "Location40323", "A pipeline stage specification object must contain exactly one field.");
            var arg = stage[0];
            // A $limit of zero or less gives no documents here, and a $replaceRoot argument
            // without newRoot is evaluated as the new root itself; the server rejects both.
            docs = stage.GetElement(0).Name switch
            {
                "$match" => docs.Where(d => QueryMatcher.Matches(d, arg.AsBsonDocument)).ToList(),
                "$sort" => QueryMatcher.Sort(docs, arg.AsBsonDocument),
                "$skip" => docs.Skip((int)Math.Min(arg.ToInt64(), int.MaxValue)).ToList(),
                "$limit" => docs.Take((int)Math.Min(arg.ToInt64(), int.MaxValue)).ToList(),
                "$project" => docs.Select(d => Project(d, arg.AsBsonDocument, vars)).ToList(),
                "$addFields" or "$set" => docs.Select(d => AddFields(d, arg.AsBsonDocument, vars)).ToList(),
                "$unset" => docs.Select(d => Unset(d, arg is BsonArray a ? a.Select(x => x.AsString) : [arg.AsString])).ToList(),
                "$replaceRoot" or "$replaceWith" => docs.Select(d => ReplaceRoot(d, arg is BsonDocument r && r.Contains("newRoot") ? r["newRoot"] : arg, vars)).ToList(),
                "$group" => Group(docs, arg.AsBsonDocument, vars),
                "$count" => docs.Count == 0 ? [] : [new BsonDocument(arg.AsString, docs.Count)],
                "$unwind" => docs.SelectMany(d => Unwind(d, arg)).ToList(),
                "$facet" => [new BsonDocument(arg.AsBsonDocument.Select(f => new BsonElement(f.Name, new BsonArray(Run(docs, f.Value.AsBsonArray, vars)))))],
                var name => throw new MongoError(40324, "Location40324", $"Unrecognized pipeline stage name: '{name}'")
            };
        }
        return docs;
    }

    static bool IsFlag(BsonValue v) => v.IsBoolean || BsonValues.IsNumber(v);

    // Inclusion ({a: 1}, computed fields) or exclusion ({a: 0}); _id is kept unless excluded.
    public static BsonDocument Project(BsonDocument doc, BsonDocument spec, IReadOnlyDictionary<string, BsonValue>? vars = null)
    {
        spec = Flatten(spec, "");
        var fields = spec.Where(e => e.Name != "_id").ToList();
        var exclusion = fields.All(e => IsFlag(e.Value) && !BsonValues.Truthy(e.Value))
                        && (fields.Count > 0 || spec.TryGetValue("_id", out var id0) && IsFlag(id0) && !BsonValues.Truthy(id0));
        if (exclusion) return Unset(doc, spec.Names);

        var result = new BsonDocument();
        if (!spec.TryGetValue("_id", out var idSpec)) idSpec = true;
        if (!IsFlag(idSpec)) fields.Insert(0, new BsonElement("_id", idSpec));
        else if (BsonValues.Truthy(idSpec) && doc.TryGetValue("_id", out var id)) result["_id"] = id;
        foreach (var e in fields)
        {
            if (IsFlag(e.Value))
            {
                if (!BsonValues.Truthy(e.Value))
                    throw new MongoError(31254, "Location31254", $"Cannot do exclusion on field {e.Name} in inclusion projection");
                Include(doc, result, e.Name.Split('.'), 0);
            }
            else if (Expressions.Evaluate(e.Value, doc, vars) is { } v)
            {
                BsonValues.Set(result, e.Name, v);
            }
        }
        return result;
    }

    // {a: {b: 1, c: "$x"}} means {"a.b": 1, "a.c": "$x"}; expressions still read from the whole document.
    static BsonDocument Flatten(BsonDocument spec, string prefix)
    {
        var flat = new BsonDocument();
        foreach (var e in spec)
        {
            if (e.Value is BsonDocument nested && nested.ElementCount > 0 && !nested.GetElement(0).Name.StartsWith('$'))
                flat.AddRange(Flatten(nested, prefix + e.Name + "."));
            else flat[prefix + e.Name] = e.Value;
        }
        return flat;
    }

    static void Include(BsonDocument from, BsonDocument to, string[] parts, int i)
    {
        if (!from.TryGetValue(parts[i], out var v)) return;
        if (i == parts.Length - 1) { to[parts[i]] = v; return; }
        if (v is BsonDocument d)
        {
            if (to.GetValue(parts[i], null) is not BsonDocument target) to[parts[i]] = target = new BsonDocument();
            Include(d, target, parts, i + 1);
        }
        else if (v is BsonArray a)
        {
            to[parts[i]] = new BsonArray(a.OfType<BsonDocument>().Select(e =>
            {
                var target = new BsonDocument();
                Include(e, target, parts, i + 1);
                return target;
            }));
        }
    }

    static BsonDocument AddFields(BsonDocument doc, BsonDocument spec, IReadOnlyDictionary<string, BsonValue>? vars)
    {
        var result = doc.DeepClone().AsBsonDocument;
        foreach (var e in spec)
        {
            if (Expressions.Evaluate(e.Value, doc, vars) is { } v) BsonValues.Set(result, e.Name, v);
            else BsonValues.Remove(result, e.Name);
        }
        return result;
    }

    static BsonDocument Unset(BsonDocument doc, IEnumerable<string> paths)
    {
        var result = doc.DeepClone().AsBsonDocument;
        foreach (var path in paths) BsonValues.Remove(result, path);
        return result;
    }

    static BsonDocument ReplaceRoot(BsonDocument doc, BsonValue expr, IReadOnlyDictionary<string, BsonValue>? vars) =>
        Expressions.Evaluate(expr, doc, vars) as BsonDocument
        ?? throw new MongoError(40228, "Location40228", "'newRoot' expression must evaluate to an object");

    static List<BsonDocument> Group(List<BsonDocument> docs, BsonDocument spec, IReadOnlyDictionary<string, BsonValue>? vars)
    {
        if (!spec.Contains("_id")) throw new MongoError(15955, "Location15955", "a group specification must include an _id");
        var groups = new Dictionary<string, (BsonValue Key, Accumulator[] Accs)>();
        var fields = spec.Where(e => e.Name != "_id").ToArray();
        foreach (var doc in docs)
        {
            var key = Expressions.Evaluate(spec["_id"], doc, vars) ?? BsonNull.Value;
            var hash = BsonValues.HashKey(key);
            if (!groups.TryGetValue(hash, out var group))
                groups[hash] = group = (key, fields.Select(f => new Accumulator(f.Value.AsBsonDocument.GetElement(0).Name)).ToArray());
            for (var i = 0; i < fields.Length; i++)
            {
                var accumulator = fields[i].Value.AsBsonDocument[0];
                group.Accs[i].Add(accumulator is BsonDocument { ElementCount: 0 } ? null : Expressions.Evaluate(accumulator, doc, vars));
            }
        }
        return groups.Values.Select(g =>
        {
            var result = new BsonDocument("_id", g.Key);
            for (var i = 0; i < fields.Length; i++) result[fields[i].Name] = g.Accs[i].Result();
            return result;
        }).ToList();
    }

    static IEnumerable<BsonDocument> Unwind(BsonDocument doc, BsonValue spec)
    {
        var options = spec as BsonDocument ?? new BsonDocument("path", spec);
        // The first character of the path is dropped without checking that it is '$', while the
        // server rejects an $unwind path that does not start with '$'.
        var path = options["path"].AsString[1..];
        var indexField = options.GetValue("includeArrayIndex", BsonNull.Value);
        var preserve = options.GetValue("preserveNullAndEmptyArrays", false).ToBoolean();
        var value = BsonValues.Get(doc, path);
        if (value is BsonArray { Count: > 0 } array)
        {
            for (var i = 0; i < array.Count; i++)
            {
                var copy = doc.DeepClone().AsBsonDocument;
                BsonValues.Set(copy, path, array[i]);
                if (indexField.IsString) copy[indexField.AsString] = (long)i;
                yield return copy;
            }
        }
        else if (value != null && !value.IsBsonNull && value is not BsonArray)
        {
            var copy = doc.DeepClone().AsBsonDocument;
            if (indexField.IsString) copy[indexField.AsString] = BsonNull.Value;
            yield return copy;
        }
        else if (preserve)
        {
            var copy = doc.DeepClone().AsBsonDocument;
            if (value is BsonArray) BsonValues.Remove(copy, path);
            if (indexField.IsString) copy[indexField.AsString] = BsonNull.Value;
            yield return copy;
        }
    }
}
