/*
 * Drives the running game through scripted sessions and checks the business features against the
 * log, the on-screen text and the JSON files the game saves. Each test seeds save files, runs a
 * script of spawns, waits, clicks and `screen` dumps, then splits the log at "> screen" so that
 * index n holds the text printed after the n-th dump. `WithCornStand` and `CornStall` work as a
 * pair: the files describe a stand whose id must match the spawned object's name and position. The
 * delivery test runs two sessions and ages the saved due times between them.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Food stands, gastro sales, game booths, deliveries and construction, visitor demand and the stage.</summary>
public sealed class BusinessJobTests(Backend backend) : IClassFixture<Backend>
{
    /// <summary>The corn stand as the game lays it out: the stall under ---Stalls--- with its counter employee.</summary>
    internal const string CornStall = """
        spawn ---Stalls---/MaisStand position=478.8,5.1,-94.2
        spawn ---Stalls---/MaisStand/Employee Store_Employee

        """;

    /// <summary>The corn stand as an earlier session left it: bought, counter open, stock as given, a salesman hired today.</summary>
    internal static Game WithCornStand(Game game, int cobs = 280)
    {
        // The id is the object name followed by X, Y and Z to two decimals, matching the position
        // spawned in `CornStall`, so the saved record attaches to that stall.
        const string id = "MaisStand|478.80|5.10|-94.20";
        game.Write("food_stands.json", new { Stands = new[] { new { Id = id, ObjectName = "MaisStand", Category = "Grill",
            X = 478.8, Y = 5.1, Z = -94.2, Owned = true, CounterOpen = true, Inventory = new[] { new { Name = "Maiskolben", Current = cobs },
            new { Name = "Butter", Current = 48 }, new { Name = "Salz", Current = 100 }, new { Name = "Holzkohle", Current = 100 } } } } });
        // A last wage day of today marks the wage as already settled, so starting the session
        // charges nothing; older dates are charged on the next update.
        game.Write("gastro_employees.json", new { Employees = new[] { new { StandId = id, Name = "Lisa", Level = "Verkäufer", DailyWage = 75,
            LastWageDay = DateTime.Now.ToString("yyyy-MM-dd") } } });
        return game;
    }

    [Fact]
    public void FoodStandIsBoughtStaffedOpenedAndSold()
    {
        using var game = new Game().WithCompany();
        var log = game.Run(Park.Player + """
            spawn ---Stalls---/Schwenkgrill position=496.6,5.1,-49.3
            spawn ---Stalls---/Schwenkgrill/Employee Store_Employee
            spawn Peeps Peep_Controller
            set - Il2Cpp.Peep_Controller.Instance=@/Peeps
            wait 7
            key leftCtrl q
            click Gastronomie
            click Kaufen · 177
            click Lager & Großmarkt
            click Profi
            click Tresen öffnen
            wait 1
            screen
            call ---Stalls---/Schwenkgrill/Employee Il2Cpp.Store_Employee.on
            click Mitarbeiter entlassen
            wait 1
            call ---Stalls---/Schwenkgrill/Employee Il2Cpp.Store_Employee.on
            click Verkaufen ·
            click Verkauf bestätigen
            frames 2
            screen
            quit
            """);

        // The sale price is half the purchase: 177500.00 / 2 = 88750.00, as asserted further down.
        Assert.Contains("[Gastronomie] Gekauft: Schwenkgrill (Grill) für 177500.00 €", log);
        // Only the first dump, taken while the counter is open and before the employee is called,
        // is examined here.
        var open = StartTests.Between(log, "> screen", "> call");
        Assert.Contains("Wartet auf Besucher · 7.50 € je Portion", open);
        Assert.Contains("Tresen schließen", open);
        Assert.Matches(@"Mitarbeiter: \w+ · Profi · Zufriedenheit 100 %", open);
        Assert.Contains("Lohn 120 €/Tag", open);
        // The first `call` of `on` prints True while the employee is still hired.
        Assert.Contains("= True\n", log);
        // Searching only from the dismissal onward makes sure the False comes from the second
        // call, after the firing.
        Assert.Contains("= False\n", log[log.IndexOf("Mitarbeiter entlassen", StringComparison.Ordinal)..]);
        Assert.Contains("[Gastronomie] Verkauft: Schwenkgrill für 88750.00 €", log);
        // Index 2 is the dump taken after the sale, when no stand of the six is owned.
        Assert.Contains("] 0 / 6\n", log.Split("> screen")[2]);
        var stand = game.Read("food_stands.json")["Stands"]!.AsArray().Single(s => s!["ObjectName"]!.GetValue<string>() == "Schwenkgrill")!;
        Assert.False(stand["Owned"]!.GetValue<bool>());
        Assert.Empty(game.Read("gastro_employees.json")["Employees"]!.AsArray());
    }

    [Fact]
    public void AVisitorWalksToTheOpenStandAndPaysIntoItsTillWhichIsCollected()
    {
        // The stand starts with 280 cobs and an open counter, so a visitor can be served without
        // buying anything first.
        using var game = WithCornStand(new Game().WithCompany());
        // The player is moved next to the stall, and a single moving visitor is registered as the
        // controller's whole visitor list.
        var log = game.Run(Park.Player + CornStall + """
            set /Human_Male Transform.position=479,5.1,-93
            spawn Peeps Peep_Controller
            set - Il2Cpp.Peep_Controller.Instance=@/Peeps
            spawn Peeps/Peep_1 Peep Peep_Moving position=470,5.1,-90
            set Peeps/Peep_1 Il2Cpp.Peep.Peep_Moving=@/Peeps/Peep_1
            set Peeps Il2Cpp.Peep_Controller.peepList=@/Peeps/Peep_1
            wait 8
            key leftCtrl q
            click Gastronomie
            click Lager & Großmarkt
            frames 2
            screen
            click Geld einsammeln
            frames 2
            screen
            quit
            """);

        var served = log.Split("> screen")[1];
        Assert.Contains("Kasse: 3.50 €", served);
        Assert.Contains("Heute: 1 Verkäufe · 3.50 € Umsatz", served);
        // One portion drew 1.5 cobs from the stock: 280 − 1.5 = 278.5.
        Assert.Contains("278.5 / 280 Stk.", served);
        var collected = log.Split("> screen")[2];
        Assert.Contains("MaisStand: 3.50 € aus der Kasse eingesammelt.", collected);
        Assert.Contains("Kasse: 0.00 €", collected);
        // The collected 3.50 from the till is added to the balance, giving 530,000.00 + 3.50.
        Assert.Contains("530,003.50 €", collected);
    }

    [Fact]
    public void BoothRoundsBookIntoTheBoothTillWhichIsCollected()
    {
        using var game = new Game().WithCompany();
        // The score_Finish flag goes true, false, true, so the booth sees two separate finished
        // rounds.
        var log = game.Run(Park.Player + """
            spawn ---Stalls---/Boxautomat/Machine Box_Machine_Controller position=1,0,0
            wait 3
            key leftCtrl q
            click Spielbuden
            frames 2
            click 864 422
            frames 2
            set ---Stalls---/Boxautomat/Machine Il2Cpp.Box_Machine_Controller.Score=87
            set ---Stalls---/Boxautomat/Machine Il2Cpp.Box_Machine_Controller.score_Finish=true
            frames 2
            set ---Stalls---/Boxautomat/Machine Il2Cpp.Box_Machine_Controller.score_Finish=false
            frames 2
            set ---Stalls---/Boxautomat/Machine Il2Cpp.Box_Machine_Controller.score_Finish=true
            frames 2
            screen
            click Einsammeln
            frames 2
            screen
            quit
            """);

        Assert.Contains("Boxautomat gekauft und geöffnet.", log);
        // Each finished round logs one "Boxautomat Instanz" line, so two rounds give two
        // occurrences.
        Assert.Equal(2, log.Split("Boxautomat Instanz").Length - 1);
        var played = log.Split("> screen")[1];
        // Two plays at 3.00 give 6.00 in sales; subtracting 1.10 in costs leaves 4.90 in profit.
        Assert.Contains("Gekauft: 1/6 · Tagesumsatz: 6.00 € · Tagesgewinn: 4.90 €", played);
        Assert.Contains("Spiele 2 · Kasse 4.90 €", played);
        Assert.Contains("Boxautomat: 4.90 € aus der Kasse eingesammelt.", log.Split("> screen")[2]);
        var booth = game.Read("game_booths.json")["Booths"]![0]!;
        Assert.Equal(87, booth["BestScore"]!.GetValue<int>());
        // Costs are 0.55 per play: two plays give 1.10.
        Assert.Equal(1.10m, booth["CostsToday"]!.GetValue<decimal>());
    }

    [Fact]
    public void BoothFiguresAreSyncedToTheCloud()
    {
        // Connecting to the test backend lets the session sync, and the rows it writes can be read
        // back afterwards.
        using var game = backend.Connect(new Game().WithCompany());
        // The booth starts bought and open, so a single finished round counts as a paid play.
        game.Write("game_booths.json", new { Booths = new[] { new { Id = "box_machine", Owned = true, Open = true } } });
        // The 40 seconds after the round leave time for the cloud sync to run before the game
        // quits.
        var log = game.Run(Park.Player + """
            spawn ---Stalls---/Boxautomat/Machine Box_Machine_Controller position=1,0,0
            wait 10
            set ---Stalls---/Boxautomat/Machine Il2Cpp.Box_Machine_Controller.score_Finish=true
            wait 40
            quit
            """);

        Assert.Contains("[Spielbuden/Cloud] 6 Buden und Tageswerte synchronisiert.", log);
        var uid = game.Read("online_session.json")["UserId"]!.GetValue<string>();
        var booth = Assert.Single(backend.Rows("game_booths", "select=*&owned=eq.true&user_id=eq." + uid))!;
        // One play gives a total of one play and 3.00 in income.
        Assert.Equal(("box_machine", 1, 3m), (booth["booth_id"]!.GetValue<string>(), booth["plays_total"]!.GetValue<int>(), booth["income_total"]!.GetValue<decimal>()));
        var day = Assert.Single(backend.Rows("game_booth_daily_stats", "select=*&booth_id=eq.box_machine&user_id=eq." + uid))!;
        // 3.00 in income minus 0.55 in costs per play gives 2.45.
        Assert.Equal(2.45m, day["profit"]!.GetValue<decimal>());
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), day["statistics_day"]!.GetValue<string>());
    }

    [Fact]
    public void DeliveryAndConstructionArriveOnceTheirMinutesHavePassed()
    {
        // Starting with 100 cobs makes the arrival of the 60-cob pack visible as 100 → 160.
        using var game = WithCornStand(new Game().WithCompany(), cobs: 100);
        // One-minute delivery and base build times keep the waits short, and the market file fixes
        // every ride factor at 1.
        game.Write("settings.json", new { EconomyModeEnabled = true, EnableDeliveries = true, DeliveryTimeMinutes = 1,
            EnableConstructionTimes = true, BaseConstructionTimeMinutes = 1 });
        game.Write("ride_market.json", new { MarketDate = DateTime.Today.ToString("yyyy-MM-dd"),
            Factors = JalsaVel.Core.RidePriceCatalog.GetSupportedRides().ToDictionary(r => r.Name, _ => 1m) });
        var ordered = game.Run(Park.Player + """
            spawn ---Ride---/Spiegel_Carbinet/Geldkassette position=1,0,0
            wait 8
            key leftCtrl q
            click Fahrgeschäft kaufen
            click Kauf bestätigen
            frames 2
            screen
            click Gastronomie
            click Lager & Großmarkt
            click Kaufen · 145
            frames 2
            screen
            wait 30
            screen
            quit
            """);

        // With a one-minute base, 19 minutes means 18 minutes were added for the ride's price.
        Assert.Contains("🏗 Spiegelkabinett wird gebaut · Fertig in 19 Min.", ordered.Split("> screen")[1]);
        Assert.Contains("🎙 Parkdurchsage: Spiegelkabinett wird aufgebaut.", ordered.Split("> screen")[1]);
        Assert.Contains("Ankunft in ungefähr 1 Minuten.", ordered.Split("> screen")[2]);
        Assert.Contains("[Lieferung] MaisStand: Maiskolben +60 Stk., ETA 1 Min.", ordered);
        var waiting = ordered.Split("> screen")[3];
        // The ordered cobs are not stocked yet: the count stays at 100 while the delivery is
        // pending.
        Assert.Contains("100 / 280 Stk.", waiting);
        Assert.Contains("Lieferungen unterwegs: 1", waiting);
        // Thirty seconds of game time do not finish the build, because the due time is measured on
        // the wall clock.
        Assert.DoesNotContain("Bau abgeschlossen", ordered);

        // `wait` moves the game's clock; these managers read the wall clock (UTC due times in their files), so the
        // minutes pass between the sessions, as when the game is closed.
        Age(game, "deliveries.json", d => d["Deliveries"]![0]!, "DueUtcTicks");
        // Projects is an object keyed by ride name, so the aged value is that ride's due time
        // itself.
        Age(game, "construction.json", d => d["Projects"]!, "Spiegelkabinett");
        var arrived = game.Run(Park.Player + "wait 1\nscreen\nkey leftCtrl q\nclick Gastronomie\nclick Lager & Großmarkt\nframes 2\nscreen\nquit");

        // Index 2 is the dump taken with the stock screen open in the second session.
        var screen = arrived.Split("> screen")[2];
        Assert.Contains("LIEFERUNG ANGEKOMMEN", screen);
        Assert.Contains("MaisStand: Maiskolben +60 Stk.", screen);
        Assert.Contains("160 / 280 Stk.", screen);
        Assert.Contains("✅ Bau abgeschlossen · Spiegelkabinett ist jetzt betriebsbereit", screen);
        Assert.Contains("🎙 Parkdurchsage: Die Lieferung für MaisStand ist eingetroffen.", arrived.Split("> screen")[1]);
        Assert.Contains("🎙 Parkdurchsage: Spiegelkabinett ist ab sofort geöffnet.", arrived.Split("> screen")[1]);
        // A delivered order is removed from the file, not kept as done.
        Assert.Empty(game.Read("deliveries.json")["Deliveries"]!.AsArray());
    }

    /// <summary>
    /// Sets the value at `key` on the node chosen by `holder` to one tick before now, so the saved
    /// due time has already passed when the next session loads it.
    /// </summary>
    private static void Age(Game game, string file, Func<JsonNode, JsonNode> holder, string key)
    {
        var data = game.Read(file);
        holder(data)[key] = DateTime.UtcNow.Ticks - 1;
        game.Write(file, data.ToJsonString());
    }

    [Fact]
    public void VisitorDemandStageDjAndStageVisitorsAreCounted()
    {
        using var game = new Game().WithCompany();
        // Marking the stage as owned lets the stage logic run.
        game.Write("ride_ownership.json", """{"OwnedRides":{"Bühne":true}}""");
        // Three visitors have the stage as their point of interest, but one of them stands far off
        // at 200,0,200; the one at 100,0,95 is headed for Riesenrad.
        var log = game.Run("""
            scene Altwalder_Kirmes 2
            spawn Peeps Peep_Controller Current_Peeps=225
            set - Il2Cpp.Peep_Controller.Instance=@/Peeps
            spawn ---Stalls---/Stage position=100,0,100
            spawn ---Stalls---/Stage/Controls/DJ/DJ_Rights_Controller position=100,1,105
            spawn ---Stalls---/Stage/Controls/DJ/DJ_Seating position=100,1,104
            spawn ---Stalls---/Stage/Controls/DJ/DJ_Seating/Human_Male
            spawn Peeps/Peep_1 Peep PoI_Name=Stage position=100,0,90
            spawn Peeps/Peep_2 Peep PoI_Name=Stage position=110,0,95
            spawn Peeps/Peep_3 Peep PoI_Name=Riesenrad position=100,0,95
            spawn Peeps/Peep_4 Peep PoI_Name=Stage position=200,0,200
            wait 12
            key leftCtrl q
            click Mein Platz
            frames 2
            screen
            quit
            """);

        // The DJ counts as found because the Human_Male is spawned under DJ_Seating.
        Assert.Contains("[Bühne] DJ-BETRIEB GESTARTET · Erkennung=PARENT.", log);
        // Only the two nearby stage visitors count as StagePeeps, while the cache holds all four.
        Assert.Contains("[STAGE-PEEP] DJ_ACTIVE · StagePeeps=2 · Cache=4", log);
        var overview = log.Split("> screen")[1];
        // The count shown is the controller's Current_Peeps of 225, not the four spawned visitors.
        Assert.Contains("] 225\n", overview);
        // The doubled backslash matches a literal backslash-n in the dumped label; 225 visitors
        // give x0.75 on the demand curve.
        Assert.Contains("GUT BESUCHT\\nUmsatzfaktor x0.75", overview);
    }
}
