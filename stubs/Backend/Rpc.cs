// Stand-in for the online backend: the RPC registry, and the player, economy, moderation, rulebook and DP-shop functions.
using System.Text.Json.Nodes;

namespace Backend;

internal static partial class Rpc
{
    private delegate JsonNode? Fn(Caller c, JsonObject a);

    /// <summary>Every function the mod calls as POST /rest/v1/rpc/&lt;name&gt;. auth.uid() is c.Uid.</summary>
    private static readonly Dictionary<string, Fn> Functions = new()
    {
        // account and economy (OnlineManager)
        ["claim_legacy_player_identity_v2"] = ClaimLegacyIdentity, ["sync_player_economy"] = SyncEconomy,
        ["create_company_backup"] = CreateBackup, ["buy_authority_item"] = BuyAuthorityItem,
        ["get_online_blocked_users"] = (_, _) => new JsonArray(BlockedUsers().Select(u => (JsonNode)new JsonObject { ["user_id"] = u }).ToArray()),
        // owner moderation (admin_wm_*: the owner's token only)
        ["admin_wm_is_owner"] = (c, _) => c.IsOwner, ["admin_wm_online_players_page"] = PlayersPage,
        ["admin_wm_set_online_block"] = SetOnlineBlock, ["admin_wm_running_events"] = (_, _) => RunningEvents(),
        ["admin_wm_start_event"] = StartEvent, ["admin_wm_stop_event"] = StopEvent,
        ["admin_wm_start_fairground_search_campaign"] = StartSearchCampaign, ["admin_wm_stop_fairground_search_campaign"] = StopSearchCampaign,
        // rulebook, DP shop, level rewards
        ["claim_legacy_rulebook_acceptance"] = ClaimLegacyRulebook, ["buy_dp_shop_item"] = BuyDpShopItem,
        ["set_dp_shop_active"] = SetDpShopActive, ["claim_my_level_rewards"] = ClaimLevelRewards,
        // guild and community (RpcGuilds.cs)
        ["get_my_guild"] = GetMyGuild, ["create_guild"] = CreateGuild, ["join_guild"] = JoinGuild, ["leave_guild"] = LeaveGuild,
        ["send_guild_message"] = SendGuildMessage, ["guild_deposit"] = GuildDeposit, ["guild_withdraw"] = GuildWithdraw,
        ["set_guild_role"] = SetGuildRole, ["remove_guild_member"] = RemoveGuildMember, ["guild_inventory_change"] = GuildInventoryChange,
        ["claim_guild_task"] = ClaimGuildTask, ["claim_community_task"] = ClaimCommunityTask,
        ["report_community_progress"] = ReportCommunityProgress, ["report_guild_progress_v2"] = ReportGuildProgress,
        ["get_my_progression_community_tasks"] = GetProgressionTasks, ["claim_progression_community_milestone"] = ClaimMilestone,
        // auctions, boards, search action, travel, decorations (RpcWorld.cs)
        ["settle_expired_auctions"] = SettleAuctions, ["place_auction_bid"] = PlaceBid,
        ["admin_place_global_video_board"] = PlaceVideoBoard, ["admin_move_global_video_board"] = (c, a) => MoveBoard("global_video_board", a),
        ["admin_rotate_global_video_board"] = (c, a) => RotateBoard("global_video_board", a.D("p_degrees")),
        ["admin_resize_global_video_board"] = ResizeVideoBoard, ["admin_remove_global_video_board"] = (c, a) => RemoveBoard("global_video_board"),
        ["admin_set_fairground_player_board"] = (c, a) => PlaceBoard("fairground_player_board_config", a),
        ["admin_move_fairground_player_board"] = (c, a) => MoveBoard("fairground_player_board_config", a),
        ["admin_rotate_fairground_player_board"] = (c, a) => RotateBoard("fairground_player_board_config", a.D("p_delta_yaw")),
        ["admin_remove_fairground_player_board"] = (c, a) => RemoveBoard("fairground_player_board_config"),
        ["create_my_personal_board"] = CreatePersonalBoard, ["update_my_personal_board"] = UpdatePersonalBoard,
        ["delete_my_personal_board"] = DeletePersonalBoard,
        ["claim_fairground_search_check"] = ClaimSearchCheck, ["admin_add_fairground_search_point"] = AddSearchPoint,
        ["admin_delete_fairground_search_point"] = DeleteSearchPoint, ["admin_start_fairground_search_campaign"] = StartSearchCampaign,
        ["admin_stop_fairground_search_campaign"] = StopSearchCampaign,
        ["apply_for_fairground_place"] = ApplyForPlace,
        ["unlock_decoration_item"] = UnlockDecoration, ["create_my_decoration"] = CreateDecoration, ["update_my_decoration"] = UpdateDecoration,
        ["delete_my_decoration"] = DeleteDecoration, ["admin_register_decoration_item"] = RegisterDecoration,
        ["admin_set_decoration_item_enabled"] = SetDecorationEnabled, ["admin_delete_decoration_item"] = DeleteCatalogDecoration,
    };

