// Stand-in for the Azure DevOps REST API: the WIQL subset that AzureDevOpsClient writes (see shared/ado-rest.md).
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AdoServer;

sealed class WiqlException(string message) : Exception(message);

static partial class Wiql
{
    sealed record Cond(string Field, string Op, List<string> Values);

    /// <summary>
    /// The ORDER BY clause is matched only to be skipped and the SELECT list is ignored; Run always
    /// sorts newest change first, then by id, whereas Azure DevOps sorts as the query's ORDER BY
    /// says.
    /// </summary>
    [GeneratedRegex(@"^\s*SELECT\s+.+?\s+FROM\s+WorkItems(?:\s+WHERE\s+(?<where>.+?))?(?:\s+ORDER\s+BY\s+.+?)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Shape();

    /// <summary>
    /// Only =, &gt;=, CONTAINS and IN are read as operators, so the &lt;, &gt;, &lt;=, &lt;&gt; and
    /// NOT forms that WIQL accepts make the parse fail here.
    /// </summary>
    [GeneratedRegex(@"\G\s*(?:(?<f>\[[^\]]+\])|'(?<s>(?:[^']|'')*)'|(?<t>>=|=|[(),]|@\w+|-?\d+(?:\.\d+)?|[A-Za-z]+))")]
    private static partial Regex Token();

    /// <summary>Ids of the matching items, last changed first, as the client's ORDER BY asks.</summary>
    public static List<int> Run(string query, IEnumerable<WorkItem> items, User me, string? project)
    {
        var clauses = Parse(query, me);
        return [.. items
            .Where(w => project is null || w.Str("System.TeamProject").Equals(project, StringComparison.OrdinalIgnoreCase))
            .Where(w => clauses.All(any => any.Any(c => Test(w, c))))
            .OrderByDescending(w => w.Changed).ThenByDescending(w => w.Id)
            .Select(w => w.Id)];
    }

    // A token is (kind, text): kind 'f' field, 's' string literal, 't' anything else.
    static List<List<Cond>> Parse(string query, User me)
    {
        var m = Shape().Match(query ?? "");
        if (!m.Success) throw new WiqlException("TF51005: expected SELECT … FROM WorkItems [WHERE …] [ORDER BY …]");
        var where = m.Groups["where"].Value;
        var toks = new List<(char Kind, string Text)>();
        int pos = 0;
        for (Match t; pos < where.Length && (t = Token().Match(where, pos)).Success; pos = t.Index + t.Length)
            toks.Add(t.Groups["f"].Success ? ('f', t.Groups["f"].Value[1..^1])
                : t.Groups["s"].Success ? ('s', t.Groups["s"].Value.Replace("''", "'")) : ('t', t.Groups["t"].Value));
        if (where[pos..].Trim().Length > 0) throw new WiqlException($"TF51006: cannot read the query at '{where[pos..].Trim()}'");

        int i = 0;
        bool Is(string text) => i < toks.Count && toks[i].Kind == 't' && toks[i].Text.Equals(text, StringComparison.OrdinalIgnoreCase);
        void Expect(string text) { if (!Is(text)) throw Err($"'{text}'"); i++; }
        WiqlException Err(string wanted) => new($"TF51006: expected {wanted} at {(i < toks.Count ? $"'{toks[i].Text}'" : "the end")}");
        string Value()
        {
            if (i >= toks.Count) throw Err("a value");
            var (kind, text) = toks[i++];
            if (kind == 's') return text;
            // @Me is the only macro; other WIQL macros such as @Today are rejected here.
            if (kind == 't' && text.Equals("@Me", StringComparison.OrdinalIgnoreCase)) return me.UniqueName;
            if (kind == 't' && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return text;
            i--; throw Err("a value");
        }
        Cond Condition()
        {
            if (i >= toks.Count || toks[i].Kind != 'f') throw Err("a [field]");
            var field = toks[i++].Text;
            if (Is("=") || Is(">=") || Is("CONTAINS")) { var op = toks[i++].Text.ToUpperInvariant(); return new(field, op, [Value()]); }
            Expect("IN"); Expect("(");
            List<string> values = [Value()];
            while (Is(",")) { i++; values.Add(Value()); }
            Expect(")");
            return new(field, "IN", values);
        }

        var clauses = new List<List<Cond>>();
        // A top-level OR or nested parentheses, both valid WIQL, fail here: clauses join only by
        // AND, each holding at most one parenthesized OR group.
        while (i < toks.Count)
        {
            if (clauses.Count > 0) Expect("AND");
            if (Is("("))
            {
                i++;
                List<Cond> group = [Condition()];
                while (Is("OR")) { i++; group.Add(Condition()); }
                Expect(")");
                clauses.Add(group);
            }
            else clauses.Add([Condition()]);
        }
        return clauses;
    }

    static bool Test(WorkItem w, Cond c)
    {
        var node = c.Field.Equals("System.Id", StringComparison.OrdinalIgnoreCase) ? JsonValue.Create(w.Id)
            : c.Field.Equals("System.CommentCount", StringComparison.OrdinalIgnoreCase) ? JsonValue.Create(w.Comments.Count)
            : w.Fields.GetValueOrDefault(c.Field);
        var text = node is JsonObject o ? o["uniqueName"]?.ToString() ?? "" : node?.ToString() ?? "";
        return c.Op switch
        {
            "=" or "IN" => c.Values.Any(v => Equal(node, text, v)),
            ">=" => Compare(text, c.Values[0]) >= 0,
            // Tags match as whole tags; every other field as a substring, the way Azure DevOps does it.
            _ => c.Field.Equals("System.Tags", StringComparison.OrdinalIgnoreCase)
                ? text.Split(';', StringSplitOptions.TrimEntries).Any(t => t.Equals(c.Values[0], StringComparison.OrdinalIgnoreCase))
                : text.Contains(c.Values[0], StringComparison.OrdinalIgnoreCase),
        };
    }

    // An identity matches by e-mail, display name or "Name <e-mail>", as WIQL allows.
    static bool Equal(JsonNode? node, string text, string value) =>
        text.Equals(value, StringComparison.OrdinalIgnoreCase)
        || node is JsonObject o && (o["displayName"]?.ToString().Equals(value, StringComparison.OrdinalIgnoreCase) == true
            || $"{o["displayName"]} <{o["uniqueName"]}>".Equals(value, StringComparison.OrdinalIgnoreCase))
        || Compare(text, value) == 0 && text.Length > 0;

    static int Compare(string a, string b)
    {
        var inv = CultureInfo.InvariantCulture;
        if (double.TryParse(a, NumberStyles.Float, inv, out var x) && double.TryParse(b, NumberStyles.Float, inv, out var y)) return x.CompareTo(y);
        if (State.ParseDate(a) is { } da && State.ParseDate(b) is { } db) return da.CompareTo(db);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
