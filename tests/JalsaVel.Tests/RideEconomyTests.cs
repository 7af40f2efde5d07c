/*
 * Runs the running game on an owned Break Dance in the park scene. Each test writes JSON into a
 * company's user data, drives the menu opened by Ctrl+Q with a script, and checks the dumped
 * screens, the log and the saved files. Some tests connect to a backend fixture and also check its
 * rows. Run can be called twice on one game, and files written by the first run stay for the
 * second.
 */
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Operating costs, inspection, maintenance, market, visual shutdown, the figure tabs,
/// achievements, level and tasks, developer tools; each run on an owned Break Dance in the park scene.</summary>
public sealed class RideEconomyTests(Backend backend) : IClassFixture<Backend>
{
    /// <summary>The park (Park.cs) with the player and the Break Dance, its ride started.</summary>
    private const string Ride = Park.Player + Park.Breakdance + "set /---Ride---/Breakdance/Ride_Controller Ride_Controller.Ride_Started=true\n";

    /// <summary>A company that owns the Break Dance.</summary>
    private static Game OwnedRide()
    {
        var game = new Game().WithCompany();
        // Ownership is saved before the run, so the game starts with the ride already owned.
        game.Write("ride_ownership.json", new { OwnedRides = new Dictionary<string, bool> { ["Break Dance"] = true } });
        return game;
    }

    private static Dictionary<string, decimal> BreakDance(decimal condition) => new() { ["Break Dance"] = condition };

    /// <summary>
    /// Index 1 is the first dump, since index 0 is the text before it.
    /// </summary>
    private static string Screen(string log, int index) => log.Split("> screen")[index];

    [Fact]
    public void RunningRideIsBilledElectricityAndInsuranceShownInFinance()
    {
        using var game = OwnedRide();
        // At 3590 pending seconds, ten more seconds of running complete one billed hour.
        game.Write("ride_operating_costs.json", new { PendingSeconds = 3590 });

        var log = game.Run(Ride + "wait 65\nkey leftCtrl q\nframes 2\nclick Unternehmen\nclick Finanzen\nframes 1\nscreen\nquit");

        var costs = game.Read("ride_operating_costs.json");
        var electricity = costs["ElectricityPaid"]!.GetValue<decimal>();
        // Electricity was charged for the running ride, and the ride wore below 100.
        Assert.True(electricity > 3.4m, log);
        Assert.True(costs["RideCondition"]!["Break Dance"]!.GetValue<decimal>() < 100m);
        Assert.Equal(1, costs["BilledHours"]!.GetValue<int>());
        var finance = Screen(log, 1);
        // Amounts are formatted with a comma for thousands and a dot for decimals, as N2 gives
        // here.
        Assert.Contains($"{electricity:N2} €", finance);
        // 55 €/h for the Break Dance, less the 5 % that "Alle Fahrgeschäfte" (all detected rides owned) gives.
        Assert.Contains("52.25 €", finance);
        // The total shown is electricity plus the 52.25 € insurance.
        Assert.Contains($"{electricity + 52.25m:N2} €", finance);
    }

    [Fact]
    public void InspectionClosesAWornRideWithPopupAndNewspaperAndRepairReopensIt()
    {
        using var game = backend.Connect(OwnedRide());
        // Seven billed hours and a 39 % condition let the inspection run and close the ride in the
        // first few seconds.
        game.Write("ride_operating_costs.json", new { BilledHours = 7, RideCondition = BreakDance(39m) });

        var log = game.Run(Ride + """
            wait 5
            key leftCtrl q
            frames 2
            screen
            click Reparieren
            wait 20
            quit
            """);

        var closed = Screen(log, 1);
        Assert.Contains("SICHERHEITSPRÜFUNG", closed);
        // The condition is shown with one decimal.
        Assert.Contains("NICHT BESTANDEN: Break Dance (39.0 %) – stillgelegt", closed);
        Assert.Contains("TÜV-Sperre", closed);
        Assert.Contains("[TÜV] Break Dance nach Reparatur wieder freigegeben.", log);
        // After the repair the saved closed flag for the ride is false again.
        Assert.False(game.Read("ride_inspection.json")["ClosedRides"]!["Break Dance"]!.GetValue<bool>());
        // The failed inspection also writes a newspaper event row to the backend.
        Assert.NotEmpty(backend.Rows("newspaper_events", "select=*&event_type=eq.tuv_failed&ride_name=eq.Break%20Dance"));
    }

