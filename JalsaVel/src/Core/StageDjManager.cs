/*
 * Detects whether the local player is operating the DJ position of an owned stage and turns this
 * into an on/off state with HUD messages. OnSceneLoaded resets all state and enables detection
 * only for two named scenes. Update then polls every 0.35 s of unscaled time, finds and caches the
 * DJ seat, controller and rights component when needed, and combines three signals: the parent
 * hierarchy path, the player's own path, and nearness with the login button hidden. A positive
 * signal turns the state on at once, while turning it off waits GraceSeconds without any signal.
 */
using System;
using MelonLoader;
using UnityEngine;
using JalsaVel.Patches;
using JalsaVel.UI;

namespace JalsaVel.Core;

internal static class StageDjManager
{
    private const string Prefix = "[Bühne]";
    /// <summary>
    /// Seconds without any DJ signal before an active session ends.
    /// </summary>
    private const float GraceSeconds = 8f;
    /// <summary>
    /// World-unit distance within which the player counts as at the seat or the controller.
    /// </summary>
    private const float DjSeatRadius = 1.65f;

    private static bool sceneActive;
    private static bool djActive;
    private static float lastDjSeenAt;
    private static float nextScan;
    private static float nextDiag;
    private static string lastSignal = string.Empty;
    /// <summary>
    /// Cached once found and cleared on each scene load.
    /// </summary>
    private static Transform? djSeat;
    private static Transform? djController;
    private static Il2Cpp.Ride_Rights_Controller? djRights;
    /// <summary>
    /// Signal from the latest poll alone, without the grace delay that applies to djActive.
    /// </summary>
    private static bool rawDjSignal;

    internal static bool IsDjActive => djActive;
    internal static bool IsDjSignalActive => rawDjSignal;

    internal static string StatusText
    {
        get
        {
            if (!RideOwnershipManager.IsOwned("Bühne"))
                return "Nicht im Besitz";

            return djActive
                ? "DJ aktiv · Veranstaltung läuft"
                : "Bereit · Setze dich an den DJ-Platz";
        }
    }

    internal static void OnSceneLoaded(string sceneName)
    {
        // Any other scene leaves Update returning at once.
        sceneActive = string.Equals(sceneName, "Game", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sceneName, "Altwalder_Kirmes 2", StringComparison.OrdinalIgnoreCase);

        djActive = false;
        lastDjSeenAt = 0f;
        // The first scan happens one second after the scene loads.
        nextScan = sceneActive ? Time.unscaledTime + 1.0f : 0f;
        nextDiag = 0f;
        djSeat = null;
        djController = null;
        djRights = null;
        lastSignal = string.Empty;
        rawDjSignal = false;
    }

    internal static void Update()
    {
        if (!sceneActive || Time.unscaledTime < nextScan)
            return;

        nextScan = Time.unscaledTime + 0.35f;

        // Losing ownership ends a session at once, with no grace period.
        if (!RideOwnershipManager.IsOwned("Bühne"))
        {
            rawDjSignal = false;
            SetActive(false, "NO_OWNERSHIP");
            return;
        }

        EnsureDjObjects();

        var player = RidePayPatch.LocalPlayer;

        // With no local player, the previous state is kept, including an active session, because
        // the grace check is never reached.
        if (player == null)
            return;

        string playerPath = BuildPath(player);
        string parentPath = BuildPath(player.parent);

        // True when the player's parent sits under the stage and under either the seating node or
        // the DJ controls node, as when the player is attached to the seat.
        bool insideDjParent =
            parentPath.IndexOf("---Stalls---/Stage/", StringComparison.OrdinalIgnoreCase) >= 0 &&
            (parentPath.IndexOf("DJ_Seating", StringComparison.OrdinalIgnoreCase) >= 0 ||
             parentPath.IndexOf("/Controls/DJ", StringComparison.OrdinalIgnoreCase) >= 0);

        // A missing object gets a distance of 9999, so the radius test below fails.
        float seatDist = djSeat != null
            ? Vector3.Distance(player.position, djSeat.position)
            : 9999f;

        float controllerDist = djController != null
            ? Vector3.Distance(player.position, djController.position)
            : 9999f;

        bool nearDjObject = seatDist <= DjSeatRadius || controllerDist <= DjSeatRadius;
        bool pathSignal =
            playerPath.IndexOf("---Stalls---/Stage/", StringComparison.OrdinalIgnoreCase) >= 0 &&
            playerPath.IndexOf("/DJ", StringComparison.OrdinalIgnoreCase) >= 0;

        bool rightsKnown = false;
        bool loginButtonVisible = false;

        try
        {
            // The rights state counts as known only when the login button exists; a hidden button
            // is read as logged in.
            if (djRights != null && djRights.Login_In_Button != null)
            {
                loginButtonVisible = djRights.Login_In_Button.gameObject.activeInHierarchy;
                rightsKnown = true;
            }
        }
        catch
        {
            // Exceptions from the Il2Cpp object are swallowed and leave the rights state unknown.
            rightsKnown = false;
        }

        // Being near is not enough on its own: the rights component must be known and its login
        // button hidden.
        bool nearRightsLogin = rightsKnown && nearDjObject && !loginButtonVisible;
        bool active = insideDjParent || pathSignal || nearRightsLogin;
        rawDjSignal = active;

        // The first matching signal, in priority order, names the state; NEAR_BUT_LOGGED_OUT,
        // NEAR_UNKNOWN and NONE only label inactive polls for the log.
        string signal =
            insideDjParent ? "PARENT" :
            pathSignal ? "PATH" :
            nearRightsLogin ? "RIGHTS_LOGIN" :
            (nearDjObject && rightsKnown) ? "NEAR_BUT_LOGGED_OUT" :
            nearDjObject ? "NEAR_UNKNOWN" :
            "NONE";

        // Logs when the signal changes and otherwise at most once every 5 s.
        if (Time.unscaledTime >= nextDiag || signal != lastSignal)
        {
            nextDiag = Time.unscaledTime + 5.0f;
            lastSignal = signal;
            ModLog.Warning(
                $"{Prefix} DJ-STATE signal={signal} active={active} " +
                $"seatDist={seatDist:0.00}m ctrlDist={controllerDist:0.00}m " +
                $"player=({player.position.x:0.00},{player.position.y:0.00},{player.position.z:0.00}) " +
                $"seat='{BuildPath(djSeat)}' controller='{BuildPath(djController)}' " +
                $"rightsKnown={rightsKnown} loginButtonVisible={loginButtonVisible}");
        }

        if (active)
        {
            lastDjSeenAt = Time.unscaledTime;
            SetActive(true, signal);
            return;
        }

        // Example: with the last signal at 100 s, the session ends on the first poll after 108 s.
        if (djActive && Time.unscaledTime - lastDjSeenAt > GraceSeconds)
            SetActive(false, "LEFT_DJ");
    }

