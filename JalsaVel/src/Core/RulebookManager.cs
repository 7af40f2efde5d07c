/*
 * Shows a blocking rulebook screen and keeps the economy mode locked until the player has accepted
 * the currently active rulebook version. Update polls the server on a timer and starts
 * RefreshAsync, which loads the newest active rulebook and checks whether this user has accepted
 * it. DrawGui reads that shared static state to draw an overlay, split into pages of text, with
 * hand-drawn buttons. Clicks are recorded in Update and consumed in DrawGui. A click on the accept
 * button starts AcceptAsync, which stores the acceptance and unlocks the mode at once.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace JalsaVel.Core;

internal static class RulebookManager
{
    /// <summary>
    /// Case-insensitive matching lets the response fields bind even if their casing differs from
    /// the JsonPropertyName values.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed class RulebookRow
    {
        [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
        [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
        [JsonPropertyName("content")] public string Content { get; set; } = string.Empty;
        [JsonPropertyName("active")] public bool Active { get; set; }
        [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }
    }

    private sealed class LegacyClaimResult
    {
        [JsonPropertyName("claimed")] public bool Claimed { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    }

    private sealed class AcceptanceRow
    {
        [JsonPropertyName("rule_version")] public string RuleVersion { get; set; } = string.Empty;
        [JsonPropertyName("accepted_at")] public DateTime AcceptedAt { get; set; }
    }

    /// <summary>
    /// Holds the rulebook from the last successful refresh; null means the server reported no
    /// active rulebook. It is only replaced as a whole when a refresh succeeds.
    /// </summary>
    private static RulebookManager.RulebookRow? current;
    private static bool accepted;
    private static bool loaded;
    /// <summary>
    /// Set before a refresh task starts and cleared in its finally block, so Update and
    /// ForceRefresh never start a second refresh while one is still running.
    /// </summary>
    private static bool requestPending;
    /// <summary>
    /// Time from Time.unscaledTime, so polling keeps running while the game is paused or
    /// time-scaled.
    /// </summary>
    private static float nextRefreshAt;
    private static Vector2 scroll;
    private static string error = string.Empty;
    private static bool accepting;
    private static string[] rulePages = Array.Empty<string>();
    private static string lastPagedVersion = string.Empty;

    /// <summary>
    /// Position of the last click in GUI coordinates (origin at top-left). The manual buttons use
    /// it for both hit testing and hover colouring.
    /// </summary>
    private static Vector2 mouseGuiPosition;
    /// <summary>
    /// Set by Update and consumed by ManualButton or at the end of DrawGui, so each click can
    /// trigger at most one button.
    /// </summary>
    private static bool mouseClickPending;
    private static int pageIndex;

    internal static bool IsReady => loaded && current?.Active == true;
    internal static bool HasAcceptedCurrent => IsReady && accepted;
    /// <summary>
    /// The economy stays blocked only for a locked profile that is not blocked online; without a
    /// profile, or while online is blocked, this manager does not block anything.
    /// </summary>
    internal static bool BlocksEconomy => OnlineManager.HasLockedProfile && !OnlineManager.OnlineBlocked && !HasAcceptedCurrent;
    internal static string CurrentVersion => current?.Version ?? string.Empty;
    /// <summary>
    /// Checks run in order: missing profile first, then loading, then no active rulebook, then
    /// whether it has been accepted.
    /// </summary>
    internal static string StatusText => !OnlineManager.HasLockedProfile
        ? "Zuerst Unternehmen und Spielerprofil anlegen."
        : loaded
            ? current == null
                ? "Kein aktives Regelwerk gefunden."
                : !accepted
                    ? $"Regelwerk {CurrentVersion} muss akzeptiert werden."
                    : $"Regelwerk {CurrentVersion} akzeptiert."
            : "Regelwerk wird geladen …";

    /// <summary>
    /// The first server check is scheduled one second after start rather than at once.
    /// </summary>
    internal static void Initialize()
    {
        current = null;
        accepted = false;
        loaded = false;
        requestPending = false;
        accepting = false;
        error = string.Empty;
        nextRefreshAt = Time.unscaledTime + 1f;
        scroll = Vector2.zero;
        mouseGuiPosition = Vector2.zero;
        mouseClickPending = false;
    }

    internal static void Update()
    {
        // While the economy mode is off, all state stays as it is and no requests are made.
        if (!ModSettings.Current.EconomyModeEnabled)
            return;

        if (!OnlineManager.HasLockedProfile)
        {
            // Dropping the loaded and accepted state and setting the refresh time to zero means a
            // full check starts on the first Update after a profile exists.
            loaded = false;
            accepted = false;
            requestPending = false;
            error = string.Empty;
            nextRefreshAt = 0f;
            mouseClickPending = false;
            return;
        }

        var mouse = Mouse.current;
        // Clicks are only captured while the overlay is shown. Otherwise stray game clicks could
        // later trigger a button.
        if (BlocksEconomy && mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            var screenPosition = mouse.position.ReadValue();
            // The screen y axis starts at the bottom and GUI y starts at the top, so y is flipped.
            // For example, on a 1080-pixel screen, y = 100 becomes GUI y = 980.
            mouseGuiPosition = new Vector2(screenPosition.x, Screen.height - screenPosition.y);
            mouseClickPending = true;
        }

        if (requestPending || Time.unscaledTime < nextRefreshAt)
            return;

        // After a successful load the check repeats every 30 seconds; until then it retries every
        // 5 seconds. The choice uses loaded as it was before this request.
        nextRefreshAt = Time.unscaledTime + (loaded ? 30f : 5f);
        requestPending = true;
        // The task is discarded on purpose; RefreshAsync catches its own exceptions and clears
        // requestPending itself.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Results are collected in the locals next and nextAccepted, and are only written to the
    /// shared fields after every required request has succeeded. A failure therefore leaves current
    /// unchanged but sets loaded to false.
    /// </summary>
    private static async Task RefreshAsync()
    {
        try
        {
            // Uses a PostgREST-style query: only active rows, newest by updated_at, and at most
            // one row.
            var raw = await OnlineManager.RestAsync(
                HttpMethod.Get,
                "/rest/v1/rulebook_settings?select=version,title,content,active,updated_at&active=eq.true&order=updated_at.desc&limit=1");

            var rows = JsonSerializer.Deserialize<System.Collections.Generic.List<RulebookRow>>(raw, JsonOptions)
                       ?? new System.Collections.Generic.List<RulebookRow>();
            // An empty result sets current to null, which DrawGui shows as "no active rulebook".
            var next = rows.Count > 0 ? rows[0] : null;
            var nextAccepted = false;

            // A rulebook whose version is blank is stored, but it is never counted as accepted.
            if (next != null && !string.IsNullOrWhiteSpace(next.Version))
            {
                // The version and the user id are URL-escaped because they are placed directly
                // inside the filter string.
                var escapedVersion = Uri.EscapeDataString(next.Version);
                var userId = await OnlineManager.EnsureOnlineIdentityAsync();

                var acceptRaw = await OnlineManager.RestAsync(
                    HttpMethod.Get,
                    $"/rest/v1/rulebook_acceptances?select=rule_version,accepted_at&user_id=eq.{Uri.EscapeDataString(userId)}&rule_version=eq.{escapedVersion}&limit=1");

                var acceptRows = JsonSerializer.Deserialize<System.Collections.Generic.List<AcceptanceRow>>(acceptRaw, JsonOptions)
                                 ?? new System.Collections.Generic.List<AcceptanceRow>();
                // Any matching row for this user and version counts as accepted; accepted_at is
                // not checked.
                nextAccepted = acceptRows.Count > 0;

                // If no acceptance row exists yet, try to take over an older
                // acceptance using the same name + park
                if (!nextAccepted &&
                    !string.IsNullOrWhiteSpace(OnlineManager.PlayerName) &&
                    !string.IsNullOrWhiteSpace(OnlineManager.ParkName))
                {
                    // Has its own try block, so a failed legacy claim only logs a warning and the
                    // refresh still succeeds with nextAccepted false.
                    try
                    {
                        var claimRaw = await OnlineManager.RestAsync(
                            HttpMethod.Post,
                            "/rest/v1/rpc/claim_legacy_rulebook_acceptance",
                            new
                            {
                                p_rule_version = next.Version,
                                p_player_name = OnlineManager.PlayerName,
                                p_park_name = OnlineManager.ParkName,
                                p_mod_version = "5.0.30"
                            });

                        var claimResult = JsonSerializer.Deserialize<LegacyClaimResult>(
                            claimRaw,
                            JsonOptions);

                        // Only an explicit claimed = true counts; a null or unparsable result
                        // leaves the rulebook unaccepted.
                        if (claimResult?.Claimed == true)
                        {
                            nextAccepted = true;
                            ModLog.Debug($"[Regelwerk] Alte Zustimmung sicher übernommen · Version={next.Version} · User={OnlineManager.ShortUserIdForLog(userId)}.");
                        }
                    }
                    catch (Exception migrateEx)
                    {
                        ModLog.Warning($"[Regelwerk] Legacy-Zustimmung konnte nicht übernommen werden: {migrateEx.Message}");
                    }
                }
            }

            current = next;
            accepted = nextAccepted;
            loaded = true;
            error = string.Empty;

            ModLog.Debug($"[Regelwerk] Laden OK · Version='{current?.Version ?? "-"}' · Accepted={accepted} · User={OnlineManager.ShortUserIdForLog(OnlineManager.UserId)}.");
        }
        catch (Exception ex)
        {
            // Clearing loaded makes DrawGui show the loading screen with the error and a reload
            // button.
            loaded = false;
            error = ex.Message;
            ModLog.Warning($"[Regelwerk] Laden fehlgeschlagen: {ex.Message}");
        }
        finally
        {
            requestPending = false;
        }
    }

    /// <summary>
    /// Has no effect without a current rulebook that has a version; the accept button is only drawn
    /// when current is not null.
    /// </summary>
    private static async Task AcceptAsync()
    {
        if (current == null || string.IsNullOrWhiteSpace(current.Version))
            return;

        // While accepting is true, DrawGui disables the accept button and changes its label, so a
        // second click cannot start a second save.
        accepting = true;
        error = string.Empty;
        ModLog.Debug($"[Regelwerk] Speichere Zustimmung für Version {current.Version} …");

        try
        {
            var userId = await OnlineManager.EnsureOnlineIdentityAsync();
            ModLog.Debug($"[Regelwerk] Online-Identität bereit · UserId={OnlineManager.ShortUserIdForLog(userId)} · Spieler='{OnlineManager.PlayerName}' · Park='{OnlineManager.ParkName}'.");

            // Upsert on (user_id, rule_version) with merge-duplicates, so accepting the same
            // version again updates the existing row instead of failing on the conflict.
            await OnlineManager.RestAsync(
                HttpMethod.Post,
                "/rest/v1/rulebook_acceptances?on_conflict=user_id,rule_version",
                new
                {
                    user_id = userId,
                    rule_version = current.Version,
                    player_name = OnlineManager.PlayerName,
                    park_name = OnlineManager.ParkName,
                    mod_version = "5.0.30",
                    accepted_at = DateTime.UtcNow
                },
                "resolution=merge-duplicates,return=minimal");

            // Set locally right away so BlocksEconomy turns false without waiting for the next
            // poll.
            accepted = true;
            loaded = true;
            error = string.Empty;
            mouseClickPending = false;
            JalsaVel.UI.Hud.ShowMessage($"Regelwerk {current.Version} akzeptiert · Wirtschaftsmodus freigeschaltet.", 6f);
            ModLog.Debug($"[Regelwerk] Version {current.Version} erfolgreich gespeichert · Wirtschaftsmodus wird freigegeben.");
            // Schedules a server check one second later to confirm the stored acceptance.
            nextRefreshAt = Time.unscaledTime + 1f;
        }
        catch (Exception ex)
        {
            // On failure, the overlay stays up and shows the error next to the accept button.
            accepted = false;
            error = ex.Message;
            ModLog.Warning($"[Regelwerk] Zustimmung konnte nicht gespeichert werden: {ex.Message}");
        }
        finally
        {
            accepting = false;
        }
    }

    /// <summary>
    /// Draws a box and label instead of using GUI.Button and tests the click recorded by Update.
    /// The button returns true only when it is enabled, a click is pending, and that click lies
    /// inside rect; it then consumes the click.
    /// </summary>
    private static bool ManualButton(Rect rect, string text, bool enabled = true)
    {
        var hovered = rect.Contains(mouseGuiPosition);
        var oldColor = GUI.color;

        // Three tints: grey for disabled, lighter for the hovered state, normal otherwise.
        GUI.color = !enabled
            ? new Color(0.38f, 0.40f, 0.44f, 0.72f)
            : hovered
                ? new Color(0.72f, 0.76f, 0.84f, 1f)
                : new Color(0.58f, 0.61f, 0.67f, 1f);

        GUI.Box(rect, GUIContent.none, GUI.skin.button);
        GUI.color = enabled
            ? Color.white
            : new Color(0.72f, 0.74f, 0.78f, 1f);

        GUI.Label(
            new Rect(rect.x + 10f, rect.y + 1f, rect.width - 20f, rect.height - 2f),
            text);

        // The caller's GUI.color is restored so later drawing is not tinted.
        GUI.color = oldColor;

        if (!enabled || !mouseClickPending || !hovered)
            return false;

        mouseClickPending = false;
        ModLog.Debug("[RegelwerkUI] Klick: " + text);
        return true;
    }

    /// <summary>
    /// Does nothing while a request is running. Otherwise it clears the current state so the
    /// loading screen appears, and starts a refresh at once with the next automatic one 5 seconds
    /// later.
    /// </summary>
    private static void ForceRefresh()
    {
        if (requestPending)
        {
            ModLog.Debug("[Regelwerk] Manueller Reload angefordert · laufende Prüfung wird abgewartet.");
            return;
        }

        error = string.Empty;
        loaded = false;
        accepted = false;
        nextRefreshAt = Time.unscaledTime + 5f;
        requestPending = true;
        ModLog.Debug("[Regelwerk] Manueller Reload startet SOFORT.");
        _ = RefreshAsync();
    }

    /// <summary>
    /// Draws nothing unless BlocksEconomy is true. The screen moves through three states: loading
    /// or failed, no active rulebook, and the paged text with the accept button.
    /// </summary>
    internal static void DrawGui()
    {
        if (!BlocksEconomy)
            return;

        // A very low depth value draws this GUI above other GUI drawn with higher depth.
        GUI.depth = -30000;

        var oldColor = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.82f);
        GUI.Box(new Rect(0f, 0f, Screen.width, Screen.height), GUIContent.none);
        GUI.color = oldColor;

        // The panel is at most 900 by 720 and keeps at least a 25-pixel margin on each side; it is
        // always centred.
        var width = Math.Min(900f, Screen.width - 50f);
        var height = Math.Min(720f, Screen.height - 50f);
        var panel = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);

        GUI.Box(panel, GUIContent.none);
        GUI.Label(new Rect(panel.x + 28f, panel.y + 18f, panel.width - 56f, 42f), current?.Title ?? "REGELWERK · WIRTSCHAFTSMODUS GALRINIA");

        if (!loaded)
        {
            GUI.Label(new Rect(panel.x + 34f, panel.y + 88f, panel.width - 68f, 100f), "Das aktuelle Regelwerk wird geladen.\nDer Wirtschaftsmodus bleibt bis zur Prüfung gesperrt.");
            if (!string.IsNullOrWhiteSpace(error))
                GUI.Label(new Rect(panel.x + 34f, panel.y + 200f, panel.width - 68f, 130f), "Verbindungsfehler:\n" + error);

            if (ManualButton(new Rect(panel.x + 34f, panel.y + panel.height - 76f, 260f, 42f), "REGELWERK ERNEUT LADEN"))
                ForceRefresh();

            return;
        }

        if (current == null)
        {
            GUI.Label(new Rect(panel.x + 34f, panel.y + 88f, panel.width - 68f, 130f), "Es konnte kein aktives Regelwerk geladen werden.\nDer Wirtschaftsmodus bleibt aus Sicherheitsgründen vorerst gesperrt.");
            if (!string.IsNullOrWhiteSpace(error))
                GUI.Label(new Rect(panel.x + 34f, panel.y + 230f, panel.width - 68f, 130f), error);

            if (ManualButton(new Rect(panel.x + 34f, panel.y + panel.height - 76f, 260f, 42f), "REGELWERK ERNEUT LADEN"))
                ForceRefresh();

            return;
        }

        // Must run before the header, because it may reset pageIndex when the version changes.
        EnsurePages();

        GUI.Label(
            new Rect(panel.x + 28f, panel.y + 62f, panel.width - 56f, 28f),
            $"Version {current.Version} · Zustimmung erforderlich · Seite {pageIndex + 1}/{Math.Max(1, rulePages.Length)}");

        // FIXED RULEBOOK TEXT AREA – no scrolling needed
        var textRect = new Rect(panel.x + 30f, panel.y + 102f, panel.width - 60f, panel.height - 255f);
        GUI.Box(textRect, GUIContent.none);

        // The Content fallback only applies if there are no pages, which EnsurePages prevents once
        // it has run.
        var pageText = rulePages.Length == 0
            ? current.Content ?? string.Empty
            : rulePages[Math.Clamp(pageIndex, 0, rulePages.Length - 1)];

        GUI.Label(new Rect(textRect.x + 20f, textRect.y + 16f, textRect.width - 40f, textRect.height - 32f), pageText);

        var backRect = new Rect(panel.x + 30f, panel.y + panel.height - 135f, 155f, 38f);
        var nextRect = new Rect(panel.x + 195f, panel.y + panel.height - 135f, 155f, 38f);

        // Back is disabled on the first page and Next on the last; the Math bounds keep pageIndex
        // in range as well.
        if (ManualButton(backRect, "← ZURÜCK", pageIndex > 0))
            pageIndex = Math.Max(0, pageIndex - 1);

        if (ManualButton(nextRect, "WEITER →", pageIndex < rulePages.Length - 1))
            pageIndex = Math.Min(rulePages.Length - 1, pageIndex + 1);

        // With a single page this is true at once; with three pages it needs pageIndex 2.
        var lastPageReached = pageIndex >= Math.Max(0, rulePages.Length - 1);

        GUI.Label(new Rect(panel.x + 30f, panel.y + panel.height - 88f, panel.width - 330f, 52f),
            lastPageReached
                ? "Ich habe das vollständige Regelwerk gelesen und akzeptiere es für die Nutzung des Wirtschaftsmodus."
                : "Bitte lies alle Seiten. Der Akzeptieren-Button wird auf der letzten Seite freigeschaltet.");

        var acceptRect = new Rect(panel.x + panel.width - 290f, panel.y + panel.height - 82f, 260f, 48f);
        var acceptLabel = accepting ? "WIRD GESPEICHERT …" : "REGELWERK AKZEPTIEREN";

        if (ManualButton(acceptRect, acceptLabel, lastPageReached && !accepting))
        {
            ModLog.Debug($"[RegelwerkUI] Zustimmung angefordert · Version {current.Version}");
            _ = AcceptAsync();
        }

        if (!string.IsNullOrWhiteSpace(error))
            GUI.Label(new Rect(panel.x + 370f, panel.y + panel.height - 135f, panel.width - 400f, 38f), "Fehler: " + error);

        // Any click that hit no button is dropped here, so it cannot fire a button drawn in a
        // later frame.
        mouseClickPending = false;
    }

    /// <summary>
    /// Splits the text again only when the version changes or no pages exist yet, and jumps back to
    /// page one in that case. A new version must therefore be read from the start.
    /// </summary>
    private static void EnsurePages()
    {
        var version = current?.Version ?? string.Empty;
        if (!string.Equals(lastPagedVersion, version, StringComparison.Ordinal) || rulePages.Length == 0)
        {
            lastPagedVersion = version;
            pageIndex = 0;
            rulePages = BuildPages(current?.Content ?? string.Empty);
        }
    }

    /// <summary>
    /// Groups paragraphs (split on blank lines) into pages of about 1500 characters. Paragraphs are
    /// never split, so a single paragraph longer than 1500 characters becomes one oversized page.
    /// </summary>
    private static string[] BuildPages(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return new[] { "Kein Regeltext vorhanden." };

        // Line endings are normalised first, so Windows and old Mac endings also produce the
        // "\n\n" paragraph breaks.
        var normalized = content.Replace("\r\n", "\n").Replace('\r', '\n');
        var paragraphs = normalized.Split(new[] { "\n\n" }, StringSplitOptions.None);
        var pages = new System.Collections.Generic.List<string>();
        var currentPage = string.Empty;

        foreach (var paragraph in paragraphs)
        {
            var part = paragraph.Trim();
            if (part.Length == 0)
                continue;

            // Example: a 1000-character page plus an 800-character paragraph gives 1000 + 2 + 800
            // = 1802 characters. That is over 1500, so the 1000-character page is closed and the
            // 800-character paragraph starts a new one.
            var next = string.IsNullOrEmpty(currentPage) ? part : currentPage + "\n\n" + part;

            // The non-empty check stops an empty page from being added when the very first
            // paragraph is already over 1500 characters.
            if (next.Length > 1500 && !string.IsNullOrEmpty(currentPage))
            {
                pages.Add(currentPage);
                currentPage = part;
            }
            else
            {
                currentPage = next;
            }
        }

        if (!string.IsNullOrWhiteSpace(currentPage))
            pages.Add(currentPage);

        // Makes sure the result is never empty, so EnsurePages and DrawGui always have at least
        // one page.
        if (pages.Count == 0)
            pages.Add(content);

        return pages.ToArray();
    }
}
