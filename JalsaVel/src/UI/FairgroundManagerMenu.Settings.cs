/*
 * Draws the settings page and two developer pages of the fairground manager menu with Unity's
 * immediate-mode GUI, which rebuilds every control on each draw pass. The settings page reads
 * ModSettings.Current, collects toggle and interval choices into locals, and only when one differs
 * from the stored value writes them all back, saves, and tells DynamicWeatherManager about weather
 * changes. SetEconomyModeEnabled saves the economy flag, resets menu state shared with the other
 * partial parts (confirm flags, active tab) and then shuts down or initializes four managers. The
 * developer pages show status from FairgroundSearchActionManager and GlobalVideoBoardManager and
 * pass button presses to their admin methods, keeping the returned text in menu fields.
 */
using System;
using System.Collections.Generic; using System.Linq; using UnityEngine; using JalsaVel.Core;

namespace JalsaVel.UI;

internal static partial class FairgroundManagerMenu
{
    /// <summary>
    /// Each toggle and button returns this pass's value, so nothing is applied while drawing. The
    /// values are collected first and compared with the stored settings afterwards, which keeps
    /// saving to passes where the user actually changed something.
    /// </summary>
    private static void DrawSettings(Rect area)
    {
        SectionTitle(area, "Einstellungen");
        // s is the live settings object, so the comparisons below compare each new control value
        // with what is currently stored.
        ModSettings s = ModSettings.Current;
        bool showHud = ManualToggle(new Rect(area.x + 35f, area.y + 72f, 380f, 30f), s.ShowHud, "HUD-Meldungen anzeigen");
        bool enableChipRewards = ManualToggle(new Rect(area.x + 35f, area.y + 112f, 380f, 30f), s.EnableChipRewards, "Chip-Auszahlungen aktivieren");
        bool enableRidePayments = ManualToggle(new Rect(area.x + 35f, area.y + 152f, 380f, 30f), s.EnableRidePayments, "RidePay aktivieren");
        bool enableDeliveries = ManualToggle(new Rect(area.x + 35f, area.y + 192f, 380f, 30f), s.EnableDeliveries, "Lieferwagen / Lieferzeit aktivieren");
        bool enableConstructionTimes = ManualToggle(new Rect(area.x + 35f, area.y + 232f, 380f, 30f), s.EnableConstructionTimes, "Bauzeiten für neue Fahrgeschäfte");
        bool enableParkAnnouncements = ManualToggle(new Rect(area.x + 35f, area.y + 272f, 380f, 30f), s.EnableParkAnnouncements, "Parkdurchsagen aktivieren");

        GUI.Box(new Rect(area.x + 440f, area.y + 62f, area.width - 470f, 315f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 462f, area.y + 78f, area.width - 514f, 28f), "Dynamisches Wetter", GUI.skin.label);
        bool enableWeather = ManualToggle(new Rect(area.x + 462f, area.y + 116f, 330f, 30f), s.EnableDynamicWeather, "Automatischen Wetterwechsel aktivieren");
        bool weatherTransitions = ManualToggle(new Rect(area.x + 462f, area.y + 156f, 330f, 30f), s.UseRealisticWeatherTransitions, "Realistische Übergänge");
        GUI.Label(new Rect(area.x + 462f, area.y + 198f, 170f, 24f), "Intervall", GUI.skin.label);
        // The interval starts at the stored value and is only replaced when one of the four preset
        // buttons is clicked. A stored value outside the presets still shows and is kept, but no
        // button gets the bracket highlight.
        int[] intervals = { 5, 10, 15, 30 }; float ix = area.x + 462f; int weatherInterval = s.DynamicWeatherIntervalMinutes;
        // The selected preset is marked with brackets, e.g. "[15 Min]". Buttons are laid out every
        // 82 px with 74 px width, leaving an 8 px gap.
        for (int i = 0; i < intervals.Length; i++) { int value = intervals[i]; string label = weatherInterval == value ? $"[{value} Min]" : $"{value} Min"; if (ManualButton(new Rect(ix + i * 82f, area.y + 228f, 74f, 36f), label, true)) weatherInterval = value; }
        // The remaining time is rounded up to whole seconds and split into minutes and seconds.
        // For example, 125.3 s becomes 126 and shows as "02:06". Zero or a negative value shows
        // "--:--".
        int seconds = (int)Math.Ceiling(DynamicWeatherManager.SecondsUntilNextChange); string countdown = seconds > 0 ? $"{seconds / 60:00}:{seconds % 60:00}" : "--:--";
        GUI.Label(new Rect(area.x + 462f, area.y + 278f, area.width - 514f, 24f), $"Aktuell: ID {DynamicWeatherManager.CurrentWeatherId} · Profile: {DynamicWeatherManager.WeatherCount} · Nächster Wechsel: {countdown}", GUI.skin.label);
        GUI.Label(new Rect(area.x + 462f, area.y + 307f, area.width - 514f, 42f), DynamicWeatherManager.Status, GUI.skin.label);
        // The button is only enabled when more than one weather profile exists, since switching
        // needs another profile to switch to.
        if (ManualButton(new Rect(area.x + 462f, area.y + 337f, 205f, 34f), "Wetter jetzt wechseln", DynamicWeatherManager.WeatherCount > 1)) DynamicWeatherManager.ChangeWeatherNow();

        // General and weather changes are tracked separately so that
        // DynamicWeatherManager.SettingsChanged runs only when one of the three weather values
        // changed.
        bool dirty = showHud != s.ShowHud || enableChipRewards != s.EnableChipRewards || enableRidePayments != s.EnableRidePayments || enableDeliveries != s.EnableDeliveries || enableConstructionTimes != s.EnableConstructionTimes || enableParkAnnouncements != s.EnableParkAnnouncements;
        bool weatherDirty = enableWeather != s.EnableDynamicWeather || weatherTransitions != s.UseRealisticWeatherTransitions || weatherInterval != s.DynamicWeatherIntervalMinutes;
        // All nine fields are written back even if only one changed, followed by a single save.
        // Weather is notified after saving, so it sees the new values.
        if (dirty || weatherDirty)
        { s.ShowHud = showHud; s.EnableChipRewards = enableChipRewards; s.EnableRidePayments = enableRidePayments; s.EnableDeliveries = enableDeliveries; s.EnableConstructionTimes = enableConstructionTimes; s.EnableParkAnnouncements = enableParkAnnouncements; s.EnableDynamicWeather = enableWeather; s.UseRealisticWeatherTransitions = weatherTransitions; s.DynamicWeatherIntervalMinutes = weatherInterval; ModSettings.Save(); if (weatherDirty) DynamicWeatherManager.SettingsChanged(); }
        GUI.Label(new Rect(area.x + 35f, area.y + 365f, 370f, 28f), $"Unterwegs: {DeliveryManager.PendingCount} Lieferungen · Baustellen: {ConstructionManager.ActiveCount}", GUI.skin.label);
        GUI.Label(new Rect(area.x + 35f, area.y + 405f, 350f, 28f), "Menü-Taste: STRG + Q", GUI.skin.label);
        // This reads the same ModSettings.Current as s above, after any save that happened in this
        // pass.
        bool economyEnabled = ModSettings.Current.EconomyModeEnabled;
        string economyLabel = economyEnabled ? "Wirtschaftsmodus deaktivieren (Multiplayer)" : "Wirtschaftsmodus wieder aktivieren";
        // The button flips the current state. The actual switch, including stopping or starting
        // managers, happens in SetEconomyModeEnabled.
        if (ManualButton(new Rect(area.x + 35f, area.y + 447f, 370f, 42f), economyLabel, true)) SetEconomyModeEnabled(!economyEnabled);
        GUI.Label(new Rect(area.x + 440f, area.y + 402f, area.width - 470f, 86f), economyEnabled ? "Für Multiplayer kannst du den gesamten Wirtschaftsmodus pausieren. Kontostand und Besitz bleiben gespeichert. Schnellschalter: STRG + ALT + Q." : "Der Wirtschaftsmodus ist pausiert. Wirtschaft, Auktionen, Zahlungen, Wetter, Handy und Online-Synchronisierung laufen nicht. Das Menü bleibt zum Aktivieren erreichbar.", GUI.skin.label);
    }

