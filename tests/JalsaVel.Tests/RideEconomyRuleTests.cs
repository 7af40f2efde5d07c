/*
 * Tests the ride economy rules in process. Each test writes JSON files into a temporary game dir
 * and loads every manager from them through Load. It then calls one manager's Update or action and
 * checks the balance, a view or the saved file. Load must run first in each test. Dispose resets
 * ownership and staff because the managers are static and outlive the test instance.
 */
using System.Text.Json.Nodes;
using JalsaVel.Core;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>The rules the ride economy jobs rest on: inspection closing and schedule, repair, services and parts, wages and the
/// technician, diagnosis training, the daily market, achievement rewards, task periods.</summary>
[Collection("InProcess")]
public sealed class RideEconomyRuleTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own dir, which is removed
    /// in Dispose.
    /// </summary>
    private readonly InGameDir dir = new();

    /// <summary>A fresh game dir with these files, the owned rides and today's market at base prices, loaded.</summary>
    private void Load(params (string File, string Json)[] files)
    {
        // A factor of 1 for every supported ride keeps each price at its base.
        var market = string.Join(",", RidePriceCatalog.GetSupportedRides().Select(r => $"\"{r.Name}\":1"));
        // Dating the market today stops Load from rolling new factors.
        Write("ride_market.json", $$"""{"MarketDate":"{{DateTime.Today:yyyy-MM-dd}}","Factors":{""" + market + "}}");
        Write("ride_ownership.json", """{"OwnedRides":{"Riesenrad":true,"Turaka":true}}""");
        // The extra files are written after the defaults, so a test can replace
        // ride_ownership.json, as the achievement test does.
        foreach (var (file, json) in files)
            Write(file, json);
        // Loading happens only after every file is written, so each manager reads this test's
        // data.
        ModSettings.Load();
        MoneyManager.Load();
        EconomyStatistics.Load();
        RideMarketManager.Load();
        RideOwnershipManager.Initialize();
        RideOperatingCostManager.Load();
        RideInspectionManager.Load();
        RideMaintenanceManager.Load();
        RidePartsInventoryManager.Load();
        RideEmployeeManager.Load();
        TechnicianGameplayManager.Load();
        AchievementManager.Load();
        ProgressionTaskManager.Initialize();
    }

    private void Write(string file, string json) => File.WriteAllText(dir.UserData(file), json);

    private JsonNode Read(string file) => JsonNode.Parse(File.ReadAllText(dir.UserData(file)))!;

    /// <summary>
    /// The payment leaves exactly the given amount, and the assert fails the test if TryPay
    /// refuses.
    /// </summary>
    private static void SpendAllBut(decimal left) => Assert.True(MoneyManager.TryPay(MoneyManager.Balance - left, "Test"));

    public void Dispose()
    {
        // Back to an empty park, so no later in-process test finds these rides or staff.
        RideOwnershipManager.ResetOwnership();
        RideEmployeeManager.Load();
        dir.Dispose();
    }

    [Fact]
    public void InspectionClosesARideBelowFortyPercentAndReopensItAtForty()
    {
        // A condition of 39.99 is just below the 40 % limit.
        Load(("ride_operating_costs.json", """{"RideCondition":{"Riesenrad":39.99}}"""));

        RideInspectionManager.Update();
        Assert.True(RideInspectionManager.IsClosed("Riesenrad"));
        Assert.False(RideIncomeManager.IsOperational("Riesenrad"));

        // Exactly 40 reopens the ride, so the limit is inclusive.
        RideOperatingCostManager.DeveloperSetCondition("Riesenrad", 40m);
        RideInspectionManager.Update();
        Assert.False(RideInspectionManager.IsClosed("Riesenrad"));
        // The Turaka has no condition in the file and is never closed.
        Assert.False(RideInspectionManager.IsClosed("Turaka"));
    }

    [Fact]
    public void AnOverdueInspectionRunsAndTheNextOneCountsFromTheDayItRan()
    {
        // With 9 billed hours and the last inspection on day 1, the next one was due on day 8, a
        // seven-day interval, so it is overdue.
        Load(("ride_operating_costs.json", """{"BilledHours":9}"""), ("ride_inspection.json", """{"LastInspectionDay":1}"""));
        Assert.Equal(8, RideInspectionManager.NextInspectionDay);

        RideInspectionManager.Update();

        // The new due day counts from day 9, when the inspection ran, not from day 8, when it was
        // due.
        Assert.Equal(16, RideInspectionManager.NextInspectionDay);
        Assert.Equal(9, Read("ride_inspection.json")["LastInspectionDay"]!.GetValue<int>());
    }

    [Fact]
    public void RepairIsChargedByDamageAndPriceAndABrokeRepairChangesNothing()
    {
        Load(("ride_operating_costs.json", """{"RideCondition":{"Riesenrad":60,"Turaka":10}}"""));
        var balance = MoneyManager.Balance;

        // 1,800,000 € purchase price × 40 % damage × 8 %.
        Assert.Equal(57_600m, RideOperatingCostManager.GetRepairCost("Riesenrad"));
        Assert.True(RideOperatingCostManager.Repair("Riesenrad"));
        Assert.Equal(balance - 57_600m, MoneyManager.Balance);
        Assert.Equal(100m, RideOperatingCostManager.GetCondition("Riesenrad"));
        Assert.Equal(57_600m, EconomyStatistics.GetTotal().RepairExpenses);
        // At 100 % there is nothing left to repair, so a second repair is refused.
        Assert.False(RideOperatingCostManager.Repair("Riesenrad"));

        // The 1,000 € left is too little to repair the Turaka at 90 % damage, so the refusal must
        // leave both money and condition as they were.
        SpendAllBut(1_000m);
        Assert.False(RideOperatingCostManager.Repair("Turaka"));
        Assert.Equal(10m, RideOperatingCostManager.GetCondition("Turaka"));
        Assert.Equal(1_000m, MoneyManager.Balance);
    }

    [Fact]
    public void AServiceShortOfPartsTakesNoMoneyAndAPackIsPricedForTheSpaceLeft()
    {
        // A null ride entry in the file loads as a ride at 100.
        Load(("ride_maintenance.json", """{"Rides":{"Riesenrad":{"Cleaning":20},"Turaka":null}}"""),
             ("ride_parts_inventory.json", """{"Items":[{"Name":"Reinigungsmittel","Current":2},{"Name":"Schmierfett","Current":96}]}"""));
        var balance = MoneyManager.Balance;

        // Two units of cleaner are too few for a service, so it fails without charging.
        Assert.False(RideMaintenanceManager.ServiceCleaning("Riesenrad"));
        Assert.Equal(balance, MoneyManager.Balance);
        Assert.Equal(20m, RideMaintenanceManager.GetView("Riesenrad").Cleaning);
        // The saved file holds a full entry for the ride that was null.
        Assert.Equal(100m, Read("ride_maintenance.json")["Rides"]!["Turaka"]!["Cleaning"]!.GetValue<decimal>());

        // 4 of a 10 kg pack fit: 250 € × 4 / 10.
        Assert.True(RidePartsInventoryManager.TryBuyPack("Schmierfett"));
        Assert.Equal(balance - 100m, MoneyManager.Balance);
        // Grease now stands at its 100 limit, so a further pack has no space and is refused.
        Assert.False(RidePartsInventoryManager.TryBuyPack("Schmierfett"));

        Assert.True(RidePartsInventoryManager.TryBuyPack("Reinigungsmittel"));
        Assert.True(RideMaintenanceManager.ServiceCleaning("Riesenrad"));
        Assert.Equal(100m, RideMaintenanceManager.GetView("Riesenrad").Cleaning);
        Assert.Equal(7m, RidePartsInventoryManager.GetItems().Single(x => x.Name == "Reinigungsmittel").Current);
        // The total is 100 € for the grease, 160 € for the cleaner pack and 75 € for the cleaning
        // service.
        Assert.Equal(balance - 100m - 160m - 75m, MoneyManager.Balance);
    }

    [Fact]
    public void AnUnpaidWageDismissesTheEmployeeAndAPaidOneRaisesSatisfaction()
    {
        // Both wages were last paid long ago, so both are due on this Update.
        Load(("ride_employees.json", """
            {"Employees":[{"RideName":"Riesenrad","Role":"Operator","Name":"Tom","DailyWage":90,"Satisfaction":90,"LastWageDay":"2000-01-01"},
                          {"RideName":"Turaka","Role":"Operator","Name":"Mia","DailyWage":90,"Satisfaction":90,"LastWageDay":"2000-01-01"}]}
            """));
        // 100 € covers one 90 € wage; the first employee is paid, leaving 10, and the second
        // cannot be paid.
        SpendAllBut(100m);

        RideEmployeeManager.Update();

        // Being paid raises satisfaction from 90 to 92.
        Assert.Equal(92, RideEmployeeManager.GetOperator("Riesenrad").Satisfaction);
        Assert.Null(RideEmployeeManager.GetOperator("Turaka"));
        Assert.Equal(10m, MoneyManager.Balance);
        // The dismissal is saved, leaving one employee in the file.
        Assert.Single(Read("ride_employees.json")["Employees"]!.AsArray());
    }

    [Fact]
    public void ADueTechnicianServicesTheFirstValueBelowFortyFiveOnlyOnce()
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // Cleaning at 30 is the first value below 45, and Parts at 20 is below it too. A check
        // tick of 1 makes the technician due at once, and today's wage day means no wage is taken.
        Load(("ride_maintenance.json", """{"Rides":{"Riesenrad":{"Lubrication":90,"Cleaning":30,"Parts":20}}}"""),
             ("ride_employees.json", $$"""{"Employees":[{"RideName":"Riesenrad","Role":"Techniker","Name":"Ben","DailyWage":140,"LastWageDay":"{{today}}","NextTechnicianCheckUtcTicks":1}]}"""));

        RideEmployeeManager.Update();
        // The second Update leaves Parts at 20 and the count at 1, so one due check services one
        // value.
        RideEmployeeManager.Update();

        var view = RideMaintenanceManager.GetView("Riesenrad");
        Assert.Equal(100m, view.Cleaning);
        Assert.Equal(20m, view.Parts);
        Assert.Equal(1, RideEmployeeManager.GetTechnician("Riesenrad").ServicesCompleted);
    }

    [Fact]
    public void DiagnosisCountsWrongGuessesAndAPaidTechnicianClosesTheCase()
    {
        Load();
        var fault = TechnicianGameplayManager.StartCase("Riesenrad")!;
        // The first listed action that is not the fault's correct one is used as the wrong guess.
        var wrong = new[] { "Sensor prüfen", "Motorschutz prüfen", "Steuerung neu starten" }.First(x => x != fault.CorrectAction);

        Assert.StartsWith("Keine Ursache gefunden. Hinweis: ", TechnicianGameplayManager.Diagnose("Riesenrad", wrong));
        // The correct action in upper case still matches, so the comparison ignores case.
        Assert.StartsWith("Fehler gefunden und behoben", TechnicianGameplayManager.Diagnose("Riesenrad", fault.CorrectAction.ToUpperInvariant()));
        // Both the wrong guess and the right one count as attempts.
        Assert.Equal(2, fault.Attempts);
        Assert.Equal(1, TechnicianGameplayManager.Solved);
        Assert.Null(TechnicianGameplayManager.GetCase("Riesenrad"));

        var balance = MoneyManager.Balance;
        TechnicianGameplayManager.StartCase("Turaka");
        Assert.StartsWith("Techniker hat", TechnicianGameplayManager.CallTechnician("Turaka"));
        // Calling the technician costs 350 € and closes the case without a guess.
        Assert.Equal(balance - 350m, MoneyManager.Balance);
        Assert.Equal(1, TechnicianGameplayManager.TechnicianCalls);
    }

    [Fact]
    public void TheMarketClampsSavedFactorsAndRenewsAStaleDay()
    {
        Load();
        // A saved factor of 1.5 is above the allowed range.
        var factors = string.Join(",", RidePriceCatalog.GetSupportedRides().Select(r => $"\"{r.Name}\":1.5"));
        Write("ride_market.json", $$"""{"MarketDate":"{{DateTime.Today:yyyy-MM-dd}}","Factors":{""" + factors + "}}");
        RideMarketManager.Load();
        // The factor is clamped to 1.2: 1,800,000 × 1.2 = 2,160,000.
        Assert.Equal(2_160_000m, RideMarketManager.GetCurrentPrice("Riesenrad", 1_800_000m));
        Assert.All(RideMarketManager.GetViews(), v => Assert.Equal("TEUER", v.Trend));

        // A past market date makes Load roll new factors for today and save them.
        Write("ride_market.json", """{"MarketDate":"2000-01-01","Factors":{}}""");
        RideMarketManager.Load();
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Read("ride_market.json")["MarketDate"]!.GetValue<string>());
        // New factors stay within 0.8 to 1.2; the 0.79 and 1.21 bounds leave room for price
        // rounding.
        Assert.All(RideMarketManager.GetViews(), v => Assert.InRange(v.CurrentPrice / v.BasePrice, 0.79m, 1.21m));
    }

    [Fact]
    public void AchievementsPayEachRewardOnceAndDiscountsStopAtThirtyFivePercent()
    {
        var five = """{"OwnedRides":{"Riesenrad":true,"Turaka":true,"Rotator":true,"Explosion":true,"StarLight":true}}""";
        // wealth_bronze is already unlocked, so its reward is not paid again, and the discount
        // starts at 33 %.
        Load(("achievements.json", """{"Unlocked":["wealth_bronze"],"InsuranceDiscountPercent":33}"""), ("ride_ownership.json", five));
        var balance = MoneyManager.Balance;

        AchievementManager.Update();

        // wealth_silver 25,000 and owned bronze to gold 5,000 + 20,000 + 60,000; platinum needs the park scene.
        Assert.Equal(balance + 110_000m, MoneyManager.Balance);
        // The new unlocks' discounts would take 33 % past 35, so it stops at 35.
        Assert.Equal(35m, AchievementManager.InsuranceDiscountPercent);
        Assert.Equal(5, AchievementManager.UnlockedCount);
        // After reloading the saved file, a second Update pays nothing, so each reward is paid
        // once.
        AchievementManager.Load();
        AchievementManager.Update();
        Assert.Equal(balance + 110_000m, MoneyManager.Balance);
    }

    [Fact]
    public void ANewDayResetsTheDailyTasksAndAWeeklyRewardIsPaidOnce()
    {
        var now = DateTime.UtcNow;
        // This is the Monday of the current week: (DayOfWeek + 6) % 7 days back, e.g. 6 days back
        // on a Sunday.
        var week = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd");
        // The daily key is stale and the weekly key current, with five repairs, enough to complete
        // the weekly repair task.
        Load(("progression_tasks.json", $$"""
            {"DailyKey":"2000-01-01","DailyTickets":99,"Claimed":["daily:2000-01-01:Ticketverkauf"],"WeeklyKey":"{{week}}","WeeklyRepairs":5}
            """));

        // Progress is already 0 before Update, so the stale day is reset when Initialize runs
        // inside Load.
        Assert.Equal(0, ProgressionTaskManager.GetPersonalTasks().Single(t => t.Name == "Ticketverkauf").Progress);
        ProgressionTaskManager.Update();
        // The weekly task pays 750 XP, which reaches level 2.
        Assert.Equal(750, ProgressionTaskManager.Xp);
        Assert.Equal(2, ProgressionTaskManager.Level);

        ProgressionTaskManager.Initialize();
        ProgressionTaskManager.Update();
        Assert.Equal(750, ProgressionTaskManager.Xp);
        // Claims from the stale day are dropped from the saved list.
        Assert.DoesNotContain("daily:2000-01-01:Ticketverkauf", Read("progression_tasks.json")["Claimed"]!.AsArray().Select(x => x!.GetValue<string>()));
    }
}
