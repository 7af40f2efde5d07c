/*
 * Measures frame times in a single scene and logs a summary every 60 seconds. Begin is called at
 * frame start and End after the mod's own update. The gap between two Begin calls is the frame
 * time, and the Begin-to-End span is the mod's share, which is recorded at the next Begin. Frames
 * of 50 ms or more count as slow, and full (generation 2) garbage collections are counted since
 * the last reset.
 */
namespace JalsaVel.Core;
internal static class FrameTiming
{
    private static bool active;
    private static long started, reportAt, peakFrame, peakOwn, ownAtPeak, previousOwn;
    private static int frames, slow, gen2;
    /// <summary>
    /// Reports the previous scene's figures first, and zeroes started so the first frame of the new
    /// scene is not timed against the old one.
    /// </summary>
    internal static void Scene(string scene) { if (active) Report(); active = scene == "Altwalder_Kirmes 2"; long now = System.Diagnostics.Stopwatch.GetTimestamp(); started = previousOwn = 0L; Reset(now); }
    internal static void Begin() { if (!active) return; long now = System.Diagnostics.Stopwatch.GetTimestamp(); if (started != 0L) { long total = now - started; frames++; if (total >= System.Diagnostics.Stopwatch.Frequency / 20L) slow++; if (total > peakFrame) { peakFrame = total; ownAtPeak = previousOwn; } peakOwn = System.Math.Max(peakOwn, previousOwn); } started = now; if (now >= reportAt) { Report(); Reset(now); } }
    internal static void End() { if (active && started != 0L) previousOwn = System.Diagnostics.Stopwatch.GetTimestamp() - started; }
    private static void Reset(long now) { reportAt = now + 60L * System.Diagnostics.Stopwatch.Frequency; frames = slow = 0; peakFrame = peakOwn = 0L; ownAtPeak = 0L; gen2 = System.GC.CollectionCount(2); }
    private static void Report() { if (frames == 0) return; double ms = 1000.0 / System.Diagnostics.Stopwatch.Frequency; MelonLoader.MelonLogger.Msg($"[Bildzeiten] {frames} Frames, davon {slow} ab 50 ms. Längster Abstand {peakFrame * ms:F1} ms, davon Wirtschaftsmodus.OnUpdate {ownAtPeak * ms:F1} ms. Höchstes Wirtschaftsmodus-Update {peakOwn * ms:F1} ms. Vollständige .NET-Speicherbereinigungen: {System.GC.CollectionCount(2) - gen2}."); }
}
