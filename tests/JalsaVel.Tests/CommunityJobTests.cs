/*
 * Drives whole online community flows through the game against the Backend fixture. These are the
 * rulebook gate before play, season score upload and ranking, the owner's tools for blocking
 * accounts and running events and search rounds, and community task progress with milestone and
 * level rewards. All tests in the class share one fixture, so each test seeds its own rows through
 * Insert or Call. It then connects a Game with a player and park name, runs a script, and reads
 * both the log and the backend tables. Uid returns the user id that connecting saved in
 * online_session.json, which keys those table queries.
 */
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Rulebook, season competition, owner moderation, the community half of the tasks: the start against the
/// backend stand-in.</summary>
public sealed class CommunityJobTests(Backend backend) : IClassFixture<Backend>
{
    private const string Scene = "scene Altwalder_Kirmes 2\n";

    private static string Uid(Game game) => game.Read("online_session.json")["UserId"]!.GetValue<string>();

    /// <summary>
    /// The first click on REGELWERK AKZEPTIEREN happens while page 1 of 2 is showing, yet the log
    /// must record exactly one such click. So the button appears only on the last page, after
    /// WEITER. A second run on the same game must load the rulebook as already accepted and show no
    /// rulebook screen at the end.
    /// </summary>
    [Fact]
    public void PlayWaitsBehindTheRulebookUntilItIsAcceptedAndItStaysAccepted()
    {
        // Two paragraphs of 900 and 700 characters make two pages; accepting opens on the last one.
        backend.Insert("rulebook_settings", new { version = "2025-1", title = "REGELWERK 2025", content = new string('a', 900) + "\n\n" + new string('b', 700) });
        try
        {
            using var game = backend.Connect(new Game().WithCompany("Jan"), "Jan", "Janpark");
            var log = game.Run(Scene + """
                wait 5
                screen
                click "REGELWERK AKZEPTIEREN"
                click "WEITER →"
                click "REGELWERK AKZEPTIEREN"
                wait 5
                screen
                quit
                """);
            var again = game.Run(Scene + "wait 5\nscreen\nquit");

            // Splitting on "> screen" puts the first screen dump at index 1 and the second at
            // index 2.
            var screens = log.Split("> screen");
            Assert.Contains("] Version 2025-1 · Zustimmung erforderlich · Seite 1/2", screens[1]);
            Assert.DoesNotContain("KONTOSTAND", screens[1]);
            Assert.Equal(1, log.Split("[RegelwerkUI] Klick: REGELWERK AKZEPTIEREN").Length - 1);
            Assert.Contains("Regelwerk 2025-1 akzeptiert · Wirtschaftsmodus freigeschaltet.", screens[2]);
            Assert.Contains("KONTOSTAND", screens[2]);
            // Exactly one acceptance row is stored, holding the rulebook version and the player
            // name.
            var row = Assert.Single(backend.Rows("rulebook_acceptances", "select=rule_version,player_name&user_id=eq." + Uid(game)))!;
            Assert.Equal(("2025-1", "Jan"), (row["rule_version"]!.GetValue<string>(), row["player_name"]!.GetValue<string>()));
            Assert.Contains("[Regelwerk] Laden OK · Version='2025-1' · Accepted=True", again);
            Assert.DoesNotContain("REGELWERK", again[again.LastIndexOf("> screen", StringComparison.Ordinal)..]);

            // A rulebook that can't be loaded holds play too, with the error and the reload button.
            using var unreachable = new Game().WithCompany("Lea");
            // The server URL gets an extra path segment where nothing answers, so loading fails.
            // Play must stay blocked, showing the error and the reload button.
            unreachable.Write("online_config.json", new { Enabled = true, SupabaseUrl = backend.Url + "/nicht-da", PublishableKey = "test-key", PlayerName = "Lea", ParkName = "Leapark", ProfileLocked = true });
            var failed = unreachable.Run(Scene + "wait 5\nscreen\nquit");
            Assert.Contains("Verbindungsfehler:", failed);
            Assert.Contains("REGELWERK ERNEUT LADEN", failed);
            Assert.DoesNotContain("KONTOSTAND", failed);
        }
        finally
        {
            // Runs even when an assertion failed, so this active rulebook stops gating the other
            // tests that share the fixture.
            backend.Call(HttpMethod.Patch, "/rest/v1/rulebook_settings?version=eq.2025-1", new { active = false }, "return=minimal");
        }
    }

