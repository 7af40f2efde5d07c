/*
 * Queues short-lived HUD notifications and draws them, each GUI pass, together with an
 * account-balance panel in the top right corner. Every Show* entry point goes through Enqueue,
 * which applies the settings filters and suppresses a repeat of the same key within three seconds.
 * It also scales the lifetime and keeps at most six entries. Draw makes GUI calls, so it must run
 * inside Unity's OnGUI. It builds the styles lazily and prunes expired messages. It then stacks up
 * to four cards, ordered by priority and then recency, below the balance panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using JalsaVel.Core;

namespace JalsaVel.UI
{
    internal static class Hud
    {
        /// <summary>
        /// Kept in insertion order, so index 0 is always the oldest entry. Enqueue trims from the
        /// front and Draw prunes and reads the same list.
        /// </summary>
        private static readonly List<HudMessage> Messages = new List<HudMessage>();
        /// <summary>
        /// Holds the time each dedup key was last accepted. Keys compare case-insensitively, so
        /// "Info:A:b" and "info:a:B" throttle each other.
        /// </summary>
        private static readonly Dictionary<string, float> LastShownByKey = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The styles stay null until EnsureStyles runs at the start of Draw. DrawCard is only
        /// reached after that, so it can rely on them.
        /// </summary>
        private static GUIStyle titleStyle;
        private static GUIStyle textStyle;
        private static GUIStyle moneyStyle;

        private sealed class HudMessage
        {
            public string Title { get; set; } = string.Empty;
            public string Text { get; set; } = string.Empty;
            public HudMessageType Type { get; set; }
            /// <summary>
            /// CreatedAt and ExpiresAt use Time.unscaledTime, so a timeScale of zero does not
            /// freeze the animations or the expiry.
            /// </summary>
            public float CreatedAt { get; set; }
            public float ExpiresAt { get; set; }
            public string Key { get; set; } = string.Empty;
        }

        // Rückwärtskompatibler Rahmenhinweis.
        internal static void ShowMessage(string text, float seconds)
        {
            // Legacy calls become Info messages under a fixed title. That means they are dropped
            // whenever ImportantHudOnly is on.
            ShowInfo("Wirtschaft", text, seconds);
        }

        internal static void ShowInfo(string title, string text, float seconds = 5f, string key = "")
        {
            Enqueue(title, text, HudMessageType.Info, seconds, key);
        }

        internal static void ShowSuccess(string title, string text, float seconds = 5f, string key = "")
        {
            Enqueue(title, text, HudMessageType.Success, seconds, key);
        }

        /// <summary>
        /// The base lifetimes before scaling are Info 5 s, Success 5 s, Warning 7 s, Critical 10 s
        /// and Event 9 s.
        /// </summary>
        internal static void ShowWarning(string title, string text, float seconds = 7f, string key = "")
        {
            Enqueue(title, text, HudMessageType.Warning, seconds, key);
        }

        internal static void ShowCritical(string title, string text, float seconds = 10f, string key = "")
        {
            Enqueue(title, text, HudMessageType.Critical, seconds, key);
        }

        internal static void ShowEvent(string title, string text, float seconds = 9f, string key = "")
        {
            Enqueue(title, text, HudMessageType.Event, seconds, key);
        }

        /// <summary>
        /// Drops the message when HUD messages are disabled, or when important-only mode is on and
        /// the type's enum value is not above Success.
        /// </summary>
        private static void Enqueue(string title, string text, HudMessageType type, float seconds, string key)
        {
            var s = ModSettings.Current;
            if (!s.EnableImportantHudMessages) return;
            if (s.ImportantHudOnly && type <= HudMessageType.Success) return;

            var now = Time.unscaledTime;
            // Without an explicit key, identical type, title and text deduplicate, for example
            // "Warning:Tank:Low". An explicit key lets messages with different text share one
            // throttle.
            var finalKey = string.IsNullOrWhiteSpace(key) ? $"{type}:{title}:{text}" : key;

            // Identische Meldungen sollen nicht als Wand erscheinen.
            if (LastShownByKey.TryGetValue(finalKey, out var previous) && now - previous < 3f) return;

            // The timestamp is refreshed only when a message is accepted. For a key sent every 2
            // s, the sends at 0 s and 4 s show and the one at 2 s is dropped.
            LastShownByKey[finalKey] = now;
            var durationSetting = ModSettings.Current.HudMessageDuration;
            // "Kurz" scales by 0.75, "Lang" by 1.45 and any other value by 1. For example, a
            // Warning with "Lang" gets 7 × 1.45 = 10.15 s. A 2 s Info with "Kurz" gives 1.5 s,
            // which is raised to the 2 s floor.
            var durationScale = durationSetting == "Kurz" ? 0.75f : durationSetting == "Lang" ? 1.45f : 1.0f;
            // A null title or text is stored as empty, so ToUpperInvariant in DrawCard cannot
            // throw. After the add, the oldest entries are removed until six remain.
            Messages.Add(new HudMessage
            {
                Title = title ?? string.Empty,
                Text = text ?? string.Empty,
                Type = type,
                CreatedAt = now,
                ExpiresAt = now + Math.Max(2f, seconds * durationScale),
                Key = finalKey
            });

            while (Messages.Count > 6) Messages.RemoveAt(0);
        }

        internal static void Draw()
        {
            EnsureStyles();
            var now = Time.unscaledTime;
            // Pruning runs before layout, so a card disappears only after its fade has brought
            // alpha to 0.
            Messages.RemoveAll(x => now >= x.ExpiresAt);

            // Kontostand dezent oben rechts.
            if (ModSettings.Current.ShowHud)
            {
                bool livingHud = CaravanLivingManager.Active;
                // The panel is 104 px tall with the living stats and 52 px without. Its top sits
                // at 18 px, so its bottom lands at 122 or 70 px.
                float balanceHeight = livingHud ? 104f : 52f;
                float balanceWidth = livingHud ? 430f : 270f;
                // The panel is right-aligned with a 20 px margin to the screen edge.
                float balanceX = Screen.width - balanceWidth - 20f;
                GUI.Box(new Rect(balanceX, 18f, balanceWidth, balanceHeight), GUIContent.none);
                GUI.Label(new Rect(balanceX + 15f, 24f, balanceWidth - 30f, 20f), "KONTOSTAND", moneyStyle);
                GUI.Label(new Rect(balanceX + 15f, 42f, balanceWidth - 30f, 22f), $"{MoneyManager.Balance:N2} €", titleStyle);
                if (livingHud)
                {
                    GUI.Label(new Rect(balanceX + 15f, 67f, balanceWidth - 30f, 20f), $"ENERGIE {CaravanLivingManager.NeedEnergy}%   ·   VERPFLEGUNG {CaravanLivingManager.Nutrition}%   ·   KOMFORT {CaravanLivingManager.Comfort}%", moneyStyle);
                    GUI.Label(new Rect(balanceX + 15f, 88f, balanceWidth - 30f, 20f), CaravanLivingManager.BestForm ? "★ BESTFORM · +5 % XP · +5 DP / 60 Min." : "BESTFORM ab 70 % bei allen drei Werten", moneyStyle);
                }
            }

            // Platz unter der kompakten Kontostand-Leiste.
            if (!ModSettings.Current.EnableImportantHudMessages || Messages.Count == 0) return;

            // The highest priority comes first and the newest first within a priority. Messages
            // beyond the top four stay queued and can appear once higher ones expire.
            var visible = Messages
                .OrderByDescending(x => Priority(x.Type))
                .ThenByDescending(x => x.CreatedAt)
                .Take(4)
                .ToList();

            // Cards are at most 510 px wide, or the screen width minus 40 on narrow screens.
            float w = Math.Min(510f, Screen.width - 40f);
            float x = Screen.width - w - 20f;
            // Cards start 12 or 14 px below the panel's bottom edge. This offset applies even when
            // ShowHud hides the panel.
            float y = CaravanLivingManager.Active ? 134f : 84f;

            foreach (var message in visible)
            {
                var age = now - message.CreatedAt;
                var remaining = message.ExpiresAt - now;
                // Cards slide in from the right over 0.25 s. At age 0 the offset is 65 px, at
                // 0.125 s it is 32.5 px, and from 0.25 s on it is 0.
                float slide = age < 0.25f ? (1f - age / 0.25f) * 65f : 0f;
                // Cards fade out over the last 0.45 s. With 0.225 s remaining, alpha is 0.5.
                float alpha = remaining < 0.45f ? Mathf.Clamp01(remaining / 0.45f) : 1f;
                float h = message.Type == HudMessageType.Event ? 92f : 78f;

                DrawCard(new Rect(x + slide, y, w, h), message, alpha);
                // Each step is the card height plus an 8 px gap, that is 92+8 for Event and 78+8
                // otherwise.
                y += message.Type == HudMessageType.Event ? 100f : 86f;
            }
        }

        /// <summary>
        /// Draws a type-coloured box at the card's alpha, then draws white title and text on it.
        /// GUI.color is restored afterwards, so later GUI drawing is not tinted.
        /// </summary>
        private static void DrawCard(Rect rect, HudMessage message, float alpha)
        {
            var oldColor = GUI.color;
            var border = TypeColor(message.Type);
            GUI.color = new Color(border.r, border.g, border.b, 0.96f * alpha);
            GUI.Box(rect, GUIContent.none);

            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Label(new Rect(rect.x + 18f, rect.y + 10f, rect.width - 36f, 24f), Prefix(message.Type) + message.Title.ToUpperInvariant(), titleStyle);
            GUI.Label(new Rect(rect.x + 18f, rect.y + 36f, rect.width - 36f, rect.height - 42f), message.Text, textStyle);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Critical ranks highest. Info and any type not listed here fall to 1.
        /// </summary>
        private static int Priority(HudMessageType type) => type switch
        {
            HudMessageType.Critical => 5,
            HudMessageType.Event => 4,
            HudMessageType.Warning => 3,
            HudMessageType.Success => 2,
            _ => 1
        };

        private static string Prefix(HudMessageType type) => type switch
        {
            HudMessageType.Success => "✓ ",
            HudMessageType.Warning => "⚠ ",
            HudMessageType.Critical => "⛔ ",
            HudMessageType.Event => "★ ",
            _ => "ℹ "
        };

        private static Color TypeColor(HudMessageType type) => type switch
        {
            HudMessageType.Success => new Color(0.08f, 0.42f, 0.18f),
            HudMessageType.Warning => new Color(0.72f, 0.35f, 0.03f),
            HudMessageType.Critical => new Color(0.62f, 0.06f, 0.08f),
            HudMessageType.Event => new Color(0.42f, 0.12f, 0.58f),
            _ => new Color(0.04f, 0.30f, 0.58f)
        };

        /// <summary>
        /// Resets the tint to white so the box is drawn untinted, then restores the caller's
        /// colour.
        /// </summary>
        private static void DrawSolid(Rect rect)
        {
            var oldColor = GUI.color;
            GUI.color = Color.white;
            GUI.Box(rect, GUIContent.none);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Each glyph is assembled from small white boxes offset from r's top-left corner and spans
        /// roughly 18 px.
        /// </summary>
        private static void DrawEnergySymbol(Rect r)
        {
            DrawSolid(new Rect(r.x + 9, r.y + 1, 4, 5));
            DrawSolid(new Rect(r.x + 6, r.y + 5, 7, 4));
            DrawSolid(new Rect(r.x + 5, r.y + 8, 5, 3));
            DrawSolid(new Rect(r.x + 8, r.y + 10, 5, 3));
            DrawSolid(new Rect(r.x + 7, r.y + 13, 3, 4));
        }

        private static void DrawFoodSymbol(Rect r)
        {
            DrawSolid(new Rect(r.x + 5, r.y + 5, 9, 2));
            DrawSolid(new Rect(r.x + 4, r.y + 7, 2, 6));
            DrawSolid(new Rect(r.x + 13, r.y + 7, 2, 6));
            DrawSolid(new Rect(r.x + 5, r.y + 12, 9, 2));
            DrawSolid(new Rect(r.x + 1, r.y + 3, 2, 12));
            DrawSolid(new Rect(r.x + 16, r.y + 3, 2, 12));
        }

        private static void DrawComfortSymbol(Rect r)
        {
            DrawSolid(new Rect(r.x + 3, r.y + 4, 5, 4));
            DrawSolid(new Rect(r.x + 10, r.y + 4, 5, 4));
            DrawSolid(new Rect(r.x + 2, r.y + 7, 14, 4));
            DrawSolid(new Rect(r.x + 4, r.y + 11, 10, 3));
            DrawSolid(new Rect(r.x + 6, r.y + 14, 6, 2));
            DrawSolid(new Rect(r.x + 8, r.y + 16, 2, 1));
        }

        /// <summary>
        /// Each style is created independently, and only while its field is still null, so later
        /// passes reuse them.
        /// </summary>
        private static void EnsureStyles()
        {
            if (titleStyle == null)
            {
                // No background texture is set, so these styles draw only text on top of boxes
                // drawn separately.
                titleStyle = new GUIStyle
                {
                    fontSize = 17,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft,
                    wordWrap = false
                };
                titleStyle.normal.textColor = Color.white;
            }

            if (textStyle == null)
            {
                textStyle = new GUIStyle
                {
                    fontSize = 14,
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = true
                };
                textStyle.normal.textColor = Color.white;
            }

            if (moneyStyle == null)
            {
                moneyStyle = new GUIStyle
                {
                    fontSize = 11,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft
                };
                moneyStyle.normal.textColor = Color.white;
            }
        }
    }
}
