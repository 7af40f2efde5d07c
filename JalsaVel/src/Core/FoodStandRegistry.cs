/*
 * Keeps the in-memory list of food stand records, stores it as JSON and applies the rules for
 * buying, selling, categories and income to it. Load should run first: it reads the file, drops
 * records without an Id, merges the fixed built-in stands, lets the inventory manager fill
 * inventories and rolls income over to today before saving. Every method that changes a record
 * edits it in Records and then rewrites the whole file through Save. Ignored records stay in the
 * list and the file but are left out of the counts, totals and GetAll. Prices come from the
 * category plus a fixed offset per Id, and a stand's value grows with its total income up to a
 * cap.
 */
using UnityEngine;

namespace JalsaVel.Core;

internal static class FoodStandRegistry
{
    /// <summary>
    /// One stand as stored in the JSON file. Id is the lookup key and is compared ignoring case; a
    /// record with a blank Id is dropped on load and rejected by AddOrUpdate.
    /// </summary>
    internal sealed class FoodStandRecord
    {
        public string Id { get; set; } = string.Empty;

        public string ObjectName { get; set; } = string.Empty;

        public string HierarchyPath { get; set; } = string.Empty;

        /// <summary>
        /// "Unbekannt" marks a stand with no category: it cannot be bought, and UnknownCount counts
        /// it.
        /// </summary>
        public string Category { get; set; } = "Unbekannt";

        public float X { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }

        public int ChildCount { get; set; }

        public bool Ignored { get; set; }

        public bool Owned { get; set; }

        public bool CounterOpen { get; set; }

        /// <summary>
        /// Zero or less means no price yet, and EnsurePrice then fills it from CalculatePrice;
        /// after a purchase it holds the price actually paid.
        /// </summary>
        public decimal PurchasePrice { get; set; }

        public string PurchasedAtUtc { get; set; } = string.Empty;

        public decimal TodayIncome { get; set; }

        public decimal TotalIncome { get; set; }

        /// <summary>
        /// Local date (yyyy-MM-dd) that TodayIncome belongs to; EnsureIncomeDay zeroes TodayIncome
        /// when this differs from today.
        /// </summary>
        public string IncomeDay { get; set; } = string.Empty;

        public string[] Components { get; set; } = Array.Empty<string>();

        public List<GastroInventoryManager.InventoryItem> Inventory { get; set; } = new();
    }

    /// <summary>
    /// Root object of the JSON file, so the file holds a single Stands array.
    /// </summary>
    private sealed class RegistrySave
    {
        public List<FoodStandRecord> Stands { get; set; } = new();
    }

    private static readonly List<FoodStandRecord> Records = new();

    internal static int Count => Records.Count(x => !x.Ignored);

    internal static int UnknownCount => Records.Count(x => !x.Ignored && x.Category == "Unbekannt");

    internal static int OwnedCount => Records.Count(x => !x.Ignored && x.Owned);

    /// <summary>
    /// Sums GetCurrentValue, so each owned stand counts with its purchase price plus income-based
    /// appreciation, not the bare price.
    /// </summary>
    internal static decimal OwnedValue => Records.Where(x => !x.Ignored && x.Owned).Sum(GetCurrentValue);
    /// <summary>
    /// Rolls every record over to today first, so income from an earlier day is not reported as
    /// today's.
    /// </summary>
    internal static decimal TodayIncome { get { EnsureCurrentIncomeDay(); return Records.Where(x => !x.Ignored && x.Owned).Sum(x => x.TodayIncome); } }
    internal static decimal TotalIncome => Records.Where(x => !x.Ignored && x.Owned).Sum(x => x.TotalIncome);

    /// <summary>
    /// Owned stands come first, then stands still in "Unbekannt" (key 0 sorts before 1), then the
    /// rest, each group sorted by name ignoring case. The result is a new list, so callers cannot
    /// reorder Records.
    /// </summary>
    internal static IReadOnlyList<FoodStandRecord> GetAll() =>
        Records.Where(x => !x.Ignored)
            .OrderByDescending(x => x.Owned)
            .ThenBy(x => x.Category != "Unbekannt" ? 1 : 0)
            .ThenBy(x => x.ObjectName, StringComparer.OrdinalIgnoreCase)
            .ToList();

