// Stand-in for an Elasticsearch server, written for this project's tests: the ES|QL subset that the library's
// piped queries produce, run over the in-memory indices. Commands: FROM index | WHERE … | SORT … | LIMIT n |
// RENAME a AS b | EVAL name = expr | KEEP … | STATS [name =] COUNT(*|field). Expressions: ==, !=, <, <=, >, >=,
// AND, OR, NOT, IS [NOT] NULL, [NOT] LIKE, [NOT] IN (…), TO_LOWER, TO_UPPER, TRIM, literals and ?params.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ElasticStandIn;

sealed partial class Esql(Store store, JsonObject body)
{
    sealed record Token(char Kind, string Text, int Pos); // Kind: s string, n number, p parameter, i identifier, o operator, $ end

    delegate object? Expr(object?[] row);

    readonly string _query = body["query"] is { } q ? EsIndex.Str(q) : throw new EsException(400, "parsing_exception", "[query] is required");
    List<Token> _tokens = [];
    int _at;
    int _positional;
    List<(string Name, string Type)> _columns = [];
    List<object?[]> _rows = [];

    public JsonObject Run()
    {
        _tokens = Lex(_query);
        if (!Word("FROM")) throw Problem("parsing_exception", Peek, "a query must start with FROM");
        From();
        var limited = false;
        while (Accept("|"))
        {
            var command = Next();
            switch (command.Text.ToUpperInvariant())
            {
                case "WHERE":
                    var condition = Or();
                    _rows = _rows.Where(r => condition(r) is true).ToList();
                    break;
                case "SORT": Sort(); break;
                case "LIMIT":
                    var count = Next();
                    _rows = _rows.Take(count.Kind == 'n' && int.TryParse(count.Text, out var n) ? Math.Min(n, 10000)
                        : throw Problem("parsing_exception", count, "LIMIT takes a whole number")).ToList();
                    limited = true;
                    break;
                case "KEEP": Keep(); break;
                case "RENAME": Rename(); break;
                case "EVAL": Eval(); break;
                case "STATS": Stats(); break;
                default: throw Problem("parsing_exception", command, $"unknown or unsupported command [{command.Text}]");
            }
        }
        if (Peek.Kind != '$') throw Problem("parsing_exception", Peek, $"extraneous input [{Peek.Text}]");
        // Without a LIMIT, ES|QL returns at most 1000 rows.
        if (!limited) _rows = _rows.Take(1000).ToList();

        // Here took is always 0 and is_partial always false; a real Elasticsearch cluster reports
        // the elapsed milliseconds in took.
        return new JsonObject
        {
            ["took"] = 0,
            ["is_partial"] = false,
            ["columns"] = new JsonArray(_columns.Select(c => (JsonNode)new JsonObject { ["name"] = c.Name, ["type"] = c.Type }).ToArray()),
            ["values"] = body["columnar"]?.GetValueKind() == JsonValueKind.True
                ? new JsonArray(_columns.Select((_, i) => (JsonNode)new JsonArray(_rows.Select(r => Json(r[i])).ToArray())).ToArray())
                : new JsonArray(_rows.Select(r => (JsonNode)new JsonArray(r.Select(Json).ToArray())).ToArray())
        };
    }

    /// <summary>Every mapped field is a column (a text field's `.keyword` too), in name order; one row per document.</summary>
    void From()
    {
        var source = Next();
        var name = source.Kind == 's' ? Unquote(source.Text) : source.Text;
        var idx = store.Find(name) ?? throw Problem("verification_exception", source, $"Unknown index [{name}]");
        _columns = idx.Mapping.Where(m => m.Value != "object")
            .SelectMany(m => m.Value == "text" ? [(m.Key, "text"), (m.Key + ".keyword", "keyword")]
                : new[] { (m.Key, m.Value == "float" ? "double" : m.Value) })
            .OrderBy(c => c.Item1, StringComparer.Ordinal).ToList();
        // Rows follow indexing order here, while real ES|QL promises no row order without SORT.
        _rows = idx.Docs.Values.OrderBy(d => d.SeqNo)
            .Select(d => _columns.Select(c => Cell(idx.Values(d.Source, c.Name), c.Type)).ToArray()).ToList();
    }

