using System.Text;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Dynamic weather, the storm announcement, the ride announcer.</summary>
public sealed class WorldJobTests
{
    [Fact]
    public void TheTimerAndTheButtonSwitchTheWeatherAndThePhoneShowsIt()
    {
        using var game = new Game().WithCompany();
        // At 5 minutes, the 310 s wait passes the 300 s mark once, giving exactly one timed
        // change, 0 -> 1.
        game.Write("settings.json", new { DynamicWeatherIntervalMinutes = 5 });
        // Six profile references, joined with commas, become the controller's Weathers list.
        var profiles = string.Join(",", Enumerable.Range(0, 6).Select(i => "@/Weather/Profiles/P" + i));
        var log = game.Run($"""
            scene "Altwalder_Kirmes 2"
            {string.Concat(Enumerable.Range(0, 6).Select(i => $"spawn Weather/Profiles/P{i}\n"))}
            spawn Weather Il2Cpp.Weather_Controller Weathers={profiles}
            wait 310
            call Weather Il2Cpp.Weather_Controller.c_Weather_ID
            key leftCtrl q
            click Verwaltung
            click Einstellungen
            click "Wetter jetzt wechseln"
            call Weather Il2Cpp.Weather_Controller.c_Weather_ID
            key escape
            key leftCtrl c
            click Wetter
            screen
            quit
            """);

        // "kqn(Int32)" is the name the mod logs for the method it switches with.
        Assert.Contains("Automatischer Wechsel über kqn(Int32): 0 -> 1 von 6 Profilen.", log);
        // Between the button click and Escape, the change starts from 1, and the printed
        // c_Weather_ID must no longer be 1.
        var id = StartTests.Between(log, "> click \"Wetter jetzt wechseln\"", "> key escape");
        Assert.Contains("Automatischer Wechsel über kqn(Int32): 1 -> ", id);
        Assert.DoesNotContain("= 1", id);
        // The last screen is the phone's weather view.
        var phone = log[log.LastIndexOf("> screen", StringComparison.Ordinal)..];
        Assert.Contains("Label [1529,284,312,25] Wetter gewechselt: ID 1 → ", phone);
        Assert.DoesNotContain("Wetter nicht verfügbar", phone);
    }

    [Fact]
    public void AStormPlaysTheAnnouncementFileAndRepeatsItAfterTwentySeconds()
    {
        using var game = new Game().WithCompany();
        Directory.CreateDirectory(game.UserData("Audio"));
        // A 3-second Ogg; the mod reads its length from the file's last page.
        File.WriteAllBytes(game.UserData("Audio/Unwetter.ogg"), Sound.Ogg(3));
        // From profile 3 of 4 every other change is a storm (the last profile): the run repeats until it was.
        string log;
        // The weather choice can vary, so the script reruns up to 30 times; the asserts check only
        // the last run's log.
        var runs = 0;
        do log = game.Run($"""
            scene "Altwalder_Kirmes 2"
            {string.Concat(Enumerable.Range(0, 4).Select(i => $"spawn Weather/Profiles/P{i}\n"))}
            spawn Weather Il2Cpp.Weather_Controller Weathers={string.Join(",", Enumerable.Range(0, 4).Select(i => "@/Weather/Profiles/P" + i))} c_Weather_ID=2
            wait 4
            key leftCtrl q
            click Verwaltung
            click Einstellungen
            click "Wetter jetzt wechseln"
            key escape
            frames 2
            call "Galrinia Gewitter Durchsage" UnityEngine.AudioSource.isPlaying
            wait 21
            quit
            """);
        while (!log.Contains("2 -> 3 von 4 Profilen") && ++runs < 30);

        Assert.Contains("Unwetter.ogg geladen (3.0 Sekunden)", log);
        Assert.Contains("Unwetter.ogg abgespielt (erste Wiedergabe)", log);
        // "= True" comes from the isPlaying call made two frames after the change.
        Assert.Contains("= True", log);
        // The 21 s wait passes the 20 s repeat.
        Assert.Contains("Unwetter.ogg abgespielt (Wiederholung nach 20 Sekunden)", log);
    }

