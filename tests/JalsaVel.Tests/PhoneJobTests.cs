/*
 * Two start-script runs drive the phone in a fresh game directory with a founded company. Each
 * script presses Ctrl+C, clicks through the apps and dumps the screen, and the assertions split
 * the returned log at every "> screen" echo to check what each dump shows. Files written under
 * UserData beforehand give the music app and the gallery something to load.
 */
using Xunit;

namespace JalsaVel.Tests;

/// <summary>The phone's pages and its camera and gallery.</summary>
public sealed class PhoneJobTests
{
    [Fact]
    public void EveryPhonePageOpensAndItsButtonsActOnce()
    {
        using var game = new Game().WithCompany();
        // The music app gets this file to list, and the log check below expects it loaded as "Lied
        // (2.0s)".
        Directory.CreateDirectory(game.UserData("Musik"));
        File.WriteAllBytes(game.UserData("Musik/Lied.wav"), Sound.Wav(2));
        (string App, string Title)[] pages = [("Neuigkeiten", "NEWS"), ("Events", "EVENTS"), ("Rangliste", "RANGLISTE"),
            ("Wirtschaft", "WIRTSCHAFT"), ("Freunde", "FREUNDE"), ("Kalender", "KALENDER"), ("Einstellungen", "EINSTELLUNGEN")];
        // Each page is opened, dumped and left with HOME, so its dump sits alone between two ">
        // screen" echoes.
        var log = game.Run($$"""
            scene "Altwalder_Kirmes 2"
            key leftCtrl c
            {{string.Concat(pages.Select(p => $"click {p.App}\nscreen\nclick HOME\n"))}}
            click Musik
            click PLAY
            click LAUTER
            frames 2
            screen
            click HOME
            click Messenger
            type Hallo
            click "Entwurf weg"
            screen
            click HOME
            click Handel
            click "Geld senden"
            screen
            click HOME
            click Wetter
            screen
            click HOME
            click Verband
            screen
            click HOME
            click Community
            click Aktualisieren
            screen
            click HOME
            click LIVE
            screen
            click CLOSE
            screen
            quit
            """);

        // Piece 0 is everything before the first dump, so the dump of page i is piece i + 1.
        var all = log.Split("> screen");
        for (var i = 0; i < pages.Length; i++)
            Assert.Contains("Label [1577,93,216,30] " + pages[i].Title, all[i + 1]);
        // Slicing from piece 7 keeps the last page's dump at index 0. Index 1 is then the music
        // player, followed by Messenger, Handel, Wetter, Verband, Community and LIVE, and index 8
        // is the state after CLOSE.
        var screens = all[pages.Length..];
        Assert.Contains("Label [1529,172,312,25] Lied", screens[1]);
        Assert.Contains("Label [1529,244,312,25] Lautstärke: 85%", screens[1]);
        // The load line is checked in the whole log, not in a dump.
        Assert.Contains("Geladen: Lied (2.0s), isPlaying=True", log);
        // After "Hallo" is typed and the draft is thrown away, the counter reads 0 of 220 again.
        Assert.Contains("0/220 · Enter sendet", screens[2]);
        Assert.Contains("Zuerst Online-Spieler auswählen", screens[3]);
        Assert.Contains("WETTERSTATUS", screens[4]);
        Assert.Contains("Für Verbände muss das Online-Profil eingerichtet sein.", screens[5]);
        Assert.Contains("Derzeit ist keine Community-Aufgabe aktiv.", screens[6]);
        Assert.Contains("Noch keine Spielerprofile vorhanden.", screens[7]);
        // Once the phone is closed, neither its header nor the music page may remain on screen.
        Assert.DoesNotContain("FAIRGROUND PHONE", screens[8]);
        Assert.DoesNotContain("MUSIK", screens[8]);
    }

    [Fact]
    public void TheCameraWritesAPngThatTheGalleryShowsPagesAndDeletes()
    {
        using var game = new Game().WithCompany();
        var old = game.UserData("Bilder/Bild_alt.png");
        Directory.CreateDirectory(game.UserData("Bilder"));
        // An older gallery image is written from the embedded bytes before the run.
        File.WriteAllBytes(old, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        // Dated an hour back, it is expected at 2 of 2 when the gallery opens, with the new photo
        // at 1.
        File.SetLastWriteTime(old, DateTime.Now.AddHours(-1));
        var log = game.Run("""
            scene "Altwalder_Kirmes 2"
            key leftCtrl c
            click Kamera
            click "FOTO AUFNEHMEN"
            frames 3
            click GALERIE
            screen
            click "WEITER >"
            screen
            click "< ZURÜCK"
            frames 1
            # "AKTUELLES BILD LÖSCHEN", held for some frames as a hand clicks it
            hold mouse 1685 659
            frames 3
            release mouse
            frames 1
            screen
            quit
            """);

        // Single() also requires that the old file is gone and that exactly one new photo was
        // written. That photo's first four bytes must be the PNG signature.
        var photo = Directory.GetFiles(game.UserData("Bilder"), "*.png").Single();
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(photo)[..4]);
        // The dumps follow the gallery opening (2/2, the old image), WEITER wrapping to 1/2, and
        // the delete made after ZURÜCK went back to the old image, which leaves 1/1.
        var screens = log.Split("> screen");
        Assert.Contains("2/2 · Bild_alt.png", screens[1]);
        Assert.Contains("Texture [", screens[1]);
        Assert.Contains("1/2 · " + Path.GetFileName(photo), screens[2]);
        Assert.Contains("1/1 · " + Path.GetFileName(photo), screens[3]);
        Assert.False(File.Exists(old));
    }
}
