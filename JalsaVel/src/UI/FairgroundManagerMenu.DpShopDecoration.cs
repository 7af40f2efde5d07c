/*
 * Draws three panels of the fairground manager menu with Unity's immediate-mode GUI: a developer
 * panel for placing the player leaderboard board, the DP shop, and the decoration tab switcher,
 * plus helpers for editing ad-board text with an on-screen keyboard. Each call both draws its
 * panel and reacts to clicks in the same pass. Everything the panels must remember between calls
 * is kept in static fields of the partial class, such as the shop category and page, a pending
 * purchase key, the decoration tab and the ad-board drafts. All draft line edits that pass through
 * SetAdBoardDraftLine are capped at 44 characters.
 */
using System;
using System.Linq;
using UnityEngine;
using JalsaVel.Core;

namespace JalsaVel.UI;

internal static partial class FairgroundManagerMenu
{
    /// <summary>
    /// Developer panel for the leaderboard board. Every placement, move, rotate and delete call
    /// returns a string, which is stored in developerLoginMessage. The board manager's AdminStatus
    /// is shown at the bottom.
    /// </summary>
    private static void DrawDeveloperPlayerBoard(Rect area)
    {
        SectionTitle(area, "Developer · Spielertafel");
        if (ManualButton(new Rect(area.x + area.width - 190f, area.y + 16f, 160f, 34f), "Zurück")
        ) {
            // Leaving board mode and returning at once means the rest of the panel is not drawn in
            // this pass.
            developerPlayerBoardMode = false;
            return;
        }

        // The three metrics are read live from PlayerLeaderboardBoardManager each time the panel
        // is drawn.
        DrawMetric(area.x + 22f, area.y + 66f, 220f, "Tafel", PlayerLeaderboardBoardManager.BoardConfigured ? "AKTIV" : "nicht gesetzt");
        DrawMetric(area.x + 257f, area.y + 66f, 220f, "Szene", PlayerLeaderboardBoardManager.BoardScene);
        DrawMetric(area.x + 492f, area.y + 66f, 220f, "Spieler / Online", $"{PlayerLeaderboardBoardManager.TotalPlayerCount} / {PlayerLeaderboardBoardManager.OnlineCount}");

        GUI.Box(new Rect(area.x + 22f, area.y + 165f, area.width - 44f, 110f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 40f, area.y + 178f, area.width - 80f, 24f), "WIRTSCHAFTSMODUS GALRINIA · HALL OF FAME", GUI.skin.label);
        GUI.Label(new Rect(area.x + 40f, area.y + 208f, area.width - 80f, 35f), "Einmal platzieren und danach fein verschieben. Jede Änderung wird direkt serverweit gespeichert.", GUI.skin.label);
        if (ManualButton(new Rect(area.x + 40f, area.y + 238f, 230f, 32f), "Tafel HIER platzieren")
        ) {
            developerLoginMessage = PlayerLeaderboardBoardManager.AdminPlaceHere();
        }

        GUI.Box(new Rect(area.x + 22f, area.y + 292f, area.width - 44f, 235f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 40f, area.y + 304f, area.width - 80f, 24f), "Position fein einstellen · Schritt 0,25 m", GUI.skin.label);

        // Each arrow button makes one AdminMove call of 0.25 on a single axis. Up and down use the
        // second argument, left and right the first, and forward and back the third, so one click
        // moves the board one step.
        if (ManualButton(new Rect(area.x + 40f, area.y + 340f, 150f, 36f), "⬆ Hoch")
        ) {
            developerLoginMessage = PlayerLeaderboardBoardManager.AdminMove(0f, 0.25f, 0f);
        }
        if (ManualButton(new Rect(area.x + 205f, area.y + 340f, 150f, 36f), "⬇ Runter")
        ) {
            developerLoginMessage = PlayerLeaderboardBoardManager.AdminMove(0f, -0.25f, 0f);
        }
        if (ManualButton(new Rect(area.x + 40f, area.y + 386f, 150f, 36f), "← Links")
        ) {
            developerLoginMessage = PlayerLeaderboardBoardManager.AdminMove(-0.25f, 0f, 0f);
        }
        if (ManualButton(new Rect(area.x + 205f, area.y + 386f, 150f, 36f), "Rechts →")
        ) {
            developerLoginMessage = PlayerLeaderboardBoardManager.AdminMove(0.25f, 0f, 0f);
        }
        if (ManualButton(new Rect(area.x + 40f, area.y + 432f, 150f, 36f), "↑ Vor")
        ) {
            developerLoginMessage = PlayerLeaderboardBoardManager.AdminMove(0f, 0f, 0.25f);
        }
        if (ManualButton(new Rect(area.x + 205f, area.y + 432f, 150f, 36f), "↓ Zurück")
        ) {
            developerLoginMessage = PlayerLeaderboardBoardManager.AdminMove(0f, 0f, -0.25f);
        }

        GUI.Label(new Rect(area.x + 395f, area.y + 340f, 250f, 22f), "Ausrichtung · Schritt 15°", GUI.skin.label);
        if (ManualButton(new Rect(area.x + 395f, area.y + 370f, 150f, 36f), "↺ 15°")
        ) {
            // Negative angles go with the counter-clockwise label and positive ones with the
            // clockwise label, 15 degrees per click.
            developerLoginMessage = PlayerLeaderboardBoardManager.AdminRotate(-15f);
        }
        if (ManualButton(new Rect(area.x + 560f, area.y + 370f, 150f, 36f), "15° ↻")
        ) {
            developerLoginMessage = PlayerLeaderboardBoardManager.AdminRotate(15f);
        }
        if (ManualButton(new Rect(area.x + 395f, area.y + 432f, 150f, 36f), "Daten neu laden")
        ) {
            // Only queues a refresh and returns nothing here, so developerLoginMessage keeps its
            // previous text.
            PlayerLeaderboardBoardManager.QueueRefresh(false);
        }
        if (ManualButton(new Rect(area.x + 560f, area.y + 432f, 150f, 36f), "Tafel löschen")
        ) {
            developerLoginMessage = PlayerLeaderboardBoardManager.AdminDelete();
        }

        GUI.Box(new Rect(area.x + 22f, area.y + 545f, area.width - 44f, 72f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 40f, area.y + 557f, area.width - 80f, 24f), PlayerLeaderboardBoardManager.AdminStatus, GUI.skin.label);
        GUI.Label(new Rect(area.x + 40f, area.y + 584f, area.width - 80f, 20f), "Position bleibt dauerhaft gespeichert · 10 Infoseiten wechseln automatisch alle 60 Sekunden.", GUI.skin.label);
    }

