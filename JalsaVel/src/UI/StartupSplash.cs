/*
 * Shows a timed splash box with Unity's immediate-mode GUI. Show stamps the start time, and Draw,
 * called every GUI pass, renders the title, the version and the live online-service statuses from
 * OnlineManager and ModUpdateManager until 5.5 seconds pass.
 */
using System;
using UnityEngine;
using JalsaVel.Core;

namespace JalsaVel.UI;

internal static class StartupSplash
{
    private const float DisplaySeconds = 5.5f;
    private static bool visible;
    /// <summary>
    /// -1 means Show has not run yet, so Draw draws nothing.
    /// </summary>
    private static float startedAt = -1f;

    internal static void Show()
    {
        // Real time keeps counting while the game's time scale is paused.
        startedAt = Time.realtimeSinceStartup;
        visible = true;
    }

    internal static void Draw()
    {
        if (!visible || startedAt < 0f) return;
        float elapsed = Time.realtimeSinceStartup - startedAt;
        // Once expired, Draw returns early on every later pass until Show runs again.
        if (elapsed >= DisplaySeconds) { visible = false; return; }

        GUI.depth = -20000;
        // The width is capped at 620, with 20 px side margins on narrow screens. For example, a
        // 500 px screen gives a 460 px box.
        float width = Math.Min(620f, Screen.width - 40f);
        float height = 330f;
        var rect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
        GUI.Box(rect, GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(rect.x + 28f, rect.y + 24f, rect.width - 56f, 34f), "Wirtschaftsmodus Galrinia", GUI.skin.label);
        GUI.Label(new Rect(rect.x + 28f, rect.y + 61f, rect.width - 56f, 24f), "Version 1.2.1", GUI.skin.label);
        GUI.Label(new Rect(rect.x + 28f, rect.y + 102f, rect.width - 56f, 24f), "Online-Dienste werden vorbereitet …", GUI.skin.label);

        string supabase = FormatStatus("Supabase", OnlineManager.Status, OnlineManager.LastError);
        string updates = FormatStatus("Updates", ModUpdateManager.Status, ModUpdateManager.LastError);
        GUI.Label(new Rect(rect.x + 42f, rect.y + 144f, rect.width - 84f, 26f), supabase, GUI.skin.label);
        GUI.Label(new Rect(rect.x + 42f, rect.y + 178f, rect.width - 84f, 26f), "✓ News und Events werden geladen", GUI.skin.label);
        GUI.Label(new Rect(rect.x + 42f, rect.y + 212f, rect.width - 84f, 26f), updates, GUI.skin.label);
        string footer = elapsed < 3.8f ? "Bitte einen Moment …" : "Willkommen zurück!";
        GUI.Label(new Rect(rect.x + 28f, rect.y + 273f, rect.width - 56f, 28f), footer, GUI.skin.label);
    }

    private static string FormatStatus(string name, string status, string error)
    {
        // An error overrides the status. For example, error "timeout" gives "! Updates: timeout".
        if (!string.IsNullOrWhiteSpace(error)) return "! " + name + ": " + error;
        if (string.IsNullOrWhiteSpace(status) || status == "Nicht initialisiert") return "… " + name + " wird gestartet";
        return "✓ " + name + ": " + status;
    }
}
