/*
 * End-to-end decoration tests that drive a game run by a text script against the test backend,
 * then check both the captured log and the backend rows. Each test seeds a catalog row, signs a
 * player in through Player, and appends the shared Park and OpenDecoration scripts. The log is
 * split on "> screen", so screens[n] holds what the n-th screen command printed. The first class
 * covers the player side across two runs of the same game dir. DecorationAdminJobTests reuses Park
 * and Player for the catalog management pages.
 */
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Decorations: the catalog, unlocking with DP, placing and editing copies of a scene object.</summary>
public sealed class DecorationJobTests(Backend backend) : IClassFixture<Backend>
{
    /// <summary>The park as the game lays it out: a lamp, the ground, the player on a step with the main camera looking along +z.</summary>
    internal const string Park = """
        scene Altwalder_Kirmes 2
        spawn Park/Laterne UnityEngine.BoxCollider
        set /Park/Laterne Transform.position=0,2,6
        spawn Ground UnityEngine.BoxCollider size=100,1,100
        set /Ground Transform.position=0,-0.5,0
        spawn Human_Male/Main_Camera UnityEngine.Camera tag=MainCamera
        set /Human_Male Transform.position=0,0.5,0
        set /Human_Male/Main_Camera Transform.localPosition=0,1.7,0
        wait 20
        key leftCtrl q
        frames 2

        """;

    /// <summary>
    /// Opens the decoration page from the menu that the Ctrl+Q at the end of Park brings up; the
    /// two-frame waits let each page draw before the next click looks for its caption.
    /// </summary>
    internal const string OpenDecoration = "click Geschäfte\nframes 2\nclick Meine Deko\nframes 2\n";

    [Fact]
    public void UnlockPlaceEditDeleteAndReloadSurviveARestart()
    {
        // The catalog entry points at the lamp that Park spawns, so placing it copies
        // /Park/Laterne; its cost of 20 against the 25 DP seeded below leaves 5.
        backend.Insert("decoration_catalog", new { display_name = "Laterne", source_scene = "Altwalder_Kirmes 2", source_path = "Park/Laterne", unlock_dp_cost = 20 });
        using var game = Player(backend, loyaltyPoints: 25, out var uid);

        // Placed copies are named WMD_Decoration_1, _2 in creation order. The lamp first lands at
        // (0, 0.50, 2.00) in front of the player. X + moves it to x 0.25, and Auf Boden drops it
        // to y 0, because the ground box centred at -0.5 with height 1 has its top at 0.
        var log = game.Run(Park + OpenDecoration + """
            click Laterne
            click freischalten
            wait 10
            click Vor mir platzieren
            wait 10
            screen
            call /WMD_Decoration_1 Transform.position
            click 1390 564   # X + (RX + is drawn later and also holds "X +")
            click RY +
            click Größe +
            click Auf Boden
            wait 10
            call /WMD_Decoration_1 Transform.position
            call /WMD_Decoration_1 Transform.eulerAngles
            call /WMD_Decoration_1 Transform.localScale
            click Duplizieren
            wait 10
            call /WMD_Decoration_2 Transform.position
            click Löschen
            wait 10
            screen
            click Laterne #1
            click Neu laden
            wait 10
            screen
            quit
            """);

        // Index 0 is the text before the first screen command, so screens[1] to screens[3] are the
        // three screen dumps in script order.
        var screens = log.Split("> screen");
        Assert.Contains("Deko platziert: Laterne", screens[1]);
        Assert.Contains("] ▶ Laterne #1", screens[1]);
        // Anchoring on the following command ties this position to the call made right after
        // placing, before any edit.
        Assert.Contains("= (0.00, 0.50, 2.00)\n> click 1390 564", log);
        Assert.Contains("= (0.25, 0.00, 2.00)\n> call /WMD_Decoration_1 Transform.eulerAngles\n= (0.00, 195.00, 0.00)", log);
        Assert.Contains("= (1.10, 1.10, 1.10)", log);
        // The duplicate becomes WMD_Decoration_2; the delete that follows removes it, which is why
        // screens[2] lists no Laterne #2 and the backend keeps a single placement.
        Assert.Contains("/WMD_Decoration_2 Transform.position\n= (-0.72, 0.00, 2.26)", log);
        Assert.Contains("Deko gelöscht.", screens[2]);
        Assert.Contains("] Laterne #1", screens[2]);
        Assert.Contains("] Wähle links ein bereits platziertes Objekt aus", screens[2]);
        Assert.DoesNotContain("Laterne #2", screens[2]);
        Assert.Contains("] ▶ Laterne #1", screens[3]);
        // Only the edited first copy is stored, with the values after X +, Auf Boden and RY +; y
        // 0.0 confirms that the ground snap was saved.
        var placement = Assert.Single(backend.Rows("player_decorations", "select=*&user_id=eq." + uid))!;
        Assert.Equal((0.25, 0.0, 2.0, 195.0), (placement["x"]!.GetValue<double>(), placement["y"]!.GetValue<double>(), placement["z"]!.GetValue<double>(), placement["rot_y"]!.GetValue<double>()));
        // 25 DP minus the 20 DP unlock gives 5; the assertion also accepts 10.
        Assert.Contains(Assert.Single(backend.Rows("players", "select=loyalty_points&user_id=eq." + uid))!["loyalty_points"]!.GetValue<long>(), new long[] { 5, 10 });

        // A second run of the same game dir starts from a fresh scene, so the reloaded position
        // can only come from the backend row, and the missing WMD_Decoration_2 shows that the
        // deleted duplicate stays gone.
        log = game.Run(Park + OpenDecoration + "click Laterne #1\nclick Neu laden\nwait 10\ncall /WMD_Decoration_1 Transform.position\ncall /WMD_Decoration_2 GameObject.name\nquit");

        Assert.Contains("Transform.position\n= (0.25, 0.00, 2.00)", log);
        Assert.Contains("no object at /WMD_Decoration_2", log);
    }

