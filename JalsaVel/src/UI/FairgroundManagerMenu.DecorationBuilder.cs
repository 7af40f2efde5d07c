/*
 * Draws two immediate-mode Unity GUI panels for decorations: a player panel and an admin panel.
 * The player panel lists catalog items and the player's placements in the current scene, and edits
 * the selected placement. The admin panel registers the object under the crosshair into the
 * catalog, with a category, a scale range and a DP price, and it enables, disables or deletes
 * server catalog entries. Both panels read state from PlayerDecorationManager each time they are
 * drawn and change it only through that manager's methods. Paging, selection and form state live
 * in static fields of the menu class and are re-clamped on every draw.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using JalsaVel.Core;
using JalsaVel.UI;

namespace JalsaVel.UI;
internal static partial class FairgroundManagerMenu
{
    /// <summary>
    /// Draws three areas: a paged catalog on the left with the selected item's details, a paged
    /// list of this scene's placements in the middle, and an editor for the selected placement on
    /// the right. A click only sets a field or calls the manager, and the effect shows on a later
    /// draw.
    /// </summary>
    private static void DrawDecorationBuilder(Rect area)
    {
        SectionTitle(area, "Meine Deko · persönlicher Baumodus");
        GUI.Label(new Rect(area.x + 24, area.y + 52, area.width - 48, 25), PlayerDecorationManager.Status + " · Szene: " + PlayerDecorationManager.CurrentScene + " · sichtbar nur für dich", GUI.skin.label);
        // Copies both collections into arrays once, so every length check and index below refers
        // to the same fixed snapshot for the whole draw.
        var catalog = PlayerDecorationManager.Catalog.ToArray();
        var placements = PlayerDecorationManager.PlacementsForScene.ToArray();

        GUI.Box(new Rect(area.x + 20, area.y + 88, 345, area.height - 108), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 36, area.y + 102, 310, 24), "Freigeschaltete Deko", GUI.skin.label);
        // Seven rows per page, so this is the last page index. With 15 items, (15 - 1) / 7 = 2,
        // giving pages 0 to 2 and the label "Seite x/3". With 0 items, -1 / 7 truncates to 0, so
        // there is still one empty page.
        int catalogPages = Math.Max(0, (catalog.Length - 1) / 7);
        // Re-clamping each draw keeps a stored page valid after the catalog shrinks.
        decoCatalogPage = Math.Clamp(decoCatalogPage, 0, catalogPages);
        int start = decoCatalogPage * 7;
        for (int row = 0; row < 7; row++)
        {
            int index = start + row;
            if (index >= catalog.Length) break;
            var item = catalog[index];
            // A locked item with a cost of zero or less can only be unlocked by an event or admin.
            // A locked item with a positive cost shows its grouped DP amount, and an unlocked item
            // shows as free.
            string price = !item.Unlocked ? (item.UnlockDpCost <= 0 ? "EVENT/ADMIN" : item.UnlockDpCost.ToString("N0") + " DP") : "FREI";
            string label = (item.Unlocked ? "✓ " : "🔒 ") + item.DisplayName + " · " + price;
            // Clicking a row only records the selection. Placing or unlocking happens through the
            // buttons under the list.
            if (ManualButton(new Rect(area.x + 36, area.y + 138 + row * 48, 310, 40), label)) decoSelectedCatalogIndex = index;
        }
        if (catalog.Length == 0) GUI.Label(new Rect(area.x + 36, area.y + 154, 310, 50), "Noch keine Deko freigeschaltet.\nDer Admin muss Objekte im Katalog registrieren.", GUI.skin.label);
        if (ManualButton(new Rect(area.x + 36, area.y + 486, 72, 34), "<")) decoCatalogPage = Math.Max(0, decoCatalogPage - 1);
        GUI.Label(new Rect(area.x + 118, area.y + 492, 145, 24), "Seite " + (decoCatalogPage + 1) + "/" + (catalogPages + 1), GUI.skin.label);
        if (ManualButton(new Rect(area.x + 274, area.y + 486, 72, 34), ">")) decoCatalogPage = Math.Min(catalogPages, decoCatalogPage + 1);

        if (catalog.Length > 0)
        {
            // The clamped value is written back to the field, so a selection left out of range by
            // a shrinking catalog stays corrected on later draws.
            int selected = decoSelectedCatalogIndex = Math.Clamp(decoSelectedCatalogIndex, 0, catalog.Length - 1);
            var item = catalog[selected];
            GUI.Label(new Rect(area.x + 36, area.y + 530, 310, 24), "Auswahl: " + item.DisplayName, GUI.skin.label);
            GUI.Label(new Rect(area.x + 36, area.y + 554, 310, 22), !item.Unlocked ? (item.UnlockDpCost <= 0 ? "Gesperrt · Event/Admin-Freischaltung" : "Gesperrt · Freischaltung " + item.UnlockDpCost.ToString("N0") + " DP") : "Freigeschaltet · Größe " + item.MinScale.ToString("0.00") + "–" + item.MaxScale.ToString("0.00"), GUI.skin.label);
            // Unlocked items get a place button and locked items with a positive price get an
            // unlock button. Locked items with no price get no button at all.
            if (item.Unlocked && ManualButton(new Rect(area.x + 36, area.y + 584, 310, 38), "Vor mir platzieren")) PlayerDecorationManager.PlaceCatalogItem(item.Id);
            else if (!item.Unlocked && item.UnlockDpCost > 0 && ManualButton(new Rect(area.x + 36, area.y + 584, 310, 38), "Für " + item.UnlockDpCost.ToString("N0") + " DP freischalten")) PlayerDecorationManager.UnlockCatalogItem(item.Id);
        }

        GUI.Box(new Rect(area.x + 382, area.y + 88, area.width - 402, area.height - 108), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 400, area.y + 102, 400, 24), "Meine Objekte auf dieser Map · " + placements.Length + "/" + PlayerDecorationManager.MaxPlacementsPerScene, GUI.skin.label);
        // Same paging as the catalog, but with six rows per page: 13 placements give (12) / 6 = 2,
        // so three pages.
        int placementPages = Math.Max(0, (placements.Length - 1) / 6);
        decoPlacementPage = Math.Clamp(decoPlacementPage, 0, placementPages);
        start = decoPlacementPage * 6;
        for (int row = 0; row < 6; row++)
        {
            int index = start + row;
            if (index >= placements.Length) break;
            var p = placements[index];
            // The arrow marks the row whose Id matches the manager's current selection.
            string prefix = p.Id == PlayerDecorationManager.SelectedPlacementId ? "▶ " : "";
            if (ManualButton(new Rect(area.x + 400, area.y + 138 + row * 40, 260, 34), prefix + p.DisplayName + " #" + p.Id)) PlayerDecorationManager.SelectPlacement(p.Id);
        }
        if (ManualButton(new Rect(area.x + 400, area.y + 382, 60, 30), "<")) decoPlacementPage = Math.Max(0, decoPlacementPage - 1);
        GUI.Label(new Rect(area.x + 470, area.y + 386, 120, 22), "Seite " + (decoPlacementPage + 1) + "/" + (placementPages + 1), GUI.skin.label);
        if (ManualButton(new Rect(area.x + 595, area.y + 382, 60, 30), ">")) decoPlacementPage = Math.Min(placementPages, decoPlacementPage + 1);

        // Without a selected placement, only a hint is shown and the editor controls below are
        // skipped.
        var selectedPlacement = PlayerDecorationManager.SelectedPlacement;
        if (selectedPlacement == null)
        {
            GUI.Label(new Rect(area.x + 685, area.y + 145, area.width - 720, 70), "Wähle links ein bereits platziertes Objekt aus, um Position, Drehung und Größe zu bearbeiten.", GUI.skin.label);
            return;
        }
        float step = 0.25f;
        // A comma is swapped for a dot so "0,5" parses as 0.5. A failed parse, including a null or
        // empty field, sets step to 0, so it is reset to 0.25.
        if (!float.TryParse((decoMoveStep ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out step)) step = 0.25f;
        // Any typed value is kept between 0.01 and 5, so "10" moves by 5.
        step = Mathf.Clamp(step, 0.01f, 5f);
        float px = area.x + 680;
        GUI.Label(new Rect(px, area.y + 122, 280, 24), selectedPlacement.DisplayName + " · #" + selectedPlacement.Id, GUI.skin.label);
        GUI.Label(new Rect(px, area.y + 150, 280, 22), "Pos " + selectedPlacement.X.ToString("0.00") + " / " + selectedPlacement.Y.ToString("0.00") + " / " + selectedPlacement.Z.ToString("0.00"), GUI.skin.label);
        GUI.Label(new Rect(px, area.y + 174, 280, 22), "Rot " + selectedPlacement.RotX.ToString("0") + " / " + selectedPlacement.RotY.ToString("0") + " / " + selectedPlacement.RotZ.ToString("0") + " · Größe " + selectedPlacement.Scale.ToString("0.00"), GUI.skin.label);
        GUI.Label(new Rect(px, area.y + 205, 62, 22), "Schritt:", GUI.skin.label);
        if (ManualButton(new Rect(px + 62, area.y + 198, 48, 30), "0.01")) decoMoveStep = "0.01";
        if (ManualButton(new Rect(px + 114, area.y + 198, 48, 30), "0.05")) decoMoveStep = "0.05";
        if (ManualButton(new Rect(px + 166, area.y + 198, 48, 30), "0.10")) decoMoveStep = "0.10";
        if (ManualButton(new Rect(px + 218, area.y + 198, 48, 30), "0.25")) decoMoveStep = "0.25";
        if (ManualButton(new Rect(px + 270, area.y + 198, 52, 30), "1.00")) decoMoveStep = "1.00";
        GUI.Label(new Rect(px, area.y + 226, 330, 18), "Aktiv: " + decoMoveStep + " m", GUI.skin.label);
        // Each axis button moves by the clamped step in one direction. The rotation buttons beside
        // them use a fixed increment of 15 per click, not the step.
        if (ManualButton(new Rect(px, area.y + 244, 75, 32), "X −")) PlayerDecorationManager.MoveSelected(-step, 0, 0);
        if (ManualButton(new Rect(px + 82, area.y + 244, 75, 32), "X +")) PlayerDecorationManager.MoveSelected(step, 0, 0);
        if (ManualButton(new Rect(px, area.y + 282, 75, 32), "Y −")) PlayerDecorationManager.MoveSelected(0, -step, 0);
        if (ManualButton(new Rect(px + 82, area.y + 282, 75, 32), "Y +")) PlayerDecorationManager.MoveSelected(0, step, 0);
        if (ManualButton(new Rect(px, area.y + 320, 75, 32), "Z −")) PlayerDecorationManager.MoveSelected(0, 0, -step);
        if (ManualButton(new Rect(px + 82, area.y + 320, 75, 32), "Z +")) PlayerDecorationManager.MoveSelected(0, 0, step);
        if (ManualButton(new Rect(px + 175, area.y + 244, 75, 32), "RX −")) PlayerDecorationManager.RotateSelected(-15, 0, 0);
        if (ManualButton(new Rect(px + 257, area.y + 244, 75, 32), "RX +")) PlayerDecorationManager.RotateSelected(15, 0, 0);
        if (ManualButton(new Rect(px + 175, area.y + 282, 75, 32), "RY −")) PlayerDecorationManager.RotateSelected(0, -15, 0);
        if (ManualButton(new Rect(px + 257, area.y + 282, 75, 32), "RY +")) PlayerDecorationManager.RotateSelected(0, 15, 0);
        if (ManualButton(new Rect(px + 175, area.y + 320, 75, 32), "RZ −")) PlayerDecorationManager.RotateSelected(0, 0, -15);
        if (ManualButton(new Rect(px + 257, area.y + 320, 75, 32), "RZ +")) PlayerDecorationManager.RotateSelected(0, 0, 15);
        // Scale changes by 0.1 per click. Any limit on the result is left to the manager.
        if (ManualButton(new Rect(px, area.y + 366, 102, 34), "Größe −")) PlayerDecorationManager.ScaleSelected(-0.1f);
        if (ManualButton(new Rect(px + 110, area.y + 366, 102, 34), "Größe +")) PlayerDecorationManager.ScaleSelected(0.1f);
        if (ManualButton(new Rect(px + 220, area.y + 366, 112, 34), "Auf Boden")) PlayerDecorationManager.GroundSelected();
        // Duplicate, reload and delete all act on the manager's current selection or state. This
        // panel keeps no copy of the placement.
        if (ManualButton(new Rect(px, area.y + 414, 102, 34), "Duplizieren")) PlayerDecorationManager.DuplicateSelected();
        if (ManualButton(new Rect(px + 110, area.y + 414, 102, 34), "Neu laden")) PlayerDecorationManager.QueueRefresh();
        if (ManualButton(new Rect(px + 220, area.y + 414, 112, 34), "Löschen")) PlayerDecorationManager.DeleteSelected();
        GUI.Label(new Rect(px, area.y + 466, 330, 70), "Jede Änderung wird sofort in Supabase gespeichert. Andere Spieler laden deine Platzierungen nicht und sehen sie daher nicht.", GUI.skin.label);
    }

    /// <summary>
    /// Admin catalog editor with two columns. The left column is a form that names, categorizes,
    /// scales and prices the object under the crosshair. The right column pages through the server
    /// catalog with enable toggles and a two-click delete.
    /// </summary>
    private static void DrawDeveloperDecoration(Rect area)
    {
        GUI.Label(new Rect(area.x + 28, area.y + 58, 360, 28), "🎨 Deko-Katalog verwalten", GUI.skin.label);
        // Leaving the mode returns at once, so nothing else is drawn in this pass.
        if (ManualButton(new Rect(area.x + area.width - 190, area.y + 54, 160, 34), "Zurück")) { developerDecorationMode = false; return; }

        // Uses the same comma-to-dot handling as the move step and returns the fallback when the
        // text does not parse.
        float ParseScale(string text, float fallback) { return float.TryParse((text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback; }

        float left = area.x + 22, top = area.y + 98, colW = 455, gap = 18;
        // The catalog column fills the remaining width but is never narrower than 360. Both
        // columns are at least 500 high.
        float catalogX = left + colW + gap, catalogWidth = Math.Max(360, area.width - (catalogX - area.x) - 22), h = Math.Max(500, area.height - 120);
        GUI.Box(new Rect(left, top, colW, h), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(left + 18, top + 16, colW - 36, 24), "1. Spielobjekt auswählen", GUI.skin.label);
        // The pick message goes into developerLoginMessage. The display name is copied only when
        // the manager reports a real target rather than its "kein Objekt gewählt" placeholder.
        if (ManualButton(new Rect(left + 18, top + 50, colW - 36, 38), "Objekt im Fadenkreuz wählen")) { developerLoginMessage = PlayerDecorationManager.AdminPickObjectInView(); if (PlayerDecorationManager.AdminTargetName != "kein Objekt gewählt") developerDecoDisplayName = PlayerDecorationManager.AdminTargetName; }
        var target = PlayerDecorationManager.AdminTargetName;
        GUI.Label(new Rect(left + 18, top + 96, colW - 36, 38), "Quelle: " + target, GUI.skin.label);
        // An empty name, or one still holding the placeholder, is refilled from the current source
        // on every draw.
        if (string.IsNullOrWhiteSpace(developerDecoDisplayName) || developerDecoDisplayName == "kein Objekt gewählt") developerDecoDisplayName = target;
        GUI.Label(new Rect(left + 18, top + 142, 120, 22), "Anzeigename", GUI.skin.label);
        GUI.Box(new Rect(left + 18, top + 166, colW - 36, 34), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(left + 28, top + 172, colW - 56, 22), string.IsNullOrWhiteSpace(developerDecoDisplayName) ? "–" : developerDecoDisplayName, GUI.skin.label);
        if (ManualButton(new Rect(left + 18, top + 206, colW - 36, 30), "Name erneut aus Quelle übernehmen")) developerDecoDisplayName = target;

        string[] categories = { "Allgemein", "Möbel", "Pflanzen", "Beleuchtung", "Technik", "Schilder", "Event", "Selten" };
        // An unknown or null category falls back to the first entry, so categoryIndex is always a valid
        // index.
        int categoryIndex = Array.IndexOf(categories, developerDecoCategory ?? "Allgemein"); if (categoryIndex < 0) categoryIndex = 0; developerDecoCategory = categories[categoryIndex];
        GUI.Label(new Rect(left + 18, top + 250, 120, 22), "Kategorie", GUI.skin.label);
        // Adding categories.Length keeps the modulo non-negative, so "<" on index 0 wraps to 7.
        if (ManualButton(new Rect(left + 18, top + 274, 48, 32), "<")) { categoryIndex = (categoryIndex - 1 + categories.Length) % categories.Length; developerDecoCategory = categories[categoryIndex]; }
        GUI.Box(new Rect(left + 72, top + 274, colW - 144, 32), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(left + 82, top + 280, colW - 164, 22), developerDecoCategory, GUI.skin.label);
        // Wraps forward, so ">" on index 7 returns to 0.
        if (ManualButton(new Rect(left + colW - 66, top + 274, 48, 32), ">")) { categoryIndex = (categoryIndex + 1) % categories.Length; developerDecoCategory = categories[categoryIndex]; }

        // Normalizes the three scales: unparsable text gets its fallback, min is capped at max,
        // and the default is clamped into [min, max]. For example, min 2, max 1 and default 5
        // become min 1, max 1 and default 1.
        float def = ParseScale(developerDecoDefaultScale, 1f), min = ParseScale(developerDecoMinScale, 0.25f), max = ParseScale(developerDecoMaxScale, 3f); if (min > max) min = max; def = Mathf.Clamp(def, min, max);
        // The normalized values are written back with two invariant decimals, so the fields always
        // hold clean "0.00" text for the next draw and for registration.
        developerDecoDefaultScale = def.ToString("0.00", CultureInfo.InvariantCulture); developerDecoMinScale = min.ToString("0.00", CultureInfo.InvariantCulture); developerDecoMaxScale = max.ToString("0.00", CultureInfo.InvariantCulture);
        GUI.Label(new Rect(left + 18, top + 320, colW - 36, 22), "2. Größenbereich", GUI.skin.label);
        GUI.Label(new Rect(left + 18, top + 348, 100, 22), "Min " + min.ToString("0.00"), GUI.skin.label);
        // Min never drops below 0.05 or rises above max. The buttons write only the text field,
        // and the labels update on the next draw because min, max and default were computed above.
        if (ManualButton(new Rect(left + 118, top + 344, 44, 30), "−")) developerDecoMinScale = Math.Max(0.05f, min - 0.05f).ToString("0.00", CultureInfo.InvariantCulture);
        if (ManualButton(new Rect(left + 166, top + 344, 44, 30), "+")) developerDecoMinScale = Math.Min(max, min + 0.05f).ToString("0.00", CultureInfo.InvariantCulture);
        GUI.Label(new Rect(left + 225, top + 348, 105, 22), "Std " + def.ToString("0.00"), GUI.skin.label);
        // The default steps by 0.05 but stays within the current [min, max].
        if (ManualButton(new Rect(left + 330, top + 344, 44, 30), "−")) developerDecoDefaultScale = Math.Max(min, def - 0.05f).ToString("0.00", CultureInfo.InvariantCulture);
        if (ManualButton(new Rect(left + 378, top + 344, 44, 30), "+")) developerDecoDefaultScale = Math.Min(max, def + 0.05f).ToString("0.00", CultureInfo.InvariantCulture);
        GUI.Label(new Rect(left + 18, top + 386, 100, 22), "Max " + max.ToString("0.00"), GUI.skin.label);
        // Max cannot go below min, and its ceiling is 20.
        if (ManualButton(new Rect(left + 118, top + 382, 44, 30), "−")) developerDecoMaxScale = Math.Max(min, max - 0.05f).ToString("0.00", CultureInfo.InvariantCulture);
        if (ManualButton(new Rect(left + 166, top + 382, 44, 30), "+")) developerDecoMaxScale = Math.Min(20f, max + 0.05f).ToString("0.00", CultureInfo.InvariantCulture);
        if (ManualButton(new Rect(left + 225, top + 382, 197, 30), "Standard: 0.25 / 1.00 / 3.00")) { developerDecoMinScale = "0.25"; developerDecoDefaultScale = "1.00"; developerDecoMaxScale = "3.00"; }

        // Unparsable or negative text becomes 0 DP.
        int dp = int.TryParse(developerDecoDpCost, out var dpParsed) ? Math.Max(0, dpParsed) : 0;
        GUI.Label(new Rect(left + 18, top + 430, 220, 22), "3. Freischaltkosten: " + dp.ToString("N0") + " DP", GUI.skin.label);
        // Price buttons keep the cost between 0 and 1,000,000. The adjusted value is stored back
        // as text right after.
        if (ManualButton(new Rect(left + 18, top + 456, 58, 30), "−1")) dp = Math.Max(0, dp - 1);
        if (ManualButton(new Rect(left + 82, top + 456, 58, 30), "+1")) dp = Math.Min(1000000, dp + 1);
        if (ManualButton(new Rect(left + 146, top + 456, 64, 30), "−100")) dp = Math.Max(0, dp - 100);
        if (ManualButton(new Rect(left + 216, top + 456, 64, 30), "+100")) dp = Math.Min(1000000, dp + 100);
        if (ManualButton(new Rect(left + 286, top + 456, 64, 30), "+500")) dp = Math.Min(1000000, dp + 500);
        if (ManualButton(new Rect(left + 356, top + 456, 66, 30), "0 DP")) dp = 0;
        developerDecoDpCost = dp.ToString();
        // A positive price resets the free-for-everyone flag before the toggle is drawn, so the
        // flag stays off while dp is above zero.
        if (dp > 0) developerDecoDefaultUnlocked = false;
        developerDecoDefaultUnlocked = ManualToggle(new Rect(left + 18, top + 496, colW - 36, 30), developerDecoDefaultUnlocked, dp > 0 ? "DP-Preis aktiv: Objekt ist NICHT kostenlos" : "Für alle Spieler sofort freigeschaltet");

        // Saving needs a real picked object. The placeholder name counts as no target.
        bool registerEnabled = !string.IsNullOrWhiteSpace(target) && target != "kein Objekt gewählt";
        // Scales are re-read from the normalized text fields. The price passed is dp as adjusted
        // by this draw's buttons.
        if (registerEnabled && ManualButton(new Rect(left + 18, top + 536, colW - 36, 40), "Im Deko-Katalog speichern")) PlayerDecorationManager.AdminRegisterTarget(developerDecoDisplayName, developerDecoCategory, ParseScale(developerDecoDefaultScale, 1f), ParseScale(developerDecoMinScale, .25f), ParseScale(developerDecoMaxScale, 3f), developerDecoDefaultUnlocked, dp);
        else if (!registerEnabled) GUI.Label(new Rect(left + 18, top + 540, colW - 36, 36), "Zuerst ein Objekt im Fadenkreuz auswählen.", GUI.skin.label);
        GUI.Label(new Rect(left + 18, top + 586, colW - 36, 54), PlayerDecorationManager.Status, GUI.skin.label);
        GUI.Box(new Rect(catalogX, top, catalogWidth, h), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(catalogX + 18, top + 16, catalogWidth - 210, 24), "Server-Katalog", GUI.skin.label);
        if (ManualButton(new Rect(catalogX + catalogWidth - 190, top + 10, 170, 34), "Katalog neu laden")) PlayerDecorationManager.AdminRefreshCatalog();
        // Snapshot of the admin catalog with nine rows per page. Nine items give (8) / 9 = 0, so
        // one page, and ten items give two pages.
        var items = PlayerDecorationManager.AdminCatalog.ToArray();
        int catalogPages = Math.Max(0, (items.Length - 1) / 9);
        developerDecoCatalogPage = Math.Clamp(developerDecoCatalogPage, 0, catalogPages);
        int baseIndex = developerDecoCatalogPage * 9;
        for (int row = 0; row < 9; row++)
        {
            int idx = baseIndex + row; if (idx >= items.Length) break;
            var item = items[idx]; float rowY = top + 58 + row * 48;
            GUI.Box(new Rect(catalogX + 16, rowY, catalogWidth - 32, 40), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(catalogX + 26, rowY + 8, Math.Max(140, catalogWidth - 285), 24), item.DisplayName + " · " + item.Category + " · Größe " + item.MinScale.ToString("0.00") + "–" + item.MaxScale.ToString("0.00"), GUI.skin.label);
            // Toggling an entry also cancels any pending delete confirmation, so a stray later
            // click cannot delete.
            if (ManualButton(new Rect(catalogX + catalogWidth - 235, rowY + 4, 115, 32), item.Enabled ? "Deaktivieren" : "Aktivieren")) { developerDecoDeleteConfirmId = 0; developerDecoDeleteConfirmName = ""; PlayerDecorationManager.AdminSetCatalogEnabled(item.Id, !item.Enabled); }
            // Delete takes two clicks. The first click arms it for this row's Id and remembers the
            // name. A second click on the same row deletes it and clears the state. Clicking
            // another row's delete moves the confirmation there. Id 0 stands for "nothing
            // pending", as the check below uses.
            var deleteConfirming = developerDecoDeleteConfirmId == item.Id;
            if (ManualButton(new Rect(catalogX + catalogWidth - 112, rowY + 4, 92, 32), deleteConfirming ? "SICHER?" : "Löschen")) { if (deleteConfirming) { PlayerDecorationManager.AdminDeleteCatalogItem(item.Id, item.DisplayName); developerDecoDeleteConfirmId = 0; developerDecoDeleteConfirmName = ""; } else { developerDecoDeleteConfirmId = item.Id; developerDecoDeleteConfirmName = item.DisplayName; } }
        }
        // The warning uses the name stored when the delete was armed, so it still shows after
        // paging away from that row.
        if (developerDecoDeleteConfirmId > 0) GUI.Label(new Rect(catalogX + 18, top + h - 82, catalogWidth - 36, 24), "⚠ Noch einmal 'SICHER?' drücken: " + developerDecoDeleteConfirmName + " wird dauerhaft gelöscht.", GUI.skin.label);
        // Pager sits 48 above the bottom of the column and clamps the page the same way as the
        // lists above.
        float pageY = top + h - 48;
        if (ManualButton(new Rect(catalogX + 18, pageY, 60, 32), "<")) developerDecoCatalogPage = Math.Max(0, developerDecoCatalogPage - 1);
        GUI.Label(new Rect(catalogX + 92, pageY + 6, 150, 22), "Seite " + (developerDecoCatalogPage + 1) + "/" + (catalogPages + 1) + " · " + items.Length + " Objekte", GUI.skin.label);
        if (ManualButton(new Rect(catalogX + 248, pageY, 60, 32), ">")) developerDecoCatalogPage = Math.Min(catalogPages, developerDecoCatalogPage + 1);
    }
}
