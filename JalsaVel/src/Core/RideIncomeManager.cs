/*
 * Tracks money taken at rides, food stands and game booths, and runs periodic safety inspections
 * that close rides in poor condition. Sales only add to a per-key till in RideTakings. Collecting
 * moves that till into the player's money through a pending Collection that is saved before and
 * after the transfer, and only then raises the ride's today and total income. Changes are marked
 * dirty and written by Update at most every two seconds, though some paths save at once.
 * RideInspectionManager closes and reopens rides by condition on every update and writes a graded
 * report every seven counted days.
 */
using UnityEngine;
using JalsaVel.UI;

namespace JalsaVel.Core;

internal static class RideIncomeManager
{
    /// <summary>
    /// Running counters for one till key, which is either a ride name or a "kind:id" business key.
    /// Cash is what still sits in the till, not what has been earned in total.
    /// </summary>
    internal sealed class RideTakings
    {
        public decimal Cash { get; set; }
        public int Sales { get; set; }
        public int AiSales { get; set; }
        public int Chips { get; set; }
        public int AiChips { get; set; }
        public int Starts { get; set; }
        public int AiStarts { get; set; }
        public DateTimeOffset? LastStart { get; set; }
        public DateTimeOffset? LastAiStart { get; set; }
    }

    /// <summary>
    /// A transfer in flight. It is stored in the save while the money move is being confirmed, so
    /// an interrupted collection can be finished by the next Collect call. Id is passed to
    /// MoneyManager with the transfer.
    /// </summary>
    internal sealed class Collection
    {
        public Guid Id { get; set; }
        public string Kind { get; set; } = "ride";
        public string BusinessId { get; set; }
        public string Ride { get; set; }
        public decimal Cash { get; set; }
    }

    private sealed class RideIncomeSave
    {
        public decimal TotalIncome { get; set; }
        public int TotalVisitors { get; set; }
        /// <summary>
        /// TotalByRide and TodayByRide only change when ride cash is collected, not when tickets
        /// are sold.
        /// </summary>
        public Dictionary<string, decimal> TotalByRide { get; set; } = new();
        public Dictionary<string, decimal> TodayByRide { get; set; } = new();
        /// <summary>
        /// Local date as yyyy-MM-dd. When it no longer matches today's date, TodayByRide is
        /// cleared.
        /// </summary>
        public string DayKey { get; set; } = "";
        public Dictionary<string, RideTakings> Rides { get; set; } = new();
        public Collection PendingCollection { get; set; }
    }

    internal sealed class IncomeView
    {
        internal string Name { get; init; }
        internal decimal Today { get; init; }
        internal decimal Total { get; init; }
        internal string Status { get; init; }
        internal RideTakings Takings { get; init; }
    }

    private static RideIncomeSave save = new();
    private static bool loaded;
    private static bool dirty;
    /// <summary>
    /// Unscaled time before which Update will not write again, so dirty changes are saved at most
    /// once every two seconds.
    /// </summary>
    private static float nextSave;
    internal static decimal TodayIncome => save.TodayByRide.Values.Sum();
    /// <summary>
    /// Clamped because ApplyRideCollection can subtract from the stored total during a rollback.
    /// </summary>
    internal static decimal TotalIncome => Math.Max(0, save.TotalIncome);
    internal static int TotalVisitors => Math.Max(0, save.TotalVisitors);

    /// <summary>
    /// Must run before Update or Save do anything, since both are gated on loaded. CheckDayChange
    /// then drops yesterday's today-figures, and the result is written back at once.
    /// </summary>
    internal static void Load()
    {
        save = JsonFile.LoadOrCreate(ModPaths.RideIncomeFile, () => new RideIncomeSave());
        save.TotalByRide = Normalize(save.TotalByRide);
        save.TodayByRide = Normalize(save.TodayByRide);
        save.Rides = Normalize(save.Rides);
        loaded = true;
        CheckDayChange();
        Save();
    }