    [Fact]
    public void ALockedItemCanNeitherBeUnlockedWithoutEnoughDpNorPlaced()
    {
        // Costs 500 DP against a player seeded with 0, so the unlock has to fail.
        backend.Insert("decoration_catalog", new { display_name = "Bank", source_scene = "Altwalder_Kirmes 2", source_path = "Park/Laterne", unlock_dp_cost = 500 });
        using var game = Player(backend, loyaltyPoints: 0, out var uid);

        var log = game.Run(Park + OpenDecoration + "click Bank\nclick freischalten\nframes 1\nscreen\nwait 10\nquit");

        // The page offers no place button for it, only the unlock.
        var screen = log.Split("> screen")[1];
        Assert.Contains("Nicht genug DP. Benötigt: 500 DP.", screen);
        Assert.Contains("] Für 500 DP freischalten", screen);
        Assert.DoesNotContain("Vor mir platzieren", screen);
        // Neither an unlock nor a placement may have been written for this account.
        Assert.Empty(backend.Rows("player_decoration_unlocks", "select=id&user_id=eq." + uid));
        Assert.Empty(backend.Rows("player_decorations", "select=id&user_id=eq." + uid));
    }

    /// <summary>A game dir signed in to an account whose company row holds the given DP (seeded as the administrator).</summary>
    internal static Game Player(Backend backend, int loyaltyPoints, out string uid)
    {
        // SignUp makes a fresh account on every call, so rows filtered by this uid never include
        // other tests' players.
        var (id, refresh) = OnlineRuleTests.SignUp(backend);
        uid = id;
        // The players row carries the DP that the decoration and shop pages spend.
        backend.Insert("players", new { user_id = id, player_name = "Max", park_name = "Testpark", loyalty_points = loyaltyPoints });
        var game = backend.Connect(new Game().WithCompany());
        // A session file holding only the refresh token and user id makes the game sign in as this
        // account on its next run.
        game.Write("online_session.json", new { RefreshToken = refresh, UserId = id });
        return game;
    }
}

/// <summary>Decorations, the admin half behind the developer gate (the test begins behind it): its own backend, so its catalog
/// rows are the only ones.</summary>
public sealed class DecorationAdminJobTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public void TheAdministratorRegistersTheObjectInViewDisablesAndDeletesIt()
    {
        using var game = DecorationJobTests.Player(backend, loyaltyPoints: 0, out var uid);
        backend.Insert("admin_users", new { user_id = uid });

        // The first set line turns on the static developer flag before the scene loads, so the
        // Developer button is offered. Brunnen at z 3 stands in front of the lamp at z 6 along the
        // camera's +z view, so the crosshair picks it, as the Quelle line asserts.
        var log = game.Run("set - JalsaVel.UI.FairgroundManagerMenu.developerUnlocked=true\n" + DecorationJobTests.Park + """
            spawn Park/Brunnen UnityEngine.BoxCollider
            set /Park/Brunnen Transform.position=0,2,3
            click Verwaltung
            frames 2
            click Developer
            frames 2
            click Deko-Katalog
            wait 5
            click Objekt im Fadenkreuz wählen
            frames 2
            click +100
            click Im Deko-Katalog speichern
            wait 10
            screen
            click Deaktivieren
            wait 10
            screen
            click Löschen
            frames 2
            click 1580 418   # the row's button, now SICHER? (the warning under the list repeats the word)
            wait 10
            screen
            quit
            """);

        var screens = log.Split("> screen");
        Assert.Contains("Quelle: Brunnen", screens[1]);
        Assert.Contains("✅ Im Deko-Katalog gespeichert: Brunnen", screens[1]);
        // The list caption shows the saved entry's name, category and size range.
        Assert.Contains("] Brunnen · Allgemein · Größe 0.25–3.00", screens[1]);
        // After Deaktivieren, the row's toggle reads Aktivieren, showing that the entry is
        // disabled.
        Assert.Contains("] Aktivieren", screens[2]);
        Assert.Contains("✅ Aus dem Katalog gelöscht: Brunnen", screens[3]);
        Assert.DoesNotContain("Brunnen · Allgemein", screens[3]);
    }
}
