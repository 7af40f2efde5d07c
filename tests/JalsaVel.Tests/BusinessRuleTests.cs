/*
 * Tests the business rules in process by calling the managers directly on a temporary game dir
 * instead of running the game. `Load` writes a crêpes stand and any extra files, then reloads
 * every manager so that each one reads the new state; `Dispose` empties the dir and reloads again,
 * so that later in-process tests start empty. Time-based cases work with UTC ticks in the past or
 * future, or set the AFK timestamp through reflection.
 */
using System.Reflection;
using System.Text.Json;
using JalsaVel.Core;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>The rules the business jobs rest on: stock orders and deliveries, wages, stand and booth sales, construction times,
/// visitor demand, the AFK block of passive income, founding the company.</summary>
[Collection("InProcess")]
public sealed class BusinessRuleTests : IDisposable
{
    /// <summary>
    /// The stand's id in the registry: object name and position to two decimals.
    /// </summary>
    private const string Crepes = "CrepesBude|481.50|5.00|-36.30";
    private readonly InGameDir dir = new();

    /// <summary>A game dir with these files, the crêpes stand bought with 70 of 85 l milk, loaded.</summary>
    private void Load(params (string File, object Content)[] files)
    {
        Write("food_stands.json", new { Stands = new[] { new { Id = Crepes, ObjectName = "CrepesBude", Category = "Crêpes", X = 481.5, Y = 5.0, Z = -36.3,
            Owned = true, Inventory = new object[] { new { Name = "Milch", Current = 70 }, new { Name = "Mehl", Current = 120 }, new { Name = "Eier", Current = 340 },
            new { Name = "Nutella", Current = 62 }, new { Name = "Zucker", Current = 95 }, new { Name = "Butter", Current = 48 } } } } });
        foreach (var (file, content) in files)
            Write(file, content);
        LoadManagers();
    }

    /// <summary>
    /// Reloads the settings, money, statistics, stands, staff, deliveries and booths from the
    /// current files, so they must be written before this call.
    /// </summary>
    private static void LoadManagers()
    {
        ModSettings.Load();
        MoneyManager.Load();
        EconomyStatistics.Load();
        RideIncomeManager.Load();
        FoodStandRegistry.Load();
        GastroEmployeeManager.Load();
        DeliveryManager.Load();
        GameBoothManager.Load();
        CompanyProfileManager.Initialize();
    }

    /// <summary>
    /// A string is written as given; anything else is serialized to JSON first.
    /// </summary>
    private void Write(string file, object content) =>
        File.WriteAllText(dir.UserData(file), content as string ?? JsonSerializer.Serialize(content));

    /// <summary>
    /// The stand is looked up again on every access, so each test sees the record from the latest
    /// load.
    /// </summary>
    private static FoodStandRegistry.FoodStandRecord Stand => FoodStandRegistry.GetById(Crepes)!;

    private static decimal Milk => Stand.Inventory.Single(i => i.Name == "Milch").Current;

    public void Dispose()
    {
        // Back to an empty game dir, so no later in-process test finds these stands, staff, deliveries or projects.
        foreach (var file in Directory.GetFiles(dir.UserData("")))
            File.Delete(file);
        LoadManagers();
        ConstructionManager.Load();
        AfkActivityManager.Initialize();
        dir.Dispose();
    }

    [Fact]
    public void APackOrderWaitsForItsDeliveryWhenDeliveriesAreOnAndIsStockedAtOnceWhenOff()
    {
        // Deliveries take five minutes, so the first pack goes into a pending delivery instead of
        // the stock.
        Load(("settings.json", new { EnableDeliveries = true, DeliveryTimeMinutes = 5 }));
        var balance = MoneyManager.Balance;

        Assert.True(GastroInventoryManager.TryBuyPack(Stand, "Milch"));
        // One milk pack costs 63.00, charged at the time of the order even though the stock is
        // unchanged.
        Assert.Equal(balance - 63.00m, MoneyManager.Balance);
        Assert.Equal(70m, Milk);
        Assert.Equal(1, DeliveryManager.PendingCount);
        var due = new DateTime(JsonDocument.Parse(File.ReadAllText(dir.UserData("deliveries.json"))).RootElement.GetProperty("Deliveries")[0].GetProperty("DueUtcTicks").GetInt64(), DateTimeKind.Utc);
        // The due time lies about five minutes ahead; the range allows for the time the test takes
        // to run.
        Assert.InRange(due - DateTime.UtcNow, TimeSpan.FromMinutes(4.9), TimeSpan.FromMinutes(5));

        ModSettings.Current.EnableDeliveries = false;
        Assert.True(GastroInventoryManager.TryBuyPack(Stand, "Milch"));
        // With deliveries off, the pack is added at once: 70 + 15 = 85, the stand's maximum.
        Assert.Equal(85m, Milk);
        // A full stand refuses a further pack, and its balance is not touched: the total stays at
        // 2 × 63.00 = 126.00.
        Assert.False(GastroInventoryManager.TryBuyPack(Stand, "Milch"));
        Assert.Equal(balance - 126.00m, MoneyManager.Balance);
    }

