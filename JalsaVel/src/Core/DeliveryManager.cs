/*
 * Holds a saved queue of timed stock deliveries to food stands. Queue adds an entry that is due
 * after the configured number of minutes and saves at once. Update, called repeatedly, moves every
 * entry whose due time has passed into its stand's stock, notifies the player and removes it, then
 * saves once if anything was handled. Load replaces the in-memory queue with the file contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalsaVel.Core
{
    internal static class DeliveryManager
    {
        internal sealed class Delivery
        {
            public string StandId { get; set; } = "";
            public string StandName { get; set; } = "";
            public string ItemName { get; set; } = "";
            public decimal Amount { get; set; }
            public string Unit { get; set; } = "";
            /// <summary>
            /// Absolute due time in UTC ticks, so a pending delivery keeps its arrival time across
            /// a save and reload.
            /// </summary>
            public long DueUtcTicks { get; set; }
        }
        private static readonly List<Delivery> Pending = new();
        private static string FilePath => ModPaths.DeliveriesFile;
        internal static int PendingCount => Pending.Count;
        internal static void Load()
        {
            SaveData data = JsonFile.LoadOrCreate(FilePath, () => new SaveData());
            Pending.Clear();
            if (data?.Deliveries != null) Pending.AddRange(data.Deliveries);
        }
        internal static void Save() => JsonFile.Save(FilePath, new SaveData { Deliveries = Pending.ToList() });
        internal static void Update()
        {
            if (Pending.Count == 0) return;
            long now = DateTime.UtcNow.Ticks;
            // Due entries are copied to a separate list so Pending can be changed inside the loop.
            List<Delivery> due = Pending.Where(x => x.DueUtcTicks <= now).ToList();
            foreach (Delivery delivery in due)
            {
                FoodStandRegistry.FoodStandRecord stand = FoodStandRegistry.GetById(delivery.StandId);
                // A delivery whose stand no longer exists or is not owned is still removed, but no
                // stock is added.
                if (stand != null && stand.Owned)
                {
                    GastroInventoryManager.AddDeliveredStock(stand, delivery.ItemName, delivery.Amount);
                    UI.Hud.ShowSuccess("Lieferung angekommen", $"{delivery.StandName}: {delivery.ItemName} +{GastroInventoryManager.FormatAmount(delivery.Amount)} {delivery.Unit}", 7f, "delivery-arrived-" + delivery.StandId + "-" + delivery.ItemName);
                    ParkAnnouncementManager.AnnounceDelivery(delivery.StandName);
                }
                Pending.Remove(delivery);
            }
            if (due.Count > 0) Save();
        }
        internal static bool Queue(FoodStandRegistry.FoodStandRecord stand, string itemName, decimal amount, string unit)
        {
            if (stand == null || amount <= 0m) return false;
            // A setting of zero or less still gives a one-minute delivery.
            int minutes = Math.Max(1, ModSettings.Current.DeliveryTimeMinutes);
            Pending.Add(new Delivery { StandId = stand.Id, StandName = stand.ObjectName, ItemName = itemName, Amount = amount, Unit = unit, DueUtcTicks = DateTime.UtcNow.AddMinutes(minutes).Ticks });
            Save();
            UI.Hud.ShowInfo("Lieferung bestellt", $"Ankunft in ungefähr {minutes} Minuten.", 5f);
            ModLog.Debug($"[Lieferung] {stand.ObjectName}: {itemName} +{amount} {unit}, ETA {minutes} Min.");
            return true;
        }
        /// <summary>
        /// Clamped to zero, so an overdue delivery that Update has not handled yet reports no time
        /// left.
        /// </summary>
        internal static TimeSpan Remaining(Delivery delivery) => TimeSpan.FromTicks(Math.Max(0L, delivery.DueUtcTicks - DateTime.UtcNow.Ticks));
        private sealed class SaveData { public List<Delivery> Deliveries { get; set; } = new(); }
    }
}
