/*
 * Keeps the player's cosmetic shop state in step with an online backend: which catalog items are
 * owned, and which sign design, menu theme, profile frame and title are active. QueueRefresh
 * fetches the owned keys and active settings through OnlineManager and replaces the local state.
 * Update repeats that at most every 30 seconds after the last successful refresh. Buy and Activate
 * check the catalog, ownership and (for Buy) points locally, then call server procedures and
 * change local state only after the call returns. The refreshQueued flag keeps refreshes from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalsaVel.Core
{
    /// <summary>Live loyalty shop for cosmetic unlocks. DP are never spent on gameplay performance.</summary>
    internal static class DpShopManager
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Owned item keys, compared case-insensitively; filled by a refresh and by a completed
        /// purchase.
        /// </summary>
        private static readonly HashSet<string> owned = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only after a successful refresh, and used by Update to time the 30-second interval.
        /// </summary>
        private static DateTime lastRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// True while a refresh is running; it is cleared in a finally block so a failed request
        /// does not block later refreshes.
        /// </summary>
        private static bool refreshQueued;
        private static string status = "DP-Shop wird geladen …";
        internal static string ActiveSignDesign { get; private set; } = "standard";
        internal static string ActiveMenuTheme { get; private set; } = "standard";
        internal static string ActiveProfileFrame { get; private set; } = "none";
        /// <summary>
        /// Holds the display text of the active title, not its key; it is empty when no owned title
        /// is active.
        /// </summary>
        internal static string ActiveShopTitle { get; private set; } = "";
        internal static string Status => status;
        internal sealed class ShopItem { internal string Key = ""; internal string Name = ""; internal string Category = ""; internal string Description = ""; internal int Price; }
        /// <summary>
        /// Shop catalog. Buy and Activate only accept keys listed here, and Category decides which
        /// active slot an item fills in Activate.
        /// </summary>
        internal static readonly ShopItem[] Items =
        {
            new(){ Key="sign_price", Name="Preistafel", Category="Werbeschilder", Description="Kompakte Tafel für Fahrgeschäft und Fahrpreis.", Price=10 },
            new(){ Key="sign_portrait", Name="Hochformat", Category="Werbeschilder", Description="Schmales, hohes Werbeschild.", Price=15 },
            new(){ Key="sign_wide", Name="Breite Werbetafel", Category="Werbeschilder", Description="Extra breite Reklametafel.", Price=20 },
            new(){ Key="sign_arrow", Name="Pfeilschild", Category="Werbeschilder", Description="Werbeschild mit deutlicher Pfeil-Optik.", Price=25 },
            new(){ Key="sign_led", Name="LED-Tafel", Category="Werbeschilder", Description="Dunkle Digitaltafel mit kräftiger Leuchtschrift.", Price=40 },
            new(){ Key="sign_neon", Name="Leuchtreklame", Category="Werbeschilder", Description="Neon-Look mit farbiger Akzentbeleuchtung.", Price=50 },
            new(){ Key="sign_logo", Name="Firmenlogo-Tafel", Category="Werbeschilder", Description="Premium-Firmentafel im Logo-/Markenstil.", Price=75 },
            new(){ Key="frame_bronze", Name="Profilrahmen Bronze", Category="Profil", Description="Bronzefarbener Rahmen um dein Firmenlogo.", Price=20 },
            new(){ Key="frame_gold", Name="Profilrahmen Gold", Category="Profil", Description="Goldener Rahmen um dein Firmenlogo.", Price=50 },
            new(){ Key="frame_neon", Name="Profilrahmen Neon", Category="Profil", Description="Violetter Neonrahmen für das Firmenprofil.", Price=75 },
            new(){ Key="theme_gold", Name="Menü-Theme Gold", Category="Menü", Description="Goldene Akzente im Wirtschaftsmodus.", Price=30 },
            new(){ Key="theme_blue", Name="Menü-Theme Blau", Category="Menü", Description="Kühle blaue Akzente.", Price=30 },
            new(){ Key="theme_neon", Name="Menü-Theme Neon", Category="Menü", Description="Kräftige violette Neon-Akzente.", Price=45 },
            new(){ Key="title_showman", Name="Titel: Schausteller", Category="Titel", Description="Kosmetischer Profil-Titel.", Price=25 },
            new(){ Key="title_kirmesprofi", Name="Titel: Kirmes-Profi", Category="Titel", Description="Kosmetischer Profil-Titel.", Price=50 },
            new(){ Key="title_marktmeister", Name="Titel: Marktmeister", Category="Titel", Description="Kosmetischer Profil-Titel.", Price=75 }
        };

        internal static void Initialize() => QueueRefresh(true);
        internal static void Update()
        {
            // Nothing to do while a refresh is pending or no backend is configured.
            if (!OnlineManager.IsConfigured || refreshQueued) return;
            if ((DateTime.UtcNow - lastRefreshUtc).TotalSeconds < 30d) return;
            QueueRefresh(true);
        }
        /// <summary>
        /// The default keys "standard" and "none" always count as owned, so the default look can be
        /// active without a purchase.
        /// </summary>
        internal static bool Owns(string key) => string.Equals(key, "standard", StringComparison.OrdinalIgnoreCase) || string.Equals(key, "none", StringComparison.OrdinalIgnoreCase) || owned.Contains(key);

        internal static void QueueRefresh(bool silent = false)
        {
            if (refreshQueued || !OnlineManager.IsConfigured) return;
            refreshQueued = true;
            OnlineManager.RunOnlineOperation(async () =>
            {
                try
                {
                    string ownedJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/dp_shop_owned?select=item_key&order=item_key.asc");
                    List<OwnedRow> rows = JsonSerializer.Deserialize<List<OwnedRow>>(ownedJson, JsonOptions) ?? new List<OwnedRow>();
                    string settingsJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/dp_shop_settings?select=active_sign_design,active_menu_theme,active_profile_frame,active_shop_title&limit=1");
                    SettingsRow settings = JsonSerializer.Deserialize<List<SettingsRow>>(settingsJson, JsonOptions)?.FirstOrDefault() ?? new SettingsRow();
                    // The owned set is replaced only after both requests have returned and parsed,
                    // so an exception leaves the previous state in place.
                    owned.Clear();
                    foreach (OwnedRow row in rows) if (!string.IsNullOrWhiteSpace(row.ItemKey)) owned.Add(row.ItemKey);
                    // Each active setting falls back to its default when the server names an item
                    // that is not owned; for example, an unowned sign_led becomes "standard".
                    ActiveSignDesign = Owns(settings.ActiveSignDesign) ? settings.ActiveSignDesign : "standard";
                    ActiveMenuTheme = Owns(settings.ActiveMenuTheme) ? settings.ActiveMenuTheme : "standard";
                    ActiveProfileFrame = Owns(settings.ActiveProfileFrame) ? settings.ActiveProfileFrame : "none";
                    ActiveShopTitle = Owns(settings.ActiveShopTitle) ? TitleText(settings.ActiveShopTitle) : "";
                    lastRefreshUtc = DateTime.UtcNow;
                    status = $"{owned.Count} kosmetische Inhalte im Besitz";
                }
                finally { refreshQueued = false; }
            }, "DP-Shop wird geladen …", silent);
        }

        internal static void Buy(string key)
        {
            // The lookup is case-insensitive; an unknown key is ignored without a status change.
            ShopItem item = Items.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (item == null) return;
            // These rejections set the status and return without contacting the server; the price
            // check uses the locally known LoyaltyPoints.
            if (Owns(item.Key)) { status = "Bereits im Besitz."; return; }
            if (OnlineManager.LoyaltyPoints < item.Price) { status = $"Nicht genug DP. Benötigt: {item.Price} DP."; return; }
            status = item.Name + " wird gekauft …";
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/buy_dp_shop_item", new { p_item_key = item.Key });
                // The key is added locally only after the purchase call returns, and a full sync
                // is requested afterwards.
                owned.Add(item.Key);
                status = "Gekauft: " + item.Name;
                UI.Hud.ShowMessage("DP-Shop: " + item.Name + " freigeschaltet", 5f);
                OnlineManager.RequestFullSync();
            }, "DP-Shop Kauf …", false);
        }

        internal static void Activate(string key)
        {
            ShopItem item = Items.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (item == null || !Owns(key)) return;
            // Maps the item's category to the kind value sent to the server; for example,
            // frame_gold in Profil becomes "frame". An unknown category ends the call.
            string field = item.Category switch { "Werbeschilder" => "sign", "Profil" => "frame", "Menü" => "theme", "Titel" => "title", _ => "" };
            if (string.IsNullOrWhiteSpace(field)) return;
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/set_dp_shop_active", new { p_kind = field, p_item_key = key });
                // Local state changes only after the server call returns; a title stores its
                // display text through TitleText.
                if (field == "sign") ActiveSignDesign = key;
                else if (field == "frame") ActiveProfileFrame = key;
                else if (field == "theme") ActiveMenuTheme = key;
                else if (field == "title") ActiveShopTitle = TitleText(key);
                status = "Aktiviert: " + item.Name;
            }, "Kosmetik wird aktiviert …", false);
        }

        /// <summary>
        /// An unknown key gives an empty title.
        /// </summary>
        internal static string TitleText(string key) => key switch { "title_showman" => "Schausteller", "title_kirmesprofi" => "Kirmes-Profi", "title_marktmeister" => "Marktmeister", _ => "" };
        /// <summary>
        /// Row shapes of the backend responses, mapped by their JSON property names.
        /// </summary>
        private sealed class OwnedRow { [JsonPropertyName("item_key")] public string ItemKey { get; set; } = ""; }
        /// <summary>
        /// The defaults match the state with no cosmetics, which is used when the settings query
        /// returns no row.
        /// </summary>
        private sealed class SettingsRow { [JsonPropertyName("active_sign_design")] public string ActiveSignDesign { get; set; } = "standard"; [JsonPropertyName("active_menu_theme")] public string ActiveMenuTheme { get; set; } = "standard"; [JsonPropertyName("active_profile_frame")] public string ActiveProfileFrame { get; set; } = "none"; [JsonPropertyName("active_shop_title")] public string ActiveShopTitle { get; set; } = ""; }
    }
}
