// Stand-in for the game's engine (Unity): the yield instructions of coroutines, which the loader's MelonCoroutines steps.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds) => Seconds = seconds;

        /// <summary>Game time to wait.</summary>
        internal float Seconds { get; }
    }

    /// <summary>Resumes after the frame's OnGUI passes.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}