    /// <summary>
    /// Copies into a case-insensitive dictionary, so "Ride" and "ride" reach the same entry. Keys
    /// that differ only in case collapse, and the last one enumerated wins. A null input gives an
    /// empty dictionary.
    /// </summary>
    private static Dictionary<string, T> Normalize<T>(Dictionary<string, T> values)
    {
        var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in values ?? new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase)) result[kvp.Key] = kvp.Value;
        return result;
    }

    internal static void OnSceneLoaded(string sceneName)
    {
        if (dirty) Save();
        NativeRideOperations.OnSceneLoaded(sceneName);
    }

    internal static void Update()
    {
        if (!loaded) return;
        NativeRideOperations.Update();
        // nextSave is pushed forward before saving, so a failed write, which leaves dirty set, is
        // retried two seconds later rather than every frame.
        if (dirty && Time.unscaledTime >= nextSave) { nextSave = Time.unscaledTime + 2f; Save(); }
    }

    /// <summary>
    /// All four checks must pass. Condition must be strictly above zero, and a ride under a TÜV
    /// closure counts as not operational whatever its condition.
    /// </summary>
    internal static bool IsOperational(string ride) => RideOwnershipManager.IsOwned(ride) && ConstructionManager.IsOperational(ride) && !RideInspectionManager.IsClosed(ride) && RideOperatingCostManager.GetCondition(ride) > 0m;

    /// <summary>
    /// Creates the till entry on first use. Example: priceCents 250 adds 2.50 € to the till, one
    /// sale, and one visitor. AI sales are also counted in Sales, so AiSales is a subset of it.
    /// </summary>
    internal static void RecordSale(string ride, int priceCents, bool ai)
    {
        var takings = GetTakings(ride);
        var euros = priceCents / 100m;
        takings.Sales++;
        if (ai) takings.AiSales++;
        takings.Cash += euros;
        save.TotalVisitors++;
        MarkDirty();
        ProgressionTaskManager.RecordTicketSale(1);
        ProgressionTaskManager.RecordRideIncome(1, euros);
        ModLog.Debug($"[Fahrgeschäft] {ride}: Ticket verkauft, {euros:0.00} € in der Kasse ({(ai ? "KI" : "Spieler")}).");
    }

    internal static void RecordChip(string ride, bool ai)
    {
        var takings = GetTakings(ride); takings.Chips++; if (ai) takings.AiChips++; MarkDirty();
    }

    /// <summary>
    /// LastStart is updated on every start. LastAiStart changes only for AI starts.
    /// </summary>
    internal static void RecordStart(string ride, bool ai, DateTimeOffset time)
    {
        var takings = GetTakings(ride);
        takings.Starts++; takings.LastStart = time;
        if (ai) { takings.AiStarts++; takings.LastAiStart = time; }
        MarkDirty();
        ModLog.Debug($"[Fahrgeschäft] {ride}: Fahrtstart um {time:O}, {(ai ? "KI" : "Bedienung ohne bestätigte KI")}.");
    }

    /// <summary>
    /// Takings falls back to a fresh, unstored RideTakings, so reading a view never adds an entry
    /// to the save.
    /// </summary>
    internal static IncomeView GetView(string rideName)
    {
        CheckDayChange();
        return new IncomeView
        {
            Name = rideName,
            Today = save.TodayByRide.GetValueOrDefault(rideName),
            Total = save.TotalByRide.GetValueOrDefault(rideName),
            Status = NativeRideOperations.GetStatus(rideName),
            Takings = save.Rides.GetValueOrDefault(rideName) ?? new RideTakings()
        };
    }

    /// <summary>
    /// Business tills share the Rides dictionary with rides. For example, kind "gastro" and id "7"
    /// use the key "gastro:7".
    /// </summary>
    private static string BusinessKey(string kind, string id) => kind + ":" + id;
    internal static decimal GetBusinessCash(string kind, string id) => save.Rides.GetValueOrDefault(BusinessKey(kind, id))?.Cash ?? 0m;
    /// <summary>
    /// Saves right after the business sale instead of waiting for the throttled save. The employee
    /// and progression calls run even when RecordBusinessSale ignores the sale because the manager
    /// is not loaded or the price is not positive.
    /// </summary>
    internal static void RecordGastroSale(string id, decimal price)
    {
        RecordBusinessSale("gastro", id, price, 1); Save(); GastroEmployeeManager.RecordSale(id, price); ProgressionTaskManager.RecordBusinessRevenue(price, true);
    }

    internal static void RecordBusinessSale(string kind, string id, decimal amount, int count)
    {
        if (!loaded || amount <= 0m || count <= 0) return;
        var takings = GetTakings(BusinessKey(kind, id));
        takings.Cash += amount;
        takings.Sales += count;
        MarkDirty();
    }

    internal static void CollectGastro(FoodStandRegistry.FoodStandRecord stand)
    {
        if (!stand.Owned || !GastroPayManager.CanCollect(stand)) return;
        Collect("gastro", stand.Id, stand.ObjectName);
    }

    internal static void CollectBooth(GameBoothManager.BoothRecord booth)
    {
        if (!booth.Owned || !GameBoothManager.CanCollect(booth)) return;
        Collect("booth", booth.Id, booth.Name);
    }

    internal static void Collect(string ride)
    {
        if (!RideOwnershipManager.IsOwned(ride) || !NativeRideOperations.CanCollect(ride)) return;
        Collect("ride", ride, ride);
    }

    /// <summary>
    /// Any earlier pending transfer is finished first, so only one Collection is ever pending. Ride
    /// amounts are read through GetTakings, which may create an empty entry. Business amounts are
    /// read without creating one. An empty till ends the call silently.
    /// </summary>
    private static void Collect(string kind, string id, string name)
    {
        if (!loaded) return;
        if (!FinishCollection()) { Hud.ShowMessage("Kassenübertrag offen. Bitte erneut versuchen.", 4f); return; }
        var amount = kind == "ride" ? GetTakings(id).Cash : GetBusinessCash(kind, id);
        if (amount <= 0m) return;
        save.PendingCollection = new Collection { Id = Guid.NewGuid(), Kind = kind, BusinessId = id, Ride = name, Cash = amount };
        // If this fails, the new Collection stays pending and is retried at the start of the next
        // Collect.
        if (!FinishCollection()) { Hud.ShowMessage("Kassenübertrag offen. Bitte erneut versuchen.", 4f); return; }
        Hud.ShowMessage($"{name}: {amount:N2} € aus der Kasse eingesammelt.", 4f);
    }

    /// <summary>
    /// Returns true when nothing is pending or the pending transfer completed. A Kind that is blank
    /// counts as a ride, and such a transfer is looked up by its Ride name.
    /// </summary>
    private static bool FinishCollection()
    {
        var transfer = save.PendingCollection; if (transfer is null) return true;
        var isRide = string.IsNullOrWhiteSpace(transfer.Kind) || transfer.Kind == "ride";
        var key = isRide ? transfer.Ride : BusinessKey(transfer.Kind, transfer.BusinessId);
        var takings = GetTakings(key);
        // The pending record has to be on disk before the money moves. If either the save or the
        // transfer fails, nothing in memory has changed yet and the Collection stays pending.
        if (!Save() || !MoneyManager.TryCollectRideCash(transfer.Id, transfer.Cash, transfer.Ride)) return false;
        // Runs after the money has moved and before income is booked, so a collection made after
        // midnight counts toward the new day.
        CheckDayChange();
        takings.Cash -= transfer.Cash;
        if (isRide) ApplyRideCollection(transfer, 1);
        save.PendingCollection = null;
        // If the cleared state cannot be written, every in-memory change is undone with direction
        // -1 and the transfer stays pending. A retry then passes the same Id to MoneyManager
        // again.
        if (!Save()) { save.PendingCollection = transfer; takings.Cash += transfer.Cash; if (isRide) ApplyRideCollection(transfer, -1); return false; }
        if (isRide)
        {
            EconomyStatistics.RecordIncome(IncomeKind.RideBusiness, transfer.Cash);
            TravelPlaceManager.RecordRevenue("ride", TravelPlaceManager.AssetIdForRide(transfer.Ride), transfer.Cash);
        }
        else if (transfer.Kind == "gastro") { FoodStandRegistry.AddIncome(transfer.BusinessId, transfer.Cash); EconomyStatistics.RecordIncome(IncomeKind.Gastronomy, transfer.Cash); TravelPlaceManager.RecordRevenue("gastro", transfer.BusinessId, transfer.Cash); }
        else if (transfer.Kind == "booth") { EconomyStatistics.RecordIncome(IncomeKind.RideBusiness, transfer.Cash); TravelPlaceManager.RecordRevenue("game_booth", transfer.BusinessId, transfer.Cash); }
        return true;
    }

    /// <summary>
    /// direction 1 books a collection and -1 reverses it. Example: 12.50 € with -1 takes 12.50 off
    /// today, total and overall income.
    /// </summary>
    private static void ApplyRideCollection(Collection transfer, int direction)
    {
        var amount = transfer.Cash * direction;
        save.TodayByRide[transfer.Ride] = save.TodayByRide.GetValueOrDefault(transfer.Ride) + amount;
        save.TotalByRide[transfer.Ride] = save.TotalByRide.GetValueOrDefault(transfer.Ride) + amount;
        save.TotalIncome += amount;
    }

    internal static void RemoveRideState(string rideName)
    {
        if (dirty) Save();
    }

    internal static void ResetAll()
    {
        save = new RideIncomeSave { DayKey = CurrentDayKey() };
        loaded = true;
        Save();
    }

    /// <summary>
    /// Returns whether the write succeeded and leaves dirty set on failure, so Update tries again.
    /// It always returns false before loading.
    /// </summary>
    internal static bool Save()
    {
        if (!loaded) return false;
        dirty = !JsonFile.TrySave(ModPaths.RideIncomeFile, save);
        return !dirty;
    }

    private static RideTakings GetTakings(string ride)
    {
        if (!save.Rides.TryGetValue(ride, out var takings) || takings is null) save.Rides[ride] = takings = new RideTakings();
        return takings;
    }
    private static void MarkDirty() => dirty = true;

    /// <summary>
    /// Comparing date strings means any change of calendar date resets today's figures, including
    /// moving the clock backwards.
    /// </summary>
    private static void CheckDayChange()
    {
        var day = CurrentDayKey();
        if (save.DayKey == day) return;
        save.DayKey = day;
        save.TodayByRide.Clear();
        MarkDirty();
    }
    private static string CurrentDayKey() => DateTime.Now.ToString("yyyy-MM-dd");
}

