/*
 * Keeps a saved set of collectible items keyed by string, unlocking chips, pins and trophies from
 * the places and bookings in TravelPlaceManager. Load reads or creates the file and runs Update at
 * once. Update checks every place, unlocks whatever now applies, then unlocks trophies from the
 * pin and chip counts, and saves only if something new was added. Unlock does nothing for a key it
 * already holds, so repeated Update calls never duplicate items or messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalsaVel.UI;

namespace JalsaVel.Core
{
    internal static class FairgroundCollectiblesManager
    {
        internal sealed class Item
        {
            public string Key { get; set; } = "";
            public string Kind { get; set; } = "";
            public string Title { get; set; } = "";
            public string Description { get; set; } = "";
            public DateTime UnlockedUtc { get; set; }
        }

        private sealed class SaveData
        {
            /// <summary>
            /// Keyed by unlock key such as "chip:" plus place id and year, so each place and year
            /// yields at most one item per kind.
            /// </summary>
            public Dictionary<string, Item> Items { get; set; } = new Dictionary<string, Item>();
        }

        private static SaveData state = new SaveData();

        /// <summary>
        /// Builds a new list, newest first, on every access.
        /// </summary>
        internal static IReadOnlyList<Item> Items { get { return state.Items.Values.OrderByDescending(x => x.UnlockedUtc).ToList(); } }
        internal static int Chips { get { return state.Items.Values.Count(x => x.Kind == "Chip"); } }
        internal static int Pins { get { return state.Items.Values.Count(x => x.Kind == "Pin"); } }
        internal static int Trophies { get { return state.Items.Values.Count(x => x.Kind == "Trophäe"); } }

        internal static void Load()
        {
            state = JsonFile.LoadOrCreate(ModPaths.CollectiblesFile, () => new SaveData());
            Update();
        }

        private static void Save()
        {
            JsonFile.Save(ModPaths.CollectiblesFile, state);
        }

        internal static void Update()
        {
            bool changed = false;
            DateTime now = DateTime.UtcNow;

            foreach (var place in TravelPlaceManager.Places)
            {
                // The year comes from the local start time and is part of the key, so the same
                // place in another year unlocks a new item.
                int year = place.StartsAt.ToLocalTime().Year;
                bool accepted = TravelPlaceManager.Bookings.Any(
                    b => b.PlaceId == place.Id && b.IsAccepted);

                if (place.IsRunning)
                    changed |= Unlock("chip:" + place.Id + ":" + year, "Chip", "🎟 " + place.Name + " " + year, "Besucht: " + place.City + " · " + place.StartsAt.ToLocalTime().ToString("dd.MM.yyyy"));

                // A pin needs an accepted booking and an event end that has already passed in UTC.
                // A completed event with an own business is a completed travel for the weekly task.
                if (accepted && place.EndsAt.ToUniversalTime() < now
                    && Unlock("pin:" + place.Id + ":" + year, "Pin", "🏅 " + place.Name + " " + year, "Mit eigenem Geschäft teilgenommen · " + place.City))
                {
                    changed = true;
                    // Because of the && order, Unlock runs only once the booking is accepted and
                    // the event has ended, and it returns true only the first time, so
                    // RecordTravel runs once per place and year.
                    ProgressionTaskManager.RecordTravel();
                }
            }

            // Counted after the loop, so pins unlocked in this same pass already count toward the
            // trophies.
            int pinsNow = Pins;
            int chipsNow = Chips;
            if (pinsNow >= 1) changed |= Unlock("trophy:first-fair", "Trophäe", "🏆 Erste Beschickung", "Erste abgeschlossene Veranstaltung mit eigenem Geschäft.");
            if (pinsNow >= 10) changed |= Unlock("trophy:ten-fairs", "Trophäe", "🏆 Tournee-Profi", "10 Veranstaltungen mit eigenem Geschäft abgeschlossen.");
            if (chipsNow >= 10) changed |= Unlock("trophy:collector", "Trophäe", "🏆 Kirmes-Sammler", "10 verschiedene Veranstaltungs-Chips gesammelt.");

            // The file is written only when at least one item was added.
            if (changed) Save();
        }

        private static bool Unlock(string key, string kind, string title, string description)
        {
            // An existing key returns false without changing its title or unlock time.
            if (state.Items.ContainsKey(key))
                return false;

            state.Items[key] = new Item { Key = key, Kind = kind, Title = title, Description = description, UnlockedUtc = DateTime.UtcNow };
            // Every new item is announced on the HUD, including trophies unlocked in the same
            // Update.
            Hud.ShowMessage("Sammlerstück erhalten: " + title, 5f);
            return true;
        }
    }
}
