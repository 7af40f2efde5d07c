/*
 * Tracks the caravan owner's three needs (energy, nutrition, comfort) and a small drinks fridge,
 * all kept in one JSON record. Initialize loads and normalizes that record and must run before
 * Update, which does nothing until it has run, the caravan is owned and economy mode is on. Every
 * 60 seconds of unscaled time, Update lowers the needs on staggered schedules. While all three
 * needs stay at 70 or above and the player is not AFK, it also banks 60 qualified seconds, which
 * TryConsumeQualifiedDpHour trades in 3600 at a time. Purchases and drinks change the same record,
 * and every Save first clamps it through Normalize.
 */
using System;
using System.Linq;
using UnityEngine;
using JalsaVel.UI;

namespace JalsaVel.Core
{
    internal static class CaravanLivingManager
    {
        /// <summary>
        /// This is the persisted record, and the initializers are a fresh player's starting values,
        /// e.g. 2 water, 2 cola and 1 energy drink, which is 5 of the fridge's 20 units.
        /// </summary>
        private sealed class SaveData
        {
            public int Water { get; set; } = 2;
            public int Cola { get; set; } = 2;
            public int EnergyDrinks { get; set; } = 1;
            public int NeedEnergy { get; set; } = 85;
            public int Nutrition { get; set; } = 80;
            public int Comfort { get; set; } = 80;
            public float QualifiedDpSeconds { get; set; }
            public DateTime? LastRestUtc { get; set; }
            public bool NeedsIntroSeen { get; set; }
        }

        /// <summary>
        /// This is the minimum each need must hold for BestForm, and a value of exactly 70 still
        /// counts.
        /// </summary>
        internal const int Threshold = 70;
        internal const int FridgeCapacity = 20;
        internal const float XpMultiplier = 1.05f;
        internal const float DpBonusSeconds = 3600f;
        private static SaveData save = new();
        private static float nextTick;
        private static float nextSave;
        private static bool loaded;
        private static bool introHudShownThisSession;
        /// <summary>
        /// These are minute counters for the staggered decay. They are not part of SaveData, so
        /// progress toward the next drop starts from zero each session.
        /// </summary>
        private static int energyTick;
        private static int nutritionTick;
        private static int comfortTick;

        internal static int Water => Math.Max(0, save.Water);
        internal static int Cola => Math.Max(0, save.Cola);
        internal static int Energy => Math.Max(0, save.EnergyDrinks);
        internal static int FridgeStock => Water + Cola + Energy;
        internal static int NeedEnergy => Math.Clamp(save.NeedEnergy, 0, 100);
        internal static int Nutrition => Math.Clamp(save.Nutrition, 0, 100);
        internal static int Comfort => Math.Clamp(save.Comfort, 0, 100);
        internal static DateTime? LastRestUtc => save.LastRestUtc;
        internal static bool Active => PersonalCaravanManager.Owned;
        internal static bool BestForm => Active && NeedEnergy >= Threshold && Nutrition >= Threshold && Comfort >= Threshold;
        internal static float QualifiedDpMinutes => Math.Max(0f, save.QualifiedDpSeconds / 60f);
        internal static bool NeedsIntroSeen => save.NeedsIntroSeen;
        /// <summary>
        /// Each missing unit costs 2, the same rate FillFridge charges; e.g. 14 units in stock
        /// leaves 6 missing, for a price of 12.
        /// </summary>
        internal static decimal FillFridgePrice => Math.Max(0, FridgeCapacity - FridgeStock) * 2m;

        internal static void ResetIntroForPurchase()
        {
            save.NeedsIntroSeen = false;
            Save();
        }

        internal static void MarkIntroSeen()
        {
            save.NeedsIntroSeen = true;
            Save();
        }

        /// <summary>
        /// Loading replaces the whole record, and the immediate Save writes the clamped values
        /// back. The first tick and the first periodic save are both scheduled 60 seconds out.
        /// </summary>
        internal static void Initialize()
        {
            save = JsonFile.LoadOrCreate(ModPaths.CaravanLivingFile, () => new SaveData());
            Normalize();
            loaded = true;
            nextTick = Time.unscaledTime + 60f;
            nextSave = Time.unscaledTime + 60f;
            Save();
        }

