// Stand-in for the online backend: the PostgREST subset the mod's queries use, over the named tables and views.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend;

internal static class Rest
{
    private static readonly HashSet<string> Reserved = ["select", "order", "limit", "offset", "on_conflict", "columns"];

    /// <summary>Tables a player reads and changes only for himself (row-level security); the owner account sees all.</summary>
    private static readonly Dictionary<string, Func<JsonObject, string, bool>> Scopes = new()
    {
        ["auction_claims"] = Own, ["player_personal_boards"] = Own, ["support_tickets"] = Own, ["dp_shop_owned"] = Own,
        ["dp_shop_settings"] = Own, ["economy_transactions"] = Own, ["company_backups"] = Own, ["player_economy"] = Own,
        ["player_decorations"] = Own, ["player_decoration_unlocks"] = Own,
        ["support_messages"] = (m, uid) => Db.T("support_tickets").Any(t => t.L("id") == m.L("ticket_id") && t.S("user_id") == uid),
    };

    private static bool Own(JsonObject row, string uid) => row.S("user_id") == uid;

    internal static JsonArray Get(Caller c, string name, IQueryCollection q)
    {
        var rows = Order(Source(c, name).Where(Filter(q)), q["order"].ToString());
        int offset = int.TryParse(q["offset"], out int o) ? o : 0;
        int limit = int.TryParse(q["limit"], out int l) ? l : int.MaxValue;
        return Project(rows.Skip(offset).Take(limit), q["select"].ToString());
    }

    internal static IResult Post(Caller c, string name, HttpRequest request, JsonNode? body)
    {
        Writable(name);
        var items = body switch
        {
            JsonArray array => array.Select(n => n as JsonObject ?? throw new ApiError(400, "PGRST102", "All array items must be objects")).ToList(),
            JsonObject one => [one],
            _ => throw new ApiError(400, "PGRST102", "A JSON object or array is expected")
        };
        string prefer = request.Headers["Prefer"].ToString();
        bool merge = prefer.Contains("resolution=merge-duplicates"), ignore = prefer.Contains("resolution=ignore-duplicates");
        // Without on_conflict this stub matches rows on a column named id, whereas PostgREST uses
        // the table's primary key.
        string[] conflict = (request.Query["on_conflict"].ToString() is { Length: > 0 } oc ? oc : "id").Split(',', StringSplitOptions.TrimEntries);
        var written = new List<JsonObject>();
        var inserted = new List<JsonObject>();
        try
        {
            foreach (var item in items)
            {
                var existing = !(merge || ignore) || conflict.Any(col => item[col] is null) ? null
                    : Db.T(name).FirstOrDefault(r => conflict.All(col => Db.Same(r[col], item[col])));
                if (existing == null) { var row = Db.Insert(name, item); inserted.Add(row); written.Add(row); }
                else if (merge) { Db.Update(name, existing, item); written.Add(existing); }
            }
        }
        catch (ApiError)
        {
            // Only the rows inserted so far are taken out, and rows already merged through
            // Db.Update are not touched. PostgREST instead runs the whole request in one
            // transaction and rolls every row back.
            Db.T(name).RemoveAll(inserted.Contains);
            throw;
        }
        return prefer.Contains("return=representation")
            ? Program.Json(Project(written, request.Query["select"].ToString()), 201)
            : Results.StatusCode(201);
    }

    internal static IResult Patch(Caller c, string name, HttpRequest request, JsonObject body)
    {
        Writable(name);
        var rows = Source(c, name).Where(Filter(request.Query)).ToList();
        foreach (var row in rows) Db.Update(name, row, body);
        return request.Headers["Prefer"].ToString().Contains("return=representation")
            ? Program.Json(Project(rows, request.Query["select"].ToString()))
            : Results.NoContent();
    }

    /// <summary>The rows a caller may see: a view computed for him, or the table (scoped for players).</summary>
    private static IEnumerable<JsonObject> Source(Caller c, string name)
    {
        if (Views.All.TryGetValue(name, out var view)) return view(c);
        if (!Db.Names.Contains(name)) throw new ApiError(404, "PGRST205", $"Could not find the table 'public.{name}' in the schema cache");
        return !c.IsOwner && Scopes.TryGetValue(name, out var scope) ? Db.T(name).Where(r => scope(r, c.Uid)) : Db.T(name);
    }

    private static void Writable(string name)
    {
        if (Views.All.ContainsKey(name)) throw new ApiError(405, "42809", $"cannot change view \"{name}\"");
        if (!Db.Names.Contains(name)) throw new ApiError(404, "PGRST205", $"Could not find the table 'public.{name}' in the schema cache");
    }

