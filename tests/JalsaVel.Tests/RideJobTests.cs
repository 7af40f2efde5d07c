/*
 * Drives the game through script commands (wait, key, click, set, call, frames, screen, quit)
 * passed to Game.Run, then asserts on the returned log text, the JSON files the game wrote and,
 * where needed, backend rows. Each test first seeds user-data files such as ownership, till
 * income, settings or inspection state, then joins Park fragments with its own script steps.
 * Screens are located by slicing the log at "> screen" markers. Balances reads the HUD figure from
 * every screen in order, so a test can check that money moved by exactly the price, proceeds or
 * till amount.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Rides in the park scene, buying, selling, the till, income, RidePay and the ride locks.</summary>
public sealed class RideJobTests(Backend backend) : IClassFixture<Backend>
{
    /// <summary>
    /// The six-second wait lets the scene load and the rides be detected before Ctrl+Q opens the
    /// manager menu and the rides tab is clicked; every test that needs that tab puts this in front
    /// of its own steps.
    /// </summary>
    private const string OpenRides = "wait 6\nkey leftCtrl q\nclick Fahrgeschäfte\n";

    [Fact]
    public void RidesTabListsTheDetectedRidesWithStatusAndTill()
    {
        using var game = Offline();
        // Only Break Dance is owned, and its till holds 12.50 € from five sales, so with SkyShot
        // detected as Explosion the tab reports 1 of 2 rides bought.
        game.Write("ride_ownership.json", """{"OwnedRides":{"Break Dance":true}}""");
        game.Write("ride_income.json", """{"Rides":{"Break Dance":{"Cash":12.5,"Sales":5}}}""");
        var log = game.Run(Park.Player + Park.Breakdance + Park.SkyShot + OpenRides + "screen\nquit");

        Assert.Contains("Fahrgeschäft erkannt: Break Dance | Kaufanker=Seat_Pos_Operator", log);
        Assert.Contains("Fahrgeschäft erkannt: Explosion", log);
        // Slicing from the last screen marker keeps the assertions on the final rendered tab
        // rather than on earlier log lines that may contain the same words.
        var screen = log[log.LastIndexOf("> screen", StringComparison.Ordinal)..];
        Assert.Contains("Gekauft: 1 / 2", screen);
        Assert.Contains("Geschlossen · Verkaufserfassung pausiert   ·   Kasse 12.50 €", screen);
        Assert.Contains("Tickets 5 (KI 0)", screen);
        // The pattern requires the price line to follow the Explosion label; the market price may
        // carry any digit grouping, while the standard price must match exactly.
        Assert.Matches(@"Explosion\n.*Marktpreis [\d,]+ €   ·   Standardpreis 650,000 €", screen);
    }

    [Fact]
    public void BuyingTheNearestRidePaysStartsConstructionAndReportsToTheNewspaper()
    {
        // Connecting through the Backend fixture is needed here because the purchase has to
        // produce a newspaper_events row.
        using var game = backend.Connect(new Game().WithCompany());
        // The large start balance keeps the purchase from being refused for lack of money.
        game.Write("settings.json", new { StartBalance = 5_000_000m });
        var log = game.Run(Park.Player + Park.Breakdance + Park.SkyShot + OpenRides + """
            click Vor Ort kaufen
            screen
            click Kauf bestätigen
            screen
            wait 3
            screen
            wait 10
            quit
            """);

        // The price is read from the confirmation screen with its thousands commas; Money parses
        // it with the invariant culture.
        var price = Regex.Match(log, @"Kaufpreis: ([\d,.]+) €").Groups[1].Value;
        Assert.Contains("Label [730,465,460,30] Break Dance", log);
        Assert.Contains($"Gekauft: Break Dance für {Money(price):0.00} €", log);
        // The first two HUD balances come from the screens before and after confirming, so their
        // difference must equal the price exactly.
        var balances = Balances(log);
        Assert.Equal(balances[0] - Money(price), balances[1]);
        Assert.Contains("Break Dance gekauft – Bauauftrag gestartet", log);
        Assert.Contains("Im Aufbau   ·   Kasse 0.00 €", log);
        Assert.True(game.Read("ride_ownership.json")["OwnedRides"]!["Break Dance"]!.GetValue<bool>());
        // The construction end is stored as UTC ticks and must still lie in the future right after
        // the run.
        Assert.True(game.Read("construction.json")["Projects"]!["Break Dance"]!.GetValue<long>() > DateTime.UtcNow.Ticks);
        // Assert.Single requires exactly one ride_purchased row in the shared backend.
        var news = Assert.Single(backend.Rows("newspaper_events", "select=*&event_type=eq.ride_purchased"));
        Assert.Equal("Break Dance", news!["ride_name"]!.GetValue<string>());
    }

    [Fact]
    public void SellingAnOwnedRideCreditsHalfTheMarketPrice()
    {
        using var game = Offline();
        game.Write("ride_ownership.json", """{"OwnedRides":{"Break Dance":true}}""");
        // The two frames after confirming let the sale take effect before the second screen is
        // rendered.
        var log = game.Run(Park.Player + Park.Breakdance + OpenRides + "click Verkaufen\nscreen\nclick Verkauf bestätigen\nframes 2\nscreen\nquit");

        var proceeds = Money(Regex.Match(log, @"Verkaufserlös: ([\d,.]+) €").Groups[1].Value);
        var balances = Balances(log);
        // Only the balance change is checked against the proceeds shown on screen, from the first
        // screen to the last.
        Assert.Equal(balances[0] + proceeds, balances[^1]);
        Assert.Contains($"Break Dance verkauft: +{proceeds:0.00} €", log);
        // Once the ride is sold, the tab falls back to the hint for buying on site.
        Assert.Contains("Zum Kauf an den Mitarbeiterplatz gehen.", log[log.LastIndexOf("> screen", StringComparison.Ordinal)..]);
        Assert.False(game.Read("ride_ownership.json")["OwnedRides"]!["Break Dance"]!.GetValue<bool>());
    }

    [Fact]
    public void TillOpensAndIsCollectedOnlyNearTheCheckout()
    {
        using var game = Offline();
        game.Write("ride_ownership.json", """{"OwnedRides":{"Break Dance":true}}""");
        game.Write("ride_income.json", """{"Rides":{"Break Dance":{"Cash":12.5,"Sales":5}}}""");
        // Moving the player to x=20 puts them away from the till, so the first screen offers
        // pickup as unavailable; they are moved back to the origin and given two frames before
        // collecting.
        var log = game.Run(Park.Player + Park.Breakdance + "set /Human_Male Transform.position=20,0,0\n" + OpenRides + """
            screen
            click Kasse öffnen
            call /---Ride---/Breakdance/Kasse/Geldkassette Il2Cpp.Checkout.Is_Open
            set /Human_Male Transform.position=0,0,0
            frames 2
            click Geld einsammeln
            screen
            quit
            """);

        // Between cuts the first screen up to the first click, which is the screen rendered while
        // the player stood away from the till.
        Assert.Contains("An der Kasse abholen (nicht verfügbar)", StartTests.Between(log, "> screen", "> click"));
        // "= True" is the logged result of the Is_Open call, which shows the till was opened by
        // the click.
        Assert.Contains("= True", log);
        var collected = log[log.LastIndexOf("> screen", StringComparison.Ordinal)..];
        // After collecting, the 12.50 € moves from the till into the day's collected total.
        Assert.Contains("Offen · Verkaufserfassung pausiert   ·   Kasse 0.00 €   ·   Heute eingesammelt 12.50 €", collected);
        Assert.Contains("Break Dance: 12.50 € aus der Kasse eingesammelt.", collected);
        var balances = Balances(log);
        Assert.Equal(balances[0] + 12.50m, balances[^1]);
        // The till amount saved in ride_income.json is reset to zero.
        Assert.Equal(0m, game.Read("ride_income.json")["Rides"]!["Break Dance"]!["Cash"]!.GetValue<decimal>());
    }

    [Fact]
    public void ChipsCountAtOwnRidesAndPayAtForeignRidesWhileChipPayoutsAreOn()
    {
        using var game = Offline();
        game.Write("ride_ownership.json", """{"OwnedRides":{"Break Dance":true}}""");
        // Peep_1's chip goes to the stand at the owned Break Dance, while Peep_2 and Peep_3 are at
        // SkyShot, which is not owned.
        var log = game.Run(Park.Player + Park.Breakdance + Park.SkyShot + Park.Visitors + """
            set /---Ride---/Breakdance/Chips Clickable_Tokens=@/Peeps/Peep_1/Chip
            set /---Ride---/SkyShot/Chips Clickable_Tokens=@/Peeps/Peep_2/Chip,@/Peeps/Peep_3/Chip
            wait 6
            call /---Ride---/Breakdance/Chips Il2Cpp.Token_Controller.On_Clicked @/Peeps/Peep_1/Chip
            call /---Ride---/SkyShot/Chips Il2Cpp.Token_Controller.On_Clicked @/Peeps/Peep_2/Chip
            frames 2
            screen
            key leftCtrl q
            click Verwaltung
            click Einstellungen
            click Chip-Auszahlungen
            key escape
            call /---Ride---/SkyShot/Chips Il2Cpp.Token_Controller.On_Clicked @/Peeps/Peep_3/Chip
            quit
            """);

        // Only the foreign chip from Peep_2 pays 1.00 €; Peep_3's chip is clicked after payouts
        // were switched off, so the summary counts a single payout.
        Assert.Contains("Besucherchip abgegeben: +1.00 €", StartTests.Between(log, "> screen", "> key"));
        Assert.Contains("[Jobs] Zusammenfassung · Chip-Auszahlung: 1", log);
        var total = game.Read("economy_statistics.json");
        Assert.Equal(1, total["ChipCount"]!.GetValue<int>());
        Assert.Equal(1m, total["ChipIncome"]!.GetValue<decimal>());
        // The chip at the owned ride is counted in that ride's income file instead of being paid
        // out.
        Assert.Equal(1, game.Read("ride_income.json")["Rides"]!["Break Dance"]!["Chips"]!.GetValue<int>());
        // The settings click is persisted, and it turned chip payouts off.
        Assert.False(game.Read("settings.json")["EnableChipRewards"]!.GetValue<bool>());
    }

    [Fact]
    public void RidePayChargesTheFareAfterEUntilSwitchedOff()
    {
        using var game = Offline();
        // Pressing e and re-parenting the player under the gondola camera boards the ride; two
        // frames later the fare has been charged, and setting the parent to null leaves the seat
        // again before the settings click and the second boarding.
        var log = game.Run(Park.Player + Park.Breakdance + """
            wait 4
            key e
            set /Human_Male Transform.parent=@/---Ride---/Breakdance/Gondel_1/cam_1
            frames 2
            set /---Ride---/Breakdance/Gondel_1/cam_1/Human_Male Transform.parent=null
            key leftCtrl q
            click Verwaltung
            click Einstellungen
            click RidePay aktivieren
            key escape
            key e
            set /Human_Male Transform.parent=@/---Ride---/Breakdance/Gondel_1/cam_1
            frames 2
            quit
            """);

        Assert.Contains("4.50 € für Break Dance abgebucht", log);
        Assert.Contains("RidePay deaktiviert – keine Abbuchung für Break Dance.", log);
        // Exactly one charge appears, so the second boarding, after the settings click, was not
        // billed.
        Assert.Single(Regex.Matches(log, "abgebucht"));
        Assert.Contains("Break Dance: 1 Fahrt(en)", log);
    }

    [Fact]
    public void RidePayRefusesTheSeatWhenBrokeOrClosedByInspection()
    {
        using var game = Offline();
        // Two euros is less than the 4.50 € Break Dance fare, and the inspection file marks
        // Explosion, the SkyShot ride, as closed.
        game.Write("settings.json", new { StartBalance = 2m });
        game.Write("ride_inspection.json", """{"ClosedRides":{"Explosion":true}}""");
        var log = game.Run(Park.Player + Park.Breakdance + Park.SkyShot + """
            wait 4
            key e
            set /Human_Male Transform.parent=@/---Ride---/Breakdance/Gondel_1/cam_1
            wait 2
            screen
            key e
            set /Human_Male Transform.parent=@/---Ride---/SkyShot/Gondel_1/cam_1
            frames 2
            call /Human_Male Transform.parent
            quit
            """);

        // The Break Dance boarding is refused for lack of money and the player is taken out of the
        // seat.
        Assert.Contains("Zahlung für Break Dance nicht möglich. Spieler wurde aus dem Sitz gelöst", log);
        Assert.Contains("Nicht genug Geld – Einstieg verhindert", log.Split("> screen")[1]);
        Assert.Contains("[TÜV] Fahrgast-Einstieg blockiert: Explosion", log);
        // The parent query after the SkyShot boarding returns null, so the inspection lock also
        // removed the player from the seat.
        Assert.EndsWith("= null", StartTests.Between(log, "> call /Human_Male", "> quit").Trim());
        // Neither refused boarding changed the saved 2 € balance.
        Assert.Equal(2m, game.Read("money.json")["Balance"]!.GetValue<decimal>());
    }

    [Fact]
    public void LocksRefuseAnUnboughtRideAndItsAiWaitsForAHiredOperator()
    {
        using var game = Offline();
        // With construction times off, a purchase makes the ride usable at once, and the large
        // balance covers the price.
        game.Write("settings.json", new { StartBalance = 5_000_000m, EnableConstructionTimes = false });
        var log = game.Run(Park.Player + Park.Breakdance + """
            wait 6
            call /Ride_Rights_Manager Il2Cpp.Ride_Rights_Manager.ksa 1 @/Human_Male
            call /Ride_Rights_Manager Il2Cpp.Ride_Rights_Manager.ksa 2 @/Human_Male
            set /Human_Male Transform.parent=@/---Ride---/Breakdance/Seat_Pos_Operator
            frames 2
            screen
            call /---Ride---/Breakdance/Rights_Controller Il2Cpp.Ride_Rights_Controller.Current_Player
            call /---Ride---/Breakdance/Kasse/Cashier_Job Il2Cpp.Ride_Job.Current_Player
            key leftCtrl q
            click Fahrgeschäfte
            click Vor Ort kaufen
            click Kauf bestätigen
            call /---Ride---/Breakdance/Operator_Job Il2Cpp.Ride_Job.AI_On
            click Wartung
            click Personal
            click Mitarbeiter einstellen
            call /---Ride---/Breakdance/Operator_Job/KI Il2Cpp.KI_Ride_Operator.enabled
            quit
            """);

        // The refused section runs from parenting the player onto the operator seat up to the next
        // key command.
        var refused = StartTests.Between(log, "> set /Human_Male Transform.parent", "> key");
        Assert.Contains("Break Dance gehört dir noch nicht. Kauf vor Ort über Strg+Q.", refused);
        Assert.Contains("Break Dance gehört dir noch nicht – STRG+Q zum Kaufen", refused);
        Assert.Contains("Operator-Einstieg blockiert: Break Dance", refused);
        // The refusal is about ownership, not money.
        Assert.DoesNotContain("Nicht genug Geld", refused);
        // The rights controller left its player empty, while the cashier job still reports
        // Human_Male.
        Assert.Contains("Rights_Controller.Current_Player\n= null", refused);
        Assert.Contains("Cashier_Job Il2Cpp.Ride_Job.Current_Player\n= Human_Male (bnl)", refused);
        // Right after buying, the operator job's AI is still off; only hiring staff through the
        // maintenance tab enables KI_Ride_Operator.
        Assert.Contains("AI_On\n= False", log);
        Assert.Contains("Ride=Break Dance, AI_On=AUS, KI_Employee=AUS, Mitarbeiter=Nein", log);
        Assert.Contains("KI_Ride_Operator.enabled\n= True", log);
    }

    /// <summary>
    /// A game with a founded company that is not connected to the Backend fixture.
    /// </summary>
    private static Game Offline() => new Game().WithCompany();

    /// <summary>
    /// Commas are thousands separators and the point is the decimal mark, so "1,234.50" parses to
    /// 1234.50.
    /// </summary>
    private static decimal Money(string text) => decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>The balance the HUD showed on each screen, in order.</summary>
    private static decimal[] Balances(string log) =>
        Regex.Matches(log, @"KONTOSTAND\nLabel \[[^\]]*\] ([\d,.]+) €").Select(m => Money(m.Groups[1].Value)).ToArray();
}
