// Stand-in for the online backend: auction, world board, ad sign, search action, travel and decoration functions.
using System.Text.Json.Nodes;

namespace Backend;

internal static partial class Rpc
{
    // ---- auctions: a bid is held (its raise paid by the client, the rest from the server balance) until settled

    private static JsonNode? PlaceBid(Caller c, JsonObject a)
    {
        var auction = Db.T("auctions").FirstOrDefault(x => x.L("id") == a.L("p_auction_id")) ?? throw Fail("Auktion nicht gefunden.");
        if (auction.S("status") != "active" || !(auction.Dt("ends_at") > DateTime.UtcNow)) throw Fail("Die Auktion ist beendet.");
        if (auction.S("seller_user_id") == c.Uid) throw Fail("Auf eigene Auktionen kann nicht geboten werden.");
        decimal bid = a.D("p_bid"), current = auction.D("current_bid");
        string previous = auction.S("highest_bidder_user_id");
        if (previous.Length > 0 ? bid <= current : bid < current)
            throw Fail($"Das Gebot muss {(previous.Length > 0 ? "über" : "mindestens bei")} {current:0.00} € liegen.");
        // The client pays the raise over the current bid itself (AuctionManager.PlaceBid); the server takes the rest.
        if (previous != c.Uid)
        {
            ServerBalanceChange(c.Uid, -current);
            if (previous.Length > 0) ServerBalanceChange(previous, current);
        }
        Db.Update("auctions", auction, new()
        {
            ["current_bid"] = bid, ["highest_bidder_user_id"] = c.Uid, ["highest_bidder_name"] = a.S("p_bidder_name"),
            ["bid_count"] = auction.L("bid_count") + 1, ["updated_at"] = Db.Now()
        });
        Db.Insert("auction_bids", new() { ["auction_id"] = auction.L("id"), ["user_id"] = c.Uid, ["bidder_name"] = a.S("p_bidder_name"), ["amount"] = bid });
        return null;
    }

    /// <summary>
    /// Ends every auction past its end: sold (reserve met) gives the buyer an "acquire" claim and the seller a
    /// "sold" claim with the price; otherwise the seller gets a "return" claim and the held bid goes back.
    /// </summary>
    private static JsonNode? SettleAuctions(Caller c, JsonObject a)
    {
        foreach (var auction in Db.T("auctions").Where(x => x.S("status") == "active" && x.Dt("ends_at") <= DateTime.UtcNow).ToList())
        {
            string bidder = auction.S("highest_bidder_user_id"), seller = auction.S("seller_user_id");
            decimal price = auction.D("current_bid");
            void Claim(string uid, string action, decimal money) => Db.Insert("auction_claims", new()
            {
                ["user_id"] = uid, ["auction_id"] = auction.L("id"), ["item_name"] = auction.S("item_name"), ["action"] = action, ["money_amount"] = money
            });
            bool sold = bidder.Length > 0 && price >= auction.D("reserve_price");
            auction["status"] = sold ? "sold" : "expired";
            auction["updated_at"] = Db.Now();
            if (sold) { Claim(bidder, "acquire", 0m); Claim(seller, "sold", price); }
            else
            {
                Claim(seller, "return", 0m);
                if (bidder.Length > 0) ServerBalanceChange(bidder, price);
            }
        }
        return null;
    }

    // ---- world boards (one row, id 1, placed by an administrator) ---------------------------------------------

    private static JsonNode? PlaceVideoBoard(Caller c, JsonObject a) => PlaceBoard("global_video_board", a);

    private static JsonNode? PlaceBoard(string table, JsonObject a)
    {
        var values = new JsonObject
        {
            ["scene"] = a.S("p_scene"), ["x"] = a.F("p_x"), ["y"] = a.F("p_y"), ["z"] = a.F("p_z"), ["yaw"] = Yaw(a.F("p_yaw")),
            ["active"] = true, ["updated_at"] = Db.Now()
        };
        var board = Db.T(table).FirstOrDefault(b => b.L("id") == 1);
        if (board != null) { Db.Update(table, board, values); return null; }
        values["id"] = 1;
        if (table == "global_video_board")
            foreach (var (key, value) in new JsonObject { ["width"] = 7.5, ["height"] = 4.2, ["loop"] = true, ["sound_enabled"] = false, ["volume"] = 0.35, ["revision"] = 0 })
                values[key] = value!.DeepClone();
        Db.Insert(table, values);
        return null;
    }

