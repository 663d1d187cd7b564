// Stand-in for a MongoDB server, written for this project's tests: in-memory databases, collections,
// indexes (unique, sparse, partial, TTL) and open cursors. Callers hold Store.Sync while they use it.
using MongoDB.Bson;

namespace MongoStandIn;

sealed class MongoError(int code, string codeName, string message) : Exception(message)
{
    public int Code { get; } = code;
    public string CodeName { get; } = codeName;
}

sealed class Store
{
    public object Sync { get; } = new();
    readonly Dictionary<string, Dictionary<string, Collection>> _databases = new();
    readonly Dictionary<long, Cursor> _cursors = new();
    long _nextCursorId;

    public Collection? Find(string db, string name) =>
        _databases.TryGetValue(db, out var cols) && cols.TryGetValue(name, out var c) ? c : null;

    public Collection GetOrCreate(string db, string name, out bool created)
    {
        if (!_databases.TryGetValue(db, out var cols)) _databases[db] = cols = new();
        created = !cols.TryGetValue(name, out var c);
        if (created) cols[name] = c = new Collection(db, name);
        return c!;
    }

    public bool Drop(string db, string name) => _databases.TryGetValue(db, out var cols) && cols.Remove(name);
    public void DropDatabase(string db) => _databases.Remove(db);

    /// <summary>
    /// Cursors opened here never time out, while the server closes idle cursors after ten minutes
    /// by default.
    /// </summary>
    public long OpenCursor(string ns, Queue<BsonDocument> remaining)
    {
        // Cursor ids count up from 1 here, whereas the server picks random ones.
        var id = ++_nextCursorId;
        _cursors[id] = new Cursor(ns, remaining);
        return id;
    }

    public Cursor? GetCursor(long id) => _cursors.GetValueOrDefault(id);
    public bool CloseCursor(long id) => _cursors.Remove(id);

    // Like the server's TTL monitor: deletes documents whose indexed date (+ expireAfterSeconds) has passed.
    public void RemoveExpired(DateTime now)
    {
        // This runs only when called, while the server's TTL monitor runs by itself about once a
        // minute.
        lock (Sync)
        {
            foreach (var col in _databases.Values.SelectMany(d => d.Values))
            foreach (var index in col.Indexes.Where(i => i.Contains("expireAfterSeconds")))
            {
                var field = index["key"].AsBsonDocument.GetElement(0).Name;
                var seconds = index["expireAfterSeconds"].ToDouble();
                col.Docs.RemoveAll(doc => col.InIndex(doc, index) && BsonValues.Lookup(doc, field)
                    .Where(v => v is BsonDateTime).Any(v => v!.ToUniversalTime().AddSeconds(seconds) <= now));
            }
        }
    }
}

sealed record Cursor(string Ns, Queue<BsonDocument> Remaining);

sealed class Collection(string db, string name)
{
    public string Name { get; } = name;
    public string Ns { get; } = db + "." + name;
    // Stored documents are never changed in place: updates replace them, so replies may share them.
    public List<BsonDocument> Docs { get; } = new();
    public List<BsonDocument> Indexes { get; } =
        [new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } }];

    public bool InIndex(BsonDocument doc, BsonDocument index)
    {
        if (index.TryGetValue("partialFilterExpression", out var pfe) && !QueryMatcher.Matches(doc, pfe.AsBsonDocument))
            return false;
        return !index.GetValue("sparse", false).ToBoolean()
               || index["key"].AsBsonDocument.Names.Any(f => BsonValues.Lookup(doc, f).Any(v => v != null));
    }

    BsonArray KeyOf(BsonDocument doc, BsonDocument index) => new(index["key"].AsBsonDocument.Names
        .Select(f => BsonValues.Lookup(doc, f).FirstOrDefault(v => v != null) ?? BsonNull.Value));

    // Throws E11000 when doc would give a unique index (or _id) a key another document already has.
    public void CheckUnique(BsonDocument doc, BsonDocument? replacing = null)
    {
        foreach (var index in Indexes.Where(i => i["name"] == "_id_" || i.GetValue("unique", false).ToBoolean()))
        {
            if (!InIndex(doc, index)) continue;
            var key = KeyOf(doc, index);
            if (Docs.Any(other => !ReferenceEquals(other, replacing) && InIndex(other, index)
                                  && BsonValues.Compare(KeyOf(other, index), key) == 0))
            {
                var dup = new BsonDocument(index["key"].AsBsonDocument.Names.Zip(key,
                    (f, v) => new BsonElement(f, v)));
                throw new MongoError(11000, "DuplicateKey",
                    $"E11000 duplicate key error collection: {Ns} index: {index["name"]} dup key: {dup.ToJson()}");
            }
        }
    }

    public void Insert(BsonDocument doc)
    {
        CheckUnique(doc);
        Docs.Add(doc);
    }

    public void Replace(int position, BsonDocument doc)
    {
        CheckUnique(doc, Docs[position]);
        Docs[position] = doc;
    }

    // createIndexes: an identical index is a no-op; a clash of name or key with other options is refused.
    public bool AddIndex(BsonDocument spec)
    {
        var name = spec["name"].AsString;
        foreach (var existing in Indexes)
        {
            var sameName = existing["name"].AsString == name;
            var sameKey = BsonValues.Compare(existing["key"], spec["key"]) == 0;
            if (!sameName && !sameKey) continue;
            if (sameName && sameKey && SameOptions(existing, spec)) return false;
            if (sameName && !sameKey)
                throw new MongoError(86, "IndexKeySpecsConflict",
                    $"An existing index has the same name as the requested index but a different key. Requested index: {spec.ToJson()}, existing index: {existing.ToJson()}");
            throw new MongoError(85, "IndexOptionsConflict",
                $"An equivalent index already exists with a different name or options. Requested index: {spec.ToJson()}, existing index: {existing.ToJson()}");
        }
        var index = new BsonDocument("v", 2).AddRange(spec);
        if (index.GetValue("unique", false).ToBoolean())
        {
            var seen = new List<BsonDocument>();
            foreach (var doc in Docs.Where(d => InIndex(d, index)))
            {
                if (seen.Any(s => BsonValues.Compare(KeyOf(s, index), KeyOf(doc, index)) == 0))
                    throw new MongoError(11000, "DuplicateKey",
                        $"E11000 duplicate key error collection: {Ns} index: {name} dup key: {KeyOf(doc, index).ToJson()}");
                seen.Add(doc);
            }
        }
        Indexes.Add(index);
        return true;
    }

    static bool SameOptions(BsonDocument a, BsonDocument b)
    {
        static BsonDocument Options(BsonDocument spec) => new(spec.Elements
            .Where(e => e.Name is not ("v" or "name" or "key" or "background"))
            .OrderBy(e => e.Name, StringComparer.Ordinal));
        return BsonValues.Compare(Options(a), Options(b)) == 0;
    }
}
