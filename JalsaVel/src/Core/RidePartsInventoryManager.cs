/*
 * Keeps a persisted stock of ride maintenance materials that is read from and written to a JSON
 * file through JsonFile. Load has to run first, because until then Save writes nothing. Every load
 * and every GetItems call re-applies the code templates. For each template name, that sets unit,
 * capacity, pack size, pack price and warning threshold from code, so only the current amount
 * really persists. Maintenance actions check and then deduct fixed requirement lists, pack
 * purchases pay through MoneyManager, and guild transfers move whole units in or out. Consuming,
 * buying and guild removal then re-check the low-stock warnings.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using JalsaVel.UI;

namespace JalsaVel.Core;

internal static class RidePartsInventoryManager
{
    /// <summary>
    /// One material in stock. Current is kept between 0 and Capacity on load, and a pack of
    /// PackAmount units costs PackPrice.
    /// </summary>
    internal sealed class InventoryItem
    {
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public decimal Current { get; set; }
        public decimal Capacity { get; set; }
        public decimal PackAmount { get; set; }
        public decimal PackPrice { get; set; }
        /// <summary>
        /// Percent of Capacity below which CheckWarnings reports the item as low, so 20 on a
        /// capacity of 100 warns below 20 units.
        /// </summary>
        public decimal WarningThreshold { get; set; } = 20m;
    }

    internal sealed class Requirement
    {
        public string ItemName { get; init; } = string.Empty;
        public decimal Amount { get; init; }
    }

    /// <summary>
    /// Fixed material lists for each maintenance action, handed to CanConsume, TryConsume and
    /// Describe. Items are matched by name without regard to case.
    /// </summary>
    internal static IReadOnlyList<Requirement> LubricationRequirements { get; } = new List<Requirement>
    {
        Req("Schmierfett", 2m),
        Req("Reinigungsmittel", 1m)
    };

    internal static IReadOnlyList<Requirement> CleaningRequirements { get; } = new List<Requirement>
    {
        Req("Reinigungsmittel", 3m)
    };

    internal static IReadOnlyList<Requirement> PartsRequirements { get; } = new List<Requirement>
    {
        Req("Sicherungen", 2m),
        Req("Leuchtmittel", 4m),
        Req("Leuchtkappen", 2m)
    };

    internal static IReadOnlyList<Requirement> OverhaulRequirements { get; } = new List<Requirement>
    {
        Req("Schmierfett", 8m),
        Req("Leuchtkappen", 6m),
        Req("Sicherungen", 8m),
        Req("Leuchtmittel", 10m),
        Req("Reinigungsmittel", 8m),
        Req("Ersatzmotor", 1m)
    };

    /// <summary>
    /// Replaced by Load. Before that it is an empty save with no items.
    /// </summary>
    private static InventorySave save = new();
    /// <summary>
    /// Last low or not-low state per item name, held in memory only and not saved. It lets a
    /// warning fire once per drop below the threshold instead of on every check.
    /// </summary>
    private static readonly Dictionary<string, bool> LowStockState = new(StringComparer.OrdinalIgnoreCase);
    private static bool loaded;

    /// <summary>
    /// Missing materials from the templates are added full. The flag is set before Save so that
    /// this first write is not skipped.
    /// </summary>
    internal static void Load()
    {
        save = JsonFile.LoadOrCreate(ModPaths.RidePartsInventoryFile, () => new InventorySave());
        save.Items ??= new List<InventoryItem>();
        EnsureTemplates(fillNewItems: true);
        loaded = true;
        Save();
        ModLog.Debug($"[Ersatzteillager] {save.Items.Count} Materialien geladen.");
    }

    internal static void Save()
    {
        if (!loaded)
            return;

        JsonFile.Save(ModPaths.RidePartsInventoryFile, save);
    }

    /// <summary>
    /// Returns a new sorted list, but its items are the stored objects, so changing one changes the
    /// stock.
    /// </summary>
    internal static IReadOnlyList<InventoryItem> GetItems()
    {
        EnsureTemplates(fillNewItems: true);
        return save.Items.OrderBy(x => TemplateOrder(x.Name)).ToList();
    }

    internal static decimal GetStockPercent()
    {
        IReadOnlyList<InventoryItem> items = GetItems();
        if (items.Count == 0)
            return 0m;

        // Plain average of the per-item fill percentages, not weighted by capacity. For example,
        // 50 of 100 and 60 of 60 give (50 + 100) / 2 = 75.0, and an item with no capacity counts
        // as 0 %.
        return Math.Round(items.Average(x => x.Capacity <= 0m ? 0m : x.Current / x.Capacity * 100m), 1);
    }

    /// <summary>
    /// Stops at the first short material and reports only that one. A material missing from the
    /// stock counts as 0 on hand with an empty unit.
    /// </summary>
    internal static bool CanConsume(IReadOnlyList<Requirement> requirements, out string missing)
    {
        foreach (Requirement requirement in requirements)
        {
            InventoryItem? item = Find(requirement.ItemName);
            if (item == null || item.Current < requirement.Amount)
            {
                decimal have = item?.Current ?? 0m;
                string unit = item?.Unit ?? string.Empty;
                missing = $"{requirement.ItemName}: benötigt {FormatAmount(requirement.Amount)} {unit}, vorhanden {FormatAmount(have)} {unit}";
                return false;
            }
        }

        missing = string.Empty;
        return true;
    }

    /// <summary>
    /// Deducts nothing unless every requirement can be met, so a failed action leaves the stock
    /// unchanged.
    /// </summary>
    internal static bool TryConsume(IReadOnlyList<Requirement> requirements, string rideName, string actionName)
    {
        if (!CanConsume(requirements, out string missing))
        {
            Hud.ShowCritical("Wartung nicht möglich", $"{rideName}: {missing}", 9f, $"ride-parts-missing-{rideName}-{actionName}");
            return false;
        }

        foreach (Requirement requirement in requirements)
        {
            InventoryItem item = Find(requirement.ItemName)!;
            // The clamp at 0 cannot trigger after CanConsume passed, but it keeps Current
            // non-negative anyway.
            item.Current = Math.Max(0m, item.Current - requirement.Amount);
        }

        Save();
        CheckWarnings();
        return true;
    }

    internal static bool TryBuyPack(string itemName)
    {
        InventoryItem? item = Find(itemName);
        if (item == null)
            return false;

        // Buys only up to the free space, so a full item is refused before any payment is
        // attempted.
        decimal needed = Math.Max(0m, item.Capacity - item.Current);
        if (needed <= 0m)
        {
            Hud.ShowInfo("Ersatzteillager", $"{item.Name} ist bereits vollständig gefüllt.", 4f, $"ride-parts-full-{item.Name}");
            return false;
        }

        decimal purchasedAmount = Math.Min(item.PackAmount, needed);
        // A partial pack is charged proportionally and rounded to cents. For example, Schmierfett
        // at 95 of 100 kg buys 5 kg for 250 × 5 / 10 = 125.00. When PackAmount is 0 or less, the
        // full pack price is charged.
        decimal price = item.PackAmount <= 0m
            ? item.PackPrice
            : Math.Round(item.PackPrice * purchasedAmount / item.PackAmount, 2, MidpointRounding.AwayFromZero);

        // If the payment fails, stock and statistics stay untouched.
        if (!MoneyManager.TryPay(price, $"Ersatzteile kaufen: {item.Name}"))
            return false;

        item.Current = Math.Min(item.Capacity, item.Current + purchasedAmount);
        EconomyStatistics.RecordBusinessExpense(BusinessExpenseKind.Repair, price);
        Save();
        Hud.ShowSuccess(
            "Ersatzteile gekauft",
            $"{item.Name} +{FormatAmount(purchasedAmount)} {item.Unit} für {price:N2} €",
            6f,
            $"ride-parts-buy-{item.Name}");
        CheckWarnings();
        return true;
    }

    /// <summary>
    /// Checks are ordered: unknown material, then a quantity that is not positive, then too little
    /// on hand. The first failure sets the error text.
    /// </summary>
    internal static bool CanRemoveForGuild(string itemName, int quantity, out string error)
    {
        InventoryItem? item = Find(itemName);
        if (item == null)
        {
            error = "Material nicht gefunden.";
            return false;
        }

        if (quantity <= 0)
        {
            error = "Ungültige Menge.";
            return false;
        }

        if (item.Current < quantity)
        {
            error = $"Nur {FormatAmount(item.Current)} {item.Unit} vorhanden.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    internal static bool CanAddFromGuild(string itemName, int quantity, out string error)
    {
        InventoryItem? item = Find(itemName);
        if (item == null)
        {
            error = "Material nicht gefunden.";
            return false;
        }

        if (quantity <= 0)
        {
            error = "Ungültige Menge.";
            return false;
        }

        // Capacity is a hard limit here. For example, 75 of 80 L plus 10 reports 5 L of missing
        // capacity.
        if (item.Current + quantity > item.Capacity)
        {
            error = $"Im eigenen Lager fehlen {FormatAmount(item.Current + quantity - item.Capacity)} {item.Unit} Kapazität.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// The remove and add operations repeat their Can… check, so callers may skip calling it
    /// separately.
    /// </summary>
    internal static bool RemoveForGuild(string itemName, int quantity, out string error)
    {
        if (!CanRemoveForGuild(itemName, quantity, out error))
            return false;

        InventoryItem item = Find(itemName)!;
        item.Current -= quantity;
        Save();
        CheckWarnings();
        return true;
    }

    internal static bool AddFromGuild(string itemName, int quantity, out string error)
    {
        if (!CanAddFromGuild(itemName, quantity, out error))
            return false;

        InventoryItem item = Find(itemName)!;
        item.Current += quantity;
        Save();
        return true;
    }

    /// <summary>
    /// Joins the requirements with " · ". An unknown material gets an empty unit.
    /// </summary>
    internal static string Describe(IReadOnlyList<Requirement> requirements)
    {
        return string.Join(" · ", requirements.Select(r =>
        {
            InventoryItem? item = Find(r.ItemName);
            return $"{r.ItemName} {FormatAmount(r.Amount)} {item?.Unit}";
        }));
    }

    internal static string FormatAmount(decimal amount)
    {
        // Whole amounts print without decimals and others print with one decimal place, using the
        // current culture's separator.
        return amount % 1m == 0m ? amount.ToString("0") : amount.ToString("0.0");
    }

    /// <summary>
    /// Adds any missing templates first, then sets every stored item, including ones outside the
    /// templates, to its capacity.
    /// </summary>
    internal static void DeveloperFillAll()
    {
        EnsureTemplates(fillNewItems: true);
        foreach (InventoryItem item in save.Items)
            item.Current = item.Capacity;
        Save();
        Hud.ShowSuccess("Ersatzteillager", "Alle Materialien wurden aufgefüllt.", 5f, "ride-parts-dev-fill");
    }

    private static void CheckWarnings()
    {
        foreach (InventoryItem item in GetItems())
        {
            decimal percent = item.Capacity <= 0m ? 0m : item.Current / item.Capacity * 100m;
            bool low = percent < item.WarningThreshold;
            // An item that has never been checked counts as not low, so the first check that finds
            // it low warns.
            bool wasLow = LowStockState.TryGetValue(item.Name, out bool old) && old;
            LowStockState[item.Name] = low;

            if (low && !wasLow)
                Hud.ShowWarning("Ersatzteil fast leer", $"{item.Name}: nur noch {FormatAmount(item.Current)} {item.Unit} ({percent:0} %)", 8f, $"ride-parts-low-{item.Name}");
        }
    }

    /// <summary>
    /// The fillNewItems argument decides whether a newly added material starts full or empty.
    /// </summary>
    private static void EnsureTemplates(bool fillNewItems)
    {
        save.Items ??= new List<InventoryItem>();
        foreach (InventoryItem template in CreateTemplates())
        {
            InventoryItem? existing = save.Items.FirstOrDefault(x => string.Equals(x.Name, template.Name, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                template.Current = fillNewItems ? template.Capacity : 0m;
                save.Items.Add(template);
            }
            else
            {
                // Stored settings are overwritten by the template for each matching name. Items
                // with names that are not in the templates keep their saved values.
                existing.Unit = template.Unit;
                existing.Capacity = template.Capacity;
                existing.PackAmount = template.PackAmount;
                existing.PackPrice = template.PackPrice;
                existing.WarningThreshold = template.WarningThreshold;
                // Clamps a saved amount into the range 0 to the current capacity. For example, 120
                // against a capacity of 100 becomes 100.
                existing.Current = Math.Max(0m, Math.Min(existing.Capacity, existing.Current));
            }
        }
    }

    private static InventoryItem? Find(string name)
    {
        return save.Items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private static Requirement Req(string name, decimal amount)
    {
        return new Requirement { ItemName = name, Amount = amount };
    }

    /// <summary>
    /// Builds new objects on every call, so an added template can never be shared with another
    /// list.
    /// </summary>
    private static List<InventoryItem> CreateTemplates()
    {
        return new List<InventoryItem>
        {
            Item("Schmierfett", "kg", 100m, 10m, 250m),
            Item("Leuchtkappen", "Stk.", 60m, 6m, 300m),
            Item("Sicherungen", "Stk.", 100m, 10m, 180m),
            Item("Leuchtmittel", "Stk.", 120m, 12m, 240m),
            Item("Reinigungsmittel", "L", 80m, 8m, 160m),
            Item("Ersatzmotor", "Stk.", 5m, 1m, 12500m)
        };
    }

    private static InventoryItem Item(string name, string unit, decimal capacity, decimal packAmount, decimal packPrice)
    {
        return new InventoryItem
        {
            Name = name,
            Unit = unit,
            Capacity = capacity,
            PackAmount = packAmount,
            PackPrice = packPrice,
            WarningThreshold = 20m
        };
    }

    /// <summary>
    /// Case-sensitive sort key. Any name that does not match exactly sorts after the six known
    /// ones.
    /// </summary>
    private static int TemplateOrder(string name)
    {
        return name switch
        {
            "Schmierfett" => 0,
            "Leuchtkappen" => 1,
            "Sicherungen" => 2,
            "Leuchtmittel" => 3,
            "Reinigungsmittel" => 4,
            "Ersatzmotor" => 5,
            _ => 99
        };
    }

    private sealed class InventorySave
    {
        public List<InventoryItem> Items { get; set; } = new();
    }
}