    private static JsonObject PlacedBoard(string table) =>
        Db.T(table).FirstOrDefault(b => b.L("id") == 1 && b.B("active")) ?? throw Fail("Es ist keine Tafel platziert.");

    private static double Yaw(double degrees) => (degrees % 360 + 360) % 360;

    private static JsonNode? MoveBoard(string table, JsonObject a)
    {
        var board = PlacedBoard(table);
        Db.Update(table, board, new() { ["x"] = board.F("x") + a.F("p_dx"), ["y"] = board.F("y") + a.F("p_dy"), ["z"] = board.F("z") + a.F("p_dz"), ["updated_at"] = Db.Now() });
        return null;
    }

    private static JsonNode? RotateBoard(string table, decimal degrees)
    {
        var board = PlacedBoard(table);
        Db.Update(table, board, new() { ["yaw"] = Yaw(board.F("yaw") + (double)degrees), ["updated_at"] = Db.Now() });
        return null;
    }

    private static JsonNode? ResizeVideoBoard(Caller c, JsonObject a)
    {
        var board = PlacedBoard("global_video_board");
        double width = board.Has("width") ? board.F("width") : 7.5, height = board.Has("height") ? board.F("height") : 4.2;
        Db.Update("global_video_board", board, new()
        {
            ["width"] = Math.Clamp(width + a.F("p_width_delta"), 1.0, 40.0), ["height"] = Math.Clamp(height + a.F("p_height_delta"), 0.5, 25.0), ["updated_at"] = Db.Now()
        });
        return null;
    }

    private static JsonNode? RemoveBoard(string table)
    {
        Db.Update(table, PlacedBoard(table), new() { ["active"] = false, ["updated_at"] = Db.Now() });
        return null;
    }

    // ---- personal ad signs (only the owner sees his own) --------------------------------------------------------

    private static readonly string[] SignDesigns = ["standard", "arrow", "price", "logo", "neon", "wide", "portrait", "led"];
    private static readonly string[] SignModes = ["company", "ride", "event", "place", "custom"];

    /// <summary>Checks design (owned in the DP shop unless "standard") and mode, and returns the sign's columns.</summary>
    private static JsonObject SignValues(Caller c, JsonObject a)
    {
        string design = a.S("p_design"), mode = a.S("p_mode");
        if (!SignDesigns.Contains(design) || design != "standard" && !Owns(c.Uid, "sign_" + design)) throw Fail("Design nicht freigeschaltet: " + design);
        if (!SignModes.Contains(mode)) throw Fail("Unbekannter Modus: " + mode);
        static string Line(string s) => s.Length <= 80 ? s : s[..80];
        return new JsonObject
        {
            ["x"] = a.F("p_x"), ["y"] = a.F("p_y"), ["z"] = a.F("p_z"), ["yaw"] = Yaw(a.F("p_yaw")), ["scale"] = Math.Clamp(a.F("p_scale"), 0.25, 4.0),
            ["design"] = design, ["mode"] = mode, ["line1"] = Line(a.S("p_line1")), ["line2"] = Line(a.S("p_line2")), ["line3"] = Line(a.S("p_line3")),
            ["ride_name"] = Line(a.S("p_ride_name")), ["active"] = !a.Has("p_active") || a.B("p_active"), ["updated_at"] = Db.Now()
        };
    }

    private static JsonObject OwnRow(string table, string uid, long id) =>
        Db.T(table).FirstOrDefault(r => r.L("id") == id && r.S("user_id") == uid) ?? throw Fail("Eintrag nicht gefunden.");

    private static JsonNode CreatePersonalBoard(Caller c, JsonObject a)
    {
        if (Db.T("player_personal_boards").Count(b => b.S("user_id") == c.Uid) >= 100) throw Fail("Höchstens 100 Werbeschilder.");
        var values = SignValues(c, a);
        values["user_id"] = c.Uid;
        values["scene"] = a.S("p_scene");
        return Db.Insert("player_personal_boards", values).L("id");
    }

    private static JsonNode? UpdatePersonalBoard(Caller c, JsonObject a)
    {
        Db.Update("player_personal_boards", OwnRow("player_personal_boards", c.Uid, a.L("p_board_id")), SignValues(c, a));
        return null;
    }

