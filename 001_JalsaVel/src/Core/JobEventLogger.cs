using System;
using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using UnityEngine;

namespace JalsaVel.Core;

/// <summary>
/// Follows the local player's job logins (ride control, cashier and staff posts of the game's
/// Ride_Rights_Manager) twice a second and logs each login and logout. The counts per job kind
/// are printed once at quit.
/// </summary>
internal static class JobEventLogger
{
    private const string Prefix = "[Jobs]";

    /// <summary>
    /// The logins the local player held at the last check, keyed by instance ID, with their label.
    /// </summary>
    private static readonly Dictionary<int, string> Held = new();
    private static readonly SortedDictionary<string, int> Counts = new(StringComparer.Ordinal);
    private static float nextCheck;

    internal static void Initialize()
    {
        Held.Clear();
        Counts.Clear();
        nextCheck = 0f;
    }

    /// <summary>
    /// A scene change drops the held logins without counting them as logouts.
    /// </summary>
    internal static void OnSceneLoaded(string sceneName)
    {
        Held.Clear();
        nextCheck = 0f;
    }

    internal static void Update()
    {
        float now = Time.unscaledTime;
        if (now < nextCheck)
            return;
        nextCheck = now + 0.5f;
        try
        {
            Ride_Rights_Manager? manager = Ride_Rights_Manager.Instance;
            var seen = new HashSet<int>();
            if (manager && manager!.ride_Logins != null)
            {
                foreach (Ride_Login login in manager.ride_Logins)
                {
                    if (!login || !RideLoginLockManager.IsLocal(login.Current_Player))
                        continue;
                    int id = login.GetInstanceID();
                    seen.Add(id);
                    if (Held.ContainsKey(id))
                        continue;
                    Ride_Job? job = login.TryCast<Ride_Job>();
                    string kind = job ? (job!.Is_Cashier ? "Kasse" : "Mitarbeiter") : "Bedienung";
                    string label = kind + " " + (RideLoginLockManager.ResolveName(login) ?? login.name);
                    Held[id] = label;
                    Count("Anmeldung " + kind);
                    ModLog.Debug($"{Prefix} Angemeldet: {label}");
                }
            }
            foreach (int id in Held.Keys.Where(id => !seen.Contains(id)).ToList())
            {
                Count("Abmeldung");
                ModLog.Debug($"{Prefix} Abgemeldet: {Held[id]}");
                Held.Remove(id);
            }
        }
        catch (Exception ex)
        {
            ModLog.Warning($"{Prefix} Prüfung fehlgeschlagen: {ex.GetBaseException().Message}");
        }
    }

    internal static void PrintSummary()
    {
        string counts = Counts.Count == 0 ? "keine" : string.Join(", ", Counts.Select(x => $"{x.Key}: {x.Value}"));
        ModLog.Debug($"{Prefix} Zusammenfassung · {counts}");
    }

    private static void Count(string key) => Counts[key] = Counts.GetValueOrDefault(key) + 1;
}
