/*
 * Draws the ad-board tab of the fairground manager menu as immediate-mode GUI, rebuilt on every
 * GUI pass. It shows a header with a purchase button, then three columns: a paged list of the
 * player's boards in the current scene, placement controls for the selected board, and a content
 * editor. All board data is re-read from Core.PlayerAdBoardManager each pass, so purchases, moves
 * and deletions appear on the next pass without local caching. Placement buttons and the design
 * arrows call the manager at once. Mode, text lines, ride and active flag only change static draft
 * fields shared across the partial class, and reach the manager when "Inhalt speichern" is
 * pressed.
 */
using System;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JalsaVel.UI;

internal static partial class FairgroundManagerMenu
{
    private static void DrawAdBoards(Rect area)
    {
        SectionTitle(area, "Persönliche Werbeschilder");
        GUI.Label(new Rect(area.x + 24f, area.y + 50f, area.width - 260f, 24f), Core.PlayerAdBoardManager.Status + " · kleine Live-Tafel nur für dich sichtbar", GUI.skin.label);

        var buyButton = new Rect(area.x + area.width - 225f, area.y + 44f, 200f, 36f);
        if (ManualButton(buyButton, $"Werbeschild kaufen · {Core.PlayerAdBoardManager.PurchasePrice:N0} €", true)) Core.PlayerAdBoardManager.BuyAndPlace();

        // The sequence is copied to an array once per pass, so the count, the paging maths and the
        // indexing below all see the same list.
        var boards = Core.PlayerAdBoardManager.BoardsForScene.ToArray();
        float contentY = area.y + 88f;
        var listBox = new Rect(area.x + 20f, contentY, 260f, area.height - 108f);
        var infoBox = new Rect(area.x + 292f, contentY, 300f, area.height - 108f);
        var editorBox = new Rect(area.x + 604f, contentY, area.width - 624f, area.height - 108f);
        GUI.Box(listBox, GUIContent.none, GUI.skin.box);
        GUI.Box(infoBox, GUIContent.none, GUI.skin.box);
        GUI.Box(editorBox, GUIContent.none, GUI.skin.box);

        var title = new Rect(listBox.x + 12f, listBox.y + 10f, listBox.width - 24f, 22f);
        GUI.Label(title, $"Meine Schilder · {boards.Length}", GUI.skin.label);
        const int perPage = 8;
        // Integer division truncates toward zero. With 0 boards, (0 - 1) / 8 is 0, so there is one
        // empty page. With 8 boards, 7 / 8 is 0, so there is one page. With 9 boards, 8 / 8 is 1,
        // so there are two pages.
        var maxPage = Math.Max(0, (boards.Length - 1) / perPage);
        // Re-clamping each pass keeps the page valid after deletions or a scene change shrink the
        // list.
        adBoardListPage = Math.Clamp(adBoardListPage, 0, maxPage);
        int start = adBoardListPage * perPage;
        for (int row = 0; row < perPage; row++)
        {
            int index = start + row;
            if (index >= boards.Length) break;
            var board = boards[index];
            var lines = Core.PlayerAdBoardManager.ResolveLines(board);
            // A board whose resolved first line is blank is listed by its id instead, so every row
            // has a readable label.
            string label = string.IsNullOrWhiteSpace(lines[0]) ? "Werbeschild #" + board.Id : lines[0];
            // The ▶ marker follows the manager's SelectedId, not the clicked row, so it moves only
            // once the selection actually changes.
            string prefix = board.Id == Core.PlayerAdBoardManager.SelectedId ? "▶ " : "";
            // Rows are 35 px tall on a 43 px pitch, so eight rows fit under the title. Clicking a
            // row hands its id to LoadAdBoardDraft.
            if (ManualButton(new Rect(listBox.x + 10f, listBox.y + 40f + row * 43f, listBox.width - 20f, 35f), prefix + label, true))
                LoadAdBoardDraft(board.Id);
        }
        // The page arrows clamp at the first and last page rather than wrapping around.
        if (ManualButton(new Rect(listBox.x + 10f, listBox.y + listBox.height - 40f, 55f, 28f), "<", true)) adBoardListPage = Math.Max(0, adBoardListPage - 1);
        GUI.Label(new Rect(listBox.x + 76f, listBox.y + listBox.height - 35f, 100f, 20f), $"{adBoardListPage + 1}/{maxPage + 1}", GUI.skin.label);
        if (ManualButton(new Rect(listBox.x + listBox.width - 65f, listBox.y + listBox.height - 40f, 55f, 28f), ">", true)) adBoardListPage = Math.Min(maxPage, adBoardListPage + 1);

        var selected = Core.PlayerAdBoardManager.Selected;
        // Without a selection only hint texts are drawn, and the method returns before any control
        // that would need a board id.
        if (selected == null)
        {
            GUI.Label(new Rect(infoBox.x + 16f, infoBox.y + 24f, infoBox.width - 32f, 90f), "Kaufe oben ein Werbeschild. Es wird direkt etwa 2 Meter vor dir platziert und anschließend automatisch ausgewählt.", GUI.skin.label);
            GUI.Label(new Rect(editorBox.x + 16f, editorBox.y + 24f, editorBox.width - 32f, 90f), "Danach kannst du Position, Drehung, Größe und Inhalt hier bearbeiten.", GUI.skin.label);
            return;
        }

        GUI.Label(new Rect(infoBox.x + 14f, infoBox.y + 10f, infoBox.width - 28f, 22f), $"Position · Schild #{selected.Id}", GUI.skin.label);
        GUI.Label(new Rect(infoBox.x + 14f, infoBox.y + 38f, infoBox.width - 28f, 20f), $"X {selected.X:0.00} · Y {selected.Y:0.00} · Z {selected.Z:0.00}", GUI.skin.label);
        GUI.Label(new Rect(infoBox.x + 14f, infoBox.y + 60f, infoBox.width - 28f, 20f), $"Drehung {selected.Yaw:0}° · Größe {selected.Scale:0.00}", GUI.skin.label);

        float moveY = infoBox.y + 96f;
        GUI.Label(new Rect(infoBox.x + 14f, moveY, infoBox.width - 28f, 20f), "Bewegen", GUI.skin.label);
        moveY += 28f;
        // Horizontal steps are 0.1 on the X and Z arguments and vertical steps are 0.05 on Y. The
        // manager decides how those offsets map into the world.
        if (ManualButton(new Rect(infoBox.x + 14f, moveY, 82f, 32f), "← Links", true)) Core.PlayerAdBoardManager.MoveSelected(-0.1f, 0f, 0f);
        if (ManualButton(new Rect(infoBox.x + 104f, moveY, 82f, 32f), "Rechts →", true)) Core.PlayerAdBoardManager.MoveSelected(0.1f, 0f, 0f);
        if (ManualButton(new Rect(infoBox.x + 194f, moveY, 82f, 32f), "↑ Vor", true)) Core.PlayerAdBoardManager.MoveSelected(0f, 0f, 0.1f);
        moveY += 40f;
        if (ManualButton(new Rect(infoBox.x + 14f, moveY, 82f, 32f), "↓ Zurück", true)) Core.PlayerAdBoardManager.MoveSelected(0f, 0f, -0.1f);
        if (ManualButton(new Rect(infoBox.x + 104f, moveY, 82f, 32f), "Y +", true)) Core.PlayerAdBoardManager.MoveSelected(0f, 0.05f, 0f);
        if (ManualButton(new Rect(infoBox.x + 194f, moveY, 82f, 32f), "Y −", true)) Core.PlayerAdBoardManager.MoveSelected(0f, -0.05f, 0f);
        moveY += 50f;
        GUI.Label(new Rect(infoBox.x + 14f, moveY, infoBox.width - 28f, 20f), "Drehung / Größe", GUI.skin.label);
        moveY += 28f;
        // Rotation changes in 5° steps and size in 0.05 steps. "Boden" delegates grounding of the
        // board entirely to the manager.
        if (ManualButton(new Rect(infoBox.x + 14f, moveY, 82f, 32f), "↺ 5°", true)) Core.PlayerAdBoardManager.RotateSelected(-5f);
        if (ManualButton(new Rect(infoBox.x + 104f, moveY, 82f, 32f), "5° ↻", true)) Core.PlayerAdBoardManager.RotateSelected(5f);
        if (ManualButton(new Rect(infoBox.x + 194f, moveY, 82f, 32f), "Boden", true)) Core.PlayerAdBoardManager.GroundSelected();
        moveY += 40f;
        if (ManualButton(new Rect(infoBox.x + 14f, moveY, 126f, 32f), "Größe −", true)) Core.PlayerAdBoardManager.ScaleSelected(-0.05f);
        if (ManualButton(new Rect(infoBox.x + 150f, moveY, 126f, 32f), "Größe +", true)) Core.PlayerAdBoardManager.ScaleSelected(0.05f);
        moveY += 52f;
        GUI.Label(new Rect(infoBox.x + 14f, moveY, infoBox.width - 28f, 50f), "Jede Positionsänderung wird automatisch gespeichert.", GUI.skin.label);

        GUI.Label(new Rect(editorBox.x + 14f, editorBox.y + 10f, editorBox.width - 28f, 22f), "Schildinhalt", GUI.skin.label);
        // designIds and designLabels are parallel arrays, so the same index gives the stored id
        // and its display label.
        var designIds = new[] { "standard", "price", "portrait", "wide", "arrow", "led", "neon", "logo" };
        var designLabels = new[] { "Standard", "Preistafel", "Hochformat", "Breite Werbetafel", "Pfeilschild", "LED-Tafel", "Leuchtreklame", "Firmenlogo-Tafel" };
        // Index 0 ("standard") is always included and the others only when DpShopManager.Owns
        // reports "sign_" plus the id. The result is never empty and always starts with 0.
        var ownedDesignIndices = Enumerable.Range(0, designIds.Length)
            .Where(i => i == 0 || Core.DpShopManager.Owns("sign_" + designIds[i]))
            .ToArray();
        // The match ignores case. A design id not in the list falls back to index 0.
        int currentDesign = Array.FindIndex(designIds, x => string.Equals(x, selected.Design, StringComparison.OrdinalIgnoreCase));
        if (currentDesign < 0) currentDesign = 0;
        // If the board's design is not owned, position 0 (standard) is shown, but the stored
        // design stays unchanged until an arrow is pressed.
        int designPosition = Array.IndexOf(ownedDesignIndices, currentDesign);
        if (designPosition < 0) designPosition = 0;
        float designY = editorBox.y + 42f;
        GUI.Label(new Rect(editorBox.x + 14f, designY + 5f, 64f, 20f), "Design:", GUI.skin.label);
        if (ManualButton(new Rect(editorBox.x + 76f, designY, 42f, 30f), "<", true) && ownedDesignIndices.Length > 0)
        {
            // Wraps backwards through owned designs only. For owned indices [0, 3, 5] at position
            // 0, (0 - 1 + 3) % 3 = 2, which selects index 5, "neon". The manager is updated
            // immediately, not on save.
            designPosition = (designPosition - 1 + ownedDesignIndices.Length) % ownedDesignIndices.Length;
            Core.PlayerAdBoardManager.SetDesign(selected.Id, designIds[ownedDesignIndices[designPosition]]);
        }
        GUI.Box(new Rect(editorBox.x + 124f, designY, Math.Max(120f, editorBox.width - 238f), 30f), GUIContent.none, GUI.skin.box);
        // The clamp keeps the label lookup inside the owned array even if the position were out of
        // range.
        GUI.Label(new Rect(editorBox.x + 136f, designY + 5f, Math.Max(100f, editorBox.width - 262f), 20f), designLabels[ownedDesignIndices[Math.Clamp(designPosition, 0, Math.Max(0, ownedDesignIndices.Length - 1))]], GUI.skin.label);
        if (ManualButton(new Rect(editorBox.x + editorBox.width - 108f, designY, 42f, 30f), ">", true) && ownedDesignIndices.Length > 0)
        {
            designPosition = (designPosition + 1) % ownedDesignIndices.Length;
            Core.PlayerAdBoardManager.SetDesign(selected.Id, designIds[ownedDesignIndices[designPosition]]);
        }
        // Switches the menu to the shop tab, where further sign designs can be bought.
        if (ManualButton(new Rect(editorBox.x + editorBox.width - 60f, designY, 46f, 30f), "Shop", true)) activeTab = Tab.DpShop;

        var modes = new[] { "custom", "company", "ride", "event", "place" };
        var modeLabels = new[] { "Eigener Text", "Firmenwerbung", "Fahrgeschäft + Preis", "Aktuelles Event", "Aktueller Platz" };
        // Unlike the design lookup, this match is case-sensitive. An unrecognised draft mode falls
        // back to "custom".
        int modeIndex = Array.IndexOf(modes, adBoardModeDraft);
        if (modeIndex < 0) modeIndex = 0;
        float modeY = editorBox.y + 82f;
        if (ManualButton(new Rect(editorBox.x + 14f, modeY, 45f, 30f), "<", true)) modeIndex = (modeIndex - 1 + modes.Length) % modes.Length;
        GUI.Box(new Rect(editorBox.x + 66f, modeY, Math.Max(150f, editorBox.width - 132f), 30f), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(editorBox.x + 78f, modeY + 5f, Math.Max(130f, editorBox.width - 154f), 20f), modeLabels[modeIndex], GUI.skin.label);
        if (ManualButton(new Rect(editorBox.x + editorBox.width - 59f, modeY, 45f, 30f), ">", true)) modeIndex = (modeIndex + 1) % modes.Length;
        // Writing the mode back every pass normalises the draft to a known mode even when no arrow
        // was pressed.
        adBoardModeDraft = modes[modeIndex];
        modeY += 42f;

        if (adBoardModeDraft == "ride")
        {
            var rides = Core.RideOwnershipManager.GetOwnedRideNames().ToArray();
            if (rides.Length > 0)
            {
                // The clamp runs first so a shrinking ride list cannot leave the index out of
                // range. A draft name that matches a ride, ignoring case, then overrides the
                // index. For example, rides [A, B, C] with draft "b" gives index 1.
                adBoardRideIndex = Math.Clamp(adBoardRideIndex, 0, rides.Length - 1);
                int found = Array.FindIndex(rides, x => string.Equals(x, adBoardRideDraft, StringComparison.OrdinalIgnoreCase));
                if (found >= 0) adBoardRideIndex = found;
                if (ManualButton(new Rect(editorBox.x + 14f, modeY, 45f, 30f), "<", true)) adBoardRideIndex = (adBoardRideIndex - 1 + rides.Length) % rides.Length;
                GUI.Box(new Rect(editorBox.x + 66f, modeY, Math.Max(150f, editorBox.width - 132f), 30f), GUIContent.none, GUI.skin.box);
                GUI.Label(new Rect(editorBox.x + 78f, modeY + 5f, Math.Max(130f, editorBox.width - 154f), 20f), rides[adBoardRideIndex], GUI.skin.label);
                if (ManualButton(new Rect(editorBox.x + editorBox.width - 59f, modeY, 45f, 30f), ">", true)) adBoardRideIndex = (adBoardRideIndex + 1) % rides.Length;
                // Storing the chosen name in the draft makes the next pass snap back to the same
                // ride even if the list order changes.
                adBoardRideDraft = rides[adBoardRideIndex];
            }
            else GUI.Label(new Rect(editorBox.x + 14f, modeY, editorBox.width - 28f, 30f), "Kein eigenes Fahrgeschäft erkannt.", GUI.skin.label);
            modeY += 40f;
        }

        // The preview resolves a temporary board built from the drafts instead of the saved board,
        // so it reflects unsaved edits. The design is not copied into it.
        var preview = Core.PlayerAdBoardManager.ResolveLines(new Core.PlayerAdBoardManager.AdBoard
        {
            Id = selected.Id,
            Scene = selected.Scene,
            Mode = adBoardModeDraft,
            Line1 = adBoardLine1Draft,
            Line2 = adBoardLine2Draft,
            Line3 = adBoardLine3Draft,
            RideName = adBoardRideDraft,
            Active = adBoardActiveDraft
        });
        // Custom mode replaces the preview with three editable line buttons and the on-screen
        // keyboard.
        if (adBoardModeDraft == "custom")
        {
            GUI.Label(new Rect(editorBox.x + 14f, modeY, editorBox.width - 28f, 20f), "Eigener Text · Zeile auswählen und über die Ingame-Tastatur schreiben:", GUI.skin.label);
            modeY += 24f;
            for (int line = 1; line <= 3; line++)
            {
                var current = GetAdBoardDraftLine(line);
                var row = new Rect(editorBox.x + 14f, modeY, editorBox.width - 28f, 29f);
                // Clicking a line only chooses which draft line the keyboard writes into. The ▶
                // marks the active line.
                if (ManualButton(row, (adBoardKeyboardLine == line ? "▶ " : "") + $"Zeile {line}: {current}", true)) adBoardKeyboardLine = line;
                modeY += 34f;
            }
            // The keyboard gets 190 px, and modeY advances by 194 px to leave a small gap.
            DrawAdBoardKeyboard(new Rect(editorBox.x + 14f, modeY, editorBox.width - 28f, 190f));
            modeY += 194f;
        }
        else
        {
            GUI.Label(new Rect(editorBox.x + 14f, modeY, editorBox.width - 28f, 20f), "Automatische Vorschau:", GUI.skin.label);
            modeY += 24f;
            GUI.Box(new Rect(editorBox.x + 14f, modeY, editorBox.width - 28f, 94f), GUIContent.none, GUI.skin.box);
            // Non-custom modes show the first three resolved lines read-only.
            GUI.Label(new Rect(editorBox.x + 26f, modeY + 8f, editorBox.width - 52f, 22f), preview[0], GUI.skin.label);
            GUI.Label(new Rect(editorBox.x + 26f, modeY + 35f, editorBox.width - 52f, 22f), preview[1], GUI.skin.label);
            GUI.Label(new Rect(editorBox.x + 26f, modeY + 62f, editorBox.width - 52f, 22f), preview[2], GUI.skin.label);
            modeY += 106f;
        }

        // The toggle only changes the draft. The board's active state changes on save.
        adBoardActiveDraft = ManualToggle(new Rect(editorBox.x + 14f, modeY, 170f, 28f), adBoardActiveDraft, "Schild aktiv");
        modeY += 38f;
        // All drafts are saved together, including the three text lines even when the mode is not
        // "custom".
        if (ManualButton(new Rect(editorBox.x + 14f, modeY, 190f, 34f), "Inhalt speichern", true))
            Core.PlayerAdBoardManager.SaveContent(selected.Id, adBoardModeDraft, adBoardLine1Draft, adBoardLine2Draft, adBoardLine3Draft, adBoardRideDraft, adBoardActiveDraft);
        // Deletion takes two clicks. The first click arms the flag and relabels the button, and
        // the second click deletes the selected board and disarms the flag.
        if (ManualButton(new Rect(editorBox.x + 214f, modeY, Math.Max(130f, editorBox.width - 228f), 34f), adBoardDeleteConfirm ? "WIRKLICH LÖSCHEN?" : "Schild löschen", true))
        {
            if (adBoardDeleteConfirm)
            {
                Core.PlayerAdBoardManager.DeleteSelected();
                adBoardDeleteConfirm = false;
            }
            else adBoardDeleteConfirm = true;
        }
        // This note is anchored to the bottom of the editor box, independent of how far modeY has
        // advanced.
        GUI.Label(new Rect(editorBox.x + 14f, editorBox.y + editorBox.height - 48f, editorBox.width - 28f, 40f), "Kein Deko-Objekt erforderlich. Das Schild selbst ist ein kleines World-Space-Canvas wie die große Live-Tafel.", GUI.skin.label);
    }
}