    /// <summary>Filters col=eq.X and col=is.null|true|false; every other query key is a column filter too.</summary>
    private static Func<JsonObject, bool> Filter(IQueryCollection q)
    {
        var tests = new List<Func<JsonObject, bool>>();
        foreach (var (key, values) in q)
        {
            if (Reserved.Contains(key)) continue;
            string filter = values.ToString();
            // Only eq and is.null/true/false are understood. The neq, gt, lt, in and like
            // operators and the or/and keys, which PostgREST accepts, end in PGRST100 here.
            tests.Add(filter switch
            {
                "is.null" => row => row[key] is null,
                "is.true" => row => row[key] is JsonValue v && v.GetValueKind() == JsonValueKind.True,
                "is.false" => row => row[key] is JsonValue v && v.GetValueKind() == JsonValueKind.False,
                _ when filter.StartsWith("eq.", StringComparison.Ordinal) => row => row[key] is JsonNode v && Equal(v, filter[3..]),
                _ => throw new ApiError(400, "PGRST100", $"failed to parse filter ({filter})")
            });
        }
        return row => tests.All(test => test(row));
    }

    private static bool Equal(JsonNode value, string text) => value.GetValueKind() switch
    {
        JsonValueKind.Number => decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && Values.Dec(value) == n,
        JsonValueKind.True => text == "true",
        JsonValueKind.False => text == "false",
        JsonValueKind.String => value.GetValue<string>() == text,
        _ => value.ToJsonString() == text
    };

    /// <summary>order=a.desc,b.asc,c (ascending by default); nulls last ascending and first descending, as PostgreSQL.</summary>
    internal static List<JsonObject> Order(IEnumerable<JsonObject> rows, string order)
    {
        if (string.IsNullOrWhiteSpace(order)) return rows.ToList();
        var keys = order.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(part =>
        {
            var bits = part.Split('.');
            // Only a .desc part is read, so a nullsfirst or nullslast modifier, which PostgREST
            // honours, is ignored.
            return (Col: bits[0], Desc: bits.Length > 1 && bits[1] == "desc");
        }).ToList();
        return rows.Order(Comparer<JsonObject>.Create((x, y) =>
        {
            foreach (var (col, desc) in keys)
            {
                JsonNode? a = x[col], b = y[col];
                int result = a is null ? (b is null ? 0 : desc ? -1 : 1) : b is null ? (desc ? 1 : -1) : (desc ? -Compare(a, b) : Compare(a, b));
                if (result != 0) return result;
            }
            return 0;
        })).ToList();
    }

    /// <summary>Numbers by value, ISO dates by instant, other text ordinally.</summary>
    internal static int Compare(JsonNode a, JsonNode b)
    {
        JsonValueKind ka = a.GetValueKind(), kb = b.GetValueKind();
        if (ka == JsonValueKind.Number && kb == JsonValueKind.Number) return Values.Dec(a).CompareTo(Values.Dec(b));
        if (ka == JsonValueKind.String && kb == JsonValueKind.String)
        {
            string sa = a.GetValue<string>(), sb = b.GetValue<string>();
            if (IsoDate(sa, out var da) && IsoDate(sb, out var db)) return da.CompareTo(db);
            return string.CompareOrdinal(sa, sb);
        }
        return string.CompareOrdinal(a.ToJsonString(), b.ToJsonString());
    }

    private static bool IsoDate(string s, out DateTimeOffset value)
    {
        value = default;
        return s.Length >= 19 && s[4] == '-' && s[10] == 'T'
            && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value);
    }

    /// <summary>select=* or a column list; a column a row lacks is left out, so the mod's own default applies.</summary>
    internal static JsonArray Project(IEnumerable<JsonObject> rows, string select)
    {
        // PostgREST returns each selected column, with null for a missing value, and rejects an
        // unknown column. Here both are simply left out, and aliases, casts or embedded resources
        // are taken as plain column names.
        var cols = string.IsNullOrWhiteSpace(select) || select.Trim() == "*" ? null : select.Split(',', StringSplitOptions.TrimEntries);
        var result = new JsonArray();
        foreach (var row in rows)
        {
            var copy = new JsonObject();
            foreach (var (key, value) in row)
                if (cols == null || cols.Contains(key)) copy[key] = value?.DeepClone();
            result.Add(copy);
        }
        return result;
    }
}
