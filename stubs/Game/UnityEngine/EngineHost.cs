// Stand-in for the game's engine (Unity): the frame, scene, input and GUI hooks through which the start plays the engine's part.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>One control that the last Repaint pass drew: its kind (Label, Button, Box, TextField, …), its
    /// screen rect (top-left origin, after GUI.matrix, groups and scroll views) and its text.</summary>
    internal readonly record struct DrawnControl(string Kind, Rect ScreenRect, string Text);

    /// <summary>What the start calls, in this order each frame: BeginFrame, the mod's OnUpdate, the coroutines,
    /// OnLateUpdate, RunGui(OnGUI), EndFrame. Input queued between frames reaches the next frame.</summary>
    internal static partial class EngineHost
    {
        /// <summary>Unloads the active scene and makes a new one of that name active.</summary>
        internal static Scene LoadScene(string name) => SceneManager.Load(name);

        internal static void BeginFrame(float seconds)
        {
            Time.Advance(seconds);
            BeginInputFrame();
        }

        internal static void EndFrame()
        {
            Object.ProcessPendingDestroys();
            EndInputFrame();
        }

        /// <summary>Applies this frame's queued input to the Input System devices (pressed this frame, released
        /// this frame, held keys, mouse position and buttons, scroll).</summary>
        static partial void BeginInputFrame();

        /// <summary>Clears the per-frame input state and the queued events.</summary>
        static partial void EndInputFrame();
    }
}
