/*
 * Draws the developer tab of the manager menu with IMGUI, and holds the menu's shared button,
 * toggle and title helpers, its open/close handling, the buy and sell confirmation dialogs and the
 * announcer tab. All state lives in static fields of the partial class and is re-read on every GUI
 * pass. Clicks come from mouseGuiPosition and mouseClickPending rather than GUI.Button: the first
 * ManualButton or ManualToggle under the cursor clears the flag, so one click triggers at most one
 * control. The developer tab stays locked until the keypad input hashes to DeveloperPasswordHash;
 * after that, mode flags route each frame to a sub-page. Begin* methods fill the dialog fields and
 * raise a confirm flag, and Draw*Confirmation acts on them and lowers the flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using JalsaVel.Core;

namespace JalsaVel.UI
{
internal static partial class FairgroundManagerMenu
{
    /// <summary>
    /// Has three states: locked shows the keypad login, a set mode flag hands the whole area to
    /// that sub-page, and otherwise the tools page is drawn. If several mode flags were set, only
    /// the first in this order (search action, player board, video board, decoration) is drawn.
    /// </summary>
    private static void DrawDeveloper(Rect area)
    {
        SectionTitle(area, developerUnlocked ? "Developer-Werkzeuge" : "Developer-Login");

        if (!developerUnlocked)
        {
            GUI.Label(new Rect(area.x + 30f, area.y + 70f, area.width - 60f, 28f), "Dieser Bereich ist nur für Entwicklung und Tests bestimmt.", GUI.skin.label);

            // Anzeige als nicht editierbares Passwortfeld.
            GUI.Box(new Rect(area.x + 245f, area.y + 112f, 330f, 52f), GUIContent.none, GUI.skin.box);
            // One asterisk per entered digit; with no input the placeholder text is shown instead.
            string masked = new string('*', developerPasswordInput.Length);
            GUI.Label(new Rect(area.x + 265f, area.y + 125f, 290f, 28f), string.IsNullOrEmpty(masked) ? "Passwort" : masked, GUI.skin.label);

            // Eigene Bildschirmtastatur.
            float keypadX = area.x + 285f;
            float keypadY = area.y + 185f;
            // Laid out as 3 columns by 4 rows, index i goes to column i % 3 and row i / 3. For
            // example, "Löschen" at index 9 lands in column 0, row 3, at keypadY + 174.
            string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "Löschen", "0", "Zurück" };
            for (int i = 0; i < keys.Length; i++)
            {
                int col = i % 3;
                int row = i / 3;
                Rect keyRect = new Rect(keypadX + col * 105f, keypadY + row * 58f, 95f, 48f);
                if (ManualButton(keyRect, keys[i]))
                {
                    // "Löschen" clears the input, "Zurück" removes the last character, and digits
                    // append only while fewer than 16 are entered.
                    if (keys[i] == "Löschen") developerPasswordInput = string.Empty;
                    else if (keys[i] == "Zurück") { if (developerPasswordInput.Length > 0) developerPasswordInput = developerPasswordInput.Substring(0, developerPasswordInput.Length - 1); }
                    else if (developerPasswordInput.Length < 16) developerPasswordInput += keys[i];
                }
            }

            if (ManualButton(new Rect(area.x + 285f, area.y + 432f, 305f, 48f), "Anmelden"))
                TryDeveloperLogin();

            GUI.Label(new Rect(area.x + 190f, area.y + 494f, 500f, 28f), developerLoginMessage, GUI.skin.label);
            return;
        }

        if (developerSearchActionMode)
        {
            DrawDeveloperSearchAction(area);
            return;
        }


        if (developerPlayerBoardMode)
        {
            DrawDeveloperPlayerBoard(area);
            return;
        }

        if (developerVideoBoardMode)
        {
            DrawDeveloperVideoBoard(area);
            return;
        }

        if (developerDecorationMode)
        {
            DrawDeveloperDecoration(area);
            return;
        }

        // Each sub-page button sets its flag, starts a refresh of that page's data and returns at
        // once. From the next frame on, the flag checks above draw the sub-page instead of this
        // one.
        if (ManualButton(new Rect(area.x + area.width - 710f, area.y + 56f, 215f, 34f), "🎨 Deko-Katalog"))
        {
            developerDecorationMode = true;
            PlayerDecorationManager.AdminRefreshCatalog();
            return;
        }

        if (ManualButton(new Rect(area.x + area.width - 485f, area.y + 56f, 220f, 34f), "💶 Suchaktion verwalten"))
        {
            developerSearchActionMode = true;
            FairgroundSearchActionManager.QueueRefresh(true);
            return;
        }

        if (ManualButton(new Rect(area.x + area.width - 255f, area.y + 56f, 225f, 34f), "★ Spielertafel verwalten"))
        {
            developerPlayerBoardMode = true;
            PlayerLeaderboardBoardManager.QueueRefresh(true);
            return;
        }

        if (ManualButton(new Rect(area.x + area.width - 255f, area.y + 96f, 225f, 34f), "📺 Werbetafel verwalten"))
        {
            developerVideoBoardMode = true;
            GlobalVideoBoardManager.QueueRefresh(true);
            return;
        }

                GUI.Label(new Rect(area.x + 28f, area.y + 92f, area.width - 510f, 24f), $"Live-Daten: {VisitorDemandManager.CurrentPeeps} Besucher · Umsatz x{VisitorDemandManager.RevenueMultiplier:0.00} · Kontostand {MoneyManager.Balance:N2} €", GUI.skin.label);
GUI.Label(new Rect(area.x + 30f, area.y + 105f, 330f, 26f), "Geld", GUI.skin.label);

        // Each button credits a fixed amount through DeveloperAddMoney.
        if (ManualButton(new Rect(area.x + 30f, area.y + 140f, 190f, 42f), "+1.000 €"))
            DeveloperAddMoney(1000m);

        if (ManualButton(new Rect(area.x + 235f, area.y + 140f, 190f, 42f), "+10.000 €"))
            DeveloperAddMoney(10000m);

        if (ManualButton(new Rect(area.x + 440f, area.y + 140f, 190f, 42f), "+100.000 €"))
            DeveloperAddMoney(100000m);

        GUI.Label(new Rect(area.x + 30f, area.y + 205f, 330f, 26f), "Wartung und TÜV", GUI.skin.label);

        if (ManualButton(new Rect(area.x + 30f, area.y + 240f, 285f, 44f), "Alle Fahrgeschäfte reparieren"))
        {
            int repaired = RideOperatingCostManager.DeveloperRepairAllFree();
            Hud.ShowMessage($"Developer: {repaired} Fahrgeschäfte repariert", 3f);
        }

        if (ManualButton(new Rect(area.x + 335f, area.y + 240f, 285f, 44f), "TÜV für alle erneuern"))
        {
            RideInspectionManager.DeveloperRenewAll();
            Hud.ShowMessage("Developer: TÜV für alle erneuert", 3f);
        }

        GUI.Label(new Rect(area.x + 30f, area.y + 305f, 430f, 26f), "TÜV-Stilllegung testen", GUI.skin.label);

        // Sorting keeps the selected index pointing at the same ride from frame to frame as long
        // as the set of owned rides is unchanged.
        string[] ownedRides = RideOwnershipManager.GetOwnedRideNames()
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (ownedRides.Length == 0)
        {
            GUI.Label(new Rect(area.x + 30f, area.y + 340f, area.width - 60f, 28f), "Keine gekauften Fahrgeschäfte vorhanden.", GUI.skin.label);
        }
        else
        {
            // Resets the index when the list has shrunk since the last frame.
            if (openCloseDebugRideIndex < 0 || openCloseDebugRideIndex >= ownedRides.Length) openCloseDebugRideIndex = 0;

            if (ManualButton(new Rect(area.x + 30f, area.y + 338f, 55f, 40f), "<"))
                openCloseDebugRideIndex = (openCloseDebugRideIndex - 1 + ownedRides.Length) % ownedRides.Length;

            GUI.Box(new Rect(area.x + 95f, area.y + 338f, 250f, 40f), GUIContent.none, GUI.skin.box);
            string rideName = ownedRides[openCloseDebugRideIndex];
            decimal condition = RideOperatingCostManager.GetCondition(rideName);
            GUI.Label(new Rect(area.x + 108f, area.y + 347f, 230f, 24f), $"{rideName} · {condition:0.0} %", GUI.skin.label);

            if (ManualButton(new Rect(area.x + 355f, area.y + 338f, 55f, 40f), ">"))
                openCloseDebugRideIndex = (openCloseDebugRideIndex + 1) % ownedRides.Length;

            if (ManualButton(new Rect(area.x + 430f, area.y + 338f, 190f, 40f), "TÜV auf 39 %"))
            {
                // The outcome comes from the return value of DeveloperFailRide; only the button
                // text states 39 %.
                bool started = RideInspectionManager.DeveloperFailRide(rideName);
                Hud.ShowMessage(started ? rideName + ": TÜV-Test aktiv" : "TÜV-Test fehlgeschlagen", 3f);
            }

            if (ManualButton(new Rect(area.x + 630f, area.y + 338f, 190f, 40f), "Auf 100 % setzen"))
            {
                bool restored = RideInspectionManager.DeveloperRestoreRide(rideName);
                Hud.ShowMessage(restored ? rideName + ": wieder freigegeben" : "Freigabe fehlgeschlagen", 3f);
            }

            // Read fresh every frame, so the status follows the fail and restore buttons
            // immediately.
            bool shutdown = RideVisualShutdownManager.IsShutdown(rideName);
            GUI.Label(new Rect(area.x + 30f, area.y + 383f, 790f, 24f),
                "Status: " + (shutdown ? "STILLGELEGT" : "AKTIV"), GUI.skin.label);
        }

        GUI.Label(new Rect(area.x + 30f, area.y + 430f, 330f, 26f), "Gastronomie", GUI.skin.label);

        if (ManualButton(new Rect(area.x + 30f, area.y + 465f, 285f, 40f), "Alle Lager auffüllen"))
        {
            // Saving the registry right after the refill persists the full stock.
            GastroInventoryManager.ResetAllToFull();
            FoodStandRegistry.Save();
            Hud.ShowMessage("Developer: Alle Lager aufgefüllt", 3f);
        }

        var settings = ModSettings.Current;

        GUI.Label(new Rect(area.x + 350f, area.y + 430f, 330f, 26f), "Test-Schalter", GUI.skin.label);

        // Each ManualToggle returns the flipped value when clicked. Settings are written and saved
        // only when one actually changed, not on every frame.
        bool ridePayments = ManualToggle(new Rect(area.x + 350f, area.y + 462f, 290f, 26f), settings.EnableRidePayments, "RidePay aktiv");
        bool chipRewards = ManualToggle(new Rect(area.x + 650f, area.y + 462f, 250f, 26f), settings.EnableChipRewards, "ChipPay aktiv");

        if (ridePayments != settings.EnableRidePayments || chipRewards != settings.EnableChipRewards)
        {
            settings.EnableRidePayments = ridePayments;
            settings.EnableChipRewards = chipRewards;
            ModSettings.Save();
        }

        GUI.Label(new Rect(area.x + 650f, area.y + 490f, 250f, 26f), "Logmodus: " + ModLog.Mode, GUI.skin.label);

        if (ManualButton(new Rect(area.x + 650f, area.y + 520f, 250f, 36f), "Logmodus wechseln"))
        {
            ModLog.CycleMode();
            Hud.ShowMessage("Logmodus: " + ModLog.Mode, 3f);
        }

        if (ManualButton(new Rect(area.x + 30f, area.y + 520f, 285f, 36f), "Ride-/Laufgeschäft-Scanner"))
        {
            // The result message, file path or error, is written into developerLoginMessage.
            var scanResult = RideSceneScanner.ScanNow();
            if (scanResult.Success)
            {
                Hud.ShowMessage($"Scanner fertig: {scanResult.CandidateCount} Kandidat(en)", 4f);
                developerLoginMessage = "Scan gespeichert: " + scanResult.FilePath;
            }
            else
            {
                Hud.ShowMessage("Scanner fehlgeschlagen", 4f);
                developerLoginMessage = "Scannerfehler: " + scanResult.Message;
            }
        }

        GUI.Label(new Rect(area.x + 330f, area.y + 528f, 300f, 24f), "Erzeugt RideScanner_*.txt", GUI.skin.label);

        // Clears every mode flag and the input, so the next visit to the tab starts at the login
        // keypad.
        if (ManualButton(new Rect(area.x + 30f, area.y + area.height - 62f, 240f, 38f), "Developer sperren"))
        {
            developerUnlocked = false;
            developerSearchActionMode = false;
            developerPlayerBoardMode = false;
            developerVideoBoardMode = false;
            developerDecorationMode = false;
            developerPasswordInput = string.Empty;
            developerLoginMessage = "Developer-Bereich wurde gesperrt.";
        }
    }

    /// <summary>
    /// Compares the uppercase hex hash of the input ordinally, so DeveloperPasswordHash must be
    /// uppercase hex without separators to ever match. The input is cleared on success and on
    /// failure alike.
    /// </summary>
    private static void TryDeveloperLogin()
    {
        if (string.Equals(ComputeSha256(developerPasswordInput), DeveloperPasswordHash, StringComparison.Ordinal))
        {
            developerUnlocked = true;
            developerPasswordInput = string.Empty;
            developerLoginMessage = "Anmeldung erfolgreich.";
            Hud.ShowMessage("Developer-Modus freigeschaltet", 3f);
            ModLog.Debug("[Developer] Anmeldung erfolgreich.");
            return;
        }

        developerPasswordInput = string.Empty;
        developerLoginMessage = "Falsches Passwort.";
        Hud.ShowMessage("Developer: Falsches Passwort", 2.5f);
        ModLog.Warning("[Developer] Fehlgeschlagener Anmeldeversuch.");
    }

    /// <summary>
    /// BitConverter gives pairs like "3F-A0-…"; removing the dashes leaves 64 uppercase hex
    /// characters. A null input is hashed as the empty string.
    /// </summary>
    private static string ComputeSha256(string text)
    {
        using var sha = SHA256.Create();
        byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
    }

    private static void DeveloperAddMoney(decimal amount)
    {
        // The message shows the amount AddMoney returns, not the requested amount.
        decimal credited = MoneyManager.AddMoney(amount, "Developer", "Manuelle Geldgutschrift", "DeveloperAddMoney");
        Hud.ShowMessage($"Developer: +{credited:N2} €", 2.5f);
        ModLog.Debug($"[Developer] Geld hinzugefügt: {credited:0.00} €");
    }

    /// <summary>
    /// The vertical accent bar is always drawn. The underline and the accent-coloured text appear
    /// only when the theme is not "standard"; the standard theme uses white text. GUI.color is
    /// restored afterwards so later controls keep their colour.
    /// </summary>
    private static void SectionTitle(Rect area, string text)
    {
        DrawAccentLine(new Rect(area.x + 20f, area.y + 18f, 4f, 28f));
        if (!string.Equals(DpShopManager.ActiveMenuTheme, "standard", StringComparison.OrdinalIgnoreCase))
            DrawAccentLine(new Rect(area.x + 34f, area.y + 47f, Math.Min(220f, area.width - 70f), 2f));
        Color oldColor = GUI.color;
        GUI.color = string.Equals(DpShopManager.ActiveMenuTheme, "standard", StringComparison.OrdinalIgnoreCase)
            ? Color.white
            : ActiveThemeAccent();
        GUI.Label(new Rect(area.x + 34f, area.y + 15f, area.width - 56f, 38f), text, GUI.skin.label);
        GUI.color = oldColor;
    }

    /// <summary>
    /// Draws a 92-pixel panel with an upper-case caption in muted grey (or the accent colour) and
    /// the value in white below it.
    /// </summary>
    private static void DrawMetric(float x, float y, float width, string caption, string value)
    {
        DrawUiPanel(new Rect(x, y, width, 92f), false);
        Color oldColor = GUI.color;
        GUI.color = string.Equals(DpShopManager.ActiveMenuTheme, "standard", StringComparison.OrdinalIgnoreCase)
            ? new Color(0.68f, 0.72f, 0.80f, 1f)
            : ActiveThemeAccent();
        GUI.Label(new Rect(x + 14f, y + 12f, width - 28f, 22f), caption.ToUpperInvariant(), GUI.skin.label);
        GUI.color = Color.white;
        GUI.Label(new Rect(x + 14f, y + 42f, width - 28f, 34f), value, GUI.skin.label);
        GUI.color = oldColor;
    }

    /// <summary>
    /// Places the caption in the left 63 % and the value from 64 % of the width, then moves y down
    /// by 34 through ref so the next call draws on the following row, e.g. 100 then 134.
    /// </summary>
    private static void StatLine(string caption, string value, ref float y, float width)
    {
        GUI.Label(new Rect(10f, y, width * 0.63f, 28f), caption, GUI.skin.label);
        GUI.Label(new Rect(width * 0.64f, y, width * 0.31f, 28f), value, GUI.skin.label);
        y += 34f;
    }

    /// <summary>
    /// Always draws the button, but returns true only when it is enabled, a click is pending and
    /// the cursor is inside; returning true also consumes the click.
    /// </summary>
    private static bool ManualButton(Rect rect, string text, bool enabled = true)
    {
        bool inside = rect.Contains(mouseGuiPosition);

        string visibleText = enabled ? text : text + " (nicht verfügbar)";
        Color oldColor = GUI.color;
        if (!enabled)
            GUI.color = new Color(0.48f, 0.50f, 0.56f, 0.72f);
        else
        {
            Color accent = ActiveThemeAccent();
            bool themed = !string.Equals(DpShopManager.ActiveMenuTheme, "standard", StringComparison.OrdinalIgnoreCase);
            // The amount the base grey (0.74, 0.77, 0.84) moves toward the accent: 0.58 on hover,
            // 0.34 idle under a theme, 0 idle under "standard", which gives plain grey.
            float factor = inside ? 0.58f : themed ? 0.34f : 0f;
            GUI.color = themed || inside
                ? new Color(Mathf.Lerp(0.74f, accent.r, factor), Mathf.Lerp(0.77f, accent.g, factor), Mathf.Lerp(0.84f, accent.b, factor), 1f)
                : new Color(0.74f, 0.77f, 0.84f, 1f);
        }

        GUI.Box(rect, GUIContent.none, GUI.skin.button);
        GUI.color = enabled
            ? Color.white
            : new Color(0.78f, 0.80f, 0.84f, 1f);

        GUI.Label(new Rect(rect.x + 10f, rect.y + 1f, rect.width - 20f, rect.height - 2f), visibleText, GUI.skin.label);
        GUI.color = oldColor;

        // A disabled button never consumes the click, so the click is still available to controls
        // drawn after it.
        if (!enabled)
            return false;

        if (!mouseClickPending || !inside)
            return false;

        mouseClickPending = false;
        ModLog.Debug("[ManagerUI] Klick: " + text);
        return true;
    }

    /// <summary>
    /// Returns the flipped value on a click inside and consumes the click; the caller has to store
    /// the result itself.
    /// </summary>
    private static bool ManualToggle(Rect rect, bool value, string text)
    {
        string mark = value ? "[X] " : "[ ] ";
        GUI.Box(rect, GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 4f, rect.width - 16f, rect.height - 8f), mark + text, GUI.skin.label);
        if (mouseClickPending && rect.Contains(mouseGuiPosition))
        {
            mouseClickPending = false;
            return !value;
        }

        return value;
    }

    internal static void SetOpenFromExternal(bool value)
    {
        SetOpen(value);
    }

    private static void SetOpen(bool value)
    {
        // Returning when nothing changes keeps each cursor Acquire paired with exactly one
        // Release.
        if (open == value) return;
        open = value;
        // Drops any pending click so the click that opened or closed the menu does not also
        // trigger a control.
        mouseClickPending = false;

        if (!open)
        {
            // Closing cancels open dialogs and locks the developer area again, so reopening the
            // menu asks for the password.
            purchaseConfirm = false;
            saleConfirm = false;
            developerUnlocked = false;
            developerSearchActionMode = false;
            developerPlayerBoardMode = false;
            developerPasswordInput = string.Empty;
        }

        if (open)
        {
            ModCursorManager.Acquire("ManagerMenu");
            Hud.ShowMessage("Wirtschaftsmodus von Galrinia geöffnet", 1.5f);
        }
        else
        {
            ModCursorManager.Release("ManagerMenu");
        }
    }

    /// <summary>
    /// The distance is only logged. Confirming later calls PurchaseNearestRide, which does not
    /// receive the stored name.
    /// </summary>
    private static void BeginPurchase()
    {
        string name;
        decimal price;
        bool owned;
        float distance;
        if (!RideOwnershipManager.TryGetNearestRide(out name, out price, out owned, out distance))
        {
            Hud.ShowMessage("Kein Mitarbeiterplatz im Umkreis von 8 m gefunden", 3.5f);
            return;
        }

        if (owned)
        {
            Hud.ShowMessage(name + " gehört dir bereits", 3f);
            return;
        }

        purchaseRideName = name;
        purchaseRidePrice = price;
        purchaseConfirm = true;
        ModLog.Debug($"[ManagerUI] Kaufbestätigung: {name} | {price:0.00} € | Distanz={distance:0.0} m");
    }

    private static void BeginRideSale(string rideName)
    {
        decimal price = RideOwnershipManager.GetSalePrice(rideName);
        // A price of zero or less opens no dialog.
        if (price <= 0m) return;

        saleIsGastro = false;
        saleObjectId = rideName;
        saleObjectName = rideName;
        saleObjectPrice = price;
        saleConfirm = true;
    }

    private static void BeginGastroSale(FoodStandRegistry.FoodStandRecord stand)
    {
        decimal price = FoodStandRegistry.GetSalePrice(stand);
        // A null stand or a price of zero or less opens no dialog.
        if (stand == null || price <= 0m) return;

        saleIsGastro = true;
        saleObjectId = stand.Id;
        saleObjectName = stand.ObjectName;
        saleObjectPrice = price;
        saleConfirm = true;
    }

    /// <summary>
    /// A box over the whole window sits behind a centred 510×290 dialog; with a window 1200 wide,
    /// the dialog starts 345 from its left edge. Confirming sells through FoodStandRegistry or
    /// RideOwnershipManager depending on saleIsGastro, and the dialog closes whether or not the
    /// sale succeeded.
    /// </summary>
    private static void DrawSaleConfirmation(Rect window)
    {
        GUI.Box(new Rect(window.x, window.y, window.width, window.height), GUIContent.none, GUI.skin.box);
        Rect dialog = new Rect(window.x + (window.width - 510f) / 2f, window.y + (window.height - 290f) / 2f, 510f, 290f);
        GUI.Box(dialog, GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(dialog.x + 25f, dialog.y + 20f, 460f, 38f), "OBJEKT VERKAUFEN", GUI.skin.label);
        GUI.Label(new Rect(dialog.x + 25f, dialog.y + 70f, 460f, 30f), saleObjectName, GUI.skin.label);
        GUI.Label(new Rect(dialog.x + 25f, dialog.y + 112f, 460f, 26f), $"Verkaufserlös: {saleObjectPrice:N2} €", GUI.skin.label);
        GUI.Label(new Rect(dialog.x + 25f, dialog.y + 145f, 460f, 26f), "Das Objekt gehört dir danach nicht mehr.", GUI.skin.label);
        GUI.Label(new Rect(dialog.x + 25f, dialog.y + 178f, 460f, 26f), "Diese Aktion kann nicht rückgängig gemacht werden.", GUI.skin.label);
        if (ManualButton(new Rect(dialog.x + 25f, dialog.y + 225f, 215f, 44f), "Verkauf bestätigen"))
        {
            bool success = saleIsGastro
                ? FoodStandRegistry.TrySell(saleObjectId)
                : RideOwnershipManager.TrySell(saleObjectId);
            // Clears the selection only after a successful gastro sale.
            if (success && saleIsGastro) selectedGastroId = string.Empty;
            saleConfirm = false;
        }
        if (ManualButton(new Rect(dialog.x + 270f, dialog.y + 225f, 215f, 44f), "Abbrechen"))
        {
            saleConfirm = false;
        }
    }

    private static void DrawPurchaseConfirmation(Rect window)
    {
        GUI.Box(new Rect(window.x, window.y, window.width, window.height), GUIContent.none, GUI.skin.box);
        Rect dialog = new Rect(window.x + (window.width - 510f) / 2f, window.y + (window.height - 290f) / 2f, 510f, 290f);
        GUI.Box(dialog, GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(dialog.x + 25f, dialog.y + 20f, 460f, 38f), "FAHRGESCHÄFT KAUFEN", GUI.skin.label);
        GUI.Label(new Rect(dialog.x + 25f, dialog.y + 70f, 460f, 30f), purchaseRideName, GUI.skin.label);
        GUI.Label(new Rect(dialog.x + 25f, dialog.y + 112f, 460f, 26f), $"Kaufpreis: {purchaseRidePrice:N2} €", GUI.skin.label);
        GUI.Label(new Rect(dialog.x + 25f, dialog.y + 145f, 460f, 26f), $"Kontostand: {MoneyManager.Balance:N2} €", GUI.skin.label);
        // This line can show a negative balance; the confirm button below is disabled in that
        // case.
        GUI.Label(new Rect(dialog.x + 25f, dialog.y + 178f, 460f, 26f), $"Nach Kauf: {MoneyManager.Balance - purchaseRidePrice:N2} €", GUI.skin.label);
        if (ManualButton(new Rect(dialog.x + 25f, dialog.y + 225f, 215f, 44f), "Kauf bestätigen", MoneyManager.Balance >= purchaseRidePrice))
        {
            // Buys whatever ride is nearest at the moment of confirming, not the ride stored in
            // purchaseRideName.
            RideOwnershipManager.PurchaseNearestRide();
            purchaseConfirm = false;
        }
        if (ManualButton(new Rect(dialog.x + 270f, dialog.y + 225f, 215f, 44f), "Abbrechen"))
        {
            purchaseConfirm = false;
        }
    }

    /// <summary>
    /// Shows two page buttons and a ride button that cycles through the configs. A ride that is not
    /// editable gets the NPC status view whatever the page; otherwise page 1 opens the microphone
    /// studio and page 0 the settings, all starting 48 below the ride row.
    /// </summary>
    private static void DrawAnnouncer(Rect area)
    {
        SectionTitle(area, "Rekommandeur-System");
        IReadOnlyList<RideAnnouncerManager.RideConfig> configs = RideAnnouncerManager.GetConfigs();
        if (configs.Count == 0)
        {
            GUI.Label(new Rect(area.x + 30f, area.y + 78f, area.width - 60f, 30f), "Noch keine unterstützten Fahrgeschäfte erkannt.", GUI.skin.label);
            return;
        }

        // Clamps the index into the list, e.g. index 5 with 3 configs becomes 2, and a negative
        // index becomes 0.
        announcerRideIndex = Math.Max(0, Math.Min(announcerRideIndex, configs.Count - 1));
        float y = area.y + 58f;

        if (ManualButton(new Rect(area.x + 28f, y, 245f, 36f), (announcerPage == 0 ? "● " : "") + "Ansagen & Bonus")) announcerPage = 0;
        if (ManualButton(new Rect(area.x + 285f, y, 245f, 36f), (announcerPage == 1 ? "● " : "") + "Mikrofonstudio")) announcerPage = 1;
        y += 48f;

        GUI.Label(new Rect(area.x + 30f, y, 145f, 28f), "Fahrgeschäft:", GUI.skin.label);
        if (ManualButton(new Rect(area.x + 175f, y, 365f, 34f), configs[announcerRideIndex].RideName))
            announcerRideIndex = (announcerRideIndex + 1) % configs.Count;

        RideAnnouncerManager.RideConfig config = configs[announcerRideIndex];
        if (!RideAnnouncerManager.IsEditable(config.RideName))
        {
            DrawAnnouncerNpcStatus(area, config, y + 48f);
            return;
        }

        if (announcerPage == 1)
        {
            DrawAnnouncerMicrophoneStudio(area, config, y + 48f);
            return;
        }

        DrawAnnouncerSettings(area, config, y + 48f);
    }
}
}