    internal static IResult Call(Caller c, string name, JsonObject args)
    {
        if (!Functions.TryGetValue(name, out var fn))
            throw new ApiError(404, "PGRST202", $"Could not find the function public.{name} in the schema cache");
        if (name.StartsWith("admin_wm_", StringComparison.Ordinal) && !c.IsOwner && name != "admin_wm_is_owner")
            throw new ApiError(403, "42501", "permission denied: owner only");
        if (name.StartsWith("admin_", StringComparison.Ordinal) && !name.StartsWith("admin_wm_", StringComparison.Ordinal) && !c.IsAdmin)
            throw new ApiError(403, "42501", "permission denied: administrator only");
        // Nothing here undoes what fn already changed when it throws, whereas PostgREST runs each
        // RPC call in one transaction that a raised exception rolls back.
        var result = fn(c, args);
        return result == null ? Results.NoContent() : Program.Json(result);
    }

    /// <summary>A refusal raised by the function (PostgreSQL RAISE EXCEPTION).</summary>
    private static ApiError Fail(string message) => new(400, "P0001", message);

    private static JsonObject RequirePlayer(string uid) => Db.Player(uid) ?? throw Fail("Spielerprofil nicht gefunden.");

    /// <summary>Adds (or, negative, takes) DP on the caller's company row.</summary>
    private static void AddDp(string uid, long amount)
    {
        var p = RequirePlayer(uid);
        if (p.L("loyalty_points") + amount < 0) throw Fail("Nicht genug DP.");
        p["loyalty_points"] = p.L("loyalty_points") + amount;
        p["updated_at"] = Db.Now();
    }

    private static JsonObject Authority(JsonObject p) => Views.Pick(p, "loyalty_points", "verified_company", "ride_permit_level", "stand_permit_level");

    internal static HashSet<string> BlockedUsers() =>
        Db.T("player_admin_controls").Where(r => r.B("online_blocked") || r.B("suspended")).Select(r => r.S("user_id")).ToHashSet(StringComparer.OrdinalIgnoreCase);

    // ---- account and economy --------------------------------------------------------------------------------

    /// <summary>Moves every row of the old user id to the caller (after a lost session) and reports how many moved.</summary>
    private static JsonNode ClaimLegacyIdentity(Caller c, JsonObject a)
    {
        string old = a.S("p_old_user_id").Trim();
        if (old.Length == 0 || string.Equals(old, c.Uid, StringComparison.OrdinalIgnoreCase))
            return new JsonObject { ["claimed"] = false, ["moved_rows"] = 0, ["admin_recovered"] = false, ["status"] = "invalid_old_user" };
        bool admin = Db.T("admin_users").Any(r => r.S("user_id") == old);
        if (Db.Player(old) != null) Db.T("players").RemoveAll(p => p.S("user_id") == c.Uid);
        int moved = 0;
        foreach (var table in Db.Names)
            foreach (var row in Db.T(table))
                foreach (var col in new[] { "user_id", "seller_user_id", "highest_bidder_user_id" })
                    if (row.S(col) == old) { row[col] = c.Uid; moved++; }
        return new JsonObject { ["claimed"] = true, ["moved_rows"] = moved, ["admin_recovered"] = admin, ["status"] = moved > 0 ? "moved" : "nothing_to_move" };
    }

