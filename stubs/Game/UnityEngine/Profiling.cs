// Stand-in for the game's engine (Unity): the profiler namespace, which the mod imports; nothing is measured.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
    }
}
