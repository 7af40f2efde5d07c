/*
 * Drives the company features through the game. These cover founding a company in the wizard with
 * the on-screen keyboard and a logo from UserData/Firmenlogos, editing the profile and uploading
 * its logo, and starting a new company with or without leaving the guild. They also cover the
 * main-menu statistics with CSV export and credits, menu music, and the AFK pause. Tests that need
 * the server connect through the Backend fixture; the others use only local save files. MainMenu
 * and NewCompany are script pieces that tests join with their own steps, and Keys turns a word
 * into clicks on the wizard's keyboard.
 */
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Company profile and logos, a new company, the main-menu statistics, menu music, AFK.</summary>
public sealed class CompanyJobTests(Backend backend) : IClassFixture<Backend>
{
    /// <summary>The game's main menu: a Menu_Manager whose Main_Menu holds the uGUI "Einstellungen" button.</summary>
    private const string MainMenu = """
        scene Main_Menu_Scene
        spawn Canvas RectTransform Canvas
        spawn Canvas/Main_Menu RectTransform
        spawn Canvas/Main_Menu/Settings RectTransform Button Image
        spawn Canvas/Main_Menu/Settings/Text RectTransform Text text=Einstellungen
        spawn Menu_Manager Menu_Manager Main_Menu=@/Canvas/Main_Menu
        wait 2

        """;

    /// <summary>
    /// Opens the statistics, starts a new company and moves past the first step. Each test then
    /// clicks the guild choice it wants.
    /// </summary>
    private const string NewCompany = "click Statistik\nclick Neues Unternehmen\nclick Weiter\n";

    /// <summary>Clicks on the company wizard's on-screen keyboard (three rows centred in 720 px, keys 38 px high).</summary>
    private static string Keys(string word) =>
        OnScreenKeyboard.Type(word, ["QWERTZUIOP", "ASDFGHJKL", "YXCVBNM"], [1f, 0.91f, 0.73f], 769, 720, 6, 483, 44);

    /// <summary>
    /// Returns one of two fixed PNG files, chosen by whether red is zero. The profile test compares
    /// the uploaded logo byte for byte with Png(1).
    /// </summary>
    private static byte[] Png(byte red) => Convert.FromBase64String(red == 0
        ? "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="
        : "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGM4IScHAAK2AQU0pnWqAAAAAElFTkSuQmCC");

    /// <summary>
    /// Writes a logo into the folder the wizard lists, creating the folder first.
    /// </summary>
    private static void Logo(Game game, string name, byte red)
    {
        Directory.CreateDirectory(game.UserData("Firmenlogos"));
        File.WriteAllBytes(game.UserData("Firmenlogos/" + name), Png(red));
    }

    /// <summary>
    /// The script types MAX, ADLER and KIRMES into the three wizard steps and opens the image
    /// picker, which off Windows only shows a hint. It then clicks twice at one spot to delete
    /// baer.png and once to pick adler.png. The click coordinates depend on the panel layout.
    /// </summary>
    [Fact]
    public void CompanyIsFoundedThroughTheWizardWithAChosenLogo()
    {
        using var game = new Game();
        Logo(game, "adler.png", 0);
        Logo(game, "baer.png", 1);
        var log = game.Run("scene Main_Menu_Scene\nkey leftCtrl q\nframes 2\n" + Keys("MAX") + "click Weiter\n" + Keys("ADLER") + "click Weiter\n"
                           + Keys("KIRMES") + "click Weiter\nclick Bild auswählen\nframes 1\nscreen\nclick 1236 528\nclick 1236 528\nframes 1\nscreen\n"
                           + "click 825 470\nclick Weiter\nframes 2\nscreen\nclick 1379 670\nframes 2\nscreen\nquit");

        var screens = log.Split("> screen");
        Assert.Contains("Dateiauswahl gibt es nur unter Windows · Alternativ PNG weiterhin direkt in UserData/Firmenlogos ablegen.", screens[1]);
        Assert.Contains("Gespeichertes Logo gelöscht: baer.png", screens[2]);
        Assert.DoesNotContain("] baer", screens[2]);
        Assert.False(File.Exists(game.UserData("Firmenlogos/baer.png")));
        Assert.Contains("[CompanyLogo] Ausgewählt: adler.png", log);
        Assert.Contains("Geschäftsführer: MAX", screens[3]);
        Assert.Contains("Unternehmen: ADLER", screens[3]);
        Assert.Contains("Park: KIRMES", screens[3]);
        Assert.Contains("Unternehmen erfolgreich gegründet.", screens[4]);
        // After founding, the profile is locked and keeps the chosen file name, the park name and
        // a LogoText of "A".
        var profile = game.Read("company_profile.json");
        Assert.True(profile["Locked"]!.GetValue<bool>());
        Assert.Equal("adler.png", profile["LogoFileName"]!.GetValue<string>());
        Assert.Equal("A", profile["LogoText"]!.GetValue<string>());
        Assert.Equal("KIRMES", profile["ParkName"]!.GetValue<string>());
    }

