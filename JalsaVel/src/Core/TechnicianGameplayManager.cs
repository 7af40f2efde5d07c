/*
 * Runs a ride-fault diagnosis game with state saved as JSON. StartCase picks one of five fault
 * templates for a ride and stores it as an open case. Diagnose counts an attempt and closes the
 * case when the chosen action matches. CallTechnician closes it for a payment of 350. Every change
 * is saved immediately; until Load runs, an empty in-memory state is used.
 */
namespace JalsaVel.Core;

internal static class TechnicianGameplayManager
{
    /// <summary>
    /// One open fault on a ride; the template's action, hint and texts are copied in when the case
    /// starts.
    /// </summary>
    internal sealed class Case
    {
        public string RideName { get; set; } = "";
        public string FaultTitle { get; set; } = "";
        public string FaultArea { get; set; } = "";
        public string CorrectAction { get; set; } = "";
        public string Hint { get; set; } = "";
        /// <summary>
        /// Counts every Diagnose call on this case, including the one that solves it.
        /// </summary>
        public int Attempts { get; set; }
        public DateTime CreatedUtc { get; set; }
    }

    private sealed class SaveData
    {
        /// <summary>
        /// Open cases keyed by ride name with the default case-sensitive string comparer, at most
        /// one per ride.
        /// </summary>
        public Dictionary<string, Case> Active { get; set; } = new();
        public int Solved { get; set; }
        public int TechnicianCalls { get; set; }
    }

    private static SaveData state = new();

    /// <summary>
    /// Each Action string is what Diagnose expects, matched ignoring case only.
    /// </summary>
    private static readonly (string Title,string Area,string Action,string Hint)[] Faults =
    {
        ("Sicherheitskreis unterbrochen","Bügelüberwachung","Sensor prüfen","Ein Rückmeldekontakt liefert kein geschlossen-Signal."),
        ("Antrieb startet nicht","Antrieb","Motorschutz prüfen","Die Steuerung gibt frei, aber der Antrieb zieht nicht an."),
        ("Steuerung ohne Freigabe","Steuerung","Steuerung neu starten","Alle Sicherheitssignale sind vorhanden, die Freigabe bleibt jedoch aus."),
        ("Beleuchtung ausgefallen","Elektrik / Beleuchtung","Steckverbindung prüfen","Mehrere Leuchtgruppen sind gleichzeitig dunkel."),
        ("Not-Aus-Kreis meldet offen","Sicherheitskreis","Not-Aus-Kreis prüfen","Mindestens ein Kontakt im Sicherheitskreis ist nicht geschlossen.")
    };

    internal static int Solved => state.Solved;
    internal static int TechnicianCalls => state.TechnicianCalls;

    internal static void Load()
    {
        state = JsonFile.LoadOrCreate(ModPaths.TechnicianGameplayFile, () => new SaveData());
    }

    private static void Save() => JsonFile.Save(ModPaths.TechnicianGameplayFile, state);

    /// <summary>
    /// A null ride name is looked up as the empty string.
    /// </summary>
    internal static Case? GetCase(string rideName) => state.Active.TryGetValue(rideName ?? "", out Case? c) ? c : null;
    internal static bool HasCase(string rideName) => GetCase(rideName) != null;

    internal static Case? StartCase(string rideName)
    {
        if (string.IsNullOrWhiteSpace(rideName))
        {
            return null;
        }

        // Starting again on a ride that already has a case returns it unchanged, without saving.
        if (state.Active.TryGetValue(rideName, out Case? existing))
        {
            return existing;
        }

        // The template index comes from hashing the ride name plus the current UTC hour, then
        // taking it modulo the template count.
        int seed = Math.Abs((rideName + DateTime.UtcNow.ToString("yyyyMMddHH")).GetHashCode());
        var template = Faults[seed % Faults.Length];
        var c = new Case
        {
            RideName = rideName,
            FaultTitle = template.Title,
            FaultArea = template.Area,
            CorrectAction = template.Action,
            Hint = template.Hint,
            CreatedUtc = DateTime.UtcNow
        };
        state.Active[rideName] = c;
        Save();
        return c;
    }

    internal static string Diagnose(string rideName, string action)
    {
        Case? c = GetCase(rideName);
        if (c == null)
        {
            return "Kein aktiver Diagnosefall.";
        }

        // The attempt is counted before the check, so a first-try solve leaves Attempts at 1.
        c.Attempts++;
        if (string.Equals(action, c.CorrectAction, StringComparison.OrdinalIgnoreCase))
        {
            // Removing the case lets a later StartCase create a new one for this ride.
            state.Active.Remove(rideName);
            state.Solved++;
            Save();
            return $"Fehler gefunden und behoben: {c.FaultTitle}.";
        }

        // Saved even on a miss so the higher attempt count persists.
        Save();
        return $"Keine Ursache gefunden. Hinweis: {c.Hint}";
    }

    internal static string CallTechnician(string rideName)
    {
        Case? c = GetCase(rideName);
        if (c == null)
        {
            return "Kein aktiver Diagnosefall.";
        }

        // If the payment fails, the case stays open and nothing is saved.
        if (!MoneyManager.TryPay(350m, "Techniker für " + rideName))
        {
            return "Techniker konnte nicht beauftragt werden.";
        }

        state.Active.Remove(rideName);
        // A technician fix increases TechnicianCalls, not Solved.
        state.TechnicianCalls++;
        Save();
        return $"Techniker hat '{c.FaultTitle}' behoben.";
    }
}