    /// <summary>
    /// The DP shop has a category column on the left and a list of items on the right, five items
    /// per page. "Deko" lists priced items from PlayerDecorationManager's catalog. Every other
    /// category lists DpShopManager.Items whose Category matches exactly.
    /// </summary>
    private static void DrawDpShop(Rect area)
    {
        SectionTitle(area, "DP-Shop · kosmetische Inhalte");
        GUI.Label(new Rect(area.x + 24f, area.y + 50f, area.width - 260f, 24f), $"{DpShopManager.Status} · Kontostand: {OnlineManager.LoyaltyPoints:N0} DP", GUI.skin.label);
        GUI.Label(new Rect(area.x + 24f, area.y + 72f, area.width - 260f, 20f), "Aktiv: Theme " + DpShopManager.ActiveMenuTheme + " · Rahmen " + DpShopManager.ActiveProfileFrame, GUI.skin.label);
        if (ManualButton(new Rect(area.x + area.width - 220f, area.y + 44f, 196f, 34f), "Shop neu laden"))
            DpShopManager.QueueRefresh(false);

        // These labels also serve as filter keys. They are compared ordinally with item.Category,
        // so a label that differs from the data's category text shows an empty list.
        var categories = new[] { "Werbeschilder", "Deko", "Profil", "Menü", "Titel" };
        // Clamps the stored index so it cannot point past the array, for example if it held a
        // stale value.
        dpShopCategoryIndex = Math.Clamp(dpShopCategoryIndex, 0, categories.Length - 1);
        Rect categoryRect = new(area.x + 20f, area.y + 104f, 230f, area.height - 124f);
        Rect shopRect = new(area.x + 262f, area.y + 104f, area.width - 282f, area.height - 124f);
        GUI.Box(categoryRect, GUIContent.none, GUI.skin.box);
        GUI.Box(shopRect, GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(categoryRect.x + 14f, categoryRect.y + 12f, categoryRect.width - 28f, 22f), "KATEGORIEN", GUI.skin.label);
        for (int i = 0; i < categories.Length; i++)
        {
            string prefix = i == dpShopCategoryIndex ? "▶ " : "";
            if (ManualButton(new Rect(categoryRect.x + 12f, categoryRect.y + 44f + i * 48f, categoryRect.width - 24f, 38f), prefix + categories[i]))
            {
                // Changing category resets the page and clears any pending "SICHER?" confirmation,
                // so a half-finished purchase does not carry over.
                dpShopCategoryIndex = i;
                dpShopPage = 0;
                dpShopConfirmKey = "";
            }
        }
        GUI.Label(new Rect(categoryRect.x + 14f, categoryRect.y + 260f, categoryRect.width - 28f, 80f), "Alle Shop-Inhalte sind kosmetisch.\nKeine Einnahmen-, Besucher- oder Gameplay-Vorteile.", GUI.skin.label);

        if (categories[dpShopCategoryIndex] == "Deko")
        {
            // Only catalog entries with a positive DP cost are sold. Sorting by category and then
            // by name keeps the order stable from one pass to the next, so pages keep their
            // content.
            var decoItems = PlayerDecorationManager.Catalog.Where(x => x.UnlockDpCost > 0).OrderBy(x => x.Category).ThenBy(x => x.DisplayName).ToArray();
            // This gives the index of the last page, not the number of pages. With 11 items,
            // (11-1)/5 = 2, so pages 0 to 2 exist and the label shows "Seite 1/3". With 0 items,
            // (-1)/5 truncates to 0, so the label shows "Seite 1/1".
            int decoPages = Math.Max(0, (decoItems.Length - 1) / 5);
            // Re-clamps the page in case the list has shrunk since the page was chosen.
            dpShopPage = Math.Clamp(dpShopPage, 0, decoPages);
            int start = dpShopPage * 5;
            GUI.Label(new Rect(shopRect.x + 16f, shopRect.y + 12f, shopRect.width - 32f, 24f), $"DEKO · {decoItems.Length} DP-OBJEKTE", GUI.skin.label);
            if (decoItems.Length == 0)
                GUI.Label(new Rect(shopRect.x + 18f, shopRect.y + 54f, shopRect.width - 36f, 70f), "Aktuell sind keine Deko-Objekte mit DP-Preis im Katalog registriert.\nDer Admin kann vorhandene Spielobjekte weiterhin im Deko-Katalog mit DP-Preis freischalten.", GUI.skin.label);
            // Draws at most five rows and stops early on the last, partly filled page.
            for (int n = 0; n < 5; n++)
            {
                int index = start + n;
                if (index >= decoItems.Length) break;
                var d = decoItems[index];
                // Rows are 96 px tall and spaced 106 px apart, leaving a 10 px gap between them.
                Rect row = new(shopRect.x + 14f, shopRect.y + 46f + n * 106f, shopRect.width - 28f, 96f);
                GUI.Box(row, GUIContent.none, GUI.skin.box);
                GUI.Label(new Rect(row.x + 14f, row.y + 10f, row.width - 240f, 22f), d.DisplayName + " · " + d.Category, GUI.skin.label);
                GUI.Label(new Rect(row.x + 14f, row.y + 36f, row.width - 240f, 36f), $"Persönliches Deko-Objekt · Größe {d.MinScale:0.00}–{d.MaxScale:0.00}", GUI.skin.label);
                GUI.Label(new Rect(row.x + row.width - 210f, row.y + 12f, 90f, 22f), d.Unlocked ? "BESITZT" : $"{d.UnlockDpCost:N0} DP", GUI.skin.label);
                if (!d.Unlocked)
                {
                    // Deko items are unlocked on a single click, with no confirmation step. The
                    // third argument to ManualButton is whether the player's points cover the
                    // cost.
                    if (ManualButton(new Rect(row.x + row.width - 112f, row.y + 10f, 98f, 34f), "Kaufen", OnlineManager.LoyaltyPoints >= d.UnlockDpCost))
                        PlayerDecorationManager.UnlockCatalogItem(d.Id);
                }
                else GUI.Label(new Rect(row.x + row.width - 112f, row.y + 17f, 98f, 22f), "✓ FREI", GUI.skin.label);
            }
            // The previous and next buttons step one page at a time and stay within 0 to
            // decoPages.
            if (ManualButton(new Rect(shopRect.x + 14f, shopRect.y + shopRect.height - 40f, 62f, 28f), "<")) dpShopPage = Math.Max(0, dpShopPage - 1);
            GUI.Label(new Rect(shopRect.x + 88f, shopRect.y + shopRect.height - 35f, 100f, 20f), $"Seite {dpShopPage + 1}/{decoPages + 1}", GUI.skin.label);
            if (ManualButton(new Rect(shopRect.x + shopRect.width - 76f, shopRect.y + shopRect.height - 40f, 62f, 28f), ">")) dpShopPage = Math.Min(decoPages, dpShopPage + 1);
            // Returning here keeps the generic item list below from also being drawn over the Deko
            // list.
            return;
        }
        var items = DpShopManager.Items.Where(x => string.Equals(x.Category, categories[dpShopCategoryIndex], StringComparison.Ordinal)).ToArray();
        // Uses the same last-page formula as the Deko branch.
        int totalPages = Math.Max(0, (items.Length - 1) / 5);
        dpShopPage = Math.Clamp(dpShopPage, 0, totalPages);
        int startIndex = dpShopPage * 5;
        GUI.Label(new Rect(shopRect.x + 16f, shopRect.y + 12f, shopRect.width - 32f, 24f), categories[dpShopCategoryIndex].ToUpperInvariant(), GUI.skin.label);

        for (int n = 0; n < 5; n++)
        {
            int index = startIndex + n;
            if (index >= items.Length) break;
            var item = items[index];
            bool owned = DpShopManager.Owns(item.Key);
            // An item counts as active when its key matches the active design, frame or theme for
            // its category, ignoring case. Titles are the exception: they compare the active title
            // text with TitleText(item.Key) instead of the key.
            bool active = (item.Category == "Werbeschilder" && string.Equals(DpShopManager.ActiveSignDesign, item.Key, StringComparison.OrdinalIgnoreCase))
                || (item.Category == "Profil" && string.Equals(DpShopManager.ActiveProfileFrame, item.Key, StringComparison.OrdinalIgnoreCase))
                || (item.Category == "Menü" && string.Equals(DpShopManager.ActiveMenuTheme, item.Key, StringComparison.OrdinalIgnoreCase))
                || (item.Category == "Titel" && string.Equals(DpShopManager.ActiveShopTitle, DpShopManager.TitleText(item.Key), StringComparison.OrdinalIgnoreCase));
            Rect row = new(shopRect.x + 14f, shopRect.y + 46f + n * 106f, shopRect.width - 28f, 96f);
            GUI.Box(row, GUIContent.none, GUI.skin.box);
            // The colour is saved and restored so the accent tint affects only the item's name
            // label.
            var oldColor = GUI.color;
            GUI.color = active ? ActiveThemeAccent() : Color.white;
            GUI.Label(new Rect(row.x + 14f, row.y + 10f, row.width - 240f, 22f), (active ? "● " : "") + item.Name, GUI.skin.label);
            GUI.color = oldColor;
            GUI.Label(new Rect(row.x + 14f, row.y + 35f, row.width - 240f, 36f), item.Description, GUI.skin.label);
            string priceText = owned ? "BESITZT" : $"{item.Price:N0} DP";
            GUI.Label(new Rect(row.x + row.width - 210f, row.y + 12f, 90f, 22f), priceText, GUI.skin.label);
            if (owned)
            {
                Rect activate = new(row.x + row.width - 112f, row.y + 10f, 98f, 34f);
                if (active)
                {
                    // An active item gets a green-tinted box with a "✓ AKTIV" label in place of a
                    // button. GUI.color is restored afterwards so the next row is not tinted.
                    var old = GUI.color; GUI.color = new Color(0.62f, 1f, 0.68f, 1f); GUI.Box(activate, GUIContent.none, GUI.skin.box); GUI.color = Color.white; GUI.Label(new Rect(activate.x + 8f, activate.y + 5f, activate.width - 16f, 22f), "✓ AKTIV", GUI.skin.label); GUI.color = old;
                }
                else if (ManualButton(activate, "Aktivieren"))
                    DpShopManager.Activate(item.Key);
            }
            else
            {
                // Buying takes two clicks. The first click stores the key and turns the button
                // into "SICHER?". A second click on the same item calls Buy and clears the key.
                // Clicking another item's button moves the confirmation to that item.
                bool confirm = string.Equals(dpShopConfirmKey, item.Key, StringComparison.OrdinalIgnoreCase);
                string button = confirm ? "SICHER?" : "Kaufen";
                if (ManualButton(new Rect(row.x + row.width - 112f, row.y + 10f, 98f, 34f), button, OnlineManager.LoyaltyPoints >= item.Price))
                {
                    if (confirm) { DpShopManager.Buy(item.Key); dpShopConfirmKey = ""; }
                    else dpShopConfirmKey = item.Key;
                }
            }
            if (item.Category == "Werbeschilder")
            {
                // Replace removes every "sign_" in the key, not just a leading one. For example,
                // "sign_07" becomes "07".
                string id = item.Key.Replace("sign_", "");
                GUI.Label(new Rect(row.x + row.width - 210f, row.y + 56f, 196f, 24f), "Design-ID: " + id, GUI.skin.label);
            }
        }

        // Uses the same page controls as the Deko branch, bounded by totalPages.
        if (ManualButton(new Rect(shopRect.x + 14f, shopRect.y + shopRect.height - 40f, 62f, 28f), "<")) dpShopPage = Math.Max(0, dpShopPage - 1);
        GUI.Label(new Rect(shopRect.x + 88f, shopRect.y + shopRect.height - 35f, 100f, 20f), $"Seite {dpShopPage + 1}/{totalPages + 1}", GUI.skin.label);
        if (ManualButton(new Rect(shopRect.x + shopRect.width - 76f, shopRect.y + shopRect.height - 40f, 62f, 28f), ">")) dpShopPage = Math.Min(totalPages, dpShopPage + 1);
    }

