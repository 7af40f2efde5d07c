/*
 * Runs the personal caravan through the game driver: buying, placing and selling it, entering and
 * leaving its menu, letting its needs drop over time, and installing its asset pack. Each test
 * builds a Game, prepares its save files, passes a script of scene, spawn, key, click and call
 * lines to Run, and then checks the returned log and the JSON files it wrote. Placed and
 * WithSeedPack only write files before a run, so they can be chained in either order. WritePack
 * and SceneBytes are also used by the rule tests, which install or reject the same pack directly.
 */
using System.IO.Compression;
using System.Text;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>The personal caravan, its home, its needs and its asset pack.</summary>
public sealed class CaravanJobTests
{
    /// <summary>
    /// Every script starts here: the park scene plus a caravan_01b mesh, the model named in the log
    /// when the caravan loads.
    /// </summary>
    private const string Park = "scene \"Altwalder_Kirmes 2\"\nspawn Props/caravan_01b MeshRenderer\n";

    /// <summary>
    /// Both runs use one game and its save files, so the second run shows that the placement
    /// survived a restart. Worked example: the caravan is placed at z 4.50, and one "→ 0,25 m"
    /// click gives 4.75. One "Y +90°" click that ends at 270 means the caravan stood at 180 before
    /// it.
    /// </summary>
    [Fact]
    public void CaravanIsBoughtPlacedAdjustedAndRespawnsStoredAndSoldAfterARestart()
    {
        using var game = new Game().WithCompany();
        var log = game.Run(Park + """
            spawn Player Camera tag=MainCamera
            key leftCtrl q
            click Unternehmen
            click "Mein Wohnwagen"
            click "WOHNWAGEN KAUFEN"
            click "WOHNWAGEN AUFSTELLEN"
            click "Y +90°"
            click "→ 0,25 m"
            call GalriniaPersonalCaravan Transform.position
            call GalriniaPersonalCaravan Transform.eulerAngles
            quit
            """);
        Assert.Contains("Wohnwagen geladen aus 'caravan_01b' bei 0.00/0.00/4.50", log);
        Assert.Contains("= (0.00, 0.00, 4.75)", log);
        Assert.Contains("= (0.00, 270.00, 0.00)", log);

        // The 2.5-second wait gives the stored caravan time to respawn before its position is
        // read.
        log = game.Run(Park + """
            wait 2.5
            call GalriniaPersonalCaravan Transform.position
            key leftCtrl q
            click Unternehmen
            click "Mein Wohnwagen"
            click EINLAGERN
            screen
            click "WOHNWAGEN VERKAUFEN"
            click "VERKAUF BESTÄTIGEN"
            quit
            """);
        Assert.Contains("= (0.00, 0.00, 4.75)", log);
        Assert.Contains("Status: gekauft und eingelagert", log);
        Assert.Contains("Wohnwagen verkauft für 12,500.00 €", log);
        Assert.False(game.Read("personal_caravan.json")["Owned"]!.GetValue<bool>());
    }

    /// <summary>
    /// Placed writes a save with z 4.5 and yaw 180, and WithSeedPack supplies the interior, so the
    /// player at z 2 is near enough for E. After resting, the saved energy must be 100, and Escape
    /// must leave to z 1.35 without a scene event.
    /// </summary>
    [Fact]
    public void ENearThePlacedCaravanEntersItsMenuActsAndEscLeaves()
    {
        using var game = Caravan.Placed(Caravan.WithSeedPack(new Game().WithCompany()));
        var log = game.Run(Park + """
            spawn Player Camera tag=MainCamera
            set Player Transform.position=0,0,2
            wait 2.5
            key e
            key e
            key digit3
            click Ausruhen
            click ZURÜCK
            click "Licht einschalten"
            screen
            click PC
            click Finanzen
            screen
            key escape
            call Player Transform.position
            quit
            """);

        // Entering moves the player to an interior at 0/65/2 inside the park scene itself, not to
        // another scene.
        Assert.Contains("Betreten OHNE Szenenwechsel · Szene='Altwalder_Kirmes 2' · Innenraum=0/65/2", log);
        Assert.Equal(100, game.Read("caravan_living.json")["NeedEnergy"]!.GetValue<int>());
        var menu = StartTests.Between(log, "> screen", "> click PC");
        Assert.Contains("✓ Wohnwagenlicht eingeschaltet.", menu);
        Assert.Contains("💡 Licht ausschalten", menu);
        Assert.Contains("Label [624,257,1022,38] Finanzen", StartTests.Between(log, "> click Finanzen", "> key escape"));
        Assert.Contains("Verlassen OHNE SceneEvent", log);
        Assert.Contains("= (0.00, 0.00, 1.35)", log);

        // A scene that loads while the menu is open hands the cursor back.
        log = game.Run(Park + """
            spawn Player Camera tag=MainCamera
            set Player Transform.position=0,0,2
            set - UnityEngine.Cursor.lockState=Locked
            wait 2.5
            key e
            key e
            scene Main_Menu_Scene
            frames 2
            call - UnityEngine.Cursor.lockState
            quit
            """);
        // EndsWith checks only the last answer in that stretch of the log, which is the one read
        // after Main_Menu_Scene loaded while the caravan menu was open.
        Assert.EndsWith("= Locked", StartTests.Between(log, "> call - UnityEngine.Cursor.lockState", "> quit").Trim());
    }