/// <summary>
/// Closures are keyed by the catalog display name, so aliases of one ride share a single flag.
/// </summary>
internal static class RideInspectionManager
{
    private sealed class InspectionSave
    {
        public int LastInspectionDay { get; set; }
        public Dictionary<string, bool> ClosedRides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counted in RideOperatingCostManager.BilledHours, which CurrentDay treats as the day number.
    /// </summary>
    private const int InspectionIntervalDays = 7;
    /// <summary>
    /// Applied as condition &lt; 40 in both the inspection and the continuous sync. Exactly 40
    /// passes.
    /// </summary>
    private static readonly decimal ClosureThreshold = 40m;
    private static InspectionSave save = new();
    private static float popupUntil;
    private static bool loaded;
    private static readonly List<string> reportLines = [];

    internal static int CurrentDay => RideOperatingCostManager.BilledHours;
    /// <summary>
    /// Counted from the day the last inspection actually ran, so a late run also moves the next one
    /// later.
    /// </summary>
    internal static int NextInspectionDay => save.LastInspectionDay + InspectionIntervalDays;

    internal static void Load()
    {
        save = JsonFile.LoadOrCreate(ModPaths.RideInspectionFile, () => new InspectionSave());
        // Negative or missing stored values are repaired and then written back at once.
        save.ClosedRides ??= new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        save.LastInspectionDay = Math.Max(0, save.LastInspectionDay);
        loaded = true;
        Save();
        ModLog.Debug($"[TÜV] Geladen: letzter Prüftag={save.LastInspectionDay}, nächste Prüfung={NextInspectionDay}.");
    }