    /// <summary>
    /// The server's view of the company balance. The client's balance is taken over unless the server changed it
    /// since (a bid, a refund, an administrator): then the server's revision is higher and its balance wins, with
    /// the server-side change applied on top of what the client holds. Administrator flags go out once.
    /// </summary>
    private static JsonNode SyncEconomy(Caller c, JsonObject a)
    {
        decimal local = a.D("p_local_balance");
        long revision = a.L("p_local_revision");
        string company = a.S("p_company_id");
        var e = Db.T("player_economy").FirstOrDefault(r => r.S("user_id") == c.Uid);
        if (e == null)
            e = Db.Insert("player_economy", new() { ["user_id"] = c.Uid, ["company_id"] = company, ["balance"] = local, ["revision"] = revision, ["pending_delta"] = 0 });
        else if (e.S("company_id") != company)
            Db.Update("player_economy", e, new() { ["company_id"] = company, ["balance"] = local, ["pending_delta"] = 0, ["revision"] = Math.Max(e.L("revision"), revision) });
        else if (e.D("pending_delta") != 0)
            Db.Update("player_economy", e, new() { ["balance"] = local + e.D("pending_delta"), ["pending_delta"] = 0, ["revision"] = Math.Max(e.L("revision"), revision + 1) });
        else if (revision >= e.L("revision"))
            Db.Update("player_economy", e, new() { ["balance"] = local, ["revision"] = revision });
        e["updated_at"] = Db.Now();
        var row = new JsonObject
        {
            ["balance"] = e.D("balance"), ["revision"] = e.L("revision"), ["force_sync"] = e.B("force_sync"),
            ["restore_payload"] = e["restore_payload"]?.DeepClone(), ["server_command"] = e.S("server_command"), ["command_reason"] = e.S("command_reason")
        };
        foreach (var once in new[] { "force_sync", "restore_payload", "server_command", "command_reason" }) e.Remove(once);
        return new JsonArray(row);
    }

    /// <summary>A change of the company balance made on the server; the next sync hands it to the client.</summary>
    private static void ServerBalanceChange(string uid, decimal delta)
    {
        var e = Db.T("player_economy").FirstOrDefault(r => r.S("user_id") == uid) ?? throw Fail("Kein Server-Kontostand vorhanden.");
        if (e.D("balance") + delta < 0) throw Fail("Nicht genug Geld auf dem Server-Kontostand.");
        Db.Update("player_economy", e, new() { ["balance"] = e.D("balance") + delta, ["pending_delta"] = e.D("pending_delta") + delta, ["revision"] = e.L("revision") + 1, ["updated_at"] = Db.Now() });
    }

    private static JsonNode? CreateBackup(Caller c, JsonObject a)
    {
        Db.Insert("company_backups", new()
        {
            ["user_id"] = c.Uid, ["player_name"] = a.S("p_player_name"), ["park_name"] = a.S("p_park_name"), ["reason"] = a.S("p_reason"),
            ["balance"] = a.D("p_balance"), ["snapshot"] = a["p_snapshot"]?.DeepClone() ?? new JsonObject()
        });
        return null;
    }

    /// <summary>Authority purchases paid with DP; prices as the menu shows them.</summary>
    private static JsonNode BuyAuthorityItem(Caller c, JsonObject a)
    {
        var p = RequirePlayer(c.Uid);
        string item = a.S("p_item");
        static int PermitCost(long level) => level switch { 0 => 100, 1 => 250, 2 => 500, _ => 0 };
        int cost = item switch
        {
            "featured_day" => 500, "verify" => 500, "event_sponsor" => 300,
            "ride_permit" => PermitCost(p.L("ride_permit_level")), "stand_permit" => PermitCost(p.L("stand_permit_level")),
            _ => throw Fail("Unbekannter Antrag: " + item)
        };
        if (cost == 0) throw Fail("Maximale Stufe erreicht.");
        var featured = Db.T("featured_company").FirstOrDefault(f => f.L("id") == 1);
        if (item == "featured_day" && featured?.Dt("ends_at") > DateTime.UtcNow) throw Fail("Heute ist bereits ein Unternehmen hervorgehoben.");
        if (item == "verify" && p.B("verified_company")) throw Fail("Unternehmen ist bereits verifiziert.");
        var ev = item != "event_sponsor" ? null : RunningEvents().OfType<JsonObject>().FirstOrDefault(e => e.L("id") == a.L("p_event_id"))
            ?? throw Fail("Das Event läuft nicht.");
        if (ev != null && Db.T("event_sponsors").Any(s => s.L("event_id") == ev.L("id") && s.S("user_id") == c.Uid)) throw Fail("Du sponserst dieses Event bereits.");
        AddDp(c.Uid, -cost);
        switch (item)
        {
            case "featured_day":
                var values = new JsonObject { ["id"] = 1, ["user_id"] = c.Uid, ["player_name"] = p.S("player_name"), ["park_name"] = p.S("park_name"), ["ends_at"] = DateTime.UtcNow.AddDays(1).ToString("O"), ["updated_at"] = Db.Now() };
                if (featured == null) Db.Insert("featured_company", values); else Db.Update("featured_company", featured, values);
                break;
            case "verify": p["verified_company"] = true; break;
            case "ride_permit": p["ride_permit_level"] = p.L("ride_permit_level") + 1; break;
            case "stand_permit": p["stand_permit_level"] = p.L("stand_permit_level") + 1; break;
            case "event_sponsor":
                Db.Insert("event_sponsors", new() { ["event_id"] = ev!.L("id"), ["user_id"] = c.Uid, ["player_name"] = p.S("player_name"), ["park_name"] = p.S("park_name") });
                break;
        }
        return Authority(p);
    }

