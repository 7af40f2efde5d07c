using MelonLoader;

namespace JalsaVel.Core;

/// <summary>
/// The mod's log, written through the loader's console. The mode (developer page, "Logmodus
/// wechseln") decides how much is written; errors are always written. It lasts for the session.
/// </summary>
internal static class ModLog
{
    internal enum LogMode
    {
        Debug,
        Warnungen,
        Fehler
    }

    internal static LogMode Mode { get; private set; } = LogMode.Debug;

    /// <summary>
    /// Debug, then Warnungen, then Fehler, then Debug again.
    /// </summary>
    internal static void CycleMode()
    {
        Mode = Mode == LogMode.Fehler ? LogMode.Debug : Mode + 1;
        MelonLogger.Msg("[Log] Logmodus: " + Mode);
    }

    internal static void Debug(string message)
    {
        if (Mode == LogMode.Debug)
            MelonLogger.Msg(message);
    }

    internal static void Warning(string message)
    {
        if (Mode <= LogMode.Warnungen)
            MelonLogger.Warning(message);
    }

    internal static void Error(string message) => MelonLogger.Error(message);
}