    static object? Cell(List<JsonNode> values, string type)
    {
        var cells = values.Select(v => type switch
        {
            "long" => EsIndex.Num(v) is { } d ? (object)(long)d : null,
            "double" => EsIndex.Num(v),
            "boolean" => EsIndex.Bool(v),
            "date" => EsIndex.DateMs(v) is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null,
            _ => EsIndex.Str(v)
        }).OfType<object>().ToList<object?>();
        return cells.Count switch { 0 => null, 1 => cells[0], _ => cells };
    }

    void Sort()
    {
        var keys = new List<(Expr Key, bool Desc, bool NullsFirst)>();
        do
        {
            var key = Or();
            var desc = Word("DESC");
            if (!desc) Word("ASC");
            // Nulls go last ascending and first descending unless said otherwise.
            var nullsFirst = desc;
            if (Word("NULLS") && !(nullsFirst = Word("FIRST")) && !Word("LAST"))
                throw Problem("parsing_exception", Peek, "expected FIRST or LAST");
            keys.Add((key, desc, nullsFirst));
        } while (Accept(","));

        _rows = _rows.Order(Comparer<object?[]>.Create((a, b) =>
        {
            foreach (var (key, desc, nullsFirst) in keys)
            {
                var (x, y) = (Single(key(a), desc), Single(key(b), desc));
                if (x is null || y is null)
                {
                    if (x is null && y is null) continue;
                    return (x is null) == nullsFirst ? -1 : 1;
                }
                var c = Compare(x, y) ?? 0;
                if (c != 0) return desc ? -c : c;
            }
            return 0;
        })).ToList();

        // A multi-valued key sorts by its lowest value ascending, its highest descending.
        static object? Single(object? value, bool desc) => value is List<object?> list
            ? desc ? list.MaxBy(v => v, Comparer<object?>.Create((p, q) => Compare(p, q) ?? 0))
                : list.MinBy(v => v, Comparer<object?>.Create((p, q) => Compare(p, q) ?? 0))
            : value;
    }

    void Keep()
    {
        var kept = new List<int>();
        do
        {
            var token = Next();
            var name = Name(token);
            var matches = name.Contains('*')
                ? _columns.Select((c, i) => (c, i)).Where(x => EsIndex.Glob(name, false).IsMatch(x.c.Name)).Select(x => x.i).ToList()
                : [Column(token)];
            kept.AddRange(matches.Where(i => !kept.Contains(i)));
        } while (Accept(","));
        _columns = kept.Select(i => _columns[i]).ToList();
        _rows = _rows.Select(r => kept.Select(i => r[i]).ToArray()).ToList();
    }

    void Rename()
    {
        do
        {
            var from = Column(Next());
            if (!Word("AS")) throw Problem("parsing_exception", Peek, "expected AS");
            var to = Name(Next());
            _columns[from] = (to, _columns[from].Type);
            // A column already named as the new name is replaced by the renamed one.
            var shadowed = _columns.FindIndex(c => c.Name == to);
            if (shadowed == from) shadowed = _columns.FindLastIndex(c => c.Name == to);
            if (shadowed >= 0 && shadowed != from)
            {
                _columns.RemoveAt(shadowed);
                _rows = _rows.Select(r => r.Where((_, i) => i != shadowed).ToArray()).ToList();
            }
        } while (Accept(","));
    }

