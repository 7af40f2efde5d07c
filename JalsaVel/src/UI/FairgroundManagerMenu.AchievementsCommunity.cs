/*
 * Draws the achievements page and the community-goals page of the manager menu with immediate-mode
 * GUI. It also holds the helpers they use: progress bars, value formatting, focusable text fields
 * and an on-screen keyboard that edits two name drafts. Achievement and task data are read from
 * AchievementManager and GuildCommunityManager on every draw call. Paging and selection live in
 * static fields of the partial class and are clamped each pass before use. Clicks come from the
 * shared mouseClickPending flag and mouseGuiPosition, and a handler that acts on a click clears
 * the flag so later controls in the same pass don't react to it too.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using JalsaVel.Core;

namespace JalsaVel.UI
{
    internal static partial class FairgroundManagerMenu
    {
        /// <summary>
        /// Draws three parts: a summary with the nearest unfinished achievement, a paged category
        /// column on the left, and paged cards for the selected category on the right. Because this
        /// runs on every GUI pass, the views and category list are rebuilt each time, and the
        /// stored page and index values are clamped against them before they are used as indexes.
        /// </summary>
        private static void DrawAchievements(Rect area)
        {
            SectionTitle(area, "Erfolge");
            IReadOnlyList<AchievementManager.AchievementView> views = AchievementManager.GetViews();
            int total = views.Count;
            int unlocked = views.Count(achievementView => achievementView.Unlocked);
            // Guarded against division by zero. Example: 7 of 20 unlocked gives 0.35, shown as "35
            // %".
            float totalRatio = total <= 0 ? 0f : (float)unlocked / total;
            // With no views the page stops here, so the category indexing further down always sees
            // a non-empty list.
            if (total <= 0)
            {
                GUI.Label(new Rect(area.x + 28f, area.y + 80f, area.width - 56f, 30f), "Keine Erfolge vorhanden.", GUI.skin.label);
                return;
            }
            Rect summary = new Rect(area.x + 20f, area.y + 54f, area.width - 40f, 112f);
            DrawUiPanel(summary, false);
            // Saves the caller's GUI tint so it can be restored at the end of the method.
            Color oldColor = GUI.color;
            GUI.color = Color.white;
            GUI.Label(new Rect(summary.x + 16f, summary.y + 12f, 230f, 24f), "GESAMTFORTSCHRITT", GUI.skin.label);
            GUI.Label(new Rect(summary.x + 16f, summary.y + 42f, 100f, 24f), $"{unlocked} / {total}", GUI.skin.label);
            GUI.color = Color.white;
            GUI.Label(new Rect(summary.x + 112f, summary.y + 42f, 100f, 24f), $"{totalRatio * 100f:0} %", GUI.skin.label);
            GUI.color = Color.white;
            DrawProgressBar(new Rect(summary.x + 16f, summary.y + 72f, summary.width * 0.47f, 14f), totalRatio);
            GUI.Label(new Rect(summary.x + 16f, summary.y + 90f, summary.width * 0.47f, 18f), "Aktiver Titel: " + AchievementManager.ActiveTitle, GUI.skin.label);
            // Picks the locked achievement closest to done: highest Progress/Target capped at 1,
            // with ties broken by the smallest remaining amount. Targets of zero or less are
            // filtered out first, so the division cannot fail. Example: 45/50 (0.9) beats 8/10
            // (0.8), and between 9/10 and 90/100 the one with 1 left wins. The result is null when
            // nothing qualifies.
            AchievementManager.AchievementView nextAchievement = views
                .Where(achievementView => !achievementView.Unlocked && achievementView.Target > 0m)
                .OrderByDescending(achievementView => Math.Min(1m, achievementView.Progress / achievementView.Target))
                .ThenBy(achievementView => achievementView.Target - achievementView.Progress)
                .FirstOrDefault();
            float nextX = summary.x + summary.width * 0.53f;
            GUI.color = Color.white;
            GUI.Label(new Rect(nextX, summary.y + 12f, summary.width * 0.44f, 24f), "NÄCHSTER ERFOLG", GUI.skin.label);
            GUI.color = Color.white;
            if (nextAchievement != null)
            {
                // The ratio is clamped to 0..1 in decimal before the float conversion, so progress
                // above the target or below zero still fits the bar.
                float nextRatio = nextAchievement.Target > 0m ? (float)Math.Max(0m, Math.Min(1m, nextAchievement.Progress / nextAchievement.Target)) : 0f;
                GUI.Label(new Rect(nextX, summary.y + 40f, summary.width * 0.44f, 22f), $"{nextAchievement.Tier} · {nextAchievement.Name}", GUI.skin.label);
                // The remaining amount is floored at zero and formatted using the target's scale,
                // so it matches the numbers shown on the card.
                GUI.Label(new Rect(nextX, summary.y + 64f, summary.width * 0.44f, 18f), "Noch " + FormatAchievementValue(Math.Max(0m, nextAchievement.Target - nextAchievement.Progress), nextAchievement.Target), GUI.skin.label);
                DrawProgressBar(new Rect(nextX, summary.y + 87f, summary.width * 0.40f, 12f), nextRatio);
            }
            else
            {
                GUI.Label(new Rect(nextX, summary.y + 46f, summary.width * 0.44f, 34f), "Alle verfügbaren Erfolge freigeschaltet.", GUI.skin.label);
            }
            // Yields one entry per distinct category name.
            List<string> categories = views.Select(achievementView => achievementView.Category).Distinct().ToList();
            // Clamps the stored selection in case the category set shrank since the last pass. The
            // list has at least one entry here because total is above zero.
            achievementCategoryIndex = Math.Max(0, Math.Min(achievementCategoryIndex, categories.Count - 1));
            const int categoriesPerPage = 5;
            // Example: 11 categories gives (11-1)/5 = 2, so pages 0..2. Exactly 5 categories gives
            // 0, a single page with no arrows.
            int lastCategoryPage = Math.Max(0, (categories.Count - 1) / categoriesPerPage);
            achievementCategoryPage = Math.Max(0, Math.Min(achievementCategoryPage, lastCategoryPage));
            string selectedCategory = categories[achievementCategoryIndex];
            List<AchievementManager.AchievementView> selectedCards = views.Where(achievementView => string.Equals(achievementView.Category, selectedCategory, StringComparison.Ordinal)).ToList();
            // The category column has a fixed width and the card panel fills the rest. Both panels
            // stop 20 px above the bottom of the area.
            Rect categoryPanel = new Rect(area.x + 20f, area.y + 178f, 232f, area.height - 198f);
            Rect cardPanel = new Rect(area.x + 264f, area.y + 178f, area.width - 284f, area.height - 198f);
            DrawUiPanel(categoryPanel, true);
            DrawUiPanel(cardPanel, true);
            GUI.color = Color.white;
            GUI.Label(new Rect(categoryPanel.x + 12f, categoryPanel.y + 10f, categoryPanel.width - 24f, 22f), "KATEGORIEN", GUI.skin.label);
            // Only the current page's slice is drawn. On page 2 with 11 categories, that is index
            // 10 alone.
            int firstCategory = achievementCategoryPage * categoriesPerPage;
            int lastCategoryExclusive = Math.Min(categories.Count, firstCategory + categoriesPerPage);
            float categoryTop = categoryPanel.y + 42f;
            for (int categoryIndex = firstCategory; categoryIndex < lastCategoryExclusive; categoryIndex++)
            {
                string category = categories[categoryIndex];
                int categoryTotal = views.Count(achievementView => achievementView.Category == category);
                int categoryUnlocked = views.Count(achievementView => achievementView.Category == category && achievementView.Unlocked);
                float categoryRatio = categoryTotal > 0 ? (float)categoryUnlocked / categoryTotal : 0f;
                bool active = categoryIndex == achievementCategoryIndex;
                Rect categoryRect = new Rect(categoryPanel.x + 10f, categoryTop, categoryPanel.width - 20f, 62f);
                Color oldCategoryColor = GUI.color;
                GUI.color = active ? new Color(0.92f, 0.92f, 0.96f, 1f) : new Color(0.80f, 0.82f, 0.86f, 1f);
                GUI.Box(categoryRect, GUIContent.none, GUI.skin.button);
                GUI.color = oldCategoryColor;
                if (active)
                {
                    GUI.color = new Color(0.82f, 0.64f, 1f, 1f);
                    GUI.Box(new Rect(categoryRect.x + 3f, categoryRect.y + 7f, 4f, categoryRect.height - 14f), GUIContent.none, GUI.skin.box);
                    GUI.color = oldCategoryColor;
                }
                // A click inside the tile selects the category, sends the card list back to its
                // first page and consumes the click. This tile was already drawn with its old
                // highlight, so the highlight moves on the next pass.
                if (mouseClickPending && categoryRect.Contains(mouseGuiPosition))
                {
                    mouseClickPending = false;
                    achievementCategoryIndex = categoryIndex;
                    achievementCardPage = 0;
                    selectedCategory = categories[categoryIndex];
                }
                GUI.color = Color.white;
                GUI.Label(new Rect(categoryRect.x + 14f, categoryRect.y + 7f, categoryRect.width - 24f, 20f), (active ? "● " : string.Empty) + category, GUI.skin.label);
                GUI.Label(new Rect(categoryRect.x + 10f, categoryRect.y + 30f, 55f, 18f), $"{categoryUnlocked}/{categoryTotal}", GUI.skin.label);
                DrawProgressBar(new Rect(categoryRect.x + 68f, categoryRect.y + 35f, categoryRect.width - 80f, 11f), categoryRatio);
                categoryTop += 68f;
            }
            // Arrows appear only when there is more than one page. Changing the page also selects
            // that page's first category, so the selection stays on the visible page. Example:
            // moving to page 1 selects index 5.
            if (lastCategoryPage > 0)
            {
                float categoryArrowY = categoryPanel.y + categoryPanel.height - 42f;
                if (ManualButton(new Rect(categoryPanel.x + 10f, categoryArrowY, 72f, 30f), "◀", true))
                {
                    achievementCategoryPage = Math.Max(0, achievementCategoryPage - 1);
                    achievementCategoryIndex = Math.Min(categories.Count - 1, achievementCategoryPage * categoriesPerPage);
                    achievementCardPage = 0;
                }
                GUI.color = Color.white;
                GUI.Label(new Rect(categoryPanel.x + 88f, categoryArrowY + 5f, 56f, 20f), $"{achievementCategoryPage + 1}/{lastCategoryPage + 1}", GUI.skin.label);
                if (ManualButton(new Rect(categoryPanel.x + categoryPanel.width - 82f, categoryArrowY, 72f, 30f), "▶", true))
                {
                    achievementCategoryPage = Math.Min(lastCategoryPage, achievementCategoryPage + 1);
                    achievementCategoryIndex = Math.Min(categories.Count - 1, achievementCategoryPage * categoriesPerPage);
                    achievementCardPage = 0;
                }
            }
            // Re-read after the click and arrow handlers may have changed the index, so the card
            // panel in this same pass shows the newly selected category.
            selectedCategory = categories[achievementCategoryIndex];
            selectedCards = views.Where(achievementView => string.Equals(achievementView.Category, selectedCategory, StringComparison.Ordinal)).ToList();
            int categoryUnlockedTotal = selectedCards.Count(achievementView => achievementView.Unlocked);
            GUI.color = Color.white;
            GUI.Label(new Rect(cardPanel.x + 14f, cardPanel.y + 10f, cardPanel.width - 28f, 24f), $"{selectedCategory.ToUpperInvariant()} · {categoryUnlockedTotal}/{selectedCards.Count} ERREICHT", GUI.skin.label);
            const int cardsPerPage = 3;
            // Example: 7 cards gives lastCardPage 2, and the third page shows only card 6.
            int lastCardPage = Math.Max(0, (selectedCards.Count - 1) / cardsPerPage);
            achievementCardPage = Math.Max(0, Math.Min(achievementCardPage, lastCardPage));
            int firstCard = achievementCardPage * cardsPerPage;
            int lastCardExclusive = Math.Min(selectedCards.Count, firstCard + cardsPerPage);
            float cardY = cardPanel.y + 42f;
            float availableCardHeight = cardPanel.height - 88f;
            float cardGap = 8f;
            // Three cards share the height left after the header and footer rows, minus two gaps,
            // with a floor of 104 px. Example: a 500 px panel leaves 412 px, and (412 - 16) / 3 =
            // 132 px per card.
            float cardHeight = Math.Max(104f, (availableCardHeight - cardGap * 2f) / cardsPerPage);
            for (int cardIndex = firstCard; cardIndex < lastCardExclusive; cardIndex++)
            {
                AchievementManager.AchievementView card = selectedCards[cardIndex];
                Rect cardRect = new Rect(cardPanel.x + 10f, cardY, cardPanel.width - 20f, cardHeight);
                DrawUiPanel(cardRect, false);
                // The tier is upper-cased, with null treated as empty. SILVER and PLATINUM are
                // mapped to SILBER and PLATIN, and any other text is shown as it is. The tint that
                // follows is gold for GOLD, orange for BRONZE, pale violet for anything starting
                // with PLAT, and a neutral tint for everything else, including SILBER.
                string tierText = (card.Tier ?? string.Empty).ToUpperInvariant();
                string normalizedTier = tierText == "BRONZE" ? "BRONZE" : tierText == "SILBER" ? "SILBER" : tierText == "SILVER" ? "SILBER" : tierText == "GOLD" ? "GOLD" : tierText == "PLATIN" ? "PLATIN" : tierText == "PLATINUM" ? "PLATIN" : tierText;
                GUI.color = normalizedTier == "GOLD" ? new Color(1f, 0.84f, 0.38f, 1f) : normalizedTier == "BRONZE" ? new Color(1f, 0.68f, 0.40f, 1f) : normalizedTier.StartsWith("PLAT") ? new Color(0.94f, 0.90f, 1f, 1f) : new Color(0.92f, 0.94f, 1f, 1f);
                GUI.Label(new Rect(cardRect.x + 14f, cardRect.y + 8f, cardRect.width - 190f, 22f), $"{normalizedTier} · {card.Name}", GUI.skin.label);
                GUI.color = card.Unlocked ? new Color(0.55f, 1f, 0.62f, 1f) : Color.white;
                GUI.Label(new Rect(cardRect.x + cardRect.width - 170f, cardRect.y + 8f, 156f, 22f), card.Unlocked ? "✓ FREIGESCHALTET" : "OFFEN", GUI.skin.label);
                GUI.color = Color.white;
                GUI.Label(new Rect(cardRect.x + 14f, cardRect.y + 33f, cardRect.width - 28f, 20f), "Ziel: " + card.Description, GUI.skin.label);
                // Same clamp as the summary; a target of zero or less gives an empty bar.
                float ratio = card.Target > 0m ? (float)Math.Max(0m, Math.Min(1m, card.Progress / card.Target)) : 0f;
                float rewardWidth = 180f;
                Rect progressBar = new Rect(cardRect.x + 14f, cardRect.y + 59f, cardRect.width - rewardWidth - 40f, 13f);
                DrawProgressBar(progressBar, ratio);
                // Both numbers are formatted against card.Target. A target of 50 shows "12 / 50",
                // while a target of 2500 shows both values with two decimals.
                GUI.Label(new Rect(cardRect.x + 14f, cardRect.y + 76f, progressBar.width, 18f), $"{FormatAchievementValue(card.Progress, card.Target)} / {FormatAchievementValue(card.Target, card.Target)} · {ratio * 100f:0} %", GUI.skin.label);
                // The money reward is shown with no decimals. A title reward takes precedence over
                // bonus text, and at most one of them is appended.
                string reward = $"+{card.Reward:N0} €";
                if (!string.IsNullOrWhiteSpace(card.TitleReward))
                {
                    reward += " · Titel: " + card.TitleReward;
                }
                else if (!string.IsNullOrWhiteSpace(card.BonusText))
                {
                    reward += " · " + card.BonusText;
                }
                GUI.color = new Color(1f, 0.88f, 0.54f, 1f);
                GUI.Label(new Rect(cardRect.x + cardRect.width - rewardWidth, cardRect.y + 53f, rewardWidth - 14f, 40f), "BELOHNUNG\n" + reward, GUI.skin.label);
                GUI.color = Color.white;
                cardY += cardHeight + cardGap;
            }
            // These arrows change only the card page. The value is clamped again by the card-page
            // clamp above on the next pass.
            if (lastCardPage > 0)
            {
                float arrowY = cardPanel.y + cardPanel.height - 38f;
                if (ManualButton(new Rect(cardPanel.x + 10f, arrowY, 76f, 28f), "◀ Zurück", true))
                {
                    achievementCardPage = Math.Max(0, achievementCardPage - 1);
                }
                GUI.color = Color.white;
                GUI.Label(new Rect(cardPanel.x + 96f, arrowY + 4f, 90f, 20f), $"Seite {achievementCardPage + 1}/{lastCardPage + 1}", GUI.skin.label);
                if (ManualButton(new Rect(cardPanel.x + cardPanel.width - 96f, arrowY, 86f, 28f), "Weiter ▶", true))
                {
                    achievementCardPage = Math.Min(lastCardPage, achievementCardPage + 1);
                }
            }
            // The footer sits between the two page buttons, inset 190 px from each side of the
            // panel, and is at least 120 px wide.
            Rect summaryFooter = new Rect(cardPanel.x + 190f, cardPanel.y + cardPanel.height - 38f, Math.Max(120f, cardPanel.width - 380f), 28f);
            GUI.color = new Color(0.92f, 0.93f, 0.96f, 1f);
            GUI.Label(summaryFooter, $"Strom -{AchievementManager.ElectricityDiscountPercent:0.#} %   ·   Versicherung -{AchievementManager.InsuranceDiscountPercent:0.#} %   ·   Reparaturen -{AchievementManager.RepairDiscountPercent:0.#} %", GUI.skin.label);
            // Restores the tint saved at the start, since every branch above overwrote GUI.color.
            GUI.color = oldColor;
        }
        /// <summary>
        /// Draws a grey track, then for a positive ratio a fill inset 2 px whose width is ratio
        /// times the inner width. The fill is at least 1 px wide, so a tiny ratio still shows.
        /// Clamping the ratio first keeps out-of-range input inside the track. GUI.color is
        /// restored before returning.
        /// </summary>
        private static void DrawProgressBar(Rect bar, float ratio)
        {
            ratio = Math.Max(0f, Math.Min(1f, ratio));
            Color oldColor = GUI.color;
            GUI.color = new Color(0.45f, 0.47f, 0.52f, 1f);
            GUI.Box(bar, GUIContent.none, GUI.skin.box);
            if (ratio > 0f)
            {
                GUI.color = new Color(0.90f, 0.74f, 1f, 1f);
                GUI.Box(new Rect(bar.x + 2f, bar.y + 2f, Math.Max(1f, (bar.width - 4f) * ratio), bar.height - 4f), GUIContent.none, GUI.skin.button);
            }
            GUI.color = oldColor;
        }
        /// <summary>
        /// Decimal places are chosen from the target, not the value. Whole targets up to 100,
        /// including zero and negatives, get none; every other target gets two. Example: value 3
        /// prints "3" with target 25 but "3.00" with target 250 or 12.5.
        /// </summary>
        private static string FormatAchievementValue(decimal value, decimal target)
        {
            bool smallWholeTarget = target <= 100m && target == decimal.Truncate(target);
            return smallWholeTarget ? value.ToString("N0") : value.ToString("N2");
        }
        /// <summary>
        /// A click inside the rect focuses this field and consumes the click. The control name is
        /// set immediately before TextField, so FocusControl and the field refer to the same
        /// control. Null is shown as empty text, and the edited string is returned for the caller
        /// to store.
        /// </summary>
        private static string DrawOnlineTextField(Rect rect, string controlName, string value, int maxLength)
        {
            if (mouseClickPending && rect.Contains(mouseGuiPosition))
            {
                mouseClickPending = false;
                GUI.FocusControl(controlName);
            }
            GUI.SetNextControlName(controlName);
            return GUI.TextField(rect, value ?? string.Empty, maxLength);
        }
        /// <summary>
        /// Multi-line counterpart of DrawOnlineTextField, with the same click-to-focus and naming
        /// order.
        /// </summary>
        private static string DrawSupportTextArea(Rect rect, string controlName, string value, int maxLength)
        {
            if (mouseClickPending && rect.Contains(mouseGuiPosition))
            {
                mouseClickPending = false;
                GUI.FocusControl(controlName);
            }
            GUI.SetNextControlName(controlName);
            return GUI.TextArea(rect, value ?? string.Empty, maxLength);
        }
        /// <summary>
        /// Display-only name box. The active box uses the button style and shows a "|" caret. An
        /// empty inactive box shows the "Klicken" prompt instead.
        /// </summary>
        private static void DrawOnlineNameBox(Rect rect, string value, bool active)
        {
            GUI.Box(rect, GUIContent.none, active ? GUI.skin.button : GUI.skin.box);
            string text = string.IsNullOrEmpty(value) ? (active ? "|" : "Klicken") : value + (active ? "|" : string.Empty);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 8f, rect.width - 20f, 24f), text, GUI.skin.label);
        }
        /// <summary>
        /// Three letter rows, each centered, with keys at most 58 px wide and 7 px gaps. Example: a
        /// 640 px area and a 10-key row gives (640 - 63) / 10 = 57.7 px per key. A bottom row adds
        /// delete, space, and a switch between the player field (1) and the park field.
        /// </summary>
        private static void DrawOnlineKeyboard(Rect area)
        {
            string[] keyRows = { "QWERTZUIOP", "ASDFGHJKL", "YXCVBNMÄÖÜ" };
            for (int rowIndex = 0; rowIndex < keyRows.Length; rowIndex++)
            {
                string row = keyRows[rowIndex];
                float keyWidth = Math.Min(58f, (area.width - 7f * (row.Length - 1)) / row.Length);
                float rowWidth = row.Length * keyWidth + (row.Length - 1) * 7f;
                float rowX = area.x + (area.width - rowWidth) / 2f;
                float rowY = area.y + rowIndex * 49f;
                for (int keyIndex = 0; keyIndex < row.Length; keyIndex++)
                {
                    string key = row[keyIndex].ToString();
                    Rect keyRect = new Rect(rowX + keyIndex * (keyWidth + 7f), rowY, keyWidth, 42f);
                    if (ManualButton(keyRect, key, true))
                    {
                        AppendOnlineNameCharacter(key);
                    }
                }
            }
            // Places the action row below three 42 px rows and two 7 px gaps, plus a 12 px margin.
            // This matches the 49 px row step used above.
            float bottomY = area.y + keyRows.Length * 42f + (keyRows.Length - 1) * 7f + 12f;
            float actionWidth = (area.width - 20f) / 3f;
            if (ManualButton(new Rect(area.x, bottomY, actionWidth, 42f), "← Löschen", true))
            {
                RemoveOnlineNameCharacter();
            }
            if (ManualButton(new Rect(area.x + actionWidth + 10f, bottomY, actionWidth, 42f), "Leerzeichen", true))
            {
                AppendOnlineNameCharacter(" ");
            }
            if (ManualButton(new Rect(area.x + (actionWidth + 10f) * 2f, bottomY, actionWidth, 42f), onlineActiveNameField == 1 ? "Weiter: Park →" : "Zurück: Spieler", true))
            {
                // From field 1 this switches to 2; from any other value, including an unset one,
                // it switches to 1.
                onlineActiveNameField = onlineActiveNameField != 1 ? 1 : 2;
            }
        }
        /// <summary>
        /// Appends to the draft chosen by onlineActiveNameField. The player draft allows 40
        /// characters and any other field 60, and characters past the limit are dropped silently.
        /// </summary>
        private static void AppendOnlineNameCharacter(string character)
        {
            string current = onlineActiveNameField == 1 ? onlinePlayerNameDraft : onlineParkNameDraft;
            int maxLength = onlineActiveNameField == 1 ? 40 : 60;
            if (current.Length < maxLength)
            {
                SetActiveOnlineName(current + character);
            }
        }
        /// <summary>
        /// Removes the last character of the active draft and does nothing when it is already
        /// empty.
        /// </summary>
        private static void RemoveOnlineNameCharacter()
        {
            string current = onlineActiveNameField == 1 ? onlinePlayerNameDraft : onlineParkNameDraft;
            if (current.Length > 0)
            {
                SetActiveOnlineName(current.Substring(0, current.Length - 1));
            }
        }
        /// <summary>
        /// Single write point for the drafts. Field 1 goes to the player draft and any other value
        /// to the park draft, matching the reads in the two methods above.
        /// </summary>
        private static void SetActiveOnlineName(string value)
        {
            if (onlineActiveNameField == 1)
            {
                onlinePlayerNameDraft = value;
                return;
            }
            onlineParkNameDraft = value;
        }
        /// <summary>
        /// Shows at most four community tasks with progress, deadline and reward, or a notice when
        /// none exist. Refreshing and claiming are only requested from GuildCommunityManager here;
        /// the list is read again on the next pass.
        /// </summary>
        private static void DrawCommunityManager(Rect area)
        {
            DrawOnlinePageHeader(area, "Online · Community-Ziele", "Alle Spieler arbeiten gemeinsam an diesen Aufgaben");
            IReadOnlyList<GuildCommunityManager.CommunityTask> tasks = GuildCommunityManager.Tasks;
            float x = area.x + 28f;
            float width = area.width - 56f;
            if (tasks.Count == 0)
            {
                GUI.Label(new Rect(x, area.y + 105f, width, 52f), "Derzeit ist keine Community-Aufgabe aktiv. Aufgaben werden über Supabase verwaltet.", GUI.skin.label);
                if (ManualButton(new Rect(x, area.y + 170f, 180f, 38f), "Aktualisieren", true)) GuildCommunityManager.Refresh();
                return;
            }
            float y = area.y + 88f;
            // Each task box is 116 px tall, and the y step of 126 px leaves a 10 px gap between
            // boxes.
            foreach (GuildCommunityManager.CommunityTask task in tasks.Take(4))
            {
                Rect box = new Rect(x, y, width, 116f);
                GUI.Box(box, GUIContent.none, GUI.skin.box);
                GUI.Label(new Rect(box.x + 14f, box.y + 9f, box.width - 28f, 24f), task.Title, GUI.skin.label);
                Rect progressLabel = new Rect(box.x + 14f, box.y + 35f, box.width - 28f, 22f);
                // EndsAt is converted to local time before formatting as day.month hour:minute.
                GUI.Label(progressLabel, $"{task.CurrentValue:N0} / {task.TargetValue:N0} · Ende {task.EndsAt.ToLocalTime():dd.MM. HH:mm}", GUI.skin.label);
                DrawProgressBar(new Rect(box.x + 14f, box.y + 61f, box.width - 150f, 18f), (float)task.CurrentValue, (float)Math.Max(1L, task.TargetValue));
                Rect rewardLabel = new Rect(box.x + 14f, box.y + 85f, box.width - 150f, 22f);
                GUI.Label(rewardLabel, $"Belohnung: {task.RewardDp} DP + {task.RewardMoney:N0} €", GUI.skin.label);
                // Because of the && short-circuit, the claim button exists only for completed,
                // unclaimed tasks. Claimed tasks show a label instead, and incomplete ones show
                // nothing here.
                if (task.Completed && !task.Claimed && ManualButton(new Rect(box.xMax - 124f, box.y + 63f, 108f, 38f), "Abholen", true)) GuildCommunityManager.ClaimTask(task.Id);
                else if (task.Claimed) GUI.Label(new Rect(box.xMax - 124f, box.y + 72f, 108f, 22f), "Abgeholt", GUI.skin.label);
                y += 126f;
            }
            // This refresh button sits in the header row and is drawn after the task boxes.
            if (ManualButton(new Rect(area.x + area.width - 330f, area.y + 12f, 160f, 36f), "Aktualisieren", true)) GuildCommunityManager.Refresh();
        }
    }
}