    /// <summary>
    /// Once both objects are found, the search is skipped; until then every poll scans all
    /// Transforms returned by FindObjectsOfTypeAll, inactive ones included.
    /// </summary>
    private static void EnsureDjObjects()
    {
        if (djSeat != null && djController != null)
            return;

        try
        {
            var all = Resources.FindObjectsOfTypeAll<Transform>();

            foreach (var t in all)
            {
                if (t == null)
                    continue;

                string path = BuildPath(t);
                if (path.IndexOf("---Stalls---/Stage/Controls/DJ", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // The first matching transform in FindObjectsOfTypeAll order becomes the seat, and
                // any name containing "Seat" matches.
                if (djSeat == null &&
                    (t.name.IndexOf("DJ_Seating", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     t.name.IndexOf("Seat", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    djSeat = t;
                }

                if (djController == null &&
                    t.name.IndexOf("DJ_Rights_Controller", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    djController = t;
                }
            }

            // Falls back to the controller so a seat distance can still be measured.
            if (djSeat == null)
                djSeat = djController;

            if (djController != null && djRights == null)
            {
                try
                {
                    // Looks for the component on the controller first, then on its parents.
                    djRights = djController.GetComponent<Il2Cpp.Ride_Rights_Controller>();
                }
                catch
                {
                }

                if (djRights == null)
                {
                    try
                    {
                        djRights = djController.GetComponentInParent<Il2Cpp.Ride_Rights_Controller>();
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ModLog.Warning("[Bühne] DJ-Objektsuche fehlgeschlagen: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Only real state changes show a HUD message and write a log line; setting the same state
    /// again does nothing.
    /// </summary>
    private static void SetActive(bool active, string signal)
    {
        if (djActive == active)
            return;

        djActive = active;

        if (active)
        {
            Hud.ShowMessage("🎵 Bühne: DJ aktiv · Veranstaltung läuft", 3.0f);
            ModLog.Warning($"{Prefix} DJ-BETRIEB GESTARTET · Erkennung={signal}.");
        }
        else
        {
            Hud.ShowMessage("🎵 Bühne: DJ-Betrieb beendet", 2.5f);
            ModLog.Warning($"{Prefix} DJ-BETRIEB BEENDET · Grund={signal}.");
        }
    }

    /// <summary>
    /// Builds a root-first, slash-joined hierarchy path of at most 50 ancestors, and returns empty
    /// on null or on any exception.
    /// </summary>
    private static string BuildPath(Transform? transform)
    {
        if (transform == null)
            return string.Empty;

        try
        {
            string path = transform.name ?? string.Empty;
            var parent = transform.parent;
            int guard = 0;

            while (parent != null && guard++ < 50)
            {
                path = (parent.name ?? string.Empty) + "/" + path;
                parent = parent.parent;
            }

            return path;
        }
        catch
        {
            return string.Empty;
        }
    }
}
