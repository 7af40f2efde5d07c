/*
 * Draws the company profile screens and the caravan tab of an immediate-mode Unity GUI menu, so
 * each method both draws its controls and handles their clicks in the same call. DrawCompany is
 * the entry for the profile. It seeds draft fields from CompanyProfileManager, shows a read-only
 * profile once it is locked, and otherwise runs a wizard keyed on companyWizardStep. Steps 1–3 are
 * text steps, step 4 is DrawCompanyLogoStep and any other value is DrawCompanySummaryStep, which
 * commits the drafts locally and online. Deleting a logo and selling the caravan both use a
 * two-click confirmation held in static fields. DrawCaravan reads and changes
 * PersonalCaravanManager state directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using JalsaVel.Core;

namespace JalsaVel.UI;

internal static partial class FairgroundManagerMenu
{
    /// <summary>
    /// Logo picker step: shows up to six logo files as tiles, selects one into companyLogoFileDraft
    /// and deletes a file after two clicks on its delete box. Both actions are hit-tested by hand
    /// against mouseGuiPosition, not through GUI.Button.
    /// </summary>
    private static void DrawCompanyLogoStep(Rect area)
    {
        // Runs before the file list is scanned or drawn in this pass.
        PollCompanyLogoImport();
        // The scan is lazy. Setting companyLogoFilesScanned to false after a delete (here and in
        // DrawCompany) forces a fresh scan on the next call.
        if (!companyLogoFilesScanned) RefreshCompanyLogoFiles();
        // Width is capped at 900 and otherwise keeps a 30 px margin on each side. For example, an
        // area 1000 wide gives min(900, 940) = 900 and x = area.x + 50.
        float contentWidth = Math.Min(900f, area.width - 60f);
        float x = area.x + (area.width - contentWidth) * 0.5f;
        float y = area.y + 98f;

        GUI.Label(new Rect(x, y, contentWidth, 28f), "Eigenes Firmenlogo auswählen", GUI.skin.label);
        GUI.Label(new Rect(x, y + 29f, contentWidth, 22f), "PNG auswählen · wird über Windows WIC automatisch auf 256 x 256 Pixel angepasst", GUI.skin.label);
        GUI.Label(new Rect(x, y + 53f, contentWidth - 310f, 40f), "Logo direkt auswählen – der UserData-Ordner muss nicht mehr manuell geöffnet werden.", GUI.skin.label);
        // True only while an import task exists and has not completed. Both buttons get !importing
        // as their enabled flag, so neither can start a second import or a rescan mid-import.
        bool importing = companyLogoImportTask != null && !companyLogoImportTask.IsCompleted;
        if (ManualButton(new Rect(x + contentWidth - 300f, y + 48f, 155f, 38f), importing ? "Verarbeite …" : "Bild auswählen", !importing)) SelectCompanyLogoFromComputer();
        if (ManualButton(new Rect(x + contentWidth - 138f, y + 48f, 138f, 38f), "Neu laden", !importing)) RefreshCompanyLogoFiles();

        const float gap = 12f;
        // Three columns share the width minus two 12 px gaps. With a content width of 900, tileW =
        // (900 − 24) / 3 = 292.
        float tileW = (contentWidth - gap * 2f) / 3f;
        const float tileH = 110f;
        // At most two rows of three tiles are drawn. Files beyond the sixth are never shown or
        // clickable here.
        int visible = Math.Min(companyLogoFiles.Count, 6);
        for (int index = 0; index < visible && index < companyLogoFiles.Count; index++)
        {
            string fileName = companyLogoFiles[index];
            // index % 3 picks the column and index / 3 picks the row. For example, index 4 lands
            // in column 1, row 1: tileX = x + 304 and tileY = y + 96 + 122 (with tileW 292).
            float tileX = x + (index % 3) * (tileW + gap);
            float tileY = y + 96f + (index / 3) * (tileH + gap);
            Rect buttonRect = new(tileX, tileY, tileW, tileH);
            // The delete box sits inside the tile's bottom-right corner, 70 px from its right edge
            // and 80 px below its top.
            Rect deleteRect = new(buttonRect.xMax - 70f, buttonRect.y + 80f, 62f, 24f);
            bool selected = string.Equals(fileName, companyLogoFileDraft, StringComparison.OrdinalIgnoreCase);
            bool deleteArmed = string.Equals(companyLogoFileDeleteConfirm, fileName, StringComparison.OrdinalIgnoreCase);
            // The delete hit test comes first because deleteRect lies inside buttonRect. Clearing
            // mouseClickPending stops the same click from also selecting the tile in the else
            // branch.
            if (mouseClickPending && deleteRect.Contains(mouseGuiPosition))
            {
                mouseClickPending = false;
                // First click arms this file by storing its name, and a second click on the same
                // delete box deletes it. Only one file can be armed at a time, since arming
                // another file overwrites the name.
                if (deleteArmed)
                {
                    // On success the cached texture is dropped, the draft is cleared if it pointed
                    // at this file, and the file list is rescanned at once. On failure the file is
                    // disarmed and the error text is shown instead.
                    if (CompanyProfileManager.DeleteLogoFile(fileName, out bool onlineDeleteRequested, out string error))
                    {
                        companyLogoTextures.Remove(fileName);
                        if (string.Equals(companyLogoFileDraft, fileName, StringComparison.OrdinalIgnoreCase)) companyLogoFileDraft = string.Empty;
                        companyLogoFileDeleteConfirm = string.Empty;
                        companyLogoFilesScanned = false;
                        RefreshCompanyLogoFiles();
                        // An online deletion is requested only when DeleteLogoFile reports that
                        // one was asked for. The message text follows the same flag.
                        if (onlineDeleteRequested) OnlineManager.RequestDeleteProfileLogoOnline();
                        companyLogoLoadMessage = onlineDeleteRequested ? "Logo lokal und online gelöscht: " + fileName : "Gespeichertes Logo gelöscht: " + fileName;
                    }
                    else { companyLogoFileDeleteConfirm = string.Empty; companyLogoLoadMessage = error; }
                }
                else
                {
                    companyLogoFileDeleteConfirm = fileName;
                    companyLogoLoadMessage = "Zum Löschen dieses Logos noch einmal auf 'SICHER' klicken.";
                }
            }
            else if (mouseClickPending && buttonRect.Contains(mouseGuiPosition))
            {
                // Picking a tile also disarms both delete confirmations, so a later delete click
                // always starts again from the first step.
                mouseClickPending = false;
                companyLogoFileDraft = fileName;
                companyLogoFileDeleteConfirm = string.Empty;
                companyLogoDeleteConfirm = false;
                // Set here so the green highlight and the check mark appear in this same pass
                // instead of the next one.
                selected = true;
                // Once the profile is locked, picking a tile makes it the active logo right away
                // and requests a full online sync. Before locking, only the draft changes and it
                // is saved later on the summary step.
                if (CompanyProfileManager.IsLocked)
                {
                    if (CompanyProfileManager.SetActiveLogo(fileName, out string logoError))
                    {
                        OnlineManager.RequestFullSync();
                        companyLogoLoadMessage = "Aktives Logo geändert – Online-Upload läuft: " + fileName;
                    }
                    else companyLogoLoadMessage = logoError;
                }
                else companyLogoLoadMessage = "Ausgewählt: " + fileName;
                ModLog.Debug("[CompanyLogo] Ausgewählt: " + fileName);
            }

            // The tint is saved and restored around the box so the green selection colour does not
            // carry over to the logo preview or the labels.
            Color previousColor = GUI.color;
            GUI.color = selected ? new Color(0.42f, 0.78f, 0.45f, 1f) : Color.white;
            // Drawn as a box in button style, not as a button. The click was already handled above
            // through mouseClickPending.
            GUI.Box(buttonRect, GUIContent.none, GUI.skin.button);
            GUI.color = previousColor;

            DrawUploadedCompanyLogo(new Rect(buttonRect.x + 8f, buttonRect.y + 8f, buttonRect.width - 16f, 68f), fileName);
            // The label is 84 px narrower than the tile, which leaves room for the delete box on
            // the right.
            GUI.Label(new Rect(buttonRect.x + 8f, buttonRect.y + 82f, buttonRect.width - 84f, 22f), (selected ? "✓ " : string.Empty) + Path.GetFileNameWithoutExtension(fileName), GUI.skin.label);
            Color colorBeforeDelete = GUI.color;
            GUI.color = deleteArmed ? new Color(1f, 0.55f, 0.55f, 1f) : Color.white;
            // Also only a styled box. It shows "SICHER" in red while armed, and its click is
            // handled at the top of the loop.
            GUI.Box(deleteRect, deleteArmed ? "SICHER" : "Löschen", GUI.skin.button);
            GUI.color = colorBeforeDelete;
        }

        // Which six files are shown depends on the order of companyLogoFiles, so the hint tells
        // users to rename files to change it.
        if (companyLogoFiles.Count > 6)
            GUI.Label(new Rect(x, y + 348f, contentWidth, 22f), "Es werden die ersten 6 Logos angezeigt. Benenne Dateien um, um die Reihenfolge zu ändern.", GUI.skin.label);
        // The status message is drawn at y + 322, just above the overflow hint at y + 348.
        if (!string.IsNullOrWhiteSpace(companyLogoLoadMessage)) GUI.Label(new Rect(x, y + 322f, contentWidth, 25f), companyLogoLoadMessage, GUI.skin.label);

        // Moving on is allowed only once some logo file is chosen, meaning a non-blank draft.
        DrawCompanyNavigation(area, !string.IsNullOrWhiteSpace(companyLogoFileDraft));
    }

    /// <summary>
    /// Final wizard step: previews the drafts as a certificate and, on confirm, saves them locally
    /// and then updates the online profile.
    /// </summary>
    private static void DrawCompanySummaryStep(Rect area)
    {
        float contentWidth = Math.Min(760f, area.width - 80f);
        float x = area.x + (area.width - contentWidth) * 0.5f;
        float y = area.y + 100f;

        GUI.Box(new Rect(x, y, contentWidth, 270f), GUIContent.none, GUI.skin.box);
        DrawUploadedCompanyLogo(new Rect(x + 25f, y + 34f, 150f, 150f), companyLogoFileDraft);
        GUI.Label(new Rect(x + 205f, y + 28f, contentWidth - 235f, 30f), companyEditMode ? "Unternehmensprofil bearbeiten" : "Gründungsurkunde", GUI.skin.label);
        // Trimming happens only for display. The untrimmed drafts are what get passed to
        // SaveProfile or UpdateProfile.
        GUI.Label(new Rect(x + 205f, y + 75f, contentWidth - 235f, 26f), "Geschäftsführer: " + companyManagerDraft.Trim(), GUI.skin.label);
        GUI.Label(new Rect(x + 205f, y + 111f, contentWidth - 235f, 26f), "Unternehmen: " + companyNameDraft.Trim(), GUI.skin.label);
        GUI.Label(new Rect(x + 205f, y + 147f, contentWidth - 235f, 26f), "Park: " + companyParkDraft.Trim(), GUI.skin.label);
        // Shows the current local date at draw time, not a stored founding date.
        GUI.Label(new Rect(x + 205f, y + 183f, contentWidth - 235f, 26f), "Datum: " + DateTime.Now.ToString("dd.MM.yyyy"), GUI.skin.label);

        // Back returns to step 4, the logo step.
        if (ManualButton(new Rect(x, area.y + 407f, 180f, 42f), "◄ Zurück", true)) companyWizardStep = 4;
        if (ManualButton(new Rect(x + contentWidth - 260f, area.y + 407f, 260f, 42f), companyEditMode ? "ÄNDERUNGEN SPEICHERN" : "UNTERNEHMEN GRÜNDEN", true))
        {
            // Edit mode goes through UpdateProfile and a new company through SaveProfile. Both
            // receive the same nine draft values, and either failure reports through profileError.
            bool saved = companyEditMode
                ? CompanyProfileManager.UpdateProfile(companyManagerDraft, companyNameDraft, companyParkDraft, companyLogoTextDraft, companyLogoFileDraft, companyLogoSymbolDraft, companyLogoShapeDraft, companyLogoBackgroundDraft, companyLogoForegroundDraft, out string profileError)
                : CompanyProfileManager.SaveProfile(companyManagerDraft, companyNameDraft, companyParkDraft, companyLogoTextDraft, companyLogoFileDraft, companyLogoSymbolDraft, companyLogoShapeDraft, companyLogoBackgroundDraft, companyLogoForegroundDraft, out profileError);
            if (saved)
            {
                // After an edit the names are pushed online. Edit mode is then left and
                // companyDraftInitialized is reset, so DrawCompany reloads the drafts from the
                // stored profile on its next call.
                if (companyEditMode)
                {
                    bool onlineSaved = OnlineManager.UpdateProfileNames(companyManagerDraft, companyParkDraft, out string onlineError);
                    companyProfileMessage = onlineSaved
                        ? "Profil gespeichert. Namen und Logo werden online synchronisiert."
                        : "Profil lokal gespeichert, Online-Profil konnte aber nicht aktualisiert werden: " + onlineError;
                    companyEditMode = false;
                    companyDraftInitialized = false;
                }
                else
                {
                    // For a new company, names are saved online only when the online side has no
                    // locked profile yet. Otherwise a full sync is requested instead.
                    if (!OnlineManager.HasLockedProfile)
                    {
                        bool onlineSaved = OnlineManager.SaveProfileNames(companyManagerDraft, companyParkDraft, out string onlineError);
                        companyProfileMessage = onlineSaved
                            ? "Unternehmen erfolgreich gegründet. Online-Status und Rangliste werden synchronisiert."
                            : "Unternehmen gegründet, aber Online-Profil konnte nicht aktiviert werden: " + onlineError;
                    }
                    else
                    {
                        OnlineManager.RequestFullSync();
                        companyProfileMessage = "Unternehmen erfolgreich gegründet. Online-Daten werden synchronisiert.";
                    }
                    // If IsLocked reads true after saving, this keeps the lock-change check in
                    // DrawCompany from resetting the drafts and clearing companyProfileMessage.
                    companyLastLocked = true;
                }
            }
            else companyProfileMessage = profileError;
        }
        // The result message is drawn below the two buttons, so the outcome of saving stays
        // visible.
        if (!string.IsNullOrWhiteSpace(companyProfileMessage)) GUI.Label(new Rect(x, area.y + 458f, contentWidth, 28f), companyProfileMessage, GUI.skin.label);
    }

    /// <summary>
    /// Caravan tab with two states. A player without a caravan sees only the purchase offer. An
    /// owner gets placement controls, entry hints and a sale panel.
    /// </summary>
    private static void DrawCaravan(Rect area)
    {
        SectionTitle(area, "Mein Wohnwagen");

        Rect header = new(area.x + 28f, area.y + 62f, area.width - 56f, 118f);
        DrawUiPanel(header, true);
        // Resets the tint to white after the panel is drawn, so the header labels are drawn
        // untinted.
        GUI.color = Color.white;
        GUI.Label(new Rect(header.x + 18f, header.y + 12f, header.width - 36f, 26f), PersonalCaravanManager.Owned ? "🚐 Dein persönlicher Schausteller-Wohnwagen" : "🚐 Persönlichen Schausteller-Wohnwagen kaufen", GUI.skin.label);
        // Three cases: owned and placed shows the scene name, owned but not placed shows it as
        // stored, and not owned shows the price formatted with N0.
        GUI.Label(new Rect(header.x + 18f, header.y + 44f, header.width - 36f, 22f), PersonalCaravanManager.Owned
            ? (PersonalCaravanManager.Placed ? "Status: aufgestellt auf " + PersonalCaravanManager.PlacedScene : "Status: gekauft und eingelagert")
            : $"Einmaliger Kaufpreis: {PersonalCaravanManager.PurchasePrice:N0} €", GUI.skin.label);
        GUI.Label(new Rect(header.x + 18f, header.y + 74f, header.width - 36f, 24f), PersonalCaravanManager.Status, GUI.skin.label);

        if (!PersonalCaravanManager.Owned)
        {
            // Because of &&, Purchase runs only when the button reports a click. On success the
            // intro hint is shown and the menu is set to the Company group's caravan tab.
            if (ManualButton(new Rect(area.x + 28f, area.y + 202f, 320f, 48f), $"WOHNWAGEN KAUFEN · {PersonalCaravanManager.PurchasePrice:N0} €", true) && PersonalCaravanManager.Purchase())
            {
                CaravanLivingManager.MarkIntroSeen();
                Hud.ShowEvent("Wohnwagen · Bedürfnisse", "Energie, Verpflegung und Komfort sind jetzt aktiv. Alle drei Werte ab 70 % = BESTFORM: +5 % XP und nach 60 qualifizierten Online-Minuten +5 DP. Unter 70 % gibt es keine Strafe. Kühlschrank und Bett füllen die Werte wieder auf.", 14f, "caravan_needs_intro");
                activeMenuGroup = MenuGroup.Company;
                activeTab = Tab.Caravan;
            }
            GUI.Label(new Rect(area.x + 28f, area.y + 270f, area.width - 56f, 50f), "Nach dem Kauf gehört der Wohnwagen dauerhaft zu deinem Unternehmen. Er läuft unabhängig vom Deko-System und muss nicht im Deko-Shop freigeschaltet werden.", GUI.skin.label);
            // Returns early so the placement, entry and sale panels appear only for owners.
            return;
        }

        Rect placement = new(area.x + 28f, area.y + 202f, area.width - 56f, 286f);
        DrawUiPanel(placement, false);
        GUI.Label(new Rect(placement.x + 16f, placement.y + 12f, placement.width - 32f, 24f), "WOHNWAGEN AUF DEM PLATZ", GUI.skin.label);
        GUI.Label(new Rect(placement.x + 16f, placement.y + 40f, placement.width - 32f, 36f), "Aufstellen oder anschließend fein ausrichten. X/Z korrigieren die Neigung, Y dreht auf dem Platz.", GUI.skin.label);
        // The same button places the caravan the first time and repositions it later. The fine
        // controls below appear only once it is placed.
        if (ManualButton(new Rect(placement.x + 16f, placement.y + 82f, 220f, 38f), PersonalCaravanManager.Placed ? "NEU POSITIONIEREN" : "WOHNWAGEN AUFSTELLEN", true)) PersonalCaravanManager.PlaceInFrontOfPlayer();
        if (PersonalCaravanManager.Placed)
        {
            // Five columns 92 px wide with 7 px gaps, so the fifth starts at left + 4 × 99 = left
            // + 396 and is 132 px wide.
            float left = placement.x + 16f, row1 = placement.y + 130f, gap = 7f, width = 92f;
            // Y rotation uses 15° steps for fine turns and 90° steps for quarter turns. X and Z on
            // the next row use 5° steps.
            if (ManualButton(new Rect(left, row1, width, 34f), "Y -15°", true)) PersonalCaravanManager.RotateY(-15f);
            if (ManualButton(new Rect(left + width + gap, row1, width, 34f), "Y +15°", true)) PersonalCaravanManager.RotateY(15f);
            if (ManualButton(new Rect(left + 2f * (width + gap), row1, width, 34f), "Y -90°", true)) PersonalCaravanManager.RotateY(-90f);
            if (ManualButton(new Rect(left + 3f * (width + gap), row1, width, 34f), "Y +90°", true)) PersonalCaravanManager.RotateY(90f);
            if (ManualButton(new Rect(left + 4f * (width + gap), row1, 132f, 34f), "ZUM SPIELER", true)) PersonalCaravanManager.FacePlayer();

            float row2 = row1 + 42f;
            if (ManualButton(new Rect(left, row2, width, 34f), "X -5°", true)) PersonalCaravanManager.RotateX(-5f);
            if (ManualButton(new Rect(left + width + gap, row2, width, 34f), "X +5°", true)) PersonalCaravanManager.RotateX(5f);
            if (ManualButton(new Rect(left + 2f * (width + gap), row2, width, 34f), "Z -5°", true)) PersonalCaravanManager.RotateZ(-5f);
            if (ManualButton(new Rect(left + 3f * (width + gap), row2, width, 34f), "Z +5°", true)) PersonalCaravanManager.RotateZ(5f);
            if (ManualButton(new Rect(left + 4f * (width + gap), row2, 132f, 34f), "AUFRICHTEN", true)) PersonalCaravanManager.ResetUpright();

            float row3 = row2 + 42f;
            // Arrow buttons change the first two Move arguments by ±0.25. The H buttons change the
            // third by ±0.1 and split the 132 px fifth column as 62 + 7 + 63.
            if (ManualButton(new Rect(left, row3, width, 34f), "← 0,25 m", true)) PersonalCaravanManager.Move(-0.25f, 0f, 0f);
            if (ManualButton(new Rect(left + width + gap, row3, width, 34f), "→ 0,25 m", true)) PersonalCaravanManager.Move(0.25f, 0f, 0f);
            if (ManualButton(new Rect(left + 2f * (width + gap), row3, width, 34f), "↑ 0,25 m", true)) PersonalCaravanManager.Move(0f, 0.25f, 0f);
            if (ManualButton(new Rect(left + 3f * (width + gap), row3, width, 34f), "↓ 0,25 m", true)) PersonalCaravanManager.Move(0f, -0.25f, 0f);
            if (ManualButton(new Rect(left + 4f * (width + gap), row3, 62f, 34f), "+H", true)) PersonalCaravanManager.Move(0f, 0f, 0.1f);
            if (ManualButton(new Rect(left + 4f * (width + gap) + 69f, row3, 63f, 34f), "-H", true)) PersonalCaravanManager.Move(0f, 0f, -0.1f);

            // Takes the caravan off the field while keeping it owned, which matches the "gekauft
            // und eingelagert" status in the header.
            if (ManualButton(new Rect(left, row3 + 42f, 180f, 36f), "EINLAGERN", true)) PersonalCaravanManager.RemovePlacement();
        }

        Rect entry = new(area.x + 28f, area.y + 506f, area.width - 56f, 130f);
        DrawUiPanel(entry, false);
        GUI.Label(new Rect(entry.x + 16f, entry.y + 12f, entry.width - 32f, 24f), "🚪 WOHNWAGEN BETRETEN", GUI.skin.label);
        GUI.Label(new Rect(entry.x + 16f, entry.y + 40f, entry.width - 32f, 32f), "Laufe zum Wohnwagen. In etwa 3 Metern erscheint „E – Wohnwagen betreten“.", GUI.skin.label);
        GUI.Label(new Rect(entry.x + 16f, entry.y + 71f, entry.width - 32f, 22f), "3D-Innenraum: " + CaravanAssetManager.Status, GUI.skin.label);
        GUI.Label(new Rect(entry.x + 16f, entry.y + 96f, entry.width - 32f, 20f), "3D-Modell: MeshCrafter / Nordlicht Modelle · CC BY 4.0", GUI.skin.label);

        Rect sale = new(area.x + 28f, area.y + 652f, area.width - 56f, 116f);
        DrawUiPanel(sale, false);
        GUI.Label(new Rect(sale.x + 16f, sale.y + 10f, sale.width - 250f, 24f), $"WOHNWAGEN VERKAUFEN · Erlös {PersonalCaravanManager.SalePrice:N0} €", GUI.skin.label);
        GUI.Label(new Rect(sale.x + 16f, sale.y + 38f, sale.width - 250f, 48f), "Direktverkauf für 50 % des Kaufpreises. Eine vorhandene Platzierung wird entfernt.", GUI.skin.label);
        // Two-step sale. The first click only sets caravanSellConfirm. Confirm clears the flag
        // only when Sell returns true, so after a failed sale the confirm and cancel buttons stay
        // up.
        if (!caravanSellConfirm)
        {
            if (ManualButton(new Rect(sale.x + sale.width - 220f, sale.y + 25f, 200f, 48f), "WOHNWAGEN VERKAUFEN", true))
            {
                caravanSellConfirm = true;
            }
        }
        else
        {
            if (ManualButton(new Rect(sale.x + sale.width - 220f, sale.y + 10f, 200f, 40f), "VERKAUF BESTÄTIGEN", true) && PersonalCaravanManager.Sell())
            {
                caravanSellConfirm = false;
            }
            if (ManualButton(new Rect(sale.x + sale.width - 220f, sale.y + 58f, 200f, 36f), "ABBRECHEN", true)) caravanSellConfirm = false;
        }
    }


    /// <summary>
    /// Entry point for the company tab. It keeps the drafts in sync with the stored profile and
    /// then shows either the read-only profile or the current wizard step.
    /// </summary>
    private static void DrawCompany(Rect area)
    {
        SectionTitle(area, "Unternehmensprofil");
        bool locked = CompanyProfileManager.IsLocked;
        // Re-seeds on first display or when the lock state differs from the last one seen. It
        // copies every stored field into its draft, restarts at step 1 and clears the message.
        if (!companyDraftInitialized || locked != companyLastLocked)
        {
            companyManagerDraft = CompanyProfileManager.ManagerName;
            companyNameDraft = CompanyProfileManager.CompanyName;
            companyParkDraft = CompanyProfileManager.ParkName;
            companyLogoTextDraft = CompanyProfileManager.LogoText;
            companyLogoFileDraft = CompanyProfileManager.LogoFileName;
            companyLogoSymbolDraft = CompanyProfileManager.LogoSymbol;
            companyLogoShapeDraft = CompanyProfileManager.LogoShape;
            companyLogoBackgroundDraft = CompanyProfileManager.BackgroundColor;
            companyLogoForegroundDraft = CompanyProfileManager.ForegroundColor;
            companyWizardStep = 1;
            companyDraftInitialized = true;
            companyLastLocked = locked;
            companyProfileMessage = string.Empty;
        }

        // Totals are fetched on every call, but only the locked view uses them.
        var economy = EconomyStatistics.GetTotal();
        // Company value is balance plus owned ride value plus owned food stand value. For example,
        // 1000 + 5000 + 2500 shows as 8,500.00 € with the current culture's separators.
        decimal companyValue = MoneyManager.Balance + RideOwnershipManager.OwnedRideValue + FoodStandRegistry.OwnedValue;

        // A locked profile outside edit mode shows the read-only view and returns before the
        // wizard is drawn.
        if (locked && !companyEditMode)
        {
            DrawUploadedCompanyLogo(new Rect(area.x + 30f, area.y + 65f, 150f, 150f), CompanyProfileManager.LogoFileName);
            GUI.Label(new Rect(area.x + 205f, area.y + 70f, area.width - 235f, 35f), CompanyProfileManager.CompanyName, GUI.skin.label);
            GUI.Label(new Rect(area.x + 205f, area.y + 112f, area.width - 235f, 27f), "Geschäftsführer: " + CompanyProfileManager.ManagerName, GUI.skin.label);
            GUI.Label(new Rect(area.x + 205f, area.y + 146f, area.width - 235f, 27f), "Park: " + CompanyProfileManager.ParkName, GUI.skin.label);
            GUI.Label(new Rect(area.x + 205f, area.y + 180f, area.width - 235f, 27f), $"Gegründet: {CompanyProfileManager.FoundedAt:dd.MM.yyyy}", GUI.skin.label);

            DrawMetric(area.x + 28f, area.y + 245f, 245f, "Unternehmenswert", $"{companyValue:N2} €");
            DrawMetric(area.x + 290f, area.y + 245f, 245f, "Kontostand", $"{MoneyManager.Balance:N2} €");
            DrawMetric(area.x + 552f, area.y + 245f, 245f, "Gewinn gesamt", $"{economy.Profit:N2} €");
            GUI.Label(new Rect(area.x + 30f, area.y + 404f, area.width - 280f, 34f), "Profil, Parkname, Firmenname und Logo können jederzeit bearbeitet werden.", GUI.skin.label);
            // Copies the stored profile into the drafts, restarts the wizard at step 1 and disarms
            // both logo delete confirmations. companyDraftInitialized stays true, so the re-seed
            // check does not overwrite these drafts.
            if (ManualButton(new Rect(area.x + area.width - 235f, area.y + 350f, 205f, 42f), "PROFIL BEARBEITEN", true))
            {
                companyManagerDraft = CompanyProfileManager.ManagerName;
                companyNameDraft = CompanyProfileManager.CompanyName;
                companyParkDraft = CompanyProfileManager.ParkName;
                companyLogoTextDraft = CompanyProfileManager.LogoText;
                companyLogoFileDraft = CompanyProfileManager.LogoFileName;
                companyLogoSymbolDraft = CompanyProfileManager.LogoSymbol;
                companyLogoShapeDraft = CompanyProfileManager.LogoShape;
                companyLogoBackgroundDraft = CompanyProfileManager.BackgroundColor;
                companyLogoForegroundDraft = CompanyProfileManager.ForegroundColor;
                companyWizardStep = 1;
                companyEditMode = true;
                companyProfileMessage = string.Empty;
                companyLogoDeleteConfirm = false;
                companyLogoFileDeleteConfirm = string.Empty;
            }
            // The button is only drawn when an active logo file name exists, because && skips
            // ManualButton otherwise.
            if (!string.IsNullOrWhiteSpace(CompanyProfileManager.LogoFileName)
                && ManualButton(new Rect(area.x + area.width - 235f, area.y + 400f, 205f, 38f), companyLogoDeleteConfirm ? "WIRKLICH LÖSCHEN?" : "Aktives Logo löschen", true))
            {
                // Same two-click pattern as the tile delete. On success all cached textures are
                // cleared, not just one, the list is rescanned, the draft is emptied and an online
                // delete is requested.
                if (companyLogoDeleteConfirm)
                {
                    if (CompanyProfileManager.RemoveLogo(out string logoDeleteError))
                    {
                        companyLogoTextures.Clear();
                        companyLogoFilesScanned = false;
                        companyLogoFileDraft = string.Empty;
                        companyLogoDeleteConfirm = false;
                        OnlineManager.RequestDeleteProfileLogoOnline();
                        companyProfileMessage = "Aktives Logo lokal und online wird gelöscht.";
                    }
                    else { companyProfileMessage = logoDeleteError; companyLogoDeleteConfirm = false; }
                }
                else { companyLogoDeleteConfirm = true; companyProfileMessage = "Zum endgültigen Löschen noch einmal bestätigen."; }
            }
            if (!string.IsNullOrWhiteSpace(companyProfileMessage))
                GUI.Label(new Rect(area.x + 30f, area.y + 445f, area.width - 60f, 28f), companyProfileMessage, GUI.skin.label);
            return;
        }

        DrawWizardProgress(area);
        // Cancelling leaves edit mode and resets initialization, so the next call reloads the
        // drafts from the stored profile. It returns at once so no wizard step is drawn with the
        // old drafts.
        if (companyEditMode && ManualButton(new Rect(area.x + area.width - 205f, area.y + 92f, 175f, 34f), "Bearbeiten abbrechen", true))
        {
            companyEditMode = false;
            companyDraftInitialized = false;
            companyProfileMessage = string.Empty;
            return;
        }

        // Steps 1–3 enable Next only when the trimmed draft has at least 2 characters. For
        // example, " A " trims to "A", which has length 1 and stays blocked.
        if (companyWizardStep == 1)
        {
            DrawCompanyTextStep(area, companyEditMode ? "Profilname bearbeiten" : "Geschäftsführer wählen", "Dieser Name erscheint im Unternehmensprofil und in Online-Funktionen.");
            DrawCompanyNavigation(area, companyManagerDraft.Trim().Length >= 2);
            return;
        }
        if (companyWizardStep == 2)
        {
            DrawCompanyTextStep(area, companyEditMode ? "Firmenname bearbeiten" : "Firmenname wählen", companyEditMode ? "Ändere den öffentlich angezeigten Firmennamen." : "Lege den Namen deines Unternehmens fest.");
            DrawCompanyNavigation(area, companyNameDraft.Trim().Length >= 2);
            return;
        }
        if (companyWizardStep == 3)
        {
            DrawCompanyTextStep(area, companyEditMode ? "Parkname bearbeiten" : "Parkname wählen", "Dieser Name wird im Wirtschaftsmodus und online angezeigt.");
            DrawCompanyNavigation(area, companyParkDraft.Trim().Length >= 2);
            return;
        }
        if (companyWizardStep == 4)
        {
            DrawCompanyLogoStep(area);
            return;
        }
        // Any step value other than 1–4 falls through to the summary, such as step 5.
        DrawCompanySummaryStep(area);
    }
}
