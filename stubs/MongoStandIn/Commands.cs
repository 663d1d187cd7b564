// Stand-in for a MongoDB server, written for this project's tests: the commands the project's code sends
// (handshake, CRUD, findAndModify, aggregate, count, cursors, indexes), answered from the in-memory store.
using MongoDB.Bson;

namespace MongoStandIn;

sealed class CommandHandler(Store store)
{
    const int DefaultFirstBatch = 101;

    public BsonDocument Execute(string db, BsonDocument cmd, int connectionId)
    {
        var name = cmd.ElementCount > 0 ? cmd.GetElement(0).Name : "";
        try
        {
            lock (store.Sync)
            {
                // Commands not listed here, such as commitTransaction and abortTransaction, get
                // CommandNotFound, and the session and transaction fields sent with other commands
                // are not read. buildInfo always reports version 7.0.0.
                return name switch
                {
                    "hello" or "isMaster" or "ismaster" => Hello(name, connectionId),
                    "ping" or "endSessions" => Ok(),
                    "buildInfo" or "buildinfo" => Ok(new BsonDocument
                    {
                        { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }
                    }),
                    "insert" => Insert(db, cmd),
                    "update" => Update(db, cmd),
                    "delete" => Delete(db, cmd),
                    "find" => Find(db, cmd),
                    "getMore" => GetMore(db, cmd),
                    "killCursors" => KillCursors(cmd),
                    "findAndModify" or "findandmodify" => FindAndModify(db, cmd),
                    "aggregate" => Aggregate(db, cmd),
                    "count" => Count(db, cmd),
                    "createIndexes" => CreateIndexes(db, cmd),
                    "listIndexes" => ListIndexes(db, cmd),
                    "dropIndexes" => DropIndexes(db, cmd),
                    "drop" => Drop(db, cmd),
                    "dropDatabase" => DropDatabase(db),
                    _ => throw new MongoError(59, "CommandNotFound", $"no such command: '{name}'")
                };
            }
        }
        catch (MongoError e)
        {
            return Error(e);
        }
        catch (Exception e)
        {
            // Any other exception is reported as code 2 with its message, not with the specific
            // code the server would give for that failure.
            Console.Error.WriteLine($"{name}: {e}");
            return Error(new MongoError(2, "BadValue", e.Message));
        }
    }

    static BsonDocument Ok(BsonDocument? fields = null) => (fields ?? new BsonDocument()).Add("ok", 1.0);

    static BsonDocument Error(MongoError e) => new()
    {
        { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e.Code }, { "codeName", e.CodeName }
    };

    static BsonDocument Hello(string name, int connectionId) => Ok(new BsonDocument
    {
        { "helloOk", true },
        { name == "hello" ? "isWritablePrimary" : "ismaster", true },
        { "maxBsonObjectSize", 16 * 1024 * 1024 },
        { "maxMessageSizeBytes", 48_000_000 },
        { "maxWriteBatchSize", 100_000 },
        { "localTime", DateTime.UtcNow },
        { "logicalSessionTimeoutMinutes", 30 },
        { "connectionId", connectionId },
        { "minWireVersion", 0 },
        { "maxWireVersion", 21 },
        { "readOnly", false }
    });

    static string CollectionName(BsonDocument cmd) => cmd[0].IsString
        ? cmd[0].AsString
        : throw new MongoError(73, "InvalidNamespace", $"collection name has invalid type {cmd[0].BsonType}");

    static BsonDocument Filter(BsonDocument cmd, string field) =>
        cmd.GetValue(field, null) as BsonDocument ?? new BsonDocument();

    static BsonDocument WriteError(int index, MongoError e) => new()
    {
        { "index", index }, { "code", e.Code }, { "codeName", e.CodeName }, { "errmsg", e.Message }
    };

    static BsonDocument WriteReply(BsonDocument fields, BsonArray errors) =>
        Ok(errors.Count > 0 ? fields.Add("writeErrors", errors) : fields);

