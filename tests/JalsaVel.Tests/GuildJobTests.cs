/*
 * Drives two game clients against one shared backend through scripted UI commands, then checks
 * both the printed screens and the backend rows. Each Run takes script text with one command per
 * line, and actions passed between script parts run at that point. The output is then split at
 * every "> screen" to get one dump per screen command. The first case chains three runs: founding
 * by Max; joining, claiming and leaving by Eva; then management by Max. Later runs therefore
 * depend on rows the earlier ones wrote. The second case sends one client through a FlakyProxy
 * that fails a chosen call.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Guild (Menu > Verbände, phone Guild page) and community tasks against the backend stand-in.</summary>
public sealed class GuildJobTests(Backend backend) : IClassFixture<Backend>
{
    /// <summary>
    /// Path from a scene to the guild page: the Ctrl+Q menu, then Community, then Verbände, with
    /// frames between the clicks so each page appears before the next click.
    /// </summary>
    internal const string OpenGuild = "key leftCtrl q\nframes 2\nclick Community\nframes 2\nclick Verbände\nwait 2\n";
    // Guild sub-tabs whose captions other labels repeat, by their centres.
    internal const string Members = "click 806 380\nframes 2\n", Tasks = "click 934 380\nframes 2\n", Treasury = "click 1446 380\nframes 2\n";

    [Fact]
    public void FoundJoinChatPayStoreClaimAssignRolesLeaveAndRemove()
    {
        // Two clients on the same backend, so Eva can later join the guild that Max founds.
        using var max = backend.Connect(new Game().WithCompany("Max"), "Max", "Maxpark");
        using var eva = backend.Connect(new Game().WithCompany("Eva", "Evafirma", "Evapark"), "Eva", "Evapark");

        // Max founds the guild, posts "hallo" in its chat, pays in until the treasury holds
        // 10,000.00 € and stores ride parts in the guild warehouse. These steps give the
        // activities created, deposit and inventory_in that are checked at the end.
        var founded = max.Run("scene Main_Menu_Scene\nwait 20\n" + OpenGuild + "click Neuen Verband gründen\nframes 2\nclick Verband jetzt gründen\nwait 20\n"
            + "click Chat\nframes 2\nkey h\nkey a\nkey l\nkey l\nkey o\nkey enter\nwait 20\nscreen\n"
            + Treasury + "click 1,000 €\nframes 2\nclick 764 514\nframes 2\nkey digit0\nclick 985 514\nwait 20\n"
            + "click Lager\nframes 2\nclick 910 662\nframes 2",
            // "Einlagern" is off while an online request runs: the ones under way finish first.
            () => Thread.Sleep(500),
            "click 725 704\nwait 20\nscreen\nquit");
        // Exactly one guild exists after founding, and its invite code is what Eva types below.
        var guild = (JsonObject)Assert.Single(backend.Rows("guilds"))!;
        // Claiming this guild task pays 500 € into the treasury, so it goes from 10,000 to 10,500
        // as asserted later.
        backend.Insert("guild_tasks", new { title = "Gemeinsam öffnen", metric = "active_seconds", target_value = 30, reward_xp = 200, reward_money = 500, reward_dp = 3 });
        backend.Insert("community_tasks", new { title = "Besucherflut", metric = "visitors", target_value = 10, reward_dp = 7, reward_money = 2500 });
        // A contribution of 12 from another user already passes the community target of 10, so Eva
        // can claim its 2,500 € at once.
        backend.Insert("community_task_contributions", new { task_id = 1, user_id = "someone-else", amount = 12 });
        // Turns the invite code into one key command per character: digits become "key digitN" and
        // letters are lowercased, so "A7" becomes "key a" then "key digit7".
        var code = string.Join("", guild["invite_code"]!.GetValue<string>().Select(c => char.IsDigit(c) ? $"key digit{c}\n" : $"key {char.ToLowerInvariant(c)}\n"));

        // Eva joins by code, claims the community reward, leaves via Ctrl+C and joins again from
        // the public list, which logs the activities joined, left, joined in that order.
        var joined = eva.Run("scene Altwalder_Kirmes 2\nwait 20\n" + OpenGuild + "click Mit Einladungscode beitreten\nframes 2\n" + code + "click Verband beitreten\nwait 20\n"
            + "click Online\nframes 2\nclick COMMUNITY-ZIELE\nwait 20\nscreen\nclick Abholen\nwait 20\nscreen\nkey escape\nframes 2\n"
            + "key leftCtrl c\nframes 2\nclick Verband\nwait 20\nclick Verlassen\nwait 20\nscreen\nkey leftCtrl c\nframes 2\n"
            + "key leftCtrl q\nframes 2\nclick Verbände\nframes 2\nclick Öffentliche Verbände anzeigen\nwait 20\nclick Beitreten\nwait 20\nscreen\nquit");
        // Max claims the guild task, makes Eva treasurer, then clicks the same spot five times.
        // After that the guild is down to one member and the activity "removed" is logged.
        var managed = max.Run("scene Main_Menu_Scene\nwait 40\n" + OpenGuild + Tasks + "click Abholen\nwait 20\nscreen\n"
            + Members + "click Verwalten\nframes 2\nclick Schatzmeister\nwait 20\nscreen\n"
            + string.Concat(Enumerable.Repeat("click 1555 785\nwait 3\n", 5)) + "wait 20\nscreen\nquit");

        // Element 0 is the output before the first screen command, so screens[i] is the dump of
        // the i-th screen.
        var screens = founded.Split("> screen");
        Assert.Contains("] [MSV] Mein Schaustellerverband · Level 1", screens[1]);
        Assert.Contains("] hallo", screens[1]);
        Assert.Contains("Kasse 10,000.00 € · Rolle: Vorsitzender", screens[2]);
        Assert.Contains("] Schmierfett · Eigen: 90 kg · Verband: 10", screens[2]);
        screens = joined.Split("> screen");
        Assert.Contains("] Abgeholt", screens[2]);
        // The claimed community reward adds its 2,500 € to Eva's balance between the two dumps.
        Assert.Equal(Money(screens[1]) + 2500m, Money(screens[2]));
        Assert.Contains("] Du bist noch in keinem Verband.", screens[3]);
        Assert.Contains("2/10 Mitglieder · Kasse 10,000.00 € · Rolle: Mitglied", screens[4]);
        screens = managed.Split("> screen");
        Assert.Contains("2/10 Mitglieder · Kasse 10,500.00 €", screens[1]);
        Assert.DoesNotContain("Abholen", screens[1]);
        Assert.Contains(" Eva · Schatzmeister · ", screens[2]);
        Assert.Contains("1/10 Mitglieder", screens[3]);

        // Read again, as the earlier copy was taken before the later runs changed the treasury.
        guild = (JsonObject)Assert.Single(backend.Rows("guilds"))!;
        Assert.Equal(10500m, guild["treasury"]!.GetValue<decimal>());
        Assert.Equal("hallo", Assert.Single(backend.Rows("guild_chat"))!["message"]!.GetValue<string>());
        // Of the stored Schmierfett, 10 sit in the guild inventory while 90 kg stay with Max, as
        // the screen showed.
        Assert.Equal(10, Assert.Single(backend.Rows("guild_inventory", "select=item_key,quantity&item_key=eq.ridepart:schmierfett"))!["quantity"]!.GetValue<int>());
        Assert.Equal("chairman", Assert.Single(backend.Rows("guild_members"))!["role"]!.GetValue<string>());
        // In id order, the activity log records the three runs in sequence: Max's founding, Eva's
        // join, leave and rejoin, then Max's task claim, role change and removal.
        Assert.Equal(["created", "deposit", "inventory_in", "joined", "left", "joined", "task", "role", "removed"],
                     backend.Rows("guild_activity", "select=activity_type&order=id.asc").Select(a => a!["activity_type"]!.GetValue<string>()));
        // Eva's user id comes from the session file her client wrote; exactly one claim row for
        // her shows the reward was claimed once.
        Assert.Single(backend.Rows("community_task_claims", "select=id&user_id=eq." + eva.Read("online_session.json")["UserId"]!.GetValue<string>()));
    }

    [Fact]
    public void StoredPartsStayInTheWarehouseWhenTheRefreshAfterTheDepositFails()
    {
        // A backend of its own, as the other case counts the guilds.
        using var server = new Backend();
        // The refresh that follows a stored deposit fails.
        var (stored, failed) = (false, false);
        // The predicate returns true for the one call to fail: the first get_my_guild after a
        // guild_inventory_change has been seen. From then on failed stays true and every call
        // passes.
        using var proxy = new FlakyProxy(server, call =>
        {
            // After the single failure, every later call goes through.
            if (failed) return false;
            if (call.EndsWith("/rpc/guild_inventory_change")) stored = true;
            return failed = stored && call.EndsWith("/rpc/get_my_guild");
        });
        // Nina's client talks to the backend through the proxy's address, so the predicate sees
        // each of its calls.
        using var nina = server.Connect(new Game().WithCompany("Nina"), "Nina", "Ninapark", proxy.Url);

        // Each Retry repeats its script until its check holds: the rules are loaded, the Lager tab
        // shows, the deposit is sent, the refresh has failed, and after Aktualisieren "Verband:
        // 10" shows again.
        var log = nina.Run("scene Main_Menu_Scene", new Retry("wait 1", output => output.Contains("[Regelwerk] Laden OK")),
            OpenGuild + "click Neuen Verband gründen\nframes 2\nclick Verband jetzt gründen",
            new Retry("wait 1\nscreen", output => Last(output).Contains("] Lager\n")),
            "click Lager\nframes 2\nclick 910 662\nframes 2",
            // "Einlagern" is off while an online request runs, so it is clicked until the deposit is sent.
            new Retry("click 725 704\nwait 1", _ => stored), new Retry("wait 1", _ => failed),
            "click Aktualisieren", new Retry("wait 1\nscreen", output => Last(output).Contains(" · Verband: 10\n")), "quit");

        // The guild count stays on the warehouse line after the failed refresh and the manual one.
        Assert.Contains("] Schmierfett · Eigen: 90 kg · Verband: 10", Last(log));
    }

    /// <summary>The last screen in the output.</summary>
    private static string Last(string output) => output[Math.Max(0, output.LastIndexOf("> screen", StringComparison.Ordinal))..];

    /// <summary>
    /// Takes the amount before " €   ·" in a dump, drops the thousands commas and parses with the
    /// invariant culture, so "] 12,345.67 €   ·" gives 12345.67.
    /// </summary>
    private static decimal Money(string screen) => decimal.Parse(
        System.Text.RegularExpressions.Regex.Match(screen, @"\] ([\d,.]+) €   ·").Groups[1].Value.Replace(",", ""), System.Globalization.CultureInfo.InvariantCulture);
}