    /// <summary>
    /// The stored logo starts as adler.png. The edit clears the park name, types NEUPARK and picks
    /// the logo at 1129 470, which must be baer.png. After saving, the players row must carry the
    /// new park name and a public storage URL under the user id, and fetching that URL must return
    /// exactly the baer bytes.
    /// </summary>
    [Fact]
    public void EditingTheProfileSwitchesTheLogoAndUploadsIt()
    {
        using var game = backend.Connect(new Game().WithCompany());
        Logo(game, "adler.png", 0);
        Logo(game, "baer.png", 1);
        var profile = game.Read("company_profile.json");
        profile["LogoFileName"] = "adler.png";
        game.Write("company_profile.json", profile.ToJsonString());
        var log = game.Run("scene Main_Menu_Scene\nwait 10\nkey leftCtrl q\nclick Unternehmen\nframes 2\nclick PROFIL BEARBEITEN\nclick Weiter\nclick Weiter\n"
                           + "click Feld leeren\n" + Keys("NEUPARK") + "click Weiter\nframes 2\nclick 1129 470\nclick Weiter\nframes 2\n"
                           + "click ÄNDERUNGEN SPEICHERN\nwait 20\nscreen\nquit");

        Assert.Contains("[CompanyLogo] Ausgewählt: baer.png", log);
        Assert.Contains("Park: NEUPARK", log.Split("> screen")[1]);
        Assert.Equal("baer.png", game.Read("company_profile.json")["LogoFileName"]!.GetValue<string>());
        var uid = game.Read("online_session.json")["UserId"]!.GetValue<string>();
        var player = Assert.Single(backend.Rows("players", "select=park_name,profile_logo_url&user_id=eq." + uid))!;
        Assert.Equal("NEUPARK", player["park_name"]!.GetValue<string>());
        Assert.Contains("/storage/v1/object/public/profile-logos/" + uid + "/company.png", player["profile_logo_url"]!.GetValue<string>());
        using var http = new HttpClient();
        Assert.Equal(Png(1), http.GetByteArrayAsync(backend.Url + "/storage/v1/object/public/profile-logos/" + uid + "/company.png").Result);
    }

    /// <summary>
    /// Ride income with one ride entry is written first so that the reset has something to clear.
    /// When the guild is kept, the old files go to a Reset_ backup folder, the profile unlocks, the
    /// balance returns to 500,000 and the ride list is emptied. A fresh main menu then offers
    /// founding again.
    /// </summary>
    [Fact]
    public void NewCompanyKeepingTheGuildBacksUpAndResets()
    {
        using var game = new Game().WithCompany();
        game.Write("ride_income.json", """{"TotalIncome":120,"Rides":{"Break Dance":{"Cash":42.5,"Sales":17}}}""");
        var log = game.Run(MainMenu + NewCompany + "click JA – IM VERBAND BLEIBEN\nframes 2\nscreen\nquit");

        Assert.Matches(@"Neues Unternehmen gestartet – Verband und Rolle bleiben erhalten\. Backup: Reset_[\d_-]+", log.Split("> screen")[1]);
        var backup = Assert.Single(Directory.GetDirectories(game.UserData("Backups"), "Reset_*"));
        Assert.Contains("Testfirma", File.ReadAllText(Path.Combine(backup, "company_profile.json")));
        Assert.True(File.Exists(Path.Combine(backup, "money.json")));
        Assert.False(game.Read("company_profile.json")["Locked"]!.GetValue<bool>());
        Assert.Equal(500000m, game.Read("money.json")["Balance"]!.GetValue<decimal>());
        Assert.Empty(game.Read("ride_income.json")["Rides"]!.AsObject());
        Assert.Contains("Unternehmen gründen: STRG+Q", game.Run("scene Main_Menu_Scene\nframes 2\nscreen\nquit"));
    }

