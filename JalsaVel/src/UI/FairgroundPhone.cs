/*
 * Implements an in-game phone overlay drawn with Unity IMGUI. Update toggles it with Ctrl+C,
 * handles Escape and maps left-button releases onto fixed touch zones. DrawGui renders the status
 * bar, the current page and the navigation bar. Both paths share static fields, chiefly open, page
 * and selectedPlayer, and the touch zones in HandlePointerInput repeat the rectangles the page
 * methods draw, so a layout change must be made in both places. Pages read data from
 * OnlineManager, GuildCommunityManager, PhoneMusicManager and DynamicWeatherManager and pass user
 * actions back to them, while a camera coroutine and a gallery save and browse screenshots in the
 * pictures directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using JalsaVel.Core;

namespace JalsaVel.UI
{
    /// <summary>
    /// Static, so there is a single phone per process. Initialize must run before the first
    /// DrawGui: phoneRect is zero-sized until then, and ClampPhoneRect corrects only height and
    /// position, never width.
    /// </summary>
    internal static class FairgroundPhone
    {
        /// <summary>
        /// Limit for the messenger draft, enforced per typed character in HandleKeyboardInput, and
        /// also the maximum length of the guild chat TextField.
        /// </summary>
        private const int MaxMessageLength = 220;
        /// <summary>
        /// Whether the phone is shown. SetOpen normally changes it; the camera coroutine clears and
        /// restores it directly, which skips SetOpen's cursor release and refresh requests.
        /// </summary>
        private static bool open;
        private static Vector2 chatScroll;
        private static Vector2 pageScroll;
        /// <summary>
        /// Outer phone frame in screen pixels. Initialize sets it once and DrawGui re-clamps it to
        /// the screen on every draw; both the drawing code and the touch zones derive their inner
        /// and body rects from it.
        /// </summary>
        private static Rect phoneRect;
        /// <summary>
        /// Current page; Home is where Escape, BACK, HOME and the header back buttons return to.
        /// </summary>
        private static PhonePage page = PhonePage.Home;
        private static string chatDraft = string.Empty;
        private static string feedback = string.Empty;
        private static string lastPageError = string.Empty;
        /// <summary>
        /// Player picked from the online list or the friends list. The profile and trade pages read
        /// it, and it stays set after those pages are left.
        /// </summary>
        private static OnlineManager.LeaderboardEntry? selectedPlayer;
        /// <summary>
        /// Message shown over the page until Time.unscaledTime passes toastUntil; unscaled time
        /// keeps the countdown running even when the game's time scale is zero.
        /// </summary>
        private static string toast = string.Empty;
        private static string transferAmount = "100";
        private static string tradeNote = "Danke!";
        /// <summary>
        /// Item counts recorded when the page was last opened through OpenPage; the home badges
        /// show how many items were added since then.
        /// </summary>
        private static int seenChatCount;
        private static int seenNewsCount;
        private static int seenEventCount;
        private static float toastUntil;
        /// <summary>
        /// True while a screenshot coroutine is running; guards StartCameraCapture and greys out
        /// the capture button.
        /// </summary>
        private static bool cameraBusy;
        /// <summary>
        /// Frame in which DrawGui last saw an event already used by IMGUI. Starting at -2 keeps it
        /// below min(pointerPressFrame, frameCount - 1), which is -1 at frame 0, so the very first
        /// release is never skipped.
        /// </summary>
        private static int imguiClickFrame = -2;
        /// <summary>
        /// Frame of the latest left-button press, compared against imguiClickFrame when the button
        /// is released.
        /// </summary>
        private static int pointerPressFrame;
        private static string lastScreenshot = string.Empty;
        /// <summary>
        /// Image paths in the pictures directory, newest first. galleryIndex selects one, and
        /// galleryTexture caches that image until the selection or the list changes.
        /// </summary>
        private static readonly List<string> galleryFiles = new List<string>();
        private static int galleryIndex;
        /// <summary>
        /// Owned by this class: each reset or replacement goes through ReleaseGalleryTexture, which
        /// destroys the Unity object before dropping the reference.
        /// </summary>
        private static Texture2D? galleryTexture;
        private static string galleryError = string.Empty;

        /// <summary>
        /// Text field contents for the guild forms. They persist while the phone is closed; only
        /// the guild chat draft is cleared, after a send.
        /// </summary>
        private static string guildNameDraft = "Mein Schaustellerverband";
        private static string guildTagDraft = "MSV";
        private static string guildInviteDraft = string.Empty;
        private static string guildChatDraft = string.Empty;
        private static string guildMoneyDraft = "10000";
        /// <summary>
        /// Selected guild tab, 0 to 4, in the order of the tab labels in DrawGuild.
        /// </summary>
        private static int guildTab;

        /// <summary>
        /// Scroll state for the messenger and the guild chat, kept apart so each view remembers its
        /// own position. The offset counts rows up from the newest message, so 0 means the view is
        /// pinned to the end; the last count and unread count let UpdatePhoneChatScroll detect new
        /// messages.
        /// </summary>
        private static int phoneChatScrollOffset;
        private static int phoneChatLastCount;
        private static int phoneChatUnreadCount;
        private static int phoneGuildChatScrollOffset;
        private static int phoneGuildChatLastCount;
        private static int phoneGuildChatUnreadCount;

        internal static bool IsOpen => open;

        /// <summary>
        /// Creates the pictures directory, loads the gallery list and places the phone 40 px from
        /// the right edge. On a 1920×1080 screen that gives x = 1490, y = 30 and height 760; on a
        /// 700 px high screen the height becomes 640.
        /// </summary>
        internal static void Initialize()
        {
            Directory.CreateDirectory(ModPaths.PicturesDirectory);
            RefreshGallery();
            phoneRect = new Rect(Math.Max(18f, Screen.width - 430f), 30f, 390f, Math.Min(760f, Screen.height - 60f));
        }

        internal static void Update()
        {
            // Without a keyboard device nothing in Update runs, so the hotkey, pointer input and
            // Escape are all ignored.
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            // The toggle fires on the frame C goes down while either Ctrl key is held; holding C
            // does not toggle again.
            if ((keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) && keyboard.cKey.wasPressedThisFrame)
            {
                SetOpen(!open);
            }

            if (open)
            {
                // Runs before the Escape check, so a click and an Escape in the same frame both
                // take effect.
                HandlePointerInput();
            }

            if (open && keyboard.escapeKey.wasPressedThisFrame)
            {
                // Escape works in two steps: from any subpage it returns to Home, and only from
                // Home does it close the phone. The return stops both steps from happening in one
                // press.
                if (page != PhonePage.Home)
                {
                    page = PhonePage.Home;
                    return;
                }

                SetOpen(false);
            }
        }

        /// <summary>
        /// Reasserts cursor capture under the same key that SetOpen acquires and releases; it does
        /// nothing while the phone is closed. The camera coroutine calls it after restoring open.
        /// </summary>
        internal static void MaintainInputCapture()
        {
            if (open)
            {
                ModCursorManager.Maintain("FairgroundPhone");
            }
        }

        internal static void DrawGui()
        {
            if (!open)
            {
                return;
            }

            // Clamping on every draw keeps the phone on screen after a resolution change.
            ClampPhoneRect();
            // The negative depth puts the phone in front of IMGUI drawn with a higher depth.
            // GUI.enabled is forced on so an outer disabled state does not grey out the phone, and
            // the previous value is restored at the end.
            GUI.depth = -900;
            var oldEnabled = GUI.enabled;
            GUI.enabled = true;
            // Drop shadow the size of the frame, offset 8 px right and 10 px down, drawn first so
            // the frame covers most of it.
            GUI.Box(new Rect(phoneRect.x + 8f, phoneRect.y + 10f, phoneRect.width, phoneRect.height), GUIContent.none);
            GUI.Box(phoneRect, GUIContent.none);

            // Inner screen inset 13 px. The page body starts 46 px below its top, under the status
            // bar, and ends 45 px above its bottom, leaving room for the navigation bar at
            // inner.height - 38. HandlePointerInput builds the same rects.
            var inner = new Rect(phoneRect.x + 13f, phoneRect.y + 13f, phoneRect.width - 26f, phoneRect.height - 26f);
            GUI.Box(inner, GUIContent.none);
            DrawStatusBar(inner);
            var area = new Rect(inner.x + 10f, inner.y + 46f, inner.width - 20f, inner.height - 91f);
            // Inside the group, page methods draw relative to the body's top-left corner and
            // anything outside the body is clipped.
            GUI.BeginGroup(area);
            var body = new Rect(0f, 0f, area.width, area.height);
            switch (page)
            {
                case PhonePage.Home: DrawHome(body); break;
                case PhonePage.Messenger: DrawMessenger(body); break;
                case PhonePage.OnlinePlayers: DrawOnlinePlayers(body); break;
                case PhonePage.News: DrawNews(body); break;
                case PhonePage.Events: DrawEvents(body); break;
                case PhonePage.Ranking: DrawRanking(body); break;
                case PhonePage.Economy: DrawEconomy(body); break;
                case PhonePage.Settings: DrawSettings(body); break;
                case PhonePage.PlayerProfile: DrawPlayerProfile(body); break;
                case PhonePage.Trade: DrawTrade(body); break;
                case PhonePage.Friends: DrawFriends(body); break;
                case PhonePage.Camera: DrawCamera(body); break;
                case PhonePage.Gallery: DrawGallery(body); break;
                case PhonePage.Music: DrawMusic(body); break;
                case PhonePage.Weather: DrawWeather(body); break;
                case PhonePage.Calendar: DrawCalendar(body); break;
                case PhonePage.Guild: DrawGuild(body); break;
                case PhonePage.Community: DrawCommunity(body); break;
            }
            GUI.EndGroup();

            DrawNavigationBar(inner);
            // Drawn after the page and the navigation bar so the toast overlays the top of the
            // body.
            if (!string.IsNullOrWhiteSpace(toast) && Time.unscaledTime < toastUntil)
            {
                GUI.Box(new Rect(inner.x + 18f, inner.y + 40f, inner.width - 36f, 36f), GUIContent.none);
                GUI.Label(new Rect(inner.x + 28f, inner.y + 48f, inner.width - 56f, 22f), toast);
            }

            // A click that an IMGUI button of the phone took is not handled again by the touch zones.
            if (Event.current != null && Event.current.type == EventType.Used) imguiClickFrame = Time.frameCount;
            // Typing is read after the used-event check above, so a key this consumes does not
            // mark imguiClickFrame.
            HandleKeyboardInput();
            GUI.enabled = oldEnabled;
        }

        private static void DrawStatusBar(Rect inner)
        {
            // Signal and ONLINE text reflect only OnlineManager.IsConfigured; the battery label is
            // fixed text.
            string signal = OnlineManager.IsConfigured ? "||||" : "|";
            string net = OnlineManager.IsConfigured ? "ONLINE" : "OFFLINE";
            string time = DateTime.Now.ToString("HH:mm");
            GUI.Label(new Rect(inner.x + 12f, inner.y + 9f, 115f, 24f), signal + "  " + net);
            GUI.Label(new Rect(inner.x + inner.width / 2f - 36f, inner.y + 9f, 72f, 24f), time);
            GUI.Label(new Rect(inner.x + inner.width - 92f, inner.y + 9f, 78f, 24f), "BAT 100%");
            GUI.Box(new Rect(inner.x + inner.width / 2f - 48f, inner.y + 3f, 96f, 8f), GUIContent.none);
        }

        /// <summary>
        /// Two-column grid of 54 px tiles with 10 px gaps, one row every 64 px from y = 76. With
        /// the default 390 px phone the body is 344 px wide, so each tile is (344 - 10) / 2 = 167
        /// px wide. HandlePointerInput repeats this grid tile by tile.
        /// </summary>
        private static void DrawHome(Rect area)
        {
            GUI.Label(new Rect(8f, 4f, area.width - 16f, 34f), "FAIRGROUND PHONE");
            GUI.Label(new Rect(8f, 36f, area.width - 16f, 22f), OnlineManager.PlayerName + " · " + OnlineManager.ParkName);

            float y = 76f;
            float gap = 10f;
            float width = (area.width - gap) / 2f;
            float height = 54f;
            // Badges count items added since the page was last opened through OpenPage; Math.Max
            // keeps a shortened list from producing a negative badge. Example: 12 chat messages
            // with 9 seen gives a badge of 3.
            DrawAppButton(new Rect(0f, y, width, height), "CHAT", "Messenger", PhonePage.Messenger, Math.Max(0, OnlineManager.GetChat().Count - seenChatCount));
            DrawAppButton(new Rect(width + gap, y, width, height), "LIVE", "Online-Spieler", PhonePage.OnlinePlayers);
            y += height + gap;
            DrawAppButton(new Rect(0f, y, width, height), "NEWS", "Neuigkeiten", PhonePage.News, Math.Max(0, OnlineManager.GetNews().Count - seenNewsCount));
            DrawAppButton(new Rect(width + gap, y, width, height), "EVENT", "Events", PhonePage.Events, Math.Max(0, OnlineManager.GetEvents().Count - seenEventCount));
            y += height + gap;
            DrawAppButton(new Rect(0f, y, width, height), "TOP", "Rangliste", PhonePage.Ranking);
            DrawAppButton(new Rect(width + gap, y, width, height), "EUR", "Wirtschaft", PhonePage.Economy);
            y += height + gap;
            DrawAppButton(new Rect(0f, y, width, height), "TRADE", "Handel", PhonePage.Trade);
            DrawAppButton(new Rect(width + gap, y, width, height), "FRIEND", "Freunde", PhonePage.Friends);
            y += height + gap;
            DrawAppButton(new Rect(0f, y, width, height), "CAM", "Kamera", PhonePage.Camera);
            DrawAppButton(new Rect(width + gap, y, width, height), "MUSIC", "Musik", PhonePage.Music);
            y += height + gap;
            DrawAppButton(new Rect(0f, y, width, height), "WEATHER", "Wetter", PhonePage.Weather);
            DrawAppButton(new Rect(width + gap, y, width, height), "CAL", "Kalender", PhonePage.Calendar);
            y += height + gap;
            DrawAppButton(new Rect(0f, y, width, height), "GUILD", "Verband", PhonePage.Guild);
            DrawAppButton(new Rect(width + gap, y, width, height), "GOAL", "Community", PhonePage.Community);
            y += height + gap;
            DrawAppButton(new Rect(0f, y, width, height), "SET", "Einstellungen", PhonePage.Settings);

            GUI.Label(new Rect(8f, area.height - 26f, area.width - 16f, 22f), "STRG+C: Handy schließen");
        }

        private static void DrawAppButton(Rect rect, string icon, string title, PhonePage target, int badge = 0)
        {
            // A badge above 99 shows as [99]; a badge of 0 or less shows only icon and title.
            string text = badge > 0 ? $"{icon}  [{Math.Min(99, badge)}]\n{title}" : icon + "\n" + title;
            if (GUI.Button(rect, text))
            {
                // Going through OpenPage, like the matching touch zone, so badges, refreshes and
                // page resets behave the same for both input paths.
                OpenPage(target);
            }
        }

        /// <summary>
        /// Acts on a left-button release inside a screen-space zone that mirrors one of the phone's
        /// buttons. Zones are checked in order: the navigation bar, then the current page's zones
        /// inside the body, then the header's back and close zones; the first hit acts and returns.
        /// </summary>
        private static void HandlePointerInput()
        {
            var mouse = Mouse.current;
            // A release is skipped when an IMGUI button of the phone took its press, however long
            // the button was held, or took a click in the frame before.
            if (mouse != null && mouse.leftButton.wasPressedThisFrame) pointerPressFrame = Time.frameCount;
            // Example: a press over a phone button at frame 100 sets imguiClickFrame to 100; a
            // release at frame 130 gives min(100, 129) = 100, so the release is skipped. A press
            // elsewhere leaves imguiClickFrame below 100 and the release is handled.
            if (mouse == null || !mouse.leftButton.wasReleasedThisFrame || imguiClickFrame >= Math.Min(pointerPressFrame, Time.frameCount - 1))
            {
                return;
            }

            var screenPosition = mouse.position.ReadValue();
            // The Input System measures the mouse from the bottom-left corner while IMGUI rects
            // start at the top-left, so y is flipped: a cursor at y = 100 on a 1080 px screen
            // becomes 980.
            var point = new Vector2(screenPosition.x, Screen.height - screenPosition.y);
            // Same inset and body arithmetic as DrawGui; the three nav rects below match
            // DrawNavigationBar.
            var inner = new Rect(phoneRect.x + 13f, phoneRect.y + 13f, phoneRect.width - 26f, phoneRect.height - 26f);
            var body = new Rect(inner.x + 10f, inner.y + 46f, inner.width - 20f, inner.height - 91f);
            var navY = inner.y + inner.height - 38f;

            var navBack = new Rect(inner.x + 20f, navY, 72f, 27f);
            if (navBack.Contains(point))
            {
                // BACK closes from Home and otherwise returns to Home, the same two steps as
                // Escape.
                if (page == PhonePage.Home) SetOpen(false); else page = PhonePage.Home;
                return;
            }
            var navHome = new Rect(inner.x + inner.width / 2f - 36f, navY, 72f, 27f);
            if (navHome.Contains(point))
            {
                page = PhonePage.Home;
                return;
            }
            var navClose = new Rect(inner.x + inner.width - 92f, navY, 72f, 27f);
            if (navClose.Contains(point))
            {
                SetOpen(false);
                return;
            }

            // Outside the body only the nav bar responds, so clicks on the status bar or frame are
            // ignored.
            if (!body.Contains(point))
            {
                return;
            }

            // Local coordinates match those the page methods draw with inside DrawGui's group.
            var local = point - new Vector2(body.x, body.y);
            if (page == PhonePage.Home)
            {
                // Same grid as DrawHome, starting at 76 with 54 px tiles and 10 px gaps.
                float localY = 76f;
                const float gap = 10f;
                float width = (body.width - gap) / 2f;
                const float height = 54f;
                var messenger = new Rect(0f, localY, width, height);
                if (messenger.Contains(local)) { OpenPage(PhonePage.Messenger); return; }
                var online = new Rect(width + gap, localY, width, height);
                if (online.Contains(local)) { OpenPage(PhonePage.OnlinePlayers); return; }
                localY += height + gap;
                var news = new Rect(0f, localY, width, height);
                if (news.Contains(local)) { OpenPage(PhonePage.News); return; }
                var events = new Rect(width + gap, localY, width, height);
                if (events.Contains(local)) { OpenPage(PhonePage.Events); return; }
                localY += height + gap;
                var ranking = new Rect(0f, localY, width, height);
                if (ranking.Contains(local)) { OpenPage(PhonePage.Ranking); return; }
                var economy = new Rect(width + gap, localY, width, height);
                if (economy.Contains(local)) { OpenPage(PhonePage.Economy); return; }
                localY += height + gap;
                var trade = new Rect(0f, localY, width, height);
                if (trade.Contains(local)) { OpenPage(PhonePage.Trade); return; }
                var friends = new Rect(width + gap, localY, width, height);
                if (friends.Contains(local)) { OpenPage(PhonePage.Friends); return; }
                localY += height + gap;
                var camera = new Rect(0f, localY, width, height);
                if (camera.Contains(local)) { OpenPage(PhonePage.Camera); return; }
                var music = new Rect(width + gap, localY, width, height);
                if (music.Contains(local)) { OpenPage(PhonePage.Music); return; }
                localY += height + gap;
                var weather = new Rect(0f, localY, width, height);
                if (weather.Contains(local)) { OpenPage(PhonePage.Weather); return; }
                var calendar = new Rect(width + gap, localY, width, height);
                if (calendar.Contains(local)) { OpenPage(PhonePage.Calendar); return; }
                localY += height + gap;
                var guild = new Rect(0f, localY, width, height);
                if (guild.Contains(local)) { OpenPage(PhonePage.Guild); return; }
                var community = new Rect(width + gap, localY, width, height);
                if (community.Contains(local)) { OpenPage(PhonePage.Community); return; }
                localY += height + gap;
                var settings = new Rect(0f, localY, width, height);
                if (settings.Contains(local)) { OpenPage(PhonePage.Settings); return; }
                // Home has no header, so a click between tiles ends here instead of reaching the
                // header zones, which would overlap the title.
                return;
            }

            if (page == PhonePage.Music)
            {
                // 54 px for the header plus three info cards of 72 px each gives 270, the y of
                // DrawMusic's transport buttons; the volume buttons sit 54 + 27 px lower and the
                // reload button another 72 px lower, as in DrawMusic.
                float controlsY = 54f + 72f + 72f + 72f;
                float width = (body.width - 36f) / 3f;
                var previous = new Rect(6f, controlsY, width, 44f);
                if (previous.Contains(local)) { PhoneMusicManager.Previous(); return; }
                var playPause = new Rect(12f + width, controlsY, width, 44f);
                if (playPause.Contains(local)) { PhoneMusicManager.TogglePlayPause(); return; }
                var next = new Rect(18f + width * 2f, controlsY, width, 44f);
                if (next.Contains(local)) { PhoneMusicManager.Next(); return; }

                controlsY += 54f;
                float volumeWidth = (body.width - 30f) / 3f;
                var quieter = new Rect(6f, controlsY + 27f, volumeWidth, 36f);
                if (quieter.Contains(local)) { PhoneMusicManager.SetVolume(PhoneMusicManager.Volume - 0.1f); return; }
                var half = new Rect(12f + volumeWidth, controlsY + 27f, volumeWidth, 36f);
                if (half.Contains(local)) { PhoneMusicManager.SetVolume(0.5f); return; }
                var louder = new Rect(18f + volumeWidth * 2f, controlsY + 27f, volumeWidth, 36f);
                if (louder.Contains(local)) { PhoneMusicManager.SetVolume(PhoneMusicManager.Volume + 0.1f); return; }

                controlsY += 72f;
                var reload = new Rect(20f, controlsY, body.width - 40f, 44f);
                if (reload.Contains(local)) { PhoneMusicManager.Refresh(); ShowToast($"{PhoneMusicManager.Tracks.Count} Musiktitel gefunden"); return; }
            }

            // A miss on a page's zones falls through; the later page checks fail on page, leaving
            // only the header zones at the end.
            if (page == PhonePage.Camera)
            {
                // Same rects as the capture and gallery buttons in DrawCamera.
                var capture = new Rect(20f, 212f, body.width - 40f, 62f);
                if (capture.Contains(local)) { StartCameraCapture(); return; }
                var gallery = new Rect(20f, 286f, body.width - 40f, 48f);
                if (gallery.Contains(local)) { OpenPage(PhonePage.Gallery); return; }
            }

            if (page == PhonePage.Gallery)
            {
                // Mirrors DrawGallery: the image is at least 170 px high and the buttons sit 8 px
                // for the info line plus 26 px below it, hence + 34. These zones also exist when
                // the list is empty; the called methods then return early or rebuild the list.
                var imageRect = new Rect(8f, 48f, body.width - 16f, Math.Max(170f, body.height - 220f));
                var controlsY = imageRect.y + imageRect.height + 34f;
                float width = (body.width - 28f) / 3f;
                var previousImage = new Rect(6f, controlsY, width, 38f);
                if (previousImage.Contains(local)) { ChangeGalleryImage(-1); return; }
                var refresh = new Rect(14f + width, controlsY, width, 38f);
                if (refresh.Contains(local)) { RefreshGallery(); return; }
                var nextImage = new Rect(22f + width * 2f, controlsY, width, 38f);
                if (nextImage.Contains(local)) { ChangeGalleryImage(1); return; }
                var delete = new Rect(6f, controlsY + 46f, body.width - 12f, 38f);
                if (delete.Contains(local)) { DeleteCurrentGalleryImage(); return; }
            }

            if (page == PhonePage.OnlinePlayers)
            {
                // Sorted and cut the same way as DrawOnlinePlayers, so row n here is row n on
                // screen; rows start at y = 76 and repeat every 58 px.
                var leaderboard = OnlineManager.GetLeaderboard().OrderByDescending(x => x.IsOnline).ThenBy(x => x.PlayerName).ToList();
                int visible = Math.Max(1, (int)((body.height - 82f) / 58f));
                int idx = 0;
                foreach (var entry in leaderboard.Take(visible))
                {
                    var row = new Rect(4f, 76f + idx * 58f, body.width - 8f, 52f);
                    if (row.Contains(local))
                    {
                        // The profile is opened by assigning page directly, so OpenPage's refresh
                        // and reset do not run, matching what the IMGUI list does.
                        selectedPlayer = entry;
                        page = PhonePage.PlayerProfile;
                        return;
                    }
                    idx++;
                }
            }

            // Without a selected player the friend and trade zones are skipped and the click falls
            // through to the header zones.
            if (page == PhonePage.PlayerProfile && selectedPlayer != null)
            {
                float half = (body.width - 24f) / 2f;
                var friendButton = new Rect(8f, body.height - 78f, half, 46f);
                var tradeButton = new Rect(16f + half, body.height - 78f, half, 46f);
                if (friendButton.Contains(local))
                {
                    // Friend changes are refused while OnlineManager reports friends as blocked.
                    // Toggle returns true when the id was added and false when it was removed.
                    if (OnlineManager.FriendsBlocked) { ShowToast("Freunde während der Online-Wartung gesperrt"); return; }
                    bool added = FriendManager.Toggle(selectedPlayer.Id);
                    ShowToast(added ? selectedPlayer.PlayerName + " wurde als Freund hinzugefügt" : selectedPlayer.PlayerName + " wurde aus den Freunden entfernt");
                    return;
                }
                if (tradeButton.Contains(local))
                {
                    page = PhonePage.Trade;
                    return;
                }
            }

            if (page == PhonePage.Friends)
            {
                // Same filter, order and eight-row limit as DrawFriends; rows start at y = 54 and
                // are 54 px apart.
                var friends = OnlineManager.GetLeaderboard()
                    .Where(x => FriendManager.Contains(x.Id))
                    .OrderByDescending(x => x.IsOnline)
                    .ThenBy(x => x.PlayerName)
                    .Take(8)
                    .ToList();
                for (int index = 0; index < friends.Count; index++)
                {
                    var row = new Rect(6f, 54f + index * 54f, body.width - 12f, 48f);
                    if (row.Contains(local))
                    {
                        selectedPlayer = friends[index];
                        page = PhonePage.PlayerProfile;
                        return;
                    }
                }
            }

            // Each subpage draws its header at the body's top corners through DrawHeader; these
            // zones apply to every page that reaches this point, which excludes Home.
            var headerBack = new Rect(0f, 0f, 54f, 34f);
            if (headerBack.Contains(local))
            {
                page = PhonePage.Home;
                return;
            }
            var headerClose = new Rect(body.width - 54f, 0f, 54f, 34f);
            if (headerClose.Contains(local))
            {
                SetOpen(false);
            }
        }

        /// <summary>
        /// Switches pages for the app tiles: resets page state, records chat, news or event counts
        /// so their badges clear, reloads the gallery list, refreshes guild data and asks
        /// OnlineManager for fresh data. Code that assigns page directly, such as the back buttons
        /// and the player rows, skips all of this.
        /// </summary>
        private static void OpenPage(PhonePage target)
        {
            page = target;
            pageScroll = Vector2.zero;
            lastPageError = string.Empty;
            if (target == PhonePage.Messenger) seenChatCount = OnlineManager.GetChat().Count;
            if (target == PhonePage.News) seenNewsCount = OnlineManager.GetNews().Count;
            if (target == PhonePage.Events) seenEventCount = OnlineManager.GetEvents().Count;
            if (target == PhonePage.Gallery) RefreshGallery();
            if (target == PhonePage.Guild || target == PhonePage.Community)
            {
                GuildCommunityManager.Refresh();
            }
            // Only the refresh requests are guarded; a throw is shown by DrawPageError on the
            // opened page instead of escaping into the GUI or input code.
            try
            {
                switch (target)
                {
                    case PhonePage.Messenger: OnlineManager.RequestChatRefresh(); break;
                    case PhonePage.OnlinePlayers:
                    case PhonePage.News:
                    case PhonePage.Events:
                    case PhonePage.Ranking:
                    case PhonePage.PlayerProfile:
                        OnlineManager.RequestRefresh();
                        break;
                }
            }
            catch (Exception ex)
            {
                lastPageError = "Online-Aktualisierung fehlgeschlagen: " + ex.Message;
            }
        }

        /// <summary>
        /// The back and close buttons use the same 54×34 rects as the header zones in
        /// HandlePointerInput; the title leaves 64 px on each side for them.
        /// </summary>
        private static void DrawHeader(Rect area, string title)
        {
            if (GUI.Button(new Rect(0f, 0f, 54f, 34f), "<"))
            {
                page = PhonePage.Home;
            }
            GUI.Label(new Rect(64f, 4f, area.width - 128f, 30f), title);
            if (GUI.Button(new Rect(area.width - 54f, 0f, 54f, 34f), "X"))
            {
                SetOpen(false);
            }
        }

        /// <summary>
        /// Shows a window of chat rows ending at the newest message minus the scroll offset.
        /// Example: 30 messages, 5 visible rows and offset 3 give start = 22 and end = 27, so rows
        /// 22 to 26 are drawn, newest at the bottom.
        /// </summary>
        private static void DrawMessenger(Rect area)
        {
            DrawHeader(area, "MESSENGER");
            var chat = OnlineManager.GetChat();
            // The view leaves 171 px below it for the control row, input line and status line.
            // Each row takes 64 px, so a 400 px view shows (400 - 12) / 64 = 6 rows.
            var viewRect = new Rect(0f, 43f, area.width, area.height - 171f);
            GUI.Box(viewRect, GUIContent.none);

            int visibleRows = Math.Max(1, (int)((viewRect.height - 12f) / 64f));
            // Runs before start is computed, because new messages or a wheel event can change the
            // offset.
            UpdatePhoneChatScroll(viewRect, chat.Count, visibleRows, ref phoneChatScrollOffset, ref phoneChatLastCount, ref phoneChatUnreadCount);
            int start = Math.Max(0, chat.Count - visibleRows - phoneChatScrollOffset);
            int end = Math.Min(chat.Count, start + visibleRows);

            GUI.BeginGroup(new Rect(viewRect.x + 4f, viewRect.y + 4f, viewRect.width - 18f, viewRect.height - 8f));
            if (chat.Count == 0)
            {
                GUI.Label(new Rect(8f, 14f, viewRect.width - 30f, 40f), "Noch keine Nachrichten vorhanden.");
            }
            else
            {
                float y = 4f;
                for (int i = start; i < end; i++)
                {
                    var row = chat[i];
                    // A message counts as own when its author equals the local player name,
                    // ignoring case; own bubbles are shifted 58 px right. Admin messages show
                    // ADMIN instead of the name, in orange.
                    bool isOwn = string.Equals(row.PlayerName, OnlineManager.PlayerName, StringComparison.OrdinalIgnoreCase);
                    float x = isOwn ? 58f : 0f;
                    float width = viewRect.width - 78f;
                    GUI.Box(new Rect(x, y, width, 56f), GUIContent.none);
                    string author = row.IsAdmin ? "ADMIN" : row.PlayerName;
                    var oldColor = GUI.color;
                    GUI.color = row.IsAdmin ? new Color(1f, 0.72f, 0.2f, 1f) : (isOwn ? new Color(0.45f, 1f, 0.62f, 1f) : new Color(0.45f, 0.82f, 1f, 1f));
                    var authorRect = new Rect(x + 8f, y + 4f, width - 16f, 20f);
                    GUI.Label(authorRect, author + " · " + row.CreatedAt.ToLocalTime().ToString("dd.MM. HH:mm"));
                    GUI.color = oldColor;
                    GUI.Label(new Rect(x + 8f, y + 25f, width - 16f, 27f), row.Message);
                    y += 64f;
                }
            }
            GUI.EndGroup();

            // Highest offset that still fills the view; with 5 or fewer messages it is 0 and the
            // indicator shows no thumb.
            int maxOffset = Math.Max(0, chat.Count - visibleRows);
            DrawPhoneScrollIndicator(new Rect(viewRect.xMax - 12f, viewRect.y + 6f, 9f, viewRect.height - 12f), phoneChatScrollOffset, maxOffset);

            float controlsY = area.height - 122f;
            if (GUI.Button(new Rect(0f, controlsY, 94f, 28f), "Aktualisieren"))
            {
                OnlineManager.RequestChatRefresh();
            }
            if (GUI.Button(new Rect(100f, controlsY, 86f, 28f), "Zum Ende"))
            {
                // Jumping to the end also clears the unread counter, as the scroll logic does
                // whenever the offset reaches 0.
                phoneChatScrollOffset = 0;
                phoneChatUnreadCount = 0;
            }
            if (GUI.Button(new Rect(192f, controlsY, 92f, 28f), "Entwurf weg"))
            {
                chatDraft = string.Empty;
            }
            if (phoneChatUnreadCount > 0)
            {
                var unreadRect = new Rect(290f, controlsY + 4f, area.width - 292f, 22f);
                GUI.Label(unreadRect, "+" + phoneChatUnreadCount + " neu");
            }

            var inputRect = new Rect(0f, area.height - 91f, area.width - 92f, 42f);
            DrawChatInput(inputRect);
            // The label shows ... while OnlineManager is busy; the scroll reset below runs whether
            // or not SendMessage accepted the draft.
            if (GUI.Button(new Rect(area.width - 84f, area.height - 91f, 84f, 42f), OnlineManager.IsBusy ? "..." : "SEND"))
            {
                SendMessage();
                phoneChatScrollOffset = 0;
                phoneChatUnreadCount = 0;
            }

            var statusRect = new Rect(4f, area.height - 44f, area.width - 8f, 22f);
            // Feedback, when set, replaces the character counter; typing a character or clicking
            // the input clears it.
            string status = string.IsNullOrWhiteSpace(feedback) ? ($"{chatDraft.Length}/{MaxMessageLength} · Enter sendet · Mausrad scrollt") : feedback;
            GUI.Label(statusRect, status);
        }

        /// <summary>
        /// Fills the rect in proportion to value / maximum, clamped to 0 to 1; a maximum of 0 or
        /// less draws an empty frame. Example: 250 of 1000 on a 200 px bar fills (200 - 4) × 0.25 =
        /// 49 px.
        /// </summary>
        private static void DrawPhoneProgressBar(Rect rect, float value, float maximum)
        {
            GUI.Box(rect, GUIContent.none);
            float ratio = maximum <= 0 ? 0f : Math.Max(0f, Math.Min(1f, value / maximum));
            if (ratio <= 0f)
            {
                return;
            }

            var old = GUI.color;
            GUI.color = new Color(0.28f, 0.75f, 0.42f, 0.90f);
            GUI.Box(new Rect(rect.x + 2f, rect.y + 2f, Math.Max(1f, (rect.width - 4f) * ratio), Math.Max(1f, rect.height - 4f)), GUIContent.none);
            GUI.color = old;
        }

        /// <summary>
        /// The thumb shrinks with the number of scroll steps but stays at least 16 px, and offset 0
        /// puts it at the bottom because offsets count up from the newest row. Example: height 200,
        /// maxOffset 4 and offset 1 give a 40 px thumb, 156 px of travel and fromTop 0.75, so it
        /// starts 117 px below the 2 px border.
        /// </summary>
        private static void DrawPhoneScrollIndicator(Rect rect, int offsetFromBottom, int maxOffset)
        {
            GUI.Box(rect, GUIContent.none);
            if (maxOffset <= 0)
            {
                return;
            }

            float thumbHeight = Math.Max(16f, rect.height / (maxOffset + 1f));
            float travel = Math.Max(0f, rect.height - thumbHeight - 4f);
            float fromTop = 1f - Math.Max(0f, Math.Min(1f, (float)offsetFromBottom / maxOffset));
            var old = GUI.color;
            GUI.color = new Color(0.65f, 0.75f, 0.90f, 0.95f);
            GUI.Box(new Rect(rect.x + 2f, rect.y + 2f + travel * fromTop, Math.Max(2f, rect.width - 4f), thumbHeight), GUIContent.none);
            GUI.color = old;
        }

        /// <summary>
        /// Only displays the draft; characters arrive through HandleKeyboardInput. The caret shows
        /// while the integer part of twice the unscaled time is even, so it blinks every half
        /// second. The invisible button over the field only clears feedback, and as a used event it
        /// keeps the touch zones from also acting on that click.
        /// </summary>
        private static void DrawChatInput(Rect rect)
        {
            GUI.Box(rect, GUIContent.none);
            bool hasDraft = !string.IsNullOrEmpty(chatDraft);
            string text = hasDraft ? chatDraft : "Nachricht schreiben ...";
            if (hasDraft && (((int)(Time.unscaledTime * 2f)) & 1) == 0)
            {
                text += "|";
            }
            GUI.Label(new Rect(rect.x + 10f, rect.y + 9f, rect.width - 20f, 25f), text);

            if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
            {
                feedback = string.Empty;
            }
        }

        private static void DrawOnlinePlayers(Rect area)
        {
            DrawHeader(area, "ONLINE-SPIELER");
            DrawPageError(area);
            var players = OnlineManager.GetLeaderboard();
            // Online players first, then by name; HandlePointerInput sorts the same way so its
            // rows hit the right entries.
            var sortedPlayers = players.OrderByDescending(x => x.IsOnline).ThenBy(x => x.PlayerName).ToList();
            int onlineCount = sortedPlayers.Count(x => x.IsOnline);
            GUI.Label(new Rect(8f, 44f, area.width - 16f, 26f), $"{onlineCount} online · {players.Count} Profile · Profil anklicken");
            // With a 643 px body, (643 - 82) / 58 gives 9 rows and later players are not listed;
            // the header count still uses the full list.
            int visible = Math.Max(1, (int)((area.height - 82f) / 58f));
            float y = 76f;
            foreach (var row in sortedPlayers.Take(visible))
            {
                GUI.Box(new Rect(4f, y, area.width - 8f, 52f), GUIContent.none);
                GUI.Label(new Rect(14f, y + 6f, 22f, 20f), row.IsOnline ? "●" : "○");
                GUI.Label(new Rect(40f, y + 5f, area.width - 150f, 20f), row.PlayerName);
                GUI.Label(new Rect(40f, y + 25f, area.width - 150f, 18f), row.ParkName);
                GUI.Label(new Rect(area.width - 108f, y + 8f, 94f, 18f), "Level " + row.Level);
                GUI.Label(new Rect(area.width - 108f, y + 28f, 94f, 18f), row.IsOnline ? "ONLINE" : "offline");
                y += 58f;
            }
            if (players.Count == 0)
            {
                GUI.Label(new Rect(12f, 92f, area.width - 24f, 40f), OnlineManager.IsBusy ? "Spieler werden geladen ..." : "Noch keine Spielerprofile vorhanden.");
            }
        }

        /// <summary>
        /// Shows the selected player's data as info cards, then friend and trade buttons 78 px
        /// above the bottom, matching the zones in HandlePointerInput.
        /// </summary>
        private static void DrawPlayerProfile(Rect area)
        {
            DrawHeader(area, "SPIELERPROFIL");
            var player = selectedPlayer;
            if (player == null)
            {
                GUI.Label(new Rect(12f, 60f, area.width - 24f, 30f), "Kein Spieler ausgewählt.");
                return;
            }
            float y = 52f;
            DrawInfoCard(area, ref y, player.IsOnline ? "● ONLINE" : "○ OFFLINE", player.PlayerName);
            DrawInfoCard(area, ref y, "PARK", player.ParkName);
            DrawInfoCard(area, ref y, "LEVEL", player.Level.ToString());
            DrawInfoCard(area, ref y, "KONTOSTAND", player.Money.ToString("N2") + " EUR");
            DrawInfoCard(area, ref y, "PARKDATEN", player.Visitors + " Besucher · " + player.OwnedRides + " Geschäfte · " + player.ParkRating.ToString("N1") + " Sterne");
            DrawInfoCard(area, ref y, "ONLINE-ID", player.OnlineId);
            if (GUI.Button(new Rect(8f, area.height - 78f, (area.width - 24f) / 2f, 46f), FriendManager.Contains(player.Id) ? "Freund entfernen" : "Freund hinzufügen"))
            {
                // This button's toast omits the name, unlike the touch zone's, but the block and
                // toggle logic is the same.
                if (OnlineManager.FriendsBlocked) { ShowToast("Freunde während der Online-Wartung gesperrt"); return; }
                bool added = FriendManager.Toggle(player.Id);
                ShowToast(added ? "Freund hinzugefügt" : "Freund entfernt");
            }
            if (GUI.Button(new Rect(16f + (area.width - 24f) / 2f, area.height - 78f, (area.width - 24f) / 2f, 46f), "Handeln"))
            {
                page = PhonePage.Trade;
            }
        }

        /// <summary>
        /// The amount field holds at most 12 characters and the note 80. The send button checks for
        /// a selected player first, then for a positive decimal in the current culture's format,
        /// and reports each outcome as a toast.
        /// </summary>
        private static void DrawTrade(Rect area)
        {
            DrawHeader(area, "SPIELERHANDEL");
            float y = 50f;
            string recipient = selectedPlayer == null ? "Kein Spieler gewählt" : selectedPlayer.PlayerName + " · " + selectedPlayer.ParkName;
            DrawInfoCard(area, ref y, "EMPFÄNGER", recipient);
            GUI.Label(new Rect(10f, y, 110f, 24f), "Betrag EUR:");
            transferAmount = GUI.TextField(new Rect(120f, y, area.width - 130f, 28f), transferAmount ?? string.Empty, 12);
            y += 38f;
            GUI.Label(new Rect(10f, y, 110f, 24f), "Nachricht:");
            tradeNote = GUI.TextField(new Rect(120f, y, area.width - 130f, 28f), tradeNote ?? string.Empty, 80);
            y += 44f;
            if (GUI.Button(new Rect(8f, y, area.width - 16f, 42f), "Geld senden"))
            {
                if (selectedPlayer == null) ShowToast("Zuerst Online-Spieler auswählen");
                else if (!decimal.TryParse(transferAmount, out decimal amount) || amount <= 0m) ShowToast("Ungültiger Betrag");
                else ShowToast("Online-Überweisung noch gesperrt – zuerst Supabase-SQL einrichten");
            }
            y += 52f;
            if (GUI.Button(new Rect(8f, y, area.width - 16f, 42f), "Geschenk versenden"))
            {
                ShowToast(selectedPlayer == null ? "Zuerst Spieler auswählen" : "Geschenk für " + selectedPlayer.PlayerName + " vorgemerkt");
            }
            y += 52f;
            if (GUI.Button(new Rect(8f, y, area.width - 16f, 42f), "Angebot / Auktion erstellen"))
            {
                ShowToast("Auktionshaus benötigt Supabase-Setup aus README");
            }
            GUI.Label(new Rect(10f, y + 54f, area.width - 20f, 90f), "Sicherheitsmodus: Es wird noch kein Geld abgezogen. Echte serverübergreifende Überweisungen, Geschenke und Geschäftsverkäufe werden erst nach Einrichtung des beiliegenden Supabase-SQL freigeschaltet.");
        }

        private static void DrawFriends(Rect area)
        {
            DrawHeader(area, "FREUNDE");
            // Leaderboard entries whose id FriendManager holds, online first then by name, at most
            // eight; a friend absent from the leaderboard is not listed.
            var players = OnlineManager.GetLeaderboard().Where(x => FriendManager.Contains(x.Id)).OrderByDescending(x => x.IsOnline).ThenBy(x => x.PlayerName).ToList();
            float y = 54f;
            foreach (var player in players.Take(8))
            {
                var row = new Rect(6f, y, area.width - 12f, 48f);
                if (GUI.Button(row, (player.IsOnline ? "●" : "○") + " " + player.PlayerName + " · " + player.ParkName))
                {
                    selectedPlayer = player;
                    page = PhonePage.PlayerProfile;
                }
                y += 54f;
            }
            if (players.Count == 0)
            {
                GUI.Label(new Rect(12f, 70f, area.width - 24f, 60f), "Noch keine Freunde. Öffne Online-Spieler, wähle ein Profil und tippe auf Freund hinzufügen.");
            }
        }

        private static void DrawCamera(Rect area)
        {
            DrawHeader(area, "KAMERA");
            GUI.Label(new Rect(12f, 54f, area.width - 24f, 52f), "Fotos werden ohne Handy-Oberfläche aufgenommen und direkt unter UserData/Bilder gespeichert.");
            GUI.Box(new Rect(12f, 116f, area.width - 24f, 76f), GUIContent.none);
            GUI.Label(new Rect(22f, 127f, area.width - 44f, 22f), "SPEICHERORT");
            GUI.Label(new Rect(22f, 151f, area.width - 44f, 34f), ModPaths.PicturesDirectory);
            // Greys out the capture button while a capture runs. The touch zone ignores this, but
            // StartCameraCapture itself returns while busy, and GUI.enabled is set back to true
            // for the remaining buttons.
            GUI.enabled = !cameraBusy;
            if (GUI.Button(new Rect(20f, 212f, area.width - 40f, 62f), cameraBusy ? "FOTO WIRD ERSTELLT ..." : "FOTO AUFNEHMEN"))
            {
                StartCameraCapture();
            }
            GUI.enabled = true;
            if (GUI.Button(new Rect(20f, 286f, area.width - 40f, 48f), "GALERIE ÖFFNEN (" + galleryFiles.Count + ")"))
            {
                OpenPage(PhonePage.Gallery);
            }
            string info = string.IsNullOrWhiteSpace(lastScreenshot) ? "Noch kein Foto in dieser Sitzung aufgenommen." : "Zuletzt gespeichert: " + Path.GetFileName(lastScreenshot);
            GUI.Label(new Rect(12f, 350f, area.width - 24f, 70f), info);
        }

        /// <summary>
        /// cameraBusy is set before the coroutine starts and cleared in its finally block, so a
        /// second capture cannot start until the first has finished or failed.
        /// </summary>
        private static void StartCameraCapture()
        {
            if (cameraBusy)
            {
                return;
            }
            cameraBusy = true;
            feedback = "Foto wird aufgenommen ...";
            MelonCoroutines.Start(CaptureScreenshotRoutine());
        }

        /// <summary>
        /// Hides the phone by clearing open directly, waits one frame so a frame without the phone
        /// is drawn, then waits for the end of the next frame, when ReadPixels can copy the
        /// finished screen. The image is written as a PNG named from the current time to the
        /// second. The finally block destroys the texture and restores open and page whatever
        /// happened.
        /// </summary>
        private static System.Collections.IEnumerator CaptureScreenshotRoutine()
        {
            bool wasOpen = open;
            var oldPage = page;
            // Close the fairground UI first, then capture the normal game frame.
            open = false;
            yield return null;
            yield return new UnityEngine.WaitForEndOfFrame();
            Texture2D? texture = null;
            try
            {
                Directory.CreateDirectory(ModPaths.PicturesDirectory);
                string fileName = "Bild_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png";
                string destination = Path.Combine(ModPaths.PicturesDirectory, fileName);
                // A full-screen RGB24 texture; the alpha channel is not captured.
                texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                texture.ReadPixels(new UnityEngine.Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                texture.Apply(false, false);
                byte[] bytes = UnityEngine.ImageConversion.EncodeToPNG(texture);
                if (bytes == null || bytes.Length == 0)
                {
                    throw new InvalidOperationException("Unity hat keine PNG-Daten erzeugt.");
                }
                File.WriteAllBytes(destination, bytes);
                lastScreenshot = destination;
                // RefreshGallery keeps the current selection by path, so the new photo is listed
                // first without moving the selected image.
                RefreshGallery();
                toast = "Foto gespeichert: " + fileName;
                toastUntil = Time.unscaledTime + 4.5f;
                ModLog.Debug("[PhoneCamera] Foto gespeichert: " + destination);
            }
            catch (Exception ex)
            {
                toast = "Kamera-Fehler: " + ex.Message;
                toastUntil = Time.unscaledTime + 6f;
                ModLog.Warning("[PhoneCamera] " + ex);
            }
            finally
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
                cameraBusy = false;
                open = wasOpen;
                page = oldPage;
                MaintainInputCapture();
            }
        }

        private static void DrawGallery(Rect area)
        {
            DrawHeader(area, "GALERIE");
            // An empty list shows only a hint and a refresh button, so EnsureGalleryTexture and
            // the index lookups below never see an empty list.
            if (galleryFiles.Count == 0)
            {
                GUI.Label(new Rect(12f, 62f, area.width - 24f, 70f), "Noch keine Bilder vorhanden. Öffne die Kamera und nimm dein erstes Foto auf.");
                if (GUI.Button(new Rect(20f, 145f, area.width - 40f, 48f), "GALERIE AKTUALISIEREN"))
                {
                    RefreshGallery();
                }
                return;
            }

            // Loads the texture lazily on the first draw after the selection or list changes.
            EnsureGalleryTexture();
            var imageRect = new Rect(8f, 48f, area.width - 16f, Math.Max(170f, area.height - 220f));
            GUI.Box(imageRect, GUIContent.none);
            if (galleryTexture != null)
            {
                GUI.DrawTexture(new Rect(imageRect.x + 6f, imageRect.y + 6f, imageRect.width - 12f, imageRect.height - 12f), galleryTexture, ScaleMode.ScaleToFit, false);
            }
            else
            {
                GUI.Label(new Rect(imageRect.x + 12f, imageRect.y + 20f, imageRect.width - 24f, 54f), "Bild konnte nicht geladen werden. " + galleryError);
            }

            // Clamped so a stale galleryIndex cannot index past the list; the counter label uses
            // the raw index plus one.
            string selected = galleryFiles[Math.Clamp(galleryIndex, 0, galleryFiles.Count - 1)];
            float infoY = imageRect.y + imageRect.height + 8f;
            GUI.Label(new Rect(10f, infoY, area.width - 20f, 22f), (galleryIndex + 1) + "/" + galleryFiles.Count + " · " + Path.GetFileName(selected));

            float buttonY = infoY + 26f;
            float width = (area.width - 28f) / 3f;
            if (GUI.Button(new Rect(6f, buttonY, width, 38f), "< ZURÜCK")) ChangeGalleryImage(-1);
            if (GUI.Button(new Rect(14f + width, buttonY, width, 38f), "AKTUALISIEREN")) RefreshGallery();
            if (GUI.Button(new Rect(22f + width * 2f, buttonY, width, 38f), "WEITER >")) ChangeGalleryImage(1);
            buttonY += 46f;
            if (GUI.Button(new Rect(6f, buttonY, area.width - 12f, 38f), "AKTUELLES BILD LÖSCHEN")) DeleteCurrentGalleryImage();
        }

        /// <summary>
        /// Rebuilds the list from .png, .jpg and .jpeg files, newest write time first, and keeps
        /// the selection on the same path if it still exists, else falls back to index 0. Example:
        /// with the third image selected, a new photo moves that file to position four and
        /// galleryIndex follows to 3. The cached texture is dropped so the next draw reloads it; on
        /// an exception the list is emptied and the message kept.
        /// </summary>
        private static void RefreshGallery()
        {
            try
            {
                Directory.CreateDirectory(ModPaths.PicturesDirectory);
                string selected = galleryFiles.Count > 0 && galleryIndex >= 0 && galleryIndex < galleryFiles.Count ? galleryFiles[galleryIndex] : string.Empty;
                galleryFiles.Clear();
                galleryFiles.AddRange(Directory.GetFiles(ModPaths.PicturesDirectory)
                    .Where(file => file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                                   file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                   file.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(File.GetLastWriteTime));

                int selectedIndex = string.IsNullOrEmpty(selected)
                    ? -1
                    : galleryFiles.FindIndex(x => string.Equals(x, selected, StringComparison.OrdinalIgnoreCase));
                galleryIndex = galleryFiles.Count == 0 ? 0 : Math.Max(0, selectedIndex);
                ReleaseGalleryTexture();
                galleryError = string.Empty;
            }
            catch (Exception ex)
            {
                galleryError = ex.Message;
                galleryFiles.Clear();
                ReleaseGalleryTexture();
            }
        }

        private static void ChangeGalleryImage(int direction)
        {
            if (galleryFiles.Count == 0)
            {
                return;
            }
            // Wraps around both ends: with 5 images, index 0 and direction -1 give (0 - 1 + 5) % 5
            // = 4.
            galleryIndex = (galleryIndex + direction + galleryFiles.Count) % galleryFiles.Count;
            ReleaseGalleryTexture();
            galleryError = string.Empty;
        }

        /// <summary>
        /// The texture starts at 2×2 and LoadImage resizes it to the file. A failed decode destroys
        /// it and records the error, leaving galleryTexture null so DrawGallery shows the message.
        /// </summary>
        private static void EnsureGalleryTexture()
        {
            if (galleryTexture != null || galleryFiles.Count == 0)
            {
                return;
            }
            try
            {
                galleryIndex = Math.Clamp(galleryIndex, 0, galleryFiles.Count - 1);
                byte[] bytes = File.ReadAllBytes(galleryFiles[galleryIndex]);
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!UnityEngine.ImageConversion.LoadImage(texture, bytes, false))
                {
                    UnityEngine.Object.Destroy(texture);
                    throw new InvalidOperationException("Bildformat konnte nicht gelesen werden.");
                }
                galleryTexture = texture;
            }
            catch (Exception ex)
            {
                galleryError = ex.Message;
                ReleaseGalleryTexture();
            }
        }

        /// <summary>
        /// After deleting, RefreshGallery no longer finds the selected path, so the selection moves
        /// to the newest image.
        /// </summary>
        private static void DeleteCurrentGalleryImage()
        {
            if (galleryFiles.Count == 0)
            {
                return;
            }
            try
            {
                string selected = galleryFiles[Math.Clamp(galleryIndex, 0, galleryFiles.Count - 1)];
                File.Delete(selected);
                ShowToast("Bild gelöscht: " + Path.GetFileName(selected));
                RefreshGallery();
            }
            catch (Exception ex)
            {
                ShowToast("Löschen fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Destroys the Unity texture as well as clearing the reference; simply nulling the field
        /// would leave the texture alive.
        /// </summary>
        private static void ReleaseGalleryTexture()
        {
            if (galleryTexture != null)
            {
                UnityEngine.Object.Destroy(galleryTexture);
                galleryTexture = null;
            }
        }

        /// <summary>
        /// Three info cards put the transport buttons at y = 270, the value the music touch zones
        /// hard-code.
        /// </summary>
        private static void DrawMusic(Rect area)
        {
            DrawHeader(area, "MUSIK");
            float y = 54f;
            DrawInfoCard(area, ref y, "TITEL", PhoneMusicManager.CurrentTitle);
            DrawInfoCard(area, ref y, "STATUS", PhoneMusicManager.Status);
            DrawInfoCard(area, ref y, "ORDNER", ModPaths.MusicDirectory);
            float width = (area.width - 36f) / 3f;
            if (GUI.Button(new Rect(6f, y, width, 44f), "ZURÜCK")) PhoneMusicManager.Previous();
            if (GUI.Button(new Rect(12f + width, y, width, 44f), PhoneMusicManager.IsPlaying ? "PAUSE" : "PLAY")) PhoneMusicManager.TogglePlayPause();
            if (GUI.Button(new Rect(18f + width * 2f, y, width, 44f), "WEITER")) PhoneMusicManager.Next();
            y += 54f;
            // Shows volume as a whole percent: 0.35 displays as 35%. The buttons step by 0.1 from
            // the current value.
            GUI.Label(new Rect(12f, y, area.width - 24f, 22f), $"Lautstärke: {PhoneMusicManager.Volume * 100f:0}%");
            float volumeWidth = (area.width - 30f) / 3f;
            if (GUI.Button(new Rect(6f, y + 27f, volumeWidth, 36f), "LEISER")) PhoneMusicManager.SetVolume(PhoneMusicManager.Volume - 0.10f);
            if (GUI.Button(new Rect(12f + volumeWidth, y + 27f, volumeWidth, 36f), "50%")) PhoneMusicManager.SetVolume(0.50f);
            if (GUI.Button(new Rect(18f + volumeWidth * 2f, y + 27f, volumeWidth, 36f), "LAUTER")) PhoneMusicManager.SetVolume(PhoneMusicManager.Volume + 0.10f);
            y += 72f;
            if (GUI.Button(new Rect(20f, y, area.width - 40f, 44f), "MUSIK NEU LADEN (" + PhoneMusicManager.Tracks.Count + ")"))
            {
                PhoneMusicManager.Refresh();
                ShowToast(PhoneMusicManager.Tracks.Count + " Musiktitel gefunden");
            }
            y += 52f;
            GUI.Label(new Rect(12f, y, area.width - 24f, 52f), "Lege eigene MP3-, OGG- oder WAV-Dateien in UserData/Musik. Nach dem Einfügen auf Musik neu laden tippen.");
        }

        private static void DrawWeather(Rect area)
        {
            DrawHeader(area, "WETTER");
            float y = 54f;
            GUI.Box(new Rect(6f, y, area.width - 12f, 104f), GUIContent.none);
            GUI.Label(new Rect(18f, y + 10f, 80f, 50f), DynamicWeatherManager.WeatherIcon);
            GUI.Label(new Rect(92f, y + 12f, area.width - 110f, 28f), DynamicWeatherManager.WeatherDisplayName);
            GUI.Label(new Rect(92f, y + 43f, area.width - 110f, 24f), DateTime.Now.ToString("HH:mm:ss") + " Uhr");
            GUI.Label(new Rect(92f, y + 69f, area.width - 110f, 22f), DynamicWeatherManager.LocationName);
            y += 112f;
            DrawInfoCard(area, ref y, "WETTERSTATUS", DynamicWeatherManager.Status);
            // The countdown is clamped at 0 and formatted as minutes and seconds: 95 seconds shows
            // as 01:35. With dynamic weather off it shows Automatik aus instead.
            string next = !ModSettings.Current.EnableDynamicWeather ? "Automatik aus" : TimeSpan.FromSeconds(Math.Max(0f, DynamicWeatherManager.SecondsUntilNextChange)).ToString("mm\\:ss");
            DrawInfoCard(area, ref y, "NÄCHSTER WECHSEL", next);
            if (GUI.Button(new Rect(20f, y, area.width - 40f, 48f), "WETTER AKTUALISIEREN"))
            {
                bool changed = DynamicWeatherManager.RefreshWeatherState();
                ShowToast(changed ? "Wetteranzeige aktualisiert" : DynamicWeatherManager.Status);
            }
        }

        private static void DrawCalendar(Rect area)
        {
            DrawHeader(area, "KALENDER");
            float y = 54f;
            // Today's date card, then up to five events ordered by start date, with no filter on
            // past events.
            DrawInfoCard(area, ref y, DateTime.Now.ToString("dddd"), DateTime.Now.ToString("dd. MMMM yyyy · HH:mm"));
            foreach (var ev in OnlineManager.GetEvents().OrderBy(x => x.StartDate).Take(5))
            {
                GUI.Box(new Rect(6f, y, area.width - 12f, 58f), GUIContent.none);
                GUI.Label(new Rect(16f, y + 7f, area.width - 32f, 22f), ev.Title);
                var range = new Rect(16f, y + 29f, area.width - 32f, 20f);
                GUI.Label(range, ev.StartDate.ToLocalTime().ToString("dd.MM. HH:mm") + " – " + ev.EndDate.ToLocalTime().ToString("dd.MM. HH:mm"));
                y += 64f;
            }
        }

        /// <summary>
        /// Shows a message for 3.5 seconds; a null message becomes empty, which DrawGui treats as
        /// no toast.
        /// </summary>
        private static void ShowToast(string message)
        {
            toast = message ?? string.Empty;
            toastUntil = Time.unscaledTime + 3.5f;
        }

        private static void DrawNews(Rect area)
        {
            DrawHeader(area, "NEWS");
            DrawPageError(area);
            var news = OnlineManager.GetNews();
            // Each news item becomes a card of title, message and local creation time.
            DrawCards(area, news.Select(x => (x.Title, x.Message, x.CreatedAt.ToLocalTime().ToString("dd.MM. HH:mm"))).ToList());
        }

        private static void DrawEvents(Rect area)
        {
            DrawHeader(area, "EVENTS");
            DrawPageError(area);
            var events = OnlineManager.GetEvents();
            // The body adds a line of economic effects below the description, and the meta line
            // reads JETZT AKTIV while the event runs, otherwise its local start time.
            DrawCards(area, events.Select(x => (
                x.Title,
                x.Description + "\n" + FormatPhoneEventEffects(x),
                x.IsRunning ? "JETZT AKTIV" : x.StartDate.ToLocalTime().ToString("dd.MM. HH:mm"))).ToList());
        }

        /// <summary>
        /// Lists only non-zero effects, each with a sign: 12.5 formats as +12.5 and -5 as -5,
        /// giving for example +12.5% Besucher · -5% Wartung. With no effects a fixed text is
        /// returned.
        /// </summary>
        private static string FormatPhoneEventEffects(OnlineManager.EventEntry ev)
        {
            var parts = new List<string>();
            if (ev.VisitorBonusPercent != 0m) parts.Add(ev.VisitorBonusPercent.ToString("+0.#;-0.#;0") + "% Besucher");
            if (ev.RevenueBonusPercent != 0m) parts.Add(ev.RevenueBonusPercent.ToString("+0.#;-0.#;0") + "% Umsatz");
            if (ev.GastroBonusPercent != 0m) parts.Add(ev.GastroBonusPercent.ToString("+0.#;-0.#;0") + "% Gastro");
            if (ev.MaintenanceCostPercent != 0m) parts.Add(ev.MaintenanceCostPercent.ToString("+0.#;-0.#;0") + "% Wartung");
            if (ev.OperatingCostPercent != 0m) parts.Add(ev.OperatingCostPercent.ToString("+0.#;-0.#;0") + "% Betriebskosten");
            return parts.Count == 0 ? "Keine wirtschaftliche Auswirkung" : string.Join(" · ", parts);
        }

        private static void DrawRanking(Rect area)
        {
            DrawHeader(area, "RANGLISTE");
            DrawPageError(area);
            // Shown in the order OnlineManager returns, without sorting here; the rank is the
            // position in that list.
            var ranking = OnlineManager.GetLeaderboard();
            var viewRect = new Rect(0f, 72f, area.width, area.height - 72f);
            GUI.BeginGroup(viewRect);
            // Rows are 48 px apart, so a 571 px view shows (571 - 6) / 48 = 11 ranks.
            int visible = Math.Max(1, (int)((viewRect.height - 6f) / 48f));
            int rank = 1;
            foreach (var row in ranking.Take(visible))
            {
                float y = (rank - 1) * 48f + 6f;
                GUI.Box(new Rect(2f, y, viewRect.width - 4f, 42f), GUIContent.none);
                GUI.Label(new Rect(12f, y + 9f, 36f, 22f), "#" + rank);
                GUI.Label(new Rect(50f, y + 5f, viewRect.width - 160f, 20f), row.PlayerName);
                GUI.Label(new Rect(50f, y + 23f, viewRect.width - 160f, 18f), row.ParkName);
                GUI.Label(new Rect(viewRect.width - 112f, y + 10f, 102f, 22f), row.Money.ToString("N0") + " EUR");
                rank++;
            }
            if (ranking.Count == 0)
            {
                GUI.Label(new Rect(12f, 18f, viewRect.width - 24f, 30f), OnlineManager.IsBusy ? "Rangliste wird geladen ..." : "Noch keine Ranglisten-Daten. Status: " + OnlineManager.Status);
            }
            GUI.EndGroup();
        }

        private static void DrawEconomy(Rect area)
        {
            DrawHeader(area, "WIRTSCHAFT");
            DrawPageError(area);
            float y = 58f;
            // The balance comes from the local MoneyManager; the other cards show OnlineManager's
            // profile and status.
            DrawInfoCard(area, ref y, "KONTOSTAND", MoneyManager.Balance.ToString("N2") + " EUR");
            DrawInfoCard(area, ref y, "PARK", OnlineManager.ParkName);
            DrawInfoCard(area, ref y, "ONLINE-ID", OnlineManager.OnlineId);
            DrawInfoCard(area, ref y, "STATUS", OnlineManager.Status);
        }

        /// <summary>
        /// Shows a configuration hint without an online profile, a create-or-join form when there
        /// is no guild or its id is 0 or less, and otherwise the guild header, five tabs and the
        /// tab body.
        /// </summary>
        private static void DrawGuild(Rect area)
        {
            DrawHeader(area, "SCHAUSTELLERVERBAND");
            if (!OnlineManager.IsConfigured)
            {
                GUI.Label(new Rect(8f, 54f, area.width - 16f, 80f), "Für Verbände muss das Online-Profil eingerichtet sein.");
                return;
            }

            var guild = GuildCommunityManager.Guild;
            if (guild == null || guild.Id <= 0)
            {
                GUI.Label(new Rect(8f, 48f, area.width - 16f, 28f), "Du bist noch in keinem Verband.");
                GUI.Label(new Rect(8f, 82f, area.width - 16f, 20f), "Neuen Verband gründen");
                // Length limits: name 40, tag 5 and invite code 16 characters.
                guildNameDraft = GUI.TextField(new Rect(8f, 106f, area.width - 16f, 34f), guildNameDraft, 40);
                guildTagDraft = GUI.TextField(new Rect(8f, 146f, 100f, 34f), guildTagDraft, 5);
                if (GUI.Button(new Rect(116f, 146f, area.width - 124f, 34f), "Verband gründen"))
                    GuildCommunityManager.CreateGuild(guildNameDraft, guildTagDraft);
                GUI.Label(new Rect(8f, 202f, area.width - 16f, 20f), "Mit Einladungscode beitreten");
                guildInviteDraft = GUI.TextField(new Rect(8f, 226f, area.width - 16f, 34f), guildInviteDraft, 16);
                if (GUI.Button(new Rect(8f, 268f, area.width - 16f, 38f), "Beitreten"))
                    GuildCommunityManager.JoinGuild(guildInviteDraft);
                GUI.Label(new Rect(8f, 320f, area.width - 16f, 42f), GuildCommunityManager.Status);
                return;
            }

            GUI.Label(new Rect(8f, 44f, area.width - 16f, 28f), guild.Tag + " · " + guild.Name);
            // The limit shown is never below the member count, so 12 members with a limit of 10
            // reads 12/12.
            GUI.Label(new Rect(8f, 70f, area.width - 16f, 22f), "Level " + guild.Level + " · " + guild.Xp.ToString("N0") + " XP · " + guild.MemberCount + "/" + Math.Max(guild.MemberCount, guild.MemberLimit) + " Mitglieder");
            GUI.Label(new Rect(8f, 92f, area.width - 16f, 22f), "Verbandskasse: " + guild.Treasury.ToString("N2") + " € · Deine Rolle: " + RoleText(guild.MyRole));
            GUI.Label(new Rect(8f, 114f, area.width - 16f, 22f), "Einladungscode: " + guild.InviteCode);
            string[] tabs = new[] { "Übersicht", "Mitglieder", "Chat", "Kasse", "Lager" };
            float tabWidth = area.width / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
            {
                if (GUI.Button(new Rect(i * tabWidth, 142f, tabWidth - 2f, 32f), tabs[i])) guildTab = i;
            }
            var body = new Rect(4f, 182f, area.width - 8f, area.height - 230f);
            switch (guildTab)
            {
                case 0: DrawGuildOverview(body, guild); break;
                case 1: DrawGuildMembers(body); break;
                case 2: DrawGuildChat(body); break;
                case 3: DrawGuildTreasury(body, guild); break;
                case 4: DrawGuildInventory(body); break;
            }
            if (GUI.Button(new Rect(8f, area.height - 42f, 120f, 34f), "Aktualisieren")) GuildCommunityManager.Refresh();
            // The && order means the leave button is not even drawn for the role chairman.
            if (guild.MyRole != "chairman" && GUI.Button(new Rect(area.width - 128f, area.height - 42f, 120f, 34f), "Verlassen")) GuildCommunityManager.LeaveGuild();
        }

        /// <summary>
        /// Shows level progress as text and as a bar filled by LevelProgressXp over
        /// LevelRequiredXp.
        /// </summary>
        private static void DrawGuildOverview(Rect body, GuildCommunityManager.GuildInfo guild)
        {
            GUI.Label(new Rect(4f, 4f, body.width - 8f, 48f), "Gemeinsam Aufgaben erfüllen, Geld und Material teilen und in der Verbandsrangliste aufsteigen.");
            GUI.Label(new Rect(4f, 56f, body.width - 8f, 24f), "Level " + guild.Level + ": " + guild.LevelProgressXp.ToString("N0") + " / " + guild.LevelRequiredXp.ToString("N0") + " XP");
            DrawPhoneProgressBar(new Rect(4f, 84f, body.width - 8f, 18f), guild.LevelProgressXp, guild.LevelRequiredXp);
            GUI.Label(new Rect(4f, 110f, body.width - 8f, 24f), "Heute +" + guild.XpToday.ToString("N0") + " · Woche +" + guild.XpWeek.ToString("N0") + " XP");
            GUI.Label(new Rect(4f, 138f, body.width - 8f, 42f), "Nächste Freischaltung: " + guild.NextUnlock);
        }

        private static void DrawGuildMembers(Rect body)
        {
            var rows = GuildCommunityManager.Members;
            // At most nine members, one every 38 px.
            for (int i = 0; i < Math.Min(9, rows.Count); i++)
            {
                var row = rows[i];
                float y = i * 38f;
                var rect = new Rect(4f, y, body.width - 8f, 36f);
                GUI.Label(rect, (row.IsOnline ? "●" : "○") + " " + row.PlayerName + " · " + RoleText(row.Role) + " · " + row.ContributionXp.ToString("N0") + " XP");
            }

            if (rows.Count == 0)
            {
                GUI.Label(new Rect(4f, 4f, body.width - 8f, 28f), "Keine Mitglieder geladen.");
            }
        }

        /// <summary>
        /// Uses the same offset-from-newest scrolling as the messenger, with 48 px rows and its own
        /// scroll fields.
        /// </summary>
        private static void DrawGuildChat(Rect body)
        {
            var rows = GuildCommunityManager.Messages;
            var viewRect = new Rect(4f, 0f, body.width - 8f, body.height - 108f);
            GUI.Box(viewRect, GUIContent.none);

            int visibleRows = Math.Max(1, (int)((viewRect.height - 10f) / 48f));
            UpdatePhoneChatScroll(viewRect, rows.Count, visibleRows, ref phoneGuildChatScrollOffset, ref phoneGuildChatLastCount, ref phoneGuildChatUnreadCount);
            int start = Math.Max(0, rows.Count - visibleRows - phoneGuildChatScrollOffset);
            int end = Math.Min(rows.Count, start + visibleRows);

            GUI.BeginGroup(new Rect(viewRect.x + 4f, viewRect.y + 4f, viewRect.width - 18f, viewRect.height - 8f));
            float y = 2f;
            for (int index = start; index < end; index++)
            {
                var row = rows[index];
                // A row is a system message when its author is SYSTEM or its text starts with
                // [SYSTEM], both ignoring case; the prefix is removed from the displayed text.
                bool isSystem = string.Equals(row.PlayerName, "SYSTEM", StringComparison.OrdinalIgnoreCase)
                    || row.Message.StartsWith("[SYSTEM]", StringComparison.OrdinalIgnoreCase);
                // The author's role comes from the loaded member list by name, ignoring case; an
                // unknown author gets member and the default colour.
                var member = GuildCommunityManager.Members.FirstOrDefault(m => string.Equals(m.PlayerName, row.PlayerName, StringComparison.OrdinalIgnoreCase));
                string role = member?.Role ?? "member";

                var oldColor = GUI.color;
                GUI.color = isSystem ? new Color(1f, 0.75f, 0.25f, 1f) : PhoneGuildRoleColor(role);
                var authorRect = new Rect(6f, y, viewRect.width - 34f, 20f);
                GUI.Label(authorRect, "[" + row.CreatedAt.ToLocalTime().ToString("HH:mm") + "] " + row.PlayerName);
                GUI.color = oldColor;
                GUI.Label(new Rect(12f, y + 20f, viewRect.width - 40f, 26f), isSystem ? row.Message.Replace("[SYSTEM]", string.Empty).Trim() : row.Message);
                y += 48f;
            }

            if (rows.Count == 0)
            {
                GUI.Label(new Rect(8f, 12f, viewRect.width - 30f, 40f), "Noch keine Verbandsnachrichten.");
            }
            GUI.EndGroup();

            int maxOffset = Math.Max(0, rows.Count - visibleRows);
            DrawPhoneScrollIndicator(new Rect(viewRect.xMax - 11f, viewRect.y + 5f, 8f, viewRect.height - 10f), phoneGuildChatScrollOffset, maxOffset);

            float controlsY = body.height - 104f;
            if (GUI.Button(new Rect(4f, controlsY, 90f, 28f), "Zum Ende"))
            {
                phoneGuildChatScrollOffset = 0;
                phoneGuildChatUnreadCount = 0;
            }
            if (GUI.Button(new Rect(100f, controlsY, 90f, 28f), "Aktualisieren"))
            {
                GuildCommunityManager.Refresh();
            }
            if (phoneGuildChatUnreadCount > 0)
            {
                var unreadRect = new Rect(198f, controlsY + 4f, body.width - 202f, 22f);
                GUI.Label(unreadRect, phoneGuildChatUnreadCount + " neu");
            }

            guildChatDraft = GUI.TextField(new Rect(4f, body.height - 72f, body.width - 92f, 34f), guildChatDraft, MaxMessageLength);
            // The button is drawn before the draft is checked, so a whitespace-only draft is
            // ignored without feedback.
            if (GUI.Button(new Rect(body.width - 82f, body.height - 72f, 78f, 34f), "Senden") && !string.IsNullOrWhiteSpace(guildChatDraft))
            {
                GuildCommunityManager.SendGuildMessage(guildChatDraft);
                guildChatDraft = string.Empty;
                phoneGuildChatScrollOffset = 0;
                phoneGuildChatUnreadCount = 0;
            }
            GUI.Label(new Rect(4f, body.height - 34f, body.width - 8f, 24f), "Mausrad scrollt · Zeitstempel und Rollenfarben aktiv");
        }

        /// <summary>
        /// Keeps the scroll offset steady when messages arrive while scrolled up, and counts them
        /// as unread. Example: count 10 to 13 with 5 visible and offset 2 gives added = 3, offset 5
        /// and unread + 3; start stays 13 - 5 - 5 = 3 as before. At offset 0 the view follows the
        /// newest rows and unread resets.
        /// </summary>
        private static void UpdatePhoneChatScroll(Rect rect, int count, int visibleCount, ref int offset, ref int lastCount, ref int unread)
        {
            int maxOffset = Math.Max(0, count - visibleCount);
            if (count > lastCount)
            {
                int added = count - lastCount;
                if (offset == 0)
                {
                    unread = 0;
                }
                else
                {
                    offset = Math.Min(maxOffset, offset + added);
                    unread += added;
                }
            }
            lastCount = count;

            var ev = Event.current;
            if (ev != null && ev.type == EventType.ScrollWheel && rect.Contains(ev.mousePosition))
            {
                // Each wheel event moves one row; a positive delta.y raises the offset toward
                // older messages.
                int direction = ev.delta.y > 0f ? 1 : -1;
                offset = Math.Max(0, Math.Min(maxOffset, offset + direction));
                if (offset == 0)
                {
                    unread = 0;
                }
                // Using the event stops it from scrolling anything else, and DrawGui then records
                // it in imguiClickFrame like a button click.
                ev.Use();
            }

            // The final clamp handles a list that shrank since the last draw.
            offset = Math.Max(0, Math.Min(maxOffset, offset));
        }

        /// <summary>
        /// Role keys match RoleText; any other role, including member, gets the default blue.
        /// </summary>
        private static Color PhoneGuildRoleColor(string role) => role switch
        {
            "chairman" => new Color(1f, 0.78f, 0.22f, 1f),
            "treasurer" => new Color(0.35f, 1f, 0.55f, 1f),
            "personnel" => new Color(1f, 0.55f, 0.25f, 1f),
            "warehouse" => new Color(0.65f, 0.55f, 1f, 1f),
            _ => new Color(0.45f, 0.82f, 1f, 1f)
        };

        private static void DrawGuildTreasury(Rect body, GuildCommunityManager.GuildInfo guild)
        {
            GUI.Label(new Rect(4f, 4f, body.width - 8f, 28f), "Aktueller Kontostand: " + guild.Treasury.ToString("N2") + " €");
            guildMoneyDraft = GUI.TextField(new Rect(4f, 44f, body.width - 8f, 34f), guildMoneyDraft, 14);
            // Deposits are open to every role; text that does not parse as a decimal is ignored
            // silently.
            if (GUI.Button(new Rect(4f, 86f, (body.width - 12f) / 2f, 38f), "Einzahlen") && decimal.TryParse(guildMoneyDraft, out decimal deposit))
                GuildCommunityManager.Deposit(deposit);
            bool treasuryRole = guild.MyRole == "chairman" || guild.MyRole == "treasurer";
            // Withdraw is disabled for roles other than chairman and treasurer, and GUI.enabled is
            // then set back to true rather than to its earlier value.
            GUI.enabled = treasuryRole;
            if (GUI.Button(new Rect(8f + (body.width - 12f) / 2f, 86f, (body.width - 12f) / 2f, 38f), "Auszahlen") && decimal.TryParse(guildMoneyDraft, out decimal withdraw))
                GuildCommunityManager.Withdraw(withdraw);
            GUI.enabled = true;
            GUI.Label(new Rect(4f, 136f, body.width - 8f, 60f), treasuryRole ? "Auszahlungen sind für Vorsitzende und Schatzmeister erlaubt." : "Auszahlungen sind nur für Vorsitzende und Schatzmeister erlaubt.");
        }

        private static void DrawGuildInventory(Rect body)
        {
            var rows = GuildCommunityManager.Inventory;
            // At most nine items, one every 36 px; each -1 press takes one unit through
            // GuildCommunityManager.
            for (int i = 0; i < Math.Min(9, rows.Count); i++)
            {
                var row = rows[i];
                GUI.Label(new Rect(4f, i * 36f, body.width - 78f, 34f), row.ItemName + " · " + row.Quantity);
                if (GUI.Button(new Rect(body.width - 70f, i * 36f, 66f, 30f), "-1"))
                    GuildCommunityManager.TakeInventory(row.ItemKey, row.ItemName, row.Category, 1);
            }
            if (rows.Count == 0)
            {
                GUI.Label(new Rect(4f, 4f, body.width - 8f, 60f), "Das Verbandslager ist leer. Einlagerungen werden über die Lager-Menüs des Wirtschaftsmodus angebunden.");
            }
        }

        private static void DrawCommunity(Rect area)
        {
            DrawHeader(area, "COMMUNITY-AUFGABEN");
            // At most five tasks, one card every 112 px from y = 76.
            var tasks = GuildCommunityManager.Tasks;
            GUI.Label(new Rect(8f, 44f, area.width - 16f, 24f), "Alle Spieler arbeiten gemeinsam an diesen Zielen.");
            if (tasks.Count == 0)
            {
                GUI.Label(new Rect(8f, 84f, area.width - 16f, 70f), "Derzeit ist keine Community-Aufgabe aktiv. Nach Ausführung der SQL-Datei können Aufgaben im Supabase-Dashboard angelegt werden.");
                if (GUI.Button(new Rect(8f, 166f, area.width - 16f, 38f), "Aktualisieren")) GuildCommunityManager.Refresh();
                return;
            }
            float y = 76f;
            foreach (var task in tasks.Take(5))
            {
                GUI.Box(new Rect(4f, y, area.width - 8f, 104f), GUIContent.none);
                GUI.Label(new Rect(12f, y + 8f, area.width - 24f, 24f), task.Title);
                GUI.Label(new Rect(12f, y + 32f, area.width - 24f, 20f), task.CurrentValue.ToString("N0") + " / " + task.TargetValue.ToString("N0") + " · Ende " + task.EndsAt.ToLocalTime().ToString("dd.MM. HH:mm"));
                // Math.Max keeps the bar's maximum at least 1, so a task with a target of 0 still
                // draws.
                DrawPhoneProgressBar(new Rect(12f, y + 56f, area.width - 132f, 18f), task.CurrentValue, Math.Max(1L, task.TargetValue));
                GUI.Label(new Rect(12f, y + 77f, area.width - 130f, 20f), "Belohnung: " + task.RewardDp + " DP + " + task.RewardMoney.ToString("N0") + " €");
                // The claim button appears only for a completed, unclaimed task; a claimed task
                // shows a label instead.
                if (task.Completed && !task.Claimed && GUI.Button(new Rect(area.width - 112f, y + 58f, 100f, 34f), "Abholen"))
                    GuildCommunityManager.ClaimTask(task.Id);
                else if (task.Claimed) GUI.Label(new Rect(area.width - 112f, y + 62f, 100f, 24f), "Abgeholt");
                y += 112f;
            }
        }

        /// <summary>
        /// Maps role keys to display names; any other key shows as Mitglied.
        /// </summary>
        private static string RoleText(string role) => role switch
        {
            "chairman" => "Vorsitzender",
            "treasurer" => "Schatzmeister",
            "personnel" => "Personalchef",
            "warehouse" => "Lagermeister",
            _ => "Mitglied"
        };

        private static void DrawSettings(Rect area)
        {
            // A static information page; only the error line can change.
            DrawHeader(area, "EINSTELLUNGEN");
            DrawPageError(area);
            GUI.Label(new Rect(8f, 54f, area.width - 16f, 28f), "Fairground Phone 1.7.1");
            GUI.Label(new Rect(8f, 88f, area.width - 16f, 62f), "Hotkey: STRG+C\nZurück: ESC\nSenden: ENTER");
            GUI.Label(new Rect(8f, 162f, area.width - 16f, 100f), "Version 1.7.1: Spielerhandel-Grundlage, Freunde, Kamera, Musiksteuerung, Wetter und Kalender sowie erweitertes App-Raster.");
        }

        private static void DrawPageError(Rect area)
        {
            // A page error from OpenPage takes precedence over OnlineManager's last error, and
            // either one replaces the loading note.
            string error = !string.IsNullOrWhiteSpace(lastPageError) ? lastPageError : OnlineManager.LastError;
            if (!string.IsNullOrWhiteSpace(error))
            {
                GUI.Box(new Rect(4f, 40f, area.width - 8f, 42f), GUIContent.none);
                GUI.Label(new Rect(10f, 46f, area.width - 20f, 30f), "ONLINE-FEHLER: " + error);
                return;
            }
            if (OnlineManager.IsBusy)
            {
                GUI.Label(new Rect(8f, 42f, area.width - 16f, 24f), "Daten werden geladen ...");
            }
        }

        /// <summary>
        /// Draws as many 96 px cards as fit: a 571 px view shows (571 - 6) / 96 = 5. The body label
        /// is 35 px high, so longer text is clipped.
        /// </summary>
        private static void DrawCards(Rect area, List<(string Title, string Body, string Meta)> cards)
        {
            var viewRect = new Rect(0f, 72f, area.width, area.height - 72f);
            GUI.BeginGroup(viewRect);
            int visible = Math.Max(1, (int)((viewRect.height - 6f) / 96f));
            float y = 6f;
            foreach (var card in cards.Take(visible))
            {
                GUI.Box(new Rect(2f, y, viewRect.width - 4f, 88f), GUIContent.none);
                GUI.Label(new Rect(12f, y + 7f, viewRect.width - 24f, 22f), card.Title);
                GUI.Label(new Rect(12f, y + 31f, viewRect.width - 24f, 35f), card.Body);
                GUI.Label(new Rect(12f, y + 66f, viewRect.width - 24f, 18f), card.Meta);
                y += 96f;
            }
            if (cards.Count == 0)
            {
                GUI.Label(new Rect(12f, 18f, viewRect.width - 24f, 30f), OnlineManager.IsBusy ? "Daten werden geladen ..." : "Keine Einträge vorhanden. Status: " + OnlineManager.Status);
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// Each card is 62 px high and advances y by 72; the music touch zones and other fixed
        /// offsets depend on that step. A null value shows as -.
        /// </summary>
        private static void DrawInfoCard(Rect area, ref float y, string title, string value)
        {
            GUI.Box(new Rect(4f, y, area.width - 8f, 62f), GUIContent.none);
            GUI.Label(new Rect(16f, y + 7f, area.width - 32f, 19f), title);
            GUI.Label(new Rect(16f, y + 29f, area.width - 32f, 25f), value ?? "-");
            y += 72f;
        }

        /// <summary>
        /// These rects are duplicated in HandlePointerInput's navBack, navHome and navClose, and
        /// must stay identical.
        /// </summary>
        private static void DrawNavigationBar(Rect inner)
        {
            float y = inner.y + inner.height - 38f;
            if (GUI.Button(new Rect(inner.x + 20f, y, 72f, 27f), "BACK"))
            {
                // Same two-step behaviour as Escape in Update: back to Home first, close only from
                // Home.
                if (page == PhonePage.Home) SetOpen(false); else page = PhonePage.Home;
            }
            if (GUI.Button(new Rect(inner.x + inner.width / 2f - 36f, y, 72f, 27f), "HOME"))
            {
                page = PhonePage.Home;
            }
            if (GUI.Button(new Rect(inner.x + inner.width - 92f, y, 72f, 27f), "CLOSE"))
            {
                SetOpen(false);
            }
        }

        /// <summary>
        /// Builds the messenger draft from raw IMGUI key events instead of a TextField, and only on
        /// the messenger page. Enter and keypad Enter send, Backspace removes the last character,
        /// Escape is left unconsumed, and other printable characters are appended while the draft
        /// is shorter than 220 characters.
        /// </summary>
        private static void HandleKeyboardInput()
        {
            if (page != PhonePage.Messenger)
            {
                return;
            }

            var ev = Event.current;
            if (ev == null || ev.type != EventType.KeyDown)
            {
                return;
            }

            if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
            {
                SendMessage();
                ev.Use();
                return;
            }

            if (ev.keyCode == KeyCode.Backspace)
            {
                if (chatDraft.Length > 0)
                {
                    chatDraft = chatDraft.Substring(0, chatDraft.Length - 1);
                }
                ev.Use();
                return;
            }

            if (ev.keyCode == KeyCode.Escape)
            {
                return;
            }

            char c = ev.character;
            // Key-down events for keys without a character carry '\0', which char.IsControl
            // rejects; typing clears feedback so the counter returns.
            if (!char.IsControl(c) && chatDraft.Length < MaxMessageLength)
            {
                chatDraft += c;
                feedback = string.Empty;
                ev.Use();
            }
        }

        /// <summary>
        /// Sends the trimmed draft. An empty result only sets feedback; a refusal keeps the draft
        /// and shows OnlineManager's error; success clears the draft and shows a 2.5 second toast.
        /// </summary>
        private static void SendMessage()
        {
            string text = (chatDraft ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                feedback = "Bitte zuerst eine Nachricht eingeben.";
                return;
            }
            if (OnlineManager.SendChatMessage(text, out string error))
            {
                chatDraft = string.Empty;
                feedback = "Nachricht wird gesendet ...";
                toast = "Nachricht gesendet";
                toastUntil = Time.unscaledTime + 2.5f;
                chatScroll.y = 100000f;
            }
            else
            {
                feedback = error;
            }
        }

        /// <summary>
        /// A no-op when the state is unchanged, so the cursor is never acquired or released twice.
        /// Opening acquires the cursor, requests profile and chat refreshes and shows a HUD
        /// message; closing releases the cursor. Both clear feedback.
        /// </summary>
        private static void SetOpen(bool value)
        {
            if (open == value)
            {
                return;
            }

            open = value;
            feedback = string.Empty;
            if (open)
            {
                ModCursorManager.Acquire("FairgroundPhone");
                OnlineManager.RequestRefresh();
                OnlineManager.RequestChatRefresh();
                Hud.ShowMessage("Fairground Phone geöffnet", 1.5f);
            }
            else
            {
                ModCursorManager.Release("FairgroundPhone");
            }
        }

        /// <summary>
        /// The height follows the screen up to 760 px, then x and y are kept inside an 8 px margin.
        /// Example: on 1280×720 with x = 1490 and y = 30, height becomes 690, x becomes 1280 - 390
        /// - 8 = 882 and y becomes 720 - 690 - 8 = 22.
        /// </summary>
        private static void ClampPhoneRect()
        {
            phoneRect.height = Math.Min(760f, Screen.height - 30f);
            phoneRect.x = Math.Max(8f, Math.Min(Screen.width - phoneRect.width - 8f, phoneRect.x));
            phoneRect.y = Math.Max(8f, Math.Min(Screen.height - phoneRect.height - 8f, phoneRect.y));
        }

        /// <summary>
        /// One value per page drawn by DrawGui's switch; Home is the default value.
        /// </summary>
        private enum PhonePage
        {
            Home = 0,
            Messenger = 1,
            OnlinePlayers = 2,
            News = 3,
            Events = 4,
            Ranking = 5,
            Economy = 6,
            Settings = 7,
            PlayerProfile = 8,
            Trade = 9,
            Friends = 10,
            Camera = 11,
            Gallery = 12,
            Music = 13,
            Weather = 14,
            Calendar = 15,
            Guild = 16,
            Community = 17
        }
    }
}
