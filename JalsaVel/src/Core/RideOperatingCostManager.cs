/*
 * Tracks runtime, wear and operating costs of owned rides and charges them as business costs. Load
 * clamps the saved state, rebuilds dictionaries case-insensitively and maps condition keys to
 * display names; Update does nothing until Load or ResetAll has run. Update works at most once per
 * real second. It adds the elapsed time to the run and unbilled counters of running rides and
 * lowers their condition. Electricity is billed per ride from unbilled seconds, and insurance is
 * billed for all owned rides every 3600 accumulated seconds. Condition drives repair cost and
 * status. Repair pays and restores 100 %. State is saved after each charge or repair, and at least
 * every 15 s while Update is working.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JalsaVel.Core;

internal static class RideOperatingCostManager
{
    private const decimal DefaultElectricityPerHour = 180m;
    private const decimal DefaultInsurancePerHour = 45m;
    private const decimal DefaultWearPerHour = 0.25m;
    /// <summary>
    /// Length of one insurance period, measured in scene time counted by Update, not wall-clock
    /// time.
    /// </summary>
    private const double BillingIntervalSeconds = 60 * 60;
    private static OperatingSave save = new();
    /// <summary>
    /// Real time of the last processed tick; its difference to now is the delta credited to rides.
    /// </summary>
    private static float lastRealtime;
    private static float nextTick;
    private static float nextMeterSave;
    private static bool loaded;
    /// <summary>
    /// Seconds collected toward the next insurance charge.
    /// </summary>
    internal static double PendingSeconds => save.PendingSeconds;
    internal static decimal ElectricityPaid => save.ElectricityPaid;
    internal static decimal InsurancePaid => save.InsurancePaid;
    internal static decimal RepairPaid => save.RepairPaid;
    internal static int BilledHours => save.BilledHours;

    internal static void Load()
    {
        save = JsonFile.LoadOrCreate(ModPaths.RideOperatingCostsFile, () => new OperatingSave());
        save.RideCondition ??= new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Keeps the carried-over time within one billing period.
        save.PendingSeconds = Math.Clamp(save.PendingSeconds, 0, BillingIntervalSeconds);
        // Rebuilt with a case-insensitive comparer; the class defaults for these two dictionaries
        // compare by case.
        save.RunSeconds = new Dictionary<string, double>(save.RunSeconds ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase);
        save.UnbilledRunSeconds = new Dictionary<string, double>(save.UnbilledRunSeconds ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase);
        save.ElectricityPaid = Math.Max(0m, save.ElectricityPaid);
        save.InsurancePaid = Math.Max(0m, save.InsurancePaid);
        save.RepairPaid = Math.Max(0m, save.RepairPaid);
        save.BilledHours = Math.Max(0, save.BilledHours);
        var normalized = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Keys are mapped to display names; when several map to the same name, the one processed
        // last wins.
        foreach (string key in save.RideCondition.Keys.ToList())
        {
            string name = RidePriceCatalog.GetDisplayName(key, key);
            if (string.IsNullOrWhiteSpace(name)) name = key;
            normalized[name] = ClampCondition(save.RideCondition[key]);
        }
        save.RideCondition = normalized;
        // Resetting the clock stops the first tick from counting time that passed before loading.
        lastRealtime = Time.realtimeSinceStartup;
        loaded = true;
        // Writes the normalized form straight back to the file.
        Save();
        ModLog.Debug($"[Betriebskosten] Geladen: Stunden={save.BilledHours}, Strom={save.ElectricityPaid:0.00} €, Versicherung={save.InsurancePaid:0.00} €, Reparaturen={save.RepairPaid:0.00} €");
    }

    internal static void Update()
    {
        if (!loaded) return;
        float now = Time.realtimeSinceStartup;
        if (now < nextTick) return;
        nextTick = now + 1f;
        float rawDelta = now - lastRealtime;
        lastRealtime = now;
        // Deltas above 5 s, such as after a stall or loading, are dropped entirely, and the clock
        // still moves on. Time with an inactive scene or no owned rides is never counted or
        // billed.
        if (rawDelta <= 0f || rawDelta > 5f || !RideOwnershipManager.SceneActive) return;
        var owned = RideOwnershipManager.GetOwnedRideNames();
        if (owned.Count == 0) return;

        foreach (string ride in owned)
        {
            if (!NativeRideOperations.IsRunning(ride)) continue;
            save.RunSeconds[ride] = save.RunSeconds.GetValueOrDefault(ride) + rawDelta;
            save.UnbilledRunSeconds[ride] = save.UnbilledRunSeconds.GetValueOrDefault(ride) + rawDelta;
            // Wear is in percentage points per hour of running. At 0.25, one second removes about
            // 0.00007 points, and a full hour removes 0.25.
            save.RideCondition[ride] = ClampCondition(GetCondition(ride) - (ResolveWear(ride) * (decimal)rawDelta / 3600m));
        }

        // The loop iterates a snapshot because BillElectricity removes entries. A ride is billed
        // once it reaches 60 s, or once it has stopped with at least 1 s; smaller remainders wait.
        foreach (var pair in save.UnbilledRunSeconds.ToArray())
        {
            if (pair.Value >= 60d || (pair.Value >= 1d && !NativeRideOperations.IsRunning(pair.Key))) BillElectricity(pair.Key, pair.Value);
        }

        // Insurance time grows on every counted tick, whether or not any ride is running.
        save.PendingSeconds += rawDelta;
        if (save.PendingSeconds >= BillingIntervalSeconds)
        {
            // Subtracting, rather than resetting, carries the overshoot into the next period.
            save.PendingSeconds -= BillingIntervalSeconds;
            BillInsurance(owned);
        }

        // Update itself saves at most every 15 s; billing calls save on their own.
        if (now >= nextMeterSave)
        {
            nextMeterSave = now + 15f;
            Save();
        }
    }

    internal static double GetRunMinutes(string rideName) => save.RunSeconds.GetValueOrDefault(rideName) / 60d;

    internal static IReadOnlyList<RideConditionView> GetViews()
    {
        return RideOwnershipManager.GetOwnedRideNames()
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Select(name =>
            {
                decimal condition = GetCondition(name);
                return new RideConditionView
                {
                    Name = name,
                    Condition = condition,
                    ElectricityPerHour = ResolveElectricity(name),
                    RunMinutes = GetRunMinutes(name),
                    InsurancePerHour = ResolveInsurance(name),
                    RepairCost = GetRepairCost(name),
                    Status = GetStatus(condition)
                };
            })
            .ToList();
    }

    internal static decimal GetCondition(string rideName)
    {
        // A blank name reports 100 without storing it. Any other unknown name is stored at 100, so
        // reading condition can add entries to the save.
        if (string.IsNullOrWhiteSpace(rideName)) return 100m;
        if (!save.RideCondition.TryGetValue(rideName, out decimal condition))
        {
            condition = 100m;
            save.RideCondition[rideName] = condition;
        }
        return ClampCondition(condition);
    }

    internal static decimal GetRepairCost(string rideName)
    {
        decimal damage = 100m - GetCondition(rideName);
        decimal purchasePrice = RideOwnershipManager.GetPurchasePrice(rideName);
        // Example: purchase price 50,000 at 75 % condition gives damage 25, so 50,000 × 0.25 ×
        // 0.08 = 1,000. A 10 % achievement discount makes it 900, which the online multiplier then
        // scales.
        decimal raw = Math.Max(0m, purchasePrice * (damage / 100m) * 0.08m);
        decimal repairDiscount = 1m - (AchievementManager.RepairDiscountPercent / 100m);
        return Math.Round(raw * Math.Max(0m, repairDiscount) * OnlineManager.MaintenanceCostMultiplier, 2, MidpointRounding.AwayFromZero);
    }

    internal static bool RepairMostWorn()
    {
        // Picks the lowest condition below 100 %; equal conditions keep name order, because
        // OrderBy is stable.
        RideConditionView? candidate = GetViews()
            .Where(x => x.Condition < 100m)
            .OrderBy(x => x.Condition)
            .FirstOrDefault();
        if (candidate == null) return false;
        return Repair(candidate.Name);
    }

    /// <summary>
    /// Unlike RepairMostWorn, this can return a ride at 100 %, and it returns null when nothing is
    /// owned.
    /// </summary>
    internal static RideConditionView? GetMostWorn() => GetViews().OrderBy(x => x.Condition).FirstOrDefault();

    internal static bool Repair(string rideName)
    {
        if (!RideOwnershipManager.IsOwned(rideName)) return false;
        decimal cost = GetRepairCost(rideName);
        // A zero cost, for example at full condition or with a purchase price of 0, ends without
        // repairing.
        if (cost <= 0m) return false;
        // If payment fails, condition, totals and statistics stay unchanged.
        if (!MoneyManager.TryPay(cost, "Reparatur " + rideName)) return false;
        save.RideCondition[rideName] = 100m;
        save.RepairPaid += cost;
        EconomyStatistics.RecordBusinessExpense(BusinessExpenseKind.Repair, cost);
        AchievementManager.RecordRepair();
        ProgressionTaskManager.RecordRepair();
        Save();
        ModLog.Debug($"[Wartung] {rideName} vollständig repariert: {cost:0.00} €");
        return true;
    }

    internal static bool DeveloperSetCondition(string rideName, decimal condition)
    {
        if (string.IsNullOrWhiteSpace(rideName) || !RideOwnershipManager.IsOwned(rideName)) return false;
        string canonicalName = RidePriceCatalog.GetDisplayName(rideName, rideName);
        save.RideCondition[canonicalName] = ClampCondition(condition);
        Save();
        ModLog.Debug($"[Developer] {canonicalName}: Zustand auf {save.RideCondition[canonicalName]:0.0} % gesetzt.");
        return true;
    }

    internal static int DeveloperRepairAllFree()
    {
        int count = 0;
        foreach (string ride in RideOwnershipManager.GetOwnedRideNames())
        {
            if (GetCondition(ride) >= 100m) continue;
            save.RideCondition[ride] = 100m;
            count++;
        }
        Save();
        ModLog.Debug($"[Developer] {count} Fahrgeschäfte kostenlos auf 100 % repariert.");
        return count;
    }

    internal static void RemoveRideState(string rideName)
    {
        if (string.IsNullOrWhiteSpace(rideName)) return;
        // Only condition is removed; run-time and unbilled counters for the ride remain.
        save.RideCondition.Remove(rideName);
        Save();
    }

    internal static void ResetAll()
    {
        // Replaces every total, meter and condition, and marks the manager loaded so the empty
        // state is saved.
        save = new OperatingSave();
        lastRealtime = Time.realtimeSinceStartup;
        loaded = true;
        Save();
        ModLog.Debug("[Betriebskosten] Verschleiß, Abrechnungszeit und Betriebskosten wurden zurückgesetzt.");
    }

    internal static void Save()
    {
        // Before loading, saving is skipped so the default empty state cannot overwrite the file.
        if (!loaded) return;
        JsonFile.Save(ModPaths.RideOperatingCostsFile, save);
    }

    private static void BillElectricity(string ride, double seconds)
    {
        decimal electricityDiscount = Math.Max(0m, 1m - AchievementManager.ElectricityDiscountPercent/100m);
        // Rate × discount × hours × multiplier, rounded to cents with the default to-even rule.
        // Example: 60 s at 180 gives 3.00, or 2.40 with a 20 % discount.
        decimal raw = Math.Round(ResolveElectricity(ride)*electricityDiscount*(decimal)seconds/3600m*OnlineManager.OperatingCostMultiplier,2);
        // When the amount rounds to zero, the seconds stay unbilled and keep adding up until they
        // are worth a cent.
        if(raw<=0m)return;
        decimal paid=MoneyManager.ChargeBusinessCost(raw,"Strom "+ride);
        // The counter is cleared only after charging. The amount ChargeBusinessCost returns, not
        // the requested one, goes into the totals.
        save.UnbilledRunSeconds.Remove(ride);save.ElectricityPaid+=paid;
        EconomyStatistics.RecordBusinessExpense(BusinessExpenseKind.Electricity,paid);
        Save();
    }

    private static void BillInsurance(IReadOnlyList<string> owned)
    {
        decimal insuranceDiscount = Math.Max(0m, 1m - AchievementManager.InsuranceDiscountPercent/100m);
        // The amount is the sum of hourly rates over owned rides. A Riesenrad plus one default
        // ride gives 60 + 45 = 105 before discount. It is charged even when it comes to zero.
        decimal raw=Math.Round(owned.Sum(ResolveInsurance)*insuranceDiscount*OnlineManager.OperatingCostMultiplier,2);
        decimal paid=MoneyManager.ChargeBusinessCost(raw,"Versicherungskosten");
        save.InsurancePaid+=paid;save.BilledHours++;
        EconomyStatistics.RecordBusinessExpense(BusinessExpenseKind.Insurance,paid);
        Save();
    }

    /// <summary>
    /// Case-insensitive substring checks where the first match wins, so a name containing both
    /// Riesenrad and Turaka gets 260.
    /// </summary>
    private static decimal ResolveElectricity(string rideName)
    {
        if (Contains(rideName, "Explosion", "Turaka")) return 260m;
        if (Contains(rideName, "Riesenrad")) return 230m;
        if (Contains(rideName, "Bühne")) return 160m;
        if (Contains(rideName, "Break Dance", "Pinball", "StarLight")) return 210m;
        if (Contains(rideName, "Rotator")) return 195m;
        if (Contains(rideName, "FunHouse")) return 135m;
        return DefaultElectricityPerHour;
    }

    /// <summary>
    /// Rotator has no branch here, so it falls back to 45.
    /// </summary>
    private static decimal ResolveInsurance(string rideName)
    {
        if (Contains(rideName, "Explosion", "Turaka")) return 70m;
        if (Contains(rideName, "Riesenrad")) return 60m;
        if (Contains(rideName, "Bühne")) return 35m;
        if (Contains(rideName, "Break Dance", "Pinball", "StarLight")) return 55m;
        if (Contains(rideName, "FunHouse")) return 45m;
        return DefaultInsurancePerHour;
    }

    private static decimal ResolveWear(string rideName)
    {
        if (Contains(rideName, "Explosion", "Turaka")) return 0.35m;
        return DefaultWearPerHour;
    }
    /// <summary>
    /// A null name is treated as empty and matches nothing.
    /// </summary>
    private static bool Contains(string value, params string[] needles) => needles.Any(x => (value ?? string.Empty).IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);
    private static decimal ClampCondition(decimal value) => Math.Max(0m, Math.Min(100m, value));
    /// <summary>
    /// Boundaries belong to the worse band: exactly 25 is KRITISCH and exactly 75 is GUT.
    /// </summary>
    private static string GetStatus(decimal condition)
    {
        if (condition <= 0m) return "DEFEKT";
        if (condition <= 25m) return "KRITISCH";
        if (condition <= 50m) return "WARTUNG EMPFOHLEN";
        if (condition <= 75m) return "GUT";
        return "SEHR GUT";
    }

    internal sealed class RideConditionView
    {
        internal string Name { get; init; } = string.Empty;
        internal decimal Condition { get; init; }
        internal decimal ElectricityPerHour { get; init; }
        internal double RunMinutes { get; init; }
        internal decimal InsurancePerHour { get; init; }
        internal decimal RepairCost { get; init; }
        internal string Status { get; init; } = string.Empty;
    }

    /// <summary>
    /// Persisted as a whole by JsonFile; money totals are decimals and times are in seconds.
    /// </summary>
    private sealed class OperatingSave
    {
        public double PendingSeconds { get; set; }
        public Dictionary<string, double> RunSeconds { get; set; } = new();
        public Dictionary<string, double> UnbilledRunSeconds { get; set; } = new();
        public Dictionary<string, decimal> RideCondition { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public decimal ElectricityPaid { get; set; }
        public decimal InsurancePaid { get; set; }
        public decimal RepairPaid { get; set; }
        public int BilledHours { get; set; }
    }
}
