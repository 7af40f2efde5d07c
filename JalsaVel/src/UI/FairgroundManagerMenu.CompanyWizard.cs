/*
 * Builds the company-setup wizard and logo screens with Unity's immediate-mode GUI, so every
 * drawing method must be called again on each GUI pass. All methods share the static draft fields
 * of the partial class: companyWizardStep chooses which text draft the on-screen keyboard edits,
 * and typing into the company name also rebuilds the logo initials. Built-in logos are drawn from
 * straight line segments in a set of colours. Uploaded PNG logos are imported on a background task
 * that PollCompanyLogoImport later collects, then listed from disk, cached as textures and
 * previewed, optionally inside a shop profile frame. Each drawing helper saves the GUI colour or
 * shared style settings it changes and restores them before it returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using JalsaVel.Core;

namespace JalsaVel.UI;

internal static partial class FairgroundManagerMenu
{
    /// <summary>
    /// Maps a colour index to one of eight fixed colours and clamps indexes outside the table, so
    /// -3 gives entry 0 and 12 gives entry 7.
    /// </summary>
    private static Color CompanyColor(int index)
    {
        Color[] colors =
        {
            new Color(0.08f,0.18f,0.36f,1), new Color(0.62f,0.10f,0.12f,1),
            new Color(0.10f,0.42f,0.22f,1), new Color(0.08f,0.08f,0.10f,1),
            new Color(0.35f,0.14f,0.52f,1), new Color(0.82f,0.34f,0.06f,1),
            new Color(0.88f,0.88f,0.88f,1), new Color(0.88f,0.66f,0.12f,1)
        };
        return colors[Math.Max(0, Math.Min(colors.Length - 1, index))];
    }

    /// <summary>
    /// Draws a straight line of any angle by laying a horizontal textured strip of the segment's
    /// length, centred vertically on the start point, and rotating the GUI matrix around that start
    /// point. For example, (0,0) to (10,10) gives a strip about 14.14 long, rotated by 45 degrees.
    /// </summary>
    private static void DrawLogoLine(Vector2 from, Vector2 to, float thickness, Color color)
    {
        // The matrix and colour are saved so the rotation and tint affect only this strip; without
        // the restore, every later GUI element would be drawn rotated.
        Matrix4x4 originalMatrix = GUI.matrix;
        Color originalColor = GUI.color;
        Vector2 delta = to - from;
        float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
        float length = delta.magnitude;

        GUI.color = color;
        GUIUtility.RotateAroundPivot(angle, from);
        GUI.DrawTexture(new Rect(from.x, from.y - thickness * 0.5f, length, thickness), Texture2D.whiteTexture);
        GUI.matrix = originalMatrix;
        GUI.color = originalColor;
    }

    /// <summary>
    /// Draws a built-in logo: a coloured button-style background, a line drawing chosen by symbol
    /// inside the upper design area, and a text band below it. Symbol indexes are clamped to the
    /// range of CompanyProfileManager.SymbolNames, and any clamped value above 4 falls through to
    /// the last drawing.
    /// </summary>
    private static void DrawCompanyLogo(Rect rect, int symbol, int shape, int background, int foreground, string initials)
    {
        int safeSymbol = Math.Max(0, Math.Min(CompanyProfileManager.SymbolNames.Length - 1, symbol));
        Color originalColor = GUI.color;
        Color backgroundColor = CompanyColor(background);
        Color logoColor = CompanyColor(foreground);

        GUI.color = backgroundColor;
        GUI.Box(rect, GUIContent.none, GUI.skin.button);
        GUI.color = originalColor;

        // The design area covers the middle 60% of the width and the band from 10% to 63% of the
        // height, which leaves the lower band from 68% of the height free for the initials.
        Rect design = new Rect(rect.x + rect.width * .20f, rect.y + rect.height * .10f,
            rect.width * .60f, rect.height * .53f);
        // Stroke width scales with the logo width but never drops below 2, so a 220-wide rect
        // gives 4 and an 80-wide rect gives 2.
        float stroke = Math.Max(2f, rect.width / 55f);
        Vector2 centre = new Vector2(design.x + design.width * .5f, design.y + design.height * .5f);

        // Symbol 0 is a regular octagon with eight spokes to its centre and two slanted legs
        // reaching from below the octagon up to the centre.
        if (safeSymbol == 0)
        {
            float radius = Math.Min(design.width, design.height) * .40f;
            Vector2[] points = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                // Each of the 8 points is a quarter of pi (45 degrees) apart, starting on the
                // right-hand side of the centre.
                float angle = i * Mathf.PI * .25f;
                points[i] = new Vector2(centre.x + Mathf.Cos(angle) * radius,
                                        centre.y + Mathf.Sin(angle) * radius);
            }
            for (int i = 0; i < 8; i++)
            {
                // The modulo closes the outline by joining point 7 back to point 0.
                DrawLogoLine(points[i], points[(i + 1) % 8], stroke, logoColor);
                DrawLogoLine(centre, points[i], stroke * .65f, logoColor);
            }
            DrawLogoLine(new Vector2(centre.x - radius * .45f, centre.y + radius), centre, stroke, logoColor);
            DrawLogoLine(new Vector2(centre.x + radius * .45f, centre.y + radius), centre, stroke, logoColor);
        }
        else if (safeSymbol == 1)
        {
            // Symbol 1 is a four-segment zigzag above a baseline at 70% of the design height, with
            // a thinner vertical support dropped from each of its three inner peaks.
            float x = design.x + 2f;
            float baseline = design.y + design.height * .70f;
            Vector2 p0 = new Vector2(x, baseline);
            Vector2 p1 = new Vector2(design.x + design.width * .28f, design.y + design.height * .25f);
            Vector2 p2 = new Vector2(design.x + design.width * .52f, design.y + design.height * .63f);
            Vector2 p3 = new Vector2(design.x + design.width * .77f, design.y + design.height * .35f);
            Vector2 p4 = new Vector2(design.x + design.width - 2f, design.y + design.height * .68f);
            DrawLogoLine(p0, p1, stroke, logoColor);
            DrawLogoLine(p1, p2, stroke, logoColor);
            DrawLogoLine(p2, p3, stroke, logoColor);
            DrawLogoLine(p3, p4, stroke, logoColor);
            DrawLogoLine(new Vector2(p1.x, p1.y), new Vector2(p1.x, baseline), stroke * .65f, logoColor);
            DrawLogoLine(new Vector2(p2.x, p2.y), new Vector2(p2.x, baseline), stroke * .65f, logoColor);
            DrawLogoLine(new Vector2(p3.x, p3.y), new Vector2(p3.x, baseline), stroke * .65f, logoColor);
            DrawLogoLine(new Vector2(x, baseline), new Vector2(design.x + design.width, baseline), stroke * .75f, logoColor);
        }
        else if (safeSymbol == 2)
        {
            // Symbol 2 is a triangle above two vertical walls, topped by a short mast above the
            // apex and a slanted line from the mast's top.
            Vector2 peak = new Vector2(centre.x, design.y + 2f);
            Vector2 left = new Vector2(design.x + 3f, design.y + design.height * .45f);
            Vector2 right = new Vector2(design.x + design.width - 3f, left.y);
            DrawLogoLine(left, peak, stroke, logoColor);
            DrawLogoLine(peak, right, stroke, logoColor);
            DrawLogoLine(left, right, stroke, logoColor);
            DrawLogoLine(new Vector2(left.x, left.y), new Vector2(left.x, design.y + design.height), stroke, logoColor);
            DrawLogoLine(new Vector2(right.x, right.y), new Vector2(right.x, design.y + design.height), stroke, logoColor);
            // The mast ends 6 units above the design rect, so it reaches slightly beyond the
            // design area.
            DrawLogoLine(new Vector2(centre.x, peak.y), new Vector2(centre.x, design.y - 6f), stroke * .7f, logoColor);
            DrawLogoLine(new Vector2(centre.x, design.y - 6f), new Vector2(centre.x + design.width * .20f, design.y), stroke * .7f, logoColor);
        }
        else if (safeSymbol == 3)
        {
            Vector2 baseLeft = new Vector2(design.x + 4f, design.y + design.height * .68f);
            Vector2 baseRight = new Vector2(design.x + design.width - 4f, baseLeft.y);
            Vector2 r0 = new Vector2(design.x + design.width * .18f, design.y + design.height * .20f);
            Vector2 r1 = new Vector2(design.x + design.width * .38f, design.y + design.height * .52f);
            Vector2 r2 = new Vector2(design.x + design.width * .62f, design.y + design.height * .52f);
            Vector2 r3 = new Vector2(design.x + design.width * .82f, design.y + design.height * .20f);
            Vector2 tip = new Vector2(centre.x, design.y + 2f);
            DrawLogoLine(baseLeft, r0, stroke, logoColor);
            DrawLogoLine(r0, r1, stroke, logoColor);
            DrawLogoLine(r1, tip, stroke, logoColor);
            DrawLogoLine(tip, r2, stroke, logoColor);
            DrawLogoLine(r2, r3, stroke, logoColor);
            DrawLogoLine(r3, baseRight, stroke, logoColor);
            DrawLogoLine(baseLeft, baseRight, stroke, logoColor);
            DrawLogoLine(new Vector2(baseLeft.x, baseLeft.y + 10f), new Vector2(baseRight.x, baseRight.y + 10f), stroke, logoColor);
        }
        else if (safeSymbol == 4)
        {
            // Symbol 4 is a row of five filled bars of fixed relative heights standing on a
            // baseline.
            float baseline = design.y + design.height - 2f;
            float[] heights = { 0.45f, 0.75f, 0.58f, 0.92f, 0.62f };
            // The width is split into 7 slots, and the bars sit in slots 1 to 5, so slots 0 and 6
            // stay empty as side margins. Each bar fills 68% of its slot to leave a gap before the
            // next one.
            float slot = design.width / 7f;
            for (int i = 0; i < heights.Length; i++)
            {
                float barX = design.x + (i + 1) * slot;
                float barHeight = design.height * heights[i];
                // These bars use DrawTexture instead of DrawLogoLine, so the tint is set and
                // restored around each bar here.
                GUI.color = logoColor;
                GUI.DrawTexture(new Rect(barX, baseline - barHeight, slot * .68f, barHeight), Texture2D.whiteTexture);
                GUI.color = originalColor;
            }
            DrawLogoLine(new Vector2(design.x, baseline), new Vector2(design.x + design.width, baseline), stroke, logoColor);
        }
        else
        {
            // Fallback drawing: a triangle roof with a central pole down to the bottom of the
            // design, two thinner side posts, and a crossbar at 82% of the height.
            Vector2 p0 = new Vector2(centre.x, design.y + 2f);
            Vector2 p1 = new Vector2(design.x + 5f, design.y + design.height * .35f);
            Vector2 p2 = new Vector2(design.x + design.width - 5f, p1.y);
            DrawLogoLine(p1, p0, stroke, logoColor);
            DrawLogoLine(p0, p2, stroke, logoColor);
            DrawLogoLine(p1, p2, stroke, logoColor);
            DrawLogoLine(new Vector2(centre.x, p0.y), new Vector2(centre.x, design.y + design.height), stroke, logoColor);
            DrawLogoLine(new Vector2(design.x + design.width * .2f, p1.y), new Vector2(design.x + design.width * .2f, design.y + design.height * .82f), stroke * .7f, logoColor);
            DrawLogoLine(new Vector2(design.x + design.width * .8f, p1.y), new Vector2(design.x + design.width * .8f, design.y + design.height * .82f), stroke * .7f, logoColor);
            DrawLogoLine(new Vector2(design.x + 4f, design.y + design.height * .82f), new Vector2(design.x + design.width - 4f, design.y + design.height * .82f), stroke, logoColor);
        }

        // The shared label style is changed in place, so alignment, font size and font style are
        // saved first and restored afterwards. Otherwise every later label in the skin would stay
        // bold and centred.
        GUIStyle labelStyle = GUI.skin.label;
        TextAnchor originalAnchor = labelStyle.alignment;
        int originalSize = labelStyle.fontSize;
        FontStyle originalFontStyle = labelStyle.fontStyle;
        labelStyle.alignment = TextAnchor.MiddleCenter;
        labelStyle.fontStyle = FontStyle.Bold;
        // Large logos (height 100 or more) get 16-point initials and smaller ones get 12-point.
        labelStyle.fontSize = rect.height >= 100f ? 16 : 12;
        GUI.color = logoColor;
        // Blank or whitespace initials fall back to the preset short name stored at the clamped
        // symbol index.
        GUI.Label(new Rect(rect.x + 5f, rect.y + rect.height * .68f, rect.width - 10f, rect.height * .24f),
            string.IsNullOrWhiteSpace(initials) ? CompanyProfileManager.PresetShortNames[safeSymbol] : initials,
            labelStyle);
        labelStyle.alignment = originalAnchor;
        labelStyle.fontSize = originalSize;
        labelStyle.fontStyle = originalFontStyle;
        GUI.color = originalColor;
    }

    /// <summary>
    /// Returns the manager draft for step 1, the company name draft for step 2, and the park draft
    /// for every other step.
    /// </summary>
    private static string CurrentCompanyDraft() => companyWizardStep == 1 ? companyManagerDraft : companyWizardStep == 2 ? companyNameDraft : companyParkDraft;

    /// <summary>
    /// Appends one character to the draft of the current step, up to 50 characters for the manager,
    /// 70 for the company name and 60 for the park. Input beyond a limit, or on steps outside 1 to
    /// 3, is ignored.
    /// </summary>
    private static void AppendCompanyCharacter(string character)
    {
        if (companyWizardStep == 1 && companyManagerDraft.Length < 50)
        {
            companyManagerDraft += character;
        }
        else if (companyWizardStep == 2 && companyNameDraft.Length < 70)
        {
            companyNameDraft += character;
            // Editing the company name recomputes the logo initials each time, so the logo text
            // follows the name until it is changed elsewhere.
            companyLogoTextDraft = CompanyProfileManager.CreateInitials(companyNameDraft);
        }
        else if (companyWizardStep == 3 && companyParkDraft.Length < 60)
        {
            companyParkDraft += character;
        }
    }

    /// <summary>
    /// Removes the last character from the current step's draft and does nothing when that draft is
    /// already empty. On step 2 the initials are rebuilt, just as when appending.
    /// </summary>
    private static void RemoveCompanyCharacter()
    {
        if (companyWizardStep == 1 && companyManagerDraft.Length > 0)
        {
            companyManagerDraft = companyManagerDraft.Substring(0, companyManagerDraft.Length - 1);
        }
        else if (companyWizardStep == 2 && companyNameDraft.Length > 0)
        {
            companyNameDraft = companyNameDraft.Substring(0, companyNameDraft.Length - 1);
            companyLogoTextDraft = CompanyProfileManager.CreateInitials(companyNameDraft);
        }
        else if (companyWizardStep == 3 && companyParkDraft.Length > 0)
        {
            companyParkDraft = companyParkDraft.Substring(0, companyParkDraft.Length - 1);
        }
    }

    /// <summary>
    /// Draws a three-row letter keyboard plus a footer with delete, space and clear-field keys, all
    /// feeding the current step's draft. Keys can only add these letters and spaces.
    /// </summary>
    private static void DrawCompanyKeyboard(Rect area)
    {
        string[] rows = { "QWERTZUIOP", "ASDFGHJKL", "YXCVBNM" };
        const float height = 38f;
        const float gap = 6f;

        GUIStyle buttonStyle = GUI.skin.button;
        int originalFontSize = buttonStyle.fontSize;
        TextAnchor originalAnchor = buttonStyle.alignment;
        FontStyle originalFontStyle = buttonStyle.fontStyle;
        buttonStyle.fontSize = 18;
        buttonStyle.alignment = TextAnchor.MiddleCenter;
        buttonStyle.fontStyle = FontStyle.Bold;

        // Each row is narrower than the one above and centred. With a 720-wide area, the top row
        // has ten keys of (720 - 9 * 6) / 10 = 66.6, and the bottom row is 525.6 wide with seven
        // keys of about 69.9.
        float[] rowWidths = { 1f, 0.91f, 0.73f };
        for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
        {
            string row = rows[rowIndex];
            float rowWidth = area.width * rowWidths[rowIndex];
            float keyWidth = (rowWidth - gap * (row.Length - 1)) / row.Length;
            float rowX = area.x + (area.width - rowWidth) * .5f;
            float y = area.y + rowIndex * (height + gap);
            for (int keyIndex = 0; keyIndex < row.Length; keyIndex++)
            {
                if (ManualButton(new Rect(rowX + keyIndex * (keyWidth + gap), y, keyWidth, height), row[keyIndex].ToString()))
                {
                    AppendCompanyCharacter(row[keyIndex].ToString());
                }
            }
        }

        buttonStyle.fontSize = 14;
        buttonStyle.fontStyle = FontStyle.Normal;
        // The footer starts below the three rows (3 * 44 + 7 = 139 units down) and is 40 tall, so
        // it ends at 179, just inside the 184-tall area that DrawCompanyTextStep passes in.
        float footerY = area.y + 3f * (height + gap) + 7f;
        float footerGap = 8f;
        float deleteWidth = area.width * .28f;
        float spaceWidth = area.width * .42f;
        // The clear key takes the width left over after the other two keys and the two gaps. At
        // width 720 that is 720 - 201.6 - 302.4 - 16 = 200.
        float clearWidth = area.width - deleteWidth - spaceWidth - footerGap * 2f;
        if (ManualButton(new Rect(area.x, footerY, deleteWidth, 40f), "← Löschen"))
        {
            RemoveCompanyCharacter();
        }
        if (ManualButton(new Rect(area.x + deleteWidth + footerGap, footerY, spaceWidth, 40f), "Leerzeichen"))
        {
            AppendCompanyCharacter(" ");
        }
        if (ManualButton(new Rect(area.x + deleteWidth + footerGap + spaceWidth + footerGap, footerY, clearWidth, 40f), "Feld leeren"))
        {
            // Clearing works like CurrentCompanyDraft: step 1 clears the manager draft, step 2
            // clears the name, and any other step clears the park draft.
            if (companyWizardStep == 1)
            {
                companyManagerDraft = string.Empty;
            }
            else if (companyWizardStep == 2)
            {
                companyNameDraft = string.Empty;
                // Clearing the name resets the initials to the literal "FG" instead of deriving
                // them from the now-empty name.
                companyLogoTextDraft = "FG";
            }
            else
            {
                companyParkDraft = string.Empty;
            }
        }

        // The shared button style was changed for the whole keyboard and is restored here, so
        // buttons drawn later keep their normal look.
        buttonStyle.fontSize = originalFontSize;
        buttonStyle.alignment = originalAnchor;
        buttonStyle.fontStyle = originalFontStyle;
    }

    /// <summary>
    /// Draws the "step N of 5" label and five segment bars, with the first companyWizardStep
    /// segments in green and the rest in grey. At width 620 each segment is (620 - 4 * 8) / 5 =
    /// 117.6 wide.
    /// </summary>
    private static void DrawWizardProgress(Rect area)
    {
        float width = Math.Min(620f, area.width - 80f);
        float x = area.x + (area.width - width) * .5f;
        GUI.Label(new Rect(x, area.y + 47f, width, 24f), $"Schritt {companyWizardStep} von 5");
        const float gap = 8f;
        float segmentWidth = (width - gap * 4f) / 5f;
        for (int i = 0; i < 5; i++)
        {
            Color previousColor = GUI.color;
            GUI.color = i < companyWizardStep ? new Color(.30f, .72f, .34f, 1f) : new Color(.32f, .32f, .32f, 1f);
            GUI.Box(new Rect(x + i * (segmentWidth + gap), area.y + 72f, segmentWidth, 8f), GUIContent.none, GUI.skin.box);
            GUI.color = previousColor;
        }
    }

    /// <summary>
    /// Lays out a text-entry step: title, hint, a box showing the current draft (or a prompt when
    /// the draft is blank), and the keyboard. The field and keyboard heights are fixed offsets from
    /// area.y, and the navigation row at +430 sits below them.
    /// </summary>
    private static void DrawCompanyTextStep(Rect area, string title, string hint)
    {
        float width = Math.Min(720f, area.width - 70f);
        float x = area.x + (area.width - width) * .5f;
        GUI.Label(new Rect(x, area.y + 102f, width, 30f), title);
        GUI.Label(new Rect(x, area.y + 134f, width, 22f), hint);

        Rect fieldRect = new Rect(x, area.y + 164f, width, 43f);
        GUI.Box(fieldRect, GUIContent.none, GUI.skin.button);
        string current = CurrentCompanyDraft();
        GUI.Label(new Rect(fieldRect.x + 12f, fieldRect.y + 10f, fieldRect.width - 24f, 24f),
            string.IsNullOrWhiteSpace(current) ? "Bitte über die Tastatur eingeben" : current);

        DrawCompanyKeyboard(new Rect(x, area.y + 222f, width, 184f));
    }

    /// <summary>
    /// Draws the back and forward buttons. Back appears only after step 1. Forward appears only
    /// before step 5 and passes canContinue to ManualButton.
    /// </summary>
    private static void DrawCompanyNavigation(Rect area, bool canContinue)
    {
        float width = Math.Min(720f, area.width - 70f);
        float x = area.x + (area.width - width) * .5f;
        float y = area.y + 430f;
        if (companyWizardStep > 1 && ManualButton(new Rect(x, y, 180f, 42f), "◄ Zurück"))
        {
            companyWizardStep--;
        }
        if (companyWizardStep < 5 && ManualButton(new Rect(x + width - 180f, y, 180f, 42f), "Weiter ►", canContinue))
        {
            companyWizardStep++;
            // Moving forward also clears the profile message, so a message from one step is not
            // shown on the next.
            companyProfileMessage = string.Empty;
        }
    }

    /// <summary>
    /// Starts a PNG import from a native file dialog. The image work runs on a thread-pool task,
    /// and its result is applied only when PollCompanyLogoImport later sees the task completed.
    /// </summary>
    private static void SelectCompanyLogoFromComputer()
    {
        // Only one import may run at a time, so while a task is still running a second request
        // just sets a status message.
        if (companyLogoImportTask != null && !companyLogoImportTask.IsCompleted)
        {
            companyLogoLoadMessage = "Logo wird bereits verarbeitet …";
            return;
        }

        // A cancelled dialog returns false with no error text and leaves the message unchanged. A
        // dialog error is shown together with the hint to place PNGs directly in the logo folder.
        if (!NativeFileDialog.TryPickPng(out string selectedPath, out string dialogError))
        {
            if (!string.IsNullOrWhiteSpace(dialogError))
            {
                companyLogoLoadMessage = dialogError + " · Alternativ PNG weiterhin direkt in UserData/Firmenlogos ablegen.";
            }
            return;
        }

        companyLogoLoadMessage = "Logo wird im Hintergrund auf 256 x 256 Pixel gerendert …";
        // The task body catches every exception and turns it into a failed result, so any error
        // from ImportLogoFile reaches the poller as data. Null outputs become empty strings.
        companyLogoImportTask = Task.Run(() =>
        {
            CompanyLogoImportResult result = new CompanyLogoImportResult();
            try
            {
                result.Success = CompanyProfileManager.ImportLogoFile(selectedPath, out string fileName, out string error);
                result.FileName = fileName ?? string.Empty;
                result.Error = error ?? string.Empty;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Error = ex.Message;
            }
            return result;
        });
    }

    /// <summary>
    /// Collects a finished import task and applies it, and returns at once while no task exists or
    /// it is still running. It has to be called repeatedly, for example once per GUI pass, for an
    /// import to take effect.
    /// </summary>
    private static void PollCompanyLogoImport()
    {
        if (companyLogoImportTask == null || !companyLogoImportTask.IsCompleted) return;

        try
        {
            CompanyLogoImportResult result = companyLogoImportTask.Result;
            if (result != null && result.Success)
            {
                // After a success the file list is rescanned and the new file becomes the selected
                // draft, with both delete confirmations reset. RefreshCompanyLogoFiles overwrites
                // the load message, so the final message is set after this call.
                companyLogoFilesScanned = false;
                RefreshCompanyLogoFiles();
                companyLogoFileDraft = result.FileName;
                companyLogoDeleteConfirm = false;
                companyLogoFileDeleteConfirm = string.Empty;
                // If the company profile is already locked, the new logo is also made active. In
                // that case the texture cache is cleared so no old images are reused, and a full
                // online sync is requested.
                if (CompanyProfileManager.IsLocked)
                {
                    if (CompanyProfileManager.SetActiveLogo(result.FileName, out string error))
                    {
                        companyLogoTextures.Clear();
                        OnlineManager.RequestFullSync();
                        companyLogoLoadMessage = "Logo übernommen – Online-Upload wurde gestartet: " + result.FileName;
                    }
                    else
                    {
                        companyLogoLoadMessage = "Logo importiert, aber nicht aktiviert: " + error;
                    }
                }
                else
                {
                    companyLogoLoadMessage = "Logo fertig gerendert und ausgewählt: " + result.FileName;
                }
            }
            else
            {
                // A failed or null result shows its error text, or a generic unknown-error text
                // when the result is null.
                companyLogoLoadMessage = "Logo konnte nicht verarbeitet werden: " + (result?.Error ?? "Unbekannter Fehler");
            }
        }
        catch (Exception ex)
        {
            // Reading Result on a faulted task throws an aggregate exception, so GetBaseException
            // is used to show the inner error message.
            companyLogoLoadMessage = "Logo-Verarbeitung fehlgeschlagen: " + ex.GetBaseException().Message;
        }
        finally
        {
            // The task is dropped in every case, which lets the next SelectCompanyLogoFromComputer
            // call start a new import.
            companyLogoImportTask = null;
        }
    }

    /// <summary>
    /// Rebuilds the list of PNG file names in the logo folder and keeps the selected file
    /// consistent with it. The folder is created if it is missing.
    /// </summary>
    private static void RefreshCompanyLogoFiles()
    {
        companyLogoFiles.Clear();
        companyLogoLoadMessage = string.Empty;
        try
        {
            Directory.CreateDirectory(ModPaths.CompanyLogosDirectory);
            foreach (string filePath in Directory.GetFiles(ModPaths.CompanyLogosDirectory, "*.png"))
            {
                FileInfo info = new FileInfo(filePath);
                // Only non-empty files of at most 1 MiB (1,048,576 bytes) are listed, which
                // matches the size limit used when loading textures.
                if (info.Length > 0 && info.Length <= 1024 * 1024) companyLogoFiles.Add(info.Name);
            }
            // Case-insensitive sorting gives a stable display order no matter how the file system
            // returns names.
            companyLogoFiles.Sort(StringComparer.OrdinalIgnoreCase);
            // Exactly one file is selected automatically. With several files, a previous choice is
            // kept only if that file still exists (compared case-insensitively); otherwise the
            // choice is cleared.
            if (companyLogoFiles.Count == 1)
            {
                companyLogoFileDraft = companyLogoFiles[0];
            }
            else if (!string.IsNullOrWhiteSpace(companyLogoFileDraft)
                && !companyLogoFiles.Exists(name => string.Equals(name, companyLogoFileDraft, StringComparison.OrdinalIgnoreCase)))
            {
                companyLogoFileDraft = string.Empty;
            }
            companyLogoLoadMessage = companyLogoFiles.Count == 0
                ? "Keine PNG-Datei gefunden. Lege ein Logo in den unten angegebenen Ordner und klicke auf Neu laden."
                : (companyLogoFiles.Count == 1
                    ? "1 Logo gefunden und automatisch ausgewählt: " + companyLogoFiles[0]
                    : companyLogoFiles.Count + " Logos gefunden. Bitte eines anklicken.");
        }
        catch (Exception ex)
        {
            companyLogoLoadMessage = "Logos konnten nicht gelesen werden: " + ex.Message;
        }
        // The scanned flag is set even when reading the folder failed, so a failed scan is still
        // marked as done.
        companyLogoFilesScanned = true;
    }

    /// <summary>
    /// Returns a texture for a logo file and caches it by the name as given. It returns null for a
    /// blank name, a missing file, a file that is empty or over 1 MiB, an undecodable image, an
    /// image larger than 1024 on either side, or any exception.
    /// </summary>
    private static Texture2D GetCompanyLogoTexture(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        // A cached entry is reused only if it is not null; a texture that Unity has destroyed also
        // compares equal to null and is loaded again.
        if (companyLogoTextures.TryGetValue(fileName, out Texture2D cached) && cached != null) return cached;
        try
        {
            // Only the file-name part is kept, so any directory parts in fileName are dropped and
            // the file is looked up inside the logo folder.
            string safeName = Path.GetFileName(fileName);
            string filePath = Path.Combine(ModPaths.CompanyLogosDirectory, safeName);
            if (!File.Exists(filePath)) return null;
            byte[] bytes = File.ReadAllBytes(filePath);
            if (bytes.Length == 0 || bytes.Length > 1024 * 1024) return null;
            // The 2x2 size is only a starting point, because LoadImage replaces the texture's size
            // and pixels with those of the decoded PNG.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!UnityEngine.ImageConversion.LoadImage(texture, bytes, false) || texture.width > 1024 || texture.height > 1024)
            {
                // A rejected texture is destroyed instead of cached. Failures are never cached, so
                // a bad file is read again on each call.
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            texture.name = "CompanyLogo_" + Path.GetFileNameWithoutExtension(fileName);
            companyLogoTextures[fileName] = texture;
            return texture;
        }
        catch { return null; }
    }

    /// <summary>
    /// Draws a decorative frame around rect for the active profile frame item. Nothing is drawn for
    /// a null value, "none" or "frame_basic", and any other unknown id is drawn in white.
    /// </summary>
    private static void DrawCleanProfileFrame(Rect rect)
    {
        if ((DpShopManager.ActiveProfileFrame ?? "none") == "none" || (DpShopManager.ActiveProfileFrame ?? "none") == "frame_basic")
        {
            return;
        }
        Color previousColor = GUI.color;

        Color frameColor;
        switch (DpShopManager.ActiveProfileFrame)
        {
            case "frame_bronze": frameColor = new Color(0.95f, 0.50f, 0.18f, 1f); break;
            case "frame_gold": frameColor = new Color(1.00f, 0.78f, 0.14f, 1f); break;
            case "frame_neon": frameColor = new Color(0.88f, 0.42f, 1.00f, 1f); break;
            default: frameColor = Color.white; break;
        }

        GUI.color = frameColor;

        float offset = 3f;
        // The frame lies 3 units outside rect and is built from box-drawing characters drawn as
        // labels. The counts grow with size: a 200x100 rect gives a 206x106 frame, with ceil(206 /
        // 8) = 26 dash characters per edge and ceil(106 / 14) = 8 vertical bars per side.
        Rect frame = new Rect(rect.x - offset, rect.y - offset, rect.width + offset * 2f, rect.height + offset * 2f);
        int horizontalSegments = Math.Max(4, (int)Math.Ceiling(frame.width / 8f));
        int verticalSegments = Math.Max(3, (int)Math.Ceiling(frame.height / 14f));
        string horizontal = new string('─', horizontalSegments);
        string vertical = string.Join("\n", Enumerable.Repeat("│", verticalSegments));

        GUI.Label(new Rect(frame.x + 7f, frame.y - 7f, frame.width - 14f, 18f), horizontal);
        GUI.Label(new Rect(frame.x + 7f, frame.y + frame.height - 11f, frame.width - 14f, 18f), horizontal);
        GUI.Label(new Rect(frame.x - 3f, frame.y + 5f, 18f, frame.height - 10f), vertical);
        GUI.Label(new Rect(frame.x + frame.width - 10f, frame.y + 5f, 18f, frame.height - 10f), vertical);
        GUI.Label(new Rect(frame.x - 3f, frame.y - 7f, 18f, 18f), "┌");
        GUI.Label(new Rect(frame.x + frame.width - 11f, frame.y - 7f, 18f, 18f), "┐");
        GUI.Label(new Rect(frame.x - 3f, frame.y + frame.height - 11f, 18f, 18f), "└");
        GUI.Label(new Rect(frame.x + frame.width - 11f, frame.y + frame.height - 11f, 18f, 18f), "┘");

        // The neon frame adds a second, cyan pair of horizontal lines just inside rect; no inner
        // vertical lines are drawn.
        if ((DpShopManager.ActiveProfileFrame ?? "none") == "frame_neon")
        {
            GUI.color = new Color(0.32f, 0.88f, 1f, 0.95f);

            Rect innerFrame = new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f);
            int neonHorizontalSegments = Math.Max(4, (int)Math.Ceiling(innerFrame.width / 8f));
            string neonHorizontal = new string('─', neonHorizontalSegments);

            GUI.Label(new Rect(innerFrame.x + 7f, innerFrame.y - 7f, innerFrame.width - 14f, 18f), neonHorizontal);
            GUI.Label(new Rect(innerFrame.x + 7f, innerFrame.y + innerFrame.height - 11f, innerFrame.width - 14f, 18f), neonHorizontal);
        }

        GUI.color = previousColor;
    }

    /// <summary>
    /// Shows an uploaded logo centred in a box, or a "no preview" text when GetCompanyLogoTexture
    /// returns null. The profile frame is drawn only around a logo that loaded.
    /// </summary>
    private static void DrawUploadedCompanyLogo(Rect rect, string fileName)
    {
        Texture2D texture = GetCompanyLogoTexture(fileName);
        GUI.Box(rect, GUIContent.none, GUI.skin.box);
        if (texture == null)
        {
            GUI.Label(new Rect(rect.x + 8f, rect.y + rect.height * 0.5f - 12f, rect.width - 16f, 24f), "Keine Vorschau");
            return;
        }
        // The scale fits the image inside the box minus 12 units of padding and keeps its aspect
        // ratio. For a 140x140 box and a 256x128 image, scale = min(128 / 256, 128 / 128) = 0.5,
        // so it is drawn at 128x64 in the centre.
        float scale = Math.Min((rect.width - 12f) / texture.width, (rect.height - 12f) / texture.height);
        float drawWidth = texture.width * scale;
        float drawHeight = texture.height * scale;
        Rect imageRect = new Rect(rect.x + (rect.width - drawWidth) * 0.5f,
                                  rect.y + (rect.height - drawHeight) * 0.5f,
                                  drawWidth, drawHeight);
        GUIStyle imageStyle = GUI.skin.label;
        Texture2D previousBackground = imageStyle.normal.background;
        Color previousTextColor = imageStyle.normal.textColor;
        TextAnchor previousAnchor = imageStyle.alignment;
        try
        {
            // The texture is drawn as the background of the shared label style, with the text made
            // transparent. The finally block restores the style, so other labels never pick up the
            // logo even if drawing throws.
            imageStyle.normal.background = texture;
            imageStyle.normal.textColor = Color.clear;
            imageStyle.alignment = TextAnchor.MiddleCenter;
            GUI.Label(imageRect, GUIContent.none, imageStyle);
        }
        finally
        {
            imageStyle.normal.background = previousBackground;
            imageStyle.normal.textColor = previousTextColor;
            imageStyle.alignment = previousAnchor;
        }

        DrawCleanProfileFrame(rect);
    }
}