    /// <summary>
    /// Switches between the decoration builder and the ad-board editor. A "●" marks the current
    /// tab. The chosen view is drawn in the area below the 62 px header.
    /// </summary>
    private static void DrawDecoration(Rect area)
    {
        Rect top = new(area.x + 22f, area.y + 16f, area.width - 44f, 38f);
        GUI.Box(top, GUIContent.none, GUI.skin.box);
        if (ManualButton(new Rect(top.x + 8f, top.y + 4f, 190f, 30f), decoAdBoardMode ? "Deko-Baumodus" : "● Deko-Baumodus")) decoAdBoardMode = false;
        if (ManualButton(new Rect(top.x + 208f, top.y + 4f, 210f, 30f), decoAdBoardMode ? "● Werbeschilder" : "Werbeschilder")) decoAdBoardMode = true;
        var content = new Rect(area.x, area.y + 62f, area.width, area.height - 62f);
        if (decoAdBoardMode) DrawAdBoards(content); else DrawDecorationBuilder(content);
    }

    /// <summary>
    /// Selects the board and copies its fields into the edit drafts. If no board ends up selected,
    /// the drafts fall back to "company" mode, empty lines and active. Null fields become "company"
    /// or "". Lines are copied directly, so they are not cut to 44 characters here.
    /// </summary>
    private static void LoadAdBoardDraft(long boardId)
    {
        PlayerAdBoardManager.Select(boardId);
        var board = PlayerAdBoardManager.Selected;
        if (board == null)
        {
            adBoardModeDraft = "company"; adBoardLine1Draft = ""; adBoardLine2Draft = ""; adBoardLine3Draft = ""; adBoardRideDraft = ""; adBoardActiveDraft = true;
        }
        else
        {
            adBoardModeDraft = board.Mode ?? "company"; adBoardLine1Draft = board.Line1 ?? ""; adBoardLine2Draft = board.Line2 ?? ""; adBoardLine3Draft = board.Line3 ?? ""; adBoardRideDraft = board.RideName ?? ""; adBoardActiveDraft = board.Active;
        }
        adBoardKeyboardLine = 1;
        adBoardDeleteConfirm = false;
    }