    [Fact]
    public void TheAnnouncerPlaysTheRideFolderTestsAndRecordsThroughTheMicrophone()
    {
        using var game = new Game().WithCompany();
        // The ride is owned, and its announcer folder is named after it.
        game.Write("ride_ownership.json", new { OwnedRides = new Dictionary<string, bool> { ["Break Dance"] = true } });
        var folder = game.UserData("Rekommandeur/Break Dance");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "Ansage1.wav"), Sound.Wav(2));
        var log = game.Run("""
            scene "Altwalder_Kirmes 2"
            spawn "---Ride---/Breakdance/Seat_Pos_Operator"
            wait 5
            key leftCtrl q
            click Geschäfte
            click Rekommandeur
            click "Nur mit Mitarbeiter"
            wait 35
            call - JalsaVel.Core.RideAnnouncerManager.AnnouncementsPlayed
            click Testansage
            screen
            click Mikrofonstudio
            # the automatic method's Windows recorder cannot start here
            click "Mikrofon testen"
            click "Ansagen & Bonus"
            click "● Aufnahme"
            wait 4
            click Mikrofonstudio
            click "Methode wechseln"
            click "Mikrofon testen"
            wait 5.2
            screen
            click "Ansagen & Bonus"
            click "● Aufnahme"
            wait 4
            click "■ Stoppen"
            quit
            """);

        // One file in the folder, preloaded: 1/1.
        Assert.Contains("Vorgeladen: Break Dance / Ansage1.wav (1/1)", log);
        // During the 35 s wait, exactly one announcement played on its own.
        Assert.Contains("= 1", StartTests.Between(log, "AnnouncementsPlayed", "> click Testansage"));
        Assert.Contains("Status: Ansage wird abgespielt · Cache: 1/1", log);
        // The test announcement brings the count to 2.
        Assert.Contains("Ansagen gespielt: 2", log);
        // The second microphone method runs here and reports silence with an RMS of zero.
        Assert.Contains("Status: Kein Signal · RMS: 0.0000", log);
        // The recording after the method switch is saved into the ride's folder.
        var recording = Directory.GetFiles(folder, "EigeneAnsage_*.wav").Single();
        var wav = File.ReadAllBytes(recording);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        // Byte 24 of a WAV header holds the sample rate.
        Assert.Equal(44100, BitConverter.ToInt32(wav, 24));
        // More than 44100 bytes of audio after the 44-byte header.
        Assert.True(wav.Length > 44 + 44100);
    }
}

/// <summary>Sound files as a player drops them into the mod's folders.</summary>
internal static class Sound
{
    /// <summary>Mono 16-bit PCM silence at 44.1 kHz.</summary>
    internal static byte[] Wav(int seconds)
    {
        // Data size in bytes is 44100 samples × 2 bytes × seconds; for 2 seconds that is 176400.
        var data = 44100 * 2 * seconds;
        var s = new MemoryStream();
        using var w = new BinaryWriter(s);
        // The RIFF size is the file length minus the first 8 bytes: 36 header bytes plus the data.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // The fmt chunk is 16 bytes long and holds PCM format 1, 1 channel, 44100 Hz, 88200 bytes
        // per second (44100 × 2), a block of 2 bytes and 16 bits per sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
        // The data chunk is all zeros, which is silence.
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data); w.Write(new byte[data]);
        return s.ToArray();
    }

    /// <summary>An Ogg Vorbis stream's identification page (mono, 44.1 kHz) and a last page at the given length.</summary>
    internal static byte[] Ogg(int seconds)
    {
        // Each page has "OggS", version 0, header type 2, the 8-byte granule position, 12 zero
        // bytes for serial, sequence and checksum, then one segment whose length byte limits a
        // packet to 255 bytes.
        static byte[] Page(long granule, byte[] packet) =>
            [.. "OggS"u8, 0, 2, .. BitConverter.GetBytes(granule), .. new byte[12], 1, (byte)packet.Length, .. packet];
        // Packet type 1 and "vorbis", a zero version, 1 channel and 44100 Hz, with the remaining
        // fields zero.
        byte[] ident = [1, .. "vorbis"u8, 0, 0, 0, 0, 1, .. BitConverter.GetBytes(44100), .. new byte[13]];
        // The last page's granule is the sample count, so 44100 × 3 / 44100 gives the 3.0 seconds
        // the mod logs.
        return [.. Page(0, ident), .. Page(44100L * seconds, [0])];
    }
}