        internal static void Update()
        {
            // While any of these guards fails, nothing decays and no qualified time accrues, so
            // the needs freeze while economy mode is off.
            if (!loaded || !Active || !ModSettings.Current.EconomyModeEnabled) return;
            float now = Time.unscaledTime;

            // The session flag stops the intro from reappearing in this run even if
            // ResetIntroForPurchase clears the persisted flag; the persisted flag covers later
            // sessions.
            if (Active && !save.NeedsIntroSeen && !introHudShownThisSession)
            {
                introHudShownThisSession = true;
                save.NeedsIntroSeen = true;
                Save();
                Hud.ShowEvent(
                    "Wohnwagen · Bedürfnisse",
                    "Energie, Verpflegung und Komfort sind jetzt aktiv. Alle drei ab 70 % = BESTFORM: +5 % XP und +5 DP je 60 qualifizierte Online-Minuten. Unter 70 % gibt es keine Strafe.",
                    14f,
                    "caravan_needs_intro_existing");
            }

            // The next tick is scheduled from the moment this one fires, so a long frame shifts
            // the cadence rather than running several ticks at once.
            if (now >= nextTick)
            {
                nextTick = now + 60f;
                TickNeeds();
                if (BestForm && !AfkActivityManager.IsAfk)
                    save.QualifiedDpSeconds += 60f;
                Save();
            }

            if (now >= nextSave)
            {
                nextSave = now + 60f;
                Save();
            }
        }

        /// <summary>
        /// With one call per minute, energy drops by 1 every 5 minutes, nutrition every 8 and
        /// comfort every 15. From the default energy of 85, it takes 16 drops, or 80 minutes, to
        /// fall below 70.
        /// </summary>
        private static void TickNeeds()
        {
            energyTick++;
            nutritionTick++;
            comfortTick++;

            if (energyTick >= 5)
            {
                energyTick = 0;
                save.NeedEnergy--;
            }

            if (nutritionTick >= 8)
            {
                nutritionTick = 0;
                save.Nutrition--;
            }

            if (comfortTick >= 15)
            {
                comfortTick = 0;
                save.Comfort--;
            }

            Normalize();
        }

        /// <summary>
        /// A claim needs BestForm at that moment as well as 3600 banked seconds, i.e. 60 qualified
        /// ticks. Only one hour is taken per call, so 7500 seconds leaves 3900 for a later claim.
        /// </summary>
        internal static bool TryConsumeQualifiedDpHour()
        {
            if (!BestForm || save.QualifiedDpSeconds < DpBonusSeconds) return false;
            save.QualifiedDpSeconds = Math.Max(0f, save.QualifiedDpSeconds - DpBonusSeconds);
            Save();
            return true;
        }

        internal static bool BuyWaterPack() => BuyPack("Wasser-Vorrat", 6m, 6, () => save.Water += 6);
        internal static bool BuyColaPack() => BuyPack("Cola-Vorrat", 9m, 6, () => save.Cola += 6);
        internal static bool BuyEnergyPack() => BuyPack("Energy-Vorrat", 12m, 4, () => save.EnergyDrinks += 4);

        internal static bool FillFridge()
        {
            // The method returns false without changing anything if the fridge is already full or
            // payment fails; otherwise it charges for the whole gap before filling.
            int missing = FridgeCapacity - FridgeStock;
            if (missing <= 0) return false;
            if (!MoneyManager.TryPay(missing * 2m, "Kühlschrank auffüllen")) return false;

            // Refilling runs round-robin through water, cola and energy; e.g. water 5, cola 10 and
            // energy 2 (17 units) costs 6 and adds one of each to reach 20.
            while (FridgeStock < FridgeCapacity)
            {
                if (FridgeStock < FridgeCapacity) save.Water++;
                if (FridgeStock < FridgeCapacity) save.Cola++;
                if (FridgeStock < FridgeCapacity) save.EnergyDrinks++;
            }

            Save();
            return true;
        }

