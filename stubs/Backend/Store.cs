// Stand-in for the online backend: the in-memory tables (rows are JSON objects), their defaults, keys and triggers.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend;

internal static class Db
{
    internal static readonly object Sync = new();
    private static readonly Dictionary<string, List<JsonObject>> Tables = new();
    private static readonly Dictionary<string, long> NextId = new();

    /// <summary>Every table the calls (and the administrator's seeding) use. Other names answer 404.</summary>
    internal static readonly HashSet<string> Names = new()
    {
        // players, economy and moderation
        "players", "player_economy", "economy_transactions", "company_backups", "player_admin_controls",
        "player_admin_notices", "admin_users", "featured_company", "event_sponsors", "service_maintenance",
        // news, events, chat, support
        "news", "newspaper_events", "events", "chat_messages", "support_tickets", "support_messages",
        // guilds and community tasks
        "guilds", "guild_members", "guild_chat", "guild_inventory", "guild_activity", "guild_xp_log", "guild_tasks",
        "guild_task_progress", "community_tasks", "community_task_contributions", "community_task_claims",
        "progression_milestone_claims", "level_rewards", "level_reward_claims",
        // auctions, rulebook, season, booths
        "auctions", "auction_bids", "auction_claims", "rulebook_settings", "rulebook_acceptances", "player_season_scores",
        "game_booths", "game_booth_daily_stats",
        // world boards, DP shop, search action, travel, decorations
        "global_video_board", "fairground_player_board_config", "fairground_live_board", "player_personal_boards",
        "dp_shop_items", "dp_shop_owned", "dp_shop_settings", "fairground_search_points", "fairground_search_campaigns",
        "fairground_search_claims", "fairground_places", "fairground_place_slots", "fairground_bookings",
        "decoration_catalog", "player_decoration_unlocks", "player_decorations",
    };

    /// <summary>Column defaults, as the SQL schema would give them (id, created_at and updated_at apply to all).</summary>
    private static readonly Dictionary<string, Func<JsonObject>> Defaults = new()
    {
        ["players"] = () => new() { ["loyalty_points"] = 0, ["verified_company"] = false, ["ride_permit_level"] = 0, ["stand_permit_level"] = 0, ["active_company"] = true, ["last_seen"] = Now() },
        ["news"] = () => new() { ["published"] = true },
        ["newspaper_events"] = () => new() { ["published"] = true },
        ["events"] = () => new() { ["active"] = true, ["description"] = "" },
        ["chat_messages"] = () => new() { ["is_admin"] = false, ["deleted"] = false },
        ["support_tickets"] = () => new() { ["status"] = "open", ["priority"] = "normal" },
        ["support_messages"] = () => new() { ["sender_role"] = "player" },
        ["auctions"] = () => new() { ["status"] = "active", ["bid_count"] = 0 },
        ["rulebook_settings"] = () => new() { ["active"] = true },
        ["player_admin_notices"] = () => new() { ["active"] = true },
        ["player_admin_controls"] = () => new() { ["suspended"] = false, ["reason"] = "", ["online_blocked"] = false, ["online_reason"] = "" },
        ["fairground_places"] = () => new() { ["active"] = true },
        ["fairground_search_points"] = () => new() { ["active"] = true },
        ["fairground_live_board"] = () => new() { ["active"] = true, ["important"] = false },
        ["community_tasks"] = () => new() { ["active"] = true, ["reward_dp"] = 0, ["reward_money"] = 0, ["reward_xp"] = 0 },
        ["guild_tasks"] = () => new() { ["active"] = true, ["reward_dp"] = 0, ["reward_money"] = 0, ["reward_xp"] = 0 },
        ["decoration_catalog"] = () => new() { ["enabled"] = true, ["default_unlocked"] = false, ["unlock_dp_cost"] = 0, ["default_scale"] = 1, ["min_scale"] = 0.25, ["max_scale"] = 3 },
    };

