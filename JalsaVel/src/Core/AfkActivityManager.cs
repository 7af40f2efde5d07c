/*
 * Decides whether the player is away by watching for input while the game window has focus and for
 * camera movement, and uses that state to hold back passive income. Initialize resets the clock
 * and counters and must run before Update. Update runs every frame, refreshes the last-activity
 * time from either source and shows a HUD message when the state changes. Ten minutes without
 * activity counts as AFK, and thirty counts as long-AFK. AllowPassiveIncome answers whether
 * passive income may be paid and counts refusals, and DrawGui shows a status box while AFK.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;

namespace JalsaVel.Core
{
    internal static class AfkActivityManager
    {
        /// <summary>
        /// Based on unscaled time, so pausing or a changed time scale does not stop the inactivity
        /// clock.
        /// </summary>
        internal static bool IsAfk => Time.unscaledTime - lastActivityAt >= AfkAfterSeconds;
        internal static bool IsLongAfk => Time.unscaledTime - lastActivityAt >= LongAfkAfterSeconds;
        internal static float InactiveSeconds => Math.Max(0f, Time.unscaledTime - lastActivityAt);
        internal static float SessionAfkSeconds => sessionAfkSeconds;
        internal static int BlockedIncomeEvents => Mathf.RoundToInt(blockedIncomeEvents);
        internal static decimal BlockedIncomeEstimate => blockedIncomeEstimate;

        private const float AfkAfterSeconds = 10f * 60f;
        private const float LongAfkAfterSeconds = 30f * 60f;
        /// <summary>
        /// Squared distance, meaning a camera move of at least 0.2 units within one frame.
        /// </summary>
        private const float PositionEpsilonSqr = 0.04f;
        /// <summary>
        /// In degrees, as Quaternion.Angle returns them, within one frame.
        /// </summary>
        private const float CameraAngleEpsilon = 0.35f;

        private static float lastActivityAt;
        private static float lastStatusLogAt;

        private static Vector3 lastCameraPosition;
        private static Quaternion lastCameraRotation;
        private static bool cameraInitialized;
        private static bool wasAfk;
        private static float sessionAfkSeconds;
        /// <summary>
        /// Kept as a float and rounded for display by BlockedIncomeEvents.
        /// </summary>
        private static float blockedIncomeEvents;
        private static decimal blockedIncomeEstimate;

        /// <summary>
        /// Last input tick seen; a different value means new input since the previous read.
        /// </summary>
        private static uint lastObservedWindowsInputTick;
        private static int currentProcessId;
        private static bool windowsInputInitialized;
        private static bool inputTrackingWarningLogged;

        /// <summary>
        /// The layout must match the Win32 structure, and cbSize is set to its byte size before
        /// each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Only the out process id is used; the returned thread id is ignored.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Starts the inactivity clock now and drops the camera and input baselines, so the first
        /// Update only records baselines.
        /// </summary>
        internal static void Initialize()
        {
            lastActivityAt = Time.unscaledTime;
            lastStatusLogAt = Time.unscaledTime;
            cameraInitialized = false;
            wasAfk = false;
            sessionAfkSeconds = 0f;
            blockedIncomeEvents = 0f;
            blockedIncomeEstimate = 0m;

            // GetLastInputInfo gibt systemweite Windows-Eingaben zurück. Deshalb wird zusätzlich
            // der Vordergrundprozess geprüft: Bewegung außerhalb des Spiels zählt nicht mit.
            currentProcessId = Process.GetCurrentProcess().Id;
            lastObservedWindowsInputTick = 0;
            // The next successful input read stores a baseline and reports no activity.
            windowsInputInitialized = false;
            inputTrackingWarningLogged = false;
        }

        internal static void Update()
        {
            bool gameInput = DetectWindowsGameInput();

            // Camera movement counts as activity too, and it is the only source left when the
            // Windows input check fails.
            Camera camera = Camera.main;
            if (camera != null)
            {
                if (!cameraInitialized)
                {
                    lastCameraPosition = camera.transform.position;
                    lastCameraRotation = camera.transform.rotation;
                    cameraInitialized = true;
                }
                else
                {
                    float positionDelta = (camera.transform.position - lastCameraPosition).sqrMagnitude;
                    float angleDelta = Quaternion.Angle(camera.transform.rotation, lastCameraRotation);
                    if (positionDelta >= PositionEpsilonSqr || angleDelta >= CameraAngleEpsilon)
                    {
                        gameInput = true;
                    }
                    // The baseline is refreshed every frame, so only a change above the thresholds
                    // within one frame counts; a very slow pan never does.
                    lastCameraPosition = camera.transform.position;
                    lastCameraRotation = camera.transform.rotation;
                }
            }

            if (gameInput)
            {
                MarkActivity();
            }

            bool afk = IsAfk;
            if (afk)
            {
                // Each frame's delta is capped at 2 s, so a single long stall adds at most 2 s to
                // the session AFK total.
                sessionAfkSeconds += Mathf.Clamp(Time.unscaledDeltaTime, 0f, 2f);
            }

            // Messages appear only on the frame the state changes.
            if (afk != wasAfk)
            {
                wasAfk = afk;
                if (afk)
                {
                    UI.Hud.ShowMessage("AFK · Passive Einnahmen sowie Spielzeit-DP pausiert.", 7f);
                    ModLog.Debug("[AFK] Spieler nach 10 Minuten Inaktivität auf AFK gesetzt. Passive Einnahmen pausiert.");
                }
                else
                {
                    UI.Hud.ShowMessage("Wieder aktiv · Passive Einnahmen freigegeben.", 5f);
                    ModLog.Debug("[AFK] Spieler wieder aktiv. Passive Einnahmen freigegeben.");
                }
            }

            // Each AFK stretch logs on its first frame, because ten minutes of inactivity always
            // outlasts the 300-second gap, and then logs every five minutes.
            if (afk && Time.unscaledTime >= lastStatusLogAt)
            {
                lastStatusLogAt = Time.unscaledTime + 300f;
                ModLog.Debug($"[AFK] weiterhin AFK · {InactiveSeconds / 60f:0} Min. inaktiv · Sitzung AFK {sessionAfkSeconds / 60f:0} Min. · blockierte Einnahmen {BlockedIncomeEvents}");
            }
        }

        /// <summary>
        /// Returns true only when this process owns the foreground window and the system-wide
        /// last-input tick has changed since the previous read.
        /// </summary>
        private static bool DetectWindowsGameInput()
        {
            try
            {
                IntPtr foreground = GetForegroundWindow();
                if (foreground == IntPtr.Zero)
                {
                    return false;
                }

                GetWindowThreadProcessId(foreground, out uint foregroundProcessId);
                if ((int)foregroundProcessId != currentProcessId)
                {
                    return false;
                }

                LASTINPUTINFO info = new();
                info.cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>();
                if (!GetLastInputInfo(ref info))
                {
                    return false;
                }

                // The first read only stores the tick, so input from before Initialize is not
                // counted.
                if (!windowsInputInitialized)
                {
                    lastObservedWindowsInputTick = info.dwTime;
                    windowsInputInitialized = true;
                    return false;
                }

                if (info.dwTime == lastObservedWindowsInputTick)
                {
                    return false;
                }

                lastObservedWindowsInputTick = info.dwTime;
                return true;
            }
            catch (Exception ex)
            {
                // The warning is logged once; after that, failures return false quietly and only
                // camera movement can mark activity.
                if (!inputTrackingWarningLogged)
                {
                    inputTrackingWarningLogged = true;
                    ModLog.Warning("[AFK] Windows-Eingabeerkennung nicht verfügbar: " + ex.Message + " · AFK nutzt weiterhin Kamerabewegung.");
                }
                return false;
            }
        }

        /// <summary>
        /// IsAfk turns false at once, and Update announces the change on its next run.
        /// </summary>
        internal static void MarkActivity()
        {
            lastActivityAt = Time.unscaledTime;
        }

        /// <summary>
        /// Returns true while the player is active; while AFK it counts the refusal and adds any
        /// positive estimate to the blocked total.
        /// </summary>
        internal static bool AllowPassiveIncome(decimal estimatedAmount = 0m, string source = "")
        {
            if (!IsAfk)
            {
                return true;
            }

            blockedIncomeEvents++;
            if (estimatedAmount > 0m)
            {
                blockedIncomeEstimate += estimatedAmount;
            }

            // Nur wenige, konkrete Debug-Einträge. Kein permanenter Logspam.
            if (blockedIncomeEvents <= 3f || blockedIncomeEvents % 25f == 0f)
            {
                // This logs the 1st, 2nd and 3rd blocked events and then every 25th (25, 50, …).
                ModLog.Debug($"[AFK] passive Einnahme blockiert: {source} · ca. {estimatedAmount:0.00} €");
            }
            return false;
        }

        internal static void DrawGui()
        {
            if (!IsAfk)
            {
                return;
            }

            string state = IsLongAfk ? "LANGZEIT-AFK" : "AFK";
            int minutes = Mathf.FloorToInt(InactiveSeconds / 60f);
            // The box is 335 wide, with its right edge 20 px from the screen edge, but never left
            // of x = 12; on a 1920-wide screen it starts at 1565.
            Rect area = new(Math.Max(12f, Screen.width - 355f), 18f, 335f, 76f);
            // The previous GUI colour is restored at the end so later GUI calls are not tinted.
            Color oldColor = GUI.color;
            GUI.color = new Color(0.18f, 0.10f, 0.02f, 0.94f);
            GUI.Box(area, GUIContent.none);
            GUI.color = Color.white;
            GUI.Label(new Rect(area.x + 14f, area.y + 8f, area.width - 28f, 24f), $"{state} · {minutes} Min. inaktiv");
            GUI.Label(new Rect(area.x + 14f, area.y + 34f, area.width - 28f, 32f), "Passive Einnahmen + Spielzeit-DP pausiert.\nBewege dich oder nutze das Spiel, um fortzufahren.");
            GUI.color = oldColor;
        }
    }
}
