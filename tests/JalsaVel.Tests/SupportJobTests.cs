/*
 * Tests support tickets and friends against the Backend fixture, with each game connected as a
 * named test player. The ticket test types on the support page's on-screen keyboard through Keys
 * and splits Run into two script parts. Between those parts, a callback acts as the administrator:
 * it waits with Live.Until for the player's message in the backend, then inserts a reply and
 * changes the ticket status while the game keeps running. The friend test adds and removes a
 * player from an online profile, then switches backend maintenance on to check that adding friends
 * is blocked.
 */
using System.Diagnostics;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Support tickets (Menu > Support) and friends (phone) against the backend stand-in.</summary>
public sealed class SupportJobTests(Backend backend) : IClassFixture<Backend>
{
    /// <summary>
    /// The 20-second wait lets the game finish starting and connecting before Ctrl+Q opens the menu
    /// on the way to the support page.
    /// </summary>
    private const string OpenSupport = "scene Main_Menu_Scene\nwait 20\nkey leftCtrl q\nframes 2\nclick Community\nframes 2\nclick Support\nframes 2\n";
    /// <summary>
    /// This opens the other player's profile from the online list in the park scene; the 10-second
    /// wait gives the list time to load.
    /// </summary>
    private const string OttosProfile = "scene Altwalder_Kirmes 2\nwait 20\nkey leftCtrl c\nframes 2\nclick Online-Spieler\nwait 10\nclick Ottopark\nframes 2\n";

    [Fact]
    public void OpenWriteReopenAndCloseATicketWithAnUnreadAdminReply()
    {
        using var game = backend.Connect(new Game().WithCompany("Ida"), "Ida", "Idapark");

        var log = game.Run(
            OpenSupport + Keys("KASSE", 575) + "click 1548 696\n" + Keys("KASSE DEFEKT", 575) + "click 1071 861\nwait 20",
            () =>
            {
                // The ticket id exists only once the player's first message has reached the
                // backend, so the callback waits for that row first.
                Live.Until(() => backend.Rows("support_messages").Count == 1);
                var id = backend.Rows("support_tickets", "select=id")[0]!["id"]!.GetValue<long>();
                backend.Insert("support_messages", new { ticket_id = id, sender_role = "admin", sender_name = "Support", message = "Bitte neu starten" });
                // Setting the status to waiting_player is what the list shows as "Rückfrage", with
                // one new reply.
                backend.Call(HttpMethod.Patch, "/rest/v1/support_tickets?id=eq." + id, new { status = "waiting_player" }, "return=minimal");
            },
            "click Aktualisieren\nwait 10\nscreen\n" + Keys("GEHT", 701) + "click Antwort\nwait 10\nscreen\nclick Schließen\nwait 10\nscreen\nquit");
        // A fresh run checks that the closed status and the unread count are still read back after
        // a restart.
        var restarted = game.Run(OpenSupport + "screen\nquit");

        var screens = log.Split("> screen");
        Assert.Contains("] Support Center · 1 neue Antwort(en)", screens[1]);
        // The label text contains a literal backslash-n between the status and the subject.
        Assert.Contains("] WM-000001 · Rückfrage\\nKASSE", screens[1]);
        Assert.Matches(@"\] SUPPORT · .*\n.*\] Bitte neu starten", screens[1]);
        // After the player answers, the ticket returns to the open status.
        Assert.Contains("Status: Offen", screens[2]);
        Assert.Matches(@"\] DU · .*\n.*\] GEHT", screens[2]);
        Assert.Contains("Status: Geschlossen", screens[3]);
        Assert.DoesNotContain("Antwort eingeben", screens[3]);
        Assert.Contains("] Support Center · 1 neue Antwort(en)", restarted);
        Assert.Contains("] WM-000001 · Geschlossen\\nKASSE", restarted);
        var ticket = Assert.Single(backend.Rows("support_tickets"))!;
        // The subject is the first text typed, and the category is Bug.
        Assert.Equal(("closed", "KASSE", "Bug"), (ticket["status"]!.GetValue<string>(), ticket["subject"]!.GetValue<string>(), ticket["category"]!.GetValue<string>()));
        // Ordered by id, the messages appear in the order they were sent: player, admin, player.
        Assert.Equal(["player KASSE DEFEKT", "admin Bitte neu starten", "player GEHT"],
                     backend.Rows("support_messages", "select=sender_role,message&order=id.asc").Select(m => $"{m!["sender_role"]} {m["message"]}"));
    }

    [Fact]
    public void AFriendIsAddedFromAProfileListedAndRemoved()
    {
        // The other player's row, with a fixed user id, is inserted before connecting so that the
        // online list shows them.
        backend.Insert("players", new { user_id = "22222222-3333-4444-5555-666666666666", player_name = "Otto", park_name = "Ottopark", money = 1000 });
        using var game = backend.Connect(new Game().WithCompany("Jan"), "Jan", "Janpark");

        var log = game.Run(OttosProfile + "click Freund hinzufügen\nframes 2\nclick BACK\nframes 2\nclick Freunde\nframes 2\nscreen\n"
            + "click Otto\nframes 2\nclick Freund entfernen\nframes 2\nclick BACK\nframes 2\nclick Freunde\nframes 2\nscreen\nquit");

        // Maintenance is switched on without blocking the economy, and friends are blocked anyway;
        // the Patch call afterwards turns it off again for the fixture's later tests.
        backend.Insert("service_maintenance", new { id = 1, enabled = true, block_economy = false });
        var blocked = game.Run(OttosProfile + "click Freund hinzufügen\nframes 2\nscreen\nquit");
        backend.Call(HttpMethod.Patch, "/rest/v1/service_maintenance?id=eq.1", new { enabled = false }, "return=minimal");

        var screens = log.Split("> screen");
        Assert.Contains("] ● Otto · Ottopark", screens[1]);
        Assert.Contains("Noch keine Freunde.", screens[2]);
        Assert.Contains("Freunde während der Online-Wartung gesperrt", blocked);
        // The friend list on disk is empty after the removal and the blocked add.
        Assert.Empty(game.Read("friends.json")["PlayerIds"]!.AsArray());
    }

    /// <summary>Clicks on the support page's on-screen keyboard (capitals, its top edge at the given y) that type the text.</summary>
    private static string Keys(string text, int top) =>
        OnScreenKeyboard.Type(text, ["QWERTZUIOP", "ASDFGHJKL", "YXCVBNMÄÖÜ"], [1f, 1f, 1f], 976, 652, 4, top + 15, 34);
}

/// <summary>Waits while the start runs, as the administrator acts while a player plays (see Repo.Run).</summary>
internal static class Live
{
    /// <summary>Waits (up to 30 s) until the condition holds, e.g. until the backend shows what the game sent.</summary>
    internal static void Until(Func<bool> condition)
    {
        // The condition is polled every 100 ms.
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // After 30 seconds the assertion fails the test with the given message.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "condition not met in time");
            Thread.Sleep(100);
        }
    }
}
