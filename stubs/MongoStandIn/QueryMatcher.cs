// Stand-in for a MongoDB server, written for this project's tests: query filters and sort orders.
using MongoDB.Bson;

namespace MongoStandIn;

static class QueryMatcher
{
    public static bool Matches(BsonDocument doc, BsonDocument filter)
    {
        foreach (var e in filter)
        {
            var ok = e.Name switch
            {
                "$and" => e.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument)),
                "$or" => e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
                "$nor" => !e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
                "$expr" => BsonValues.Truthy(Expressions.Evaluate(e.Value, doc)),
                "$comment" => true,
                _ when e.Name.StartsWith('$') => throw new MongoError(2, "BadValue", $"unknown top level operator: {e.Name}"),
                _ => MatchCondition(BsonValues.Lookup(doc, e.Name), e.Value)
            };
            if (!ok) return false;
        }
        return true;
    }

    static bool IsOperatorDocument(BsonValue v) =>
        v is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith('$');

    // A field's condition: an operator document ({$gt: 1, $lt: 5}) or a value to equal.
    static bool MatchCondition(List<BsonValue?> values, BsonValue condition) =>
        IsOperatorDocument(condition)
            ? condition.AsBsonDocument.All(op => MatchOperator(values, op.Name, op.Value, condition.AsBsonDocument))
            : MatchEquals(values, condition);

    static bool MatchEquals(List<BsonValue?> values, BsonValue target)
    {
        if (target is BsonRegularExpression re)
            return values.Any(v => v is BsonString s && BsonValues.ToRegex(re.Pattern, re.Options).IsMatch(s.Value)
                                   || v is BsonRegularExpression r && r.Equals(re));
        if (target.IsBsonNull)
            return values.Any(v => v == null || v.IsBsonNull || v.IsBsonUndefined);
        return values.Any(v => v != null && BsonValues.Compare(v, target) == 0);
    }

    static bool MatchOperator(List<BsonValue?> values, string op, BsonValue arg, BsonDocument all)
    {
        switch (op)
        {
            case "$eq": return MatchEquals(values, arg);
            case "$ne": return !MatchEquals(values, arg);
            case "$gt" or "$gte" or "$lt" or "$lte":
                if (arg.IsBsonNull) return op is "$gte" or "$lte" && MatchEquals(values, arg);
                return values.Any(v => v != null && SameBracket(v, arg) && op switch
                {
                    "$gt" => BsonValues.Compare(v, arg) > 0,
                    "$gte" => BsonValues.Compare(v, arg) >= 0,
                    "$lt" => BsonValues.Compare(v, arg) < 0,
                    _ => BsonValues.Compare(v, arg) <= 0
                });
            case "$in": return arg.AsBsonArray.Any(t => MatchEquals(values, t));
            case "$nin": return !arg.AsBsonArray.Any(t => MatchEquals(values, t));
            case "$all": return arg.AsBsonArray.Count > 0 && arg.AsBsonArray.All(t => MatchEquals(values, t));
            case "$exists": return values.Any(v => v != null) == BsonValues.Truthy(arg);
            case "$size": return values.Any(v => v is BsonArray a && a.Count == arg.ToInt32());
            case "$type": return values.Any(v => v != null && (arg is BsonArray types ? types : [arg]).Any(t => IsType(v, t)));
            case "$not": return !(arg is BsonRegularExpression ? MatchEquals(values, arg) : MatchCondition(values, arg));
            case "$regex":
                var pattern = arg is BsonRegularExpression r ? r.Pattern : arg.AsString;
                var options = all.TryGetValue("$options", out var o) ? o.AsString : arg is BsonRegularExpression r2 ? r2.Options : "";
                return values.Any(v => v is BsonString s && BsonValues.ToRegex(pattern, options).IsMatch(s.Value));
            case "$options": return true;
            case "$elemMatch":
                return values.Any(v => v is BsonArray a && a.Any(e => IsOperatorDocument(arg) && !arg.AsBsonDocument.Names.Any(n => n is "$and" or "$or" or "$nor" or "$expr")
                    ? MatchCondition([e], arg)
                    : e is BsonDocument d && Matches(d, arg.AsBsonDocument)));
            case "$comment": return true;
            default: throw new MongoError(2, "BadValue", $"unknown operator: {op}");
        }
    }

    // Ranges compare only values of one type bracket (numbers with numbers, dates with dates...).
    static bool SameBracket(BsonValue v, BsonValue arg) =>
        BsonValues.TypeRank(v) == BsonValues.TypeRank(arg) || arg.IsBsonMinKey || arg.IsBsonMaxKey;

    static bool IsType(BsonValue v, BsonValue type) => type.IsString
        ? type.AsString switch
        {
            "number" => BsonValues.IsNumber(v),
            "double" => v.IsDouble, "string" => v.IsString, "object" => v.IsBsonDocument, "array" => v.IsBsonArray,
            "binData" => v.IsBsonBinaryData, "objectId" => v.IsObjectId, "bool" => v.IsBoolean,
            "date" => v.IsBsonDateTime, "null" => v.IsBsonNull,
            "regex" => v.IsBsonRegularExpression, "int" => v.IsInt32, "long" => v.IsInt64, "decimal" => v.IsDecimal128,
            "timestamp" => v.IsBsonTimestamp,
            _ => throw new MongoError(2, "BadValue", $"Unknown type name alias: {type.AsString}")
        }
        : (int)v.BsonType == type.ToInt32();

    // Sorts stably by the spec's keys; an array sorts by its smallest (ascending) or largest (descending) element.
    public static List<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument spec)
    {
        var keys = spec.Select(e => (Path: e.Name, Direction: e.Value.ToDouble() < 0 ? -1 : 1)).ToArray();
        return docs.Select(d => (Doc: d, Keys: keys.Select(k => SortKey(d, k.Path, k.Direction)).ToArray()))
            .OrderBy(x => x.Keys, Comparer<BsonValue[]>.Create((a, b) =>
            {
                for (var i = 0; i < keys.Length; i++)
                {
                    var c = BsonValues.Compare(a[i], b[i]) * keys[i].Direction;
                    if (c != 0) return c;
                }
                return 0;
            }))
            .Select(x => x.Doc)
            .ToList();
    }

    static BsonValue SortKey(BsonDocument doc, string path, int direction)
    {
        var values = BsonValues.Lookup(doc, path).Where(v => v != null).Select(v => v!).ToList();
        var scalars = values.Where(v => v is not BsonArray).ToList();
        if (scalars.Count == 0) return values.Count > 0 ? BsonUndefined.Value : BsonNull.Value;
        return scalars.Aggregate((a, b) => BsonValues.Compare(a, b) * direction <= 0 ? a : b);
    }
}
