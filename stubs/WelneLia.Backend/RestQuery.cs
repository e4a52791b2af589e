// Stand-in for the hosted game backend: the REST query language the game's calls use
// (col=eq.v, col=is.null, or=(...) with nested and(...), select with embedded rows, order, limit).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelneLia.Backend;

public sealed class RestQuery
{
    private static readonly HashSet<string> Reserved = ["select", "order", "limit", "or"];

    public required Func<JsonObject, bool> Where { get; init; }
    public string? Select { get; init; }
    public string? Order { get; init; }
    public int? Limit { get; init; }

    public static RestQuery Parse(IQueryCollection query)
    {
        var tests = new List<Func<JsonObject, bool>>();
        foreach (var (name, values) in query)
        {
            foreach (var value in values)
            {
                if (value == null) continue;
                if (name == "or") tests.Add(Group(name, value));
                else if (!Reserved.Contains(name)) tests.Add(Condition(name, value));
            }
        }
        return new RestQuery
        {
            Where = row => tests.All(t => t(row)),
            Select = query["select"].FirstOrDefault(),
            Order = query["order"].FirstOrDefault(),
            Limit = int.TryParse(query["limit"].FirstOrDefault(), out var n) ? n : null,
        };
    }

    /// <summary>The rows, ordered, limited and shaped by select; embedded rows come from the store.</summary>
    public List<JsonObject> Shape(string table, IEnumerable<JsonObject> rows, Store store)
    {
        IEnumerable<JsonObject> result = rows;
        if (Order != null)
        {
            IOrderedEnumerable<JsonObject>? ordered = null;
            foreach (var term in Order.Split(','))
            {
                var parts = term.Split('.');
                string col = parts[0];
                // Only desc is read from an order term, so nullsfirst and nullslast are ignored.
                // Nulls sort after other values in ascending order and before them in descending
                // order.
                bool desc = parts.Contains("desc");
                Func<JsonObject, JsonNode?> key = r => r[col];
                ordered = ordered == null
                    ? (desc ? result.OrderByDescending(key, NodeOrder.Instance) : result.OrderBy(key, NodeOrder.Instance))
                    : (desc ? ordered.ThenByDescending(key, NodeOrder.Instance) : ordered.ThenBy(key, NodeOrder.Instance));
            }
            result = ordered!;
        }
        if (Limit is int limit) result = result.Take(limit);
        return result.Select(r => Project(table, r, Select, store)).ToList();
    }

    private static JsonObject Project(string table, JsonObject row, string? select, Store store)
    {
        if (string.IsNullOrEmpty(select) || select == "*") return row;
        var shaped = new JsonObject();
        foreach (var item in SplitTop(select))
        {
            int open = item.IndexOf('(');
            if (open < 0)
            {
                shaped[item] = row[item]?.DeepClone();
                continue;
            }
            // alias:table!table_column_fkey(cols): the row of `table` whose id is this row's `column`.
            string head = item[..open], cols = item[(open + 1)..^1];
            string alias = head.Contains(':') ? head[..head.IndexOf(':')] : head;
            string target = head[(head.IndexOf(':') + 1)..];
            string? column = null;
            if (target.Contains('!'))
            {
                string fkey = target[(target.IndexOf('!') + 1)..];
                target = target[..target.IndexOf('!')];
                column = fkey[(table.Length + 1)..^"_fkey".Length];
            }
            string? id = Store.Text(row[column ?? target + "_id"]);
            var found = store.Select(target, r => Store.Text(r["id"]) == id).FirstOrDefault();
            shaped[alias] = found == null ? null : Project(target, found, cols, store);
        }
        return shaped;
    }

    private static Func<JsonObject, bool> Group(string kind, string body)
    {
        var terms = SplitTop(body.Trim()[1..^1]).Select(Term).ToList();
        return kind == "or" ? row => terms.Any(t => t(row)) : row => terms.All(t => t(row));
    }

    /// <summary>One term of or=(...): and(...) or col.op.value.</summary>
    private static Func<JsonObject, bool> Term(string term)
    {
        if (term.StartsWith("and("))
            return Group("and", term["and".Length..]);
        int dot = term.IndexOf('.');
        return Condition(term[..dot], term[(dot + 1)..]);
    }

    private static Func<JsonObject, bool> Condition(string column, string opValue)
    {
        int dot = opValue.IndexOf('.');
        string op = dot < 0 ? opValue : opValue[..dot];
        string value = dot < 0 ? "" : opValue[(dot + 1)..];
        // Only eq and is are understood. Any other operator the hosted REST service accepts, such
        // as neq or gt, throws here.
        return op switch
        {
            "eq" => row => Store.Text(row[column]) == value,
            "is" => row => Store.Text(row[column]) == (value == "null" ? null : value),
            _ => throw new BadHttpRequestException($"unsupported operator {op}"),
        };
    }

    /// <summary>Splits on commas that are not inside parentheses.</summary>
    private static List<string> SplitTop(string text)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '(') depth++;
            else if (text[i] == ')') depth--;
            else if (text[i] == ',' && depth == 0)
            {
                parts.Add(text[start..i].Trim());
                start = i + 1;
            }
        }
        parts.Add(text[start..].Trim());
        return parts;
    }

    /// <summary>Numbers by value, everything else by its text; nulls last.</summary>
    private sealed class NodeOrder : IComparer<JsonNode?>
    {
        public static readonly NodeOrder Instance = new();

        public int Compare(JsonNode? a, JsonNode? b)
        {
            if (a == null || b == null) return (a == null ? 1 : 0) - (b == null ? 1 : 0);
            if (a.GetValueKind() == JsonValueKind.Number && b.GetValueKind() == JsonValueKind.Number)
                return decimal.Parse(a.ToJsonString(), CultureInfo.InvariantCulture)
                    .CompareTo(decimal.Parse(b.ToJsonString(), CultureInfo.InvariantCulture));
            return string.CompareOrdinal(Store.Text(a), Store.Text(b));
        }
    }
}
