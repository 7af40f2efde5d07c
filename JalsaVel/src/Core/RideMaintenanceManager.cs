/*
 * Keeps four wear values from 0 to 100 for each owned ride in a JSON save, lowers them in real
 * time, and sells services that refill them for money plus parts. Load must run first, because
 * Update and Save do nothing until it sets the loaded flag. Update gathers real seconds into a
 * persisted counter and applies one wear step for each full minute. Each service checks parts,
 * then charges, then consumes parts, refunds the charge if consuming fails, and only then resets
 * values, records the expense and saves. GetViews turns the records into averaged status rows for
 * owned rides.
 */
using JalsaVel.UI;

namespace JalsaVel.Core;

internal static class RideMaintenanceManager
{
    // Verschleiß pro Minute: volle Schmierung hält rund 8 Stunden,
    // Reinigung rund 11 Stunden.
    private static readonly decimal LubricationPerMinute = 0.20m;
    private static readonly decimal CleaningPerMinute = 0.15m;
    /// <summary>
    /// From 100, parts reach zero after 2000 minutes, or about 33 hours.
    /// </summary>
    private static readonly decimal PartsPerMinute = 0.05m;
    /// <summary>
    /// From 100, overhaul reaches zero after 10000 minutes, or about 167 hours.
    /// </summary>
    private static readonly decimal OverhaulPerMinute = 0.01m;

    private static MaintenanceSave save = new();
    private static float lastRealtime;
    private static bool loaded;

    /// <summary>
    /// A ride counts once if any single value or the average is below 40, the lower bound of the
    /// yellow status. Calling this creates full-health records for owned rides that have none yet.
    /// </summary>
    internal static int WarningCount =>
        GetViews().Count(x => x.Overall < 40 || x.Lubrication < 40 ||
            x.Cleaning < 40 || x.Parts < 40 || x.Overhaul < 40);

    internal static void Load()
    {
        save = JsonFile.LoadOrCreate(ModPaths.RideMaintenanceFile, () => new MaintenanceSave());
        save.Rides ??= new(StringComparer.OrdinalIgnoreCase);
        // The keys are copied first because GetOrCreate writes a new record into the dictionary
        // for null entries, and writing during enumeration would throw.
        foreach (string key in save.Rides.Keys.ToList())
            GetOrCreate(key);
        // The clock starts at load time, so time spent before loading causes no wear.
        lastRealtime = UnityEngine.Time.realtimeSinceStartup;
        loaded = true;
        // Saves at once so values normalized during load are written back.
        Save();
        ModLog.Debug($"[Wartung] Parkmanagement geladen: {save.Rides.Count} Wartungsdatensätze.");
    }

    internal static void Update()
    {
        if (!loaded)
            return;
        float now = UnityEngine.Time.realtimeSinceStartup;
        float delta = Math.Max(0f, now - lastRealtime);
        lastRealtime = now;
        // Wartungsverschleiß läuft bewusst in Echtzeit weiter.
        // Auch Stillstand, Baustellen, Überholung und andere Pausenzustände
        // zählen voll mit; dadurch ist die Dauer jederzeit berechenbar.
        if (delta > 5)
            delta = 0;
        save.PendingSeconds += delta;
        // PendingSeconds is saved, so a partial minute carries over between sessions; for example,
        // 58 s plus a 3 s frame gives 61, which applies one wear step and leaves 1 s.
        while (save.PendingSeconds >= 60)
        {
            save.PendingSeconds -= 60;
            ApplyMinuteWear();
        }
    }

    internal static IReadOnlyList<MaintenanceView> GetViews() =>
        RideOwnershipManager.GetOwnedRideNames().OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Select(GetView)
            .ToList();

    /// <summary>
    /// Unknown rides get a full-health record at this point.
    /// </summary>
    internal static MaintenanceView GetView(string rideName)
    {
        RideMaintenanceData data = GetOrCreate(rideName);
        return new MaintenanceView
        {
            Name = rideName,
            Lubrication = data.Lubrication,
            Cleaning = data.Cleaning,
            Parts = data.Parts,
            Overhaul = data.Overhaul
        };
    }

