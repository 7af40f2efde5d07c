/*
 * Tracks which peeps stand at the stage while the DJ signal is on, and spreads the work over
 * frames. OnSceneLoaded resets all state and turns scanning on only for two named scenes. Update
 * runs each frame: on a DJ switch-on it finds the stage centre and takes a peep array, then checks
 * up to 48 peeps per frame. A peep counts if it is within 32 units of the centre and a reflected
 * PoI_Name member reads "Stage". When a full pass ends, the set of matching IDs is published to
 * stagePoiKeys, which other code reads through the internal properties.
 */
using System.Reflection;
using Il2Cpp;
using UnityEngine;

namespace JalsaVel.Core;

internal static class StagePeepDiagnostic
{
    private const string Prefix = "[STAGE-PEEP]";
    private const float StageRadius = 32f;
    /// <summary>
    /// Caps the slots checked per frame: 480 cached peeps take 10 frames for one full pass.
    /// </summary>
    private const int PeepsPerFrame = 48;
    /// <summary>
    /// Seconds of unscaled time between summary log lines, which are written only when a pass
    /// completes.
    /// </summary>
    private const float SummaryInterval = 10f;
    private static bool sceneActive;
    private static bool lastDjActive;
    private static Vector3 stageCenter;
    private static bool stageCenterValid;
    /// <summary>
    /// Double buffer: stagePoiKeys holds the last completed pass and nextStagePoiKeys fills during
    /// the running pass, so readers never see half a pass.
    /// </summary>
    private static readonly HashSet<int> stagePoiKeys = new();
    private static readonly HashSet<int> nextStagePoiKeys = new();
    private static Peep[]? cachedPeeps;
    private static int scanIndex;
    private static float nextSummary;
    /// <summary>
    /// With the two member fields below, this caches the PoI_Name lookup, which is redone only when
    /// a peep's runtime type differs from the previous one.
    /// </summary>
    private static Type? cachedRuntimeType;
    private static PropertyInfo? poiNameProperty;
    private static FieldInfo? poiNameField;

    internal static int CurrentStagePoiCount => stagePoiKeys.Count;
    /// <summary>
    /// Returns the live set itself, which is cleared and refilled in place at each completed pass.
    /// </summary>
    internal static IReadOnlyCollection<int> CurrentStagePoiKeys => stagePoiKeys;
    internal static bool HasStageCenter => stageCenterValid;
    internal static Vector3 StageCenter => stageCenter;