    /// <summary>Each `name = expr` adds a column computed per row, replacing a column of that name.</summary>
    void Eval()
    {
        do
        {
            var name = Name(Next());
            if (!Accept("=")) throw Problem("parsing_exception", Peek, "expected =");
            var value = Or();
            var cells = _rows.Select(r => value(r)).ToList();
            // The column type comes from the first non-null cell, and is keyword when every cell
            // is null; real ES|QL types a column from the expression, whatever the data.
            var type = cells.FirstOrDefault(c => c is not null) switch
            {
                long => "long", double => "double", bool => "boolean", DateTimeOffset => "date", _ => "keyword"
            };
            var old = _columns.FindIndex(c => c.Name == name);
            _columns = [.. _columns.Where((_, i) => i != old), (name, type)];
            _rows = _rows.Select((r, n) => r.Where((_, i) => i != old).Append(cells[n]).ToArray()).ToList();
        } while (Accept(","));
    }

    void Stats()
    {
        var outputs = new List<(string Name, long Count)>();
        do
        {
            string? name = null;
            if (Peek.Kind == 'i' && _tokens[_at + 1].Text == "=") { name = Name(Next()); Next(); }
            var start = Peek;
            // Only COUNT is accepted, and BY is rejected below; real ES|QL also offers
            // aggregations such as SUM, AVG, MIN and MAX, and grouping with BY.
            if (!Word("COUNT") || !Accept("(")) throw Problem("verification_exception", start, "only COUNT is supported by this stand-in");
            long count;
            if (Peek.Text == "*") { Next(); count = _rows.Count; }
            else
            {
                var field = Or();
                count = _rows.Sum(r => field(r) switch { null => 0, List<object?> l => l.Count, _ => 1 });
            }
            if (!Accept(")")) throw Problem("parsing_exception", Peek, "expected )");
            outputs.Add((name ?? Regex.Replace(_query[start.Pos.._tokens[_at - 1].Pos], @"\s+", "") + ")", count));
        } while (Accept(","));
        if (Word("BY")) throw Problem("verification_exception", _tokens[_at - 1], "STATS … BY is not supported by this stand-in");
        _columns = outputs.Select(o => (o.Name, "long")).ToList();
        _rows = [outputs.Select(o => (object?)o.Count).ToArray()];
    }

    Expr Or()
    {
        var left = And();
        while (Word("OR"))
        {
            var (a, b) = (left, And());
            left = r => a(r) is var x && x is true ? true : b(r) is var y && y is true ? true : x is null || y is null ? null : false;
        }
        return left;
    }

    Expr And()
    {
        var left = Not();
        while (Word("AND"))
        {
            var (a, b) = (left, Not());
            left = r => a(r) is var x && x is false ? false : b(r) is var y && y is false ? false : x is null || y is null ? null : true;
        }
        return left;
    }

    Expr Not()
    {
        if (!Word("NOT")) return Comparison();
        var inner = Not();
        return r => inner(r) is bool b ? !b : null;
    }

    Expr Comparison()
    {
        var left = Primary();
        var op = Peek;
        if (op.Text is "==" or "!=" or "<" or "<=" or ">" or ">=")
        {
            Next();
            var right = Primary();
            return r => Compare(left(r), right(r)) is { } c
                ? op.Text switch { "==" => c == 0, "!=" => c != 0, "<" => c < 0, "<=" => c <= 0, ">" => c > 0, _ => c >= 0 }
                : null;
        }
        if (Word("IS"))
        {
            var negate = Word("NOT");
            if (!Word("NULL")) throw Problem("parsing_exception", Peek, "expected NULL");
            return r => (left(r) is null) != negate;
        }
        var not = Peek.Text.Equals("NOT", StringComparison.OrdinalIgnoreCase) && Word("NOT");
        if (Word("LIKE"))
        {
            var pattern = Primary();
            return r => left(r) is string s && pattern(r) is string p ? EsIndex.Glob(p, false).IsMatch(s) != not : null;
        }
        if (Word("IN"))
        {
            if (!Accept("(")) throw Problem("parsing_exception", Peek, "expected (");
            var list = new List<Expr>();
            do list.Add(Primary()); while (Accept(","));
            if (!Accept(")")) throw Problem("parsing_exception", Peek, "expected )");
            return r =>
            {
                var compared = list.Select(e => Compare(left(r), e(r))).ToList();
                return compared.Contains(0) ? !not : compared.Contains(null) ? null : not;
            };
        }
        if (not) throw Problem("parsing_exception", Peek, "expected LIKE or IN after NOT");
        return left;
    }