    internal static void Load()
    {
        // A missing file yields an empty save through the factory. Records is cleared only after
        // loading, so a reload replaces the list instead of appending to it.
        RegistrySave save = JsonFile.LoadOrCreate(ModPaths.FoodStandRegistryFile, () => new RegistrySave());
        Records.Clear();

        if (save.Stands is not null)
        {
            foreach (FoodStandRecord record in save.Stands.Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Id)))
            {
                EnsurePrice(record);
                EnsureIncomeDay(record);
                Records.Add(record);
            }
        }

        // Built-ins are merged after the file is read, so a saved stand with the same name and
        // place is reused instead of duplicated. The final Save writes the merged and rolled-over
        // state back.
        EnsureBuiltInStands();
        GastroInventoryManager.EnsureAll();
        EnsureCurrentIncomeDay();
        Save();
        ModLog.Debug($"[GastroRegistry] {Count} Kandidaten geladen, {OwnedCount} gekauft, {UnknownCount} unbekannt.");
    }

    internal static bool AddOrUpdate(FoodStandRecord record)
    {
        if (record is null || string.IsNullOrWhiteSpace(record.Id))
        {
            return false;
        }

        // On a match, only the name, path, position, child count and components are refreshed; the
        // stored category, ownership, prices, income and inventory are kept. The method returns
        // true only when it adds a new record.
        FoodStandRecord? existing = Records.FirstOrDefault(x => string.Equals(x.Id, record.Id, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            EnsurePrice(record);
            Records.Add(record);
            Save();
            return true;
        }

        existing.ObjectName = record.ObjectName;
        existing.HierarchyPath = record.HierarchyPath;
        existing.X = record.X;
        existing.Y = record.Y;
        existing.Z = record.Z;
        existing.ChildCount = record.ChildCount;
        // A null component list from the caller is stored as empty.
        existing.Components = record.Components ?? Array.Empty<string>();
        EnsurePrice(existing);
        EnsureIncomeDay(existing);
        Save();
        return false;
    }

    internal static void SetCategory(string id, string category)
    {
        FoodStandRecord? record = Find(id);

        if (record is not null)
        {
            // Blank input falls back to "Unbekannt". Choosing a category also unhides the stand
            // and recomputes its price from the new category, replacing the earlier price.
            record.Category = string.IsNullOrWhiteSpace(category) ? "Unbekannt" : category;
            record.Ignored = false;
            record.PurchasePrice = CalculatePrice(record);
            Save();
        }
    }


    internal static bool TryPurchase(string id)
    {
        // This check runs first, so the limit message shows even when the id is unknown or the
        // stand is already owned.
        if (OwnedCount >= OnlineManager.StandOwnershipLimit)
        {
            UI.Hud.ShowMessage($"Budenlimit erreicht ({OnlineManager.StandOwnershipLimit}). Genehmigung im Wirtschaftsamt erforderlich.", 5f);
            return false;
        }

        FoodStandRecord? record = Find(id);
        if (record is null || record.Ignored || record.Owned)
        {
            return false;
        }

        if (record.Category == "Unbekannt")
        {
            UI.Hud.ShowMessage("Bitte die Bude zuerst einer Kategorie zuordnen", 3.0f);
            return false;
        }

        // The price is fixed before paying; if MoneyManager.TryPay refuses, the record stays
        // unchanged.
        decimal price = GetPurchasePrice(record);
        if (!MoneyManager.TryPay(price, "Kauf " + record.ObjectName))
        {
            return false;
        }

        record.Owned = true;
        record.PurchasePrice = price;
        record.PurchasedAtUtc = DateTime.UtcNow.ToString("O");
        // The inventory is created or completed first, then each item is filled to capacity, so a
        // newly bought stand starts fully stocked.
        GastroInventoryManager.EnsureStand(record, true);
        foreach (GastroInventoryManager.InventoryItem item in record.Inventory) item.Current = item.Capacity;
        Save();

        UI.Hud.ShowMessage(record.ObjectName + " gehört jetzt dir", 4.0f);
        ModLog.Debug($"[Gastronomie] Gekauft: {record.ObjectName} ({record.Category}) für {price:0.00} €");
        return true;
    }

    internal static decimal GetSalePrice(FoodStandRecord? record)
    {
        if (record is null || !record.Owned || record.Ignored)
        {
            return 0m;
        }

        // Half the current value, rounded to cents; for example, a value of 180000 gives 90000.
        return decimal.Round(GetCurrentValue(record) * 0.50m, 2, MidpointRounding.AwayFromZero);
    }

    internal static bool TrySell(string id)
    {
        FoodStandRecord? record = Find(id);
        if (record is null || !record.Owned || record.Ignored)
        {
            return false;
        }

        // Read while the record is still owned, because GetSalePrice returns 0 for unowned
        // records.
        decimal price = GetSalePrice(record);
        // Selling is refused while this stand's cash box holds money, and the record is left
        // untouched.
        if (RideIncomeManager.GetBusinessCash("gastro", id) > 0) { UI.Hud.ShowMessage("Vor dem Verkauf bitte die Kasse leeren.", 4f); return false; }

        // Employees are dismissed and all ownership, income and inventory state is cleared and
        // saved before the money is credited. The message shows the amount that AddMoney reports
        // as credited.
        GastroEmployeeManager.Fire(record.Id, false);
        record.CounterOpen = false;
        record.Owned = false;
        record.PurchasedAtUtc = string.Empty;
        record.TodayIncome = 0m;
        record.TotalIncome = 0m;
        record.IncomeDay = DateTime.Now.ToString("yyyy-MM-dd");
        record.Inventory = new();
        Save();

        decimal credited = MoneyManager.AddMoney(price, "Verkauf Gastro", record.ObjectName, "TrySell");
        UI.Hud.ShowMessage($"{record.ObjectName} verkauft: +{credited:0.00} €", 5.0f);
        ModLog.Debug($"[Gastronomie] Verkauft: {record.ObjectName} für {credited:0.00} €");
        return true;
    }

    /// <summary>
    /// Clears ownership and income on every record, ignored ones included, without paying anything
    /// back, then refills all inventories.
    /// </summary>
    internal static void ResetOwnership()
    {
        foreach (FoodStandRecord record in Records)
        {
            GastroEmployeeManager.Fire(record.Id, false);
            record.Owned = false;
            record.PurchasedAtUtc = string.Empty;
            record.TodayIncome = 0m;
            record.TotalIncome = 0m;
            record.IncomeDay = DateTime.Now.ToString("yyyy-MM-dd");
        }

        GastroInventoryManager.ResetAllToFull();
        Save();
        ModLog.Debug("[Gastronomie] Besitz zurückgesetzt.");
    }

    internal static bool AddIncome(string id, decimal amount)
    {
        // A negative amount is clamped to zero and then rejected, so only a positive amount for an
        // owned, visible stand is added to both today's and the total income.
        FoodStandRecord? record = Find(id); amount = Math.Max(0m, amount);
        if (record is null || !record.Owned || record.Ignored || amount <= 0m) return false;
        EnsureIncomeDay(record); record.TodayIncome += amount; record.TotalIncome += amount; Save(); return true;
    }

    /// <summary>
    /// Rolls the record over to today first, so a stand not touched since an earlier day reports 0.
    /// </summary>
    internal static decimal GetTodayIncome(FoodStandRecord? record) { if (record is null) return 0m; EnsureIncomeDay(record); return record.TodayIncome; }

    internal static void EnsureCurrentIncomeDay()
    {
        bool changed = false;
        // Each record is compared before and after the rollover, so the file is written only when
        // a day changed or a negative amount was clamped.
        foreach (FoodStandRecord record in Records) { decimal before = record.TodayIncome; string oldDay = record.IncomeDay; EnsureIncomeDay(record); changed |= before != record.TodayIncome || oldDay != record.IncomeDay; }
        if (changed) Save();
    }

    internal static decimal GetPurchasePrice(FoodStandRecord? record)
    {
        if (record is null)
        {
            return 0m;
        }

        EnsurePrice(record);
        return record.PurchasePrice;
    }

    internal static decimal GetCurrentValue(FoodStandRecord? record)
    {
        if (record is null || !record.Owned || record.Ignored)
        {
            return 0m;
        }

        decimal purchase = GetPurchasePrice(record);
        // Appreciation is 5% of total income, capped at 25% of the purchase price. For example, a
        // price of 175000 and total income of 100000 give 5000 (the cap is 43750), so the value is
        // 180000.00; total income of 1000000 would hit the cap and give 218750.00.
        decimal appreciation = Math.Min(record.TotalIncome * 0.05m, purchase * 0.25m);
        return Math.Round(purchase + appreciation, 2, MidpointRounding.AwayFromZero);
    }

    internal static FoodStandRecord? GetById(string id)
    {
        return Find(id);
    }

    internal static void Ignore(string id)
    {
        FoodStandRecord? record = Find(id);

        if (record is not null)
        {
            // An owned stand cannot be hidden; the method shows a message and returns without
            // saving.
            if (record.Owned)
            {
                UI.Hud.ShowMessage("Gekaufte Buden können nicht ausgeblendet werden", 3.0f);
                return;
            }

            record.Ignored = true;
            Save();
        }
    }

    internal static Vector3 GetPosition(FoodStandRecord record)
    {
        return new Vector3(record.X, record.Y, record.Z);
    }

    internal static void Save()
    {
        // Writes Records itself, ignored entries included, so the file is a full snapshot.
        JsonFile.Save(ModPaths.FoodStandRegistryFile, new RegistrySave { Stands = Records });
    }

    /// <summary>
    /// The Id comes from the object name alone, so registering the same counter again finds the
    /// stored record.
    /// </summary>
    internal static FoodStandRecord RegisterOriginalCounter(UnityEngine.Transform root, string category)
    {
        Vector3 pos = root.position;
        FoodStandRecord record = new()
        {
            Id = "original-counter:" + root.name,
            ObjectName = root.name,
            HierarchyPath = "---Stalls---/" + root.name,
            Category = category,
            X = pos.x,
            Y = pos.y,
            Z = pos.z,
            ChildCount = root.childCount
        };

        // If the record already exists, AddOrUpdate keeps its stored category, so the category
        // argument applies only to a new record. Find returns the stored instance, not the local
        // one.
        AddOrUpdate(record);
        return Find(record.Id)!;
    }


    private static void EnsureBuiltInStands()
    {
        // Fixed stands with set categories that Load puts into the registry even when the file
        // lacks them.
        AddBuiltIn("CrepesBude", "Crêpes", 481.5f, 5.0f, -36.3f, 30);
        AddBuiltIn("MaisStand", "Grill", 478.8f, 5.1f, -94.2f, 26);
        AddBuiltIn("Pommesbude", "Grill", 533.8f, 5.1f, -179.2f, 25);
        AddBuiltIn("Schwenkgrill", "Grill", 496.6f, 5.1f, -49.3f, 24);
        AddBuiltIn("süßeBude", "Süßwaren", 495.7f, 5.1f, -116.2f, 25);
        AddBuiltIn("süßeBude (1)", "Süßwaren", 537.6f, 5.1f, -32.7f, 25);
    }

    private static void AddBuiltIn(string objectName, string category, float x, float y, float z, int childCount)
    {
        // The Id is the name plus the three coordinates, each with two decimals, separated by '|'.
        string id = $"{objectName}|{x:0.00}|{y:0.00}|{z:0.00}";
        // A saved record counts as this stand if its Id matches, or if it has the same name and
        // lies within 0.2 units on X and Z; Y is not compared.
        FoodStandRecord? existing = Records.FirstOrDefault(record =>
            string.Equals(record.Id, id, StringComparison.OrdinalIgnoreCase) ||
            (string.Equals(record.ObjectName, objectName, StringComparison.OrdinalIgnoreCase) &&
             Math.Abs(record.X - x) < 0.2f && Math.Abs(record.Z - z) < 0.2f));
        // A match is forced back to the built-in category and made visible again; its price is
        // filled only if still unset.
        if (existing is not null) { existing.Category = category; existing.Ignored = false; EnsurePrice(existing); return; }
        FoodStandRecord record = new()
        {
            Id = id, ObjectName = objectName, Category = category, X = x, Y = y, Z = z, ChildCount = childCount,
            Components = Array.Empty<string>(), Ignored = false
        };
        EnsurePrice(record);
        // Not saved here; Load saves once after all built-ins are merged.
        Records.Add(record);
    }

    private static FoodStandRecord? Find(string id)
    {
        return Records.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the local calendar date, so income rolls over at local midnight. Every call also clamps
    /// negative income values to zero.
    /// </summary>
    private static void EnsureIncomeDay(FoodStandRecord record)
    {
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        if (!string.Equals(record.IncomeDay, today, StringComparison.Ordinal))
        {
            record.IncomeDay = today;
            record.TodayIncome = 0m;
        }
        record.TodayIncome = Math.Max(0m, record.TodayIncome); record.TotalIncome = Math.Max(0m, record.TotalIncome);
    }

    private static void EnsurePrice(FoodStandRecord record)
    {
        if (record.PurchasePrice <= 0)
        {
            record.PurchasePrice = CalculatePrice(record);
        }
    }

    private static decimal CalculatePrice(FoodStandRecord record)
    {
        decimal basePrice = record.Category switch
        {
            "Grill" => 175000m,
            "Crêpes" => 160000m,
            "Eis" => 150000m,
            "Popcorn" => 125000m,
            "Getränke" => 145000m,
            "Süßwaren" => 135000m,
            "Sonstiges" => 120000m,
            _ => 100000m
        };

        // Adds an offset of -5 to +5 steps of 2500, chosen by the hash of the Id, so each stand
        // keeps its own fixed price. For example, a Grill stand whose hash leaves remainder 8 gets
        // 175000 + (8 - 5) * 2500 = 182500; the result never drops below 50000.
        decimal variation = ((Math.Abs(StableHash(record.Id ?? record.ObjectName ?? string.Empty)) % 11) - 5) * 2500m;
        return Math.Max(50000m, basePrice + variation);
    }

    /// <summary>
    /// Starts at 23 and multiplies by 31 before adding each character. Overflow wraps inside the
    /// unchecked block instead of throwing, and the result depends only on the characters, so the
    /// same Id gives the same price on every run.
    /// </summary>
    private static int StableHash(string text)
    {
        unchecked
        {
            int hash = 23;
            foreach (char ch in text)
            {
                hash = hash * 31 + ch;
            }

            return hash;
        }
    }
}
