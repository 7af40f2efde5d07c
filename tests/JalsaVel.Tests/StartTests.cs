/*
 * Runs the game from the main menu to check the splash, saving on quit and reading back on the
 * next start, pausing and resuming economy mode with Ctrl+Alt+Q, and the manager menu's tabs. Each
 * test slices the log at "> screen" markers, either with Split or with Between, to assert on one
 * rendered screen at a time.
 */
using Xunit;

namespace JalsaVel.Tests;

/// <summary>The start, saving and reloading, economy mode, the manager menu.</summary>
public sealed class StartTests
{
    [Fact]
    public void StartShowsSplashAndCompanyHint()
    {
        using var game = new Game();
        var log = game.Run("scene Main_Menu_Scene\nframes 5\nscreen\nquit");

        Assert.Contains("JalsaVel v5.0.30", log);
        Assert.Contains("Wirtschaftsmodus ohne Lizenz initialisiert", log);
        Assert.Contains("Label [678,399,564,34] Wirtschaftsmodus Galrinia", log);
        Assert.Contains("Unternehmen gründen: STRG+Q", log);
    }

    [Fact]
    public void QuitSavesAndTheNextStartReadsBack()
    {
        using var game = new Game();
        // Ctrl+Alt+Q pauses economy mode before the company is founded; the quit then writes
        // settings, the money file and the ownership file.
        game.Run("scene Main_Menu_Scene\nkey leftCtrl leftAlt q\nquit");
        Assert.False(game.Read("settings.json")["EconomyModeEnabled"]!.GetValue<bool>());
        var balance = game.Read("money.json")["Balance"]!.GetValue<decimal>();
        Assert.True(File.Exists(game.UserData("ride_ownership.json")));

        // The second run reads the saved files, so Ctrl+Q shows the paused state and the balance
        // is unchanged.
        var log = game.Run("scene Main_Menu_Scene\nkey leftCtrl q\nframes 2\nscreen\nquit");

        Assert.Contains("Wirtschaftsmodus PAUSIERT", log);
        Assert.Equal(balance, game.Read("money.json")["Balance"]!.GetValue<decimal>());
    }

    [Fact]
    public void CtrlAltQPausesAndResumesEconomyMode()
    {
        using var game = new Game();
        var log = game.Run("""
            scene Main_Menu_Scene
            key leftCtrl q
            key leftCtrl leftAlt q
            frames 2
            screen
            click Finanzen
            screen
            click Online-Konten
            key leftCtrl leftAlt q
            frames 2
            screen
            quit
            """);

        // The first screen is the paused menu: settings are offered but the finances tab is not.
        var paused = Between(log, "> screen", "> click");
        Assert.Contains("Wirtschaftsmodus PAUSIERT", paused);
        Assert.Contains("Einstellungen", paused);
        Assert.DoesNotContain("Finanzen", paused);
        Assert.Contains("Wirtschaftsmodus wurde im Spiel aktiviert", log);
        // The finances tab was never opened while paused, so the later click on online accounts is
        // never logged.
        Assert.DoesNotContain("Klick: Online-Konten", log);
        var resumed = log[log.LastIndexOf("> screen", StringComparison.Ordinal)..];
        Assert.DoesNotContain("PAUSIERT", resumed);
        Assert.Contains("LVL 1", resumed);
    }

    [Fact]
    public void ManagerMenuOpensOnCompanySwitchesTabsAndCloses()
    {
        using var game = new Game();
        var log = game.Run("""
            scene Main_Menu_Scene
            key leftCtrl q
            frames 2
            screen
            click Finanzen
            frames 2
            screen
            key escape
            frames 2
            screen
            quit
            """);

        // Splitting at "> screen" leaves the text before the first screen at index 0, so index 1
        // is the first screen.
        var screens = log.Split("> screen");
        Assert.Contains("Geschäftsführer wählen", screens[1]);
        Assert.Contains("Label [624,257,1022,38] Finanzen", screens[2]);
        Assert.DoesNotContain("BEREICHE", screens[3]);
    }

    /// <summary>
    /// Returns the text from the first `from` up to the next `to` after it, or to the end if no
    /// `to` follows; the `from` marker itself is included. For example, Between(log, "&gt; screen",
    /// "&gt; click") gives the first screen up to the next click.
    /// </summary>
    internal static string Between(string text, string from, string to)
    {
        var start = text.IndexOf(from, StringComparison.Ordinal);
        var end = text.IndexOf(to, start + from.Length, StringComparison.Ordinal);
        return text[start..(end < 0 ? text.Length : end)];
    }
}