    Expr Primary()
    {
        var token = Next();
        switch (token.Kind)
        {
            case 'o' when token.Text == "(":
                var inner = Or();
                return Accept(")") ? inner : throw Problem("parsing_exception", Peek, "expected )");
            case 'o' when token.Text == "-" && Peek.Kind == 'n':
                var negative = Number(Next().Text, -1);
                return _ => negative;
            case 's':
                var text = Unquote(token.Text);
                return _ => text;
            case 'n':
                var number = Number(token.Text, 1);
                return _ => number;
            case 'p':
                var value = Parameter(token);
                return _ => value;
            case 'i':
                switch (token.Text.ToUpperInvariant())
                {
                    case "TRUE": return _ => true;
                    case "FALSE": return _ => false;
                    case "NULL": return _ => null;
                    case "TO_LOWER" or "TO_UPPER" or "TRIM" when Accept("("):
                        var argument = Or();
                        if (!Accept(")")) throw Problem("parsing_exception", Peek, "expected )");
                        var function = token.Text.ToUpperInvariant();
                        string Case(string s) => function == "TRIM" ? s.Trim() : function == "TO_UPPER" ? s.ToUpperInvariant() : s.ToLowerInvariant();
                        return r => argument(r) switch
                        {
                            string s => Case(s),
                            List<object?> l => l.Select(v => (object?)(v is string s ? Case(s) : v)).ToList(),
                            _ => null
                        };
                }
                if (Peek.Text == "(") throw Problem("verification_exception", token, $"Unknown or unsupported function [{token.Text}]");
                var column = Column(token);
                return r => r[column];
            default:
                throw Problem("parsing_exception", token, $"unexpected [{(token.Kind == '$' ? "<EOF>" : token.Text)}]");
        }
    }

    /// <summary>Compares two values as ES|QL does: null when either is null or multi-valued; a string against a
    /// date is read as a date; numbers compare across long and double.</summary>
    static int? Compare(object? a, object? b)
    {
        if (a is null || b is null || a is List<object?> || b is List<object?>) return null;
        if (a is DateTimeOffset && b is string sb) b = EsIndex.ParseDate(sb) ?? throw new EsException(400, "verification_exception", $"cannot convert [{sb}] to a date");
        if (b is DateTimeOffset && a is string sa) a = EsIndex.ParseDate(sa) ?? throw new EsException(400, "verification_exception", $"cannot convert [{sa}] to a date");
        // A type mismatch is raised only when a row actually reaches a comparison, so over zero
        // rows no error appears; real ES|QL rejects such a query while verifying it, before
        // reading data.
        return (a, b) switch
        {
            (string x, string y) => Math.Sign(string.CompareOrdinal(x, y)),
            (bool x, bool y) => x.CompareTo(y),
            (DateTimeOffset x, DateTimeOffset y) => x.CompareTo(y),
            (long x, long y) => x.CompareTo(y),
            (long or double, long or double) => Convert.ToDouble(a).CompareTo(Convert.ToDouble(b)),
            _ => throw new EsException(400, "verification_exception", $"cannot compare [{a}] with [{b}]: the types differ")
        };
    }