    /// <summary>
    /// Rows for the current UTC month (yyyy-MM) are seeded first: a rival with 99,999 season points
    /// but a showman score of only 10, and a player blocked through player_admin_controls.
    /// </summary>
    [Fact]
    public void SeasonScoresUploadAndTheRankingShowsThemWithoutBlockedPlayers()
    {
        var season = DateTime.UtcNow.ToString("yyyy-MM");
        backend.Insert("player_season_scores", new { user_id = Guid.NewGuid(), player_name = "Rivalin", park_name = "Rivalpark", season_key = season, season_score = 99999, schausteller_score = 10 });
        var blocked = Guid.NewGuid();
        backend.Insert("player_season_scores", new { user_id = blocked, player_name = "Gesperrter", park_name = "X", season_key = season, season_score = 5000, schausteller_score = 5000 });
        backend.Insert("player_admin_controls", new { user_id = blocked, online_blocked = true });
        using var game = backend.Connect(new Game().WithCompany("Ben"), "Ben", "Benpark");

        var log = game.Run(Scene + """
            wait 12
            key leftCtrl q
            click Community
            click Online
            click RANGLISTE
            click Aktualisieren
            wait 3
            screen
            click SCHAUSTELLER-SCORE
            wait 2
            screen
            quit
            """);

        // The game itself must have uploaded Ben's row, with his names and a season score above
        // zero.
        var own = Assert.Single(backend.Rows("player_season_scores", $"select=*&season_key=eq.{season}&user_id=eq.{Uid(game)}"))!;
        Assert.Equal(("Ben", "Benpark"), (own["player_name"]!.GetValue<string>(), own["park_name"]!.GetValue<string>()));
        Assert.True(own["season_score"]!.GetValue<int>() > 0);
        var screens = log.Split("> screen");
        // The rival leads the season list as rank 1 with 99,999 points. After switching to the
        // showman score, Ben must come before her. The blocked player never appears in either
        // list.
        Assert.Matches(@"\] 1\. GOLD\n.*\] Rivalin\n.*\n.*\] 99,999 P\n", screens[1]);
        Assert.Matches(@"\] Ben\n.*\] Benpark\n.*\] [\d,]+ P\n", screens[1]);
        Assert.True(screens[2].IndexOf("] Ben\n", StringComparison.Ordinal) < screens[2].IndexOf("] Rivalin\n", StringComparison.Ordinal));
        Assert.DoesNotContain("Gesperrter", log);
    }

    [Fact]
    public void TheOwnerBlocksAnAccountAndRunsAnEventAndASearchRound()
    {
        // Mia gets a session for her own account written into her save, plus a players row. The
        // owner's search then finds her, and the block lands on the same id her later run uses.
        // Three search points at x 0, 10 and 20 are added for the search round.
        using var mia = backend.Connect(new Game().WithCompany("Mia"), "Mia", "Miapark");
        var (miaId, refresh) = OnlineRuleTests.SignUp(backend);
        mia.Write("online_session.json", new { RefreshToken = refresh, UserId = miaId });
        backend.Insert("players", new { user_id = miaId, player_name = "Mia", park_name = "Miapark" });
        foreach (var x in new[] { 0, 10, 20 })
            backend.Call(HttpMethod.Post, "/rest/v1/rpc/admin_add_fairground_search_point", new { p_scene = "Altwalder_Kirmes 2", p_name = "Fundort", p_x = x, p_y = 0, p_z = 0 });
        using var owner = backend.Connect(new Game().WithCompany("Olaf"), "Olaf", "Olafpark");

        // Sign-in fields, search field and reason field are clicked at their boxes, then typed into.
        var log = owner.Run(Scene + $"""
            wait 3
            key leftCtrl q
            click Verwaltung
            click Online-Konten
            click 849 365
            type {Backend.OwnerEmail}
            click 849 425
            type {Backend.OwnerPassword}
            click "Als Admin anmelden"
            wait 3
            click 1068 339
            type Mia
            click Suchen
            wait 2
            screen
            click "Online sperren"
            click 1129 513
            type Betrug
            click Bestätigen
            wait 2
            screen
            click Events
            wait 2
            click Vorschau
            click "Jetzt starten"
            wait 2
            screen
            click "Vorzeitig beenden"
            click "Jetzt beenden"
            wait 2
            click Vape-Suche
            wait 2
            click "Kleine Runde"
            click "Jetzt starten"
            wait 3
            screen
            click "Runde beenden"
            click "Jetzt beenden"
            wait 3
            screen
            quit
            """);
        // Mia's run comes after the owner's, and within 20 seconds it must show the online block.
        var refused = mia.Run(Scene + "wait 20\nquit");

        var screens = log.Split("> screen");
        // Only the first eight characters of the id are shown, and exactly one active account
        // matches the search.
        Assert.Contains("] Aktiv · Mia · Miapark · " + miaId[..8], screens[1]);
        Assert.Single(screens[1].Split("] Aktiv · ").Skip(1));
        Assert.Contains("] Gesperrt · Mia · Miapark", screens[2]);
        // Two seconds after the start, the event countdown reads between 29:50 and 29:59.
        Assert.Contains("] Feierabendkirmes · noch 29:5", screens[3]);
        Assert.Matches(@"Vape-Suche · Runde #\d+ läuft", screens[4]);
        Assert.Contains("] Vape-Suche · keine aktive Runde", screens[5]);
        // Backend state after everything has ended: Mia's control row holds the block and the
        // typed reason, and both the event and the search campaign are inactive.
        var control = Assert.Single(backend.Rows("player_admin_controls", "select=*&user_id=eq." + miaId))!;
        Assert.Equal((true, "Betrug"), (control["online_blocked"]!.GetValue<bool>(), control["online_reason"]!.GetValue<string>()));
        Assert.False(Assert.Single(backend.Rows("events", "select=active&title=eq.Feierabendkirmes"))!["active"]!.GetValue<bool>());
        Assert.False(Assert.Single(backend.Rows("fairground_search_campaigns", "select=active"))!["active"]!.GetValue<bool>());
        Assert.Contains("ONLINE-SPERRE aktiv", refused);
    }

