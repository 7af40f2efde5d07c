/*
 * Online tab and chat tests that run game dirs against the test backend. The first seeds news, a
 * newspaper event, an admin notice, an event, a featured company and an active maintenance. It
 * then walks the Online tab pages, checks each screen, and checks what sign-up wrote to players,
 * player_economy and economy_transactions. The second sends a chat message from one game dir,
 * reads and answers it in another, then checks the chat rows' author fields.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Sign-in and sync, global chat: the start against the backend stand-in.</summary>
public sealed class OnlineJobTests(Backend backend) : IClassFixture<Backend>
{
    /// <summary>Enter until the send is taken: a busy online queue refuses it and keeps the draft, as a player would retry.</summary>
    private static readonly string Send = "wait 5\n" + string.Concat(Enumerable.Repeat("key enter\nwait 3\n", 6)) + "wait 20\n";
    /// <summary>
    /// Opens the Online tab through Ctrl+Q and Community.
    /// </summary>
    private const string OpenOnline = "key leftCtrl q\nframes 2\nclick Community\nframes 2\nclick Online\nframes 2\n";

    [Fact]
    public void SignsUpSyncsAndShowsTheOnlineTabPagesAndBanners()
    {
        backend.Insert("news", new { title = "Saisonstart", message = "Die Kirmes beginnt." });
        backend.Insert("newspaper_events", new { title = "Riesenrad verkauft", message = "Ein Park wächst.", event_type = "ride_sold" });
        // block_economy false keeps the economy open while chat stays locked, which screens[6]
        // checks.
        backend.Insert("service_maintenance", new { id = 1, enabled = true, message = "Server-Umzug heute Abend", block_economy = false });
        backend.Insert("player_admin_notices", new { title = "Bitte lesen", message = "Regeln beachten!" });
        // Started an hour ago and ending in five hours, so the event is live during the run and
        // shown with its 15% visitor bonus.
        backend.Insert("events", new { title = "Sommerfest", start_date = DateTime.UtcNow.AddHours(-1), end_date = DateTime.UtcNow.AddHours(5), visitor_bonus_percent = 15 });
        backend.Insert("featured_company", new { id = 1, player_name = "Erika", park_name = "Erikapark", ends_at = DateTime.UtcNow.AddDays(1) });
        using var game = backend.Connect(new Game().WithCompany("Anna", "Annafirma", "Annapark"), "Anna", "Annapark");

        // The six screens are, in order: the Online start page, the wealth ranking, news, events,
        // Wirtschaftsamt, and the phone messenger after an attempted send.
        var log = game.Run("scene Main_Menu_Scene\nwait 20\n" + OpenOnline + "screen\nclick RANGLISTE\nframes 2\nclick VERMÖGEN\nframes 2\nscreen\n"
                           + "click Zurück\nclick NEWS\nframes 2\nscreen\nclick Zurück\nclick EVENTS\nframes 2\nscreen\nclick Verwaltung\nframes 2\nclick Wirtschaftsamt\nframes 2\nscreen\n"
                           + "key escape\nframes 2\nkey leftCtrl c\nframes 2\nclick Messenger\nframes 2\ntype hallo\nkey enter\nframes 2\nscreen\nquit");
        // Maintenance is switched off again so that the class's chat test on the shared backend is
        // not blocked.
        backend.Call(HttpMethod.Patch, "/rest/v1/service_maintenance?id=eq.1", new { enabled = false }, "return=minimal");

        var screens = log.Split("> screen");
        Assert.Contains("Galrinia Online Services", screens[1]);
        Assert.Contains("Willkommen Anna · Annapark", screens[1]);
        Assert.Contains("⚠ WARTUNGSARBEITEN", screens[1]);
        Assert.Contains("Server-Umzug heute Abend", screens[1]);
        Assert.Contains("ADMIN-NACHRICHT · Bitte lesen", screens[1]);
        Assert.Matches(@"\] Anna\n.*\] Annapark\n.*\] [\d,.]+ €", screens[2]);
        Assert.Contains("] Saisonstart", screens[3]);
        Assert.Contains("] Riesenrad verkauft", screens[3]);
        Assert.Matches(@"\] Sommerfest\n.*\n.*\] \+15% Besucher · ", screens[4]);
        Assert.Matches(@"Unternehmen des Tages\n.*\n.*\n.*\] Nicht verfügbar", screens[5]);
        Assert.Contains("] Der Chat ist während der Online-Wartung gesperrt.", screens[6]);

        var session = game.Read("online_session.json");
        var uid = session["UserId"]!.GetValue<string>();
        var player = Assert.Single(backend.Rows("players", "select=*&user_id=eq." + uid));
        Assert.Equal("Annafirma", player!["company_name"]!.GetValue<string>());
        var economy = Assert.Single(backend.Rows("player_economy", "select=*&user_id=eq." + uid));
        // The economy row belongs to the company the session marks as active, and its balance
        // mirrors the players row's money.
        Assert.Equal(session["ActiveCompanyId"]!.GetValue<string>(), economy!["company_id"]!.GetValue<string>());
        Assert.Equal(player["money"]!.GetValue<decimal>(), economy["balance"]!.GetValue<decimal>());
        // At least one ledger entry for this user carries the source Erfolg.
        Assert.Contains(backend.Rows("economy_transactions", "select=source,balance_after&user_id=eq." + uid),
                        t => t!["source"]!.GetValue<string>() == "Erfolg");
    }

    [Fact]
    public void AChatMessageSentFromOneGameDirIsReadInAnother()
    {
        using var first = backend.Connect(new Game().WithCompany("Jonas"), "Jonas", "Jonaspark");
        using var second = backend.Connect(new Game().WithCompany("Lea"), "Lea", "Leapark");

        // Jonas runs first, so his message is on the backend before Lea's messenger loads.
        var sent = first.Run("scene Main_Menu_Scene\nwait 20\n" + OpenOnline + "click CHAT\nframes 2\nkey h\nkey a\nkey l\nkey l\nkey o\n" + Send + "screen\nquit");
        var read = second.Run("scene Main_Menu_Scene\nwait 20\nkey leftCtrl c\nframes 2\nclick Messenger\nwait 20\nscreen\ntype Servus\n" + Send + "screen\nquit");

        Assert.Contains("] hallo", sent.Split("> screen")[1]);
        // The reader sees the sender's name and a dd.MM. HH:mm time above the text.
        Assert.Matches(@"\] Jonas · \d\d\.\d\d\. \d\d:\d\d\n.*\] hallo", read.Split("> screen")[1]);
        Assert.Contains("] Servus", read.Split("> screen")[2]);
        var rows = backend.Rows("chat_messages", "select=user_id,player_name,park_name,message&order=id.asc");
        var hallo = Assert.Single(rows, r => r!["message"]!.GetValue<string>() == "hallo")!;
        Assert.Equal(("Jonas", "Jonaspark", first.Read("online_session.json")["UserId"]!.GetValue<string>()),
                     (hallo["player_name"]!.GetValue<string>(), hallo["park_name"]!.GetValue<string>(), hallo["user_id"]!.GetValue<string>()));
        Assert.Equal("Lea", Assert.Single(rows, r => r!["message"]!.GetValue<string>() == "Servus")!["player_name"]!.GetValue<string>());
    }
}
