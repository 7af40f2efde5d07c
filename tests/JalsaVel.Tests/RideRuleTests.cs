/*
 * Tests the mod's ride rules in-process, without starting the game. The constructor writes an
 * ownership file in which Break Dance is owned, loads every manager and announces the park scene.
 * Dispose unpatches both Harmony ids, clears static game state and ends the scene, so the next
 * test in the InProcess collection starts clean. Tests build ride hierarchies under a "---Ride---"
 * root with Spawn, where the ride folder name (Breakdance, Riesenrad) decides which ride a
 * component belongs to. They then call the game's methods directly and check the balance, the
 * statistics and the income views.
 */
using System.Reflection;
using HarmonyLib;
using Il2Cpp;
using JalsaVel.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>The rules ride income and the ride locks rest on: ticket sales and cashier wages behind the game-binary check, the
/// authority over chip payouts, the ride control maps.</summary>
[Collection("InProcess")]
public sealed class RideRuleTests : IDisposable
{
    private const string ParkScene = "Altwalder_Kirmes 2";
    private const string TestHarmony = "JalsaVel.Tests.RideRules";
    /// <summary>
    /// This is a reflection handle on the private static flag set by the sales hooks; Dispose
    /// clears it so the next HookSales starts from the unhooked state.
    /// </summary>
    private static readonly FieldInfo SalesHooked = typeof(NativeRideOperations).GetField("salesHooked", BindingFlags.NonPublic | BindingFlags.Static)!;
    private readonly InGameDir dir = new();
    private readonly GameObject rides = new("---Ride---");

    public RideRuleTests()
    {
        // The ownership file is written before RideOwnershipManager.Initialize runs, so that call
        // reads Break Dance as owned.
        File.WriteAllText(dir.UserData("ride_ownership.json"), """{"OwnedRides":{"Break Dance":true}}""");
        ModSettings.Load();
        MoneyManager.Load();
        EconomyStatistics.Load();
        RideOwnershipManager.Initialize();
        ConstructionManager.Load();
        RideInspectionManager.Load();
        RideOperatingCostManager.Load();
        RideIncomeManager.Load();
        NativeRideOperations.OnSceneLoaded(ParkScene);
    }

    public void Dispose()
    {
        // Harmony patches are process-wide, so both ids are removed here; otherwise the hooks
        // would keep firing in later tests.
        new Harmony(TestHarmony).UnpatchAll(TestHarmony);
        new Harmony("JalsaVel.JobEventLogger").UnpatchAll("JalsaVel.JobEventLogger");
        SalesHooked.SetValue(null, false);
        Steam_Manager.Lobby = null;
        Steam_Manager.Is_Owner = false;
        Ride_Rights_Manager.Instance = null!;
        // An empty scene name ends the scene-bound handling that the constructor and ControlMap
        // test started with the park scene.
        NativeRideOperations.OnSceneLoaded("");
        RideControlLockManager.OnSceneLoaded("");
        UnityEngine.Object.DestroyImmediate(rides);
        RideOwnershipManager.ResetOwnership();
        dir.Dispose();
    }

    /// <summary>What NativeRideOperations does once the game binary's hash matches: hook the three checkout sales.</summary>
    private static void HookSales()
    {
        // Patch is invoked by reflection with a Harmony instance, the Checkout type, the method
        // name, the prefix and postfix names, and an empty argument-type list.
        var patch = typeof(NativeRideOperations).GetMethod("Patch", BindingFlags.NonPublic | BindingFlags.Static)!;
        foreach (var method in new[] { "dnn", "ira", "kam" })
            patch.Invoke(null, [new Harmony(TestHarmony), typeof(Checkout), method, "SalePrefix", "SalePostfix", Array.Empty<Type>()]);
        SalesHooked.SetValue(null, true);
    }

    private T Spawn<T>(string ride, string name) where T : Component
    {
        // An existing ride folder is reused, so every component of one ride hangs under the same
        // parent.
        var root = rides.transform.Find(ride)?.gameObject ?? new GameObject(ride);
        root.transform.SetParent(rides.transform, false);
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        return go.AddComponent<T>();
    }

    private Checkout Till(string ride, int priceCents)
    {
        var till = Spawn<Checkout>(ride, "Geldkassette");
        till.Is_Open = true;
        // The price is in cents, so 450 is a 4.50 € ticket.
        till.Price = priceCents;
        till.c_Peep = Spawn<Peep>(ride, "Peep");
        return till;
    }