    BsonDocument Insert(string db, BsonDocument cmd)
    {
        var col = store.GetOrCreate(db, CollectionName(cmd), out _);
        var ordered = cmd.GetValue("ordered", true).ToBoolean();
        var errors = new BsonArray();
        var n = 0;
        var docs = cmd.GetValue("documents", new BsonArray()).AsBsonArray;
        for (var i = 0; i < docs.Count; i++)
        {
            try
            {
                col.Insert(Updates.WithIdFirst(docs[i].AsBsonDocument));
                n++;
            }
            catch (MongoError e)
            {
                errors.Add(WriteError(i, e));
                if (ordered) break;
            }
        }
        return WriteReply(new BsonDocument("n", n), errors);
    }

    BsonDocument Update(string db, BsonDocument cmd)
    {
        var col = store.GetOrCreate(db, CollectionName(cmd), out _);
        var ordered = cmd.GetValue("ordered", true).ToBoolean();
        var errors = new BsonArray();
        var upserted = new BsonArray();
        int n = 0, modified = 0;
        var updates = cmd.GetValue("updates", new BsonArray()).AsBsonArray;
        for (var i = 0; i < updates.Count; i++)
        {
            // Only q, u, multi and upsert are read from each statement; arrayFilters, collation
            // and hint are not read, unlike on the server.
            var u = updates[i].AsBsonDocument;
            var query = Filter(u, "q");
            try
            {
                var multi = u.GetValue("multi", false).ToBoolean();
                var matched = 0;
                for (var p = 0; p < col.Docs.Count && (multi || matched == 0); p++)
                {
                    var doc = col.Docs[p];
                    if (!QueryMatcher.Matches(doc, query)) continue;
                    matched++;
                    n++;
                    var updated = Updates.Apply(doc, u["u"], isInsert: false);
                    if (updated.Equals(doc)) continue;
                    col.Replace(p, updated);
                    modified++;
                }
                if (matched == 0 && u.GetValue("upsert", false).ToBoolean())
                {
                    var doc = Updates.Upsert(query, u["u"]);
                    col.Insert(doc);
                    n++;
                    upserted.Add(new BsonDocument { { "index", i }, { "_id", doc["_id"] } });
                }
            }
            catch (MongoError e)
            {
                errors.Add(WriteError(i, e));
                if (ordered) break;
            }
        }
        var reply = new BsonDocument { { "n", n }, { "nModified", modified } };
        if (upserted.Count > 0) reply["upserted"] = upserted;
        return WriteReply(reply, errors);
    }

    BsonDocument Delete(string db, BsonDocument cmd)
    {
        var col = store.Find(db, CollectionName(cmd));
        var n = 0;
        foreach (var d in cmd.GetValue("deletes", new BsonArray()).AsBsonArray.Select(x => x.AsBsonDocument))
        {
            if (col == null) continue;
            var query = Filter(d, "q");
            if (d.GetValue("limit", 0).ToInt32() == 1)
            {
                var p = col.Docs.FindIndex(doc => QueryMatcher.Matches(doc, query));
                if (p < 0) continue;
                col.Docs.RemoveAt(p);
                n++;
            }
            else
            {
                n += col.Docs.RemoveAll(doc => QueryMatcher.Matches(doc, query));
            }
        }
        return Ok(new BsonDocument("n", n));
    }

    List<BsonDocument> Query(Collection? col, BsonDocument cmd, string filterField)
    {
        var docs = col?.Docs.Where(d => QueryMatcher.Matches(d, Filter(cmd, filterField))).ToList() ?? [];
        if (cmd.GetValue("sort", null) is BsonDocument { ElementCount: > 0 } sort) docs = QueryMatcher.Sort(docs, sort);
        return docs;
    }

    BsonDocument Find(string db, BsonDocument cmd)
    {
        var col = store.Find(db, CollectionName(cmd));
        IEnumerable<BsonDocument> docs = Query(col, cmd, "filter");
        // A negative skip is ignored here, while the server rejects it.
        if (cmd.GetValue("skip", 0).ToInt64() is > 0 and var skip) docs = docs.Skip((int)skip);
        var limit = cmd.GetValue("limit", 0).ToInt64();
        if (limit != 0) docs = docs.Take((int)Math.Abs(limit));
        if (cmd.GetValue("projection", null) is BsonDocument { ElementCount: > 0 } projection)
            docs = docs.Select(d => Aggregation.Project(d, projection));
        var singleBatch = limit < 0 || cmd.GetValue("singleBatch", false).ToBoolean();
        return OpenCursor(db + "." + CollectionName(cmd), docs, cmd.GetValue("batchSize", null), singleBatch);
    }