    /// <summary>
    /// The first run connects and saves the user id, and then a guild and a chairman membership for
    /// that id are created directly. Leaving the guild must remove the membership and store one
    /// company_backups row with reason new_company whose snapshot holds the old profile. It must
    /// also make the local backup and unlock the online profile.
    /// </summary>
    [Fact]
    public void NewCompanyLeavingTheGuildLeavesItAndSendsTheServerSnapshot()
    {
        using var game = backend.Connect(new Game().WithCompany());
        game.Run("scene Main_Menu_Scene\nwait 10\nquit");
        var uid = game.Read("online_session.json")["UserId"]!.GetValue<string>();
        var guild = backend.Call(HttpMethod.Post, "/rest/v1/guilds", new { name = "Testverband", tag = "TV" }, "return=representation")![0]!["id"]!;
        backend.Insert("guild_members", new { guild_id = guild.GetValue<long>(), user_id = uid, player_name = "Max", role = "chairman" });

        var log = game.Run(MainMenu + "wait 5\n" + NewCompany + "click JA – VERBAND VERLASSEN\nwait 3\nscreen\nwait 10\nquit");

        Assert.Matches(@"verlassen\. Neues Unternehmen gestartet – Backup: Reset_", log.Split("> screen")[1]);
        Assert.Empty(backend.Rows("guild_members", "select=*&user_id=eq." + uid));
        var snapshot = Assert.Single(backend.Rows("company_backups", "select=reason,balance,snapshot&user_id=eq." + uid))!;
        Assert.Equal("new_company", snapshot["reason"]!.GetValue<string>());
        Assert.Contains("Testfirma", snapshot["snapshot"]!["company_profile.json"]!.GetValue<string>());
        Assert.Single(Directory.GetDirectories(game.UserData("Backups"), "Reset_*"));
        Assert.False(game.Read("online_config.json")["ProfileLocked"]!.GetValue<bool>());
    }

    /// <summary>
    /// The saved totals are 250 € cashier income and 30 € ride expenses over 3 rides, so the
    /// average per ride is 30 / 3 = 10.00. The session view shows 0.00 because nothing has been
    /// earned since start. The CSV begins with a UTF-8 byte order mark and separates fields with
    /// semicolons.
    /// </summary>
    [Fact]
    public void MainMenuStatisticsShowTotalAndSessionExportCsvAndCredits()
    {
        using var game = new Game().WithCompany();
        game.Write("economy_statistics.json", new { CashierIncome = 250m, RideExpenses = 30m, RepairExpenses = 100m, RideCount = 3 });
        var log = game.Run(MainMenu + "click Statistik\nscreen\nclick Sitzung\nscreen\nclick CSV exportieren\nclick Zurück\nclick Credits\nframes 1\nscreen\nquit");

        var screens = log.Split("> screen");
        Assert.Contains("/Statistics_MenuButton/FairgroundMoney_ButtonOverlay/FairgroundMoney_Label: Statistik", screens[1]);
        Assert.Contains("GESAMT (dauerhaft gespeichert)", screens[1]);
        Assert.Matches(@"Label_Kasseneinnahmen: Kasseneinnahmen\n.*: 250\.00 €", screens[1]);
        Assert.Contains("SITZUNG (seit Spielstart)", screens[2]);
        Assert.Matches(@"Label_Kasseneinnahmen: Kasseneinnahmen\n.*: 0\.00 €", screens[2]);
        Assert.Contains("Credits_Card/Label_GALRINIA: GALRINIA", screens[3]);
        // Opening the credits replaces the statistics panel instead of stacking on it.
        Assert.DoesNotContain("Statistics_Panel", screens[3]);
        var csv = File.ReadAllText(Assert.Single(Directory.GetFiles(game.UserData(), "statistics_*.csv")));
        Assert.StartsWith("\uFEFFBereich;Kennzahl;Wert", csv);
        Assert.Contains("Sitzung;Kasseneinnahmen;0.00", csv);
        Assert.Contains("Gesamt;Kasseneinnahmen;250.00", csv);
        Assert.Contains("Gesamt;Durchschnitt Fahrt;10.00", csv);
        Assert.Contains("Aktuell;Kontostand;530000.00", csv);
    }