    [Fact]
    public void ADueDeliveryStocksAnOwnedStandAndIsDroppedForASoldOne()
    {
        var past = DateTime.UtcNow.AddMinutes(-1).Ticks;
        // The first two deliveries are due and the third is due a minute from now; the corn stand
        // is not owned in this game.
        Load(("deliveries.json", new { Deliveries = new object[] {
            new { StandId = Crepes, StandName = "CrepesBude", ItemName = "Milch", Amount = 10, Unit = "L", DueUtcTicks = past },
            new { StandId = "MaisStand|478.80|5.10|-94.20", StandName = "MaisStand", ItemName = "Butter", Amount = 8, Unit = "kg", DueUtcTicks = past },
            new { StandId = Crepes, StandName = "CrepesBude", ItemName = "Milch", Amount = 10, Unit = "L", DueUtcTicks = DateTime.UtcNow.AddMinutes(1).Ticks } } }));

        DeliveryManager.Update();

        // Only the due crêpes order is applied: 70 + 10 = 80 l.
        Assert.Equal(80m, Milk);
        Assert.Equal(1, DeliveryManager.PendingCount);
        // The delivery for the unowned stand is dropped, not stocked, and the future one stays
        // pending.
        Assert.Equal(0m, FoodStandRegistry.GetById("MaisStand|478.80|5.10|-94.20")!.Inventory.Single(i => i.Name == "Butter").Current);
    }

    [Fact]
    public void StaffIsPaidOncePerDayAndLeavesWhenTheWageIsMissing()
    {
        // Three days back is enough to make the wage due.
        var yesterday = DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd");
        Load(("gastro_employees.json", new { Employees = new[] { new { StandId = Crepes, Name = "Lisa", Level = "Profi", DailyWage = 120, Satisfaction = 99, LastWageDay = yesterday } } }));
        var balance = MoneyManager.Balance;

        // The second update in the same day charges nothing, so the balance drops by just one wage
        // of 120.
        GastroEmployeeManager.Update();
        GastroEmployeeManager.Update();
        Assert.Equal(balance - 120m, MoneyManager.Balance);
        // Paying the wage raises satisfaction from 99 to 100.
        Assert.Equal(100, GastroEmployeeManager.GetForStand(Crepes)!.Satisfaction);

        GastroEmployeeManager.GetForStand(Crepes)!.LastWageDay = yesterday;
        // Paying out everything except 119 leaves one euro less than the wage of 120.
        Assert.True(MoneyManager.TryPay(MoneyManager.Balance - 119m, "Test"));
        GastroEmployeeManager.Update();
        // With the wage missing, the employee is removed and nothing is charged, so the balance
        // stays at 119.
        Assert.Null(GastroEmployeeManager.GetForStand(Crepes));
        Assert.Equal(119m, MoneyManager.Balance);
    }

    [Fact]
    public void AStandOrBoothWithCashInItsTillIsNotSold()
    {
        Load();
        // Five euros booked into the stand's till is enough to block its sale.
        RideIncomeManager.RecordBusinessSale("gastro", Crepes, 5m, 1);
        Assert.False(FoodStandRegistry.TrySell(Crepes));
        Assert.True(Stand.Owned);

        Assert.True(GameBoothManager.Buy("ring_toss"));
        GameBoothManager.ChangePrice("ring_toss", 1.5m);
        GameBoothManager.ChangePrice("ring_toss", 1.5m);
        var booth = GameBoothManager.GetAll().Single(b => b.Id == "ring_toss");
        // Two steps of 1.50 bring the price from 2.00 to 5.00.
        Assert.Equal(5.00m, booth.PricePerPlay);
        RideIncomeManager.RecordBusinessSale("booth", "ring_toss", 4m, 1);
        // The booth's own till, filled with 4.00, blocks its sale just as for the stand.
        Assert.False(GameBoothManager.Sell("ring_toss"));
        Assert.True(booth.Owned);
        Assert.False(GameBoothManager.Buy("coin_dozer"));
    }

