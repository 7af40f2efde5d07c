using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using UnityEngine;
using JalsaVel.UI;

namespace JalsaVel.Core;

/// <summary>
/// Follows the local player's job logins (ride control, cashier and staff posts of the game's
/// Ride_Rights_Manager) twice a second and logs each login and logout. The counts per job kind
/// are printed once at quit. The player's own chip hand-ins (On_Clicked, not the AI's KI_Clicked)
/// at rides he does not own pay the chip value while "Chip-Auszahlungen" is on.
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
        try
        {
            new Harmony("JalsaVel.JobEventLogger").Patch(
                AccessTools.DeclaredMethod(typeof(Token_Controller), nameof(Token_Controller.On_Clicked), [typeof(Ride_Token)]),
                new HarmonyMethod(typeof(JobEventLogger), nameof(ChipPrefix)), new HarmonyMethod(typeof(JobEventLogger), nameof(ChipPostfix)));
        }
        catch (Exception ex)
        {
            ModLog.Warning($"{Prefix} Chip-Auszahlung nicht geladen: {ex.GetBaseException().Message}");
        }
    }

    private static void ChipPrefix(Token_Controller __instance, Ride_Token __0, out (int Count, bool Clickable) __state) =>
        __state = (__instance.Collected_Tokens, __instance.Clickable_Tokens?.Contains(__0) == true);

    /// <summary>
    /// Pays only for a visitor's chip that the click collected (a higher count, or the chip left
    /// the clickable list, as NativeRideOperations counts it), with the same authority as the ride
    /// income (single player or lobby owner).
    /// </summary>
    private static void ChipPostfix(Token_Controller __instance, Ride_Token __0, (int Count, bool Clickable) __state)
    {
        bool collected = __instance.Collected_Tokens > __state.Count || (__state.Clickable && __instance.Clickable_Tokens?.Contains(__0) == false);
        if (!collected || !__0 || !__0.peep || !ModSettings.Current.EnableChipRewards
            || !NativeRideOperations.HasAuthority || NativeRideOperations.IsBusinessTokenController(__instance))
            return;
        var credited = MoneyManager.AddMoney(OnlineManager.EffectiveChipValueEur, "Besucherchip", RideLoginLockManager.ResolveName(__instance) ?? __instance.name, nameof(ChipPostfix));
        if (credited > 0m)
        {
            EconomyStatistics.RecordIncome(IncomeKind.VisitorChip, credited);
            Count("Chip-Auszahlung");
            Hud.ShowMessage($"Besucherchip abgegeben: +{credited:N2} €", 3f);
        }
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