    /// <summary>Unique keys: name, columns and (for a partial index) the rows it covers.</summary>
    private static readonly Dictionary<string, (string Name, string[] Cols, Func<JsonObject, bool>? Where)> Unique = new()
    {
        ["players"] = ("players_user_id_key", ["user_id"], null),
        ["auctions"] = ("auctions_one_active_per_item", ["seller_user_id", "item_name"], r => r.S("status") == "active"),
        ["rulebook_acceptances"] = ("rulebook_acceptances_user_id_rule_version_key", ["user_id", "rule_version"], null),
        ["player_season_scores"] = ("player_season_scores_user_id_season_key_key", ["user_id", "season_key"], null),
        ["game_booths"] = ("game_booths_user_id_booth_id_key", ["user_id", "booth_id"], null),
        ["game_booth_daily_stats"] = ("game_booth_daily_stats_user_id_booth_id_statistics_day_key", ["user_id", "booth_id", "statistics_day"], null),
        ["dp_shop_owned"] = ("dp_shop_owned_user_id_item_key_key", ["user_id", "item_key"], null),
        ["dp_shop_settings"] = ("dp_shop_settings_user_id_key", ["user_id"], null),
        ["player_admin_controls"] = ("player_admin_controls_user_id_key", ["user_id"], null),
    };

    internal static string Now() => DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    internal static List<JsonObject> T(string name)
    {
        if (!Tables.TryGetValue(name, out var rows)) Tables[name] = rows = new List<JsonObject>();
        return rows;
    }

    /// <summary>Inserts a row: defaults, the next id, unique checks, then the table's trigger.</summary>
    internal static JsonObject Insert(string table, JsonObject values)
    {
        var row = Defaults.TryGetValue(table, out var make) ? make() : new JsonObject();
        foreach (var (key, value) in values) row[key] = value?.DeepClone();
        long next = NextId.GetValueOrDefault(table, 1);
        row["id"] ??= next;
        // An explicit id moves the counter past itself, so later default ids never repeat it. A
        // PostgreSQL serial or identity sequence does not advance on an explicit id, so there a
        // later default id can hit the primary key.
        NextId[table] = Math.Max(next, row.L("id") + 1);
        if (T(table).Any(r => Same(r["id"], row["id"])))
            throw Duplicate(table + "_pkey", "id");
        // A column sent as an explicit JSON null still gets the current time here, because ??=
        // fills nulls as well. In SQL a column default applies only when the column is left out of
        // the insert.
        row["created_at"] ??= Now();
        row["updated_at"] ??= row["created_at"]!.DeepClone();
        CheckUnique(table, row, null);
        BeforeInsert(table, row);
        T(table).Add(row);
        return row;
    }

    /// <summary>Sets the given columns on a stored row, keeping its unique keys.</summary>
    internal static void Update(string table, JsonObject row, JsonObject values)
    {
        var merged = (JsonObject)row.DeepClone();
        foreach (var (key, value) in values) merged[key] = value?.DeepClone();
        CheckUnique(table, merged, row);
        foreach (var (key, value) in values) row[key] = value?.DeepClone();
    }

    private static void CheckUnique(string table, JsonObject row, JsonObject? self)
    {
        if (!Unique.TryGetValue(table, out var key) || (key.Where != null && !key.Where(row))) return;
        // Same counts two nulls as equal, so two rows with a null in every key column collide
        // here. PostgreSQL unique indexes treat nulls as distinct by default and accept both rows.
        if (T(table).Any(r => r != self && (key.Where == null || key.Where(r)) && key.Cols.All(c => Same(r[c], row[c]))))
            throw Duplicate(key.Name, string.Join(", ", key.Cols));
    }

    private static ApiError Duplicate(string name, string cols) =>
        new(409, "23505", $"duplicate key value violates unique constraint \"{name}\" (Key ({cols}) already exists.)");

