/*
 * Tests run the start against the Backend fixture, which xUnit shares across this class. Each test
 * points a fresh game directory at it through Connect and, where a session is needed, seeds one
 * from a signed-up account. Each run's log is split at its "> screen" echoes to check the dumped
 * UI, and rows the owner account reads back confirm what the mod wrote. Seeding goes straight to
 * the backend before a run. One case puts a FlakyProxy between the mod and a backend of its own so
 * that a single call fails.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Ad signs, travel and places with the search action (collectibles), world boards: the start
/// against the backend stand-in.</summary>
public sealed class WorldOnlineJobTests(Backend backend) : IClassFixture<Backend>
{
    /// <summary>
    /// This is the scene that Park.Player loads, and rows written by the mod are expected to carry
    /// it.
    /// </summary>
    private const string Scene = "Altwalder_Kirmes 2";

    /// <summary>A signed-up account whose session the game dir holds, as an earlier run would have left it.</summary>
    private string SignedIn(Game game)
    {
        // The game directory gets this account's refresh token and id, so a run starts already
        // signed in. The id is returned for seeding and for row filters.
        var (uid, refresh) = OnlineRuleTests.SignUp(backend);
        game.Write("online_session.json", new { RefreshToken = refresh, UserId = uid });
        return uid;
    }

    [Fact]
    public void AdSignsAreBoughtEditedMovedAndDeleted()
    {
        using var game = backend.Connect(new Game().WithCompany());
        var uid = SignedIn(game);
        // Seeds ownership of the sign_led shop item for this account. The edited sign is expected
        // to end with the "led" design.
        backend.Insert("dp_shop_owned", new { user_id = uid, item_key = "sign_led" });

        // Two signs; the second (selected after buying) gets custom text "HALLO" over the in-game keyboard, the LED
        // design, one step right and 5°; the first is deleted.
        var log = game.Run(Park.Player + """
            wait 5
            key leftCtrl q
            click Geschäfte
            click "Meine Deko"
            click Werbeschilder
            click "Werbeschild kaufen"
            wait 3
            screen
            click "Werbeschild kaufen"
            wait 3
            click 1230 489
            click 1528 655
            click 1227 655
            click 1270 686
            click 1270 686
            click 1399 686
            click "Inhalt speichern"
            click 1561 449
            click "Rechts →"
            click "5° ↻"
            wait 3
            screen
            click TESTFIRMA
            click "Schild löschen"
            click "WIRKLICH LÖSCHEN"
            wait 3
            screen
            quit
            """);

        // Dump 1 follows the first purchase, dump 2 the second sign's edits, and dump 3 the
        // deletion of the first sign.
        var screens = log.Split("> screen");
        Assert.Contains("Werbeschild gekauft: -500.00 €", screens[1]);
        // The first sign's title is the company name from WithCompany in capitals, and clicking
        // TESTFIRMA later selects that sign.
        Assert.Contains("uGUI.Text /WMD_PersonalAdBoard_1/Outer/Title: TESTFIRMA", screens[1]);
        var edited = screens[2];
        Assert.Contains("▶ HALLO", edited);
        Assert.Contains("] LED-Tafel", edited);
        // One 5° turn takes the yaw from 180° to 185°, the same value the stored row's yaw must
        // hold.
        Assert.Contains("] Drehung 185° · Größe 1.00", edited);
        Assert.Contains("uGUI.Text /WMD_PersonalAdBoard_2/Outer/Title: HALLO", edited);
        Assert.Contains("Meine Schilder · 1", screens[3]);
        // Filtering by user_id keeps other tests' boards out, and Single proves that the delete
        // removed the first sign's row.
        var sign = Assert.Single(backend.Rows("player_personal_boards", "select=*&user_id=eq." + uid))!;
        Assert.Equal((Scene, "custom", "HALLO", "led"), (sign["scene"]!.GetValue<string>(), sign["mode"]!.GetValue<string>(),
            sign["line1"]!.GetValue<string>(), sign["design"]!.GetValue<string>()));
        // Coordinates are rounded to three places so that float error from the move step does not
        // break the comparison.
        Assert.Equal((-0.1, 1.15, 2.0, 185.0), (Math.Round(sign["x"]!.GetValue<double>(), 3), Math.Round(sign["y"]!.GetValue<double>(), 3),
            Math.Round(sign["z"]!.GetValue<double>(), 3), sign["yaw"]!.GetValue<double>()));
    }

    [Fact]
    public void ABoughtSignIsNotRefundedWhenTheRefreshAfterItFails()
    {
        // A backend of its own, as the other case names its boards by their ids.
        using var server = new Backend();
        // The board list read that follows the purchase fails.
        var (bought, failed) = (false, false);
        // The predicate runs once per proxied call under the proxy's lock. It notes the purchase
        // RPC, answers 503 to the first board-list read after it, and lets every call through
        // after that, so exactly one call fails.
        using var proxy = new FlakyProxy(server, call =>
        {
            if (failed) return false;
            if (call.EndsWith("/rpc/create_my_personal_board")) bought = true;
            return failed = bought && call.StartsWith("GET /rest/v1/player_personal_boards");
        });
        // Only the mod's traffic goes through the proxy, while the rulebook acceptance from
        // Connect and the sign-up go straight to the server.
        using var game = server.Connect(new Game().WithCompany(), url: proxy.Url);
        var (uid, refresh) = OnlineRuleTests.SignUp(server);
        game.Write("online_session.json", new { RefreshToken = refresh, UserId = uid });

        // The first Retry waits a second at a time, up to 100 rounds, until the rulebook has
        // loaded and the player is found, so the purchase clicks land in a ready game. The second
        // Retry waits until the proxy has failed the board read, and only then does the dump run.
        var log = game.Run(Park.Player, new Retry("wait 1", output => output.Contains("[Regelwerk] Laden OK") && output.Contains("Lokaler Spieler erkannt")),
            "wait 5\nkey leftCtrl q\nclick Geschäfte\nclick \"Meine Deko\"\nclick Werbeschilder\nclick \"Werbeschild kaufen\"",
            new Retry("wait 1", _ => failed), "wait 5\nscreen\nquit");

        // Confirms that the failing read happened, so the missing refund message comes from a run
        // that hit the failure.
        Assert.True(failed);
        Assert.DoesNotContain("zurückgebucht", log.Split("> screen")[1]);
    }

    [Fact]
    public void PlacesAreBookedOrRefusedFeesChargedAndSearchFindsClaimed()
    {
        var now = DateTime.UtcNow;
        // Frühlingskirmes started an hour ago and has one slot at 3000. Herbstmarkt opens tomorrow
        // with capacity 0, so an application there is refused as full.
        var spring = Place("Frühlingskirmes", "Altwald", now.AddHours(-1), now.AddDays(2), 3000, 1);
        Place("Herbstmarkt", "Nordstadt", now.AddDays(1), now.AddDays(3), 1000, 0);
        // The three search points sit at x 0, 10 and 20 with z 2. The script moves the player to
        // each one and presses e there, claiming all three.
        foreach (var (name, x) in new[] { ("Fundort A", 0), ("Fundort B", 10), ("Fundort C", 20) })
            backend.Call(HttpMethod.Post, "/rest/v1/rpc/admin_add_fairground_search_point", new { p_scene = Scene, p_name = name, p_x = x, p_y = 0, p_z = 2 });
        // Each of the three points pays a fixed 300, since min and max are equal, and 1000 more
        // comes once the set is complete, as the first dump reports.
        backend.Call(HttpMethod.Post, "/rest/v1/rpc/admin_start_fairground_search_campaign",
            new { p_scene = Scene, p_count = 3, p_min_reward = 300, p_max_reward = 300, p_completion_bonus = 1000 });
        using var game = backend.Connect(new Game().WithCompany());
        // The owned Riesenrad matches the riesenrad ride slots that both places offer.
        game.Write("ride_ownership.json", new { OwnedRides = new { Riesenrad = true } });

        // The marker template (the game's SvenVape) is looked up again 15 s after the scene load found none.
        var log = game.Run(Park.Player + """
            spawn SvenVape MeshRenderer
            wait 16
            key e
            wait 3
            set Human_Male Transform.position=10,0,0
            wait 2
            key e
            wait 3
            set Human_Male Transform.position=20,0,0
            wait 2
            key e
            wait 3
            screen
            key leftCtrl q
            click Reisen
            click "Reise & Plätze"
            wait 2
            screen
            click Beschickung
            click "Automatisch bewerben"
            wait 3
            click 1607 400
            click "Automatisch bewerben"
            wait 3
            click Tournee
            screen
            quit
            """);

        // Dump 1 follows the third claim, dump 2 is the travel place list, and dump 3 is the
        // Tournee page.
        var screens = log.Split("> screen");
        Assert.Contains("🎉 Suchaktion vollständig! Bonus +1,000.00 €", screens[1]);
        Assert.Matches(@"Frühlingskirmes · Altwald\n.* · 🟢 Läuft gerade\n", screens[2]);
        Assert.Contains("📝 Bewerbung möglich", screens[2]);
        // The refusal is checked in the whole log, not in a dump.
        Assert.Contains("❌ Automatisch abgelehnt: Kontingent voll.", log);
        Assert.Contains("Frühlingskirmes · Riesenrad · läuft gerade · Standgeld bezahlt", screens[3]);
        // This test seeds no session, so the id comes from the session file that the run itself
        // left.
        var uid = game.Read("online_session.json")["UserId"]!.GetValue<string>();
        // Ordered by id, the first application (to the running place) is accepted and the second
        // (to the place with capacity 0) is rejected.
        Assert.Equal(["accepted", "rejected"], backend.Rows("fairground_bookings", "select=status&order=id.asc&user_id=eq." + uid)
            .Select(b => b!["status"]!.GetValue<string>()));
        Assert.Equal(3, backend.Rows("fairground_search_claims", "select=*&user_id=eq." + uid).Count);
        var booked = backend.Rows("fairground_bookings", "select=id&status=eq.accepted&user_id=eq." + uid)[0]!["id"]!.GetValue<long>();
        // The fee stored under the booking's id is the slot's 3000, not the place's ride_stand_fee
        // of 2500.
        Assert.Equal(3000m, game.Read("travel_places.json")["PaidFeeByBooking"]![booked.ToString()]!.GetValue<decimal>());
        Assert.Contains($"chip:{spring}:", game.Read("collectibles.json").ToJsonString());

        // The place has ended: the booked business earns its pin, and the first pin a trophy.
        backend.Call(HttpMethod.Patch, "/rest/v1/fairground_places?id=eq." + spring, new { ends_at = DateTime.UtcNow.AddMinutes(-1) }, "return=minimal");
        var after = game.Run($"scene {Scene}\nwait 5\nkey leftCtrl q\nclick Reisen\nclick \"Reise & Plätze\"\nclick Sammlung\nscreen\nquit");
        // Only the output from the last dump onward is checked.
        var collection = after[after.LastIndexOf("> screen", StringComparison.Ordinal)..];
        Assert.Contains("] 🏅 Frühlingskirmes", collection);
        Assert.Contains("] 🏆 Erste Beschickung", collection);
        Assert.Equal(1, game.Read("progression_tasks.json")["WeeklyTravel"]!.GetValue<int>());
    }

    /// <summary>A place with one ride slot for the Riesenrad (capacity, slot fee); returns its id.</summary>
    private long Place(string name, string city, DateTime start, DateTime end, decimal slotFee, int capacity)
    {
        // With return=representation, the insert answers with the new rows as an array, and its
        // first entry holds the generated id.
        var place = backend.Call(HttpMethod.Post, "/rest/v1/fairground_places", new
        {
            name, city, starts_at = start, ends_at = end, application_deadline = DateTime.UtcNow.AddDays(1),
            visitor_factor = 1.5, ride_factor = 1.2, ride_stand_fee = 2500
        }, "return=representation")!;
        var id = place[0]!["id"]!.GetValue<long>();
        // Each place gets one slot, for the riesenrad ride, with the given capacity and fee.
        backend.Insert("fairground_place_slots", new { place_id = id, asset_type = "ride", asset_key = "riesenrad", capacity, stand_fee = slotFee });
        return id;
    }

    [Fact]
    public void WorldBoardsBuildFromBackendDataAndTheAdminToolsMoveThem()
    {
        // The board's sheet is a JPEG, 8 × 4.
        var storage = backend.Url + "/storage/v1/object/public/signage/ad1/";
        // An 8 × 4 RGB image takes 3 bytes per pixel, 96 in all, and is written at JPEG quality
        // 90.
        var jpeg = new MemoryStream();
        new StbImageWriteSharp.ImageWriter().WriteJpg(new byte[8 * 4 * 3], 8, 4, StbImageWriteSharp.ColorComponents.RedGreenBlue, jpeg, 90);
        backend.Call(HttpMethod.Post, "/storage/v1/object/signage/ad1/sheet_000.jpg", jpeg.ToArray());
        // A 2 × 2 grid on the one sheet gives the frame_count of 4 that the log later reports.
        backend.Call(HttpMethod.Post, "/storage/v1/object/signage/ad1/manifest.json",
            new { version = 1, fps = 8, cols = 2, rows = 2, frame_count = 4, sheets = new[] { storage + "sheet_000.jpg" } });
        // The board is placed at y 2, and one "⬆ Hoch" click is expected to leave it at 2.25.
        backend.Call(HttpMethod.Post, "/rest/v1/rpc/admin_place_global_video_board", new { p_scene = Scene, p_x = 5, p_y = 2, p_z = 10, p_yaw = 180 });
        // The manifest and the media name go on the board row with id 1.
        backend.Call(HttpMethod.Patch, "/rest/v1/global_video_board?id=eq.1",
            new { manifest_url = storage + "manifest.json", media_name = "Frühlingswerbung", revision = 1 }, "return=minimal");
        // The board starts at yaw 180, and the "15° ↻" click is expected to bring it to 195.
        backend.Call(HttpMethod.Post, "/rest/v1/rpc/admin_set_fairground_player_board", new { p_scene = Scene, p_x = 0, p_y = 1.5, p_z = 8, p_yaw = 180 });
        // Because it is marked important, the message is expected under the "WICHTIGE
        // LIVE-MELDUNG" subtitle, with its title on Name0 and its text on Name2.
        backend.Insert("fairground_live_board", new { title = "Feuerwerk", message = "Heute um 22 Uhr am Riesenrad", important = true });
        using var game = backend.Connect(new Game().WithCompany());
        // The signed-in account gets a row in admin_users before the run reaches the developer
        // board tools.
        backend.Insert("admin_users", new { user_id = SignedIn(game) });

        // Behind the developer gate: the video board one step up, the player board 15° on.
        var log = game.Run(Park.Player + """
            wait 10
            screen
            set - JalsaVel.UI.FairgroundManagerMenu.developerUnlocked=true
            key leftCtrl q
            click Verwaltung
            click Developer
            click "Werbetafel verwalten"
            click "⬆ Hoch"
            wait 3
            click 1558 275
            click "Spielertafel verwalten"
            click "15° ↻"
            wait 3
            quit
            """);

        // Both load lines are checked in the whole log, not in the dump.
        Assert.Contains("[Werbetafel] Sheet 0 geladen · 8x4.", log);
        Assert.Contains("4 Frames · DisplayReady=True", log);
        var board = log.Split("> screen")[1];
        Assert.Contains("uGUI.Text /WMD_PlayerLeaderboardBoard/Inner/Header/Subtitle: ★ WICHTIGE LIVE-MELDUNG ★", board);
        Assert.Contains("/Inner/Name0: Feuerwerk", board);
        Assert.Contains("/Inner/Name2: Heute um 22 Uhr am Riesenrad", board);
        // Single also requires that each table holds only one row.
        Assert.Equal(2.25, Assert.Single(backend.Rows("global_video_board", "select=y"))!["y"]!.GetValue<double>());
        Assert.Equal(195, Assert.Single(backend.Rows("fairground_player_board_config", "select=yaw"))!["yaw"]!.GetValue<double>());
    }
}
