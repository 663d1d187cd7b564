// Stand-in for a MongoDB server, written for this project's tests: BSON values as the server sees them
// (type order and comparison, dotted paths, numeric arithmetic, regular expressions).
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoStandIn;

static class BsonValues
{
    // The server's order of types: MinKey, null, numbers, strings, documents, arrays, binary, ObjectId,
    // booleans, dates, timestamps, regular expressions, MaxKey.
    public static int TypeRank(BsonValue v) => v.BsonType switch
    {
        BsonType.MinKey => 0,
        BsonType.Undefined => 1,
        BsonType.Null => 2,
        BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => 3,
        BsonType.String or BsonType.Symbol => 4,
        BsonType.Document => 5,
        BsonType.Array => 6,
        BsonType.Binary => 7,
        BsonType.ObjectId => 8,
        BsonType.Boolean => 9,
        BsonType.DateTime => 10,
        BsonType.Timestamp => 11,
        BsonType.RegularExpression => 12,
        BsonType.MaxKey => 14,
        _ => 13
    };

    public static bool IsNumber(BsonValue? v) => v != null && TypeRank(v) == 3;

    public static int Compare(BsonValue a, BsonValue b)
    {
        int ra = TypeRank(a), rb = TypeRank(b);
        if (ra != rb) return ra.CompareTo(rb);
        switch (ra)
        {
            case 3:
                if (a.IsDecimal128 || b.IsDecimal128) return a.ToDecimal().CompareTo(b.ToDecimal());
                if (a.IsDouble || b.IsDouble) return a.ToDouble().CompareTo(b.ToDouble());
                return a.ToInt64().CompareTo(b.ToInt64());
            case 4:
                return Math.Sign(string.CompareOrdinal(Text(a), Text(b)));
            case 5:
            {
                var x = a.AsBsonDocument; var y = b.AsBsonDocument;
                for (var i = 0; i < Math.Min(x.ElementCount, y.ElementCount); i++)
                {
                    var c = TypeRank(x[i]).CompareTo(TypeRank(y[i]));
                    if (c == 0) c = Math.Sign(string.CompareOrdinal(x.GetElement(i).Name, y.GetElement(i).Name));
                    if (c == 0) c = Compare(x[i], y[i]);
                    if (c != 0) return c;
                }
                return x.ElementCount.CompareTo(y.ElementCount);
            }
            case 6:
            {
                var x = a.AsBsonArray; var y = b.AsBsonArray;
                for (var i = 0; i < Math.Min(x.Count, y.Count); i++)
                {
                    var c = Compare(x[i], y[i]);
                    if (c != 0) return c;
                }
                return x.Count.CompareTo(y.Count);
            }
            case 7:
            {
                var x = a.AsBsonBinaryData; var y = b.AsBsonBinaryData;
                var c = x.Bytes.Length.CompareTo(y.Bytes.Length);
                if (c == 0) c = x.SubType.CompareTo(y.SubType);
                return c != 0 ? c : x.Bytes.AsSpan().SequenceCompareTo(y.Bytes);
            }
            case 8: return a.AsObjectId.CompareTo(b.AsObjectId);
            case 9: return a.AsBoolean.CompareTo(b.AsBoolean);
            case 10: return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
            case 11: return a.AsBsonTimestamp.Value.CompareTo(b.AsBsonTimestamp.Value);
            case 12: return Math.Sign(string.CompareOrdinal(a.ToString(), b.ToString()));
            default: return 0;
        }
    }

    static string Text(BsonValue v) => v.IsString ? v.AsString : v.AsBsonSymbol.Name;

    // Values a query sees at a dotted path: arrays on the way are walked into (and indexed by number), an
    // array at the end is given both whole and by its elements; null stands for a branch where the path is missing.
    public static List<BsonValue?> Lookup(BsonValue doc, string path)
    {
        var result = new List<BsonValue?>();
        Collect(doc, path.Split('.'), 0, result);
        return result;
    }

    static void Collect(BsonValue? current, string[] parts, int i, List<BsonValue?> result)
    {
        if (current == null) { result.Add(null); return; }
        if (i == parts.Length)
        {
            result.Add(current);
            if (current is BsonArray leaf) result.AddRange(leaf);
            return;
        }
        switch (current)
        {
            case BsonDocument d:
                Collect(d.TryGetValue(parts[i], out var v) ? v : null, parts, i + 1, result);
                break;
            case BsonArray a when int.TryParse(parts[i], out var index):
                Collect(index >= 0 && index < a.Count ? a[index] : null, parts, i + 1, result);
                break;
            case BsonArray a:
                var docs = a.OfType<BsonDocument>().ToList();
                if (docs.Count == 0) result.Add(null);
                foreach (var d in docs) Collect(d, parts, i, result);
                break;
            default:
                result.Add(null);
                break;
        }
    }

