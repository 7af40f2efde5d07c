// Stand-in for the game's engine (Unity): the cursor state, the Input System's keyboard and mouse (fed by the start) and input action assets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's cursor state and Input System devices. Keyboard and Mouse each have one
    /// fixed instance, and their ButtonControls are pressed and released by internal calls. A press
    /// or release counts for the frame given by Time.frameCount. Action assets only keep named
    /// maps, each with an enabled flag.
    /// </summary>
    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button that goes down and up on given frames; "this frame" is Time.frameCount.</summary>
    public class ButtonControl
    {
        private int pressedFrame = -1;
        private int releasedFrame = -1;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;

        internal void Press()
        {
            if (isPressed)
                return;
            isPressed = true;
            pressedFrame = Time.frameCount;
        }

        internal void Release()
        {
            if (!isPressed)
                return;
            isPressed = false;
            releasedFrame = Time.frameCount;
        }
    }

    /// <summary>A keyboard key, with the IMGUI key code and typed character (none for unprintable keys) it gives.</summary>
    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode keyCode, char character)
        {
            KeyCode = keyCode;
            Character = character;
        }

        internal KeyCode KeyCode { get; }
        internal char Character { get; }

        /// <summary>The key's label on the active layout; the stand-in's keyboard has the US layout, so it is the character the key types.</summary>
        public string displayName => char.ToUpperInvariant(Character).ToString();
    }

    public sealed class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    /// <summary>The keyboard; its keys are named as the Input System's control names (a, digit1, numpad1, leftCtrl, enter…).</summary>
    public sealed class Keyboard
    {
        private static readonly Dictionary<string, KeyCode> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            ["escape"] = KeyCode.Escape, ["enter"] = KeyCode.Return, ["numpadEnter"] = KeyCode.KeypadEnter,
            ["space"] = KeyCode.Space, ["backspace"] = KeyCode.Backspace, ["tab"] = KeyCode.Tab,
            ["leftCtrl"] = KeyCode.LeftControl, ["rightCtrl"] = KeyCode.RightControl, ["leftAlt"] = KeyCode.LeftAlt,
            ["rightAlt"] = KeyCode.RightAlt, ["leftShift"] = KeyCode.LeftShift, ["rightShift"] = KeyCode.RightShift
        };

        private readonly Dictionary<string, KeyControl> keys = new(StringComparer.OrdinalIgnoreCase);

        private Keyboard()
        {
            for (var c = 'a'; c <= 'z'; c++)
                keys[c.ToString()] = new KeyControl(KeyCode.A + (c - 'a'), c);
            for (var d = 0; d <= 9; d++)
            {
                keys["digit" + d] = new KeyControl(KeyCode.Alpha0 + d, (char)('0' + d));
                keys["numpad" + d] = new KeyControl(KeyCode.Keypad0 + d, (char)('0' + d));
            }
            foreach (var (name, keyCode) in NamedKeys)
                keys[name] = new KeyControl(keyCode, keyCode == KeyCode.Space ? ' ' : '\0');
        }

        /// <summary>
        /// This is always the same instance and never null. In Unity, Keyboard.current is null
        /// while no keyboard device has been added.
        /// </summary>
        public static Keyboard current { get; } = new();

        internal KeyControl this[string control] =>
            keys.TryGetValue(control, out var key) ? key : throw new ArgumentException($"no keyboard control \"{control}\"");

        public KeyControl aKey => this["a"];
        public KeyControl bKey => this["b"];
        public KeyControl cKey => this["c"];
        public KeyControl dKey => this["d"];
        public KeyControl eKey => this["e"];
        public KeyControl fKey => this["f"];
        public KeyControl gKey => this["g"];
        public KeyControl hKey => this["h"];
        public KeyControl iKey => this["i"];
        public KeyControl jKey => this["j"];
        public KeyControl kKey => this["k"];
        public KeyControl lKey => this["l"];
        public KeyControl mKey => this["m"];
        public KeyControl nKey => this["n"];
        public KeyControl oKey => this["o"];
        public KeyControl pKey => this["p"];
        public KeyControl qKey => this["q"];
        public KeyControl rKey => this["r"];
        public KeyControl sKey => this["s"];
        public KeyControl tKey => this["t"];
        public KeyControl uKey => this["u"];
        public KeyControl vKey => this["v"];
        public KeyControl wKey => this["w"];
        public KeyControl xKey => this["x"];
        public KeyControl yKey => this["y"];
        public KeyControl zKey => this["z"];
        public KeyControl digit0Key => this["digit0"];
        public KeyControl digit1Key => this["digit1"];
        public KeyControl digit2Key => this["digit2"];
        public KeyControl digit3Key => this["digit3"];
        public KeyControl digit4Key => this["digit4"];
        public KeyControl digit5Key => this["digit5"];
        public KeyControl digit6Key => this["digit6"];
        public KeyControl digit7Key => this["digit7"];
        public KeyControl digit8Key => this["digit8"];
        public KeyControl digit9Key => this["digit9"];
        public KeyControl numpad0Key => this["numpad0"];
        public KeyControl numpad1Key => this["numpad1"];
        public KeyControl numpad2Key => this["numpad2"];
        public KeyControl numpad3Key => this["numpad3"];
        public KeyControl numpad4Key => this["numpad4"];
        public KeyControl numpad5Key => this["numpad5"];
        public KeyControl numpad6Key => this["numpad6"];
        public KeyControl numpad7Key => this["numpad7"];
        public KeyControl numpad8Key => this["numpad8"];
        public KeyControl numpad9Key => this["numpad9"];
        public KeyControl escapeKey => this["escape"];
        public KeyControl enterKey => this["enter"];
        public KeyControl numpadEnterKey => this["numpadEnter"];
        public KeyControl spaceKey => this["space"];
        public KeyControl backspaceKey => this["backspace"];
        public KeyControl tabKey => this["tab"];
        public KeyControl leftCtrlKey => this["leftCtrl"];
        public KeyControl rightCtrlKey => this["rightCtrl"];
        public KeyControl leftAltKey => this["leftAlt"];
        public KeyControl rightAltKey => this["rightAlt"];
        public KeyControl leftShiftKey => this["leftShift"];
        public KeyControl rightShiftKey => this["rightShift"];
    }

    /// <summary>The mouse; its position has the bottom-left origin of the screen.</summary>
    public sealed class Mouse
    {
        private Mouse() { }

        /// <summary>
        /// This is always the same instance and never null. In Unity, Mouse.current is null while
        /// no mouse device has been added.
        /// </summary>
        public static Mouse current { get; } = new();

        public Vector2Control position { get; } = new();
        public ButtonControl leftButton { get; } = new();
    }

    /// <summary>Unity keeps it as an asset; here a plain object with named action maps.</summary>
    public sealed class InputActionAsset : Object
    {
        private readonly List<InputActionMap> maps = new();

        /// <summary>
        /// Any name is accepted, including an empty one or one already used, and FindActionMap then
        /// returns the first map added under that name. Unity's AddActionMap throws when the name
        /// is empty or already in the asset.
        /// </summary>
        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            maps.Add(map);
            return map;
        }

        /// <summary>
        /// Only names are matched, ignoring case. Unity also accepts a map's id here, and these
        /// maps have none.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwOnError = false) =>
            maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase))
            ?? (throwOnError ? throw new ArgumentException($"no action map \"{nameOrId}\" in {name}") : null);
    }

    public sealed class InputActionMap
    {
        internal InputActionMap(string name) => this.name = name;

        public string name { get; }
        public bool enabled { get; private set; }

        /// <summary>
        /// Only the flag is set. Unlike in Unity, the map holds no actions to enable.
        /// </summary>
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }
}
