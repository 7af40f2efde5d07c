/*
 * Collects every Transform in the loaded scenes, including inactive ones, and writes a read-only
 * text report about them into the mod directory. ScanNow first picks candidate objects whose
 * hierarchy path or name contains a CandidateTerms entry and lifts each one to a shared root with
 * FindUsefulRoot. It also separately gathers every object whose path contains a RelevantTerms
 * entry. Both lists are sorted by the slash-separated path from BuildPath. Each root is written
 * with up to 500 descendants, followed by up to 1000 relevant objects, each with its component
 * type names. Failures are caught and returned through ScanResult instead of being thrown.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

using System.Text;

namespace JalsaVel.Core;

/// <summary>
/// Untersucht die aktiv geladene Hauptspiel-Szene und speichert eine detaillierte
/// Objekt-/Komponenten-Datei im Mod-Ordner. Der Scanner liest ausschließlich und
/// verändert keine Spiel- oder Mod-Objekte.
/// </summary>
internal static class RideSceneScanner
{
    private const string Prefix = "[RideScanner]";

    /// <summary>
    /// Erwartete Namen der Zielattraktion. Alle Treffer bleiben
    /// zusätzlich einzeln einsehbar.
    /// </summary>
    private static readonly string[] CandidateTerms =
    {
        "crazy",
        "manege",
        "manège",
        "funhouse",
        "fun_house",
        "fun house",
        "lauf",
        "walkthrough",
        "walk through"
    };

    /// <summary>
    /// Für die Operator-/Login-Inspektion werden nicht nur die
    /// direkten Kandidaten, sondern der gesamte operator-/control-relevante
    /// Teilgraph gespeichert. Dadurch können auch Ticketkasse, Eingang/Ausgang
    /// und Kontrollobjekte innerhalb der Spielszene untersucht werden.
    /// </summary>
    private static readonly string[] RelevantTerms =
    {
        "seat_pos",
        "operator",
        "ride_right",
        "rights_controller",
        "login",
        "control",
        "controle",
        "cash",
        "kasse",
        "ticket",
        "entrance",
        "entry",
        "exit",
        "gate",
        "turnstile",
        "counter"
    };

    /// <summary>
    /// Outcome of one scan. On failure only Success (false) and Message are set, so FilePath stays
    /// empty and both counts stay 0.
    /// </summary>
    internal sealed class ScanResult
    {
        internal bool Success { get; init; }
        internal string FilePath { get; init; } = string.Empty;
        /// <summary>
        /// Counts distinct roots after FindUsefulRoot, not raw matches, so three matched children
        /// of one attraction count once.
        /// </summary>
        internal int CandidateCount { get; init; }
        internal int RelevantObjectCount { get; init; }
        internal string Message { get; init; } = string.Empty;
    }

    internal static ScanResult ScanNow()
    {
        try
        {
            // The true argument includes inactive objects, so disabled parts of an attraction are
            // reported too.
            var allTransforms = UnityEngine.Object.FindObjectsOfType<Transform>(true);
            var scene = SceneManager.GetActiveScene();
            // The timestamp has one-second resolution, so two scans in the same second use the
            // same file name and the later one overwrites the earlier.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var path = Path.Combine(ModPaths.DirectoryPath, $"RideScanner_{stamp}.txt");

            // The test runs on the full path, so every descendant of a matching object matches as
            // well; for example, Crazy_Manege/Model/Door is a hit through its ancestor.
            var matches = allTransforms
                .Where(IsSceneObject)
                .Where(t => ContainsAny(BuildPath(t), CandidateTerms) || ContainsAny(t.name, CandidateTerms))
                .Distinct()
                .OrderBy(BuildPath, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The set collapses matches that lead to the same root, so each attraction is written
            // only once.
            var rootSet = new HashSet<Transform>();
            foreach (var match in matches)
            {
                rootSet.Add(FindUsefulRoot(match));
            }

            // Because the test uses the full path, the whole subtree below an object named, for
            // example, Operator is collected, not just that object.
            var relevantObjects = allTransforms
                .Where(IsSceneObject)
                .Where(valueTransform => ContainsAny(BuildPath(valueTransform), RelevantTerms))
                .OrderBy(BuildPath, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var report = new StringBuilder();
            report.AppendLine("Wirtschaftsmodus Galrinia – Ride-/Laufgeschäft-Scanner");
            report.AppendLine("====================================================");
            report.AppendLine($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            report.AppendLine($"Aktive Szene: {scene.name} (BuildIndex {scene.buildIndex})");
            report.AppendLine($"Transform-Objekte insgesamt: {allTransforms.Length}");
            report.AppendLine($"Kandidaten-Treffer: {matches.Count}");
            report.AppendLine($"Kandidaten-Wurzeln: {rootSet.Count}");
            report.AppendLine();
            report.AppendLine("Gesuchte Namen: Crazy_Manege / FunHouse");
            report.AppendLine();

            if (rootSet.Count == 0)
            {
                report.AppendLine("KEINE DIREKTEN KANDIDATEN GEFUNDEN.");
                report.AppendLine("Bitte den Abschnitt 'Relevante Operator-/Login-/Control-Objekte' prüfen.");
                report.AppendLine();
            }

            var rootIndex = 0;
            foreach (var root in rootSet.OrderBy(BuildPath, StringComparer.OrdinalIgnoreCase))
            {
                rootIndex++;
                report.AppendLine($"KANDIDAT {rootIndex}");
                report.AppendLine(new string('-', 72));
                report.AppendLine($"Root-Name: {root.name}");
                report.AppendLine($"Root-Pfad: {BuildPath(root)}");
                report.AppendLine($"Aktiv: {root.gameObject.activeInHierarchy}");
                AppendComponents(report, root, "Root-Komponenten");

                report.AppendLine("Nachkommen (relevante Namen zuerst):");
                // The true argument includes inactive descendants, and the result also contains
                // the root itself.
                var rootChildren = root.GetComponentsInChildren<Transform>(true);
                // Sorting the boolean in descending order puts children whose own name holds a
                // relevant term first, so they survive the 500-entry cut.
                foreach (var child in rootChildren
                    .OrderByDescending(t => ContainsAny(t.name, RelevantTerms))
                    .ThenBy(BuildPath, StringComparer.OrdinalIgnoreCase)
                    .Take(500))
                {
                    var childPath = BuildPath(child);
                    // The star marks children that are relevant by name or lie under a
                    // candidate-named object; only marked children get a component list, which
                    // keeps the report shorter.
                    var marker = ContainsAny(child.name, RelevantTerms) || ContainsAny(childPath, CandidateTerms) ? "*" : " ";
                    report.AppendLine($"{marker} {childPath}");
                    if (marker == "*")
                    {
                        AppendComponents(report, child, "  Komponenten");
                    }
                }

                if (rootChildren.Length > 500)
                {
                    report.AppendLine($"... {rootChildren.Length - 500} weitere Nachkommen ausgelassen");
                }

                report.AppendLine();
            }

            report.AppendLine("RELEVANTE OPERATOR-/LOGIN-/CONTROL-OBJEKTE DER GESAMTEN SZENE");
            report.AppendLine("============================================================");
            // Caps the scene-wide section at 1000 entries; the remainder is only counted below.
            foreach (var value in relevantObjects.Take(1000))
            {
                report.AppendLine(BuildPath(value));
                AppendComponents(report, value, "  Komponenten");
            }
            if (relevantObjects.Count > 1000)
            {
                report.AppendLine($"... {relevantObjects.Count - 1000} weitere Treffer ausgelassen");
            }

            // UTF8Encoding(false) writes the file without a byte order mark, and File.WriteAllText
            // replaces an existing file of the same name.
            File.WriteAllText(path, report.ToString(), new System.Text.UTF8Encoding(false));
            ModLog.Debug($"{Prefix} Scan abgeschlossen: {path}");

            // Message distinguishes a scan that found roots from one that only saved the
            // relevant-object section.
            return new ScanResult
            {
                Success = true,
                FilePath = path,
                CandidateCount = rootSet.Count,
                RelevantObjectCount = relevantObjects.Count,
                Message = rootSet.Count > 0
                    ? $"{rootSet.Count} Kandidat(en) gefunden"
                    : "Keine direkten Kandidaten; allgemeine Kontrollpfade wurden gespeichert"
            };
        }
        catch (Exception ex)
        {
            // Any exception, including a failed file write, ends the scan here and the built
            // report is discarded.
            ModLog.Error($"{Prefix} Scan fehlgeschlagen: {ex}");
            return new ScanResult
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    private static bool IsSceneObject(Transform transform)
    {
        // Unity's overloaded == treats destroyed objects as null. An invalid scene marks objects
        // outside any loaded scene, such as prefab assets, which are skipped.
        if (transform == null || transform.gameObject == null) return false;
        try
        {
            return transform.gameObject.scene.IsValid();
        }
        catch
        {
            // A throwing access counts as "not a scene object", so one bad entry does not abort
            // the filtering.
            return false;
        }
    }

    /// <summary>
    /// Geht vom getroffenen Objekt nach oben, solange noch typische Attraktions-/Bereichsordner
    /// vorhanden sind, und wählt den obersten sinnvollen Root.
    /// </summary>
    private static Transform FindUsefulRoot(Transform transform)
    {
        // Walks upward and remembers in best the highest ancestor whose name holds a candidate
        // term. It stops before a parent whose name starts with --- or contains ride or stall.
        // Example: starting at Door in Rides/Crazy_Manege/Model/Door, Model is passed,
        // Crazy_Manege becomes best, and the parent Rides stops the walk, giving Crazy_Manege. If
        // no name qualifies, the matched object itself is returned.
        var current = transform;
        var best = transform;
        while (current != null)
        {
            var name = current.name ?? string.Empty;
            if (ContainsAny(name, CandidateTerms))
            {
                best = current;
            }

            // Reaching the top of the hierarchy ends the walk with the best ancestor found so far.
            if (current.parent == null) break;

            var parentName = current.parent.name ?? string.Empty;
            // The stopping parent itself is never chosen, so grouping folders stay out of the
            // root.
            if (parentName.StartsWith("---", StringComparison.Ordinal) ||
                parentName.IndexOf("ride", StringComparison.OrdinalIgnoreCase) >= 0 ||
                parentName.IndexOf("stall", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return best;
            }

            current = current.parent;
        }
        return best;
    }

    private static bool ContainsAny(string value, IEnumerable<string> terms)
    {
        // Null, empty or whitespace-only values never match.
        if (string.IsNullOrWhiteSpace(value)) return false;
        foreach (var term in terms)
        {
            // The ordinal comparison ignores case but not accents, so manege and manège need
            // separate entries.
            if (value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    private static string BuildPath(Transform transform)
    {
        if (transform == null) return "<null>";

        // The stack reverses the upward walk so the path reads root first, for example
        // Rides/Crazy_Manege/Door.
        var parts = new Stack<string>();
        var current = transform;
        var guard = 0;
        // The guard limits the walk to 128 levels; a deeper object shows only its nearest 128
        // names.
        while (current != null && guard++ < 128)
        {
            parts.Push(current.name ?? "<ohne Name>");
            current = current.parent;
        }
        return string.Join("/", parts);
    }

    private static void AppendComponents(StringBuilder report, Transform transform, string heading)
    {
        try
        {
            var components = transform.gameObject.GetComponents<Component>();
            // Null entries are skipped, and Distinct lists a repeated type once, so two
            // BoxCollider components appear as one name.
            var names = components == null || components.Length == 0
                ? "<keine>"
                : string.Join(", ", components
                    .Where(c => c != null)
                    .Select(c => c.GetType().FullName)
                    .Distinct());
            report.AppendLine($"{heading}: {names}");
        }
        catch (Exception ex)
        {
            // A failure is written into the report line instead of being thrown, so one unreadable
            // object does not stop the whole scan.
            report.AppendLine($"{heading}: <nicht lesbar: {ex.Message}>");
        }
    }
}