    // ---- owner moderation -----------------------------------------------------------------------------------

    /// <summary>Six accounts a page (the sixth only signals another page), newest seen first.</summary>
    private static JsonNode PlayersPage(Caller c, JsonObject a)
    {
        string search = a.S("search").Trim();
        var page = Rest.Order(Db.T("players"), "last_seen.desc")
            .Where(p => search.Length == 0 || p.S("player_name").Contains(search, StringComparison.OrdinalIgnoreCase) || p.S("park_name").Contains(search, StringComparison.OrdinalIgnoreCase))
            .Skip((int)Math.Max(0, a.L("offset"))).Take(6);
        return new JsonArray(page.Select(p =>
        {
            var control = Db.T("player_admin_controls").FirstOrDefault(r => r.S("user_id") == p.S("user_id"));
            return (JsonNode)new JsonObject
            {
                ["user_id"] = p.S("user_id"), ["player_name"] = p.S("player_name"), ["park_name"] = p.S("park_name"),
                ["online_blocked"] = control?.B("online_blocked") ?? false, ["online_reason"] = control?.S("online_reason") ?? ""
            };
        }).ToArray());
    }

    private static JsonNode? SetOnlineBlock(Caller c, JsonObject a)
    {
        string uid = a.S("user_id");
        if (Db.Player(uid) == null) throw Fail("Konto nicht gefunden.");
        var values = new JsonObject { ["user_id"] = uid, ["online_blocked"] = a.B("blocked"), ["online_reason"] = a.B("blocked") ? a.S("reason") : "", ["updated_at"] = Db.Now() };
        var control = Db.T("player_admin_controls").FirstOrDefault(r => r.S("user_id") == uid);
        if (control == null) Db.Insert("player_admin_controls", values); else Db.Update("player_admin_controls", control, values);
        return null;
    }

    private static JsonArray RunningEvents() => new(Db.T("events")
        .Where(e => e.B("active") && e.Dt("start_date") <= DateTime.UtcNow && DateTime.UtcNow <= e.Dt("end_date"))
        .Select(e => (JsonNode)e.DeepClone()).ToArray());

    /// <summary>{p_title, p_minutes, p_visitor_bonus_percent, p_revenue_bonus_percent}: a server-wide event from now; returns the row.</summary>
    private static JsonNode StartEvent(Caller c, JsonObject a)
    {
        string title = a.S("p_title").Trim();
        long minutes = a.L("p_minutes");
        if (title.Length == 0 || minutes <= 0) throw Fail("Titel und Dauer sind erforderlich.");
        return Db.Insert("events", new()
        {
            ["title"] = title, ["description"] = "", ["start_date"] = Db.Now(), ["end_date"] = DateTime.UtcNow.AddMinutes(minutes).ToString("O"),
            ["active"] = true, ["visitor_bonus_percent"] = a.D("p_visitor_bonus_percent"), ["revenue_bonus_percent"] = a.D("p_revenue_bonus_percent"),
            ["cashier_bonus_percent"] = 0, ["gastro_bonus_percent"] = 0, ["maintenance_cost_percent"] = 0, ["operating_cost_percent"] = 0
        }).DeepClone();
    }

    /// <summary>{p_event_id}: ends a running event now.</summary>
    private static JsonNode? StopEvent(Caller c, JsonObject a)
    {
        var ev = Db.T("events").FirstOrDefault(e => e.L("id") == a.L("p_event_id") && e.B("active")) ?? throw Fail("Event nicht gefunden.");
        Db.Update("events", ev, new() { ["active"] = false, ["end_date"] = Db.Now(), ["updated_at"] = Db.Now() });
        return null;
    }