    [Fact]
    public void MenuMusicPlaysInTheMainMenuOnlyAndStopsWithEconomyMode()
    {
        using var game = new Game().WithCompany();
        Directory.CreateDirectory(game.UserData("Musik"));
        using (var wav = new BinaryWriter(File.Create(game.UserData("Musik/menu.wav"))))
        {
            // Writes a minimal PCM WAV: RIFF size 36 + 1600, a 16-byte fmt chunk, format 1, one
            // channel, 8000 Hz, 16000 bytes per second, 2-byte blocks of 16 bits, then a 1600-byte
            // data chunk of silence (800 samples, or 0.1 s).
            wav.Write("RIFF"u8); wav.Write(36 + 1600); wav.Write("WAVEfmt "u8); wav.Write(16); wav.Write((short)1); wav.Write((short)1);
            wav.Write(8000); wav.Write(16000); wav.Write((short)2); wav.Write((short)16); wav.Write("data"u8); wav.Write(1600); wav.Write(new byte[1600]);
        }
        const string Playing = "call JalsaVel_MainMenuMusic UnityEngine.AudioSource.isPlaying\n";
        var log = game.Run("scene Main_Menu_Scene\nframes 2\n" + Playing + "scene Altwalder_Kirmes 2\nframes 2\n" + Playing
                           + "scene Main_Menu_Scene\nframes 2\n" + Playing + "key leftCtrl leftAlt q\nframes 2\n" + Playing + "quit");

        Assert.Contains("[MenüMusik] Wiedergabe: menu", log);
        // Keeps the answers of the four calls. The music plays in the first menu, stops in the
        // park, plays again back in the menu, and after the key chord its object no longer exists.
        var answers = log.Split('\n').Where(l => l.StartsWith("= ", StringComparison.Ordinal) || l.Contains("no object at")).ToArray();
        Assert.Equal(["= True", "= False", "= True"], answers[..3]);
        Assert.Contains("no object at JalsaVel_MainMenuMusic", answers[3]);
    }

    /// <summary>
    /// A corn stand and the box machine are staffed sources of passive income. 600 seconds without
    /// input set the player AFK; then a peep is placed and the machine finishes a round. Both sales
    /// must be blocked and logged with their amounts of 3.50 € and 3.00 €, with no gastro sale
    /// logged and PlaysToday still 0. Moving the camera ends AFK and removes the panel.
    /// </summary>
    [Fact]
    public void AfterTenIdleMinutesTheAfkPanelShowsAndStaffSalesPauseUntilTheCameraMoves()
    {
        using var game = BusinessJobTests.WithCornStand(new Game().WithCompany());
        game.Write("game_booths.json", new { Booths = new[] { new { Id = "box_machine", Owned = true, Open = true } } });
        var log = game.Run(Park.Player + BusinessJobTests.CornStall + """
            spawn ---Stalls---/Boxautomat/Machine Box_Machine_Controller position=1,0,0
            spawn Camera Camera GameObject.tag=MainCamera
            spawn Peeps Peep_Controller
            set - Il2Cpp.Peep_Controller.Instance=@/Peeps
            wait 600
            spawn Peeps/Peep_1 Peep Peep_Moving position=470,5.1,-90
            set Peeps/Peep_1 Il2Cpp.Peep.Peep_Moving=@/Peeps/Peep_1
            set Peeps Il2Cpp.Peep_Controller.peepList=@/Peeps/Peep_1
            set ---Stalls---/Boxautomat/Machine Il2Cpp.Box_Machine_Controller.score_Finish=true
            wait 5
            screen
            set Camera Transform.position=0,2,0
            frames 2
            screen
            quit
            """);

        Assert.Contains("[AFK] Spieler nach 10 Minuten Inaktivität auf AFK gesetzt. Passive Einnahmen pausiert.", log);
        var afk = log.Split("> screen")[1];
        Assert.Contains("AFK · 10 Min. inaktiv", afk);
        Assert.Contains("Passive Einnahmen + Spielzeit-DP pausiert.", afk);
        Assert.Contains("[AFK] passive Einnahme blockiert: Gastro MaisStand · ca. 3.50 €", log);
        Assert.DoesNotContain("Gastro-Verkauf", log);
        Assert.Contains("[AFK] passive Einnahme blockiert: Spielbude Boxautomat · ca. 3.00 €", log);
        Assert.Equal(0, game.Read("game_booths.json")["Booths"]![0]!["PlaysToday"]!.GetValue<int>());
        Assert.Contains("[AFK] Spieler wieder aktiv. Passive Einnahmen freigegeben.", log);
        Assert.DoesNotContain("Min. inaktiv", log.Split("> screen")[2]);
    }
}