    /// <summary>
    /// The early return makes repeated calls with the same state harmless, so managers are not shut
    /// down or initialized twice. The flag is saved before any manager is touched, so the new state
    /// is persisted even if a shutdown or initialize call fails.
    /// </summary>
    private static void SetEconomyModeEnabled(bool enabled)
    {
        if (ModSettings.Current.EconomyModeEnabled == enabled) return;
        ModSettings.Current.EconomyModeEnabled = enabled;
        ModSettings.Save();
        // Pending purchase and sale confirmations are cleared so that a half-confirmed action does
        // not carry over across the mode switch. The tab is forced to Settings, which stays usable
        // while the mode is paused.
        purchaseConfirm = false; saleConfirm = false;
        activeTab = Tab.Settings;
        // The pause branch and the resume branch handle the same four managers in the same order.
        if (!enabled)
        {
            OnlineManager.Shutdown();
            MainMenuMusicManager.Shutdown();
            ParkAnnouncementManager.Shutdown();
            RideVisualShutdownManager.Shutdown();
            Hud.ShowMessage("Wirtschaftsmodus pausiert – geeignet für Multiplayer. STRG+ALT+Q zum Aktivieren.", 6f);
            ModLog.Warning("[Mod] Wirtschaftsmodus wurde im Spiel deaktiviert.");
        }
        else
        {
            OnlineManager.Initialize();
            MainMenuMusicManager.Initialize();
            ParkAnnouncementManager.Initialize();
            RideVisualShutdownManager.Initialize();
            Hud.ShowMessage("Wirtschaftsmodus wieder aktiviert.", 5f);
            ModLog.Debug("[Mod] Wirtschaftsmodus wurde im Spiel aktiviert.");
        }
    }