    BsonDocument OpenCursor(string ns, IEnumerable<BsonDocument> docs, BsonValue? batchSize, bool singleBatch)
    {
        var remaining = new Queue<BsonDocument>(docs);
        var batch = TakeBatch(remaining, batchSize?.ToInt32() ?? DefaultFirstBatch);
        var id = remaining.Count > 0 && !singleBatch ? store.OpenCursor(ns, remaining) : 0L;
        return Ok(new BsonDocument("cursor", new BsonDocument { { "firstBatch", batch }, { "id", id }, { "ns", ns } }));
    }

    static BsonArray TakeBatch(Queue<BsonDocument> remaining, int size)
    {
        var batch = new BsonArray();
        while (remaining.Count > 0 && batch.Count < size) batch.Add(remaining.Dequeue());
        return batch;
    }

    BsonDocument GetMore(string db, BsonDocument cmd)
    {
        var id = cmd[0].ToInt64();
        var cursor = store.GetCursor(id) ?? throw new MongoError(43, "CursorNotFound", $"cursor id {id} not found");
        var size = cmd.GetValue("batchSize", 0).ToInt32();
        // Batches have no byte limit here, so a getMore without batchSize returns every remaining
        // document at once, while the server caps a batch at about 16 MiB. The collection named in
        // the command is not checked against the cursor's namespace, as the server checks it.
        var batch = TakeBatch(cursor.Remaining, size > 0 ? size : int.MaxValue);
        if (cursor.Remaining.Count == 0) { store.CloseCursor(id); id = 0; }
        return Ok(new BsonDocument("cursor", new BsonDocument { { "nextBatch", batch }, { "id", id }, { "ns", cursor.Ns } }));
    }

    BsonDocument KillCursors(BsonDocument cmd)
    {
        var ids = cmd.GetValue("cursors", new BsonArray()).AsBsonArray;
        var killed = new BsonArray(ids.Where(i => store.CloseCursor(i.ToInt64())));
        var notFound = new BsonArray(ids.Where(i => !killed.Contains(i)));
        return Ok(new BsonDocument
        {
            { "cursorsKilled", killed }, { "cursorsNotFound", notFound },
            { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }
        });
    }

    BsonDocument FindAndModify(string db, BsonDocument cmd)
    {
        var col = store.GetOrCreate(db, CollectionName(cmd), out _);
        var target = Query(col, cmd, "query").FirstOrDefault();
        var returnNew = cmd.GetValue("new", false).ToBoolean();
        BsonDocument? value = null;
        var lastError = new BsonDocument();
        // remove together with new or update is not refused here as the server refuses it; remove
        // takes precedence and any update is not applied.
        if (cmd.GetValue("remove", false).ToBoolean())
        {
            if (target != null) col.Docs.RemoveAt(col.Docs.FindIndex(d => ReferenceEquals(d, target)));
            value = target;
            lastError["n"] = target == null ? 0 : 1;
        }
        else if (target != null)
        {
            var updated = Updates.Apply(target, cmd["update"], isInsert: false);
            col.Replace(col.Docs.FindIndex(d => ReferenceEquals(d, target)), updated);
            value = returnNew ? updated : target;
            lastError.AddRange(new BsonDocument { { "n", 1 }, { "updatedExisting", true } });
        }
        else if (cmd.GetValue("upsert", false).ToBoolean())
        {
            var inserted = Updates.Upsert(Filter(cmd, "query"), cmd["update"]);
            col.Insert(inserted);
            value = returnNew ? inserted : null;
            lastError.AddRange(new BsonDocument { { "n", 1 }, { "updatedExisting", false }, { "upserted", inserted["_id"] } });
        }
        else
        {
            lastError.AddRange(new BsonDocument { { "n", 0 }, { "updatedExisting", false } });
        }
        if (value != null && cmd.GetValue("fields", null) is BsonDocument { ElementCount: > 0 } fields)
            value = Aggregation.Project(value, fields);
        return Ok(new BsonDocument { { "lastErrorObject", lastError }, { "value", (BsonValue?)value ?? BsonNull.Value } });
    }