    [Fact]
    public void ConstructionTakesTheBaseMinutesPlusOnePer25000UpToTwenty()
    {
        Load(("settings.json", new { EnableConstructionTimes = true, BaseConstructionTimeMinutes = 10 }));
        // The construction manager is not part of `LoadManagers`, so it is loaded here on its own
        // to pick up the settings.
        ConstructionManager.Load();

        ConstructionManager.StartConstruction("Spiegelkabinett", 130000m);
        ConstructionManager.StartConstruction("Rotator", 2000000m);

        // The 130000 price adds five whole minutes (130000 / 25000 = 5.2), so 10 + 5 = 15.
        Assert.InRange(ConstructionManager.Remaining("Spiegelkabinett"), TimeSpan.FromMinutes(14.9), TimeSpan.FromMinutes(15));
        // The 2000000 price would add 80 minutes, which is capped at 20: 10 + 20 = 30.
        Assert.InRange(ConstructionManager.Remaining("Rotator"), TimeSpan.FromMinutes(29.9), TimeSpan.FromMinutes(30));
        Assert.False(RideIncomeManager.IsOperational("Spiegelkabinett"));
        ModSettings.Current.EnableConstructionTimes = false;
        ConstructionManager.StartConstruction("Riesenrad", 1800000m);
        // With build times off, a newly started project is operational at once.
        Assert.True(ConstructionManager.IsOperational("Riesenrad"));
    }

    /// <summary>
    /// Each row pairs a visitor count with the expected revenue factor; above 700 visitors the
    /// factor levels off at 1.5.
    /// </summary>
    [Theory]
    [InlineData(25, 0.125)]
    [InlineData(100, 0.375)]
    [InlineData(225, 0.75)]
    [InlineData(350, 1.125)]
    [InlineData(700, 1.375)]
    [InlineData(5000, 1.5)]
    public void RevenueFollowsTheVisitorCurve(int peeps, double multiplier) =>
        Assert.Equal((decimal)multiplier, VisitorDemandManager.CalculateRevenueMultiplier(peeps));

    [Fact]
    public void PassiveIncomeIsBlockedAndCountedOnlyWhileAfk()
    {
        AfkActivityManager.Initialize();
        Assert.True(AfkActivityManager.AllowPassiveIncome(3.5m, "Gastro"));

        // Moving the private last-activity time 600 seconds into the past makes the manager treat
        // the player as AFK.
        typeof(AfkActivityManager).GetField("lastActivityAt", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, UnityEngine.Time.unscaledTime - 600f);
        Assert.False(AfkActivityManager.AllowPassiveIncome(3.5m, "Gastro"));
        Assert.False(AfkActivityManager.AllowPassiveIncome(-1m, "Gastro"));
        // Both blocked calls are counted, but the negative amount adds nothing to the estimate,
        // which stays at 3.5.
        Assert.Equal(2, AfkActivityManager.BlockedIncomeEvents);
        Assert.Equal(3.5m, AfkActivityManager.BlockedIncomeEstimate);

        // New activity lifts the block again.
        AfkActivityManager.MarkActivity();
        Assert.True(AfkActivityManager.AllowPassiveIncome(3.5m, "Gastro"));
    }

    [Fact]
    public void ACompanyIsFoundedOnceWithAPngFromTheLogoFolder()
    {
        Load();
        Directory.CreateDirectory(dir.UserData("Firmenlogos"));
        // The file is one byte over 1 MB, to hit the size limit.
        File.WriteAllBytes(dir.UserData("Firmenlogos/gross.png"), new byte[1024 * 1024 + 1]);
        File.WriteAllBytes(dir.UserData("Firmenlogos/adler.png"), new byte[100]);
        // Returns "" on success, otherwise the error text; the name is passed with spaces around
        // it.
        string Found(string logo) => CompanyProfileManager.SaveProfile(" Max ", "Adler Schausteller", "Kirmes", "", logo, 9, 1, 2, 3, out var error) ? "" : error;

        Assert.Equal("Bitte zuerst ein Firmenlogo auswählen.", Found(""));
        Assert.Equal("Die ausgewählte PNG-Datei wurde nicht gefunden.", Found("fehlt.png"));
        Assert.Equal("Das Firmenlogo ist größer als 1 MB.", Found("gross.png"));
        // A path into a different folder is accepted, and only its file name is kept, which
        // resolves in the logo folder.
        Assert.Equal("", Found("/anderswo/adler.png"));
        // Once a company is founded, any second attempt is refused.
        Assert.StartsWith("Das Unternehmensprofil ist bereits festgelegt.", Found("adler.png"));
        // The name is stored trimmed, and the logo text is the initials of "Adler Schausteller".
        Assert.Equal(("Max", "adler.png", "AS", 5), (CompanyProfileManager.ManagerName, CompanyProfileManager.LogoFileName, CompanyProfileManager.LogoText, CompanyProfileManager.LogoSymbol));
    }
}
