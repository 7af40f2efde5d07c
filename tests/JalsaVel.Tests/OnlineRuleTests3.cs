/*
 * Exercises the rulebook page builder, the community milestone choice, stand fee collection and
 * the season rollover in the managers' own code. Private methods are called by reflection through
 * Private.Invoke. The stateful tests each load settings and money in a fresh temporary dir. Each
 * one then hands the manager a file or a booking and reads back the saved JSON or the balance.
 */
using JalsaVel.Core;
using Xunit;
using static JalsaVel.Tests.Private;

namespace JalsaVel.Tests;

/// <summary>The rules the rulebook, season, travel and community jobs rest on, in the mod's own code.</summary>
[Collection("InProcess")]
public sealed class OnlineRuleTests3
{
    [Fact]
    public void RulebookPagesPackWholeParagraphsUpTo1500Characters()
    {
        // a and b with a break between them fit in one 1500-character page, and adding c would
        // not; longOne alone is over 1500 yet stays whole.
        string a = new('a', 700), b = new('b', 700), c = new('c', 200), longOne = new('d', 1600);

        // CRLF pairs, triple and double line breaks all count as one paragraph break, and a joined
        // page uses a plain double newline.
        var pages = (string[])Invoke(typeof(RulebookManager), "BuildPages", a + "\r\n\r\n" + b + "\n\n\n" + c + "\n\n" + longOne + "\n\n" + c)!;

        Assert.Equal([a + "\n\n" + b, c, longOne, c], pages);
        // Text that is only whitespace yields a single placeholder page.
        Assert.Equal(["Kein Regeltext vorhanden."], (string[])Invoke(typeof(RulebookManager), "BuildPages", " \n ")!);
    }

    [Fact]
    public void TheNextCommunityMilestoneIsTheLowestReachedOneNotYetClaimed()
    {
        // With a target of 100 the progress reads directly as a percent.
        static int Next(long progress, bool c25 = false, bool c50 = false, bool c75 = false, bool c100 = false) =>
            new ProgressionTaskManager.TaskView { Progress = progress, Target = 100, Claimed25 = c25, Claimed50 = c50, Claimed75 = c75, Claimed100 = c100 }.NextClaimPercent;

        Assert.Equal(0, Next(24));
        // At 80 the 25, 50 and 75 marks are reached and none is claimed, so the lowest one, 25, is
        // next.
        Assert.Equal(25, Next(80));
        Assert.Equal(50, Next(60, c25: true));
        Assert.Equal(100, Next(150, true, true, true));
        // At 100 with every mark claimed, 0 means nothing is left to claim.
        Assert.Equal(0, Next(100, true, true, true, true));
    }

    [Fact]
    public void AStandFeeTheCompanyCannotPayInFullStaysOpenUntilALaterRefreshCollectsTheRest()
    {
        using var dir = new InGameDir();
        ModSettings.Load();
        MoneyManager.Load();
        TravelPlaceManager.Initialize();
        var balance = MoneyManager.Balance;
        // The fee is 1000 more than the company holds, so it cannot be paid in one go.
        var booking = new TravelPlaceManager.Booking { Id = 7, Status = "accepted", StandFee = balance + 1000m, PlaceName = "Frühlingskirmes" };
        void Refresh() => Invoke(typeof(TravelPlaceManager), "ProcessNewStandFees", (object)new[] { booking });

        // The first refresh takes the whole balance as a part payment on booking 7.
        Refresh();
        Assert.Equal(0m, MoneyManager.Balance);
        Assert.Equal(balance, TravelPlaceManager.PaidFeeForBooking(7));
        // A refresh on an empty account collects nothing more.
        Refresh();
        Assert.Equal(balance, TravelPlaceManager.PaidFeeForBooking(7));

        // After 5000 is added, the next refresh collects the missing 1000 and leaves 4000; the
        // extra refresh shows a settled fee is not charged again.
        MoneyManager.AddMoney(5000m);
        Refresh();
        Refresh();
        Assert.Equal(balance + 1000m, TravelPlaceManager.PaidFeeForBooking(7));
        Assert.Equal(4000m, MoneyManager.Balance);
        Assert.Contains("\"ChargedBookingIds\":[7]", File.ReadAllText(ModPaths.TravelPlacesFile).Replace(" ", "").Replace("\n", ""));
    }

    [Fact]
    public void ANewMonthZeroesOnlyTheSeasonFiguresAndKeepsTheMoney()
    {
        using var dir = new InGameDir();
        ModSettings.Load();
        MoneyManager.Load();
        var balance = MoneyManager.Balance;
        var current = DateTime.UtcNow.ToString("yyyy-MM");

        // A file for the current month keeps its 600 active seconds through Initialize.
        File.WriteAllText(ModPaths.SeasonProgressFile, $$"""{"SeasonKey":"{{current}}","StartIncome":0,"ActiveSeconds":600}""");
        SeasonCompetitionManager.Initialize();
        Assert.Equal(600, Progress()["ActiveSeconds"]!.GetValue<double>());

        // A file from an earlier month is reset to the current month with zeroed time and a new
        // start income, and the balance is untouched.
        File.WriteAllText(ModPaths.SeasonProgressFile, """{"SeasonKey":"2000-01","StartIncome":-5000,"ActiveSeconds":600}""");
        SeasonCompetitionManager.Initialize();
        var fresh = Progress();
        Assert.Equal((current, 0d), (fresh["SeasonKey"]!.GetValue<string>(), fresh["ActiveSeconds"]!.GetValue<double>()));
        Assert.NotEqual(-5000m, fresh["StartIncome"]!.GetValue<decimal>());
        Assert.Equal(balance, MoneyManager.Balance);

        static System.Text.Json.Nodes.JsonNode Progress() => System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(ModPaths.SeasonProgressFile))!;
    }
}
