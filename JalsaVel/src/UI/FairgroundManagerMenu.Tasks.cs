/*
 * Draws the level-and-tasks tab of the fairground manager menu with Unity's immediate-mode GUI: a
 * level summary with XP bar, a paged column of personal tasks (three per page) with the next level
 * reward, and a paged column of community goals (two per page) with milestone claim buttons. All
 * task, level and reward data is read from ProgressionTaskManager on every draw. The only state
 * kept here is the two page indices. A button press either changes a page index or calls
 * ClaimCommunityMilestone during the same draw pass.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using JalsaVel.Core;

namespace JalsaVel.UI
{
    internal static partial class FairgroundManagerMenu
    {
        /// <summary>
        /// Page indices survive between GUI passes and are re-clamped on each draw before use,
        /// because the task lists can shrink between frames.
        /// </summary>
        private static int tasksCommunityPage;
        private static int tasksPersonalPage;

        /// <summary>
        /// Runs once per GUI pass, so it reads fresh values from ProgressionTaskManager each time
        /// and leaves GUI.color white on return.
        /// </summary>
        private static void DrawTasks(Rect area)
        {
            SectionTitle(area, "Level & Aufgaben");

            var level = ProgressionTaskManager.Level;
            var xp = ProgressionTaskManager.Xp;
            var needed = ProgressionTaskManager.NextLevelXp;
            var summary = new Rect(area.x + 24f, area.y + 52f, area.width - 48f, 76f);
            DrawUiPanel(summary, true);
            GUI.color = Color.white;
            GUI.Label(new Rect(summary.x + 16f, summary.y + 9f, 180f, 22f), "LEVEL " + level, GUI.skin.label);
            // Level 100 is treated as the cap for display only; above that the XP threshold text
            // is replaced by a maximum marker.
            GUI.Label(new Rect(summary.x + 205f, summary.y + 9f, summary.width - 220f, 22f), level >= 100 ? xp.ToString("N0") + " XP · MAXIMUM" : xp.ToString("N0") + " XP · nächste Stufe bei " + needed.ToString("N0") + " XP", GUI.skin.label);
            DrawProgressBar(new Rect(summary.x + 16f, summary.y + 38f, summary.width - 32f, 13f), ProgressionTaskManager.LevelProgress);
            // Remaining XP is NextLevelXp minus Xp, e.g. 1,200 - 950 gives "250 XP bis Level"
            // followed by level + 1.
            GUI.Label(new Rect(summary.x + 16f, summary.y + 55f, summary.width - 32f, 17f), level >= 100 ? "Maximale Schausteller-Stufe erreicht" : (ProgressionTaskManager.NextLevelXp - ProgressionTaskManager.Xp).ToString("N0") + " XP bis Level " + (level + 1), GUI.skin.label);

            // The personal column is at least 390 wide, otherwise 43% of the area. For an area
            // 1200 wide it is 516, so the personal panel is 486 wide and the community panel
            // starts at x + 522 with width 1200 - 516 - 30 = 654.
            var columnWidth = Math.Max(390f, area.width * 0.43f);
            var personal = new Rect(area.x + 24f, area.y + 140f, columnWidth - 30f, area.height - 160f);
            var community = new Rect(area.x + columnWidth + 6f, area.y + 140f, area.width - columnWidth - 30f, area.height - 160f);
            DrawUiPanel(personal, true);
            DrawUiPanel(community, true);

            GUI.color = Color.white;
            GUI.Label(new Rect(personal.x + 14f, personal.y + 9f, personal.width - 28f, 20f), "PERSÖNLICHE AUFGABEN", GUI.skin.label);
            var personalTasks = ProgressionTaskManager.GetPersonalTasks();
            // Integer division gives the last page index. For 7 tasks, (7 - 1) / 3 = 2, so pages 0
            // to 2. For 0 tasks, -1 / 3 truncates to 0 and Max keeps it at 0.
            var personalMaxPage = Math.Max(0, (personalTasks.Count - 1) / 3);
            // Clamps a page left over from a longer list into the current range, so Skip never
            // jumps past the end.
            tasksPersonalPage = Math.Max(0, Math.Min(tasksPersonalPage, personalMaxPage));
            var personalStart = tasksPersonalPage * 3;
            var rowY = personal.y + 35f;
            // Each row is 92 tall and rows step by 99, leaving a 7 pixel gap; three rows fill 35 +
            // 297 of the panel.
            foreach (var task in personalTasks.Skip(personalStart).Take(3))
            {
                var row = new Rect(personal.x + 10f, rowY, personal.width - 20f, 92f);
                DrawUiPanel(row, false);
                GUI.color = task.Complete ? new Color(0.56f, 1f, 0.62f, 1f) : Color.white;
                GUI.Label(new Rect(row.x + 10f, row.y + 7f, row.width - 20f, 19f), task.Scope + " · " + task.Name, GUI.skin.label);
                GUI.color = Color.white;
                GUI.Label(new Rect(row.x + 10f, row.y + 30f, row.width - 20f, 18f), task.Description, GUI.skin.label);
                // A target of zero or less shows an empty bar instead of dividing by zero.
                // Progress over target is capped at 1, e.g. 150 / 100 gives a full bar.
                var fraction = task.Target <= 0L ? 0f : (float)Math.Min(1d, task.Progress / (double)task.Target);
                DrawProgressBar(new Rect(row.x + 10f, row.y + 55f, row.width - 145f, 11f), fraction);
                GUI.Label(new Rect(row.x + 10f, row.y + 70f, row.width - 145f, 17f), task.Progress.ToString("N0") + " / " + task.Target.ToString("N0"), GUI.skin.label);
                GUI.Label(new Rect(row.x + row.width - 126f, row.y + 53f, 116f, 24f), task.Complete ? "✓ +" + task.XpReward + " XP" : "+" + task.XpReward + " XP", GUI.skin.label);
                rowY += 99f;
            }

            // Takes the first reward in the returned order that is not yet reached. FirstOrDefault
            // yields null when all are reached, which selects the "all unlocked" text below.
            var nextReward = ProgressionTaskManager.GetLevelRewards().FirstOrDefault(x => !x.Reached);
            // The pager row sits 84 above the panel bottom, clear of the reward box that begins 49
            // above it.
            var pageY = personal.y + personal.height - 84f;
            if (personalMaxPage > 0)
            {
                if (ManualButton(new Rect(personal.x + 12f, pageY, 58f, 27f), "◀", true)) tasksPersonalPage = Math.Max(0, tasksPersonalPage - 1);
                GUI.color = Color.white;
                GUI.Label(new Rect(personal.x + 82f, pageY + 5f, 110f, 18f), "Seite " + (tasksPersonalPage + 1) + "/" + (personalMaxPage + 1), GUI.skin.label);
                if (ManualButton(new Rect(personal.x + personal.width - 70f, pageY, 58f, 27f), "▶", true)) tasksPersonalPage = Math.Min(personalMaxPage, tasksPersonalPage + 1);
            }
            var rewardBox = new Rect(personal.x + 10f, personal.y + personal.height - 49f, personal.width - 20f, 39f);
            DrawUiPanel(rewardBox, false);
            GUI.color = Color.white;
            GUI.Label(new Rect(rewardBox.x + 9f, rewardBox.y + 4f, rewardBox.width - 18f, 16f), "Aufgabenbelohnungen werden automatisch vergeben.", GUI.skin.label);
            // Green marks that every level reward is reached; otherwise the theme accent
            // highlights the upcoming one.
            GUI.color = nextReward == null ? new Color(0.62f, 1f, 0.68f, 1f) : ActiveThemeAccent();
            GUI.Label(new Rect(rewardBox.x + 9f, rewardBox.y + 20f, rewardBox.width - 18f, 16f), nextReward == null ? "Alle Level-Freischaltungen erreicht." : "Nächste Level-Belohnung: Level " + nextReward.Level + " · " + nextReward.Reward, GUI.skin.label);

            GUI.color = Color.white;
            GUI.Label(new Rect(community.x + 14f, community.y + 9f, community.width - 28f, 20f), "GEMEINSCHAFTSZIELE · ALLE SPIELER", GUI.skin.label);
            var communityTasks = ProgressionTaskManager.GetCommunityTasks();
            // With no community goals, the status text is shown in orange when loading failed. The
            // pagination below still runs with an empty list and draws no rows.
            if (communityTasks.Count == 0)
            {
                GUI.color = ProgressionTaskManager.CommunityLoadFailed ? new Color(1f, 0.7f, 0.45f, 1f) : Color.white;
                GUI.Label(new Rect(community.x + 14f, community.y + 43f, community.width - 28f, 44f), ProgressionTaskManager.CommunityStatus, GUI.skin.label);
                GUI.color = Color.white;
                GUI.Label(new Rect(community.x + 14f, community.y + 91f, community.width - 28f, 42f), ProgressionTaskManager.CommunityLoadFailed ? "Die Online-Verbindung wird automatisch erneut geprüft." : "Neue Gemeinschaftsziele erscheinen hier automatisch.", GUI.skin.label);
            }
            // Two goals per page, e.g. 5 goals give (5 - 1) / 2 = 2, so three pages.
            var communityMaxPage = Math.Max(0, (communityTasks.Count - 1) / 2);
            tasksCommunityPage = Math.Max(0, Math.Min(tasksCommunityPage, communityMaxPage));
            var communityStart = tasksCommunityPage * 2;
            var communityY = community.y + 35f;
            foreach (var task in communityTasks.Skip(communityStart).Take(2))
            {
                var row = new Rect(community.x + 10f, communityY, community.width - 20f, 142f);
                DrawUiPanel(row, false);
                GUI.color = task.Complete ? new Color(0.58f, 1f, 0.64f, 1f) : Color.white;
                GUI.Label(new Rect(row.x + 12f, row.y + 7f, row.width - 24f, 20f), task.Name, GUI.skin.label);
                GUI.color = Color.white;
                GUI.Label(new Rect(row.x + 12f, row.y + 28f, row.width - 24f, 18f), task.Description, GUI.skin.label);
                var fraction = task.Target <= 0L ? 0f : (float)Math.Min(1d, task.Progress / (double)task.Target);
                DrawProgressBar(new Rect(row.x + 12f, row.y + 51f, row.width - 24f, 11f), fraction);
                // The displayed percent comes from the task itself and is not derived from the bar
                // fraction above.
                GUI.Label(new Rect(row.x + 12f, row.y + 65f, row.width - 24f, 17f), "Server: " + task.Progress.ToString("N0") + " / " + task.Target.ToString("N0") + " · " + task.Percent + " %", GUI.skin.label);
                GUI.Label(new Rect(row.x + 12f, row.y + 84f, row.width - 24f, 17f), "Dein Beitrag: " + task.OwnContribution.ToString("N0") + " · Gesamt: " + task.XpReward + " XP + " + task.DpReward + " DP", GUI.skin.label);
                GUI.Label(new Rect(row.x + 12f, row.y + 105f, row.width - 184f, 20f), "25% " + (task.Claimed25 ? "✓" : "○") + "   50% " + (task.Claimed50 ? "✓" : "○") + "   75% " + (task.Claimed75 ? "✓" : "○") + "   100% " + (task.Claimed100 ? "✓" : "○"), GUI.skin.label);
                // A positive NextClaimPercent means a milestone is ready to claim. The button
                // passes that percent with the task id to ClaimCommunityMilestone.
                var nextClaim = task.NextClaimPercent;
                if (nextClaim > 0)
                {
                    var button = new Rect(row.x + row.width - 164f, row.y + 101f, 152f, 29f);
                    if (ManualButton(button, nextClaim + "% abholen", true)) ProgressionTaskManager.ClaimCommunityMilestone(task.Id, nextClaim);
                }
                else
                {
                    // Without a claimable milestone, the label reflects one of three cases:
                    // everything claimed, progress still below 25 %, or the next milestone not yet
                    // reached.
                    var label = task.Claimed100 ? "✓ Alles abgeholt" : task.Percent < 25 ? "25 % noch offen" : "Meilenstein offen";
                    GUI.Label(new Rect(row.x + row.width - 164f, row.y + 106f, 152f, 18f), label, GUI.skin.label);
                }
                // Rows are 142 tall with a 6 pixel gap.
                communityY += 148f;
            }

            var communityPageY = community.y + community.height - 38f;
            // Page buttons appear only when there is more than one page; otherwise the footer
            // shows the synchronisation note.
            if (communityMaxPage > 0)
            {
                if (ManualButton(new Rect(community.x + 12f, communityPageY, 62f, 28f), "◀", true)) tasksCommunityPage = Math.Max(0, tasksCommunityPage - 1);
                GUI.color = Color.white;
                GUI.Label(new Rect(community.x + 84f, communityPageY + 5f, 110f, 18f), "Seite " + (tasksCommunityPage + 1) + "/" + (communityMaxPage + 1), GUI.skin.label);
                if (ManualButton(new Rect(community.x + community.width - 74f, communityPageY, 62f, 28f), "▶", true)) tasksCommunityPage = Math.Min(communityMaxPage, tasksCommunityPage + 1);
            }
            else
            {
                GUI.color = Color.white;
                GUI.Label(new Rect(community.x + 14f, communityPageY + 5f, community.width - 28f, 18f), "Fortschritt wird automatisch mit allen Spielern synchronisiert.", GUI.skin.label);
            }
            // Resets the tint so GUI drawn after this tab is not coloured by the last label.
            GUI.color = Color.white;
        }
    }
}
