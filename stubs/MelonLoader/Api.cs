// Stand-in for the mod loader (MelonLoader): the API the mod calls (MelonMod, the Melon attributes, MelonLogger, MelonCoroutines).
using System.Collections;
using UnityEngine;

namespace MelonLoader
{
    /// <summary>A mod: the start creates one instance and calls these in the game's order.</summary>
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
        public virtual void OnDeinitializeMelon() { }
    }

    /// <summary>Names the mod class of an assembly; the start finds the mod through it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
            DownloadLink = downloadLink;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }

    /// <summary>Names the game a mod is made for (null: any).</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null)
        {
            Developer = developer;
            Name = name;
        }

        public string Developer { get; }
        public string Name { get; }
    }

    /// <summary>Writes the mod's log lines to stdout, tagged with the mod's name and (but for Msg) the level.</summary>
    public static class MelonLogger
    {
        /// <summary>The loaded mod's name (MelonInfo), set by the start.</summary>
        internal static string Source = "MelonLoader";

        public static void Msg(string txt) => Write(null, txt);
        public static void Warning(string txt) => Write("Warning", txt);
        public static void Error(string txt) => Write("Error", txt);

        internal static void Write(string level, string txt)
        {
            lock (Console.Out)
                Console.WriteLine(level is null ? $"[{Source}] {txt}" : $"[{Source}] [{level}] {txt}");
        }
    }

    /// <summary>Coroutines run by the start once a frame after OnUpdate: null waits a frame, WaitForSeconds waits
    /// game time, WaitForEndOfFrame resumes after the frame's OnGUI, a nested IEnumerator runs to its end first.</summary>
    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new();
            public float ResumeAt;
            public bool AtEndOfFrame;
            public int SteppedFrame;
        }

        private static readonly List<Routine> Running = new();

        /// <summary>Runs the routine up to its first yield now and returns a token for Stop.</summary>
        public static object Start(IEnumerator routine)
        {
            var run = new Routine();
            run.Stack.Push(routine);
            Running.Add(run);
            Advance(run);
            return run;
        }

        public static void Stop(object coroutineToken)
        {
            if (coroutineToken is Routine run)
                Running.Remove(run);
        }

        /// <summary>The frame's step, after OnUpdate: every routine not yet stepped this frame that waits for a frame
        /// or whose time is up.</summary>
        internal static void Process()
        {
            foreach (var run in Running.Where(r => !r.AtEndOfFrame && r.SteppedFrame != Time.frameCount && r.ResumeAt <= Time.time).ToList())
                Advance(run);
        }

        /// <summary>After the frame's OnGUI: every routine that waits for the end of the frame.</summary>
        internal static void ProcessEndOfFrame()
        {
            foreach (var run in Running.Where(r => r.AtEndOfFrame).ToList())
            {
                run.AtEndOfFrame = false;
                Advance(run);
            }
        }

        private static void Advance(Routine run)
        {
            if (!Running.Contains(run))
                return;
            run.ResumeAt = 0f;
            run.SteppedFrame = Time.frameCount;
            try
            {
                while (run.Stack.Count > 0)
                {
                    var top = run.Stack.Peek();
                    if (!top.MoveNext())
                    {
                        run.Stack.Pop();
                        continue;
                    }
                    switch (top.Current)
                    {
                        case IEnumerator nested:
                            run.Stack.Push(nested);
                            continue;
                        case WaitForSeconds wait:
                            run.ResumeAt = Time.time + wait.Seconds;
                            break;
                        case WaitForEndOfFrame:
                            run.AtEndOfFrame = true;
                            break;
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Write("ERROR", "Coroutine: " + ex);
            }
            Running.Remove(run);
        }
    }
}