    /// <summary>
    /// The Back button clears developerSearchActionMode and returns at once, so the rest of the
    /// page is not drawn in that pass.
    /// </summary>
    private static void DrawDeveloperSearchAction(Rect area)
    {
        SectionTitle(area, "Developer · Globale Suchaktion");
        if (ManualButton(new Rect(area.x + area.width - 190f, area.y + 16f, 160f, 34f), "Zurück", true)) { developerSearchActionMode = false; return; }

        // The point list is read once and used both for the count metric and for the list at the
        // bottom of the page.
        var points = FairgroundSearchActionManager.PointsForCurrentScene;
        DrawMetric(area.x + 20f, area.y + 66f, 210f, "Server-Fundorte", points.Count.ToString());
        // While a global round is active, the metric shows its campaign id with a leading "#".
        // Otherwise it shows "aus".
        DrawMetric(area.x + 245f, area.y + 66f, 210f, "Globale Runde", FairgroundSearchActionManager.Active ? $"#{FairgroundSearchActionManager.CampaignId}" : "aus");
        DrawMetric(area.x + 470f, area.y + 66f, 210f, "Aktuelle Szene", FairgroundSearchActionManager.CurrentScene);

        GUI.Box(new Rect(area.x + 20f, area.y + 150f, area.width - 40f, 52f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 34f, area.y + 158f, area.width - 68f, 20f), "Supabase User-ID: " + OnlineManager.UserId, GUI.skin.label);
        GUI.Label(new Rect(area.x + 34f, area.y + 179f, area.width - 68f, 18f), "Diese UUID muss einmal in public.admin_users eingetragen sein.", GUI.skin.label);

        GUI.Box(new Rect(area.x + 20f, area.y + 215f, area.width - 40f, 145f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 36f, area.y + 227f, area.width - 72f, 24f), "1. Serverweite Fundorte festlegen", GUI.skin.label);
        GUI.Label(new Rect(area.x + 36f, area.y + 305f, area.width - 72f, 42f), "Laufe zu einer sicheren Stelle auf dem Kirmesplatz und speichere sie hier. Diese Koordinaten liegen in Supabase und gelten danach für alle Spieler.", GUI.skin.label);
        // Adding and removing points return a message string that is kept in searchActionMessage.
        // Reloading does not return one, so it leaves that field unchanged.
        if (ManualButton(new Rect(area.x + 36f, area.y + 305f, 220f, 40f), "Fundort HIER speichern", true)) searchActionMessage = FairgroundSearchActionManager.AdminAddPointHere();
        if (ManualButton(new Rect(area.x + 270f, area.y + 305f, 220f, 40f), "Letzten Fundort löschen", true)) searchActionMessage = FairgroundSearchActionManager.AdminRemoveLastPoint();
        if (ManualButton(new Rect(area.x + 504f, area.y + 305f, 180f, 40f), "Server neu laden", true)) FairgroundSearchActionManager.QueueRefresh(false);

        GUI.Box(new Rect(area.x + 20f, area.y + 375f, area.width - 40f, 150f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 36f, area.y + 388f, area.width - 72f, 24f), "2. Globale Runde für ALLE Spieler", GUI.skin.label);
        GUI.Label(new Rect(area.x + 36f, area.y + 416f, area.width - 72f, 22f), "Klein: bis 5 Checks · 250–1.250 € · Bonus 1.500 €", GUI.skin.label);
        GUI.Label(new Rect(area.x + 36f, area.y + 441f, area.width - 72f, 22f), "Groß: bis 10 Checks · 500–2.500 € · Bonus 5.000 €", GUI.skin.label);
        // Only one of two states is offered: the start buttons while no round is active, or the
        // stop button while one is running.
        if (!FairgroundSearchActionManager.Active)
        {
            if (ManualButton(new Rect(area.x + 36f, area.y + 473f, 200f, 38f), "Kleine Runde starten", true)) searchActionMessage = FairgroundSearchActionManager.AdminStartSmallRound();
            if (ManualButton(new Rect(area.x + 250f, area.y + 473f, 200f, 38f), "Große Runde starten", true)) searchActionMessage = FairgroundSearchActionManager.AdminStartLargeRound();
        }
        else if (ManualButton(new Rect(area.x + 36f, area.y + 473f, 220f, 38f), "Globale Runde beenden", true)) searchActionMessage = FairgroundSearchActionManager.AdminStopRound();

        GUI.Box(new Rect(area.x + 20f, area.y + 540f, area.width - 40f, 76f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 35f, area.y + 547f, area.width - 70f, 25f), FairgroundSearchActionManager.AdminStatus, GUI.skin.label);
        GUI.Label(new Rect(area.x + 35f, area.y + 575f, area.width - 70f, 22f), $"Quelle: {FairgroundSearchActionManager.DebugMarkerSource} · Marker: {FairgroundSearchActionManager.DebugMarkerCount} · Renderer: {FairgroundSearchActionManager.DebugRendererCount} · nächster: {FairgroundSearchActionManager.DebugNearestMarker}", GUI.skin.label);

        // The point list starts below the status box. Each row is 21 px lower than the previous
        // one, and at most the first five points are listed.
        float y = area.y + 628f;
        foreach (var p in points.Take(5))
        {
            // Coordinates are shown with one decimal place, e.g. X 12.345 appears as "X 12.3".
            GUI.Label(new Rect(area.x + 30f, y, area.width - 60f, 20f), $"• #{p.Id} {p.Name} · X {p.X:0.0} · Y {p.Y:0.0} · Z {p.Z:0.0}", GUI.skin.label);
            y += 21f;
        }
    }

