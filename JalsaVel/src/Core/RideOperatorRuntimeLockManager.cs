/*
 * Makes the game's own ride-job AI stay off for owned rides that lack an operator, and puts back
 * the game's AI setting when a ride is no longer owned. Initialize installs a Harmony prefix on
 * the AI_On setter. OnSceneLoaded resets all state and, only in the fair scene, schedules one scan
 * eight seconds later. Update runs that scan and then ApplyAll, and RefreshNow reapplies the rules
 * on demand. ApplyAll, the prefix and the HUD warning share the cached job list, the ride-name
 * cache, the stored original AI values and the set of rides already warned.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using JalsaVel.UI;

namespace JalsaVel.Core
{
    internal static class RideOperatorRuntimeLockManager
    {
        private const string Prefix = "[RideOperatorJobGate]";
        /// <summary>
        /// Compared ordinally, so the scene name must match exactly, including case.
        /// </summary>
        private const string TargetScene = "Altwalder_Kirmes 2";
        /// <summary>
        /// Filled only by ScanJobsOnce, and only with jobs whose ride name could be resolved.
        /// </summary>
        private static readonly List<Ride_Job> Jobs = new List<Ride_Job>();
        /// <summary>
        /// Keyed by instance ID. Failed lookups are cached as an empty string, so they are not
        /// retried until the cache is cleared.
        /// </summary>
        private static readonly Dictionary<int, string> JobRideCache = new Dictionary<int, string>();
        /// <summary>
        /// Holds the AI_On value seen on a job's first owned pass, so it can be put back once
        /// ownership ends.
        /// </summary>
        private static readonly Dictionary<int, bool> OriginalAi = new Dictionary<int, bool>();
        /// <summary>
        /// Ride names that were already warned, compared case-insensitively, so each warning
        /// appears once until the entry is removed.
        /// </summary>
        private static readonly HashSet<string> HudShown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool initialized;
        private static bool sceneActive;
        private static bool scanPending;
        private static float scanAt;
        /// <summary>
        /// The flag is set before the try, so a failed patch is not attempted again. Without the
        /// hook, only ApplyAll's direct writes enforce the state.
        /// </summary>
        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            try
            {
                var setter = AccessTools.PropertySetter(typeof(Ride_Job), "AI_On");
                var prefix = AccessTools.Method(typeof(RideOperatorRuntimeLockManager), nameof(SetAiOnPrefix));
                if (setter != null && prefix != null) { new HarmonyLib.Harmony("JalsaVel.RideOperatorJobGate").Patch(setter, prefix: new HarmonyMethod(prefix)); ModLog.Debug($"{Prefix} Ride_Job.AI_On-Hook installiert."); }
                else ModLog.Warning($"{Prefix} Ride_Job.AI_On-Setter nicht gefunden; direkte Zustandssetzung bleibt aktiv.");
            }
            catch (Exception ex) { ModLog.Error($"{Prefix} Hook konnte nicht installiert werden: {ex}"); }
        }
        /// <summary>
        /// Every scene load clears all state, including loads of other scenes. Unscaled time is
        /// used so that pausing does not delay the scan.
        /// </summary>
        internal static void OnSceneLoaded(string sceneName)
        {
            sceneActive = string.Equals(sceneName, TargetScene, StringComparison.Ordinal);
            OriginalAi.Clear(); Jobs.Clear(); JobRideCache.Clear(); HudShown.Clear();
            scanPending = sceneActive; scanAt = sceneActive ? Time.unscaledTime + 8f : 0f;
            if (sceneActive) ModLog.Debug($"{Prefix} Kirmes-Szene erkannt. Einmalige Ride_Job-Suche in 8 Sekunden.");
        }
        /// <summary>
        /// Expected to run every frame. The scan runs once per scene load, and after that the state
        /// is only reapplied through RefreshNow.
        /// </summary>
        internal static void Update()
        {
            if (!sceneActive || !scanPending || Time.unscaledTime < scanAt) return;
            scanPending = false;
            ScanJobsOnce();
            ApplyAll();
        }
        /// <summary>
        /// Clearing HudShown lets warnings appear again. The scan runs here only if no jobs are
        /// cached yet, and nothing happens outside the fair scene.
        /// </summary>
        internal static void RefreshNow()
        {
            HudShown.Clear();
            if (sceneActive) { if (Jobs.Count == 0) ScanJobsOnce(); ApplyAll(); }
        }
        private static void ScanJobsOnce()
        {
            Jobs.Clear();
            JobRideCache.Clear();
            try
            {
                // Passing true also returns components on inactive objects.
                var all = GameObject.FindObjectsOfType<Ride_Job>(true);
                foreach (var job in all)
                {
                    if (job == null) continue;
                    var rideName = ResolveRideName(job);
                    if (!string.IsNullOrWhiteSpace(rideName)) { Jobs.Add(job); ModLog.Debug($"{Prefix} Ride_Job zugeordnet: {rideName} <- {BuildPath(job.transform)}"); }
                }
                ModLog.Debug($"{Prefix} Einmalige Suche abgeschlossen: {all.Length} Ride_Job-Komponenten, {Jobs.Count} zugeordnet.");
            }
            catch (Exception ex) { ModLog.Error($"{Prefix} Ride_Job-Suche fehlgeschlagen: {ex}"); }
        }
        private static void ApplyAll()
        {
            // The loop runs backwards so that RemoveAt does not skip the next job. Destroyed Unity
            // objects compare equal to null.
            for (var i = Jobs.Count - 1; i >= 0; i--)
            {
                var job = Jobs[i];
                if (job == null) { Jobs.RemoveAt(i); continue; }
                var rideName = ResolveRideName(job);
                if (string.IsNullOrWhiteSpace(rideName)) continue;
                // Remove returns the stored value only once, so the original is restored on the
                // first unowned pass without a current player and later passes leave AI_On alone.
                if (!RideOwnershipManager.IsOwned(rideName)) { if (job.Current_Player == null && OriginalAi.Remove(job.GetInstanceID(), out var originalAi)) ApplyJobState(job, rideName, originalAi, ownershipReleased: true); continue; }
                // TryAdd keeps the first value seen, so the AI value forced on later passes never
                // replaces the original.
                OriginalAi.TryAdd(job.GetInstanceID(), job.AI_On);
                var hasOperator = RideIncomeManager.IsOperational(rideName) && RideEmployeeManager.HasOperator(rideName);
                ApplyJobState(job, rideName, hasOperator, ownershipReleased: false);
            }
        }
        /// <summary>
        /// The write goes through the patched setter. Writing false passes the prefix unchanged,
        /// and writing true is only done when the prefix's own checks allow it.
        /// </summary>
        private static void ApplyJobState(Ride_Job job, string rideName, bool enabled, bool ownershipReleased)
        {
            try
            {
                if (job.AI_On != enabled) job.AI_On = enabled;
                // The warning entry is cleared whenever the AI is on or the ride is released, so a
                // later missing operator warns again.
                if (enabled || ownershipReleased) HudShown.Remove(rideName); else ShowMissingOperatorOnce(rideName);
                var state = ownershipReleased ? "Fahrgeschäft nicht im Besitz – Original-KI wiederhergestellt" : "Mitarbeiter=" + (enabled ? "Ja" : "Nein");
                ModLog.Debug($"{Prefix} Ride={rideName}, AI_On={(enabled ? "EIN" : "AUS")}, KI_Employee={(job.KI_Employee == null ? "<leer>" : job.KI_Employee.enabled ? "EIN" : "AUS")}, {state}");
            }
            catch (Exception ex) { ModLog.Warning($"{Prefix} Zustand für {rideName} konnte nicht gesetzt werden: {ex.Message}"); }
        }
        /// <summary>
        /// Only turns attempts to enable into false. Disabling, calls outside the scene, and calls
        /// for unresolved or unowned rides pass through untouched.
        /// </summary>
        private static void SetAiOnPrefix(Ride_Job __instance, ref bool value)
        {
            if (!sceneActive || __instance == null || !value) return;
            var rideName = ResolveRideName(__instance);
            if (string.IsNullOrWhiteSpace(rideName) || !RideOwnershipManager.IsOwned(rideName)) return;
            if (!RideIncomeManager.IsOperational(rideName) || !RideEmployeeManager.HasOperator(rideName)) { value = false; ShowMissingOperatorOnce(rideName); ModLog.Debug($"{Prefix} Wiedereinschalten blockiert: Ride={rideName}, Mitarbeiter=Nein"); }
        }
        private static string ResolveRideName(Ride_Job job)
        {
            // If reading the instance ID throws, the ID is 0 and the result is not cached.
            int instanceId; try { instanceId = job.GetInstanceID(); } catch { instanceId = 0; }
            if (instanceId != 0 && JobRideCache.TryGetValue(instanceId, out var cached)) return cached;
            // Sources are tried in order: the login lock manager, then the normalized Ride_Name,
            // then a catalog lookup by hierarchy path.
            var rideName = RideLoginLockManager.ResolveName(job) ?? NormalizeRideName(job.Ride_Name);
            if (string.IsNullOrWhiteSpace(rideName) && RidePriceCatalog.TryResolve(BuildPath(job.transform), out var catalogName, out _)) rideName = catalogName;
            if (instanceId != 0) JobRideCache[instanceId] = rideName ?? string.Empty;
            return rideName ?? string.Empty;
        }
        /// <summary>
        /// Keyword checks run in order and the first match wins. For example, "Space Booster" gives
        /// "Rotator", because "space" is tested before "booster". Matching is by substring, so any
        /// name containing "fun" becomes "FunHouse".
        /// </summary>
        private static string NormalizeRideName(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            if (RidePriceCatalog.TryResolve(raw, out var catalogName, out _)) return catalogName;
            var value = raw.Trim();
            if (value.IndexOf("break", StringComparison.OrdinalIgnoreCase) >= 0) return "Break Dance";
            if (value.IndexOf("skyshot", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("explosion", StringComparison.OrdinalIgnoreCase) >= 0) return "Explosion";
            if (value.IndexOf("starlight", StringComparison.OrdinalIgnoreCase) >= 0) return "StarLight";
            if (value.IndexOf("space", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("rotator", StringComparison.OrdinalIgnoreCase) >= 0) return "Rotator";
            if (value.IndexOf("booster", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("turaka", StringComparison.OrdinalIgnoreCase) >= 0) return "Turaka";
            if (value.IndexOf("pinball", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("flipper", StringComparison.OrdinalIgnoreCase) >= 0) return "Pinball";
            if (value.IndexOf("fun", StringComparison.OrdinalIgnoreCase) >= 0) return "FunHouse";
            if (value.IndexOf("riesenrad", StringComparison.OrdinalIgnoreCase) >= 0) return "Riesenrad";
            if (value.IndexOf("stage", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("bühne", StringComparison.OrdinalIgnoreCase) >= 0) return "Bühne";
            return string.Empty;
        }
        private static string BuildPath(Transform? transform)
        {
            // The walk stops after 50 ancestors and puts the root first, so "Seat" under "Ride"
            // gives "Ride/Seat".
            if (transform == null) return string.Empty; var parts = new List<string>(); var current = transform; var count = 0;
            while (current != null && count++ < 50) { parts.Add(current.name ?? "<unnamed>"); current = current.parent; }
            parts.Reverse(); return string.Join("/", parts);
        }
        private static void ShowMissingOperatorOnce(string rideName)
        {
            // Add returns false if the ride is already present, which keeps the message to one per
            // ride. The HUD key includes the ride name, so each ride gets its own entry.
            if (HudShown.Add(rideName)) Hud.ShowCritical("Kein Mitarbeiter", $"{rideName}: Die Spiel-KI ist ausgeschaltet, bis ein Mitarbeiter eingestellt wurde.", 10f, "ride-job-gate-" + rideName);
        }
    }
}