    object? Parameter(Token token)
    {
        var parameters = body["params"] as JsonArray ?? [];
        var name = token.Text[1..];
        JsonNode? value;
        if (name.Length == 0) value = _positional < parameters.Count ? parameters[_positional++] : throw Problem("verification_exception", token, "not enough parameters");
        else if (int.TryParse(name, out var position)) value = position >= 1 && position <= parameters.Count ? parameters[position - 1] : throw Problem("verification_exception", token, $"No parameter is defined for position {position}");
        else value = parameters.OfType<JsonObject>().Select(p => p[name]).FirstOrDefault(v => v is not null)
            ?? (parameters.OfType<JsonObject>().Any(p => p.ContainsKey(name)) ? null : throw Problem("verification_exception", token, $"Unknown query parameter [{name}]"));
        return value?.GetValueKind() switch
        {
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.Number => Number(value.ToJsonString(), 1),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };
    }

    /// <summary>
    /// Whole-number literals always become long here; real ES|QL types a literal that fits in 32
    /// bits as integer.
    /// </summary>
    static object Number(string text, int sign) =>
        long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var l) ? sign * l
        : sign * double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    int Column(Token token)
    {
        var name = Name(token);
        var index = _columns.FindIndex(c => c.Name == name);
        return index >= 0 ? index : throw Problem("verification_exception", token, $"Unknown column [{name}]");
    }

    static string Name(Token token) => token.Kind == 'i'
        ? token.Text.StartsWith('`') ? token.Text[1..^1].Replace("``", "`") : token.Text
        : throw new EsException(400, "parsing_exception", $"expected a name but found [{token.Text}]");

    static string Unquote(string literal)
    {
        if (literal.StartsWith("\"\"\"")) return literal[3..^3];
        var text = new StringBuilder();
        for (var i = 1; i < literal.Length - 1; i++)
            text.Append(literal[i] != '\\' ? literal[i] : literal[++i] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', var c => c });
        return text.ToString();
    }

    static JsonNode? Json(object? value) => value switch
    {
        null => null,
        List<object?> list => new JsonArray(list.Select(Json).ToArray()),
        DateTimeOffset date => date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
        string s => s,
        long l => l,
        double d => d,
        bool b => b,
        _ => value.ToString()
    };

    Token Peek => _tokens[_at];

    Token Next() => _tokens[_at].Kind == '$' ? throw Problem("parsing_exception", Peek, "unexpected end of query") : _tokens[_at++];

    bool Accept(string op)
    {
        if (Peek.Text != op) return false;
        _at++;
        return true;
    }

    bool Word(string word)
    {
        if (Peek.Kind != 'i' || !Peek.Text.Equals(word, StringComparison.OrdinalIgnoreCase)) return false;
        _at++;
        return true;
    }

    EsException Problem(string type, Token at, string message)
    {
        var line = _query[..Math.Min(at.Pos, _query.Length)].Count(c => c == '\n') + 1;
        var column = at.Pos - _query.LastIndexOf('\n', Math.Max(0, Math.Min(at.Pos, _query.Length) - 1));
        return new EsException(400, type, type == "verification_exception"
            ? $"Found 1 problem\nline {line}:{column}: {message}"
            : $"line {line}:{column}: {message}");
    }

    static List<Token> Lex(string query)
    {
        var tokens = new List<Token>();
        for (var pos = 0; pos < query.Length;)
        {
            var m = Lexeme().Match(query, pos);
            if (!m.Success) throw new EsException(400, "parsing_exception", $"line 1:{pos + 1}: token recognition error at: '{query[pos]}'");
            var kind = "snpio".FirstOrDefault(k => m.Groups[k.ToString()].Success);
            if (kind != default) tokens.Add(new Token(kind, m.Value, pos));
            pos += m.Length;
        }
        tokens.Add(new Token('$', "", query.Length));
        return tokens;
    }

    [GeneratedRegex("""\G(?:\s+|(?<s>"{3}[\s\S]*?"{3}|"(?:\\.|[^"\\])*")|(?<n>\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)|(?<p>\?\w*)|(?<i>[A-Za-z_@*][\w.@*-]*|`(?:``|[^`])*`)|(?<o>==|!=|<=|>=|[<>(),|=-]))""")]
    private static partial Regex Lexeme();
}