    private static string GetAdBoardDraftLine(int line)
    {
        return line switch
        {
            1 => adBoardLine1Draft,
            2 => adBoardLine2Draft,
            _ => adBoardLine3Draft
        };
    }

    private static void SetAdBoardDraftLine(int line, string value)
    {
        // A null value becomes empty, and anything longer is cut to its first 44 characters.
        value ??= "";
        if (value.Length > 44) value = value.Substring(0, 44);
        switch (line)
        {
            case 1: adBoardLine1Draft = value; break;
            case 2: adBoardLine2Draft = value; break;
            default: adBoardLine3Draft = value; break;
        }
    }

    /// <summary>
    /// Appends only while the line is shorter than 44 characters. Anything longer than a single
    /// character is still trimmed by SetAdBoardDraftLine.
    /// </summary>
    private static void AppendAdBoardKeyboard(string value)
    {
        var current = GetAdBoardDraftLine(adBoardKeyboardLine);
        if (current.Length < 44) SetAdBoardDraftLine(adBoardKeyboardLine, current + value);
    }

    private static void BackspaceAdBoardKeyboard()
    {
        var current = GetAdBoardDraftLine(adBoardKeyboardLine);
        // Removes the last UTF-16 character and does nothing on an empty line.
        if (current.Length > 0) SetAdBoardDraftLine(adBoardKeyboardLine, current.Substring(0, current.Length - 1));
    }

