using System.Diagnostics;
using System.Text;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>J50 support tickets (Menu > Support) and J56 friends (phone) against the backend stand-in.</summary>
public sealed class SupportJobTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public void OpenWriteReopenAndCloseATicketWithAnUnreadAdminReply()
    {
        using var game = backend.Connect(new Game().WithCompany("Ida"), "Ida", "Idapark");

        var log = Live.Run(game,
            "scene Main_Menu_Scene\nwait 20\nkey leftCtrl q\nframes 2\nclick Community\nframes 2\nclick Support\nframes 2\n"
            + Keys("KASSE", 575) + "click 1548 696\n" + Keys("KASSE DEFEKT", 575) + "click 1071 861\nwait 20",
            () =>
            {
                Live.Until(() => backend.Rows("support_messages").Count == 1);
                var id = backend.Rows("support_tickets", "select=id")[0]!["id"]!.GetValue<long>();
                backend.Insert("support_messages", new { ticket_id = id, sender_role = "admin", sender_name = "Support", message = "Bitte neu starten" });
                backend.Call(HttpMethod.Patch, "/rest/v1/support_tickets?id=eq." + id, new { status = "waiting_player" }, "return=minimal");
            },
            "click Aktualisieren\nwait 10\nscreen\n" + Keys("GEHT", 701) + "click Antwort\nwait 10\nscreen\nclick Schließen\nwait 10\nscreen\nquit");
        var restarted = game.Run("scene Main_Menu_Scene\nwait 20\nkey leftCtrl q\nframes 2\nclick Community\nframes 2\nclick Support\nframes 2\nscreen\nquit");

        var screens = log.Split("> screen");
        Assert.Contains("] Support Center · 1 neue Antwort(en)", screens[1]);
        Assert.Contains("] WM-000001 · Rückfrage\\nKASSE", screens[1]);
        Assert.Matches(@"\] SUPPORT · .*\n.*\] Bitte neu starten", screens[1]);
        Assert.Contains("Status: Offen", screens[2]);
        Assert.Matches(@"\] DU · .*\n.*\] GEHT", screens[2]);
        Assert.Contains("Status: Geschlossen", screens[3]);
        Assert.DoesNotContain("Antwort eingeben", screens[3]);
        Assert.Contains("] Support Center · 1 neue Antwort(en)", restarted);
        Assert.Contains("] WM-000001 · Geschlossen\\nKASSE", restarted);
        var ticket = Assert.Single(backend.Rows("support_tickets"))!;
        Assert.Equal(("closed", "KASSE", "Bug"), (ticket["status"]!.GetValue<string>(), ticket["subject"]!.GetValue<string>(), ticket["category"]!.GetValue<string>()));
        Assert.Equal(["player KASSE DEFEKT", "admin Bitte neu starten", "player GEHT"],
                     backend.Rows("support_messages", "select=sender_role,message&order=id.asc").Select(m => $"{m!["sender_role"]} {m["message"]}"));
    }

    [Fact]
    public void AFriendIsAddedFromAProfileListedAndRemoved()
    {
        backend.Insert("players", new { user_id = "22222222-3333-4444-5555-666666666666", player_name = "Otto", park_name = "Ottopark", money = 1000 });
        using var game = backend.Connect(new Game().WithCompany("Jan"), "Jan", "Janpark");

        var log = game.Run("scene Altwalder_Kirmes 2\nwait 20\nkey leftCtrl c\nframes 2\nclick Online-Spieler\nwait 10\nclick Ottopark\nframes 2\n"
            + "click Freund hinzufügen\nframes 2\nclick BACK\nframes 2\nclick Freunde\nframes 2\nscreen\n"
            + "click Otto\nframes 2\nclick Freund entfernen\nframes 2\nclick BACK\nframes 2\nclick Freunde\nframes 2\nscreen\nquit");

        backend.Insert("service_maintenance", new { id = 1, enabled = true, block_economy = false });
        var blocked = game.Run("scene Altwalder_Kirmes 2\nwait 20\nkey leftCtrl c\nframes 2\nclick Online-Spieler\nwait 10\nclick Ottopark\nframes 2\nclick Freund hinzufügen\nframes 2\nscreen\nquit");
        backend.Call(HttpMethod.Patch, "/rest/v1/service_maintenance?id=eq.1", new { enabled = false }, "return=minimal");

        var screens = log.Split("> screen");
        Assert.Contains("] ● Otto · Ottopark", screens[1]);
        Assert.Contains("Noch keine Freunde.", screens[2]);
        Assert.Contains("Freunde während der Online-Wartung gesperrt", blocked);
        Assert.Empty(game.Read("friends.json")["PlayerIds"]!.AsArray());
    }

    /// <summary>Clicks on the support page's on-screen keyboard (capitals, its top edge at the given y) that type the text.</summary>
    private static string Keys(string text, int top)
    {
        string[] rows = ["QWERTZUIOP", "ASDFGHJKL", "YXCVBNMÄÖÜ"];
        var clicks = new StringBuilder();
        foreach (var c in text)
        {
            if (c == ' ') { clicks.Append($"click 1384 {top + 121}\n"); continue; }
            int row = Array.FindIndex(rows, r => r.Contains(c));
            float width = (652f - (rows[row].Length - 1) * 4f) / rows[row].Length;
            clicks.Append(FormattableString.Invariant($"click {976f + rows[row].IndexOf(c) * (width + 4f) + width / 2f:0.#} {top + row * 34 + 15}\n"));
        }
        return clicks.ToString();
    }
}

/// <summary>
/// The start with steps between the parts of its script, as the administrator acts while a player plays (answers a
/// ticket, ends an auction). Each part has run to its end before the step after it runs.
/// </summary>
internal static class Live
{
    private const string Marker = "frames 1";

    internal static string Run(Game game, params object[] parts)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(Repo.Output("stubs/MelonLoader"), "MelonLoader.dll"), "--game-dir", game.Dir,
                                    "--mod", Path.Combine(Repo.Output("001_JalsaVel"), "JalsaVel.dll") })
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var log = new StringBuilder();
        int echoed = 0, sent = 0;
        process.OutputDataReceived += (_, e) => { lock (log) { log.AppendLine(e.Data); if (e.Data == "> " + Marker) echoed++; } };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            foreach (var part in parts)
            {
                if (part is Action step)
                {
                    Until(() => { lock (log) return echoed == sent; });
                    step();
                    continue;
                }
                process.StandardInput.Write(part + "\n" + Marker + "\n");
                process.StandardInput.Flush();
                sent++;
            }
        }
        catch
        {
            process.Kill(true);
            throw;
        }
        process.StandardInput.Close();
        if (!process.WaitForExit(120_000)) process.Kill(true);
        process.WaitForExit();
        lock (log)
        {
            Assert.True(process.ExitCode == 0, log.ToString());
            return log.ToString();
        }
    }

    /// <summary>Waits (up to 30 s) until the condition holds, e.g. until the backend shows what the game sent.</summary>
    internal static void Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "condition not met in time");
            Thread.Sleep(100);
        }
    }
}
