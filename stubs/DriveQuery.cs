// Part of the Google Drive v3 stand-in: the `q` search language of files.list, as the project writes
// it: terms on name, mimeType, trashed, modifiedTime, createdTime ('x' in parents,
// appProperties/properties has { key='k' and value='v' }), joined with and, or, not and parentheses.
using System.Globalization;
using System.Text;

namespace PririVel.Stubs;

internal sealed class DriveQuery
{
    private readonly List<string> _tokens;
    private int _at;

    private DriveQuery(string q) => _tokens = Tokenize(q);

    /// <summary>Parses q into a filter; throws FormatException on a query it can't read.</summary>
    public static Func<DriveItem, bool> Parse(string? q)
    {
        if (string.IsNullOrWhiteSpace(q))
            return _ => true;
        var parser = new DriveQuery(q);
        var filter = parser.Or();
        if (parser._at != parser._tokens.Count)
            throw new FormatException($"Unexpected '{parser._tokens[parser._at]}' in the query.");
        return filter;
    }

    private Func<DriveItem, bool> Or()
    {
        var left = And();
        while (TakeKeyword("or"))
        {
            var (l, r) = (left, And());
            left = f => l(f) || r(f);
        }
        return left;
    }

    private Func<DriveItem, bool> And()
    {
        var left = Not();
        while (TakeKeyword("and"))
        {
            var (l, r) = (left, Not());
            left = f => l(f) && r(f);
        }
        return left;
    }

    private Func<DriveItem, bool> Not()
    {
        if (TakeKeyword("not"))
        {
            var inner = Not();
            return f => !inner(f);
        }
        if (Take("("))
        {
            var inner = Or();
            Expect(")");
            return inner;
        }
        return Term();
    }

    private Func<DriveItem, bool> Term()
    {
        var first = Next();
        if (IsString(first))
        {
            var value = first[1..];
            ExpectKeyword("in");
            var collection = Next();
            return collection.ToLowerInvariant() switch
            {
                "parents" => f => f.Parents.Contains(value),
                // One user owns everything here.
                "owners" or "writers" or "readers" => _ => true,
                _ => throw new FormatException($"Unknown collection '{collection}'."),
            };
        }

        var field = first;
        if (TakeKeyword("has"))
        {
            Expect("{"); ExpectKeyword("key"); Expect("="); var key = StringValue();
            ExpectKeyword("and"); ExpectKeyword("value"); Expect("="); var value = StringValue(); Expect("}");
            return field switch
            {
                "appProperties" => f => f.AppProperties?.GetValueOrDefault(key) == value,
                "properties" => f => f.Properties?.GetValueOrDefault(key) == value,
                _ => throw new FormatException($"'{field}' has no properties."),
            };
        }

        var op = Next();
        var operand = Next();
        switch (field)
        {
            case "name" or "mimeType" or "fullText":
                var text = IsString(operand) ? operand[1..] : throw new FormatException($"{field} takes a string.");
                // fullText is matched against the name alone here, while Drive's fullText search
                // also looks at the file's content and description.
                return f => CompareText(field == "mimeType" ? f.MimeType : f.Name, op, text);
            case "trashed" or "starred" or "sharedWithMe":
                var flag = bool.Parse(operand);
                // Only trashed reads the item; starred and sharedWithMe count as false on every
                // item here, so starred = true matches nothing, unlike Drive, where both follow
                // the file's real state.
                return f => ((field == "trashed" && f.Trashed) == flag) != (op == "!=");
            case "modifiedTime" or "createdTime" or "viewedByMeTime":
                var when = DateTimeOffset.Parse(IsString(operand) ? operand[1..] : operand, CultureInfo.InvariantCulture);
                // viewedByMeTime is compared with the modified time here, whereas Drive compares
                // it with the time the user last viewed the file.
                return f => Compare((field == "createdTime" ? f.CreatedTime : f.ModifiedTime).CompareTo(when), op);
            default:
                throw new FormatException($"Unknown field '{field}'.");
        }
    }

    private static bool CompareText(string actual, string op, string value) => op.ToLowerInvariant() switch
    {
        "contains" => actual.Contains(value, StringComparison.OrdinalIgnoreCase),
        _ => Compare(string.CompareOrdinal(actual, value), op),
    };

    private static bool Compare(int order, string op) => op switch
    {
        "=" => order == 0,
        "!=" => order != 0,
        "<" => order < 0,
        "<=" => order <= 0,
        ">" => order > 0,
        ">=" => order >= 0,
        _ => throw new FormatException($"Unknown operator '{op}'."),
    };

    // A string token keeps its opening quote as a marker, so 'and' (a string) is not the keyword and.
    private static bool IsString(string token) => token.StartsWith('\'');

    private string StringValue() => Next() is var t && IsString(t) ? t[1..] : throw new FormatException("A string was expected.");

    private string Next() => _at < _tokens.Count ? _tokens[_at++] : throw new FormatException("The query ends too early.");

    private bool Take(string token)
    {
        if (_at < _tokens.Count && _tokens[_at] == token) { _at++; return true; }
        return false;
    }

    private bool TakeKeyword(string keyword)
    {
        if (_at < _tokens.Count && !IsString(_tokens[_at]) && _tokens[_at].Equals(keyword, StringComparison.OrdinalIgnoreCase)) { _at++; return true; }
        return false;
    }

    private void Expect(string token)
    {
        if (!Take(token)) throw new FormatException($"'{token}' was expected.");
    }

    private void ExpectKeyword(string keyword)
    {
        if (!TakeKeyword(keyword)) throw new FormatException($"'{keyword}' was expected.");
    }

    private static List<string> Tokenize(string q)
    {
        var tokens = new List<string>();
        for (var i = 0; i < q.Length;)
        {
            var c = q[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '\'')
            {
                var value = new StringBuilder("'");
                for (i++; i < q.Length && q[i] != '\''; i++)
                    value.Append(q[i] == '\\' && i + 1 < q.Length ? q[++i] : q[i]);
                if (i++ >= q.Length) throw new FormatException("A string is not closed.");
                tokens.Add(value.ToString());
            }
            else if ("(){}".Contains(c)) { tokens.Add(c.ToString()); i++; }
            else if ("=<>!".Contains(c))
            {
                var op = i + 1 < q.Length && q[i + 1] == '=' ? q.Substring(i, 2) : c.ToString();
                tokens.Add(op); i += op.Length;
            }
            else
            {
                var start = i;
                while (i < q.Length && !char.IsWhiteSpace(q[i]) && !"(){}=<>!'".Contains(q[i])) i++;
                tokens.Add(q[start..i]);
            }
        }
        return tokens;
    }
}
