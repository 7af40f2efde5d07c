/*
 * Refuses logins by the local player at ride and stall login points while economy mode is on and
 * the scene named in OnSceneLoaded is loaded. Initialize must run once to install three Harmony
 * prefixes; each one asks AllowGrant, and a false return skips the game's original call.
 * Separately, Update polls twice a second, rescans the game's login list on a slower timer, and
 * disables the button of each login that Denial refuses, while remembering the button's earlier
 * interactable state. Denial chooses its reason from ownership, construction, inspection and
 * condition, in that order. OnSceneLoaded and the disabled state put the remembered buttons back.
 */
using System.Reflection;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using JalsaVel.UI;

namespace JalsaVel.Core;

/// <summary>
/// Zentrale Zugangssperre für alle vorhandenen Ride_Login-Controls des Spiels.
///
/// Im Wirtschaftsmodus werden Anmeldungen an Fahrgeschäften abgewiesen, die
/// nicht gekauft, noch im Aufbau, durch den TÜV gesperrt oder defekt sind.
/// </summary>
internal static class RideLoginLockManager
{
    /// <summary>
    /// Keyed by each Ride_Login's Unity instance ID; the same Entry object is carried across
    /// rescans so that its Blocked and OriginalInteractable flags survive and its button can be
    /// restored.
    /// </summary>
    private static readonly Dictionary<int, Entry> Entries = [];

    private static bool sceneActive;
    private static float nextScan;
    private static float nextRefresh;
    /// <summary>
    /// The timers are compared with Time.unscaledTime; nextMessage limits denial HUD messages to at
    /// most one every two seconds.
    /// </summary>
    private static float nextMessage;

    private static bool Enabled =>
        sceneActive && ModSettings.Current.EconomyModeEnabled;

    internal static void Initialize()
    {
        // Each Install call below is independent, so if one target is not found the other two
        // prefixes are still applied.
        Harmony harmony = new("JalsaVel.RideOwnershipGate");

        MethodInfo? requestRight = AccessTools.DeclaredMethod(
            typeof(Ride_Rights_Manager),
            nameof(Ride_Rights_Manager.ksa),
            [typeof(byte), typeof(bnl)]);
        Install(harmony, requestRight, nameof(RequestPrefix));

        MethodInfo? monitorGrant = AccessTools.PropertySetter(
            typeof(Ride_Rights_Controller),
            nameof(Ride_Rights_Controller.Current_Player));
        Install(harmony, monitorGrant, nameof(MonitorGrantPrefix));

        // Kassen- und Mitarbeiterstände nutzen Ride_Job.Current_Player.
        MethodInfo? jobGrant = AccessTools.PropertySetter(
            typeof(Ride_Job),
            nameof(Ride_Job.Current_Player));
        Install(harmony, jobGrant, nameof(JobGrantPrefix));
    }

    private static void Install(
        Harmony harmony,
        MethodInfo? original,
        string prefixName)
    {
        // A missing original or any patching exception is logged as a warning and skipped, so
        // startup continues without that gate.
        try
        {
            if (original is null)
                throw new MissingMethodException(prefixName);
            harmony.Patch(
                original,
                prefix: new(AccessTools.DeclaredMethod(typeof(RideLoginLockManager), prefixName)));
        }
        catch (Exception ex)
        {
            MelonLogger.Warning(
                $"[RideLoginLock] {prefixName}: {ex.GetBaseException().Message}");
        }
    }

    internal static void OnSceneLoaded(string sceneName)
    {
        // Buttons are restored before the cache is cleared, because once the entries are gone
        // their disabled buttons could no longer be re-enabled.
        RestoreButtons();
        Entries.Clear();
        sceneActive = string.Equals(
            sceneName,
            "Altwalder_Kirmes 2",
            StringComparison.Ordinal);
        // Zeroing the timers makes the first Update after a load scan and refresh at once.
        nextScan = nextRefresh = nextMessage = 0f;
    }