    /// <summary>
    /// Closures are synced before the due check, so a ride repaired to 40 % or more reopens without
    /// waiting for the next inspection.
    /// </summary>
    internal static void Update()
    {
        if (!loaded) return;
        SyncConditionClosures();
        if (CurrentDay >= NextInspectionDay) RunInspection();
    }

    internal static bool IsClosed(string rideName)
    {
        return !string.IsNullOrWhiteSpace(rideName)
            && save.ClosedRides.TryGetValue(Normalize(rideName), out var closed)
            && closed;
    }

    internal static string GetStatus(string rideName)
    {
        return IsClosed(rideName) ? "GESCHLOSSEN (TÜV)" : "GEÖFFNET";
    }

    internal static void ClearRideState(string rideName)
    {
        if (string.IsNullOrWhiteSpace(rideName)) return;
        save.ClosedRides.Remove(Normalize(rideName));
        Save();
        RideControlLockManager.RefreshNow();
        RideVisualShutdownManager.RefreshNow();
    }

    internal static bool DeveloperFailRide(string rideName)
    {
        if (string.IsNullOrWhiteSpace(rideName) || !RideOwnershipManager.IsOwned(rideName)) return false;
        var ride = Normalize(rideName);
        // Sets 39, just under ClosureThreshold, so the next SyncConditionClosures keeps the ride
        // closed instead of reopening it.
        if (!RideOperatingCostManager.DeveloperSetCondition(ride, 39m)) return false;
        save.ClosedRides[ride] = true;
        Save();
        RideControlLockManager.RefreshNow();
        RideVisualShutdownManager.RefreshNow();
        Hud.ShowMessage(ride + ": TÜV-Test – auf 39 % gesetzt und stillgelegt", 4f);
        ModLog.Warning("[Developer] TÜV-Test: " + ride + " auf 39 % gesetzt und stillgelegt.");
        return true;
    }

