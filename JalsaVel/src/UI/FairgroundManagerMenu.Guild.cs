/*
 * Draws the guild section of an immediate-mode menu, redrawn every frame. DrawGuildManager first
 * requires a configured online profile, then sends the player to DrawGuildSetup when no guild with
 * a positive Id is loaded, or else draws a header and eight tabs. The chat tab goes to
 * DrawGuildChatScrollable and the last tab to DrawGuildInventoryManager. Static fields outlive
 * each frame: the tab and setup-page indices, the focused input field, text drafts, selection
 * indices and the inventory page. Buttons only forward requests to GuildCommunityManager, and the
 * code reads that class's cached lists back on later frames.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using JalsaVel.Core;

namespace JalsaVel.UI
{
    internal static partial class FairgroundManagerMenu
    {
        /// <summary>
        /// Runs once per GUI frame. It picks one of three views (profile prompt, setup, or guild
        /// tabs) and returns early from the first two, so only one view's controls exist in a
        /// frame.
        /// </summary>
        private static void DrawGuildManager(Rect area)
        {
            SectionTitle(area, "Schaustellerverband");

            // Guilds need both a configured online connection and a locked profile. Without
            // either, the player only gets a button that jumps to the online dashboard.
            if (!OnlineManager.IsConfigured || !OnlineManager.HasLockedProfile)
            {
                GUI.Label(new Rect(area.x + 28f, area.y + 78f, area.width - 56f, 52f), "Für Verbände muss zuerst im Reiter Online ein festes Online-Profil eingerichtet werden.", GUI.skin.label);
                if (ManualButton(new Rect(area.x + 28f, area.y + 144f, 220f, 42f), "Zum Online-Profil", true))
                {
                    activeTab = Tab.Online;
                    onlinePage = OnlinePage.Dashboard;
                }
                return;
            }

            GuildCommunityManager.GuildInfo guild = GuildCommunityManager.Guild;
            // A null guild or a non-positive Id counts as no membership, so the join and create
            // flow is shown instead.
            if (guild == null || guild.Id <= 0)
            {
                DrawGuildSetup(area);
                return;
            }

            // Setting this back to zero while a guild is shown makes the setup flow open on its
            // start menu if membership is later lost.
            guildSetupPage = 0;
            // Reset on every frame the guild view is drawn, except the money field (4) on the Kasse
            // tab, which keeps the focus its click further down gave it.
            if (guildTab != 6 || guildActiveField != 4) guildActiveField = 0;

            Rect header = new Rect(area.x + 28f, area.y + 56f, area.width - 56f, 26f);
            GUI.Label(header, string.Format("[{0}] {1} · Level {2} · {3:N0} XP", guild.Tag, guild.Name, guild.Level, guild.Xp), GUI.skin.label);

            Rect meta = new Rect(area.x + 28f, area.y + 84f, area.width - 56f, 24f);
            // The limit shown is at least the member count, so 12 members with a limit of 10 reads
            // "12/12" rather than "12/10".
            GUI.Label(meta, string.Format("{0}/{1} Mitglieder · Kasse {2:N2} € · Rolle: {3} · Code: {4}", guild.MemberCount, Math.Max(guild.MemberCount, guild.MemberLimit), guild.Treasury, GuildRoleText(guild.MyRole), guild.InviteCode), GUI.skin.label);

            string[] guildTabs = { "Übersicht", "Mitglieder", "Aufgaben", "Aktivitäten", "Rangliste", "Chat", "Kasse", "Lager" };
            // Splits the row evenly across the eight labels. For example, an area 856 wide gives
            // (856 − 56) / 8 = 100 per tab, and each button is drawn 95 wide to leave a 5 pixel
            // gap.
            float guildTabWidth = (area.width - 56f) / guildTabs.Length;
            for (int i = 0; i < guildTabs.Length; i++)
            {
                // guildTab holds the array index of the clicked label. The if-chain below tests
                // indexes 0 to 6, and any other value falls through to the storage view.
                if (ManualButton(new Rect(area.x + 28f + (i * guildTabWidth), area.y + 120f, guildTabWidth - 5f, 36f), guildTabs[i], true)) guildTab = i;
            }

            // The body fills the space between the tab row and the bottom buttons: 170 from the
            // top and 60 from the bottom.
            Rect body = new Rect(area.x + 28f, area.y + 170f, area.width - 56f, area.height - 230f);
            GUI.Box(body, GUIContent.none, GUI.skin.box);

            if (guildTab == 0)
            {
                Rect title = new Rect(body.x + 16f, body.y + 16f, body.width - 32f, 26f);
                GUI.Label(title, string.Format("Verband Level {0} · Mitglieder {1} / {2}", guild.Level, guild.MemberCount, Math.Max(guild.MemberCount, guild.MemberLimit)), GUI.skin.label);
                GUI.Label(new Rect(body.x + 16f, body.y + 50f, body.width - 32f, 24f), string.Format("Level-Fortschritt: {0:N0} / {1:N0} XP", guild.LevelProgressXp, guild.LevelRequiredXp), GUI.skin.label);
                DrawProgressBar(new Rect(body.x + 16f, body.y + 80f, body.width - 32f, 20f), guild.LevelProgressXp, guild.LevelRequiredXp);
                GUI.Label(new Rect(body.x + 16f, body.y + 110f, body.width - 32f, 24f), string.Format("Heute +{0:N0} XP · Diese Woche +{1:N0} XP · Gesamt {2:N0} XP", guild.XpToday, guild.XpWeek, guild.Xp), GUI.skin.label);
                Rect unlock = new Rect(body.x + 16f, body.y + 142f, body.width - 32f, 28f);
                GUI.Label(unlock, "Nächste Freischaltung: " + guild.NextUnlock, GUI.skin.label);
                Rect treasury = new Rect(body.x + 16f, body.y + 176f, body.width - 32f, 28f);
                GUI.Label(treasury, string.Format("Verbandskasse: {0:N2} € · Einladung: {1}", guild.Treasury, guild.InviteCode), GUI.skin.label);
                Rect hint = new Rect(body.x + 16f, body.y + 212f, body.width - 32f, 58f);
                GUI.Label(hint, "XP gibt es durch Einzahlungen, echte Aktivität, Besucher, Umsatz und Wochenaufgaben. Tageslimits verhindern künstliches Hochleveln.", GUI.skin.label);
            }
            else if (guildTab == 1)
            {
                IReadOnlyList<GuildCommunityManager.GuildMember> members = GuildCommunityManager.Members;
                if (members.Count == 0)
                {
                    GUI.Label(new Rect(body.x + 16f, body.y + 16f, body.width - 32f, 40f), "Noch keine Mitglieder geladen.", GUI.skin.label);
                }
                else
                {
                    // Clamps the stored selection against the current list, since the member list
                    // can shrink between frames. For example, index 5 with only 3 members becomes
                    // 2.
                    guildMemberSelectedIndex = Math.Max(0, Math.Min(guildMemberSelectedIndex, members.Count - 1));
                    // Only the first eight members get a row, so later members can't be picked
                    // from this view.
                    int memberVisibleRowCount = Math.Min(8, members.Count);
                    for (int i = 0; i < memberVisibleRowCount; i++)
                    {
                        GuildCommunityManager.GuildMember member = members[i];
                        Rect row = new Rect(body.x + 14f, body.y + 10f + i * 42f, body.width - 28f, 36f);
                        GUI.Box(row, GUIContent.none, GUI.skin.box);
                        Rect label = new Rect(row.x + 10f, row.y + 6f, row.width - 190f, 24f);
                        string onlineIndicator = member.IsOnline ? "●" : "○";
                        GUI.Label(label, string.Format("{0} {1} · {2} · {3:N0} XP", onlineIndicator, member.PlayerName, GuildRoleText(member.Role), member.ContributionXp), GUI.skin.label);
                        if (ManualButton(new Rect(row.xMax - 154f, row.y + 4f, 140f, 28f), i == guildMemberSelectedIndex ? "Ausgewählt" : "Verwalten", true)) guildMemberSelectedIndex = i;
                    }

                    // This index is valid here because the list is non-empty and was clamped
                    // above.
                    GuildCommunityManager.GuildMember selectedMember = members[guildMemberSelectedIndex];
                    float memberActionY = body.yMax - 92f;
                    Rect selectedLabel = new Rect(body.x + 16f, memberActionY - 28f, body.width - 32f, 24f);
                    GUI.Label(selectedLabel, string.Format("Mitglied: {0} · Park: {1} · Zuletzt: {2:dd.MM. HH:mm}", selectedMember.PlayerName, selectedMember.ParkName, selectedMember.LastSeen.ToLocalTime()), GUI.skin.label);
                    // Role and removal buttons are enabled only for a chairman acting on a
                    // non-chairman while no online request is running. Everyone else sees them
                    // disabled.
                    bool memberManagementEnabled = guild.MyRole == "chairman" && selectedMember.Role != "chairman" && !OnlineManager.IsBusy;
                    // The two arrays are parallel: index r pairs a stored role value with its
                    // label. "chairman" isn't among them, so this view never assigns the chair.
                    string[] roleValues = { "member", "treasurer", "personnel", "warehouse" };
                    string[] roleLabels = { "Mitglied", "Schatzmeister", "Personalchef", "Lagermeister" };
                    for (int r = 0; r < roleValues.Length; r++)
                    {
                        // Buttons are spaced 132 apart. A click sends the selected member's UserId
                        // with the paired role value.
                        if (ManualButton(new Rect(body.x + 16f + r * 132f, memberActionY, 122f, 34f), roleLabels[r], memberManagementEnabled)) GuildCommunityManager.ChangeRole(selectedMember.UserId, roleValues[r]);
                    }
                    if (ManualButton(new Rect(body.xMax - 154f, memberActionY, 138f, 34f), "Entfernen", memberManagementEnabled)) GuildCommunityManager.RemoveMember(selectedMember.UserId, selectedMember.PlayerName);
                    GUI.Label(new Rect(body.x + 16f, memberActionY + 42f, body.width - 32f, 30f), guild.MyRole == "chairman" ? "Als Vorsitzender kannst du Rollen vergeben und Mitglieder entfernen. Der Vorsitz selbst wird hier nicht übertragen." : "Nur der Vorsitzende darf Rollen ändern oder Mitglieder entfernen.", GUI.skin.label);
                }
            }
            else if (guildTab == 2)
            {
                int i = 0;
                // Shows at most five tasks in rows 86 tall. The counter i sets each row's position
                // and is checked afterwards for the empty case.
                foreach (GuildCommunityManager.GuildTask task in GuildCommunityManager.GuildTasks.Take(5))
                {
                    Rect row = new Rect(body.x + 12, body.y + 10 + i * 86, body.width - 24, 78);
                    GUI.Box(row, GUIContent.none, GUI.skin.box);
                    GUI.Label(new Rect(row.x + 12, row.y + 8, row.width - 140, 24), task.Title, GUI.skin.label);
                    GUI.Label(new Rect(row.x + 12, row.y + 34, row.width - 150, 22), string.Format("{0:N0} / {1:N0} · +{2} XP · +{3:N0} € · +{4} DP", task.CurrentValue, task.TargetValue, task.RewardXp, task.RewardMoney, task.RewardDp), GUI.skin.label);
                    // Current is capped at target and the target is kept at least 1. For example,
                    // 150 of 100 draws as 100/100, and a target of 0 is passed as 1.
                    DrawProgressBar(new Rect(row.x + 12, row.y + 59, row.width - 160, 14), Math.Min(task.CurrentValue, task.TargetValue), Math.Max(1L, task.TargetValue));
                    // Because of short-circuit evaluation, the claim button is drawn only for
                    // completed, unclaimed tasks.
                    if (task.Completed && !task.Claimed && ManualButton(new Rect(row.xMax - 132, row.y + 20, 116, 38), "Abholen", true)) GuildCommunityManager.ClaimGuildTask(task.Id);
                    i++;
                }
                // i is still zero only when no task row was drawn.
                if (i == 0) GUI.Label(new Rect(body.x + 16, body.y + 16, body.width - 32, 50), "Noch keine aktive Verbandsaufgabe. Bitte SQL 022 ausführen und aktualisieren.", GUI.skin.label);
            }
            else if (guildTab == 3)
            {
                int i = 0;
                // Lists up to ten activities and converts their timestamps to local time before
                // formatting.
                foreach (GuildCommunityManager.GuildActivity activity in GuildCommunityManager.Activities.Take(10))
                {
                    Rect row = new Rect(body.x + 16, body.y + 12 + i * 34, body.width - 32, 30);
                    GUI.Label(row, string.Format("{0:dd.MM. HH:mm} · {1}", activity.CreatedAt.ToLocalTime(), activity.Message), GUI.skin.label);
                    i++;
                }
                if (i == 0) GUI.Label(new Rect(body.x + 16, body.y + 16, body.width - 32, 40), "Noch keine Verbandsaktivitäten vorhanden.", GUI.skin.label);
            }
            else if (guildTab == 4)
            {
                int i = 0;
                // The rank number comes from the row position (i + 1) in the list as received, not
                // from a field of the ranking. An empty list draws nothing.
                foreach (GuildCommunityManager.GuildRanking ranking in GuildCommunityManager.Rankings.Take(10))
                {
                    Rect row = new Rect(body.x + 16, body.y + 12 + i * 34, body.width - 32, 30);
                    GUI.Label(row, string.Format("#{0} [{1}] {2} · Level {3} · {4:N0} XP · {5} Mitglieder", i + 1, ranking.Tag, ranking.Name, ranking.Level, ranking.Xp, ranking.MemberCount), GUI.skin.label);
                    i++;
                }
            }
            else if (guildTab == 5)
            {
                DrawGuildChatScrollable(body);
            }
            else if (guildTab == 6)
            {
                Rect treasury = new Rect(body.x + 16f, body.y + 16f, body.width - 32f, 28f);
                GUI.Label(treasury, string.Format("Verbandskasse: {0:N2} €", guild.Treasury), GUI.skin.label);
                Rect cashLabel = new Rect(body.x + 16f, body.y + 48f, 260f, 22f);
                GUI.Label(cashLabel, string.Format("Dein Firmenkonto: {0:N2} €", MoneyManager.Balance), GUI.skin.label);

                Rect amountRect = new Rect(body.x + 16f, body.y + 82f, 260f, 40f);
                // The input box only renders the draft. The empty-text ManualButton on the same
                // rect right after it takes the click that focuses field 4, which the reset above
                // leaves alone on this tab.
                DrawGuildInput(amountRect, guildMoneyDraft, guildActiveField == 4, "Betrag eingeben");
                if (ManualButton(amountRect, string.Empty, true)) guildActiveField = 4;

                // Deposits are open to every role. Withdrawals need the chairman or treasurer
                // role, and the button is disabled otherwise.
                bool canWithdraw = guild.MyRole == "chairman" || guild.MyRole == "treasurer";
                if (ManualButton(new Rect(body.x + 292f, body.y + 82f, 150f, 40f), "Einzahlen", true))
                {
                    // The draft is parsed by TryParseGuildMoney. If that fails, no request is sent
                    // and the HUD shows a message for 4 seconds.
                    if (TryParseGuildMoney(guildMoneyDraft, out decimal depositAmount)) GuildCommunityManager.Deposit(depositAmount);
                    else Hud.ShowMessage("Bitte einen gültigen Betrag eingeben.", 4f);
                }
                if (ManualButton(new Rect(body.x + 456f, body.y + 82f, 150f, 40f), "Auszahlen", canWithdraw))
                {
                    if (TryParseGuildMoney(guildMoneyDraft, out decimal withdrawAmount)) GuildCommunityManager.Withdraw(withdrawAmount);
                    else Hud.ShowMessage("Bitte einen gültigen Betrag eingeben.", 4f);
                }

                GUI.Label(new Rect(body.x + 16f, body.y + 142f, body.width - 32f, 22f), "Schnellauswahl", GUI.skin.label);
                decimal[] amounts = { 1000m, 10000m, 50000m, 100000m };
                for (int i = 0; i < amounts.Length; i++)
                {
                    decimal value = amounts[i];
                    // The label uses the current culture's grouping, for example "10,000 €" or
                    // "10.000 €" depending on locale.
                    if (ManualButton(new Rect(body.x + 16f + i * 142f, body.y + 172f, 128f, 36f), value.ToString("N0") + " €", true))
                    {
                        // The draft gets plain invariant digits such as "10000" with no
                        // separators, and focus is cleared.
                        guildMoneyDraft = value.ToString("0", CultureInfo.InvariantCulture);
                        guildActiveField = 0;
                    }
                }

                GUI.Label(new Rect(body.x + 16f, body.y + 226f, body.width - 32f, 48f), canWithdraw ? "Als Vorsitzender oder Schatzmeister darfst du Geld einzahlen und auszahlen." : "Du darfst einzahlen. Auszahlungen sind nur für Vorsitzende und Schatzmeister möglich.", GUI.skin.label);
            }
            else
            {
                // Index 7 (Lager) and any out-of-range tab value end up here.
                DrawGuildInventoryManager(body, guild);
            }

            if (ManualButton(new Rect(area.x + 28f, area.y + area.height - 46f, 150f, 34f), "Aktualisieren", true)) GuildCommunityManager.Refresh();
            // The leave button is not drawn for a chairman.
            if (guild.MyRole != "chairman" && ManualButton(new Rect(area.x + area.width - 178f, area.y + area.height - 46f, 150f, 34f), "Verband verlassen", true)) GuildCommunityManager.LeaveGuild();
        }


        /// <summary>
        /// Pages through the player's own ride-part inventory three items at a time. Next to each
        /// item it shows the guild's stock, looked up under the key "ridepart:" plus the normalized
        /// item name, the same form used for the selected item below.
        /// </summary>
        private static void DrawGuildInventoryManager(Rect body, GuildCommunityManager.GuildInfo guild)
        {
            IReadOnlyList<RidePartsInventoryManager.InventoryItem> items = RidePartsInventoryManager.GetItems();
            if (items.Count == 0)
            {
                GUI.Label(new Rect(body.x + 16f, body.y + 16f, body.width - 32f, 40f), "Dein Ersatzteillager enthält keine Materialien.", GUI.skin.label);
                return;
            }

            const int itemsPerPage = 3;
            // Ceiling division: 7 items give (7 + 2) / 3 = 3 pages. The outer Max keeps at least
            // one page.
            int pageCount = Math.Max(1, (items.Count + itemsPerPage - 1) / itemsPerPage);
            // Both page and selection are clamped each frame because the inventory can change size
            // between frames.
            guildInventoryPage = Math.Max(0, Math.Min(guildInventoryPage, pageCount - 1));
            guildInventorySelectedIndex = Math.Max(0, Math.Min(guildInventorySelectedIndex, items.Count - 1));

            int firstVisibleIndex = guildInventoryPage * itemsPerPage;
            // The last page can be partial. With 7 items, page index 2 covers only index 6 (first
            // 6, last 7).
            int lastVisibleIndex = Math.Min(firstVisibleIndex + itemsPerPage, items.Count);
            // Keeps the selection on the visible page. For example, on page index 1 (items 3–5) a
            // selection of 0 moves to 3.
            if (guildInventorySelectedIndex < firstVisibleIndex || guildInventorySelectedIndex >= lastVisibleIndex) guildInventorySelectedIndex = firstVisibleIndex;

            GUI.Label(new Rect(body.x + 16f, body.y + 12f, body.width - 32f, 24f), "Verbandslager · Ersatzteile", GUI.skin.label);
            GUI.Label(new Rect(body.x + 16f, body.y + 38f, body.width - 32f, 22f), "Material auswählen und anschließend einlagern oder entnehmen.", GUI.skin.label);

            float rowStart = body.y + 66f;
            for (int itemIndex = firstVisibleIndex; itemIndex < lastVisibleIndex; itemIndex++)
            {
                int visibleRow = itemIndex - firstVisibleIndex;
                RidePartsInventoryManager.InventoryItem item = items[itemIndex];
                int guildQuantity = GuildCommunityManager.GetInventoryQuantity("ridepart:" + GuildCommunityManager.NormalizeInventoryKey(item.Name));
                Rect row = new Rect(body.x + 14f, rowStart + visibleRow * 40f, body.width - 28f, 34f);
                bool selected = itemIndex == guildInventorySelectedIndex;
                GUI.Box(row, GUIContent.none, GUI.skin.box);
                GUI.Label(new Rect(row.x + 12f, row.y + 7f, row.width - 260f, 24f), string.Format("{0} · Eigen: {1} {2} · Verband: {3}", item.Name, RidePartsInventoryManager.FormatAmount(item.Current), item.Unit, guildQuantity), GUI.skin.label);
                if (ManualButton(new Rect(row.xMax - 122f, row.y + 4f, 108f, 28f), selected ? "Ausgewählt" : "Auswählen", true)) guildInventorySelectedIndex = itemIndex;
            }

            // The page row sits below three row slots even when fewer are shown, so the buttons
            // don't move on a short last page.
            float pageActionY = rowStart + itemsPerPage * 40f + 6f;
            if (ManualButton(new Rect(body.x + 16f, pageActionY, 126f, 32f), "< Vorherige", guildInventoryPage > 0))
            {
                guildInventoryPage--;
                // Turning the page also moves the selection to that page's first item, so it is
                // never left on an item that is no longer shown.
                guildInventorySelectedIndex = guildInventoryPage * itemsPerPage;
            }
            GUI.Label(new Rect(body.x + 154f, pageActionY + 6f, 130f, 24f), string.Format("Seite {0}/{1}", guildInventoryPage + 1, pageCount), GUI.skin.label);
            if (ManualButton(new Rect(body.x + 282f, pageActionY, 126f, 32f), "Nächste >", guildInventoryPage < pageCount - 1))
            {
                guildInventoryPage++;
                guildInventorySelectedIndex = guildInventoryPage * itemsPerPage;
            }

            // The selected index lies inside the visible range, which lies inside the list, so
            // this lookup stays in bounds.
            RidePartsInventoryManager.InventoryItem selectedItem = items[guildInventorySelectedIndex];
            int selectedGuildQuantity = GuildCommunityManager.GetInventoryQuantity("ridepart:" + GuildCommunityManager.NormalizeInventoryKey(selectedItem.Name));
            float actionY = pageActionY + 42f;

            Rect amountPanel = new Rect(body.x + 10f, actionY - 8f, body.width - 20f, 94f);
            GUI.Box(amountPanel, GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(body.x + 22f, actionY, 190f, 24f), string.Format("Menge: {0}", guildInventoryAmount), GUI.skin.label);
            // Amounts come only from these four quick buttons, and the chosen value stays in
            // guildInventoryAmount across frames and items.
            int[] quickAmounts = { 1, 5, 10, 25 };
            for (int i = 0; i < quickAmounts.Length; i++)
            {
                int value = quickAmounts[i];
                if (ManualButton(new Rect(body.x + 116f + i * 72f, actionY - 4f, 64f, 30f), value.ToString(), true)) guildInventoryAmount = value;
            }

            // Depositing takes parts out of the player's own stock, so CanRemoveForGuild decides
            // whether the button is enabled. Its reason output is ignored here.
            bool canDeposit = RidePartsInventoryManager.CanRemoveForGuild(selectedItem.Name, guildInventoryAmount, out _);
            if (ManualButton(new Rect(body.x + 22f, actionY + 38f, 170f, 40f), "Einlagern", canDeposit && !OnlineManager.IsBusy)) GuildCommunityManager.DepositRidePart(selectedItem.Name, selectedItem.Unit, guildInventoryAmount);

            // Withdrawing needs three things: the chairman or warehouse role, guild stock at least
            // the chosen amount, and CanAddFromGuild approving the add to the player's own stock.
            bool canWithdraw = (guild.MyRole == "chairman" || guild.MyRole == "warehouse")
                && selectedGuildQuantity >= guildInventoryAmount
                && RidePartsInventoryManager.CanAddFromGuild(selectedItem.Name, guildInventoryAmount, out _);
            if (ManualButton(new Rect(body.x + 208f, actionY + 38f, 170f, 40f), "Entnehmen", canWithdraw && !OnlineManager.IsBusy)) GuildCommunityManager.WithdrawRidePart(selectedItem.Name, selectedItem.Unit, guildInventoryAmount);

            string hint = guild.MyRole == "chairman" || guild.MyRole == "warehouse"
                ? "Du darfst Materialien einlagern und entnehmen."
                : "Du darfst Materialien einlagern. Entnehmen dürfen Vorsitzender und Lagermeister.";
            GUI.Label(new Rect(body.x + 398f, actionY + 38f, body.width - 420f, 42f), hint, GUI.skin.label);
        }

        /// <summary>
        /// Shows the no-guild flow, chosen by guildSetupPage: 0 is the start menu, 1 founds a
        /// guild, 2 joins by invite code, and any other value lists public guilds. guildActiveField
        /// uses 1 for the name, 2 for the tag and 3 for the invite code.
        /// </summary>
        private static void DrawGuildSetup(Rect area)
        {
            GUI.Label(new Rect(area.x + 28f, area.y + 58f, area.width - 56f, 26f), "Du bist noch in keinem Schaustellerverband.", GUI.skin.label);

            if (guildSetupPage == 0)
            {
                if (ManualButton(new Rect(area.x + 28f, area.y + 105f, 280f, 48f), "Neuen Verband gründen", true))
                {
                    guildSetupPage = 1;
                    // Opening a form also focuses its first field, so typing can start at once.
                    guildActiveField = 1;
                }
                if (ManualButton(new Rect(area.x + 28f, area.y + 168f, 280f, 48f), "Mit Einladungscode beitreten", true))
                {
                    guildSetupPage = 2;
                    guildActiveField = 3;
                }
                if (ManualButton(new Rect(area.x + 28f, area.y + 231f, 280f, 48f), "Öffentliche Verbände anzeigen", true))
                {
                    guildSetupPage = 3;
                    guildActiveField = 0;
                    // Asks for fresh data when the public list opens, so the list can fill in on a
                    // later frame.
                    GuildCommunityManager.Refresh();
                }
                // Disabled while an online request is running, so refreshes don't stack.
                if (ManualButton(new Rect(area.x + 28f, area.y + 294f, 280f, 42f), "Daten aktualisieren", !OnlineManager.IsBusy)) GuildCommunityManager.Refresh();

                string guildStatus = GuildCommunityManager.Status;
                // An online error replaces the guild status. The busy text replaces only the "Noch
                // nicht geladen" status.
                if (!string.IsNullOrWhiteSpace(OnlineManager.LastError)) guildStatus = "Online-Fehler: " + OnlineManager.LastError;
                else if (OnlineManager.IsBusy && guildStatus == "Noch nicht geladen") guildStatus = "Online-Daten werden vorbereitet …";
                GUI.Label(new Rect(area.x + 28f, area.y + area.height - 42f, area.width - 56f, 28f), guildStatus, GUI.skin.label);
                // The start page draws its own status line and returns, so the shared status block
                // at the end runs only for pages 1 to 3.
                return;
            }
            else if (guildSetupPage == 1)
            {
                if (ManualButton(new Rect(area.x + area.width - 172f, area.y + 52f, 144f, 36f), "Zurück", true))
                {
                    guildSetupPage = 0;
                    guildActiveField = 0;
                    // Returning right after "Zurück" skips the rest of the old page and the status
                    // line for this frame.
                    return;
                }
                GUI.Label(new Rect(area.x + 28f, area.y + 108f, 280f, 24f), "Verbandsname", GUI.skin.label);
                Rect nameRect = new Rect(area.x + 28f, area.y + 138f, 480f, 42f);
                DrawGuildInput(nameRect, guildNameDraft, guildActiveField == 1, "Verbandsname eingeben");
                // Clicks on the fields are hit-tested by hand against mouseGuiPosition. Clearing
                // mouseClickPending uses up the click so it sets focus only once.
                if (mouseClickPending && nameRect.Contains(mouseGuiPosition)) { mouseClickPending = false; guildActiveField = 1; }

                GUI.Label(new Rect(area.x + 28f, area.y + 198f, 280f, 24f), "Kürzel (max. 5 Zeichen)", GUI.skin.label);
                Rect tagRect = new Rect(area.x + 28f, area.y + 228f, 220f, 42f);
                DrawGuildInput(tagRect, guildTagDraft, guildActiveField == 2, "z. B. MSV");
                if (mouseClickPending && tagRect.Contains(mouseGuiPosition)) { mouseClickPending = false; guildActiveField = 2; }

                // The trimmed name needs at least 3 characters and the tag at least 2. The
                // 5-character limit shown in the tag label is not checked here.
                bool canCreate = guildNameDraft.Trim().Length >= 3 && guildTagDraft.Trim().Length >= 2;
                if (ManualButton(new Rect(area.x + 28f, area.y + 294f, 260f, 46f), "Verband jetzt gründen", canCreate))
                    GuildCommunityManager.CreateGuild(guildNameDraft.Trim(), guildTagDraft.Trim().ToUpperInvariant());
                GUI.Label(new Rect(area.x + 310f, area.y + 299f, area.width - 338f, 40f), "Zum Schreiben Feld anklicken. Umschalt aktiviert Großbuchstaben.", GUI.skin.label);
            }
            else if (guildSetupPage == 2)
            {
                if (ManualButton(new Rect(area.x + area.width - 172f, area.y + 52f, 144f, 36f), "Zurück", true))
                {
                    guildSetupPage = 0;
                    guildActiveField = 0;
                    return;
                }
                GUI.Label(new Rect(area.x + 28f, area.y + 108f, 360f, 24f), "Einladungscode", GUI.skin.label);
                Rect inviteRect = new Rect(area.x + 28f, area.y + 138f, 420f, 42f);
                DrawGuildInput(inviteRect, guildInviteDraft, guildActiveField == 3, "Einladungscode eingeben");
                if (mouseClickPending && inviteRect.Contains(mouseGuiPosition)) { mouseClickPending = false; guildActiveField = 3; }
                // The trimmed invite code needs at least 4 characters before joining is enabled.
                bool canJoin = guildInviteDraft.Trim().Length >= 4;
                if (ManualButton(new Rect(area.x + 28f, area.y + 206f, 240f, 46f), "Verband beitreten", canJoin)) GuildCommunityManager.JoinGuild(guildInviteDraft.Trim());
            }
            else
            {
                if (ManualButton(new Rect(area.x + area.width - 172f, area.y + 52f, 144f, 36f), "Zurück", true))
                {
                    guildSetupPage = 0;
                    guildActiveField = 0;
                    return;
                }
                GUI.Label(new Rect(area.x + 28f, area.y + 104f, 360f, 26f), "Öffentliche Verbände", GUI.skin.label);
                // y is a running row cursor. It starts below the heading and moves down 58 per
                // drawn guild.
                float y = area.y + 144f;
                if (ManualButton(new Rect(area.x + area.width - 208f, area.y + 98f, 180f, 36f), "Liste aktualisieren", !OnlineManager.IsBusy)) GuildCommunityManager.Refresh();

                IReadOnlyList<GuildCommunityManager.PublicGuild> publicGuilds = GuildCommunityManager.PublicGuilds;
                // The empty-list message only adds a hint. The loop below simply draws nothing for
                // an empty list.
                if (publicGuilds.Count == 0)
                {
                    GUI.Label(new Rect(area.x + 28f, y, area.width - 56f, 32f), "Keine öffentlichen Verbände geladen. Prüfe die SQL-Erweiterung 019 und aktualisiere die Liste.", GUI.skin.label);
                }

                // Shows at most seven public guilds. Joining sends the guild's invite code, the
                // same request the code form uses.
                foreach (GuildCommunityManager.PublicGuild publicGuild in publicGuilds.Take(7))
                {
                    Rect row = new Rect(area.x + 28f, y, area.width - 56f, 52f);
                    GUI.Box(row, GUIContent.none, GUI.skin.box);
                    GUI.Label(new Rect(row.x + 12f, row.y + 6f, row.width - 190f, 20f), string.Format("[{0}] {1}", publicGuild.Tag, publicGuild.Name), GUI.skin.label);
                    GUI.Label(new Rect(row.x + 12f, row.y + 27f, row.width - 190f, 18f), string.Format("Level {0} · {1} Mitglieder · {2:N0} XP", publicGuild.Level, publicGuild.MemberCount, publicGuild.Xp), GUI.skin.label);
                    if (ManualButton(new Rect(row.xMax - 164f, row.y + 9f, 150f, 34f), "Beitreten", !OnlineManager.IsBusy)) GuildCommunityManager.JoinGuild(publicGuild.InviteCode);
                    y += 58f;
                }
            }

            // Status line shared by pages 1 to 3, using the same error and busy order as the start
            // page.
            string setupStatus = GuildCommunityManager.Status;
            if (!string.IsNullOrWhiteSpace(OnlineManager.LastError)) setupStatus = "Online-Fehler: " + OnlineManager.LastError;
            else if (OnlineManager.IsBusy && setupStatus == "Noch nicht geladen") setupStatus = "Online-Daten werden vorbereitet …";
            GUI.Label(new Rect(area.x + 28f, area.y + area.height - 42f, area.width - 56f, 28f), setupStatus, GUI.skin.label);
        }
    }
}
