/*
 * Tracks ingredient stock for each stand in the stand record's Inventory list. Capacities, pack
 * sizes, prices and per-sale use come from fixed templates chosen by stand category or object
 * name. EnsureStand merges those templates into stored stock, and every read through GetItems runs
 * it first, so template values reach existing saves. Sales check required stock with CanProduce
 * and deduct a midpoint portion with TryConsumeSale. Purchases are charged pro rata through
 * MoneyManager and either stored at once or queued with DeliveryManager; AddDeliveredStock adds
 * stock later, and changes are saved through FoodStandRegistry.Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalsaVel.UI;

namespace JalsaVel.Core
{
    internal static class GastroInventoryManager
    {
        /// <summary>
        /// Amounts are counted in Unit and kept between 0 and Capacity. PackAmount is how much one
        /// pack costing PackPrice buys, ConsumptionMin and ConsumptionMax bound the per-sale use
        /// that Portion averages, and only Required items can block a sale.
        /// </summary>
        internal sealed class InventoryItem
        {
            public string Name { get; set; } = string.Empty;
            public string Unit { get; set; } = string.Empty;
            public decimal Current { get; set; }
            public decimal Capacity { get; set; }
            public decimal PackAmount { get; set; }
            public decimal PackPrice { get; set; }
            public decimal ConsumptionMin { get; set; }
            public decimal ConsumptionMax { get; set; }
            public bool Required { get; set; } = true;
        }

        /// <summary>
        /// Merges templates into every registered stand without the fill flag; nothing is saved
        /// here.
        /// </summary>
        internal static void EnsureAll()
        {
            foreach (var stand in FoodStandRegistry.GetAll())
                EnsureStand(stand, fillNewItems: false);
        }

        internal static void EnsureStand(FoodStandRegistry.FoodStandRecord stand, bool fillNewItems)
        {
            if (stand is null)
                return;

            // Creates the list for stand records loaded without one.
            stand.Inventory ??= new List<InventoryItem>();
            var templates = CreateTemplates(stand);
            foreach (var template in templates)
            {
                // Items match by name case-insensitively; stored items that match no template stay
                // in the list unchanged.
                var existing = stand.Inventory.FirstOrDefault(x => string.Equals(x.Name, template.Name, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    // A missing item starts full when fillNewItems is set; otherwise it starts
                    // empty unless the inventory held nothing at the moment of this check.
                    template.Current = fillNewItems || stand.Inventory.Count == 0 ? template.Capacity : 0;
                    stand.Inventory.Add(template);
                    continue;
                }

                existing.Unit = template.Unit;
                existing.Capacity = template.Capacity;
                existing.PackAmount = template.PackAmount;
                existing.PackPrice = template.PackPrice;
                existing.ConsumptionMin = template.ConsumptionMin;
                existing.ConsumptionMax = template.ConsumptionMax;
                existing.Required = template.Required;
                // Template values overwrite the stored ones so that price or capacity changes
                // apply to old saves; only Name and Current are kept. Current is clamped to the
                // new capacity, e.g. 150 L of Getränke stays 150 and 200 becomes 160.
                existing.Current = Math.Max(0, Math.Min(existing.Current, existing.Capacity));
            }
        }

        internal static IReadOnlyList<InventoryItem> GetItems(FoodStandRegistry.FoodStandRecord stand)
        {
            // Always merges with fillNewItems set, so items new to a stand arrive full; a null
            // stand yields an empty list.
            EnsureStand(stand, fillNewItems: true);
            return stand?.Inventory ?? new List<InventoryItem>();
        }

        internal static decimal GetStockPercent(FoodStandRegistry.FoodStandRecord stand)
        {
            var items = GetItems(stand);
            if (items.Count == 0)
                return 100m;
            // Averages each item's fill ratio, counting items without capacity as full, then
            // rounds to a whole percent. Example: Getränke at 80 of 160 and Becher at 400 of 400
            // give (0.5 + 1) / 2 = 0.75, so 75.
            return Math.Round(items.Average(x => x.Capacity <= 0 ? 1m : x.Current / x.Capacity) * 100m, 0);
        }

        /// <summary>
        /// Returns false with the name of the first required item whose stock is below one portion;
        /// on success missingItem stays empty.
        /// </summary>
        internal static bool CanProduce(FoodStandRegistry.FoodStandRecord stand, out string missingItem)
        {
            missingItem = string.Empty;
            foreach (var item in GetItems(stand))
            {
                if (!item.Required)
                    continue;
                var portion = Portion(item);
                if (item.Current < portion)
                {
                    missingItem = item.Name;
                    return false;
                }
            }
            return true;
        }

        internal static bool TryConsumeSale(FoodStandRegistry.FoodStandRecord stand, out string missingItem)
        {
            if (!CanProduce(stand, out missingItem))
                return false;
            // Deducts one portion from every item, required or not, clamping at zero, and saves
            // the registry after each sale.
            foreach (var item in GetItems(stand))
            {
                var portion = Portion(item);
                item.Current = Math.Max(0m, item.Current - portion);
            }
            FoodStandRegistry.Save();
            return true;
        }

        internal static bool TryBuyPack(FoodStandRegistry.FoodStandRecord stand, string itemName)
        {
            if (stand is null || !stand.Owned)
                return false;
            var item = GetItems(stand).FirstOrDefault(x => string.Equals(x.Name, itemName, StringComparison.OrdinalIgnoreCase));
            // An unknown name or a full item buys nothing and charges nothing.
            if (item is null || item.Current >= item.Capacity)
                return false;
            // Buys at most one pack, limited by free space, and charges pro rata. Example: Mehl at
            // 110 of 120 kg with 25 kg packs for 96 gives missing = 10 and cost = 96 × 10 / 25 =
            // 38.40.
            var missing = Math.Min(item.PackAmount, item.Capacity - item.Current);
            var cost = item.PackAmount <= 0 ? item.PackPrice : Math.Round(item.PackPrice * missing / item.PackAmount, 2, MidpointRounding.AwayFromZero);
            // Payment comes first; if it fails, stock stays unchanged.
            if (!MoneyManager.TryPay(cost, "Großmarkt: " + item.Name))
                return false;

            // With deliveries enabled, the money is already taken and no stock is added here; the
            // queue result becomes the return value.
            if (ModSettings.Current.EnableDeliveries)
                return DeliveryManager.Queue(stand, item.Name, missing, item.Unit);

            item.Current = Math.Min(item.Capacity, item.Current + missing);
            FoodStandRegistry.Save();
            Hud.ShowSuccess("Ware eingelagert", $"{item.Name}: +{FormatAmount(missing)} {item.Unit}", 5f, "");
            return true;
        }

        /// <summary>
        /// Sums the pro-rata cost of filling every item to capacity, skipping full items and items
        /// without a pack size, and rounds once at the end. Example: Getränke at 100 of 160 L costs
        /// 56 × 60 / 40 = 84. Nothing is charged here.
        /// </summary>
        internal static decimal GetRefillAllPrice(FoodStandRegistry.FoodStandRecord stand)
        {
            var total = 0m;
            foreach (var item in GetItems(stand))
            {
                var missing = Math.Max(0m, item.Capacity - item.Current);
                if (missing <= 0 || item.PackAmount <= 0)
                    continue;
                total += item.PackPrice * missing / item.PackAmount;
            }
            return Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }

        internal static void AddDeliveredStock(FoodStandRegistry.FoodStandRecord stand, string itemName, decimal amount)
        {
            // Ignores zero or negative amounts, and further down unknown item names; anything
            // above capacity is cut off.
            if (stand is null || amount <= 0)
                return;
            var item = GetItems(stand).FirstOrDefault(x => string.Equals(x.Name, itemName, StringComparison.OrdinalIgnoreCase));
            if (item is null)
                return;
            item.Current = Math.Min(item.Capacity, item.Current + amount);
            FoodStandRegistry.Save();
        }

        /// <summary>
        /// Fills every stand's items to capacity in memory only, because this method does not call
        /// Save.
        /// </summary>
        internal static void ResetAllToFull()
        {
            foreach (var stand in FoodStandRegistry.GetAll())
            {
                EnsureStand(stand, fillNewItems: true);
                foreach (var item in stand.Inventory)
                    item.Current = item.Capacity;
            }
        }

        internal static string FormatAmount(decimal amount)
        {
            // Whole amounts are printed without decimals and all others with one decimal, so 10
            // prints as 10 and 2.25 is rounded to one place.
            return amount == decimal.Truncate(amount) ? amount.ToString("N0") : amount.ToString("N1");
        }

        /// <summary>
        /// Per-sale use is the midpoint of the consumption range, rounded to two decimals away from
        /// zero. Example: Milch gives (0.15 + 0.28) / 2 = 0.215, which becomes 0.22.
        /// </summary>
        private static decimal Portion(InventoryItem item) => Math.Round((item.ConsumptionMin + item.ConsumptionMax) / 2m, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// The category Getränke is checked first and wins over any object name. Object names then
        /// match case-insensitively, and any other stand gets the last list.
        /// </summary>
        private static List<InventoryItem> CreateTemplates(FoodStandRegistry.FoodStandRecord stand)
        {
            if (stand.Category == "Getränke")
            {
                return new()
                {
                    Item("Getränke", "L", 160m, 40m, 56m, 0.4m, 0.4m),
                    Item("Becher", "Stk.", 400m, 100m, 22m, 1m, 1m)
                };
            }

            var key = stand.ObjectName ?? string.Empty;
            if (string.Equals(key, "CrepesBude", StringComparison.OrdinalIgnoreCase))
            {
                return new()
                {
                    Item("Milch", "L", 85m, 20m, 84m, 0.15m, 0.28m),
                    Item("Mehl", "kg", 120m, 25m, 96m, 0.10m, 0.22m),
                    Item("Eier", "Stk.", 340m, 60m, 72m, 1m, 2m),
                    Item("Nutella", "kg", 62m, 8m, 118m, 0.05m, 0.13m),
                    Item("Zucker", "kg", 95m, 20m, 58m, 0.03m, 0.08m),
                    Item("Butter", "kg", 48m, 8m, 69m, 0.03m, 0.08m)
                };
            }

            if (string.Equals(key, "Schwenkgrill", StringComparison.OrdinalIgnoreCase))
            {
                return new()
                {
                    Item("Bratwürste", "Stk.", 420m, 100m, 570m, 1m, 3m),
                    Item("Steaks", "Stk.", 180m, 40m, 460m, 0.5m, 1.5m),
                    Item("Brötchen", "Stk.", 510m, 100m, 115m, 1m, 3m),
                    Item("Senf", "%", 100m, 25m, 38m, 0.10m, 0.35m),
                    Item("Ketchup", "%", 100m, 25m, 42m, 0.10m, 0.35m),
                    Item("Gas", "%", 100m, 25m, 165m, 0.12m, 0.30m)
                };
            }

            if (string.Equals(key, "Pommesbude", StringComparison.OrdinalIgnoreCase))
            {
                return new()
                {
                    Item("Pommes", "kg", 580m, 100m, 265m, 0.20m, 0.55m),
                    Item("Frittieröl", "%", 100m, 25m, 120m, 0.10m, 0.28m),
                    Item("Mayonnaise", "%", 100m, 25m, 48m, 0.08m, 0.25m),
                    Item("Ketchup", "%", 100m, 25m, 42m, 0.08m, 0.25m),
                    Item("Currysauce", "%", 100m, 25m, 55m, 0.06m, 0.20m),
                    Item("Salz", "%", 100m, 25m, 18m, 0.02m, 0.06m)
                };
            }

            if (string.Equals(key, "MaisStand", StringComparison.OrdinalIgnoreCase))
            {
                return new()
                {
                    Item("Maiskolben", "Stk.", 280m, 60m, 145m, 1m, 2m),
                    Item("Butter", "kg", 48m, 8m, 69m, 0.04m, 0.10m),
                    Item("Salz", "%", 100m, 25m, 18m, 0.02m, 0.06m),
                    Item("Holzkohle", "%", 100m, 25m, 92m, 0.10m, 0.28m)
                };
            }

            return new()
            {
                Item("Zucker", "kg", 240m, 50m, 135m, 0.10m, 0.30m),
                Item("Mandeln", "kg", 110m, 20m, 205m, 0.06m, 0.18m),
                Item("Schokolade", "kg", 95m, 15m, 165m, 0.05m, 0.16m),
                Item("Bonbons", "Stk.", 620m, 120m, 95m, 1m, 3m),
                Item("Verpackungen", "Stk.", 520m, 100m, 52m, 1m, 2m)
            };
        }

        /// <summary>
        /// Arguments run capacity, pack amount, pack price, then minimum and maximum consumption.
        /// The item starts full and required, and EnsureStand decides whether that starting stock
        /// is kept.
        /// </summary>
        private static InventoryItem Item(string name, string unit, decimal capacity, decimal packAmount, decimal packPrice, decimal consumptionMin, decimal consumptionMax)
        {
            return new InventoryItem
            {
                Name = name,
                Unit = unit,
                Current = capacity,
                Capacity = capacity,
                PackAmount = packAmount,
                PackPrice = packPrice,
                ConsumptionMin = consumptionMin,
                ConsumptionMax = consumptionMax,
                Required = true
            };
        }
    }
}