        internal static bool TakeWater()
        {
            if (save.Water <= 0) return false;
            save.Water--;
            // Drinks may push a need past 100, and Save's Normalize caps it, so nutrition at 95
            // plus 10 ends at 100.
            save.Nutrition += 10;
            save.Comfort++;
            Save();
            return true;
        }

        internal static bool TakeCola()
        {
            if (save.Cola <= 0) return false;
            save.Cola--;
            save.Nutrition += 15;
            save.NeedEnergy += 5;
            save.Comfort++;
            Save();
            return true;
        }

        internal static bool TakeEnergy()
        {
            if (save.EnergyDrinks <= 0) return false;
            save.EnergyDrinks--;
            save.Nutrition += 5;
            save.NeedEnergy += 25;
            Save();
            return true;
        }

        /// <summary>
        /// Resting raises energy by 30 and comfort by 5, capped at 100 by Save, and stores the UTC
        /// time that LastRestUtc exposes.
        /// </summary>
        internal static void Rest()
        {
            save.NeedEnergy += 30;
            save.Comfort += 5;
            save.LastRestUtc = DateTime.UtcNow;
            Save();
        }

        internal static string CurrentPlaceText()
        {
            var place = TravelPlaceManager.CurrentPlace;
            if (place == null) return "Aktuell kein gebuchter Platz aktiv.";
            return $"{place.Name} · {place.City} · bis {place.EndsAt.ToLocalTime():dd.MM.yyyy HH:mm}";
        }

        /// <summary>
        /// This lists at most four accepted bookings that start after now, earliest first,
        /// comparing times in UTC and showing them in local time.
        /// </summary>
        internal static string[] UpcomingPlaces()
        {
            var now = DateTime.UtcNow;
            return TravelPlaceManager.Bookings
                .Where(x => x.IsAccepted && x.StartsAt.ToUniversalTime() > now)
                .OrderBy(x => x.StartsAt)
                .Take(4)
                .Select(x => $"{x.StartsAt.ToLocalTime():dd.MM. HH:mm} · {x.PlaceName} · {x.City}")
                .ToArray();
        }

        /// <summary>
        /// Capacity is checked before payment, so a rejected pack costs nothing; e.g. with 16 units
        /// stocked, an energy pack of 4 fits exactly, while a water pack of 6 would reach 22 and is
        /// refused.
        /// </summary>
        private static bool BuyPack(string name, decimal price, int count, Action add)
        {
            if (FridgeStock + count > FridgeCapacity)
            {
                Hud.ShowMessage($"Kühlschrank: maximal {FridgeCapacity} Einheiten.", 3f);
                return false;
            }
            if (!MoneyManager.TryPay(price, name)) return false;
            add();
            Save();
            return true;
        }

        /// <summary>
        /// Each drink count is first clamped to 0–20. Any excess over the shared capacity is then
        /// removed from water first, then cola, then energy; e.g. water 20 and cola 5 become water
        /// 15 and cola 5.
        /// </summary>
        private static void Normalize()
        {
            save.Water = Math.Clamp(save.Water, 0, FridgeCapacity);
            save.Cola = Math.Clamp(save.Cola, 0, FridgeCapacity);
            save.EnergyDrinks = Math.Clamp(save.EnergyDrinks, 0, FridgeCapacity);
            while (save.Water + save.Cola + save.EnergyDrinks > FridgeCapacity)
            {
                if (save.Water > 0) save.Water--;
                else if (save.Cola > 0) save.Cola--;
                else save.EnergyDrinks--;
            }
            save.NeedEnergy = Math.Clamp(save.NeedEnergy, 0, 100);
            save.Nutrition = Math.Clamp(save.Nutrition, 0, 100);
            save.Comfort = Math.Clamp(save.Comfort, 0, 100);
            save.QualifiedDpSeconds = Math.Max(0f, save.QualifiedDpSeconds);
        }

        internal static void Save()
        {
            Normalize();
            JsonFile.Save(ModPaths.CaravanLivingFile, save);
        }
    }
}