    [Fact]
    public void MaintenanceTabServicesOverhaulsBuysPartsManagesStaffAndTrainsDiagnosis()
    {
        using var game = OwnedRide();

        var log = game.Run(Ride + """
            key leftCtrl q
            frames 2
            click Geschäfte
            click Wartung
            click Wartung ausführen
            click Überholen
            click Ersatzteillager
            click Kaufen · 180
            click Personal
            click Mitarbeiter einstellen
            click Techniker einstellen
            click Mitarbeiter entlassen
            click Diagnose
            click Diagnosefall starten
            click Sensor prüfen
            click Motorschutz prüfen
            click Steuerung neu starten
            click Steckverbindung prüfen
            click Not-Aus-Kreis prüfen
            frames 1
            screen
            quit
            """);

        // The log lines give the cost of each maintenance step; the overhaul's price is left
        // unchecked.
        Assert.Contains("[Wartung] Break Dance: Elektrik/Beleuchtung für 1500.00 € abgeschlossen.", log);
        Assert.Contains("[Wartung] Break Dance: Generalüberholung für", log);
        Assert.Contains("Sicherungen +10 Stk. für 180.00 €", log);
        var staff = game.Read("ride_employees.json")["Employees"]!.AsArray();
        // After hiring an operator and a technician and then dismissing one, only the technician
        // is left.
        Assert.Equal("Techniker", Assert.Single(staff)!["Role"]!.GetValue<string>());
        // One of the five tried actions solved the case, and no technician was called.
        Assert.Contains("Selbst gelöst: 1 · Techniker gerufen: 0", Screen(log, 1));
    }

    [Fact]
    public void MarketTabShowsTodaysPricesAndTrends()
    {
        using var game = OwnedRide();
        // All twelve rides get a factor of 1, except the two changed below.
        var factors = new[] { "Break Dance", "Bühne", "Explosion", "FunHouse", "Musik Express", "Pinball", "Riesenrad",
                              "Rotator", "Spiegelkabinett", "StarLight", "Teufelstanz", "Turaka" }.ToDictionary(x => x, _ => 1m);
        factors["Break Dance"] = 0.85m;
        factors["Explosion"] = 1.2m;
        game.Write("ride_market.json", new { MarketDate = DateTime.Today.ToString("yyyy-MM-dd"), Factors = factors });

        var log = game.Run(Ride + "key leftCtrl q\nframes 2\nclick Unternehmen\nclick Fahrzeugmarkt\nframes 1\nscreen\nquit");

        var market = Screen(log, 1);
        // 1,500,000 × 0.85 = 1,275,000.
        Assert.Contains("Heute: 1,275,000 €", market);
        // The Break Dance is 225,000 € or 15 % below base, which shows as GÜNSTIG and as a market
        // news line.
        Assert.Contains("-225,000 € · -15.0 % · GÜNSTIG", market);
        Assert.Contains("Marktnews: Break Dance heute im Sonderangebot!", market);
        // +130,000 is 20 % of the Explosion's base, so its base is 650,000.
        Assert.Contains("+130,000 € · +20.0 % · TEUER", market);
    }