    /// <summary>
    /// Lays out the keys in a grid of 10 columns. The 50 keys fill exactly five rows.
    /// </summary>
    private static void DrawAdBoardKeyboard(Rect area)
    {
        string[] keys = { "A","B","C","D","E","F","G","H","I","J","K","L","M","N","O","P","Q","R","S","T","U","V","W","X","Y","Z","Ä","Ö","Ü","ß","0","1","2","3","4","5","6","7","8","9","-",".",",","!","?","€","&","+","/","'" };
        float gap = 4f;
        // The nine gaps are subtracted before dividing by 10. For example, an area 400 px wide
        // gives keys (400 - 36) / 10 = 36.4 px wide.
        float w = (area.width - gap * 9f) / 10f;
        float h = 27f;
        for (int i = 0; i < keys.Length; i++)
        {
            int row = i / 10;
            int col = i % 10;
            Rect r = new(area.x + col * (w + gap), area.y + row * (h + gap), w, h);
            if (ManualButton(r, keys[i])) AppendAdBoardKeyboard(keys[i]);
        }

        // The control row sits below the five key rows: 5 × (27 + 4) + 2 = 157 px below area.y.
        // More than 50 keys would add a sixth row that overlaps it.
        float bottom = area.y + 5f * (h + gap) + 2f;
        if (ManualButton(new Rect(area.x, bottom, 100f, 29f), "LEER")) AppendAdBoardKeyboard(" ");
        if (ManualButton(new Rect(area.x + 108f, bottom, 100f, 29f), "⌫")) BackspaceAdBoardKeyboard();
        // Clears only the line currently selected for keyboard input.
        if (ManualButton(new Rect(area.x + 216f, bottom, 110f, 29f), "ZEILE LEER")) SetAdBoardDraftLine(adBoardKeyboardLine, "");
    }
}