    // The value at a dotted path without walking into arrays (numeric parts index them); null when missing.
    public static BsonValue? Get(BsonValue? current, string path)
    {
        foreach (var part in path.Split('.'))
        {
            current = current switch
            {
                BsonDocument d => d.TryGetValue(part, out var v) ? v : null,
                BsonArray a when int.TryParse(part, out var i) && i >= 0 && i < a.Count => a[i],
                _ => null
            };
            if (current == null) return null;
        }
        return current;
    }

    // Sets a dotted path, creating the documents on the way (as $set does).
    public static void Set(BsonDocument doc, string path, BsonValue value)
    {
        var parts = path.Split('.');
        BsonValue current = doc;
        for (var i = 0; i < parts.Length; i++)
        {
            var last = i == parts.Length - 1;
            if (current is BsonDocument d)
            {
                if (last) { d[parts[i]] = value; return; }
                if (!d.TryGetValue(parts[i], out var next)) d[parts[i]] = next = new BsonDocument();
                current = next;
            }
            else if (current is BsonArray a && int.TryParse(parts[i], out var index))
            {
                while (a.Count <= index) a.Add(BsonNull.Value);
                if (last) { a[index] = value; return; }
                if (a[index].IsBsonNull) a[index] = new BsonDocument();
                current = a[index];
            }
            else
            {
                throw new MongoError(28, "PathNotViable",
                    $"Cannot create field '{parts[i]}' in element {{{parts[i - 1]}: {current.ToJson()}}}");
            }
        }
    }

    // Removes a dotted path (as $unset does: an array element becomes null). True when something was there.
    public static bool Remove(BsonDocument doc, string path)
    {
        var dot = path.LastIndexOf('.');
        var parent = dot < 0 ? doc : Get(doc, path[..dot]);
        var name = path[(dot + 1)..];
        if (parent is BsonDocument d && d.Contains(name)) { d.Remove(name); return true; }
        if (parent is BsonArray a && int.TryParse(name, out var i) && i < a.Count) { a[i] = BsonNull.Value; return true; }
        return false;
    }

    public static bool Truthy(BsonValue? v) => v switch
    {
        null => false,
        BsonBoolean b => b.Value,
        _ when v.IsBsonNull || v.IsBsonUndefined => false,
        _ when IsNumber(v) => v.ToDouble() != 0,
        _ => true
    };

    // A key under which values that compare equal (1, 1L, 1.0) fall together, for $group and $addToSet.
    public static string HashKey(BsonValue v) => v switch
    {
        _ when IsNumber(v) => "n" + v.ToDouble().ToString("R"),
        BsonString s => "s" + s.Value,
        BsonDocument d => "{" + string.Join(",", d.Select(e => e.Name + ":" + HashKey(e.Value))) + "}",
        BsonArray a => "[" + string.Join(",", a.Select(HashKey)) + "]",
        _ => (int)v.BsonType + ":" + v
    };

    /// <summary>
    /// An Int64 sum that overflows is not turned into a double here, while the server's $add
    /// returns a double on that overflow.
    /// </summary>
    public static BsonValue Add(BsonValue a, BsonValue b)
    {
        if (a.IsDecimal128 || b.IsDecimal128) return new BsonDecimal128(a.ToDecimal() + b.ToDecimal());
        if (a.IsDouble || b.IsDouble) return new BsonDouble(a.ToDouble() + b.ToDouble());
        var sum = a.ToInt64() + b.ToInt64();
        return a.IsInt32 && b.IsInt32 && sum is >= int.MinValue and <= int.MaxValue ? new BsonInt32((int)sum) : new BsonInt64(sum);
    }

    /// <summary>
    /// As in Add, an Int64 product that overflows is not turned into a double, while the server's
    /// $multiply does that.
    /// </summary>
    public static BsonValue Multiply(BsonValue a, BsonValue b)
    {
        if (a.IsDecimal128 || b.IsDecimal128) return new BsonDecimal128(a.ToDecimal() * b.ToDecimal());
        if (a.IsDouble || b.IsDouble) return new BsonDouble(a.ToDouble() * b.ToDouble());
        var product = a.ToInt64() * b.ToInt64();
        return a.IsInt32 && b.IsInt32 && product is >= int.MinValue and <= int.MaxValue ? new BsonInt32((int)product) : new BsonInt64(product);
    }

    static readonly ConcurrentDictionary<(string, string), Regex> Regexes = new();

    /// <summary>
    /// The .NET regex engine stands in for the PCRE engine the server uses, so patterns the two
    /// read differently follow .NET. Option letters other than i, m, s and x are ignored here
    /// rather than rejected as the server does.
    /// </summary>
    public static Regex ToRegex(string pattern, string options) => Regexes.GetOrAdd((pattern, options), key =>
    {
        var o = RegexOptions.CultureInvariant;
        foreach (var c in key.Item2)
            o |= c switch
            {
                'i' => RegexOptions.IgnoreCase,
                'm' => RegexOptions.Multiline,
                's' => RegexOptions.Singleline,
                'x' => RegexOptions.IgnorePatternWhitespace,
                _ => RegexOptions.None
            };
        return new Regex(key.Item1, o);
    });
}
