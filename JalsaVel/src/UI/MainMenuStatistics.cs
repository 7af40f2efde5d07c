/*
 * Adds a runtime layer to the game's main menu: two side buttons for statistics and credits, a
 * branding label, a statistics panel and a credits panel. OnSceneLoaded tears down any earlier
 * layer and, for the main menu scene, arms a 1.25 s real-time timer. Update polls that timer and
 * calls TryBuild, which re-arms for 2 s whenever the native menu or a template button is not found
 * yet. Every button is a new UI object that copies the template button's Image and Button state
 * and gets its own legacy UI.Text label. Static fields hold the built objects and view state.
 * Opening a panel hides the native menu, and closing it or DestroyUi shows the menu again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using JalsaVel.Core;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Il2Cpp;
using UiText = UnityEngine.UI.Text;

namespace JalsaVel.UI
{
    /// <summary>
    /// All state is static. OnSceneLoaded and Update are the only members reachable from outside
    /// the class; everything else runs from them or from button callbacks.
    /// </summary>
    internal static class MainMenuStatistics
    {
        /// <summary>
        /// Compared ordinally, so the scene name must match exactly, including case.
        /// </summary>
        private const string MainMenuScene = "Main_Menu_Scene";
        /// <summary>
        /// TryBuild searches for this name to destroy a leftover root before it builds a new one.
        /// </summary>
        private const string RootName = "FairgroundMoney_StatisticsUI";
        /// <summary>
        /// True only while the most recently loaded scene is the main menu; Update does nothing
        /// otherwise.
        /// </summary>
        private static bool mainMenuActive;
        /// <summary>
        /// Selects session data (true) or persistent totals (false) in Refresh. OpenPanel resets it
        /// to false, so the panel always opens on totals.
        /// </summary>
        private static bool showSession;
        /// <summary>
        /// Set when the first reset dialog opens and cleared on every cancel, confirm, open or
        /// close path.
        /// </summary>
        private static bool confirmReset;
        /// <summary>
        /// buildPending and buildAt together form a one-shot timer. buildAt is measured on the
        /// Time.realtimeSinceStartup clock.
        /// </summary>
        private static bool buildPending;
        private static float buildAt;
        /// <summary>
        /// Parent of every added object, so destroying it removes the whole layer.
        /// </summary>
        private static GameObject? root;
        private static GameObject? statisticsButton;
        private static GameObject? creditsButton;
        private static GameObject? brandingLabel;
        private static GameObject? panel;
        private static GameObject? creditsPanel;
        private static GameObject? content;
        private static GameObject? resetConfirmation;
        private static GameObject? finalResetConfirmation;
        /// <summary>
        /// Native menu button whose graphic and interaction state every clone copies. The build
        /// cannot proceed without it.
        /// </summary>
        private static Button? templateButton;
        private static Component? templateText;
        /// <summary>
        /// The game's own main menu object. It is hidden while either panel is open.
        /// </summary>
        private static GameObject? nativeMainMenu;

        /// <summary>
        /// Runs on every scene change. DestroyUi first clears any pending build, so a timer armed
        /// for an earlier scene cannot fire in a different one.
        /// </summary>
        internal static void OnSceneLoaded(string sceneName)
        {
            mainMenuActive = string.Equals(sceneName, MainMenuScene, StringComparison.Ordinal);
            DestroyUi();
            if (mainMenuActive)
            {
                buildPending = true;
                // The build is deferred instead of run now. For example, a load at t=10.0 s makes
                // Update build at the first frame with t ≥ 11.25 s.
                buildAt = Time.realtimeSinceStartup + 1.25f;
            }
        }

        internal static void Update()
        {
            // Real time is used, so a paused or slowed game clock does not hold back the build.
            if (!mainMenuActive || !buildPending || Time.realtimeSinceStartup < buildAt)
            {
                return;
            }

            // Cleared before TryBuild so that only TryBuild's own retry path can re-arm the timer.
            buildPending = false;
            TryBuild();
        }

        private static void TryBuild()
        {
            try
            {
                // Removes a root with the same name left from an earlier build, so two layers
                // never stack.
                GameObject? existing = GameObject.Find(RootName);
                if (existing != null)
                {
                    UnityEngine.Object.Destroy(existing);
                }

                FindTemplates();
                // Retry path for when the menu is not set up yet: the timer is re-armed 2 s ahead
                // and nothing is built.
                if (nativeMainMenu == null || templateButton == null)
                {
                    ModLog.Warning("[StatisticsUI] Kein geeigneter Hauptmenü-Button/Text gefunden. Neuer Versuch in 2 Sekunden.");
                    buildPending = true;
                    buildAt = Time.realtimeSinceStartup + 2f;
                    return;
                }

                root = CreateUiGameObject(RootName);
                // Root becomes a sibling of the native menu, not a child. Deactivating the menu in
                // OpenPanel therefore leaves the added layer visible. The menu itself is used as
                // parent only when it has no parent.
                Transform parent = nativeMainMenu.transform.parent != null ? nativeMainMenu.transform.parent : nativeMainMenu.transform;
                root.transform.SetParent(parent, false);
                Stretch(root.GetComponent<RectTransform>());
                // Later siblings draw over earlier ones in Unity UI, so this puts the layer above
                // the native menu.
                root.transform.SetAsLastSibling();

                // Order matters: the panels are created after the side buttons and branding, so as
                // later children of root they draw over them when open.
                BuildMenuButton();
                BuildCreditsMenuButton();
                BuildBranding();
                BuildPanel();
                BuildCreditsPanel();
                // Both panels start hidden. The statistics content is already filled by the
                // Refresh call inside BuildPanel.
                panel!.SetActive(false);
                creditsPanel!.SetActive(false);
                ModLog.Debug("[StatisticsUI] Native Unity-UI ohne TextMeshPro erfolgreich erstellt. Statistik-Button ist aktiv.");
            }
            catch (Exception ex)
            {
                ModLog.Error($"[StatisticsUI] Aufbau fehlgeschlagen: {ex}");
                DestroyUi();
            }
        }

        /// <summary>
        /// Locates the native main menu and picks the template button, preferring a settings
        /// button, then the first labelled button, then the largest visible one.
        /// </summary>
        private static void FindTemplates()
        {
            templateButton = null;
            templateText = null;
            nativeMainMenu = null;
            nativeMainMenu = null;
            // Includes inactive objects. The first Menu_Manager with a non-null Main_Menu wins.
            foreach (Menu_Manager menuManager in UnityEngine.Object.FindObjectsOfType<Menu_Manager>(true))
            {
                if (menuManager == null || menuManager.Main_Menu == null)
                {
                    continue;
                }

                nativeMainMenu = menuManager.Main_Menu;
                break;
            }

            if (nativeMainMenu == null)
            {
                return;
            }

            // Inactive buttons are included in the text-based search.
            Button[] buttons = nativeMainMenu.GetComponentsInChildren<Button>(true);
            Button? firstWithText = null;
            foreach (Button candidate in buttons)
            {
                if (candidate == null)
                {
                    continue;
                }

                // Buttons without readable text are skipped. ReadText returns an empty string when
                // no text component exists.
                string text = ReadText(candidate.gameObject);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                firstWithText ??= candidate;
                string normalized = text.Trim().ToLowerInvariant();
                // Matches the settings entry by its German or English label, case-insensitively
                // after ToLowerInvariant.
                if (normalized.Contains("einstellungen") || normalized.Contains("settings"))
                {
                    templateButton = candidate;
                    break;
                }
            }

            // Falls back to the first button that had any text when no settings button matched.
            templateButton ??= firstWithText;

            // Geometric fallback, used only when no button had readable text: the largest active
            // button at least 180×35 units. A 250×50 button (area 12500) beats a 200×40 one (area
            // 8000).
            if (templateButton == null)
            {
                float bestArea = 0f;
                foreach (Button candidate in buttons)
                {
                    if (candidate == null || !candidate.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    RectTransform? rect = candidate.GetComponent<RectTransform>();
                    if (rect == null || rect.rect.width < 180f || rect.rect.height < 35f)
                    {
                        continue;
                    }

                    float area = Math.Abs(rect.rect.width * rect.rect.height);
                    if (area > bestArea)
                    {
                        bestArea = area;
                        templateButton = candidate;
                    }
                }
            }

            if (templateButton != null)
            {
                // templateText is read only by the log line below.
                templateText = FindTextComponent(templateButton.gameObject);
            }

            ModLog.Debug($"[StatisticsUI] Main_Menu gefunden: {nativeMainMenu.name}; Buttons darin: {buttons.Length}; Vorlage: {(templateButton != null ? templateButton.gameObject.name : "<keine>")}; Text-Komponente: {(templateText != null ? templateText.GetType().FullName : "<keine - eigener Text wird benutzt>")}");
        }

        private static void BuildMenuButton()
        {
            // Both side buttons are children of root, so they stay visible when the native menu is
            // hidden.
            statisticsButton = CloneButton(templateButton!.gameObject, root!.transform, "Statistics_MenuButton", "Statistik", OpenPanel);
            PlaceWirtschaftsmodusSideButton(statisticsButton, 0);
        }

        private static void BuildCreditsMenuButton()
        {
            creditsButton = CloneButton(templateButton!.gameObject, root!.transform, "Galrinia_Credits_MenuButton", "Credits", OpenCreditsPanel);
            PlaceWirtschaftsmodusSideButton(creditsButton, 1);
        }

        /// <summary>
        /// Pins a cloned button to the top-right corner of root. Row 0 sits at y = -118 and row 1
        /// at -118 - 62 = -180; at 52 units tall that leaves a 10-unit gap between them.
        /// </summary>
        private static void PlaceWirtschaftsmodusSideButton(GameObject? button, int row)
        {
            // Verwendet die bereits im Spiel funktionierende Größenstruktur als Basis.
            // Die zusätzlichen Menüpunkte liegen rechts und beeinflussen das
            // Original-Layout nicht.
            if (button == null)
            {
                return;
            }

            RectTransform rect = button.GetComponent<RectTransform>();
            // CopyRect carries over the template's scale and rotation. The lines below then
            // override anchors, pivot, size, position and scale, so only the rotation survives.
            CopyRect(templateButton!.GetComponent<RectTransform>(), rect);
            rect.SetParent(root!.transform, false);
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.sizeDelta = new Vector2(245f, 52f);
            rect.anchoredPosition = new Vector2(-28f, -118f - row * 62f);
            rect.localScale = Vector3.one;

            // A LayoutElement with ignoreLayout keeps a parent layout group from moving the button
            // away from this fixed position.
            LayoutElement? layout = button.GetComponent<LayoutElement>();
            if (layout != null)
            {
                layout.ignoreLayout = true;
                layout.preferredWidth = 245f;
                layout.preferredHeight = 52f;
            }

            // This finds the UI.Text overlay that CloneButton added and writes the row's label
            // into it again.
            Component? text = FindTextComponent(button);
            if (text != null)
            {
                SetTextComponent(text, row == 0 ? "Statistik" : "Credits");
            }
        }

        /// <summary>
        /// Full-screen overlay with a centred card covering 22–78 % of the width and 10–90 % of the
        /// height. Labels are placed top to bottom using card-relative anchor fractions.
        /// </summary>
        private static void BuildCreditsPanel()
        {
            creditsPanel = CreateRect("Galrinia_Credits_Panel", root!.transform);
            Stretch(creditsPanel.GetComponent<RectTransform>());
            Image overlay = creditsPanel.AddComponent<Image>();
            // The overlay Image also catches clicks, so elements behind the panel do not react
            // while it is open.
            overlay.color = new Color(0f, 0f, 0f, 0.78f);

            GameObject card = CreateRect("Credits_Card", creditsPanel.transform);
            RectTransform cardRect = card.GetComponent<RectTransform>();
            cardRect.anchorMin = new Vector2(0.22f, 0.10f);
            cardRect.anchorMax = new Vector2(0.78f, 0.90f);
            cardRect.offsetMin = Vector2.zero;
            cardRect.offsetMax = Vector2.zero;
            Image cardImage = card.AddComponent<Image>();
            cardImage.color = new Color(0.035f, 0.035f, 0.035f, 0.97f);

            CreateLabel(card.transform, "WIRTSCHAFTSMODUS GALRINIA – CREDITS", 0.05f, 0.88f, 0.95f, 0.97f, 32, UiAlignment.Center);
            CreateLabel(card.transform, "GALRINIA", 0.08f, 0.76f, 0.92f, 0.83f, 27, UiAlignment.Center);
            CreateLabel(card.transform, "Entwickler & Projektleitung\nKonzept und Entwicklung des Wirtschaftsmodus", 0.08f, 0.65f, 0.92f, 0.76f, 21, UiAlignment.Center);
            CreateLabel(card.transform, "MITWIRKENDE", 0.08f, 0.56f, 0.92f, 0.63f, 25, UiAlignment.Center);
            CreateLabel(card.transform, "Jorin  –  Beta-Tester\n\nVelkor  –  Ideen & Unterstützung beim Modding\n\nMirabo  –  Marketing & Videos", 0.10f, 0.34f, 0.90f, 0.56f, 21, UiAlignment.Center);
            CreateLabel(card.transform, "BESONDERER DANK", 0.08f, 0.25f, 0.92f, 0.32f, 24, UiAlignment.Center);
            CreateLabel(card.transform, "Danke an alle Spieler, die den Wirtschaftsmodus spielen, testen\nund durch Feedback und Ideen unterstützen.\n\nDanke fürs Spielen! ♥", 0.08f, 0.09f, 0.92f, 0.25f, 20, UiAlignment.Center);

            // Back button centred at the bottom of the card, from 37 % to 63 % of its width.
            CloneButton(templateButton!.gameObject, card.transform, "Credits_BackButton", "Zurück", CloseCreditsPanel, new Vector2(0.37f, 0.02f), new Vector2(0.63f, 0.085f));
        }

        /// <summary>
        /// Shows the credits panel on its own: the native menu and the statistics panel are hidden
        /// first.
        /// </summary>
        private static void OpenCreditsPanel()
        {
            if (creditsPanel == null)
            {
                return;
            }

            if (nativeMainMenu != null)
            {
                nativeMainMenu.SetActive(false);
            }

            if (panel != null)
            {
                panel.SetActive(false);
            }

            creditsPanel.SetActive(true);
            // Moved to last sibling so it draws over the side buttons and the statistics panel.
            creditsPanel.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Only restores the native menu. The statistics panel was already hidden when the credits
        /// panel opened.
        /// </summary>
        private static void CloseCreditsPanel()
        {
            if (creditsPanel != null)
            {
                creditsPanel.SetActive(false);
            }

            if (nativeMainMenu != null)
            {
                nativeMainMenu.SetActive(true);
            }
        }

        private static void BuildBranding()
        {
            // Spans 20–80 % of the width near the top edge of root.
            brandingLabel = CreateLabel(root!.transform, "WIRTSCHAFTSMODUS VON GALRINIA", 0.20f, 0.915f, 0.80f, 0.985f, 30, UiAlignment.Center).gameObject;
            brandingLabel.name = "Galrinia_Wirtschaftsmodus_Branding";
        }



        /// <summary>
        /// Card layout in card-relative fractions: title 0.90–0.98, tab row 0.82–0.89, content
        /// 0.15–0.80 and bottom button row 0.045–0.12.
        /// </summary>
        private static void BuildPanel()
        {
            panel = CreateRect("Statistics_Panel", root!.transform);
            Stretch(panel.GetComponent<RectTransform>());
            Image overlay = panel.AddComponent<Image>();
            overlay.color = new Color(0f, 0f, 0f, 0.72f);

            GameObject card = CreateRect("Card", panel.transform);
            RectTransform cardRect = card.GetComponent<RectTransform>();
            cardRect.anchorMin = new Vector2(0.18f, 0.08f);
            cardRect.anchorMax = new Vector2(0.82f, 0.92f);
            cardRect.offsetMin = Vector2.zero;
            cardRect.offsetMax = Vector2.zero;
            Image cardImage = card.AddComponent<Image>();
            cardImage.color = new Color(0.035f, 0.035f, 0.035f, 0.96f);

            CreateLabel(card.transform, "WIRTSCHAFTSMODUS VON GALRINIA – STATISTIK", 0.04f, 0.90f, 0.96f, 0.98f, 34, UiAlignment.Center);

            // Tab buttons switch the data source and rebuild only the content area.
            CloneButton(templateButton!.gameObject, card.transform, "SessionButton", "Sitzung", () => { showSession = true; Refresh(); }, new Vector2(0.05f, 0.82f), new Vector2(0.31f, 0.89f));
            CloneButton(templateButton!.gameObject, card.transform, "TotalButton", "Gesamt", () => { showSession = false; Refresh(); }, new Vector2(0.33f, 0.82f), new Vector2(0.59f, 0.89f));
            CloneButton(templateButton!.gameObject, card.transform, "CloseTopButton", "Zurück", ClosePanel, new Vector2(0.72f, 0.82f), new Vector2(0.95f, 0.89f));

            // The content object is the only part Refresh clears; everything else in the card is
            // built once.
            content = CreateRect("Statistics_Content", card.transform);
            RectTransform contentRect = content.GetComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0.05f, 0.15f);
            contentRect.anchorMax = new Vector2(0.95f, 0.80f);
            contentRect.offsetMin = Vector2.zero;
            contentRect.offsetMax = Vector2.zero;

            CloneButton(templateButton!.gameObject, card.transform, "ResetButton", "Neues Unternehmen", ShowResetConfirmation, new Vector2(0.05f, 0.045f), new Vector2(0.30f, 0.12f));
            CloneButton(templateButton!.gameObject, card.transform, "ExportButton", "CSV exportieren", ExportStatistics, new Vector2(0.32f, 0.045f), new Vector2(0.62f, 0.12f));
            CloneButton(templateButton!.gameObject, card.transform, "BackButton", "Zurück", ClosePanel, new Vector2(0.72f, 0.045f), new Vector2(0.95f, 0.12f));
            // Built after the other card children so the dialogs draw above them.
            BuildResetConfirmation(card.transform);
            Refresh();
        }


        /// <summary>
        /// Two-stage reset dialog. Both stages share one rect in the middle of the card. The first
        /// explains the reset and the second offers keep-guild, leave-guild or cancel. Both stages
        /// start hidden.
        /// </summary>
        private static void BuildResetConfirmation(Transform parent)
        {
            resetConfirmation = CreateRect("ResetConfirmation", parent);
            RectTransform rect = resetConfirmation.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.18f, 0.30f);
            rect.anchorMax = new Vector2(0.82f, 0.68f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image background = resetConfirmation.AddComponent<Image>();
            background.color = new Color(0.04f, 0.04f, 0.04f, 0.99f);

            CreateLabel(
                resetConfirmation.transform,
                "NEUES UNTERNEHMEN STARTEN?\n\nZurückgesetzt werden Kontostand, Statistiken, Besitz, Verschleiß, Betriebskosten, Erfolge und Unternehmensfortschritt.\nDie Einstellungen bleiben erhalten. Vorher wird automatisch ein Backup erstellt.",
                0.06f, 0.40f, 0.94f, 0.94f,
                23,
                UiAlignment.Center
            );

            // Swaps the first stage for the second and raises the second above its siblings.
            CloneButton(templateButton!.gameObject, resetConfirmation.transform, "ContinueReset", "Weiter", () =>
            {
                resetConfirmation!.SetActive(false);
                finalResetConfirmation!.SetActive(true);
                finalResetConfirmation.transform.SetAsLastSibling();
            }, new Vector2(0.08f, 0.08f), new Vector2(0.46f, 0.32f));

            CloneButton(templateButton!.gameObject, resetConfirmation.transform, "CancelReset", "Abbrechen", () =>
            {
                confirmReset = false;
                resetConfirmation!.SetActive(false);
            }, new Vector2(0.54f, 0.08f), new Vector2(0.92f, 0.32f));

            resetConfirmation.SetActive(false);

            finalResetConfirmation = CreateRect("FinalResetConfirmation", parent);
            RectTransform finalRect = finalResetConfirmation.GetComponent<RectTransform>();
            finalRect.anchorMin = new Vector2(0.18f, 0.30f);
            finalRect.anchorMax = new Vector2(0.82f, 0.68f);
            finalRect.offsetMin = Vector2.zero;
            finalRect.offsetMax = Vector2.zero;

            Image finalBackground = finalResetConfirmation.AddComponent<Image>();
            finalBackground.color = new Color(0.04f, 0.04f, 0.04f, 0.995f);

            CreateLabel(
                finalResetConfirmation.transform,
                "LETZTE SICHERHEITSABFRAGE\n\nWirklich alles zurücksetzen und mit dem Startkapital neu beginnen?\n\nFalls du in einem Verband bist, kannst du deine Mitgliedschaft und Rolle behalten oder den Verband bewusst verlassen.",
                0.06f, 0.48f, 0.94f, 0.94f,
                22,
                UiAlignment.Center
            );

            // StartNewCompany reports success as a bool, with the backup path and an error text as
            // out values. Only on success is the guild kept and the view switched to refreshed
            // totals. The message shows just the backup file name. The dialog closes whether the
            // reset succeeded or failed.
            CloneButton(templateButton!.gameObject, finalResetConfirmation.transform, "ConfirmCompanyResetKeepGuild", "JA – IM VERBAND BLEIBEN", () =>
            {
                if (CompanyResetManager.StartNewCompany(out string backupPath, out string error))
                {
                    GuildCommunityManager.ConfirmCompanyResetKeepsGuild();
                    Hud.ShowMessage("Neues Unternehmen gestartet – Verband und Rolle bleiben erhalten. Backup: " + System.IO.Path.GetFileName(backupPath), 8f);
                    showSession = false;
                    Refresh();
                }
                else
                {
                    Hud.ShowMessage("Zurücksetzen fehlgeschlagen: " + error, 6f);
                }
                confirmReset = false;
                finalResetConfirmation!.SetActive(false);
            }, new Vector2(0.04f, 0.08f), new Vector2(0.42f, 0.32f));

            // The whole reset runs inside LeaveGuildAndStartNewCompany. This handler only resets
            // the view state and closes the dialog.
            CloneButton(templateButton!.gameObject, finalResetConfirmation.transform, "ConfirmCompanyResetLeaveGuild", "JA – VERBAND VERLASSEN", () =>
            {
                GuildCommunityManager.LeaveGuildAndStartNewCompany();
                showSession = false;
                confirmReset = false;
                finalResetConfirmation!.SetActive(false);
            }, new Vector2(0.44f, 0.08f), new Vector2(0.78f, 0.32f));

            CloneButton(templateButton!.gameObject, finalResetConfirmation.transform, "CancelFinalReset", "Nein", () =>
            {
                confirmReset = false;
                finalResetConfirmation!.SetActive(false);
            }, new Vector2(0.80f, 0.08f), new Vector2(0.96f, 0.32f));

            finalResetConfirmation.SetActive(false);
        }

        /// <summary>
        /// Rebuilds the content area from scratch. Destroy is deferred to the end of the frame, so
        /// old and new labels exist together until then.
        /// </summary>
        private static void Refresh()
        {
            if (content == null)
            {
                return;
            }

            for (int i = content.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(content.transform.GetChild(i).gameObject);
            }

            // One snapshot feeds both columns, so every figure comes from the same moment.
            var snapshot = showSession ? EconomyStatistics.GetSession() : EconomyStatistics.GetTotal();
            string periodLabel = showSession ? "SITZUNG (seit Spielstart)" : "GESAMT (dauerhaft gespeichert)";

            CreateLabel(content.transform, periodLabel, 0, 0.955f, 1.00f, 1.000f, 18, UiAlignment.Center);

            // The profit format has three sections: 12.5 shows as "+12.50", -3 as "-3.00", and
            // zero as "0.00" with no sign.
            List<(string Caption, string Value)> financeRows = new()
            {
                (periodLabel + " – Kontostand", $"{MoneyManager.Balance:0.00} €"),
                ("Gewinn / Verlust", $"{snapshot.Profit:+0.00;-0.00;0.00} €"),
                ("Gesamte Einnahmen", $"{snapshot.IncomeTotal:0.00} €"),
                ("Kasseneinnahmen", $"{snapshot.CashierIncome:0.00} €"),
                ("Chip-Einnahmen", $"{snapshot.ChipIncome:0.00} €"),
                ("Gesamtausgaben", $"{snapshot.ExpensesTotal:0.00} €"),
                ("Einnahmen / Stunde", $"{snapshot.IncomePerHour:0.00} €")
            };

            List<(string Caption, string Value)> activityRows = new()
            {
                ("Abgeschlossene Verkäufe", snapshot.SaleCount.ToString()),
                ("Gesammelte Chips", snapshot.ChipCount.ToString()),
                ("Bezahlte Fahrten", snapshot.RideCount.ToString()),
                ("Ø Verkauf", $"{snapshot.AverageSale:0.00} €"),
                ("Ø Chip", $"{snapshot.AverageChip:0.00} €"),
                ("Ø Fahrt", $"{snapshot.AverageRideExpense:0.00} €"),
                ("Spielzeit", EconomyStatistics.FormatDuration(snapshot.PlaySeconds))
            };

            // Two columns with a 4 % gap between them. Each takes seven rows, from 0.93 down to
            // 0.265.
            DrawColumn(financeRows, 0.00f, 0.48f);
            DrawColumn(activityRows, 0.52f, 1.00f);

            var rideCounts = showSession ? RideStatistics.GetSessionRideCounts() : RideStatistics.GetRideCounts();
            // The ride section starts at 0.18. Its header reaches 0.255, just below the columns'
            // lower edge. The right side shows favourite, owned count and owned value in rows at
            // 0.18, 0.11 and 0.05.
            float rideY = 0.180f;
            CreateLabel(content.transform, "TOP-FAHRGESCHÄFTE (" + periodLabel + ")", 0.00f, rideY, 0.48f, rideY + 0.075f, 20, UiAlignment.Left);
            CreateLabel(content.transform, "Favorit", 0.52f, rideY, 0.68f, rideY + 0.075f, 20, UiAlignment.Left);
            CreateLabel(content.transform, RideStatistics.GetFavoriteRide(showSession), 0.68f, rideY, 1.00f, rideY + 0.075f, 20, UiAlignment.Right);

            CreateLabel(content.transform, "Gekauft", 0.52f, rideY - 0.070f, 0.68f, rideY - 0.010f, 18, UiAlignment.Left);
            CreateLabel(content.transform, $"{RideOwnershipManager.OwnedRideCount} / {RideOwnershipManager.DetectedRideCount}", 0.68f, rideY - 0.070f, 1.00f, rideY - 0.010f, 18, UiAlignment.Right);
            CreateLabel(content.transform, "Besitzwert", 0.52f, rideY - 0.130f, 0.72f, rideY - 0.070f, 18, UiAlignment.Left);
            // N2 formats with the current culture's group and decimal separators.
            CreateLabel(content.transform, $"{RideOwnershipManager.OwnedRideValue:N2} €", 0.72f, rideY - 0.130f, 1.00f, rideY - 0.070f, 18, UiAlignment.Right);

            // The list starts at 0.114. After each row rideY drops by 0.058: 0.114, then 0.056,
            // then -0.002. The third row is below the 0.005 cutoff, so with these values two rows
            // fit.
            rideY -= 0.066f;
            int rideRows = 0;
            // Most-ridden first; ties are sorted by name, ignoring case.
            foreach (var item in rideCounts.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (rideRows >= 4)
                {
                    break;
                }

                if (rideY < 0.005f)
                {
                    break;
                }

                CreateLabel(content.transform, item.Key, 0.02f, rideY, 0.32f, rideY + 0.060f, 18, UiAlignment.Left);
                CreateLabel(content.transform, $"{item.Value} Fahrt(en)", 0.31f, rideY, 0.48f, rideY + 0.060f, 18, UiAlignment.Right);
                rideY -= 0.058f;
                rideRows++;
            }

            // The placeholder takes the first list slot at 0.114 when no rides are counted.
            if (rideRows == 0)
            {
                CreateLabel(content.transform, "Noch keine Fahrten erfasst.", 0.02f, rideY, 0.48f, rideY + 0.060f, 18, UiAlignment.Left);
            }
        }

        /// <summary>
        /// StatisticsExporter returns the written path, and only its file name is shown. A failure
        /// is logged in full and reported briefly in the HUD.
        /// </summary>
        private static void ExportStatistics()
        {
            try
            {
                string path = StatisticsExporter.ExportCsv();
                Hud.ShowMessage("Statistik exportiert: " + System.IO.Path.GetFileName(path), 4f);
            }
            catch (Exception ex)
            {
                ModLog.Error($"[StatisticsUI] CSV-Export fehlgeschlagen: {ex}");
                Hud.ShowMessage("CSV-Export fehlgeschlagen – siehe Log.", 4f);
            }
        }

        /// <summary>
        /// Each row is 0.095 high, starting at 0.93. Seven rows end at 0.93 - 7×0.095 = 0.265. The
        /// caption takes the left 62 % of the column and the value the rest.
        /// </summary>
        private static void DrawColumn(List<(string Caption, string Value)> rows, float xMin, float xMax)
        {
            float y = 0.93f;
            foreach (var row in rows)
            {
                float bottom = y - 0.095f;
                // The caption/value split lies 62 % across the column. For the right column
                // (0.52–1.00) that is 0.52 + 0.48 × 0.62 ≈ 0.818.
                CreateLabel(content!.transform, row.Caption, xMin, bottom, xMin + ((xMax - xMin) * 0.62f), y, 21, UiAlignment.Left);
                CreateLabel(content!.transform, row.Value, xMin + ((xMax - xMin) * 0.62f), bottom, xMax, y, 22, UiAlignment.Right);
                y -= 0.095f;
            }
        }

        /// <summary>
        /// Always opens on totals with both reset stages hidden. Content is refreshed before the
        /// panel becomes visible.
        /// </summary>
        private static void OpenPanel()
        {
            showSession = false;
            confirmReset = false;
            if (resetConfirmation != null)
            {
                resetConfirmation.SetActive(false);
            }

            if (finalResetConfirmation != null)
            {
                finalResetConfirmation.SetActive(false);
            }

            Refresh();
            panel?.SetActive(true);

            if (nativeMainMenu != null) nativeMainMenu.SetActive(false);
        }

        /// <summary>
        /// Hides the panel and any open reset stage, then brings the native menu back.
        /// </summary>
        private static void ClosePanel()
        {
            confirmReset = false;
            resetConfirmation?.SetActive(false);
            finalResetConfirmation?.SetActive(false);
            panel?.SetActive(false);

            if (nativeMainMenu != null) nativeMainMenu.SetActive(true);
        }

        /// <summary>
        /// Only the first stage is shown. The second is reached through its Continue button.
        /// </summary>
        private static void ShowResetConfirmation()
        {
            confirmReset = true;
            resetConfirmation?.SetActive(true);
            resetConfirmation?.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Finds the large visible menu buttons and sorts them by world-space centre height, lowest
        /// first. The lowest becomes quit and the next one up becomes credits. Both stay null
        /// unless at least two candidates pass the 180×35 size filter.
        /// </summary>
        private static void FindBottomMainMenuButtons(out Button? credits, out Button? quit)
        {
            credits = null;
            quit = null;
            if (nativeMainMenu == null)
            {
                return;
            }

            List<Button> candidates = new();
            foreach (Button button in nativeMainMenu.GetComponentsInChildren<Button>(true))
            {
                if (button == null || !button.gameObject.activeInHierarchy)
                {
                    continue;
                }

                RectTransform? rect = button.GetComponent<RectTransform>();
                if (rect == null || rect.rect.width < 180f || rect.rect.height < 35f)
                {
                    continue;
                }

                candidates.Add(button);
            }

            candidates.Sort((a, b) =>
            {
                RectTransform ar = a.GetComponent<RectTransform>();
                RectTransform br = b.GetComponent<RectTransform>();
                float ay = ar.TransformPoint(ar.rect.center).y;
                float by = br.TransformPoint(br.rect.center).y;
                return ay.CompareTo(by);
            });

            if (candidates.Count >= 2)
            {
                quit = candidates[0];
                credits = candidates[1];
            }

            ModLog.Debug($"[StatisticsUI] Geometrische Menüerkennung: große sichtbare Buttons={candidates.Count}; unten={(quit != null ? quit.gameObject.name : "<keiner>")}; darüber={(credits != null ? credits.gameObject.name : "<keiner>")}");
        }

        /// <summary>
        /// Scans every Button in the scene, inactive ones included, and returns the first whose
        /// lowercased label contains any fragment. Fragments are compared as given, so only
        /// lowercase fragments can match.
        /// </summary>
        private static Button? FindButtonByText(params string[] fragments)
        {
            foreach (Button button in UnityEngine.Object.FindObjectsOfType<Button>(true))
            {
                string label = ReadText(button.gameObject).ToLowerInvariant();
                foreach (string fragment in fragments)
                {
                    if (label.Contains(fragment))
                    {
                        return button;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a new button object instead of instantiating the source, so none of the source's
        /// children or scripts come along. Only the Image look and Button interaction state are
        /// copied. Without a template Image the button gets a plain dark fill.
        /// </summary>
        private static GameObject CloneButton(GameObject source, Transform parent, string name, string text, Action click, Vector2? anchorMin = null, Vector2? anchorMax = null)
        {
            GameObject clone = CreateRect(name, parent);
            RectTransform rect = clone.GetComponent<RectTransform>();

            Image image = clone.AddComponent<Image>();
            Button? sourceButton = source != null ? source.GetComponent<Button>() : null;
            Image? template = null;
            if (sourceButton != null && sourceButton.targetGraphic != null)
            {
                // The button's target graphic is preferred as the template. TryCast gives null
                // when that graphic is not an Image, and then the Image on the source object is
                // used.
                template = sourceButton.targetGraphic.TryCast<Image>();
            }
            template ??= source != null ? source.GetComponent<Image>() : null;
            if (template != null)
            {
                // IL2CPP structs/properties must be copied explicitly.
                image.sprite = template.sprite;
                image.overrideSprite = template.overrideSprite;
                image.material = template.material;
                image.color = template.color;
                image.type = template.type;
                image.preserveAspect = template.preserveAspect;
                image.fillCenter = template.fillCenter;
                image.fillMethod = template.fillMethod;
                image.fillAmount = template.fillAmount;
                image.fillClockwise = template.fillClockwise;
                image.fillOrigin = template.fillOrigin;
                image.pixelsPerUnitMultiplier = template.pixelsPerUnitMultiplier;
            }
            else
            {
                image.color = new Color(0.01f, 0.01f, 0.01f, 0.96f);
            }

            // Pointing targetGraphic at the new Image makes the copied colour and sprite
            // transitions act on this button.
            Button button = clone.AddComponent<Button>();
            button.targetGraphic = image;

            if (sourceButton != null)
            {
                // Copy full interaction state.
                button.transition = sourceButton.transition;
                button.colors = sourceButton.colors;
                button.spriteState = sourceButton.spriteState;
                button.animationTriggers = sourceButton.animationTriggers;
                button.navigation = sourceButton.navigation;
            }
            // The managed Action has to be wrapped as an IL2CPP UnityAction before onClick accepts
            // it.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(click));

            // Add a native UI.Text overlay on top of the copied button graphic
            // instead of copying the game's original child text component.
            AddButtonTextOverlay(clone, text, addBackground: false);

            // Anchors are applied only when both are given, with zero offsets, so the button fills
            // the anchor box exactly. Callers that pass no anchors, like the side buttons,
            // position the rect themselves.
            if (anchorMin.HasValue && anchorMax.HasValue)
            {
                rect.anchorMin = anchorMin.Value;
                rect.anchorMax = anchorMax.Value;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.localScale = Vector3.one;
            }

            return clone;
        }

        /// <summary>
        /// Tries the built-in LegacyRuntime.ttf, then the built-in Arial.ttf, then an OS Arial font
        /// at size 32. Each failed attempt's exception is swallowed so the next one runs, and the
        /// result is null only if all three fail. A lookup runs for every label.
        /// </summary>
        private static Font GetRuntimeFont()
        {
            // Use a native Unity fallback.
            try
            {
                Font legacy = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (legacy != null)
                {
                    return legacy;
                }
            }
            catch
            {
            }

            try
            {
                Font arial = Resources.GetBuiltinResource<Font>("Arial.ttf");
                if (arial != null)
                {
                    return arial;
                }
            }
            catch
            {
            }

            try
            {
                return Font.CreateDynamicFontFromOSFont("Arial", 32);
            }
            catch
            {
                return null!;
            }
        }

        /// <summary>
        /// Stretches a label container over the button and puts it last so it draws above the
        /// button graphic. With addBackground false, as every caller passes, no extra Image covers
        /// the copied graphic.
        /// </summary>
        private static void AddButtonTextOverlay(GameObject buttonObject, string text, bool addBackground = false)
        {
            GameObject overlay = CreateRect("FairgroundMoney_ButtonOverlay", buttonObject.transform);
            Stretch(overlay.GetComponent<RectTransform>());
            overlay.transform.SetAsLastSibling();

            if (addBackground)
            {
                Image background = overlay.AddComponent<Image>();
                background.color = new Color(0.01f, 0.01f, 0.01f, 0.96f);
                background.raycastTarget = false;
            }

            GameObject textObject = CreateRect("FairgroundMoney_Label", overlay.transform);
            RectTransform textRect = textObject.GetComponent<RectTransform>();
            Stretch(textRect);
            // 4-unit horizontal padding inside the button.
            textRect.offsetMin = new Vector2(4f, 0f);
            textRect.offsetMax = new Vector2(-4f, 0f);

            UiText textComponent = textObject.AddComponent<UiText>();
            textComponent.text = text;
            textComponent.font = GetRuntimeFont();
            textComponent.fontSize = 34;
            textComponent.fontStyle = FontStyle.Bold;
            textComponent.color = Color.white;
            // The label ignores raycasts, so clicks reach the button's Image.
            textComponent.raycastTarget = false;
            // Best fit shrinks or grows the text between 16 and 42 to suit the button's size.
            // Overflowing lines are cut off vertically.
            textComponent.resizeTextForBestFit = true;
            textComponent.resizeTextMinSize = 16;
            textComponent.resizeTextMaxSize = 42;
            textComponent.alignment = TextAnchor.MiddleCenter;
            textComponent.horizontalOverflow = HorizontalWrapMode.Wrap;
            textComponent.verticalOverflow = VerticalWrapMode.Truncate;
        }



        /// <summary>
        /// Places a fixed-size bold white label by anchor fractions of its parent, inset 8 units
        /// horizontally and 2 vertically. The object name is the text with spaces turned into
        /// underscores; line breaks stay in the name. The UI.Text is returned as a Component.
        /// </summary>
        private static Component CreateLabel(Transform parent, string text, float xMin, float yMin, float xMax, float yMax, int fontSize, UiAlignment alignment)
        {
            GameObject go = CreateRect("Label_" + text.Replace(' ', '_'), parent);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(xMin, yMin);
            rect.anchorMax = new Vector2(xMax, yMax);
            rect.offsetMin = new Vector2(8f, 2f);
            rect.offsetMax = new Vector2(-8f, -2f);
            rect.localScale = Vector3.one;

            UiText textComponent = go.AddComponent<UiText>();
            textComponent.text = text;
            textComponent.font = GetRuntimeFont();
            textComponent.fontSize = fontSize;
            textComponent.fontStyle = FontStyle.Bold;
            textComponent.color = Color.white;
            textComponent.raycastTarget = false;
            textComponent.resizeTextForBestFit = false;
            textComponent.horizontalOverflow = HorizontalWrapMode.Wrap;
            textComponent.verticalOverflow = VerticalWrapMode.Truncate;
            // Every alignment is vertically centred; only the horizontal position changes.
            textComponent.alignment = alignment switch
            {
                UiAlignment.Left => TextAnchor.MiddleLeft,
                UiAlignment.Right => TextAnchor.MiddleRight,
                _ => TextAnchor.MiddleCenter
            };

            return textComponent;
        }

        /// <summary>
        /// Sets alignment through reflection on any component with a public writable enum property
        /// named "alignment". Names are tried in order, ignoring case, until one parses and is set.
        /// It returns silently when no such property exists or no name parses.
        /// </summary>
        private static void SetAlignment(Component component, UiAlignment alignment)
        {
            if (component == null)
            {
                return;
            }

            PropertyInfo? property = component.GetType().GetProperty("alignment", BindingFlags.Instance | BindingFlags.Public);
            if (property == null || !property.CanWrite)
            {
                return;
            }

            try
            {
                if (!property.PropertyType.IsEnum)
                {
                    return;
                }

                string[] names = alignment switch
                {
                    UiAlignment.Left => new[] { "MiddleLeft", "MidlineLeft", "Left" },
                    UiAlignment.Right => new[] { "MiddleRight", "MidlineRight", "Right" },
                    _ => new[] { "MiddleCenter", "Center", "Midline" }
                };

                foreach (string name in names)
                {
                    try
                    {
                        object? enumValue = Enum.Parse(property.PropertyType, name, true);
                        property.SetValue(component, enumValue);
                        break;
                    }
                    catch
                    {
                        // Continue with the next enum name.
                    }
                }
            }
            catch
            {
                // Alignment cannot be changed.
            }
        }

        /// <summary>
        /// Prefers a UI.Text on the object or its children, inactive ones included. Otherwise it
        /// returns the first component with a public readable and writable string "text" property,
        /// so other text types can be read and written through reflection.
        /// </summary>
        private static Component? FindTextComponent(GameObject go)
        {
            UiText? nativeText = go.GetComponentInChildren<UiText>(true);
            if (nativeText != null)
            {
                return nativeText;
            }

            foreach (Component component in go.GetComponentsInChildren<Component>(true))
            {
                if (component == null)
                {
                    continue;
                }

                PropertyInfo? property = component.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                if (property?.PropertyType == typeof(string) && property.CanRead && property.CanWrite)
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string when no text component exists, the value is null, or reading
        /// throws. Callers can therefore treat the result as non-null.
        /// </summary>
        private static string ReadText(GameObject go)
        {
            Component? component = FindTextComponent(go);
            if (component == null)
            {
                return string.Empty;
            }

            try
            {
                return (string?)component.GetType().GetProperty("text")?.GetValue(component) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void SetText(GameObject go, string text)
        {
            SetTextComponent(FindTextComponent(go), text);
        }

        /// <summary>
        /// A null component or a missing "text" property leaves the label unchanged, and exceptions
        /// from the setter are ignored.
        /// </summary>
        private static void SetTextComponent(Component? component, string text)
        {
            try
            {
                component?.GetType().GetProperty("text")?.SetValue(component, text);
            }
            catch
            {
                // Optional.
            }
        }

        /// <summary>
        /// Returns null for a null component or a property that doesn't exist.
        /// </summary>
        private static Type? GetPropertyType(Component component, string name)
        {
            return component?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.PropertyType;
        }

        /// <summary>
        /// Null values and read-only or missing properties are skipped, and setter exceptions are
        /// ignored.
        /// </summary>
        private static void SetProperty(Component component, string name, object? value)
        {
            if (component == null || value == null)
            {
                return;
            }

            try
            {
                PropertyInfo? property = component.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (property?.CanWrite == true)
                {
                    property.SetValue(component, value);
                }
            }
            catch
            {
                // Optional UI details must not break startup.
            }
        }

        /// <summary>
        /// Passes the component list as an IL2CPP type array, so the object is created with a
        /// RectTransform in place of a plain Transform.
        /// </summary>
        private static GameObject CreateUiGameObject(string name)
        {
            Il2CppReferenceArray<Il2CppSystem.Type> componentTypes = new(1);
            componentTypes[0] = Il2CppType.Of<RectTransform>();
            return new GameObject(name, componentTypes);
        }

        /// <summary>
        /// Parents without keeping world position, so the new rect takes its layout from the
        /// parent's space.
        /// </summary>
        private static GameObject CreateRect(string name, Transform parent)
        {
            GameObject go = CreateUiGameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Anchors to the parent's corners with zero offsets, so the rect always fills its parent.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Copies only the layout-relevant fields; the rect's size is then fixed by sizeDelta
        /// against the copied anchors.
        /// </summary>
        private static void CopyRect(RectTransform source, RectTransform target)
        {
            target.anchorMin = source.anchorMin;
            target.anchorMax = source.anchorMax;
            target.pivot = source.pivot;
            target.anchoredPosition = source.anchoredPosition;
            target.sizeDelta = source.sizeDelta;
            target.localScale = source.localScale;
            target.localRotation = source.localRotation;
        }

        /// <summary>
        /// Reactivates the native menu if a panel left it hidden, so a scene change or failed build
        /// cannot leave the menu invisible. Destroying root also removes the panels and dialogs
        /// under it. All references are cleared afterwards, and Destroy itself takes effect at the
        /// end of the frame.
        /// </summary>
        private static void DestroyUi()
        {
            buildPending = false;
            if (nativeMainMenu != null && !nativeMainMenu.activeSelf)
            {
                nativeMainMenu.SetActive(true);
            }

            if (statisticsButton != null) UnityEngine.Object.Destroy(statisticsButton);
            if (creditsButton != null) UnityEngine.Object.Destroy(creditsButton);
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            statisticsButton = null;
            creditsButton = null;
            panel = null;
            creditsPanel = null;
            content = null;
            resetConfirmation = null;
            finalResetConfirmation = null;
            templateButton = null;
            templateText = null;
        }

        /// <summary>
        /// CreateLabel maps these to the vertically centred TextAnchor values, and SetAlignment to
        /// enum names found by reflection.
        /// </summary>
        private enum UiAlignment
        {
            Center,
            Left,
            Right
        }
    }
}