    internal static void Update()
    {
        if (!Enabled)
        {
            // ApplyButton only re-enables buttons whose entry is marked Blocked, so repeating this
            // each frame while disabled changes nothing further.
            RestoreButtons();
            return;
        }
        float now = Time.unscaledTime;
        // Refreshes are rate-limited to every 0.5 seconds of unscaled time, so they continue when
        // the game's time scale is changed.
        if (now < nextRefresh)
            return;
        nextRefresh = now + 0.5f;
        try
        {
            if (now >= nextScan)
            {
                Scan();
                // With no logins found, the list is rescanned after 3 seconds; once some are
                // cached, only every 67 seconds.
                nextScan = now + (Entries.Count == 0
                    ? 3f
                    : 67f);
            }
            foreach (Entry entry in Entries.Values)
            {
                if (!entry.Login)
                    continue;
                string? denial = Denial(entry.Login, entry.RideName);
                bnl? current = entry.Login!.Current_Player;
                // When the login is refused and the local player currently holds it, jgc is called
                // with that player.
                if (denial != null && IsLocal(current))
                    entry.Login.jgc(current!);
                // A Ride_Job that already has a player is never button-blocked; new local grants
                // on it are still refused by JobGrantPrefix.
                bool occupiedJob = entry.Login.TryCast<Ride_Job>() != null &&
                    current != null;
                ApplyButton(entry, denial != null && !occupiedJob);
            }
        }
        catch (Exception ex)
        {
            ModLog.Warning("[RideLoginLock] Statusprüfung: " +
                ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Only the 0.5-second refresh is forced; a rescan still waits for nextScan.
    /// </summary>
    internal static void RefreshNow() => nextRefresh = 0f;

    private static void Scan()
    {
        // Entries that are found again are moved from old back into Entries by Register, so
        // whatever is left in old afterwards belongs to logins that disappeared.
        Dictionary<int, Entry> old = new(Entries);
        Entries.Clear();
        Ride_Rights_Manager? manager = Ride_Rights_Manager.Instance;
        Il2CppSystem.Collections.Generic.List<Ride_Login>? managed =
            manager ? manager!.ride_Logins : null;
        if (managed is { Count: > 0 })
        {
            Il2CppSystem.Collections.Generic.List<Ride_Login>.Enumerator enumerator =
                managed.GetEnumerator();
            while (enumerator.MoveNext())
            {
                Ride_Login? login = enumerator.Current;
                if (login)
                    Register(old, login!);
            }
        }
        else
        {
            // Fallback when the manager is missing or its list is empty; the true argument also
            // returns inactive objects.
            foreach (Ride_Login login in UnityEngine.Object.FindObjectsOfType<Ride_Login>(true))
            {
                if (login)
                    Register(old, login);
            }
        }
        // Buttons nicht mehr gefundener Logins werden wieder freigegeben.
        foreach (Entry removed in old.Values)
            ApplyButton(removed, false);
    }

    private static void Register(Dictionary<int, Entry> old, Ride_Login login)
    {
        string? name = ResolveName(login);
        // Logins with neither a catalog name nor a known root are ignored; those with a root but
        // no name are kept, and Denial then refuses them with the no-purchase-place message.
        if (name == null && !HasOriginalRoot(login))
            return;
        Ride_Rights_Controller? controller = login.TryCast<Ride_Rights_Controller>();
        // Controllers use Login_In_Button and jobs use their own Button; any other login gets a
        // null button, which ApplyButton skips.
        Button? button = controller
            ? controller!.Login_In_Button
            : login.TryCast<Ride_Job>()?.Button;
        int instanceId = login.GetInstanceID();
        if (old.Remove(instanceId, out Entry? entry))
        {
            // When a known login now reports a different button, the old one is released before it
            // is replaced.
            if (entry.Button != button)
                ApplyButton(entry, false);
            entry.Button = button;
            entry.RideName = name;
            Entries[instanceId] = entry;
            return;
        }
        Entries[instanceId] = new Entry { Login = login, Button = button, RideName = name };
    }

    private static void RestoreButtons()
    {
        foreach (Entry entry in Entries.Values)
            ApplyButton(entry, false);
    }

    /// <summary>
    /// The interactable state is saved only on the transition into Blocked, so repeated blocked
    /// calls do not overwrite it with the false this method set. On release, a button that was
    /// originally non-interactable stays off, and a controller button is turned back on only if
    /// Player_Available is true.
    /// </summary>
    private static void ApplyButton(Entry entry, bool blocked)
    {
        if (!entry.Button)
            return;
        if (blocked)
        {
            if (!entry.Blocked)
                entry.OriginalInteractable = entry.Button!.interactable;
            if (entry.Button!.interactable)
                entry.Button.interactable = false;
        }
        else if (entry.Blocked && entry.OriginalInteractable)
        {
            Ride_Rights_Controller? controller = entry.Login
                ? entry.Login!.TryCast<Ride_Rights_Controller>()
                : null;
            // Steuerpulte werden nur freigegeben, wenn das Spiel einen Spieler zulässt.
            if (!controller || controller!.Player_Available)
                entry.Button.interactable = true;
        }
        entry.Blocked = blocked;
    }

    /// <summary>
    /// Every login in the manager's list whose ID equals __0 is checked, and the first refusal
    /// skips the original; calls for non-local players or while disabled always pass through.
    /// </summary>
    private static bool RequestPrefix(Ride_Rights_Manager __instance, byte __0, bnl __1)
    {
        if (!Enabled || !IsLocal(__1) || !__instance ||
            __instance.ride_Logins == null)
        {
            return true;
        }
        Il2CppSystem.Collections.Generic.List<Ride_Login>.Enumerator enumerator =
            __instance.ride_Logins.GetEnumerator();
        while (enumerator.MoveNext())
        {
            Ride_Login? login = enumerator.Current;
            if (login && login!.ID == __0 && !AllowGrant(login, __1))
                return false;
        }
        return true;
    }

    private static bool MonitorGrantPrefix(
        Ride_Rights_Controller __instance,
        bnl __0) => AllowGrant(__instance, __0);

    private static bool JobGrantPrefix(Ride_Job __instance, bnl __0) =>
        AllowGrant(__instance, __0);

    private static bool AllowGrant(Ride_Login login, bnl? player)
    {
        // Returning true lets the original setter run, so non-local players, destroyed logins and
        // the disabled state are never blocked here.
        if (!Enabled || !login || !IsLocal(player))
            return true;
        string? name = ResolveName(login);
        if (name == null && !HasOriginalRoot(login))
            return true;
        string? denial = Denial(login, name);
        if (denial == null)
            return true;
        // The message is shown for four seconds, and at most once every two seconds even if the
        // grant is attempted each frame.
        if (Time.unscaledTime >= nextMessage)
        {
            nextMessage = Time.unscaledTime + 2f;
            Hud.ShowMessage(denial, 4f);
        }
        return false;
    }

    internal static bool IsLocal(bnl? player)
    {
        // A null player is not local. Without a local Steam player, the player counts as local
        // only when there is no lobby either. Otherwise a match needs the same native pointer or
        // an equal Steam ID, and the non-zero check keeps two unset IDs from matching.
        if (player == null)
            return false;
        bnl? local = Steam_Manager.Steam_Player;
        if (local == null)
            return Steam_Manager.Lobby == null;
        return player.Pointer == local!.Pointer ||
            (local.steam_ID.m_SteamID != 0 &&
                player.steam_ID.m_SteamID == local.steam_ID.m_SteamID);
    }

    private static string? Denial(Ride_Login login, string? name)
    {
        // The checks run in order and the first failing one is returned; a null name means a root
        // was found but the catalog could not resolve it.
        if (name == null)
            return "Für dieses Fahrgeschäft gibt es keinen Kaufplatz.";
        if (!RideOwnershipManager.IsOwned(name))
        {
            // Kasse und Token-Sammelstand bleiben auch ohne Besitz nutzbar.
            if (IsEntryJob(login.TryCast<Ride_Job>()))
                return null;
            return $"{name} gehört dir noch nicht. Kauf vor Ort über Strg+Q.";
        }
        if (!ConstructionManager.IsOperational(name))
            return name + " befindet sich noch im Aufbau.";
        if (RideInspectionManager.IsClosed(name))
            return name + " ist durch den TÜV gesperrt.";
        // A condition of zero or below counts as broken.
        if (RideOperatingCostManager.GetCondition(name) <= decimal.Zero)
            return name + " ist defekt.";
        return null;
    }

    /// <summary>
    /// Kasse und Token-Sammelstand sind normale Eintrittszugänge.
    /// </summary>
    private static bool IsEntryJob(Ride_Job? job)
    {
        // An unowned job is an entry job if it is a cashier or if its KI_Employee is a
        // Collect_Stand_Token_Employee.
        if (!job)
            return false;
        if (job!.Is_Cashier)
            return true;
        return job.KI_Employee &&
            job.KI_Employee.TryCast<Collect_Stand_Token_Employee>() != null;
    }

    internal static string? ResolveName(Component component)
    {
        if (!component)
            return null;
        Ride_Rights_Controller? controller = component.TryCast<Ride_Rights_Controller>();
        // The component's own root is tried first; for a controller, the root of its
        // Ride_Controller is the fallback.
        Transform? source = OriginalRoot(component) ??
            (controller ? OriginalRoot(controller!.Ride_Controller) : null);
        if (source && RidePriceCatalog.TryResolve(source!.name, out string? name, out _))
            return name;
        Ride_Job? job = component.TryCast<Ride_Job>();
        // Last resort: the job's Ride_Name text is looked up in the same catalog.
        if (job && !string.IsNullOrWhiteSpace(job!.Ride_Name) &&
            RidePriceCatalog.TryResolve(job.Ride_Name, out name, out _))
        {
            return name;
        }
        return null;
    }

    private static bool HasOriginalRoot(Ride_Login login)
    {
        if (OriginalRoot(login))
            return true;
        Ride_Rights_Controller? controller = login.TryCast<Ride_Rights_Controller>();
        return controller && OriginalRoot(controller!.Ride_Controller);
    }

    /// <summary>Root-Ride oder Stall-Stage.</summary>
    private static Transform? OriginalRoot(Component component)
    {
        if (!component)
            return null;
        // Walks upward from the component's own transform and stops at the scene root. It returns
        // the first transform that sits directly under "---Ride---", or a transform named "Stage"
        // directly under "---Stalls---".
        for (Transform? current = component.transform; current && current!.parent;
             current = current.parent)
        {
            string parent = current.parent!.name;
            if (parent == "---Ride---" ||
                (parent == "---Stalls---" &&
                    current.name == "Stage"))
            {
                return current;
            }
        }
        return null;
    }

    private sealed class Entry
    {
        internal Ride_Login? Login;
        internal Button? Button;
        internal string? RideName;
        internal bool Blocked;
        internal bool OriginalInteractable;
    }
}