    private static JsonNode? DeletePersonalBoard(Caller c, JsonObject a)
    {
        Db.T("player_personal_boards").Remove(OwnRow("player_personal_boards", c.Uid, a.L("p_board_id")));
        return null;
    }

    // ---- search action ("Vape-Suche") -----------------------------------------------------------------------

    private static JsonNode AddSearchPoint(Caller c, JsonObject a)
    {
        if (a.S("p_scene").Length == 0) throw Fail("Szene fehlt.");
        return Db.Insert("fairground_search_points", new()
        {
            ["scene"] = a.S("p_scene"), ["name"] = a.S("p_name"), ["x"] = a.F("p_x"), ["y"] = a.F("p_y"), ["z"] = a.F("p_z"), ["active"] = true, ["created_by"] = c.Uid
        }).L("id");
    }

    private static JsonNode? DeleteSearchPoint(Caller c, JsonObject a)
    {
        if (Db.T("fairground_search_points").RemoveAll(p => p.L("id") == a.L("p_point_id")) == 0) throw Fail("Fundort nicht gefunden.");
        return null;
    }

    /// <summary>Ends any running round, then hides p_count finds among the scene's active points with random rewards.</summary>
    private static JsonNode StartSearchCampaign(Caller c, JsonObject a)
    {
        string scene = a.S("p_scene");
        var points = Db.T("fairground_search_points").Where(p => p.B("active") && p.S("scene") == scene).ToArray();
        if (points.Length < 3) throw Fail($"Mindestens 3 aktive Fundorte erforderlich · aktuell {points.Length}.");
        decimal min = Math.Max(0m, a.D("p_min_reward")), max = Math.Max(min, a.D("p_max_reward"));
        StopSearchCampaign(c, new JsonObject());
        Random.Shared.Shuffle(points);
        var finds = new JsonArray(points.Take((int)Math.Clamp(a.L("p_count"), 1, points.Length)).Select(p => (JsonNode)new JsonObject
        {
            ["point_id"] = p.L("id"), ["reward"] = Math.Round(min + (max - min) * (decimal)Random.Shared.NextDouble(), 0)
        }).ToArray());
        return Db.Insert("fairground_search_campaigns", new()
        {
            ["scene"] = scene, ["active"] = true, ["completion_bonus"] = Math.Max(0m, a.D("p_completion_bonus")), ["finds"] = finds, ["started_by"] = c.Uid
        }).L("id");
    }

    /// <summary>Ends the round p_campaign_id, or (without it) every running round.</summary>
    private static JsonNode? StopSearchCampaign(Caller c, JsonObject a)
    {
        var running = Db.T("fairground_search_campaigns").Where(x => x.B("active") && (!a.Has("p_campaign_id") || x.L("id") == a.L("p_campaign_id"))).ToList();
        if (a.Has("p_campaign_id") && running.Count == 0) throw Fail("Diese Suchrunde läuft nicht.");
        foreach (var campaign in running) Db.Update("fairground_search_campaigns", campaign, new() { ["active"] = false, ["ended_at"] = Db.Now() });
        return null;
    }