    /// <summary>
    /// The listed prices are base prices; Service applies the event cost multiplier before
    /// charging.
    /// </summary>
    internal static bool ServiceLubrication(string rideName) => Service(
        rideName, 250m, "Schmierung", RidePartsInventoryManager.LubricationRequirements, data =>
        {
            data.Lubrication = 100m;
        });

    internal static bool ServiceCleaning(string rideName) => Service(
        rideName, 75m, "Reinigung", RidePartsInventoryManager.CleaningRequirements, data =>
        {
            data.Cleaning = 100m;
        });

    internal static bool ServiceParts(string rideName) => Service(
        rideName, 1500m, "Elektrik/Beleuchtung", RidePartsInventoryManager.PartsRequirements, data =>
        {
            data.Parts = 100m;
        });

    internal static bool GeneralOverhaul(string rideName)
    {
        RideMaintenanceData data = GetOrCreate(rideName);
        decimal purchasePrice = RideOwnershipManager.GetPurchasePrice(rideName);
        // 8 % des Kaufpreises, mindestens 20.000 €; der Event-Kostenfaktor gilt zusätzlich.
        decimal price = ApplyEventMaintenanceCost(Math.Max(20_000m, Math.Round(purchasePrice * 0.08m, 2)));
        if (!RidePartsInventoryManager.CanConsume(
                RidePartsInventoryManager.OverhaulRequirements, out string? shortage))
        {
            Hud.ShowCritical(
                "Generalüberholung nicht möglich",
                $"{rideName}: {shortage}",
                9f,
                "overhaul-parts-missing-" + rideName);
            return false;
        }
        // The parts check runs before payment, so a shortage costs nothing; the later TryConsume
        // is the binding step, and its failure triggers a refund.
        if (!MoneyManager.TryPay(price, "Generalüberholung " + rideName))
            return false;
        if (!RidePartsInventoryManager.TryConsume(
                RidePartsInventoryManager.OverhaulRequirements, rideName,
                "Generalüberholung"))
        {
            MoneyManager.AddMoney(price, "Rückerstattung Wartung",
                "Generalüberholung " + rideName, "GeneralOverhaul");
            return false;
        }
        data.Overhaul = data.Parts = data.Cleaning = data.Lubrication = 100m;
        data.LastServiceUtc = DateTime.UtcNow;
        EconomyStatistics.RecordBusinessExpense(BusinessExpenseKind.Repair, price);
        Save();
        Hud.ShowSuccess("Generalüberholung abgeschlossen",
            rideName + " wurde vollständig instand gesetzt.",
            7f,
            "overhaul-done-" + rideName);
        ModLog.Debug($"[Wartung] {rideName}: Generalüberholung für {price:0.00} € abgeschlossen.");
        return true;
    }

    internal static void DeveloperRestoreAll()
    {
        // Resets every owned ride to full without cost or parts and saves once at the end.
        foreach (string rideName in RideOwnershipManager.GetOwnedRideNames())
        {
            RideMaintenanceData data = GetOrCreate(rideName);
            data.Overhaul = data.Parts = data.Cleaning = data.Lubrication = 100m;
            data.LastServiceUtc = DateTime.UtcNow;
        }
        Save();
    }

    internal static void Save()
    {
        // Before Load, the defaults in memory are never written over the file.
        if (loaded)
            JsonFile.Save(ModPaths.RideMaintenanceFile, save);
    }

    private static bool Service(
        string rideName,
        decimal price,
        string serviceName,
        IReadOnlyList<RidePartsInventoryManager.Requirement> requirements,
        Action<RideMaintenanceData> action)
    {
        price = ApplyEventMaintenanceCost(price);
        if (!RidePartsInventoryManager.CanConsume(requirements, out string? shortage))
        {
            Hud.ShowCritical(
                "Wartung nicht möglich",
                $"{rideName}: {shortage}",
                9f,
                "service-parts-missing-" + rideName + "-" + serviceName);
            return false;
        }
        if (!MoneyManager.TryPay(price, serviceName + " " + rideName))
            return false;
        if (!RidePartsInventoryManager.TryConsume(requirements, rideName, serviceName))
        {
            MoneyManager.AddMoney(price, "Rückerstattung Wartung",
                $"{serviceName} {rideName}", "Service");
            return false;
        }
        RideMaintenanceData data = GetOrCreate(rideName);
        action(data);
        data.LastServiceUtc = DateTime.UtcNow;
        EconomyStatistics.RecordBusinessExpense(BusinessExpenseKind.Repair, price);
        Save();
        Hud.ShowSuccess("Wartung abgeschlossen",
            $"{rideName}: {serviceName} wurde ausgeführt.",
            6f,
            "service-done-" + rideName + "-" + serviceName);
        ModLog.Debug($"[Wartung] {rideName}: {serviceName} für {price:0.00} € abgeschlossen.");
        return true;
    }