    internal static bool DeveloperRestoreRide(string rideName)
    {
        if (string.IsNullOrWhiteSpace(rideName) || !RideOwnershipManager.IsOwned(rideName)) return false;
        var ride = Normalize(rideName);
        if (!RideOperatingCostManager.DeveloperSetCondition(ride, 100m)) return false;
        save.ClosedRides[ride] = false;
        Save();
        RideControlLockManager.RefreshNow();
        RideVisualShutdownManager.RefreshNow();
        Hud.ShowMessage(ride + ": auf 100 % gesetzt und wieder freigegeben", 4f);
        ModLog.Debug("[Developer] TÜV-Test beendet: " + ride + " auf 100 % gesetzt und freigegeben.");
        return true;
    }

    internal static void DeveloperRenewAll()
    {
        // Starts a new seven-day interval from now. Rides still below 40 % are closed again by the
        // next Update's sync.
        save.LastInspectionDay = CurrentDay;
        foreach (var ride in save.ClosedRides.Keys.ToList()) save.ClosedRides[ride] = false;
        reportLines.Clear();
        popupUntil = 0f;
        Save();
        RideControlLockManager.RefreshNow();
        RideVisualShutdownManager.RefreshNow();
        ModLog.Debug($"[Developer] TÜV für alle Fahrgeschäfte erneuert. Nächste Prüfung: Betriebstag {NextInspectionDay}.");
    }

    internal static void ResetAll()
    {
        // LastInspectionDay goes back to 0. If CurrentDay is already 7 or more, an inspection runs
        // on the next Update.
        save = new InspectionSave();
        reportLines.Clear();
        popupUntil = 0f;
        loaded = true;
        Save();
        RideControlLockManager.RefreshNow();
        RideVisualShutdownManager.RefreshNow();
        ModLog.Debug("[TÜV] Prüfungen und Stilllegungen wurden zurückgesetzt.");
    }

    internal static void Save()
    {
        if (loaded) JsonFile.Save(ModPaths.RideInspectionFile, save);
    }

    /// <summary>
    /// Draws nothing once the 12 seconds set by RunInspection have passed. Height grows 28 per line
    /// from 120 and stops at 430. For example, 5 lines give 260, and from 12 lines on the box stays
    /// at 430.
    /// </summary>
    internal static void DrawPopup()
    {
        if (Time.unscaledTime >= popupUntil || reportLines.Count == 0) return;

        var width = 520f;
        var height = Math.Min(430f, 120f + reportLines.Count * 28f);
        var rect = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        GUI.Box(rect, GUIContent.none);
        GUI.Label(new Rect(rect.x + 24f, rect.y + 18f, rect.width - 48f, 32f), "SICHERHEITSPRÜFUNG");

        var y = rect.y + 62f;
        foreach (var line in reportLines)
        {
            GUI.Label(new Rect(rect.x + 28f, y, rect.width - 56f, 25f), line);
            y += 28f;
        }

        GUI.Label(new Rect(rect.x + 28f, rect.y + rect.height - 40f, rect.width - 56f, 24f), "Das Fenster schließt automatisch.");
    }

