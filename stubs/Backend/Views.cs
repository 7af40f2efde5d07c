// Stand-in for the online backend: the read-only views, computed from the tables for the caller on every read.
using System.Text.Json.Nodes;

namespace Backend;

internal static class Views
{
    internal static readonly Dictionary<string, Func<Caller, IEnumerable<JsonObject>>> All = new()
    {
        ["guild_member_view"] = _ => Db.T("guild_members").Select(m =>
        {
            var p = Db.Player(m.S("user_id"));
            var row = new JsonObject
            {
                ["guild_id"] = m.L("guild_id"), ["user_id"] = m.S("user_id"), ["role"] = m.S("role"),
                ["contribution_xp"] = m.L("contribution_xp"), ["joined_at"] = m.S("created_at"),
                ["player_name"] = p?.S("player_name") ?? m.S("player_name"), ["park_name"] = p?.S("park_name") ?? ""
            };
            if (p?.Has("last_seen") == true) row["last_seen"] = p.S("last_seen");
            return row;
        }),
        ["guild_task_view"] = _ => Db.T("guilds").SelectMany(g => Rpc.GuildTasks(g.L("id"))),
        ["public_guild_directory"] = _ => Rest.Order(Db.T("guilds").Select(Rpc.GuildSummary), "level.desc,xp.desc")
            .Select(g => Pick(g, "id", "name", "tag", "invite_code", "level", "xp", "member_count")),
        ["guild_leaderboard_view"] = _ => Rest.Order(Db.T("guilds").Select(Rpc.GuildSummary), "xp.desc,treasury.desc")
            .Select(g => Pick(g, "id", "name", "tag", "level", "xp", "treasury", "member_count", "contribution_xp")),
        ["community_task_view"] = c => Rpc.RunningCommunityTasks().Select(t => Pick(Rpc.CommunityTaskRow(t, c.Uid),
            "id", "title", "description", "metric", "target_value", "current_value", "reward_dp", "reward_money", "starts_at", "ends_at", "claimed")),

        ["fairground_player_board_leaderboard"] = _ => BoardPlayers().Select(p => Pick(p,
            "player_name", "money", "dennysvapes", "vapes_today", "is_online", "online_total", "player_total")),
        ["fairground_player_board_stats"] = _ => [BoardStats()],
        ["fairground_player_board_current_event"] = _ => Rest.Order(Db.T("fairground_places").Where(p => p.B("active")
                && p.Dt("starts_at") <= DateTime.UtcNow && DateTime.UtcNow <= p.Dt("ends_at")), "starts_at")
            .Select(p => Pick(p, "id", "name", "city", "starts_at", "ends_at", "visitor_factor")),
        ["fairground_player_board_player_of_day"] = _ => Rest.Order(BoardPlayers().Where(p => p.L("vapes_today") > 0), "vapes_today.desc,money.desc")
            .Select(p => Pick(p, "player_name", "vapes_today", "money", "is_online")),
        ["fairground_player_board_news"] = _ => Rest.Order(Db.T("news").Concat(Db.T("newspaper_events")).Where(n => n.B("published"))
            .Select(n => new JsonObject
            {
                ["message"] = n.S("title").Length > 0 ? n.S("title") + ": " + n.S("message") : n.S("message"),
                ["created_at"] = n.S("created_at")
            }), "created_at.desc"),
        ["fairground_live_board_current"] = _ => Rest.Order(Db.T("fairground_live_board").Where(r => r.B("active")), "updated_at.desc")
            .Select(r => Pick(r, "id", "title", "message", "important", "updated_at")),

        ["my_fairground_search_claims"] = c => Db.T("fairground_search_claims").Where(r => r.S("user_id") == c.Uid)
            .Select(r => Pick(r, "campaign_id", "point_id", "reward", "created_at")),
        ["my_fairground_bookings"] = c => Db.T("fairground_bookings").Where(b => b.S("user_id") == c.Uid).Select(b =>
        {
            var place = Db.T("fairground_places").FirstOrDefault(p => p.L("id") == b.L("place_id")) ?? new JsonObject();
            var row = Pick(b, "id", "place_id", "asset_type", "asset_id", "asset_name", "status", "admin_note", "stand_fee", "created_at");
            row["place_name"] = place.S("name");
            foreach (var col in new[] { "city", "visitor_factor", "ride_factor", "gastro_factor", "game_booth_factor", "starts_at", "ends_at" })
                if (place.Has(col)) row[col] = place[col]!.DeepClone();
            return row;
        }),
    };

    internal static JsonObject Pick(JsonObject row, params string[] cols)
    {
        var result = new JsonObject();
        foreach (var col in cols) if (row.Has(col)) result[col] = row[col]!.DeepClone();
        return result;
    }

    internal static bool IsOnline(JsonObject player) => player.Dt("last_seen") is DateTime seen && DateTime.UtcNow - seen <= TimeSpan.FromMinutes(2);

    /// <summary>Active, unblocked companies with their search-action finds (all time and today).</summary>
    private static List<JsonObject> BoardPlayers()
    {
        var blocked = Rpc.BlockedUsers();
        var players = Db.T("players").Where(p => p.B("active_company") && !blocked.Contains(p.S("user_id"))).ToList();
        int online = players.Count(IsOnline);
        return Rest.Order(players.Select(p =>
        {
            var finds = Db.T("fairground_search_claims").Where(f => f.S("user_id") == p.S("user_id")).ToList();
            return new JsonObject
            {
                ["user_id"] = p.S("user_id"), ["player_name"] = p.S("player_name"), ["money"] = p.D("money"),
                ["dennysvapes"] = finds.Count, ["vapes_today"] = finds.Count(f => f.Dt("created_at")?.Date == DateTime.UtcNow.Date),
                ["is_online"] = IsOnline(p), ["online_total"] = online, ["player_total"] = players.Count
            };
        }), "money.desc");
    }

    private static JsonObject BoardStats()
    {
        var players = BoardPlayers();
        var richest = players.FirstOrDefault();
        var topVapes = Rest.Order(players, "dennysvapes.desc,money.desc").FirstOrDefault(p => p.L("dennysvapes") > 0);
        decimal total = players.Sum(p => p.D("money"));
        return new JsonObject
        {
            ["total_money"] = total, ["average_money"] = players.Count == 0 ? 0m : Math.Round(total / players.Count, 2),
            ["total_vapes"] = Db.T("fairground_search_claims").Count,
            ["vapes_today"] = Db.T("fairground_search_claims").Count(f => f.Dt("created_at")?.Date == DateTime.UtcNow.Date),
            ["active_today"] = Db.T("players").Count(p => p.B("active_company") && p.Dt("last_seen")?.Date == DateTime.UtcNow.Date),
            ["richest_name"] = richest?.S("player_name") ?? "", ["richest_money"] = richest?.D("money") ?? 0m,
            ["top_vape_name"] = topVapes?.S("player_name") ?? "", ["top_vapes"] = topVapes?.L("dennysvapes") ?? 0
        };
    }
}