    /// <summary>Pays a find once per player; the last find of the round also pays the completion bonus. A repeat pays nothing ([]).</summary>
    private static JsonNode ClaimSearchCheck(Caller c, JsonObject a)
    {
        var campaign = Db.T("fairground_search_campaigns").FirstOrDefault(x => x.L("id") == a.L("p_campaign_id") && x.B("active"))
            ?? throw Fail("Diese Suchaktion läuft nicht.");
        var finds = (campaign["finds"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var find = finds.FirstOrDefault(f => f.L("point_id") == a.L("p_point_id")) ?? throw Fail("Hier ist nichts versteckt.");
        var mine = Db.T("fairground_search_claims").Where(x => x.S("user_id") == c.Uid && x.L("campaign_id") == campaign.L("id")).ToList();
        if (mine.Any(x => x.L("point_id") == find.L("point_id"))) return new JsonArray();
        Db.Insert("fairground_search_claims", new() { ["campaign_id"] = campaign.L("id"), ["point_id"] = find.L("point_id"), ["user_id"] = c.Uid, ["reward"] = find.D("reward") });
        bool completed = mine.Count + 1 >= finds.Count;
        return new JsonArray(new JsonObject { ["reward"] = find.D("reward"), ["completed"] = completed, ["completion_bonus"] = completed ? campaign.D("completion_bonus") : 0m });
    }

    // ---- travel: applications decided at once by deadline and slot capacity ----------------------------------

    private static string NormalizeId(string value) =>
        new string(value.Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()).Trim('_');

    /// <summary>
    /// The slot is the place's slot for this asset type and the asset's normalised name, else its slot for the
    /// whole type (empty asset_key). Without a slot, after the deadline or with the slot full, it is rejected.
    /// </summary>
    private static JsonNode? ApplyForPlace(Caller c, JsonObject a)
    {
        var place = Db.T("fairground_places").FirstOrDefault(p => p.L("id") == a.L("p_place_id") && p.B("active")) ?? throw Fail("Platz nicht gefunden.");
        string type = a.S("p_asset_type"), assetId = a.S("p_asset_id"), key = NormalizeId(a.S("p_asset_name"));
        var slots = Db.T("fairground_place_slots").Where(s => s.L("place_id") == place.L("id") && s.S("asset_type") == type).ToList();
        var slot = slots.FirstOrDefault(s => string.Equals(s.S("asset_key"), key, StringComparison.OrdinalIgnoreCase))
                   ?? slots.FirstOrDefault(s => s.S("asset_key").Length == 0);
        var booking = Db.T("fairground_bookings").FirstOrDefault(b => b.S("user_id") == c.Uid && b.L("place_id") == place.L("id") && b.S("asset_type") == type && b.S("asset_id") == assetId);
        if (booking?.S("status") == "accepted") return null;
        int taken = slot == null ? 0 : Db.T("fairground_bookings").Count(b => b != booking && b.S("status") == "accepted" && b.L("place_id") == place.L("id")
            && b.S("asset_type") == type && (slot.S("asset_key").Length == 0 || string.Equals(NormalizeId(b.S("asset_name")), key, StringComparison.OrdinalIgnoreCase)));
        string reason = place.Dt("application_deadline") < DateTime.UtcNow ? "Bewerbungsfrist ist beendet."
            : slot == null ? "Kein Stellplatz für dieses Geschäft."
            : taken >= slot.L("capacity") ? "Kontingent voll." : "";
        decimal fee = slot?.Has("stand_fee") == true ? slot.D("stand_fee")
            : place.D(type switch { "ride" => "ride_stand_fee", "gastro" => "gastro_stand_fee", "game_booth" => "game_booth_stand_fee", _ => "default_stand_fee" });
        var values = new JsonObject
        {
            ["user_id"] = c.Uid, ["place_id"] = place.L("id"), ["asset_type"] = type, ["asset_id"] = assetId, ["asset_name"] = a.S("p_asset_name"),
            ["status"] = reason.Length == 0 ? "accepted" : "rejected",
            ["admin_note"] = reason.Length == 0 ? "Automatisch zugelassen: Stellplatz frei." : "Automatisch abgelehnt: " + reason,
            ["stand_fee"] = Math.Max(0m, fee), ["updated_at"] = Db.Now()
        };
        if (booking == null) Db.Insert("fairground_bookings", values); else Db.Update("fairground_bookings", booking, values);
        return null;
    }

    // ---- decorations (PlayerDecorationManager) ----------------------------------------------------------------
    // Placements are personal per scene (player_decorations, scoped to the caller, read with scene=eq.); the catalogue
    // (decoration_catalog) is registered by an administrator and players unlock its items with DP
    // (player_decoration_unlocks, scoped to the caller).

    private static JsonObject CatalogItem(long id) =>
        Db.T("decoration_catalog").FirstOrDefault(d => d.L("id") == id) ?? throw Fail("Deko-Objekt nicht gefunden.");

    private static bool DecorationUnlocked(JsonObject item, string uid) =>
        item.B("default_unlocked") || Db.T("player_decoration_unlocks").Any(u => u.S("user_id") == uid && u.L("catalog_id") == item.L("id"));

    private static JsonNode UnlockDecoration(Caller c, JsonObject a)
    {
        var item = CatalogItem(a.L("p_item_id"));
        if (!item.B("enabled")) throw Fail("Deko-Objekt ist deaktiviert.");
        if (DecorationUnlocked(item, c.Uid)) throw Fail("Bereits freigeschaltet.");
        if (item.L("unlock_dp_cost") <= 0) throw Fail("Nur per Event oder Admin freischaltbar.");
        AddDp(c.Uid, -item.L("unlock_dp_cost"));
        Db.Insert("player_decoration_unlocks", new() { ["user_id"] = c.Uid, ["catalog_id"] = item.L("id") });
        return Authority(RequirePlayer(c.Uid));
    }

    /// <summary>Position and rotation as sent; the scale kept within the item's range.</summary>
    private static JsonObject DecorationValues(JsonObject item, JsonObject a) => new()
    {
        ["x"] = a.F("p_x"), ["y"] = a.F("p_y"), ["z"] = a.F("p_z"), ["rot_x"] = a.F("p_rot_x"), ["rot_y"] = a.F("p_rot_y"), ["rot_z"] = a.F("p_rot_z"),
        ["scale"] = Math.Clamp(a.F("p_scale"), item.F("min_scale"), Math.Max(item.F("min_scale"), item.F("max_scale"))), ["updated_at"] = Db.Now()
    };

    private static JsonNode CreateDecoration(Caller c, JsonObject a)
    {
        var item = CatalogItem(a.L("p_catalog_id"));
        if (!item.B("enabled") || !DecorationUnlocked(item, c.Uid)) throw Fail("Deko-Objekt ist nicht freigeschaltet.");
        string scene = a.S("p_scene");
        if (Db.T("player_decorations").Count(p => p.S("user_id") == c.Uid && p.S("scene") == scene) >= 100) throw Fail("Höchstens 100 Deko-Objekte pro Map.");
        var values = DecorationValues(item, a);
        values["user_id"] = c.Uid;
        values["catalog_id"] = item.L("id");
        values["scene"] = scene;
        return Db.Insert("player_decorations", values).L("id");
    }

    private static JsonNode? UpdateDecoration(Caller c, JsonObject a)
    {
        var placement = OwnRow("player_decorations", c.Uid, a.L("p_decoration_id"));
        Db.Update("player_decorations", placement, DecorationValues(CatalogItem(placement.L("catalog_id")), a));
        return null;
    }

    private static JsonNode? DeleteDecoration(Caller c, JsonObject a)
    {
        Db.T("player_decorations").Remove(OwnRow("player_decorations", c.Uid, a.L("p_decoration_id")));
        return null;
    }

    private static JsonNode RegisterDecoration(Caller c, JsonObject a)
    {
        string name = a.S("p_display_name").Trim(), path = a.S("p_source_path").Trim();
        if (name.Length == 0 || path.Length == 0) throw Fail("Anzeigename und Quellobjekt sind erforderlich.");
        double min = Math.Clamp(a.F("p_min_scale"), 0.05, 20), max = Math.Clamp(a.F("p_max_scale"), min, 20);
        long cost = Math.Max(0, a.L("p_unlock_dp_cost"));
        return Db.Insert("decoration_catalog", new()
        {
            ["display_name"] = name, ["category"] = a.S("p_category").Length > 0 ? a.S("p_category") : "Allgemein",
            ["source_scene"] = a.S("p_source_scene"), ["source_path"] = path, ["default_scale"] = Math.Clamp(a.F("p_default_scale"), min, max),
            ["min_scale"] = min, ["max_scale"] = max, ["default_unlocked"] = a.B("p_default_unlocked") && cost == 0, ["unlock_dp_cost"] = cost,
            ["enabled"] = true, ["created_by"] = c.Uid
        }).L("id");
    }

    private static JsonNode? SetDecorationEnabled(Caller c, JsonObject a)
    {
        Db.Update("decoration_catalog", CatalogItem(a.L("p_item_id")), new() { ["enabled"] = a.B("p_enabled"), ["updated_at"] = Db.Now() });
        return null;
    }

    /// <summary>Removes the item with its unlocks and every player's placements of it.</summary>
    private static JsonNode? DeleteCatalogDecoration(Caller c, JsonObject a)
    {
        long id = CatalogItem(a.L("p_item_id")).L("id");
        Db.T("decoration_catalog").RemoveAll(d => d.L("id") == id);
        Db.T("player_decoration_unlocks").RemoveAll(u => u.L("catalog_id") == id);
        Db.T("player_decorations").RemoveAll(p => p.L("catalog_id") == id);
        return null;
    }
}