    /// <summary>What the schema's triggers do on insert.</summary>
    private static void BeforeInsert(string table, JsonObject row)
    {
        if (table == "support_tickets" && row["ticket_number"] is null)
            row["ticket_number"] = "WM-" + row.L("id").ToString("000000", CultureInfo.InvariantCulture);
        if (table == "support_messages")
        {
            var ticket = T("support_tickets").FirstOrDefault(t => t.L("id") == row.L("ticket_id"))
                ?? throw new ApiError(409, "23503", "insert or update on table \"support_messages\" violates foreign key constraint \"support_messages_ticket_id_fkey\"");
            ticket["updated_at"] = Now();
            if (row.S("sender_role") == "admin") ticket["last_admin_reply_at"] = Now();
        }
    }

    internal static bool Same(JsonNode? a, JsonNode? b) => a is null || b is null ? a is null && b is null : Rest.Compare(a, b) == 0;

    internal static JsonObject? Player(string uid) => T("players").FirstOrDefault(p => p.S("user_id") == uid);

    /// <summary>The server's own catalogues, as the schema's seed would load them.</summary>
    internal static void Seed()
    {
        (string Key, int Price)[] shop =
        [
            ("sign_price", 10), ("sign_portrait", 15), ("sign_wide", 20), ("sign_arrow", 25), ("sign_led", 40), ("sign_neon", 50),
            ("sign_logo", 75), ("frame_bronze", 20), ("frame_gold", 50), ("frame_neon", 75), ("theme_gold", 30), ("theme_blue", 30),
            ("theme_neon", 45), ("title_showman", 25), ("title_kirmesprofi", 50), ("title_marktmeister", 75)
        ];
        foreach (var (key, price) in shop) Insert("dp_shop_items", new() { ["item_key"] = key, ["price"] = price, ["enabled"] = true });
        (int Level, int Dp, string? Item, string Text)[] levels =
        [
            (5, 0, "title_showman", "Titel: Schausteller"), (10, 10, null, "+10 DP"), (20, 0, "frame_bronze", "Profilrahmen Bronze"),
            (30, 20, null, "+20 DP"), (40, 0, "sign_led", "LED-Werbeschild"), (50, 0, "title_kirmesprofi", "Titel: Kirmes-Profi"),
            (60, 30, null, "+30 DP"), (75, 0, "frame_gold", "Profilrahmen Gold"), (90, 50, null, "+50 DP"), (100, 0, "title_marktmeister", "Titel: Marktmeister")
        ];
        foreach (var (level, dp, item, text) in levels)
            Insert("level_rewards", new() { ["level"] = level, ["dp"] = dp, ["item_key"] = item, ["unlocks"] = text });
    }
}

/// <summary>Typed reads of row and argument values (numbers may arrive as JSON numbers or strings).</summary>
internal static class Values
{
    internal static string S(this JsonObject o, string key) =>
        o[key] is JsonValue v ? v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString() : "";

    internal static decimal D(this JsonObject o, string key) => Dec(o[key]);

    internal static long L(this JsonObject o, string key) => (long)decimal.Truncate(Dec(o[key]));

    internal static double F(this JsonObject o, string key) => (double)Dec(o[key]);

    internal static bool B(this JsonObject o, string key) =>
        o[key] is JsonValue v && (v.GetValueKind() == JsonValueKind.True || v.GetValueKind() == JsonValueKind.String && v.GetValue<string>() == "true");

    internal static bool Has(this JsonObject o, string key) => o[key] is not null;

    internal static DateTime? Dt(this JsonObject o, string key) =>
        DateTimeOffset.TryParse(o.S(key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d.UtcDateTime : null;

    internal static decimal Dec(JsonNode? node)
    {
        if (node is not JsonValue v) return 0m;
        return v.GetValueKind() switch
        {
            JsonValueKind.Number => decimal.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0m,
            JsonValueKind.String => decimal.TryParse(v.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0m,
            JsonValueKind.True => 1m,
            _ => 0m
        };
    }
}