    // ---- rulebook, DP shop, level rewards -------------------------------------------------------------------

    /// <summary>Takes over an acceptance of this version made under an earlier user id with the same player and park name.</summary>
    private static JsonNode ClaimLegacyRulebook(Caller c, JsonObject a)
    {
        string version = a.S("p_rule_version");
        var earlier = Db.T("rulebook_acceptances").FirstOrDefault(r => r.S("rule_version") == version && r.S("user_id") != c.Uid
            && string.Equals(r.S("player_name"), a.S("p_player_name"), StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.S("park_name"), a.S("p_park_name"), StringComparison.OrdinalIgnoreCase));
        if (earlier == null) return new JsonObject { ["claimed"] = false, ["status"] = "no_legacy_acceptance" };
        if (!Db.T("rulebook_acceptances").Any(r => r.S("user_id") == c.Uid && r.S("rule_version") == version))
            Db.Insert("rulebook_acceptances", new()
            {
                ["user_id"] = c.Uid, ["rule_version"] = version, ["player_name"] = a.S("p_player_name"), ["park_name"] = a.S("p_park_name"),
                ["mod_version"] = a.S("p_mod_version"), ["accepted_at"] = earlier.S("accepted_at")
            });
        return new JsonObject { ["claimed"] = true, ["status"] = "claimed" };
    }

    private static JsonNode BuyDpShopItem(Caller c, JsonObject a)
    {
        string key = a.S("p_item_key");
        var item = Db.T("dp_shop_items").FirstOrDefault(i => i.S("item_key") == key && i.B("enabled")) ?? throw Fail("Unbekannter Artikel: " + key);
        if (Owns(c.Uid, key)) throw Fail("Bereits im Besitz.");
        AddDp(c.Uid, -item.L("price"));
        Db.Insert("dp_shop_owned", new() { ["user_id"] = c.Uid, ["item_key"] = key });
        return Authority(RequirePlayer(c.Uid));
    }

    private static bool Owns(string uid, string key) => Db.T("dp_shop_owned").Any(o => o.S("user_id") == uid && o.S("item_key") == key);

    private static JsonNode? SetDpShopActive(Caller c, JsonObject a)
    {
        string kind = a.S("p_kind"), key = a.S("p_item_key");
        string column = kind switch
        {
            "sign" => "active_sign_design", "frame" => "active_profile_frame", "theme" => "active_menu_theme", "title" => "active_shop_title",
            _ => throw Fail("Unbekannte Art: " + kind)
        };
        bool isDefault = key is "standard" or "none" or "";
        if (!isDefault && (!key.StartsWith(kind + "_", StringComparison.Ordinal) || !Owns(c.Uid, key))) throw Fail("Nicht im Besitz: " + key);
        var settings = Db.T("dp_shop_settings").FirstOrDefault(s => s.S("user_id") == c.Uid)
            ?? Db.Insert("dp_shop_settings", new() { ["user_id"] = c.Uid });
        Db.Update("dp_shop_settings", settings, new() { [column] = key, ["updated_at"] = Db.Now() });
        return null;
    }

    /// <summary>Grants every level reward up to the level the XP prove (the mod's level curve), once each.</summary>
    private static JsonNode ClaimLevelRewards(Caller c, JsonObject a)
    {
        RequirePlayer(c.Uid);
        long provenLevel = Math.Min(100, 1 + (long)Math.Floor(Math.Sqrt(Math.Max(0, a.L("p_xp")) / 250.0)));
        long level = Math.Min(a.L("p_level"), provenLevel);
        var due = Db.T("level_rewards").Where(r => r.L("level") <= level
            && !Db.T("level_reward_claims").Any(x => x.S("user_id") == c.Uid && x.L("level") == r.L("level"))).ToList();
        long dp = due.Sum(r => r.L("dp"));
        if (dp > 0) AddDp(c.Uid, dp);
        foreach (var reward in due)
        {
            Db.Insert("level_reward_claims", new() { ["user_id"] = c.Uid, ["level"] = reward.L("level") });
            string item = reward.S("item_key");
            if (item.Length > 0 && !Owns(c.Uid, item)) Db.Insert("dp_shop_owned", new() { ["user_id"] = c.Uid, ["item_key"] = item });
        }
        return new JsonArray(new JsonObject { ["dp"] = dp, ["claimed_count"] = due.Count, ["unlocks"] = string.Join(", ", due.Select(r => r.S("unlocks"))) });
    }
}