    /// <summary>
    /// The task's target is 8, and its full reward is 100 XP and 8 DP, so the 25 % milestone pays a
    /// quarter: 25 XP and 2 DP. The box machine is owned and open so its round counts. A starting
    /// XP of 25,000 must yield claims for levels 5 and 10 and ownership of the title_showman item.
    /// </summary>
    [Fact]
    public void CommunityProgressIsReportedAndMilestonesAndLevelRewardsAreClaimed()
    {
        backend.Insert("community_tasks", new { title = "Kirmes-Kasse", description = "Gemeinsam Umsatz machen", metric = "revenue", target_value = 8, reward_xp = 100, reward_dp = 8 });
        using var game = backend.Connect(new Game().WithCompany("Lea"), "Lea", "Leapark");
        game.Write("game_booths.json", new { Booths = new[] { new { Id = "box_machine", Owned = true, Open = true } } });
        game.Write("progression_tasks.json", new { Xp = 25000 });

        // One box machine round at 3 € earns 2 € net for the goal: 25 % of 8.
        var log = game.Run(Scene + """
            spawn Box_Machine Box_Machine_Controller
            wait 3
            set Box_Machine Box_Machine_Controller.score_Finish=true
            wait 15
            key leftCtrl q
            click "Mein Platz"
            click "Level & Aufgaben"
            frames 2
            screen
            click "25% abholen"
            wait 3
            screen
            quit
            """);

        var screens = log.Split("> screen");
        // The contribution sent has revenue 2 and zeros for visitors, rides and gastro, and the
        // backend stores that 2 as the user's amount.
        Assert.Contains("[Aufgaben] Community gesendet: Besucher=0, Umsatz=2, Fahrten=0, Gastro=0", log);
        Assert.Contains("] Dein Beitrag: 2 · Gesamt: 100 XP + 8 DP", screens[1]);
        Assert.Contains("] 25% ✓   50% ○   75% ○   100% ○", screens[2]);
        Assert.Contains("] Gemeinschaftsziel 25% · +25 XP · +2 DP", screens[2]);
        var uid = Uid(game);
        Assert.Equal(2, Assert.Single(backend.Rows("community_task_contributions", "select=amount&user_id=eq." + uid))!["amount"]!.GetValue<long>());
        Assert.Single(backend.Rows("progression_milestone_claims", "select=*&milestone=eq.25&user_id=eq." + uid));
        Assert.Equal(new[] { 5, 10 }, backend.Rows("level_reward_claims", "select=level&order=level.asc&user_id=eq." + uid).Select(r => r!["level"]!.GetValue<int>()));
        Assert.Single(backend.Rows("dp_shop_owned", "select=*&item_key=eq.title_showman&user_id=eq." + uid));
    }
}