    /// <summary>
    /// Only ownership is written, with no placement. Even so, 301 seconds in the park lower the
    /// needs, to 84 energy and 80 food and comfort, both on the HUD and in caravan_living.json.
    /// </summary>
    [Fact]
    public void NeedsFallWhileTimePassesAndShowInTheHud()
    {
        using var game = new Game().WithCompany();
        game.Write("personal_caravan.json", new { Owned = true });
        var log = game.Run("scene \"Altwalder_Kirmes 2\"\nwait 301\nscreen\nquit");

        Assert.Contains("ENERGIE 84%   ·   VERPFLEGUNG 80%   ·   KOMFORT 80%", log);
        Assert.Equal(84, game.Read("caravan_living.json")["NeedEnergy"]!.GetValue<int>());
    }

    /// <summary>
    /// The main menu scene is enough. The pack dropped into Incoming is installed under version
    /// 1.0.1 from its CaravanMaterials.json, and the loader reports the one part that SceneBytes
    /// writes.
    /// </summary>
    [Fact]
    public void TheSeedPackInstallsAndTheInteriorLoaderReadsIt()
    {
        using var game = Caravan.WithSeedPack(new Game().WithCompany());
        var log = game.Run("scene Main_Menu_Scene\nframes 2\nquit");

        Assert.Contains("[CaravanAssets] Seed-Paket installiert", log);
        Assert.Contains("Wohnwagen mit HausAuswahl-BSCENE-Technik vorgeladen · Asset=1.0.1 · Parts=1", log);
        Assert.True(File.Exists(game.UserData("CaravanAssets/1.0.1/CaravanScene.bin")));
    }
}

/// <summary>What the caravan jobs start from: settings that keep the fixed hosts out of a run, a placed caravan, a pack.</summary>
internal static class Caravan
{
    /// <summary>
    /// This is the zip name written into Incoming; the rule tests also pass it as the manifest's
    /// file name.
    /// </summary>
    internal const string SeedPackName = "GalriniaCaravanAssetPack_BSCENE_1_0_1.zip";

    internal static Game Placed(Game game)
    {
        // z 4.5 and yaw 180 match what the purchase test sees right after placing, so a pre-placed
        // caravan starts where a bought one would.
        game.Write("personal_caravan.json", new { Owned = true, Placed = true, Scene = "Altwalder_Kirmes 2", Z = 4.5f, RotY = 180f });
        return game;
    }

    internal static Game WithSeedPack(Game game)
    {
        // The folder is created first because ZipFile.Open in Create mode does not create missing
        // directories.
        Directory.CreateDirectory(game.UserData("CaravanAssets/Incoming"));
        WritePack(game.UserData("CaravanAssets/Incoming/" + SeedPackName));
        return game;
    }

    /// <summary>One triangle in BSCENE02 form: the scene file of a blank placeholder pack.</summary>
    internal static byte[] SceneBytes()
    {
        // Layout: the eight-byte magic, a count of one, two length-prefixed UTF-8 names, six
        // floats, two counts of three, three vertices of eight floats each (all with y = 0), and
        // three indices. The loader refuses trailing bytes, so this must stay exactly the size it
        // reads.
        var scene = new MemoryStream();
        using var w = new BinaryWriter(scene);
        w.Write(Encoding.ASCII.GetBytes("BSCENE02"));
        w.Write(1u);
        // Length counts characters, which matches the UTF-8 byte count here only because both
        // names are ASCII.
        foreach (var text in new[] { "Floor", "Wood" }) { w.Write((uint)text.Length); w.Write(Encoding.UTF8.GetBytes(text)); }
        foreach (var f in new[] { 1f, 1f, 1f, 1f, 0f, 0.5f }) w.Write(f);
        w.Write(3u); w.Write(3u);
        foreach (var v in new[] { (0f, 0f), (1f, 0f), (0f, 1f) })
            foreach (var f in new[] { v.Item1, 0f, v.Item2, 0f, 1f, 0f, 0f, 0f }) w.Write(f);
        w.Write(0u); w.Write(1u); w.Write(2u);
        return scene.ToArray();
    }

    /// <summary>A blank placeholder pack: its materials file, the scene file and the credits.</summary>
    internal static void WritePack(string zipPath, bool withCredits = true)
    {
        // withCredits: false leaves out CREDITS_LICENSE.txt, and the installer then refuses the
        // pack as incomplete.
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        void Add(string name, byte[] bytes) { using var s = zip.CreateEntry(name).Open(); s.Write(bytes); }
        Add("CaravanMaterials.json", Encoding.UTF8.GetBytes("""{"AssetVersion":"1.0.1","Format":"BSCENE02"}"""));
        Add("CaravanScene.bin", SceneBytes());
        if (withCredits) Add("CREDITS_LICENSE.txt", Encoding.UTF8.GetBytes("placeholder"));
    }
}
