/*
 * Tests auctions, claims, permits and the DP shop by scripting one game client against a shared
 * backend. Between script parts it edits backend rows to move time and state forward. The first
 * case lists, bids and ends auctions by patching their end times, then checks balances, auction
 * statuses, claim rows and the local ride ownership file. The second routes the client through a
 * FlakyProxy that fails the first claim mark, and checks that the money is booked once. The third
 * signs up a player with loyalty points and checks the permit level, points and shop rows the
 * purchases leave.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>Auctions (Menu > Auktion) and authority permits and the DP shop against the backend stand-in.</summary>
public sealed class MarketJobTests(Backend backend) : IClassFixture<Backend>
{
    /// <summary>
    /// Seller and rival bidder for the first case; this user never runs a client and appears only
    /// in inserted and patched rows.
    /// </summary>
    private const string Otto = "11111111-2222-3333-4444-555555555555";

    [Fact]
    public void ListBidSettleAndTheClaimsMoveRidesAndMoney()
    {
        backend.Insert("players", new { user_id = Otto, player_name = "Otto", park_name = "Ottopark" });
        // Start, reserve and current bid all equal the given amount, and each auction ends an hour
        // from now, so it stays open until the test moves its end time.
        void Auction(string item, int bid) => backend.Insert("auctions", new { seller_user_id = Otto, seller_name = "Otto", item_name = item, start_price = bid, reserve_price = bid, current_bid = bid, ends_at = DateTime.UtcNow.AddHours(1) });
        Auction("Musik Express", 1000);
        // Max's bid of 1,050,000 € on this one is refused with the message checked below, while
        // the 1,100 € bid on Musik Express goes through.
        Auction("Wilde Maus", 1000000);
        using var game = backend.Connect(new Game().WithCompany("Max"), "Max", "Maxpark");
        // Max owns two rides, which the two listings in the script put up for auction; afterwards
        // none is left to list.
        game.Write("ride_ownership.json", new { OwnedRides = new Dictionary<string, bool> { ["Riesenrad"] = true, ["Spiegelkabinett"] = true } });
        string uid = "";
        decimal price = 0;

        var log = game.Run(
            "scene Main_Menu_Scene\nwait 20\nkey leftCtrl q\nframes 2\nclick Unternehmen\nframes 2\nclick Auktion\nwait 2\n"
            + "click Auktion einstellen\nwait 20\nclick Auktion einstellen\nwait 20\nscreen\nclick Bieten 1,050,000 €\nwait 20\nclick Bieten 1,100 €\nwait 20",
            () =>
            {
                uid = game.Read("online_session.json")["UserId"]!.GetValue<string>();
                // Waits until the server has booked the bid, shown by one economy row at revision
                // 1 with nothing pending, so the next dump shows the settled balance.
                Live.Until(() => backend.Rows("player_economy", "select=revision,pending_delta&user_id=eq." + uid) is [var e]
                                 && e!["revision"]!.GetValue<long>() == 1 && e["pending_delta"]!.GetValue<decimal>() == 0);
            },
            "wait 5\nscreen",
            () =>
            {
                // Otto bids exactly the reserve the game set for Spiegelkabinett, so it sells.
                // Then every active auction is made to have ended, leaving Riesenrad and Wilde
                // Maus without a winning bid. Maintenance is switched on and a new open auction is
                // added.
                price = backend.Rows("auctions", "select=reserve_price&item_name=eq.Spiegelkabinett")[0]!["reserve_price"]!.GetValue<decimal>();
                backend.Call(HttpMethod.Patch, "/rest/v1/auctions?item_name=eq.Spiegelkabinett", new { current_bid = price, highest_bidder_user_id = Otto, highest_bidder_name = "Otto" }, "return=minimal");
                backend.Call(HttpMethod.Patch, "/rest/v1/auctions?status=eq.active", new { ends_at = DateTime.UtcNow.AddMinutes(-1) }, "return=minimal");
                backend.Insert("service_maintenance", new { id = 1, enabled = true, block_economy = false });
                Auction("Autoscooter", 1000);
            },
            "click Aktualisieren\nwait 35\nscreen\nclick Auktion einstellen\nframes 2\nscreen\nclick Bieten 1,100 €\nframes 2\nscreen\nquit");
        // Switches maintenance off again, as the other cases of this class use the same backend.
        backend.Call(HttpMethod.Patch, "/rest/v1/service_maintenance?id=eq.1", new { enabled = false }, "return=minimal");

        var screens = log.Split("> screen");
        Assert.Contains("] Kein gekauftes Fahrgeschäft", screens[1]);
        Assert.Contains("] Verkäufer: Otto", screens[1]);
        Assert.Contains("Nicht genug Geld auf dem Server-Kontostand.", log);
        // The accepted bid takes 1,100 € from the balance; the sale later adds the reserve price.
        Assert.Equal(Balance(screens[1]) - 1100m, Balance(screens[2]));
        Assert.Equal(Balance(screens[2]) + price, Balance(screens[3]));
        Assert.Contains("] Musik Express", screens[3]);
        Assert.All(screens[4..], s => Assert.Contains("] Auktionen sind während der Online-Wartung gesperrt.", s));
        // Ordered by item name: Autoscooter, Musik Express, Riesenrad, Spiegelkabinett, Wilde
        // Maus. Only Autoscooter, added after the end times moved, is still active.
        Assert.Equal(["active", "sold", "expired", "sold", "expired"], backend.Rows("auctions", "select=status&order=item_name.asc").Select(a => a!["status"]!.GetValue<string>()));
        var claims = backend.Rows("auction_claims", "select=item_name,action,money_amount,claimed_at&order=item_name.asc&user_id=eq." + uid);
        // Winning a bid acquires the ride without money, an unsold listing returns the ride, and a
        // sale pays the reserve that Otto bid.
        Assert.Equal(["Musik Express acquire 0", "Riesenrad return 0", $"Spiegelkabinett sold {price}"],
                     claims.Select(c => $"{c!["item_name"]} {c["action"]} {c["money_amount"]}"));
        // Every claim has been marked as claimed.
        Assert.All(claims, c => Assert.NotNull(c!["claimed_at"]));
        var owned = game.Read("ride_ownership.json")["OwnedRides"]!;
        // In the local file, the won ride is added, the returned one kept and the sold one
        // dropped.
        Assert.Equal((true, true, false), (owned["Musik Express"]!.GetValue<bool>(), owned["Riesenrad"]!.GetValue<bool>(), owned["Spiegelkabinett"]!.GetValue<bool>()));
    }

    [Fact]
    public void AClaimWhoseMarkFailsIsPaidOnceByALaterRefresh()
    {
        // The first mark of the claim fails; the economy log sent after the second counts.
        var (marks, logged) = (0, false);
        // Only PATCH calls on auction_claims reach ++marks, since && stops early, and the first of
        // them fails. logged turns true once a transaction is posted after the second mark.
        using var proxy = new FlakyProxy(backend, call =>
        {
            logged |= marks == 2 && call.StartsWith("POST /rest/v1/economy_transactions");
            return call.StartsWith("PATCH /rest/v1/auction_claims") && ++marks == 1;
        });
        using var game = backend.Connect(new Game().WithCompany("Ole"), "Ole", "Olepark", proxy.Url);
        string uid = "";

        // The 700 claim is inserted only after the rules have loaded and the session file holds
        // the user id.
        game.Run("scene Main_Menu_Scene", new Retry("wait 1", output => output.Contains("[Regelwerk] Laden OK")), () =>
        {
            uid = game.Read("online_session.json")["UserId"]!.GetValue<string>();
            backend.Insert("auction_claims", new { user_id = uid, item_name = "Kettenflieger", action = "sold", money_amount = 700 });
        }, new Retry("wait 1", _ => logged && backend.Rows("economy_transactions", "select=id&source=eq.Auktion&user_id=eq." + uid).Count > 0), "quit");

        // Despite the failed first mark, one transaction of 700 is booked, not two.
        Assert.Equal([700m], backend.Rows("economy_transactions", "select=amount&source=eq.Auktion&user_id=eq." + uid).Select(t => t!["amount"]!.GetValue<decimal>()));
    }

    [Fact]
    public void APermitRaisesTheRideLimitAndAShopTitleIsBoughtAndActivated()
    {
        // Signs up a user directly and writes its refresh token into the session file, so the
        // client signs in as the player inserted with 400 loyalty points.
        var (uid, refresh) = OnlineRuleTests.SignUp(backend);
        backend.Insert("players", new { user_id = uid, player_name = "Paula", park_name = "Paulapark", loyalty_points = 400 });
        using var game = backend.Connect(new Game().WithCompany("Paula"), "Paula", "Paulapark");
        game.Write("online_session.json", new { RefreshToken = refresh, UserId = uid });

        // Opens the authority page and applies for a permit with the button at that position, then
        // buys and activates the Marktmeister title in the DP shop.
        var log = game.Run("scene Main_Menu_Scene\nwait 20\nkey leftCtrl q\nframes 2\nclick Verwaltung\nframes 2\nclick Wirtschaftsamt\nframes 2\nscreen\n"
            + "click 1538 482\nwait 10\nscreen\nclick DP-Shop\nframes 2\nclick Titel\nframes 2\nclick Kaufen\nframes 2\nclick SICHER?\nwait 10\n"
            + "click Aktivieren\nwait 10\nscreen\nquit");

        var screens = log.Split("> screen");
        Assert.Contains("] Fahrgeschäftslimit: 2 · Budenlimit: 2", screens[1]);
        Assert.Contains("] Behördenpunkte: 405 DP", screens[1]);
        // The permit raises the ride limit from 2 to 3, and the next permit is offered for 250 DP.
        Assert.Contains("] Fahrgeschäftslimit: 3 · Budenlimit: 2", screens[2]);
        Assert.Contains("] Erhöht das Fahrgeschäftslimit auf 4", screens[2]);
        Assert.Contains("] Antrag · 250 DP", screens[2]);
        Assert.Contains("] ● Titel: Marktmeister", screens[3]);
        Assert.Contains("] ✓ AKTIV", screens[3]);
        // The server ends with permit level 1 and 230 points left, one owned title and that title
        // active.
        var player = backend.Rows("players", "select=loyalty_points,ride_permit_level&user_id=eq." + uid)[0]!;
        Assert.Equal((1, 230), (player["ride_permit_level"]!.GetValue<int>(), player["loyalty_points"]!.GetValue<int>()));
        Assert.Equal("title_marktmeister", Assert.Single(backend.Rows("dp_shop_owned", "select=item_key&user_id=eq." + uid))!["item_key"]!.GetValue<string>());
        Assert.Equal("title_marktmeister", backend.Rows("dp_shop_settings", "select=active_shop_title&user_id=eq." + uid)[0]!["active_shop_title"]!.GetValue<string>());
    }

    /// <summary>
    /// Reads the amount after "Kontostand lokal + Datenbank:", drops the commas and parses with the
    /// invariant culture, so "1,234.50" gives 1234.50.
    /// </summary>
    private static decimal Balance(string screen) =>
        decimal.Parse(Regex.Match(screen, @"Kontostand lokal \+ Datenbank: ([\d,.]+) €").Groups[1].Value.Replace(",", ""), System.Globalization.CultureInfo.InvariantCulture);
}