    [Fact]
    public void ClosedRideGoesDarkAndSilentAndGetsItsOwnStatesBackWhenReopened()
    {
        using var game = OwnedRide();
        game.Write("ride_operating_costs.json", new { RideCondition = BreakDance(39m) });

        // Prints the four lights, audio and particle flags, each as a "= " line in the log.
        const string Probe = """
            call /---Ride---/Breakdance/Lamp Light.enabled
            call /---Ride---/Breakdance/Spare Light.enabled
            call /---Ride---/Breakdance/Music AudioSource.enabled
            call /---Ride---/Breakdance/Sparks ParticleSystem.isPlaying

            """;
        // The spare light starts disabled, so the reopened ride must restore its own state rather
        // than switch everything on.
        var log = game.Run(Ride + """
            spawn ---Ride---/Breakdance/Lamp Light
            spawn ---Ride---/Breakdance/Spare Light Light.enabled=false
            spawn ---Ride---/Breakdance/Music AudioSource
            spawn ---Ride---/Breakdance/Sparks ParticleSystem
            wait 5

            """ + Probe + "key leftCtrl q\nframes 2\nclick Reparieren\nkey escape\nwait 2\n" + Probe + "quit");

        // Only the call results start with "= ", in the order the two probes ran.
        var values = log.Split('\n').Where(l => l.StartsWith("= ")).Select(l => l[2..].Trim()).ToList();
        // Closed, all four are off. Reopened, the lamp, music and sparks come back, and the spare
        // light stays off as it started.
        Assert.Equal(["False", "False", "False", "False", "True", "False", "True", "True"], values);
        Assert.Contains("[RideVisualShutdown] Break Dance: STILLGELEGT", log);
    }

    [Fact]
    public void OverviewParkMapFinanceAndStatisticsShowTheKeptFigures()
    {
        using var game = OwnedRide();
        // Income is 1,200 + 300 and expenses are 40 + 60 + 100.
        game.Write("economy_statistics.json", new { CashierIncome = 1200m, GastronomyIncome = 300m, ElectricityExpenses = 40m,
                                                    InsuranceExpenses = 60m, RepairExpenses = 100m, SaleCount = 12 });
        game.Write("ride_operating_costs.json", new { RideCondition = BreakDance(87.5m) });

        var log = game.Run(Ride + """
            wait 6
            key leftCtrl q
            frames 2
            click Mein Platz
            screen
            click Reisen
            click Parkkarte
            screen
            click Unternehmen
            click Finanzen
            screen
            click Mein Platz
            click Statistiken
            screen
            quit
            """);

        // 785,000 € cash after the first achievements, plus the Break Dance's 1,500,000 €.
        Assert.Contains("Unternehmenswert 2,285,000 €", Screen(log, 1));
        var map = Screen(log, 2);
        // The ride shows as closed and has no employee.
        Assert.Contains("Status: GESCHLOSSEN · kein Mitarbeiter", map);
        Assert.Contains("TÜV/Zustand: 87.5 %", map);
        var finance = Screen(log, 3);
        // 200.00 € is the sum of the three expense kinds, and 1,300.00 € is the 1,500 € income
        // less those 200 €.
        Assert.Contains("200.00 €", finance);
        Assert.Contains("1,300.00 €", finance);
        var statistics = Screen(log, 4);
        Assert.Contains("Verkäufe", statistics);
        // The sale count is shown as 12.
        Assert.Contains("] 12\n", statistics);
        Assert.Contains("Gekaufte Fahrgeschäfte", statistics);
        // One of one detected rides is owned.
        Assert.Contains("] 1 / 1\n", statistics);
    }

