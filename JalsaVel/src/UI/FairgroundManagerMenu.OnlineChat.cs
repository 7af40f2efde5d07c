/*
 * Draws the online chat, guild chat, update and settings pages of the manager menu with Unity's
 * immediate-mode GUI, so each method runs again on every GUI event and keeps its state in static
 * fields of the partial class. Both chat views take a window of the newest messages from
 * UpdateChatScrollState, which works on a scroll offset counted in rows up from the newest
 * message, the last seen message count and an unread tally, all passed by ref. Drafts are built
 * with on-screen keyboards, and for online chat also with physical keys through the Input System.
 * Drafts are sent through OnlineManager or GuildCommunityManager. The update and settings pages
 * pass button presses to OnlineManager and ModUpdateManager and show their status text.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using JalsaVel.Core;

namespace JalsaVel.UI
{
    internal static partial class FairgroundManagerMenu
    {
        /// <summary>
        /// Maps a zero-based rank to a label: indices 0 to 2 get a medal name, and any other index
        /// gets only its one-based number, so 3 gives "4.".
        /// </summary>
        private static string RankLabel(int i)
        {
            switch (i)
            {
                case 0: return "1. GOLD";
                case 1: return "2. SILBER";
                case 2: return "3. BRONZE";
                default: return (i + 1) + ".";
            }
        }
        /// <summary>
        /// Lays out from top to bottom, in order: the chat box, the draft counter line, the input
        /// box with the send button, the on-screen keyboard and the action row. Each top edge is
        /// taken from the one above it, so changing one height moves everything below it.
        /// </summary>
        private static void DrawOnlineChatPage(Rect area)
        {
            DrawOnlinePageHeader(area, "Online · Spielerchat", "Globaler Chat · Mausrad scrollt · neue Nachrichten werden gezählt");

            float x = area.x + 28f;
            float w = area.width - 56f;
            var messages = OnlineManager.GetChat();

            float chatTop = area.y + 88f;
            // The chat box grows with the page and leaves 365 px for the controls beneath it, but
            // it is never shorter than 150 px.
            float chatHeight = Mathf.Max(150f, area.height - 365f);
            var chatRect = new Rect(x, chatTop, w, chatHeight);
            GUI.Box(chatRect, GUIContent.none, GUI.skin.box);

            const float rowHeight = 49f;
            // Only whole rows fit, and at least one always does. For example, a height of 300
            // gives (300 - 18) / 49 = 5.75, so 5 rows.
            int visibleCount = Mathf.Max(1, (int)((chatHeight - 18f) / rowHeight));
            // This must run before the window is computed, because it can move the offset when new
            // messages arrive or the wheel turns.
            UpdateChatScrollState(chatRect, messages.Count, visibleCount, ref onlineChatScrollOffset, ref onlineChatLastCount, ref onlineChatUnreadCount);
            // The window ends visibleCount + offset rows before the end of the list. With 12
            // messages, 5 visible rows and offset 0, it shows indices 7 to 11. With offset 3, it
            // shows 4 to 8. The Max stops it at 0 when there are fewer messages than rows.
            int firstIndex = Mathf.Max(0, messages.Count - visibleCount - onlineChatScrollOffset);
            int lastExclusive = Mathf.Min(messages.Count, firstIndex + visibleCount);

            // Inside the group, positions are relative to the group, so y starts near 0. The 20 px
            // trimmed from the width leaves room for the scroll indicator on the right.
            GUI.BeginGroup(new Rect(chatRect.x + 6f, chatRect.y + 6f, chatRect.width - 20f, chatRect.height - 12f));
            float y = 2f;
            for (int i = firstIndex; i < lastExclusive; i++)
            {
                var message = messages[i];
                string author = message.IsAdmin ? "ADMIN" : message.PlayerName;
                string time = message.CreatedAt.ToLocalTime().ToString("dd.MM. HH:mm");
                var previousColor = GUI.color;
                // Admin posts get an orange header and everyone else gets blue. The color is
                // restored right after the header, so the message body uses the previous color.
                GUI.color = message.IsAdmin ? new Color(1f, 0.72f, 0.20f, 1f) : new Color(0.45f, 0.82f, 1f, 1f);
                GUI.Label(new Rect(8f, y, chatRect.width - 48f, 21f), "[" + time + "] " + author + " · " + message.ParkName, GUI.skin.label);
                GUI.color = previousColor;
                GUI.Label(new Rect(16f, y + 21f, chatRect.width - 56f, 27f), message.Message, GUI.skin.label);
                y += rowHeight;
            }

            if (messages.Count == 0)
                GUI.Label(new Rect(8f, 12f, chatRect.width - 48f, 28f), "Noch keine Chat-Nachrichten vorhanden.", GUI.skin.label);

            GUI.EndGroup();

            // Uses the same maximum offset that UpdateChatScrollState clamps to, so the thumb
            // reaches the top exactly at the oldest reachable window.
            int maxOffset = Mathf.Max(0, messages.Count - visibleCount);
            DrawScrollIndicator(new Rect(chatRect.xMax - 14f, chatRect.y + 8f, 10f, chatRect.height - 16f), onlineChatScrollOffset, maxOffset);

            float inputTop = chatTop + chatHeight + 10f;
            GUI.Label(new Rect(x, inputTop, 240f, 22f), "Nachricht (" + onlineChatDraft.Length + "/" + OnlineChatMaxLength + ")", GUI.skin.label);
            if (onlineChatUnreadCount > 0)
                GUI.Label(new Rect(x + w - 240f, inputTop, 240f, 22f), onlineChatUnreadCount + " neue Nachricht(en)", GUI.skin.label);

            inputTop += 24f;
            DrawOnlineChatInputBox(new Rect(x, inputTop, w - 170f, 42f));
            // The button is disabled while OnlineManager is busy. A click jumps back to the newest
            // messages and clears the unread count, whether or not the send succeeds.
            if (ManualButton(new Rect(x + w - 158f, inputTop, 158f, 42f), OnlineManager.IsBusy ? "Bitte warten …" : "Senden", !OnlineManager.IsBusy))
            {
                TrySendOnlineChatMessage();
                onlineChatScrollOffset = 0;
                onlineChatUnreadCount = 0;
            }

            float keyboardTop = inputTop + 52f;
            DrawOnlineChatKeyboard(new Rect(x, keyboardTop, w, 145f));
            float actionTop = keyboardTop + 151f;
            if (ManualButton(new Rect(x, actionTop, 160f, 32f), "Aktualisieren", !OnlineManager.IsBusy))
                OnlineManager.RequestChatRefresh();
            if (ManualButton(new Rect(x + 170f, actionTop, 140f, 32f), "Zum Ende", true))
            {
                onlineChatScrollOffset = 0;
                onlineChatUnreadCount = 0;
            }
            // Clearing the draft is offered only when the draft has text.
            if (ManualButton(new Rect(x + 320f, actionTop, 150f, 32f), "Entwurf löschen", onlineChatDraft.Length > 0))
                onlineChatDraft = "";

            // Shows the result text that TrySendOnlineChatMessage last stored: either the sent
            // confirmation or the error message returned by OnlineManager.
            GUI.Label(new Rect(x + 482f, actionTop + 6f, w - 482f, 24f), onlineChatMessage, GUI.skin.label);
        }

        /// <summary>
        /// Guild version of the chat view, using the same windowing and scroll state helper as the
        /// online chat but with its own guild fields and a 44 px row.
        /// </summary>
        private static void DrawGuildChatScrollable(Rect body)
        {
            var messages = GuildCommunityManager.Messages;
            var chatRect = new Rect(body.x + 12f, body.y + 8f, body.width - 24f, Mathf.Max(120f, body.height - 282f));
            GUI.Box(chatRect, GUIContent.none, GUI.skin.box);

            const float rowHeight = 44f;
            int visibleCount = Mathf.Max(1, (int)((chatRect.height - 16f) / rowHeight));
            UpdateChatScrollState(chatRect, messages.Count, visibleCount, ref guildChatScrollOffset, ref guildChatLastCount, ref guildChatUnreadCount);
            int firstIndex = Mathf.Max(0, messages.Count - visibleCount - guildChatScrollOffset);
            int lastExclusive = Mathf.Min(messages.Count, firstIndex + visibleCount);

            GUI.BeginGroup(new Rect(chatRect.x + 6f, chatRect.y + 6f, chatRect.width - 20f, chatRect.height - 12f));
            float y = 2f;
            for (int i = firstIndex; i < lastExclusive; i++)
            {
                var msg = messages[i];
                // A message counts as a system notice if its author is SYSTEM or its text starts
                // with the [SYSTEM] tag, compared case-insensitively. It is then drawn in amber
                // and the tag is removed from the shown text.
                bool isSystem = string.Equals(msg.PlayerName, "SYSTEM", System.StringComparison.OrdinalIgnoreCase)
                    || msg.Message.StartsWith("[SYSTEM]", System.StringComparison.OrdinalIgnoreCase);
                // Looks up the author's role among the guild members by case-insensitive name. An
                // author not in the member list falls back to "member", which gets the default
                // color.
                string role = GuildCommunityManager.Members.FirstOrDefault(m => string.Equals(m.PlayerName, msg.PlayerName, System.StringComparison.OrdinalIgnoreCase))?.Role ?? "member";
                var previousColor = GUI.color;
                GUI.color = isSystem ? new Color(1f, 0.75f, 0.25f, 1f) : GuildRoleColor(role);
                GUI.Label(
                    new Rect(8f, y, chatRect.width - 48f, 20f),
                    "[" + msg.CreatedAt.ToLocalTime().ToString("dd.MM. HH:mm") + "] " + msg.PlayerName,
                    GUI.skin.label);
                GUI.color = previousColor;
                var messageText = isSystem
                    ? msg.Message.Replace("[SYSTEM]", "").Trim()
                    : msg.Message;
                GUI.Label(new Rect(16f, y + 20f, chatRect.width - 56f, 23f), messageText, GUI.skin.label);
                y += rowHeight;
            }

            if (messages.Count == 0)
                GUI.Label(new Rect(8f, 12f, chatRect.width - 48f, 28f), "Noch keine Verbandsnachrichten vorhanden.", GUI.skin.label);

            GUI.EndGroup();

            int maxOffset = Mathf.Max(0, messages.Count - visibleCount);
            DrawScrollIndicator(new Rect(chatRect.xMax - 14f, chatRect.y + 8f, 10f, chatRect.height - 16f), guildChatScrollOffset, maxOffset);

            // Repeats the chat box height expression so that the input row starts 10 px below the
            // box. The box starts at body.y + 8, and 8 + 10 gives 18.
            float inputTop = body.y + Mathf.Max(120f, body.height - 282f) + 18f;
            DrawGuildInput(new Rect(body.x + 12f, inputTop, body.width - 318f, 38f), guildChatDraft, true, "Nachricht schreiben …");
            // Sets the active guild field to 5 on every draw of this page, the same value the send
            // and keyboard paths set.
            guildActiveField = 5;

            // Sending is allowed only when the draft has non-whitespace text. After sending, the
            // draft is emptied and the view snaps to the newest messages.
            if (ManualButton(new Rect(body.xMax - 294f, inputTop, 88f, 38f), "Senden", !string.IsNullOrWhiteSpace(guildChatDraft)))
            {
                GuildCommunityManager.SendGuildMessage(guildChatDraft);
                guildChatDraft = "";
                guildActiveField = 5;
                guildChatScrollOffset = 0;
                guildChatUnreadCount = 0;
            }
            if (ManualButton(new Rect(body.xMax - 198f, inputTop, 86f, 38f), "Zum Ende", true))
            {
                guildChatScrollOffset = 0;
                guildChatUnreadCount = 0;
            }

            if (ManualButton(new Rect(body.xMax - 104f, inputTop, 92f, 38f), "Leeren", guildChatDraft.Length > 0))
                guildChatDraft = "";

            DrawGuildChatKeyboard(new Rect(body.x + 12f, inputTop + 46f, body.width - 24f, 145f));
            GUI.Label(new Rect(body.x + 14f, inputTop + 196f, body.width - 28f, 24f), guildChatUnreadCount > 0
                    ? guildChatUnreadCount + " neue Nachricht(en) · Mausrad zum Scrollen"
                    : "Mausrad zum Scrollen · Enter sendet", GUI.skin.label);
        }

        /// <summary>
        /// On-screen keyboard for the guild draft. It has four character rows, with the umlauts on
        /// the last row, and then an action row with case toggle, space, delete and send.
        /// </summary>
        private static void DrawGuildChatKeyboard(Rect area)
        {
            string[] rows = guildUppercase
                ? new[] { "1234567890", "QWERTZUIOP", "ASDFGHJKL", "YXCVBNMÄÖÜ" }
                : new[] { "1234567890", "qwertzuiop", "asdfghjkl", "yxcvbnmäöü" };
            float keyHeight = 28f;
            for (int row = 0; row < rows.Length; row++)
            {
                string letters = rows[row];
                // Keys are at most 38 px wide, or narrower so the row fits the area. The row is
                // then centered, and each key is drawn 3 px narrower to leave a gap.
                float keyWidth = Mathf.Min(38f, (area.width - 10f) / letters.Length);
                float rowWidth = keyWidth * letters.Length;
                float xStart = area.x + Mathf.Max(0f, (area.width - rowWidth) * 0.5f);
                for (int i = 0; i < letters.Length; i++)
                {
                    string value = letters[i].ToString();
                    if (ManualButton(new Rect(xStart + i * keyWidth, area.y + row * (keyHeight + 3f), keyWidth - 3f, keyHeight), value, true))
                    {
                        guildActiveField = 5;
                        AppendGuildCharacter(value);
                    }
                }
            }

            // The action row sits below the four character rows, each of which takes keyHeight
            // plus a 3 px gap.
            float actionY = area.y + 4f * (keyHeight + 3f);
            if (ManualButton(new Rect(area.x, actionY, 92f, keyHeight), guildUppercase ? "Klein" : "Groß", true))
                guildUppercase = !guildUppercase;
            if (ManualButton(new Rect(area.x + 98f, actionY, area.width - 310f, keyHeight), "Leerzeichen", true))
                AppendGuildCharacter(" ");
            if (ManualButton(new Rect(area.xMax - 206f, actionY, 98f, keyHeight), "Löschen", guildChatDraft.Length > 0))
                RemoveGuildCharacter();
            // Repeats the send steps of the input row's send button, so both paths leave the same
            // state.
            if (ManualButton(new Rect(area.xMax - 102f, actionY, 102f, keyHeight), "Senden", !string.IsNullOrWhiteSpace(guildChatDraft)))
            {
                GuildCommunityManager.SendGuildMessage(guildChatDraft);
                guildChatDraft = "";
                guildActiveField = 5;
                guildChatScrollOffset = 0;
                guildChatUnreadCount = 0;
            }
        }

        /// <summary>
        /// Fills a bar by value / maximum, clamped to 0..1. A maximum of zero or less shows an
        /// empty bar. Any positive fraction draws at least 1 px of fill inside a 2 px inset.
        /// </summary>
        private static void DrawProgressBar(Rect rect, float value, float maximum)
        {
            GUI.Box(rect, GUIContent.none, GUI.skin.box);
            float fraction = maximum <= 0f ? 0f : Mathf.Clamp01(value / maximum);
            if (fraction > 0f)
            {
                var previous = GUI.color;
                GUI.color = new Color(0.28f, 0.75f, 0.42f, 0.90f);
                GUI.Box(new Rect(rect.x + 2f, rect.y + 2f, Mathf.Max(1f, (rect.width - 4f) * fraction), Mathf.Max(1f, rect.height - 4f)), GUIContent.none, GUI.skin.box);
                GUI.color = previous;
            }
        }


        /// <summary>
        /// Draws a track with a thumb. An offset of 0, meaning newest, puts the thumb at the
        /// bottom, and maxOffset puts it at the top. With nothing to scroll, only the track is
        /// drawn.
        /// </summary>
        private static void DrawScrollIndicator(Rect rect, int offsetFromBottom, int maxOffset)
        {
            GUI.Box(rect, GUIContent.none, GUI.skin.box);
            if (maxOffset <= 0)
                return;

            // The thumb shrinks as more windows are possible, down to 18 px. For example, a height
            // of 200 with maxOffset 9 gives a 20 px thumb, and 176 px of travel.
            float thumbHeight = Mathf.Max(18f, rect.height / (maxOffset + 1f));
            float travel = Mathf.Max(0f, rect.height - thumbHeight - 4f);
            // Continuing that example, an offset of 3 gives position 1 - 3/9 = 0.67, so the thumb
            // top sits about 117 px below the start of the track.
            float position = 1f - Mathf.Clamp01((float)offsetFromBottom / maxOffset);
            var previous = GUI.color;
            GUI.color = new Color(0.65f, 0.75f, 0.90f, 0.95f);
            GUI.Box(new Rect(rect.x + 2f, rect.y + 2f + travel * position, Mathf.Max(2f, rect.width - 4f), thumbHeight), GUIContent.none, GUI.skin.box);
            GUI.color = previous;
        }

        /// <summary>
        /// Keeps one chat's scroll state across frames: offset is in rows up from the newest
        /// message, lastCount is the message count at the previous call, and unread counts messages
        /// that arrived while scrolled away from the bottom.
        /// </summary>
        private static void UpdateChatScrollState(Rect rect, int count, int visibleCount, ref int offset, ref int lastCount, ref int unread)
        {
            int maxOffset = Mathf.Max(0, count - visibleCount);
            if (count > lastCount)
            {
                int newMessages = count - lastCount;
                // At the bottom, new messages come into view and nothing is unread. When scrolled
                // up, the offset grows by the number of new messages so the same messages stay on
                // screen. For example, going from 20 to 23 messages with 5 visible rows and offset
                // 4 gives offset 7, and the first index stays 11.
                if (offset == 0)
                    unread = 0;
                else
                {
                    offset = Mathf.Min(maxOffset, offset + newMessages);
                    unread += newMessages;
                }
            }
            lastCount = count;

            var current = Event.current;
            if (current != null && current.type == EventType.ScrollWheel && rect.Contains(current.mousePosition))
            {
                // A positive vertical wheel delta moves one row further from the newest messages,
                // and any other delta moves one row closer. Reaching the bottom clears unread.
                // Use() consumes the event so no other control handles the same wheel event.
                int direction = current.delta.y > 0f ? 1 : -1;
                offset = Mathf.Clamp(offset + direction, 0, maxOffset);
                if (offset == 0)
                    unread = 0;
                current.Use();
            }
            // A final clamp keeps the offset in range when the count drops or fewer rows fit than
            // before.
            offset = Mathf.Clamp(offset, 0, maxOffset);
        }

        /// <summary>
        /// The match is exact and case-sensitive. Any role not listed, including "member", gets the
        /// same blue used for non-admin authors in online chat.
        /// </summary>
        private static Color GuildRoleColor(string role)
        {
            switch (role)
            {
                case "chairman": return new Color(1f, 0.78f, 0.22f, 1f);
                case "treasurer": return new Color(0.35f, 1f, 0.55f, 1f);
                case "personnel": return new Color(1f, 0.55f, 0.25f, 1f);
                case "warehouse": return new Color(0.65f, 0.55f, 1f, 1f);
                default: return new Color(0.45f, 0.82f, 1f, 1f);
            }
        }

        /// <summary>
        /// Draws the draft as a label rather than a text field. An empty draft shows a grey
        /// placeholder.
        /// </summary>
        private static void DrawOnlineChatInputBox(Rect rect)
        {
            GUI.Box(rect, GUIContent.none, GUI.skin.box);
            bool hasText = !string.IsNullOrEmpty(onlineChatDraft);
            string text = hasText
                ? onlineChatDraft + (((int)(Time.unscaledTime * 2f) & 1) == 0 ? "|" : "")
                : "Nachricht eingeben …";

            // GUI.skin.label is one style object shared by every label, so its settings are saved
            // here and restored after drawing. Otherwise every later label would inherit the 16
            // px, unwrapped, clipped look.
            var label = GUI.skin.label;
            var oldAlignment = label.alignment;
            var oldClipping = label.clipping;
            int oldFontSize = label.fontSize;
            bool oldWordWrap = label.wordWrap;
            var oldTextColor = label.normal.textColor;
            label.alignment = TextAnchor.MiddleLeft;
            label.clipping = TextClipping.Clip;
            label.fontSize = 16;
            label.wordWrap = false;
            label.normal.textColor = hasText ? new Color(1f, 1f, 1f, 1f) : new Color(0.72f, 0.72f, 0.72f, 1f);
            GUI.Label(new Rect(rect.x + 12f, rect.y + 2f, rect.width - 24f, rect.height - 4f), text, label);
            label.alignment = oldAlignment;
            label.clipping = oldClipping;
            label.fontSize = oldFontSize;
            label.wordWrap = oldWordWrap;
            label.normal.textColor = oldTextColor;
        }

        /// <summary>
        /// On-screen keyboard for the online draft. Keys are spaced 5 px apart and rows 31 px
        /// apart. The action row holds case toggle, delete, space and send, and send is disabled
        /// while OnlineManager is busy.
        /// </summary>
        private static void DrawOnlineChatKeyboard(Rect area)
        {
            string[] rows = onlineChatUppercase
                ? new[] { "1234567890", "QWERTZUIOP", "ASDFGHJKL", "YXCVBNMÄÖÜ" }
                : new[] { "1234567890", "qwertzuiop", "asdfghjkl", "yxcvbnmäöü" };

            float y = area.y;
            foreach (string row in rows)
            {
                // Key width is at most 42 px, or the width that fits the row after the gaps
                // between keys. The row is then centered in the area.
                float keyWidth = Mathf.Min(42f, (area.width - 5f * (row.Length - 1)) / row.Length);
                float rowWidth = row.Length * keyWidth + (row.Length - 1) * 5f;
                float x = area.x + (area.width - rowWidth) / 2f;
                for (int i = 0; i < row.Length; i++)
                {
                    string value = row[i].ToString();
                    if (ManualButton(new Rect(x + i * (keyWidth + 5f), y, keyWidth, 27f), value, true))
                        AppendOnlineChatCharacter(value);
                }
                y += 31f;
            }

            float actionY = y + 2f;
            float side = 105f;
            if (ManualButton(new Rect(area.x, actionY, side, 31f), onlineChatUppercase ? "klein" : "GROSS", true))
                onlineChatUppercase = !onlineChatUppercase;
            if (ManualButton(new Rect(area.x + side + 5f, actionY, side, 31f), "← Löschen", true))
                RemoveOnlineChatCharacter();

            float sendWidth = 125f;
            float spaceX = area.x + side * 2f + 10f;
            // The space bar takes the width left after the two 105 px side keys, the send key and
            // three 5 px gaps, but is never narrower than 120 px.
            float spaceWidth = Mathf.Max(120f, area.width - (side * 2f + sendWidth + 15f));
            if (ManualButton(new Rect(spaceX, actionY, spaceWidth, 31f), "Leerzeichen", true))
                AppendOnlineChatCharacter(" ");
            if (ManualButton(new Rect(area.x + area.width - sendWidth, actionY, sendWidth, 31f), "Senden", !OnlineManager.IsBusy))
                TrySendOnlineChatMessage();
        }

        /// <summary>
        /// Handles physical keys for the online draft. Enter or numpad Enter sends and ends the
        /// handling for that frame, so other keys pressed in the same frame are ignored.
        /// </summary>
        private static void UpdateOnlineChatKeyboard(Keyboard keyboard)
        {
            if (keyboard == null)
                return;

            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                TrySendOnlineChatMessage();
                return;
            }

            if (keyboard.backspaceKey.wasPressedThisFrame)
                RemoveOnlineChatCharacter();
            if (keyboard.spaceKey.wasPressedThisFrame)
                AppendOnlineChatCharacter(" ");
            // Shift switches the case state on each press, like the on-screen case key, rather
            // than acting only while held.
            if (keyboard.leftShiftKey.wasPressedThisFrame || keyboard.rightShiftKey.wasPressedThisFrame)
                onlineChatUppercase = !onlineChatUppercase;

            // Only a to z and 0 to 9 are mapped, so other characters such as umlauts can be typed
            // only on the on-screen keyboard.
            var physicalKeys = new[]
            {
                (keyboard.aKey, "a"), (keyboard.bKey, "b"), (keyboard.cKey, "c"), (keyboard.dKey, "d"),
                (keyboard.eKey, "e"), (keyboard.fKey, "f"), (keyboard.gKey, "g"), (keyboard.hKey, "h"),
                (keyboard.iKey, "i"), (keyboard.jKey, "j"), (keyboard.kKey, "k"), (keyboard.lKey, "l"),
                (keyboard.mKey, "m"), (keyboard.nKey, "n"), (keyboard.oKey, "o"), (keyboard.pKey, "p"),
                (keyboard.qKey, "q"), (keyboard.rKey, "r"), (keyboard.sKey, "s"), (keyboard.tKey, "t"),
                (keyboard.uKey, "u"), (keyboard.vKey, "v"), (keyboard.wKey, "w"), (keyboard.xKey, "x"),
                (keyboard.yKey, "y"), (keyboard.zKey, "z"), (keyboard.digit0Key, "0"), (keyboard.digit1Key, "1"),
                (keyboard.digit2Key, "2"), (keyboard.digit3Key, "3"), (keyboard.digit4Key, "4"),
                (keyboard.digit5Key, "5"), (keyboard.digit6Key, "6"), (keyboard.digit7Key, "7"),
                (keyboard.digit8Key, "8"), (keyboard.digit9Key, "9")
            };

            // At most one character key is taken per frame: the first pressed key in the list,
            // because of the break. It is uppercased if the case state is on.
            foreach (var item in physicalKeys)
            {
                if (item.Item1.wasPressedThisFrame)
                {
                    string typed = LayoutCharacter(item.Item1, item.Item2);
                    AppendOnlineChatCharacter(onlineChatUppercase ? typed.ToUpperInvariant() : typed);
                    break;
                }
            }
        }

        /// <summary>
        /// Input System keys are named by their US position, so a letter key gives the letter of
        /// the active keyboard layout when it is a to z: on a German layout zKey types "y".
        /// </summary>
        private static string LayoutCharacter(UnityEngine.InputSystem.Controls.KeyControl key, string usCharacter)
        {
            string typed = key.displayName?.ToLowerInvariant();
            // Uses the key's layout display name only when it is a single letter from a to z and
            // the US character is a letter. For example, digit keys always give their digit, and a
            // display name such as "ß" falls back to the US letter.
            return typed == null || typed.Length != 1 || typed[0] < 'a' || typed[0] > 'z' || !char.IsLetter(usCharacter[0]) ? usCharacter : typed;
        }

        /// <summary>
        /// Ignores empty input and a full draft. Longer input is cut to the room that is left, so
        /// the draft never goes past OnlineChatMaxLength.
        /// </summary>
        private static void AppendOnlineChatCharacter(string character)
        {
            if (string.IsNullOrEmpty(character) || onlineChatDraft.Length >= OnlineChatMaxLength)
                return;
            int remaining = OnlineChatMaxLength - onlineChatDraft.Length;
            onlineChatDraft += character.Length <= remaining ? character : character.Substring(0, remaining);
        }

        private static void RemoveOnlineChatCharacter()
        {
            if (onlineChatDraft.Length > 0)
                onlineChatDraft = onlineChatDraft.Substring(0, onlineChatDraft.Length - 1);
        }

        /// <summary>
        /// The draft is cleared only when OnlineManager accepts it. On failure, the draft is kept
        /// for another try and the returned text is shown under the action row.
        /// </summary>
        private static void TrySendOnlineChatMessage()
        {
            if (OnlineManager.SendChatMessage(onlineChatDraft, out string message))
            {
                onlineChatDraft = "";
                onlineChatMessage = "Nachricht gesendet.";
            }
            else
            {
                onlineChatMessage = message;
            }
        }

        /// <summary>
        /// Shows the update panel with a note that a downloaded update is installed by a separate
        /// updater after the game has fully closed.
        /// </summary>
        private static void DrawOnlineUpdatesPage(Rect area)
        {
            DrawOnlinePageHeader(area, "Online · Updates", "Automatische Aktualisierung des Wirtschaftsmodus");
            DrawModUpdatePanel(new Rect(area.x + 28f, area.y + 98f, area.width - 56f, 132f));
            GUI.Label(new Rect(area.x + 32f, area.y + 250f, area.width - 64f, 54f), "Ein heruntergeladenes Update wird nach dem vollständigen Beenden des Spiels durch GalriniaModUpdater.exe installiert.", GUI.skin.label);
        }

        private static void DrawOnlineSettingsPage(Rect area)
        {
            DrawOnlinePageHeader(area, "Online · Einstellungen", "Synchronisierung und Aktualisierung der Online-Daten");
            float x = area.x + 28f;
            float w = area.width - 56f;
            // The last sync time is shown in local time with seconds. Before the first sync, it
            // shows a placeholder instead.
            string syncText = OnlineManager.LastSyncUtc.HasValue
                ? OnlineManager.LastSyncUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
                : "Noch nicht synchronisiert";

            DrawMetric(x, area.y + 100f, (w - 16f) / 2f, "Verbindung", OnlineManager.Status);
            DrawMetric(x + (w - 16f) / 2f + 16f, area.y + 100f, (w - 16f) / 2f, "Letzte Synchronisierung", syncText);

            bool oldEnabled = GUI.enabled;
            // Both sync buttons pass true but are disabled through GUI.enabled while OnlineManager
            // is busy. The earlier enabled state is restored afterwards, so an outer disable still
            // applies.
            GUI.enabled = oldEnabled && !OnlineManager.IsBusy;
            if (ManualButton(new Rect(x, area.y + 206f, w, 48f), OnlineManager.IsBusy ? "Bitte warten …" : "Parkdaten jetzt synchronisieren", true))
                OnlineManager.RequestFullSync();
            if (ManualButton(new Rect(x, area.y + 270f, w, 48f), OnlineManager.IsBusy ? "Bitte warten …" : "News, Events und Rangliste aktualisieren", true))
                OnlineManager.RequestRefresh();
            GUI.enabled = oldEnabled;

            DrawModUpdatePanel(new Rect(x, area.y + 334f, w, 122f));

            // Offered only when an update is waiting to be installed and ModUpdateManager is idle.
            if (ManualButton(new Rect(x, area.y + 470f, w, 44f), "Spiel beenden und Update anwenden", ModUpdateManager.PendingInstall && !ModUpdateManager.IsBusy))
                ModUpdateManager.RestartGame();

            if (!string.IsNullOrWhiteSpace(OnlineManager.LastError))
                GUI.Label(new Rect(x, area.y + 526f, w, 45f), "Fehler: " + OnlineManager.LastError, GUI.skin.label);
        }

        /// <summary>
        /// Shows the installed version and the status, with any error appended. A check button is
        /// disabled while busy, and the download button's label reflects three states: install
        /// pending, update available or none.
        /// </summary>
        private static void DrawModUpdatePanel(Rect rect)
        {
            GUI.Box(rect, GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(rect.x + 14f, rect.y + 10f, rect.width - 28f, 24f), "Auto-Update · Installiert: " + ModUpdateManager.CurrentVersion, GUI.skin.label);
            string status = ModUpdateManager.Status;
            if (!string.IsNullOrWhiteSpace(ModUpdateManager.LastError))
                status += " · " + ModUpdateManager.LastError;
            GUI.Label(new Rect(rect.x + 14f, rect.y + 39f, rect.width - 240f, 48f), status, GUI.skin.label);

            bool busy = ModUpdateManager.IsBusy;
            if (ManualButton(new Rect(rect.x + rect.width - 214f, rect.y + 18f, 196f, 36f), busy ? "Bitte warten …" : "Auf Update prüfen", !busy))
                ModUpdateManager.RequestCheck();

            // Download is possible only when a newer version is known, nothing is already waiting
            // to be installed and no check or download is running.
            bool canDownload = ModUpdateManager.HasUpdate && !ModUpdateManager.PendingInstall && !busy;
            string downloadText = ModUpdateManager.PendingInstall
                ? "Beim Neustart installieren"
                : ModUpdateManager.HasUpdate
                    ? "Version " + ModUpdateManager.AvailableVersion + " laden"
                    : "Kein Update verfügbar";
            if (ManualButton(new Rect(rect.x + rect.width - 214f, rect.y + 61f, 196f, 36f), downloadText, canDownload))
                ModUpdateManager.RequestDownload();
        }
    }
}