    [Fact]
    public void TicketSaleAtAnOwnedRideGoesIntoItsTill()
    {
        HookSales();
        var till = Till("Breakdance", 450);

        // This sale is at the owned Break Dance, so the 4.50 € goes into its till as one sale and
        // one visitor.
        till.dnn();

        var takings = RideIncomeManager.GetView("Break Dance").Takings;
        Assert.Equal(4.50m, takings.Cash);
        Assert.Equal(1, takings.Sales);
        Assert.Equal(1, RideIncomeManager.TotalVisitors);
    }

    [Fact]
    public void CashierAtAForeignRideEarnsTheWageShareOnlyAtTheRegister()
    {
        HookSales();
        var player = Spawn<bnl>("Riesenrad", "Human_Male");
        var till = Till("Riesenrad", 450);
        var job = Spawn<Ride_Job>("Riesenrad", "Cashier_Job");
        job.Is_Cashier = true;
        job.Current_Player = player;
        job.Rights_Inputs.Add(till);
        Ride_Rights_Manager.Instance = Spawn<Ride_Rights_Manager>("Riesenrad", "Rights");
        Ride_Rights_Manager.Instance.ride_Logins.Add(job);
        var before = MoneyManager.Balance;

        // An ira sale earns the cashier nothing, because the player is not standing at the
        // register.
        till.ira();
        Assert.Equal(before, MoneyManager.Balance);

        till.c_Peep = Spawn<Peep>("Riesenrad", "Peep_2");
        till.Steam_player = player;
        // The chained assignment sets both register flags to true.
        till.Can_opearted_Stay = till.Player_In_In = true;
        till.kam();
        // The wage share is 0.45 €, a tenth of the 4.50 € ticket; it is booked as cashier income,
        // and the foreign ride's till stays empty.
        Assert.Equal(before + 0.45m, MoneyManager.Balance);
        Assert.Equal(0.45m, EconomyStatistics.GetTotal().CashierIncome);
        Assert.Equal(0m, RideIncomeManager.GetView("Riesenrad").Takings.Cash);
    }

    [Fact]
    public void OnlyTheSinglePlayerOrTheLobbyOwnerEarnsForForeignChips()
    {
        // JobEventLogger patches the chip clicks under its own Harmony id, which Dispose removes.
        JobEventLogger.Initialize();
        var stand = Spawn<Token_Controller>("Riesenrad", "Chips");
        var before = MoneyManager.Balance;
        Ride_Token Chip(string name)
        {
            var chip = Spawn<Ride_Token>("Riesenrad", name);
            chip.peep = Spawn<Peep>("Riesenrad", name + "_Peep");
            stand.Clickable_Tokens.Add(chip);
            return chip;
        }

        // A lobby id with Is_Owner still false makes this player a client, whose chip click pays
        // nothing.
        Steam_Manager.Lobby = new Il2CppSteamworks.CSteamID { m_SteamID = 7 };
        stand.On_Clicked(Chip("Client"));
        Assert.Equal(before, MoneyManager.Balance);

        Steam_Manager.Is_Owner = true;
        stand.On_Clicked(Chip("Owner"));
        // As lobby owner the click pays EffectiveChipValueEur and counts as one chip.
        Assert.Equal(before + OnlineManager.EffectiveChipValueEur, MoneyManager.Balance);
        Assert.Equal(1, EconomyStatistics.GetTotal().ChipCount);
    }

    [Fact]
    public void ControlMapIsLockedUntilTheRideIsOwnedAndBuilt()
    {
        // The $$$ raw string interpolates with triple braces and writes a construction end one
        // hour ahead.
        File.WriteAllText(dir.UserData("construction.json"), $$$"""{"Projects":{"Break Dance":{{{DateTime.UtcNow.AddHours(1).Ticks}}}}}""");
        ConstructionManager.Load();
        var asset = new InputActionAsset { name = "Controls" };
        var breakdance = asset.AddActionMap("BreakDance_Control");
        var explosion = asset.AddActionMap("XPlosion_Control");
        breakdance.Enable();
        explosion.Enable();
        RideControlLockManager.OnSceneLoaded(ParkScene);

        RideControlLockManager.RefreshNow();
        // Explosion is locked because it is not owned; Break Dance is owned but still under
        // construction, so it is locked too.
        Assert.False(explosion.enabled);
        Assert.False(breakdance.enabled);

        ConstructionManager.Remove("Break Dance");
        // The map is enabled again by hand, so the assertion shows that the refresh leaves a
        // finished ride's map enabled.
        breakdance.Enable();
        RideControlLockManager.RefreshNow();
        Assert.True(breakdance.enabled);
        UnityEngine.Object.DestroyImmediate(asset);
    }
}