    [Fact]
    public void AchievementsPayRewardsGrantDiscountsAndShowPopupAndTab()
    {
        using var game = OwnedRide();

        // The first dump, two frames after start, catches the popup before it closes.
        var log = game.Run(Ride + "frames 2\nscreen\nwait 6\nkey leftCtrl q\nframes 2\nclick Mein Platz\nclick Erfolge\nframes 1\nscreen\nquit");

        var popup = Screen(log, 1);
        Assert.Contains("ERFOLG FREIGESCHALTET!", popup);
        Assert.Contains("BRONZE Erste 10.000 €", popup);
        Assert.Contains("Belohnung: +5,000.00 €", popup);
        var tab = Screen(log, 2);
        // Four of forty achievements are unlocked.
        Assert.Contains("4 / 40", tab);
        Assert.Contains("Aktiver Titel: Kirmeskönig", tab);
        // The owned-ride achievements give a 5 % insurance discount.
        Assert.Contains("Versicherung -5 %", tab);
        // Start balance 500,000 plus 5,000 + 25,000 (wealth), 5,000 + 250,000 (owned rides).
        Assert.Equal(785_000m, game.Read("money.json")["Balance"]!.GetValue<decimal>());
    }

    [Fact]
    public void RepairsEarnXpAndCompleteTheWeeklyTaskWhichLevelsUp()
    {
        using var game = OwnedRide();
        var now = DateTime.UtcNow;
        // The daily and weekly keys are current, so the saved 240 XP and four repairs are kept.
        game.Write("progression_tasks.json", new { Xp = 240, WeeklyRepairs = 4, DailyKey = now.ToString("yyyy-MM-dd"),
                                                   WeeklyKey = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd") });
        // At 50 % condition a repair is possible.
        game.Write("ride_operating_costs.json", new { RideCondition = BreakDance(50m) });

        var log = game.Run(Ride + """
            wait 6
            key leftCtrl q
            frames 2
            click Reparieren
            wait 6
            click Mein Platz
            click Level & Aufgaben
            click ▶
            frames 1
            screen
            quit
            """);

        // 240 XP, +25 for the repair, +750 for the weekly task.
        var tasks = Screen(log, 1);
        Assert.Contains("LEVEL 3", tasks);
        // 240 + 25 + 750 = 1,015 XP, which is level 3.
        Assert.Contains("1,015 XP · nächste Stufe bei 2,250 XP", tasks);
        Assert.Contains("✓ +750 XP", tasks);
    }

    [Fact]
    public void DeveloperToolsCloseRepairScanAndSaveASearchPoint()
    {
        using var game = backend.Connect(OwnedRide());
        // The first run creates the online session whose user id is then made an admin.
        game.Run(Ride + "wait 30\nquit");
        backend.Insert("admin_users", new { user_id = game.Read("online_session.json")["UserId"]!.GetValue<string>() });

        // The developer menu is unlocked by setting the static field before the menu opens.
        var log = game.Run(Ride + """
            set - JalsaVel.UI.FairgroundManagerMenu.developerUnlocked=true
            wait 5
            key leftCtrl q
            frames 2
            click Verwaltung
            click Developer
            click TÜV auf 39 %
            frames 1
            screen
            click Alle Fahrgeschäfte reparieren
            wait 1
            click Ride-/Laufgeschäft-Scanner
            frames 1
            screen
            click Suchaktion verwalten
            frames 2
            click Fundort HIER speichern
            wait 20
            quit
            """);

        // Setting the condition to 39 % closes the ride.
        Assert.Contains("Status: STILLGELEGT", Screen(log, 1));
        var repaired = Screen(log, 2);
        Assert.Contains("Break Dance · 100.0 %", repaired);
        Assert.Contains("Status: AKTIV", repaired);
        // The scanner writes one RideScanner text file listing the ride's object paths.
        Assert.Contains("---Ride---/Breakdance/Kasse/Geldkassette", File.ReadAllText(Directory.GetFiles(game.UserData(), "RideScanner_*.txt").Single()));
        // The first saved point gets the name Fundort 1 and the current scene.
        var point = Assert.Single(backend.Rows("fairground_search_points", "select=*&name=eq.Fundort%201"));
        Assert.Equal("Altwalder_Kirmes 2", point!["scene"]!.GetValue<string>());
    }
}