    /// <summary>
    /// Negative products become zero, and the result is rounded to cents with halves away from
    /// zero, e.g. 75 × 1.333 = 99.975 becomes 99.98.
    /// </summary>
    private static decimal ApplyEventMaintenanceCost(decimal value) =>
        Math.Round(Math.Max(0m, value * OnlineManager.MaintenanceCostMultiplier), 2,
            MidpointRounding.AwayFromZero);

    private static void ApplyMinuteWear()
    {
        // Each minute lowers every owned ride and then writes the whole save, so the file is
        // rewritten once per minute.
        foreach (string rideName in RideOwnershipManager.GetOwnedRideNames())
        {
            RideMaintenanceData data = GetOrCreate(rideName);
            data.Lubrication = Clamp(data.Lubrication - LubricationPerMinute);
            data.Cleaning = Clamp(data.Cleaning - CleaningPerMinute);
            data.Parts = Clamp(data.Parts - PartsPerMinute);
            data.Overhaul = Clamp(data.Overhaul - OverhaulPerMinute);
        }
        Save();
    }

    private static RideMaintenanceData GetOrCreate(string rideName)
    {
        // A missing or null record is replaced by a full-health one; every access clamps values,
        // so out-of-range numbers loaded from the file are pulled into 0–100.
        if (!save.Rides.TryGetValue(rideName, out RideMaintenanceData? data) || data == null)
        {
            data = new RideMaintenanceData();
            save.Rides[rideName] = data;
        }
        Normalize(data);
        return data;
    }

    private static void Normalize(RideMaintenanceData data)
    {
        data.Lubrication = Clamp(data.Lubrication);
        data.Cleaning = Clamp(data.Cleaning);
        data.Parts = Clamp(data.Parts);
        data.Overhaul = Clamp(data.Overhaul);
        // A default timestamp from the file is replaced with the current time.
        if (data.LastServiceUtc == default)
            data.LastServiceUtc = DateTime.UtcNow;
    }

    private static decimal Clamp(decimal value) => Math.Max(0m, Math.Min(100m, value));

    internal static string GetStatus(decimal value)
    {
        // Bands: 75 and above, 40 to below 75, 15 to below 40, and below 15.
        if (value >= 75m)
            return "GRÜN";
        if (value >= 40m)
            return "GELB";
        if (value >= 15m)
            return "ORANGE";
        return "ROT";
    }

    internal sealed class MaintenanceView
    {
        internal string Name { get; init; } = string.Empty;
        internal decimal Lubrication { get; init; }
        internal decimal Cleaning { get; init; }
        internal decimal Parts { get; init; }
        internal decimal Overhaul { get; init; }
        /// <summary>
        /// The average is rounded to one decimal; for example, 100, 80, 60 and 40 give 70.0, which
        /// falls in the 40–75 band.
        /// </summary>
        internal decimal Overall =>
            Math.Round((Lubrication + Cleaning + Parts + Overhaul) / 4m, 1);
        internal string Status => GetStatus(Overall);
    }

    private sealed class MaintenanceSave
    {
        public Dictionary<string, RideMaintenanceData> Rides { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Seconds not yet used for a whole wear minute, kept across saves.
        /// </summary>
        public double PendingSeconds { get; set; }
    }

    private sealed class RideMaintenanceData
    {
        public decimal Lubrication { get; set; } = 100m;
        public decimal Cleaning { get; set; } = 100m;
        public decimal Parts { get; set; } = 100m;
        public decimal Overhaul { get; set; } = 100m;
        public DateTime LastServiceUtc { get; set; } = DateTime.UtcNow;
    }
}