    BsonDocument Aggregate(string db, BsonDocument cmd)
    {
        var name = CollectionName(cmd);
        var vars = cmd.GetValue("let", null) is BsonDocument let
            ? let.ToDictionary(e => e.Name, e => Expressions.Evaluate(e.Value, new BsonDocument()) ?? BsonNull.Value)
            : null;
        var docs = Aggregation.Run(store.Find(db, name)?.Docs ?? [], cmd["pipeline"].AsBsonArray, vars);
        var batchSize = cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument.GetValue("batchSize", null);
        return OpenCursor(db + "." + name, docs, batchSize, singleBatch: false);
    }

    BsonDocument Count(string db, BsonDocument cmd)
    {
        IEnumerable<BsonDocument> docs = Query(store.Find(db, CollectionName(cmd)), cmd, "query");
        if (cmd.GetValue("skip", 0).ToInt64() is > 0 and var skip) docs = docs.Skip((int)skip);
        if (cmd.GetValue("limit", 0).ToInt64() is not 0 and var limit) docs = docs.Take((int)Math.Abs(limit));
        return Ok(new BsonDocument("n", docs.Count()));
    }

    BsonDocument CreateIndexes(string db, BsonDocument cmd)
    {
        var col = store.GetOrCreate(db, CollectionName(cmd), out var created);
        var before = col.Indexes.Count;
        foreach (var spec in cmd["indexes"].AsBsonArray.Select(i => i.AsBsonDocument))
        {
            if (spec.GetValue("key", null) is not BsonDocument { ElementCount: > 0 } || !spec.Contains("name"))
                throw new MongoError(9, "FailedToParse", "The 'key' and 'name' fields are required for an index specification");
            col.AddIndex(spec);
        }
        var reply = new BsonDocument
        {
            { "numIndexesBefore", before }, { "numIndexesAfter", col.Indexes.Count },
            { "createdCollectionAutomatically", created }
        };
        if (before == col.Indexes.Count) reply["note"] = "all indexes already exist";
        return Ok(reply);
    }

    BsonDocument ListIndexes(string db, BsonDocument cmd)
    {
        var col = store.Find(db, CollectionName(cmd))
                  ?? throw new MongoError(26, "NamespaceNotFound", $"ns does not exist: {db}.{CollectionName(cmd)}");
        var batchSize = cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument.GetValue("batchSize", null);
        return OpenCursor(col.Ns, col.Indexes.Select(i => i.DeepClone().AsBsonDocument).ToList(), batchSize, singleBatch: false);
    }

    BsonDocument DropIndexes(string db, BsonDocument cmd)
    {
        var col = store.Find(db, CollectionName(cmd))
                  ?? throw new MongoError(26, "NamespaceNotFound", $"ns not found {db}.{CollectionName(cmd)}");
        var was = col.Indexes.Count;
        var index = cmd["index"];
        IEnumerable<BsonValue> targets = index is BsonArray names ? names : [index];
        foreach (var target in targets)
        {
            if (target == "*") { col.Indexes.RemoveAll(i => i["name"] != "_id_"); continue; }
            var found = col.Indexes.FindIndex(i => target.IsString ? i["name"] == target : BsonValues.Compare(i["key"], target) == 0);
            if (found < 0) throw new MongoError(27, "IndexNotFound", $"index not found with name [{target}]");
            if (col.Indexes[found]["name"] == "_id_") throw new MongoError(72, "InvalidOptions", "cannot drop _id index");
            col.Indexes.RemoveAt(found);
        }
        return Ok(new BsonDocument("nIndexesWas", was));
    }

    BsonDocument Drop(string db, BsonDocument cmd)
    {
        var name = CollectionName(cmd);
        var was = store.Find(db, name)?.Indexes.Count ?? 0;
        store.Drop(db, name);
        return Ok(new BsonDocument { { "nIndexesWas", was }, { "ns", db + "." + name } });
    }

    BsonDocument DropDatabase(string db)
    {
        store.DropDatabase(db);
        return Ok(new BsonDocument("dropped", db));
    }
}
