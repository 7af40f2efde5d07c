/*
 * Checks the auction bid rules, support ticket validation and the warehouse key normalizer by
 * calling the mod's static managers directly. It then drives one refused guild treasury withdrawal
 * through the running game against a backend fixture. The in-process tests load settings and then
 * money inside a temporary game dir, so MoneyManager.Balance starts from that dir. The guild test
 * seeds backend rows and a session file before Run, then compares the company balance read off two
 * screen dumps.
 */
using JalsaVel.Core;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>The rules the guild, auction and support jobs rest on, in the mod's own code.</summary>
[Collection("InProcess")]
public sealed class OnlineRuleTests2
{
    [Fact]
    public void ABidMustBeatTheCurrentBidAndBeAffordableAndChargesOnlyTheRaise()
    {
        // The dir has to exist before ModSettings.Load and MoneyManager.Load read from it, and
        // disposing it at the end of the method drops the test's files.
        using var dir = new InGameDir();
        ModSettings.Load();
        MoneyManager.Load();
        var auction = new AuctionManager.AuctionEntry { Id = 1, ItemName = "Riesenrad", CurrentBid = 100m, EndsAt = DateTime.UtcNow.AddHours(1) };
        var balance = MoneyManager.Balance;

        // A raise of only 0.004 over the current 100 is still refused as not higher, and the
        // refusal takes no money.
        Assert.False(AuctionManager.PlaceBid(auction, 100.004m, out var low));
        Assert.Equal("Das Gebot muss höher sein als das aktuelle Gebot.", low);
        // The raise here is 1 + balance, one more than the company has, so the bid fails on money
        // rather than on height.
        Assert.False(AuctionManager.PlaceBid(auction, 101m + balance, out var broke));
        Assert.Equal("Nicht genug Geld.", broke);
        Assert.Equal(balance, MoneyManager.Balance);

        // Bidding 120 against 100 charges only the 20 difference, not the full bid.
        Assert.True(AuctionManager.PlaceBid(auction, 120m, out _));
        Assert.Equal(balance - 20m, MoneyManager.Balance);
    }

    [Fact]
    public void ATicketNeedsFourCharactersOfSubjectAndTenOfDescriptionAndAReplyATicketAndText()
    {
        // The subject is trimmed before counting, so "  abc  " has three characters, one short of
        // four.
        Assert.False(OnlineManager.CreateSupportTicket("Bug", "  abc  ", "Kasse ist defekt", out var subject));
        Assert.Equal("Der Betreff muss mindestens 4 Zeichen enthalten.", subject);
        Assert.False(OnlineManager.CreateSupportTicket("Bug", "Kasse", "  zu kurz  ", out var description));
        Assert.Equal("Die Beschreibung muss mindestens 10 Zeichen enthalten.", description);
        // Ticket id 0 counts as none selected; with id 7 the text " x " is refused, so trimmed
        // text of one character counts as no reply.
        Assert.False(OnlineManager.ReplySupportTicket(0, "Danke", out var noTicket));
        Assert.Equal("Kein Ticket ausgewählt.", noTicket);
        Assert.False(OnlineManager.ReplySupportTicket(7, " x ", out var noText));
        Assert.Equal("Bitte eine Antwort eingeben.", noText);
    }

    [Fact]
    public void RidePartsShareAWarehouseKeyWhateverTheirSpelling()
    {
        // Spaces are dropped, umlauts become ae/oe and ß becomes ss, and everything is lower case.
        Assert.Equal("stahltraegergroesse2", GuildCommunityManager.NormalizeInventoryKey(" Stahlträger Größe 2 "));
        Assert.Equal(GuildCommunityManager.NormalizeInventoryKey("Leucht-Kappen"), GuildCommunityManager.NormalizeInventoryKey("LEUCHT-KAPPEN!"));
    }
}

/// <summary>A guild error path through the start: the server's refusal leaves the player's money as it was.</summary>
public sealed class GuildRuleTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public void AWithdrawalTheServerRefusesCreditsNothing()
    {
        // SignUp gives the user id and refresh token that the session file below uses to log the
        // game in.
        var (uid, refresh) = OnlineRuleTests.SignUp(backend);
        backend.Insert("players", new { user_id = uid, player_name = "Kai", park_name = "Kaipark" });
        // The treasury holds only 500, less than the 1,000 € amount the script picks.
        backend.Insert("guilds", new { name = "Kleine Kasse", tag = "KK", invite_code = "KKKKKK", xp = 0, treasury = 500 });
        backend.Insert("guild_members", new { guild_id = 1, user_id = uid, player_name = "Kai", role = "chairman", contribution_xp = 0 });
        using var game = backend.Connect(new Game().WithCompany("Kai"), "Kai", "Kaipark");
        // The stored session lets the game reuse this account instead of creating a new one.
        game.Write("online_session.json", new { RefreshToken = refresh, UserId = uid });

        // The first dump shows the treasury before the withdrawal; the second comes after the
        // confirm click and ten waits.
        var log = game.Run("scene Main_Menu_Scene\nwait 20\n" + GuildJobTests.OpenGuild + GuildJobTests.Treasury
                           + "screen\nclick 1,000 €\nframes 2\nclick 1149 514\nwait 10\nscreen\nquit");

        var screens = log.Split("> screen");
        // screens[0] is the text before the first dump, so screens[1] is the treasury page before
        // the click.
        var balance = System.Text.RegularExpressions.Regex.Match(screens[1], @"Dein Firmenkonto: [\d,.]+ €").Value;
        Assert.Contains("Kasse 500.00 € · Rolle: Vorsitzender", screens[1]);
        Assert.NotEmpty(balance);
        Assert.Contains(balance, screens[2]);
        Assert.Contains("zu wenig in der Verbandskasse", log);
        Assert.DoesNotContain("aus der Verbandskasse ausgezahlt", log);
        // The server row still holds 500, so the refusal took nothing from the treasury.
        Assert.Equal(500m, backend.Rows("guilds", "select=treasury")[0]!["treasury"]!.GetValue<decimal>());
    }
}
