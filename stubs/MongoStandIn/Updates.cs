// Stand-in for a MongoDB server, written for this project's tests: update operators, replacement
// updates, pipeline updates and the document an upsert inserts.
using MongoDB.Bson;

namespace MongoStandIn;

static class Updates
{
    // Returns the updated copy; the original document is left untouched.
    public static BsonDocument Apply(BsonDocument original, BsonValue update, bool isInsert)
    {
        if (update is BsonArray pipeline)
            return KeepId(original, Aggregation.Run([original], pipeline).Single());
        var spec = update.AsBsonDocument;
        if (spec.ElementCount == 0 || !spec.GetElement(0).Name.StartsWith('$'))
            return KeepId(original, spec);

        var doc = original.DeepClone().AsBsonDocument;
        foreach (var op in spec)
        foreach (var field in op.Value.AsBsonDocument)
        {
            var path = field.Name;
            var arg = field.Value;
            if (path == "_id" && original.TryGetValue("_id", out var id) && !(op.Name == "$setOnInsert" && !isInsert)
                && !(op.Name is "$set" or "$setOnInsert" && BsonValues.Compare(id, arg) == 0))
                throw new MongoError(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
            var current = BsonValues.Get(doc, path);
            switch (op.Name)
            {
                case "$set":
                    BsonValues.Set(doc, path, arg.DeepClone());
                    break;
                case "$setOnInsert":
                    if (isInsert) BsonValues.Set(doc, path, arg.DeepClone());
                    break;
                case "$unset":
                    BsonValues.Remove(doc, path);
                    break;
                case "$inc" or "$mul":
                    if (!BsonValues.IsNumber(arg) || current != null && !BsonValues.IsNumber(current))
                        throw new MongoError(14, "TypeMismatch", $"Cannot apply {op.Name} to a value of non-numeric type. {{_id: {doc.GetValue("_id", BsonNull.Value).ToJson()}}} has the field '{path}' of non-numeric type {current?.BsonType}");
                    BsonValues.Set(doc, path, op.Name == "$inc"
                        ? BsonValues.Add(current ?? 0, arg)
                        : BsonValues.Multiply(current ?? BsonValues.Multiply(arg, 0), arg));
                    break;
                case "$min" or "$max":
                    if (current == null || BsonValues.Compare(arg, current) * (op.Name == "$min" ? -1 : 1) > 0)
                        BsonValues.Set(doc, path, arg.DeepClone());
                    break;
                case "$currentDate":
                    BsonValues.Set(doc, path, arg is BsonDocument t && t.GetValue("$type", "date") == "timestamp"
                        ? new BsonTimestamp((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 1)
                        : new BsonDateTime(DateTime.UtcNow));
                    break;
                case "$rename":
                    if (current != null)
                    {
                        BsonValues.Remove(doc, path);
                        BsonValues.Set(doc, arg.AsString, current);
                    }
                    break;
                case "$push" or "$addToSet":
                {
                    var array = ArrayAt(doc, path, current, op.Name);
                    var each = arg is BsonDocument e && e.Contains("$each");
                    var items = each ? arg["$each"].AsBsonArray.Select(x => x.DeepClone()).ToList() : [arg.DeepClone()];
                    if (op.Name == "$addToSet")
                    {
                        foreach (var item in items)
                            if (!array.Any(x => BsonValues.Compare(x, item) == 0)) array.Add(item);
                        break;
                    }
                    var position = each && arg.AsBsonDocument.TryGetValue("$position", out var p) ? p.ToInt32() : array.Count;
                    if (position < 0) position = Math.Max(0, array.Count + position);
                    foreach (var item in Enumerable.Reverse(items)) array.Insert(Math.Min(position, array.Count), item);
                    if (each && arg.AsBsonDocument.TryGetValue("$sort", out var sort))
                    {
                        var sorted = sort is BsonDocument s
                            ? QueryMatcher.Sort(array.Select(x => x.AsBsonDocument), s).Cast<BsonValue>().ToList()
                            : array.OrderBy(x => x, Comparer<BsonValue>.Create((a, b) => BsonValues.Compare(a, b) * sort.ToInt32())).ToList();
                        array.Clear();
                        array.AddRange(sorted);
                    }
                    if (each && arg.AsBsonDocument.TryGetValue("$slice", out var slice))
                    {
                        var n = slice.ToInt32();
                        var kept = n >= 0 ? array.Take(n).ToList() : array.Skip(Math.Max(0, array.Count + n)).ToList();
                        array.Clear();
                        array.AddRange(kept);
                    }
                    break;
                }
                case "$pull" or "$pullAll":
                    if (current == null) break;
                    var list = ArrayAt(doc, path, current, op.Name);
                    var kept2 = list.Where(x => !(op.Name == "$pullAll"
                        ? arg.AsBsonArray.Any(v => BsonValues.Compare(x, v) == 0)
                        : PullMatches(x, arg))).ToList();
                    list.Clear();
                    list.AddRange(kept2);
                    break;
                case "$pop":
                    if (current == null) break;
                    var popped = ArrayAt(doc, path, current, op.Name);
                    if (popped.Count > 0) popped.RemoveAt(arg.ToInt32() < 0 ? 0 : popped.Count - 1);
                    break;
                default:
                    throw new MongoError(9, "FailedToParse", $"Unknown modifier: {op.Name}. Expected a valid update modifier or pipeline-style update specified as an array");
            }
        }
        return doc;
    }

    static BsonArray ArrayAt(BsonDocument doc, string path, BsonValue? current, string op)
    {
        if (current == null)
        {
            var created = new BsonArray();
            BsonValues.Set(doc, path, created);
            return created;
        }
        return current as BsonArray ?? throw new MongoError(2, "BadValue",
            $"The field '{path}' must be an array but is of type {current.BsonType} in document {{_id: {doc.GetValue("_id", BsonNull.Value).ToJson()}}}");
    }

    // $pull: a condition ({$gte: 5}), a query on element documents, or a value to equal.
    static bool PullMatches(BsonValue element, BsonValue condition)
    {
        if (condition is BsonDocument c && c.ElementCount > 0)
        {
            if (c.GetElement(0).Name.StartsWith('$'))
                return QueryMatcher.Matches(new BsonDocument("v", element), new BsonDocument("v", c));
            if (element is BsonDocument d) return QueryMatcher.Matches(d, c);
        }
        return BsonValues.Compare(element, condition) == 0;
    }

    // A replacement keeps the original _id (first); giving another _id is refused.
    static BsonDocument KeepId(BsonDocument original, BsonDocument replacement)
    {
        if (original.TryGetValue("_id", out var id) && replacement.TryGetValue("_id", out var newId) && BsonValues.Compare(id, newId) != 0)
            throw new MongoError(66, "ImmutableField", "After applying the update, the (immutable) field '_id' was found to have been altered");
        var result = new BsonDocument();
        if (id != null) result["_id"] = id;
        foreach (var e in replacement.DeepClone().AsBsonDocument)
            if (e.Name != "_id" || id == null) result[e.Name] = e.Value;
        return WithIdFirst(result);
    }

    // The document an upsert inserts: the query's equality fields, then the update (with $setOnInsert).
    public static BsonDocument Upsert(BsonDocument query, BsonValue update)
    {
        var seed = new BsonDocument();
        AddEqualities(seed, query);
        var spec = update as BsonDocument;
        var doc = spec != null && (spec.ElementCount == 0 || !spec.GetElement(0).Name.StartsWith('$'))
            ? KeepId(seed.Contains("_id") ? new BsonDocument("_id", seed["_id"]) : new BsonDocument(), spec)
            : Apply(seed, update, isInsert: true);
        return WithIdFirst(doc);
    }

    static void AddEqualities(BsonDocument seed, BsonDocument query)
    {
        foreach (var e in query)
        {
            if (e.Name == "$and") foreach (var sub in e.Value.AsBsonArray) AddEqualities(seed, sub.AsBsonDocument);
            if (e.Name.StartsWith('$')) continue;
            if (e.Value is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith('$'))
            {
                if (d.TryGetValue("$eq", out var eq)) BsonValues.Set(seed, e.Name, eq.DeepClone());
            }
            else if (e.Value is not BsonRegularExpression)
            {
                BsonValues.Set(seed, e.Name, e.Value.DeepClone());
            }
        }
    }

    // Inserted documents get an ObjectId when they have no _id, and _id always comes first.
    public static BsonDocument WithIdFirst(BsonDocument doc)
    {
        if (doc.ElementCount > 0 && doc.GetElement(0).Name == "_id") return doc;
        var id = doc.TryGetValue("_id", out var v) ? v : ObjectId.GenerateNewId();
        doc.Remove("_id");
        doc.InsertAt(0, new BsonElement("_id", id));
        return doc;
    }
}
