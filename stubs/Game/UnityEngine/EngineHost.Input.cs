// Stand-in for the game's engine (Unity): the start's input and GUI hooks; each key or click reaches the Input System devices and IMGUI's events in the same frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    internal static partial class EngineHost
    {
        private static readonly List<string[]> queuedPresses = new();
        private static readonly List<(string Control, bool Down)> queuedHolds = new();
        private static Vector2? queuedClick;
        private static Vector2? queuedMouseHold;
        private static bool queuedMouseRelease;
        /// <summary>The IMGUI events queued for the next frame, then this frame's.</summary>
        private static readonly List<Event> queuedEvents = new();
        private static readonly List<Event> frameEvents = new();
        /// <summary>Buttons pressed for one frame, released in the next.</summary>
        private static readonly List<ButtonControl> tapped = new();
        private static readonly HashSet<ButtonControl> held = new();
        /// <summary>The mouse point on the screen, top-left origin.</summary>
        private static Vector2 mouse;

        /// <summary>What the last Repaint pass drew, in draw order.</summary>
        internal static IReadOnlyList<DrawnControl> LastScreen => GUI.Drawn;

        /// <summary>Keys (Input System control names) down together for the next frame, released in the frame after.</summary>
        internal static void QueueKeyPress(params string[] controls)
        {
            foreach (var control in controls)
                QueueKeyDown(control);
            queuedPresses.Add(controls);
        }

        /// <summary>A key down from the next frame until ReleaseKey.</summary>
        internal static void HoldKey(string control)
        {
            QueueKeyDown(control);
            queuedHolds.Add((control, true));
        }

        internal static void ReleaseKey(string control)
        {
            _ = Keyboard.current[control];
            queuedHolds.Add((control, false));
        }

        /// <summary>One IMGUI KeyDown per character (no key code) in the next frame.</summary>
        internal static void QueueText(string text)
        {
            foreach (var c in text)
                queuedEvents.Add(new Event { type = EventType.KeyDown, character = c });
        }

        /// <summary>
        /// In the next frame the mouse moves to the point and its left button goes down (up in the frame after), and
        /// IMGUI gets a MouseDown and a MouseUp there.
        /// </summary>
        internal static void QueueClick(Vector2 screenPointTopLeft)
        {
            queuedClick = screenPointTopLeft;
            queuedEvents.Add(new Event { type = EventType.MouseDown, screenMouse = screenPointTopLeft });
            queuedEvents.Add(new Event { type = EventType.MouseUp, screenMouse = screenPointTopLeft });
        }

        /// <summary>From the next frame the left button is down at the point, with IMGUI's MouseDown there, until ReleaseMouse.</summary>
        internal static void HoldMouse(Vector2 screenPointTopLeft)
        {
            queuedMouseHold = screenPointTopLeft;
            queuedEvents.Add(new Event { type = EventType.MouseDown, screenMouse = screenPointTopLeft });
        }

        /// <summary>In the next frame the held left button goes up, with IMGUI's MouseUp where it is.</summary>
        internal static void ReleaseMouse()
        {
            queuedMouseRelease = true;
            queuedEvents.Add(new Event { type = EventType.MouseUp, screenMouse = mouse });
        }

        /// <summary>Runs onGui for Layout, for each input event of this frame, then for Repaint (which LastScreen records).</summary>
        internal static void RunGui(Action onGui)
        {
            try
            {
                RunPass(onGui, new Event { type = EventType.Layout });
                foreach (var e in frameEvents)
                    RunPass(onGui, e);
                RunPass(onGui, new Event { type = EventType.Repaint });
            }
            finally
            {
                Event.current = null;
            }
        }

        private static void RunPass(Action onGui, Event e)
        {
            if (e.type != EventType.MouseDown && e.type != EventType.MouseUp)
                e.screenMouse = mouse;
            GUI.BeginPass(e);
            onGui();
        }

        private static void QueueKeyDown(string control)
        {
            var key = Keyboard.current[control];
            queuedEvents.Add(new Event { type = EventType.KeyDown, keyCode = key.KeyCode, character = key.Character });
        }

        static partial void BeginInputFrame()
        {
            foreach (var button in tapped)
                if (!held.Contains(button))
                    button.Release();
            tapped.Clear();
            foreach (var (control, down) in queuedHolds)
            {
                var key = Keyboard.current[control];
                if (down)
                {
                    held.Add(key);
                    key.Press();
                }
                else
                {
                    held.Remove(key);
                    key.Release();
                }
            }
            foreach (var chord in queuedPresses)
                foreach (var control in chord)
                {
                    var key = Keyboard.current[control];
                    key.Press();
                    tapped.Add(key);
                }
            if (queuedClick is Vector2 click)
            {
                mouse = click;
                Mouse.current.position.value = new Vector2(click.x, Screen.height - click.y);
                Mouse.current.leftButton.Press();
                tapped.Add(Mouse.current.leftButton);
            }
            if (queuedMouseHold is Vector2 point)
            {
                mouse = point;
                Mouse.current.position.value = new Vector2(point.x, Screen.height - point.y);
                Mouse.current.leftButton.Press();
            }
            if (queuedMouseRelease)
                Mouse.current.leftButton.Release();
            frameEvents.AddRange(queuedEvents);
            queuedMouseHold = null;
            queuedMouseRelease = false;
            queuedHolds.Clear();
            queuedPresses.Clear();
            queuedClick = null;
            queuedEvents.Clear();
        }

        static partial void EndInputFrame() => frameEvents.Clear();
    }
}