    internal static void OnSceneLoaded(string sceneName)
    {
        // Scene names are compared ordinally, ignoring case; any other scene leaves Update doing
        // nothing.
        sceneActive = string.Equals(sceneName, "Game", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(sceneName, "Altwalder_Kirmes 2", StringComparison.OrdinalIgnoreCase);
        lastDjActive = false;
        stageCenterValid = false;
        cachedPeeps = null;
        scanIndex = 0;
        nextSummary = 0f;
        stagePoiKeys.Clear();
        nextStagePoiKeys.Clear();
        // The reflection cache is cleared too, so the lookup is redone for the new scene's peep
        // types.
        cachedRuntimeType = null;
        poiNameProperty = null;
        poiNameField = null;
        if (sceneActive)
        {
            ModLog.Warning("[STAGE-PEEP] 5.0.29 Performance-Scanner aktiv: kein periodischer Vollscan mehr.");
        }
    }

    internal static void Update()
    {
        if (!sceneActive)
        {
            return;
        }

        // Work is keyed to changes of the DJ signal, not its level, so setup and teardown run once
        // per switch.
        bool isDjActive = StageDjManager.IsDjSignalActive;
        if (isDjActive != lastDjActive)
        {
            lastDjActive = isDjActive;
            if (isDjActive)
            {
                EnsureStageCenter();
                CachePeepsOnce();
                scanIndex = 0;
                nextStagePoiKeys.Clear();
                // The first summary is allowed 2 seconds after start, then every SummaryInterval.
                nextSummary = Time.unscaledTime + 2f;
                ModLog.Warning("[STAGE-PEEP] DJ aktiv: inkrementeller Peep-Scan gestartet.");
            }
            else
            {
                // On switch-off the published set is emptied, so CurrentStagePoiCount reads 0
                // while the DJ is off.
                stagePoiKeys.Clear();
                nextStagePoiKeys.Clear();
                scanIndex = 0;
                ModLog.Warning("[STAGE-PEEP] DJ aus: Bühnenbesucher-Scan pausiert.");
            }
        }

        // Without a stage centre nothing is scanned; EnsureStageCenter is retried only at the next
        // off-to-on switch.
        if (!isDjActive || cachedPeeps == null || cachedPeeps.Length == 0 || !stageCenterValid)
        {
            return;
        }

        int processed = 0;
        while (processed < PeepsPerFrame && scanIndex < cachedPeeps.Length)
        {
            // The index and budget advance for null or unreadable slots too, so the 48 limit
            // counts slots, not valid peeps.
            Peep? peep = cachedPeeps[scanIndex++];
            processed++;
            if (peep == null)
            {
                continue;
            }

            Vector3 position;
            try
            {
                position = peep.transform.position;
            }
            catch
            {
                continue;
            }

            // The cheap distance test runs before the reflective name read.
            if (Vector3.Distance(position, stageCenter) > StageRadius)
            {
                continue;
            }

            string poi = ReadPoiName(peep);
            // An empty name from a failed read never matches, so such peeps are not counted.
            if (!string.Equals(poi, "Stage", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            int id;
            try
            {
                // If the instance ID can't be read, the object's hash code is used as the key
                // instead; equal keys collapse in the set.
                id = peep.GetInstanceID();
            }
            catch
            {
                id = ((Il2CppSystem.Object)peep).GetHashCode();
            }

            nextStagePoiKeys.Add(id);
        }

        // Mid-pass, the previously published set stays untouched.
        if (scanIndex < cachedPeeps.Length)
        {
            return;
        }

        // The contents are copied rather than the references swapped, so the object returned by
        // CurrentStagePoiKeys stays the same.
        stagePoiKeys.Clear();
        foreach (int id in nextStagePoiKeys)
        {
            stagePoiKeys.Add(id);
        }

        nextStagePoiKeys.Clear();
        scanIndex = 0;

        // Example: a pass ends at t=12.3 with nextSummary 12, so it logs and the next log is
        // allowed from 22.3.
        if (Time.unscaledTime >= nextSummary)
        {
            nextSummary = Time.unscaledTime + SummaryInterval;
            ModLog.Warning($"{Prefix} DJ_ACTIVE · StagePeeps={stagePoiKeys.Count} · Cache={cachedPeeps.Length}");
        }
    }

    private static void CachePeepsOnce()
    {
        try
        {
            // The array is a snapshot taken at DJ start and is replaced only at the next off-to-on
            // switch; this Unity call can also return inactive objects.
            cachedPeeps = Resources.FindObjectsOfTypeAll<Peep>();
            ModLog.Warning($"{Prefix} Peep-Cache einmalig aufgebaut: {cachedPeeps?.Length ?? 0}.");
        }
        catch (Exception ex)
        {
            // An empty array makes Update return early until the next switch-on.
            cachedPeeps = Array.Empty<Peep>();
            ModLog.Warning($"{Prefix} Peep-Cache fehlgeschlagen: {ex.GetBaseException().Message}");
        }
    }

    private static string ReadPoiName(Peep peep)
    {
        if (peep == null)
        {
            return string.Empty;
        }

        try
        {
            Type runtimeType = peep.GetType();
            // Property and field lookups run only when the runtime type changes.
            if (runtimeType != cachedRuntimeType)
            {
                cachedRuntimeType = runtimeType;
                poiNameProperty = null;
                poiNameField = null;
                foreach (PropertyInfo property in runtimeType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Any readable, non-indexed property matching the name ignoring case is kept;
                    // an exact-case match declared on the runtime type ends the search, otherwise
                    // the last match wins.
                    if (property.GetIndexParameters().Length == 0 && property.CanRead && string.Equals(property.Name, "PoI_Name", StringComparison.OrdinalIgnoreCase))
                    {
                        poiNameProperty = property;
                        if (string.Equals(property.Name, "PoI_Name", StringComparison.Ordinal)
                            && property.DeclaringType == runtimeType)
                        {
                            break;
                        }
                    }
                }

                // Fields are searched only when no property matched, with the same preference
                // rule.
                if (poiNameProperty == null)
                {
                    foreach (FieldInfo field in runtimeType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (string.Equals(field.Name, "PoI_Name", StringComparison.OrdinalIgnoreCase))
                        {
                            poiNameField = field;
                            if (string.Equals(field.Name, "PoI_Name", StringComparison.Ordinal)
                                && field.DeclaringType == runtimeType)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // A property is read in preference to a field; with neither, the result is an empty
            // string.
            object? value = poiNameProperty != null
                ? poiNameProperty.GetValue(peep)
                : poiNameField != null
                    ? poiNameField.GetValue(peep)
                    : null;
            return value?.ToString() ?? string.Empty;
        }
        catch
        {
            // Any failure in lookup or read yields an empty string, so the peep is not counted.
            return string.Empty;
        }
    }

    private static void EnsureStageCenter()
    {
        if (stageCenterValid)
        {
            return;
        }

        try
        {
            // Takes the first transform named "Stage" whose hierarchy path contains
            // "---Stalls---/Stage"; later matches are ignored.
            foreach (Transform transform in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (transform == null || !string.Equals(transform.name, "Stage", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string path = BuildPath(transform);
                if (path.IndexOf("---Stalls---/Stage", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    stageCenter = transform.position;
                    stageCenterValid = true;
                    ModLog.Warning($"{Prefix} Bühnenzentrum einmalig gefunden: ({stageCenter.x:0.00},{stageCenter.y:0.00},{stageCenter.z:0.00})");
                    break;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a slash-separated path up from the transform: a Stage under ---Stalls--- under Level
    /// gives "Level/---Stalls---/Stage". At most 50 ancestors are added.
    /// </summary>
    private static string BuildPath(Transform transform)
    {
        if (transform == null)
        {
            return string.Empty;
        }

        string result = transform.name ?? string.Empty;
        Transform? parent = transform.parent;
        int guard = 0;
        while (parent != null && guard++ < 50)
        {
            result = (parent.name ?? string.Empty) + "/" + result;
            parent = parent.parent;
        }

        return result;
    }
}