    /// <summary>
    /// Owned rides are graded in case-insensitive name order. Below 40 % closes the ride, below 60
    /// % recommends repair, below 80 % gives a notice, and anything else passes. Example: 55.0
    /// gives REPARATUR EMPFOHLEN. This routine only closes rides, and reopening is left to
    /// SyncConditionClosures.
    /// </summary>
    private static void RunInspection()
    {
        reportLines.Clear();
        var owned = RideOwnershipManager.GetOwnedRideNames();
        if (owned.Count == 0)
        {
            reportLines.Add("Keine gekauften Fahrgeschäfte vorhanden.");
        }
        else
        {
            foreach (var ride in owned.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var condition = RideOperatingCostManager.GetCondition(ride);
                if (condition < ClosureThreshold)
                {
                    save.ClosedRides[Normalize(ride)] = true;
                    reportLines.Add($"NICHT BESTANDEN: {ride} ({condition:0.0} %) – stillgelegt");
                    ModLog.Warning($"[TÜV] {ride} bei {condition:0.0} % stillgelegt.");
                    OnlineManager.PublishNewspaperEvent("tuv_failed", $"🚨 TÜV legt {ride} still", $"Das Fahrgeschäft {ride} von {OnlineManager.ParkName} wurde bei {condition:0.0} % Zustand stillgelegt.", ride, condition: condition);
                }
                else if (condition < 60m) reportLines.Add($"REPARATUR EMPFOHLEN: {ride} ({condition:0.0} %)");
                else if (condition < 80m) reportLines.Add($"HINWEIS: {ride} ({condition:0.0} %)");
                else reportLines.Add($"BESTANDEN: {ride} ({condition:0.0} %)");
            }
        }

        // The current day is stored rather than NextInspectionDay, so several missed intervals
        // produce one inspection, not one per interval.
        save.LastInspectionDay = CurrentDay;
        popupUntil = Time.unscaledTime + 12f;
        Save();
        RideControlLockManager.RefreshNow();
        RideVisualShutdownManager.RefreshNow();
    }

    /// <summary>
    /// Brings each owned ride's closed flag in line with its current condition. It announces every
    /// change once and saves and refreshes locks and visuals only when something changed.
    /// </summary>
    private static void SyncConditionClosures()
    {
        var changed = false;
        foreach (var ride in RideOwnershipManager.GetOwnedRideNames())
        {
            var rideName = Normalize(ride);
            var condition = RideOperatingCostManager.GetCondition(rideName);
            var shouldBeClosed = condition < ClosureThreshold;
            var isClosed = IsClosed(rideName);
            // Skipping unchanged rides keeps the HUD message and newspaper event from repeating
            // every frame.
            if (shouldBeClosed == isClosed) continue;

            save.ClosedRides[rideName] = shouldBeClosed;
            changed = true;
            if (shouldBeClosed)
            {
                Hud.ShowMessage(rideName + ": TÜV unter 40 % – Fahrgeschäft stillgelegt", 4f);
                ModLog.Warning($"[TÜV] {rideName} bei {condition:0.0} % automatisch stillgelegt.");
                OnlineManager.PublishNewspaperEvent("tuv_failed", $"🚨 TÜV schließt {rideName}", $"{rideName} von {OnlineManager.ParkName} wurde wegen eines Zustands von {condition:0.0} % geschlossen.", rideName, condition: condition);
            }
            else
            {
                Hud.ShowMessage(rideName + ": TÜV-Stilllegung aufgehoben", 4f);
                ModLog.Debug("[TÜV] " + rideName + " nach Reparatur wieder freigegeben.");
                OnlineManager.PublishNewspaperEvent("tuv_reopened", $"✅ {rideName} wieder freigegeben", $"Nach erfolgreicher Reparatur wurde {rideName} von {OnlineManager.ParkName} wieder für den Betrieb freigegeben.", rideName, condition: condition);
            }
        }

        if (changed)
        {
            Save();
            RideControlLockManager.RefreshNow();
            RideVisualShutdownManager.RefreshNow();
        }
    }

    /// <summary>
    /// Falls back to the given name when the catalog has no display name for it.
    /// </summary>
    private static string Normalize(string rideName) => RidePriceCatalog.GetDisplayName(rideName, rideName);
}