    /// <summary>
    /// Works like the search page: the Back button clears developerVideoBoardMode and returns
    /// early, and each admin action stores its returned text in developerLoginMessage.
    /// </summary>
    private static void DrawDeveloperVideoBoard(Rect area)
    {
        SectionTitle(area, "Developer · Globale Video-Werbetafel");
        if (ManualButton(new Rect(area.x + area.width - 190f, area.y + 16f, 160f, 34f), "Zurück", true)) { developerVideoBoardMode = false; return; }

        DrawMetric(area.x + 22f, area.y + 66f, 220f, "Werbetafel", GlobalVideoBoardManager.BoardConfigured ? "AKTIV" : "nicht gesetzt");
        DrawMetric(area.x + 257f, area.y + 66f, 220f, "Szene", GlobalVideoBoardManager.BoardScene);
        DrawMetric(area.x + 492f, area.y + 66f, 220f, "Medium", GlobalVideoBoardManager.MediaName);

        GUI.Box(new Rect(area.x + 22f, area.y + 165f, area.width - 44f, 112f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 40f, area.y + 178f, area.width - 80f, 24f), "GLOBALE VIDEO-WERBETAFEL", GUI.skin.label);
        GUI.Label(new Rect(area.x + 40f, area.y + 207f, area.width - 300f, 42f), "Position wird serverweit gespeichert. Video, Ton, Lautstärke und Loop stellst du danach im Admin-Web ein.", GUI.skin.label);
        if (ManualButton(new Rect(area.x + area.width - 270f, area.y + 205f, 230f, 38f), "Werbetafel HIER setzen", true)) developerLoginMessage = GlobalVideoBoardManager.AdminPlaceHere();

        // The three step tables are indexed by the same sensitivity index: 0 = fine, 1 = normal, 2
        // = coarse.
        float[] moveSteps = { 0.05f, 0.25f, 1.00f };
        float[] rotateSteps = { 1f, 5f, 15f };
        float[] sizeSteps = { 0.10f, 0.50f, 1.00f };
        string[] stepNames = { "FEIN", "NORMAL", "GROB" };
        // The index is clamped to 0–2 before it is used on the three-element arrays, so any stored
        // value stays in range. For example, 3 becomes 2, which means coarse: 1.00 m movement, 15°
        // rotation, 1.00 m size step.
        developerVideoBoardSensitivity = Math.Clamp(developerVideoBoardSensitivity, 0, 2);
        float moveStep = moveSteps[developerVideoBoardSensitivity];
        float rotateStep = rotateSteps[developerVideoBoardSensitivity];
        float sizeStep = sizeSteps[developerVideoBoardSensitivity];

        GUI.Box(new Rect(area.x + 22f, area.y + 294f, area.width - 44f, 286f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 40f, area.y + 306f, 280f, 24f), "Position & Größe · Empfindlichkeit " + stepNames[developerVideoBoardSensitivity], GUI.skin.label);
        GUI.Label(new Rect(area.x + 395f, area.y + 306f, 110f, 22f), "Schritt:", GUI.skin.label);
        // The step sizes were already read above, so a new sensitivity choice only takes effect in
        // the next draw pass. The arrow prefix marks the active choice.
        if (ManualButton(new Rect(area.x + 505f, area.y + 302f, 105f, 30f), (developerVideoBoardSensitivity == 0 ? "▶ " : "") + "Fein", true)) developerVideoBoardSensitivity = 0;
        if (ManualButton(new Rect(area.x + 620f, area.y + 302f, 105f, 30f), (developerVideoBoardSensitivity == 1 ? "▶ " : "") + "Normal", true)) developerVideoBoardSensitivity = 1;
        if (ManualButton(new Rect(area.x + 735f, area.y + 302f, 105f, 30f), (developerVideoBoardSensitivity == 2 ? "▶ " : "") + "Grob", true)) developerVideoBoardSensitivity = 2;
        GUI.Label(new Rect(area.x + 40f, area.y + 338f, area.width - 80f, 20f), $"Bewegen {moveStep:0.00} m · Rotation {rotateStep:0}° · Größe {sizeStep:0.00} m");

        // AdminMove takes three offsets in X, Y, Z order. The up/down buttons use Y, left/right
        // use X and forward/back use Z, each with plus or minus the current move step.
        if (ManualButton(new Rect(area.x + 40f, area.y + 370f, 145f, 36f), "⬆ Hoch", true)) developerLoginMessage = GlobalVideoBoardManager.AdminMove(0f, moveStep, 0f);
        if (ManualButton(new Rect(area.x + 198f, area.y + 370f, 145f, 36f), "⬇ Runter", true)) developerLoginMessage = GlobalVideoBoardManager.AdminMove(0f, -moveStep, 0f);
        if (ManualButton(new Rect(area.x + 40f, area.y + 416f, 145f, 36f), "← Links", true)) developerLoginMessage = GlobalVideoBoardManager.AdminMove(-moveStep, 0f, 0f);
        if (ManualButton(new Rect(area.x + 198f, area.y + 416f, 145f, 36f), "Rechts →", true)) developerLoginMessage = GlobalVideoBoardManager.AdminMove(moveStep, 0f, 0f);
        if (ManualButton(new Rect(area.x + 40f, area.y + 462f, 145f, 36f), "↑ Vor", true)) developerLoginMessage = GlobalVideoBoardManager.AdminMove(0f, 0f, moveStep);
        if (ManualButton(new Rect(area.x + 198f, area.y + 462f, 145f, 36f), "↓ Zurück", true)) developerLoginMessage = GlobalVideoBoardManager.AdminMove(0f, 0f, -moveStep);

        GUI.Label(new Rect(area.x + 385f, area.y + 370f, 210f, 22f), "Ausrichtung", GUI.skin.label);
        Rect rotateLeft = new Rect(area.x + 385f, area.y + 398f, 145f, 36f);
        // Rotating left passes the negative step and rotating right the positive one. The button
        // labels show the step rounded to whole degrees.
        if (ManualButton(rotateLeft, $"↺ {rotateStep:0}°", true)) developerLoginMessage = GlobalVideoBoardManager.AdminRotate(-rotateStep);
        Rect rotateRight = new Rect(area.x + 542f, area.y + 398f, 145f, 36f);
        if (ManualButton(rotateRight, $"{rotateStep:0}° ↻", true)) developerLoginMessage = GlobalVideoBoardManager.AdminRotate(rotateStep);

        GUI.Label(new Rect(area.x + 385f, area.y + 450f, 210f, 22f), "Tafelgröße", GUI.skin.label);
        // AdminResize takes a width delta and then a height delta. Each button changes only one of
        // the two by the current size step.
        if (ManualButton(new Rect(area.x + 385f, area.y + 478f, 145f, 36f), "Breiter +", true)) developerLoginMessage = GlobalVideoBoardManager.AdminResize(sizeStep, 0f);
        if (ManualButton(new Rect(area.x + 542f, area.y + 478f, 145f, 36f), "Schmaler -", true)) developerLoginMessage = GlobalVideoBoardManager.AdminResize(-sizeStep, 0f);
        if (ManualButton(new Rect(area.x + 700f, area.y + 478f, 120f, 36f), "Höher +", true)) developerLoginMessage = GlobalVideoBoardManager.AdminResize(0f, sizeStep);
        if (ManualButton(new Rect(area.x + 830f, area.y + 478f, 120f, 36f), "Niedriger -", true)) developerLoginMessage = GlobalVideoBoardManager.AdminResize(0f, -sizeStep);

        GUI.Box(new Rect(area.x + 22f, area.y + 598f, area.width - 44f, 130f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 40f, area.y + 610f, area.width - 80f, 24f), "Status: " + GlobalVideoBoardManager.Status, GUI.skin.label);
        Rect detail = new Rect(area.x + 40f, area.y + 638f, area.width - 80f, 22f);
        GUI.Label(detail, $"Revision {GlobalVideoBoardManager.Revision} · Ton {(GlobalVideoBoardManager.SoundEnabled ? "AN" : "AUS")} · Lautstärke {GlobalVideoBoardManager.VolumePercent} %");
        // The error line is only drawn when LastError contains non-whitespace text.
        if (!string.IsNullOrWhiteSpace(GlobalVideoBoardManager.LastError)) GUI.Label(new Rect(area.x + 40f, area.y + 664f, area.width - 300f, 42f), "Fehler: " + GlobalVideoBoardManager.LastError, GUI.skin.label);
        if (ManualButton(new Rect(area.x + area.width - 500f, area.y + 670f, 210f, 36f), "Daten neu laden", true)) GlobalVideoBoardManager.QueueRefresh(false);
        // Deactivating goes through AdminDelete, and its result message replaces the previous
        // developerLoginMessage.
        if (ManualButton(new Rect(area.x + area.width - 275f, area.y + 670f, 220f, 36f), "Werbetafel deaktivieren", true)) developerLoginMessage = GlobalVideoBoardManager.AdminDelete();
    }
}
