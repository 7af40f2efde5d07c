// Stand-in for the mod loader (MelonLoader): the start, which loads the mod from the game dir's Mods and plays the game's part from a command script.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace MelonLoader
{
    /// <summary>
    /// dotnet run --project stubs/MelonLoader -- --game-dir DIR [--mod PATH] [--script FILE]
    /// Reads one command a line from the script (or stdin); see Run for the commands.
    /// </summary>
    internal static class Start
    {
        /// <summary>
        /// Unlike Unity, where each frame's length follows measured real time, every frame here
        /// advances game time by a fixed length: 1/60 s for scene, frames, key, type and click, and
        /// 0.1 s for wait frames. For example, "wait 1" runs ceil(1 / 0.1 − 1e-6) = 10 frames.
        /// </summary>
        private const float FrameSeconds = 1f / 60f;
        private const float WaitFrameSeconds = 0.1f;
        private const int WaitFrameRealMs = 5;
        private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static MelonMod mod;

        private sealed class CommandException(string message) : Exception(message);

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
                options[args[i]] = args[i + 1];
            if (!options.TryGetValue("--game-dir", out var gameDir))
            {
                Console.Error.WriteLine("usage: MelonLoader --game-dir DIR [--mod PATH] [--script FILE]");
                return 2;
            }
            gameDir = Path.GetFullPath(gameDir);
            var modPath = Path.GetFullPath(options.GetValueOrDefault("--mod") ?? DefaultModPath());
            using var input = options.TryGetValue("--script", out var script) ? new StreamReader(Path.GetFullPath(script)) : Console.In;
            foreach (var folder in new[] { "UserData", "Mods", "Game_Data" })
                Directory.CreateDirectory(Path.Combine(gameDir, folder));
            try
            {
                mod = LoadMod(modPath, Path.Combine(gameDir, "Mods"));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[MelonLoader] [Error] Cannot load the mod: " + ex.Message);
                return 1;
            }
            Environment.CurrentDirectory = gameDir;

            Callback(nameof(MelonMod.OnInitializeMelon), mod.OnInitializeMelon);
            string line;
            while (!Application.isQuitting && (line = input.ReadLine()) is not null)
            {
                var command = WithoutComment(line).Trim();
                if (command.Length == 0)
                    continue;
                Console.WriteLine("> " + command);
                if (command == "quit")
                    break;
                try
                {
                    Run(command);
                }
                catch (Exception ex)
                {
                    var plain = ex is CommandException or FormatException or OverflowException or ArgumentException or InvalidCastException;
                    Console.WriteLine("[MelonLoader] [Error] " + (plain ? ex.Message : ex.ToString()));
                }
            }
            if (Application.isQuitting)
                Console.WriteLine("[MelonLoader] The game quit (Application.Quit).");
            Callback(nameof(MelonMod.OnApplicationQuit), mod.OnApplicationQuit);
            Callback(nameof(MelonMod.OnDeinitializeMelon), mod.OnDeinitializeMelon);
            Console.Out.Flush();
            // The game's process ends here, whatever threads the mod left running.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>This checkout's mod build of the start's own configuration.</summary>
        private static string DefaultModPath()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "JalsaVel.sln")))
                dir = dir.Parent;
            var configuration = typeof(Start).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Debug";
            return Path.Combine(dir?.FullName ?? ".", "JalsaVel", "bin", configuration, "net10.0", "JalsaVel.dll");
        }

        /// <summary>Copies the mod into Mods and loads it from there. Its own dependencies (0Harmony…) come from the
        /// folder it was built to; Game and MelonLoader are the ones this process already runs.</summary>
        private static MelonMod LoadMod(string source, string modsDir)
        {
            var copy = Path.Combine(modsDir, Path.GetFileName(source));
            File.Copy(source, copy, true);
            var symbols = Path.ChangeExtension(source, ".pdb");
            if (File.Exists(symbols))
                File.Copy(symbols, Path.ChangeExtension(copy, ".pdb"), true);
            var sourceDir = Path.GetDirectoryName(source);
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                var candidate = Path.Combine(sourceDir, name.Name + ".dll");
                return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
            };
            var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(copy);
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(copy + " has no [assembly: MelonInfo]");
            MelonLogger.Source = info.Name;
            var game = assembly.GetCustomAttribute<MelonGameAttribute>();
            Console.WriteLine($"[MelonLoader] {info.Name} v{info.Version} by {info.Author} (game: {game?.Developer ?? "any"} / {game?.Name ?? "any"}) loaded from {copy}");
            return (MelonMod)Activator.CreateInstance(info.SystemType, true);
        }

        /// <summary>Runs a callback of the mod; what it throws is printed and the run goes on.</summary>
        private static void Callback(string name, Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                MelonLogger.Write("ERROR", $"{name}: {ex}");
            }
        }

        /// <summary>
        /// A frame is only these steps, in the order Unity runs them: update, coroutines that wait
        /// a frame or whose time is up, late update, GUI, then coroutines waiting for the end of
        /// the frame. No physics step or rendering runs between them.
        /// </summary>
        private static void Frame(float seconds)
        {
            EngineHost.BeginFrame(seconds);
            Callback(nameof(MelonMod.OnUpdate), mod.OnUpdate);
            MelonCoroutines.Process();
            Callback(nameof(MelonMod.OnLateUpdate), mod.OnLateUpdate);
            EngineHost.RunGui(() => Callback(nameof(MelonMod.OnGUI), mod.OnGUI));
            MelonCoroutines.ProcessEndOfFrame();
            EngineHost.EndFrame();
        }

        private static void Frames(int count, float seconds, int realMs = 0)
        {
            for (var i = 0; i < count && !Application.isQuitting; i++)
            {
                Frame(seconds);
                Thread.Sleep(realMs);
            }
        }

        private static void Run(string command)
        {
            var space = command.IndexOf(' ');
            var verb = space < 0 ? command : command[..space];
            var rest = space < 0 ? "" : command[(space + 1)..].Trim();
            var words = Split(rest);
            switch (verb)
            {
                case "scene":
                    var scene = EngineHost.LoadScene(Unquote(rest));
                    // OnSceneWasLoaded runs right after the scene is built, and then one frame
                    // follows at once, so the mod's first OnUpdate in the new scene comes within
                    // the same command.
                    Callback(nameof(MelonMod.OnSceneWasLoaded), () => mod.OnSceneWasLoaded(scene.buildIndex, scene.name));
                    Frame(FrameSeconds);
                    break;
                case "spawn":
                    var spawned = Spawn(Word(words, 0));
                    foreach (var word in words.Skip(1).Where(w => !w.Contains('=')))
                    {
                        var type = FindType(word);
                        if (spawned.GetComponent(type) is null)
                            spawned.AddComponent(type);
                    }
                    foreach (var word in words.Skip(1).Where(w => w.Contains('=')))
                        Assign(spawned, word);
                    break;
                case "set":
                    // The path "-" names no object: TYPE.member is a static member (a test's own setting).
                    var target = Word(words, 0) == "-" ? null : Existing(Word(words, 0));
                    foreach (var word in words.Skip(1))
                        Assign(target, word);
                    break;
                case "call":
                    Call(Word(words, 0) == "-" ? null : Existing(Word(words, 0)), Word(words, 1), words.Skip(2).ToList());
                    break;
                case "frames":
                    Frames(int.Parse(Word(words, 0), Invariant), FrameSeconds);
                    break;
                case "wait":
                    var seconds = double.Parse(Word(words, 0), Invariant);
                    // Each wait frame also takes real time (as a game's render time does), so replies of the mod's
                    // background work (network) land between frames rather than mid-update.
                    Frames(Math.Max(1, (int)Math.Ceiling(seconds / WaitFrameSeconds - 1e-6)), WaitFrameSeconds, WaitFrameRealMs);
                    break;
                case "key":
                    EngineHost.QueueKeyPress(words.ToArray());
                    Frames(2, FrameSeconds);
                    break;
                case "hold" when Word(words, 0) == "mouse":
                    EngineHost.HoldMouse(new Vector2(float.Parse(Word(words, 1), Invariant), float.Parse(Word(words, 2), Invariant)));
                    break;
                case "hold":
                    EngineHost.HoldKey(Word(words, 0));
                    break;
                case "release" when Word(words, 0) == "mouse":
                    EngineHost.ReleaseMouse();
                    break;
                case "release":
                    EngineHost.ReleaseKey(Word(words, 0));
                    break;
                case "type":
                    EngineHost.QueueText(Unquote(rest));
                    Frame(FrameSeconds);
                    break;
                case "click":
                    Click(words, Unquote(rest));
                    break;
                case "screen":
                    PrintScreen();
                    break;
                default:
                    throw new CommandException("unknown command: " + verb);
            }
        }

        private static void Click(List<string> words, string text)
        {
            if (words.Count == 2 && float.TryParse(words[0], NumberStyles.Float, Invariant, out var x)
                && float.TryParse(words[1], NumberStyles.Float, Invariant, out var y))
            {
                EngineHost.QueueClick(new Vector2(x, y));
                Frame(FrameSeconds);
                return;
            }
            var control = EngineHost.LastScreen.LastOrDefault(c => c.Text?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);
            if (control.Kind is not null)
            {
                EngineHost.QueueClick(control.ScreenRect.center);
                Frame(FrameSeconds);
                return;
            }
            var button = Object.FindObjectsOfType<UnityEngine.UI.Button>().LastOrDefault(b => b.isActiveAndEnabled && b.interactable
                && b.GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.text?.Contains(text, StringComparison.OrdinalIgnoreCase) == true));
            if (button is null)
                throw new CommandException($"nothing on the screen shows \"{text}\"");
            // The button's onClick is invoked directly. Unity's event system would first raycast
            // and send pointer events for a real click, so this path reaches a button that
            // something else on the screen covers.
            button.onClick.Invoke();
            Frame(FrameSeconds);
        }

        private static void PrintScreen()
        {
            foreach (var control in EngineHost.LastScreen)
            {
                var r = control.ScreenRect;
                Console.WriteLine($"{control.Kind} [{Number(r.x)},{Number(r.y)},{Number(r.width)},{Number(r.height)}] {OneLine(control.Text)}");
            }
            foreach (var text in Object.FindObjectsOfType<UnityEngine.UI.Text>().Where(t => t.isActiveAndEnabled))
                Console.WriteLine($"uGUI.Text {PathOf(text.gameObject)}: {OneLine(text.text)}");
        }

        // ---- objects by path ----

        private static GameObject Find(string path)
        {
            var parts = path.Trim('/').Split('/');
            var root = SceneManager.LoadedRoots().FirstOrDefault(go => go.name == parts[0]);
            if (root is null || parts.Length == 1)
                return root;
            return root.transform.Find(string.Join("/", parts.Skip(1)))?.gameObject;
        }

        private static GameObject Existing(string path) => Find(path) ?? throw new CommandException("no object at " + path);

        /// <summary>The object at the path, made with its missing parents.</summary>
        private static GameObject Spawn(string path)
        {
            GameObject current = null;
            foreach (var part in path.Trim('/').Split('/'))
            {
                var next = current is null
                    ? SceneManager.LoadedRoots().FirstOrDefault(go => go.name == part)
                    : current.transform.Find(part)?.gameObject;
                if (next is null)
                {
                    next = new GameObject(part);
                    if (current is not null)
                        next.transform.SetParent(current.transform, false);
                }
                current = next;
            }
            return current;
        }

        private static string PathOf(GameObject go)
        {
            var path = "";
            for (var t = go.transform; t is not null; t = t.parent)
                path = "/" + t.name + path;
            return path;
        }

        // ---- reflection ----

        /// <summary>A type of the game (or the mod) by full or short name.</summary>
        private static Type FindType(string name)
        {
            if (name == nameof(GameObject))
                return typeof(GameObject);
            var types = typeof(GameObject).Assembly.GetTypes().Concat(mod.GetType().Assembly.GetTypes()).ToList();
            var matches = types.Where(t => t.FullName == name).ToList();
            if (matches.Count == 0)
                matches = types.Where(t => t.Name == name && typeof(Component).IsAssignableFrom(t)).ToList();
            return matches.Count switch
            {
                1 => matches[0],
                0 => throw new CommandException("no component type " + name),
                _ => throw new CommandException($"{name} is ambiguous: {string.Join(", ", matches.Select(t => t.FullName))}"),
            };
        }

        private static object TargetOf(GameObject go, Type type) =>
            go is null ? type : type == typeof(GameObject) ? go : go.GetComponent(type) ?? throw new CommandException($"{PathOf(go)} has no {type.Name}");

        /// <summary>The instance a member is read or written on; null for a static member (its target is the type).</summary>
        private static object Instance(object target) => target is Type ? null : target;

        private static Type TypeOf(object target) => target as Type ?? target.GetType();

        private static MemberInfo FindMember(Type type, string name)
        {
            for (var t = type; t is not null; t = t.BaseType)
            {
                var member = (MemberInfo)t.GetField(name, AnyMember) ?? t.GetProperty(name, AnyMember);
                if (member is not null)
                    return member;
            }
            return null;
        }

        /// <summary>member=value on the GameObject or the first component that has the member, or Type.member=value.</summary>
        private static void Assign(GameObject go, string assignment)
        {
            var eq = assignment.IndexOf('=');
            if (eq < 0)
                throw new CommandException("expected member=value: " + assignment);
            var key = assignment[..eq];
            var text = Unquote(assignment[(eq + 1)..]);
            var dot = key.LastIndexOf('.');
            var name = key[(dot + 1)..];
            var target = dot >= 0
                ? TargetOf(go, FindType(key[..dot]))
                : new object[] { go }.Concat(go.GetComponents<Component>()).FirstOrDefault(o => FindMember(o.GetType(), name) is not null);
            var member = target is null ? null : FindMember(TypeOf(target), name);
            switch (member)
            {
                case FieldInfo field:
                    field.SetValue(Instance(target), Parse(text, field.FieldType));
                    break;
                // Setting a property runs its setter through Invoke, so an exception from the game
                // or a patch is printed. A get-only auto property is written straight to its
                // compiler-made backing field, which Unity itself would not allow from outside the
                // class.
                case PropertyInfo property when property.GetSetMethod(true) is not null:
                    Invoke(() => property.SetValue(Instance(target), Parse(text, property.PropertyType)));
                    break;
                case PropertyInfo property:
                    var backing = property.DeclaringType.GetField($"<{name}>k__BackingField", AnyMember)
                        ?? throw new CommandException($"{key} cannot be set");
                    backing.SetValue(Instance(target), Parse(text, property.PropertyType));
                    break;
                default:
                    throw new CommandException($"no member {key} on {(go is null ? "-" : PathOf(go))}");
            }
        }

        private static void Call(GameObject go, string typeAndMethod, List<string> args)
        {
            var dot = typeAndMethod.LastIndexOf('.');
            if (dot < 0)
                throw new CommandException("expected TYPE.method: " + typeAndMethod);
            var target = TargetOf(go, FindType(typeAndMethod[..dot]));
            var name = typeAndMethod[(dot + 1)..];
            var methods = new List<MethodInfo>();
            for (var t = TypeOf(target); t is not null; t = t.BaseType)
                methods.AddRange(t.GetMethods(AnyMember).Where(m => m.Name == name && !m.ContainsGenericParameters));
            foreach (var method in methods)
            {
                var parameters = method.GetParameters();
                if (args.Count > parameters.Length || parameters.Skip(args.Count).Any(p => !p.HasDefaultValue))
                    continue;
                object[] values;
                try
                {
                    values = parameters.Select((p, i) => i < args.Count ? Parse(Unquote(args[i]), p.ParameterType) : p.DefaultValue).ToArray();
                }
                catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException or InvalidCastException or CommandException)
                {
                    continue;
                }
                object result = null;
                Invoke(() => result = method.Invoke(method.IsStatic ? null : Instance(target), values));
                if (method.ReturnType != typeof(void))
                    Console.WriteLine("= " + Format(result));
                return;
            }
            // Without a method of that name, a field or property is read.
            var member = args.Count == 0 ? FindMember(TypeOf(target), name) : null;
            if (member is FieldInfo or PropertyInfo)
            {
                object value = null;
                Invoke(() => value = member is FieldInfo field ? field.GetValue(Instance(target)) : ((PropertyInfo)member).GetValue(Instance(target)));
                Console.WriteLine("= " + Format(value));
                return;
            }
            throw new CommandException($"no method {typeAndMethod} that takes {args.Count} argument(s) like those given");
        }

        /// <summary>Runs a reflected call of the game; what it throws (a patch of the mod, the game itself) is printed.</summary>
        private static void Invoke(Action action)
        {
            try
            {
                action();
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                MelonLogger.Write("ERROR", ex.InnerException.ToString());
            }
        }

        /// <summary>A value of the type: bool, numbers, strings, enums, Vector2/3 "x,y[,z]", Color "r,g,b[,a]",
        /// null, "@/path" (the GameObject there or its component of the type), a list "a,b,…" ("[]" is empty), or a
        /// struct with a one-value constructor from that value.</summary>
        private static object Parse(string text, Type type)
        {
            var element = type.IsArray ? type.GetElementType()
                : type.IsGenericType && type.GetMethod("Add") is not null ? type.GetGenericArguments()[0] : null;
            if (element is not null && type != typeof(string))
            {
                var items = text is "[]" or "" ? new List<object>() : text.Split(',').Select(p => Parse(p.Trim(), element)).ToList();
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(element, items.Count);
                    for (var i = 0; i < items.Count; i++)
                        array.SetValue(items[i], i);
                    return array;
                }
                var list = Activator.CreateInstance(type);
                foreach (var item in items)
                    type.GetMethod("Add").Invoke(list, new[] { item });
                return list;
            }
            if (text.StartsWith('@'))
            {
                var go = Existing(text[1..]);
                if (type.IsInstanceOfType(go))
                    return go;
                if (typeof(Component).IsAssignableFrom(type))
                    return go.GetComponent(type) ?? throw new CommandException($"{text} has no {type.Name}");
                throw new CommandException($"{text} is no {type.Name}");
            }
            if (text == "null" && !type.IsValueType)
                return null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(Vector3))
            {
                var v = Floats(text, 3, 3);
                return new Vector3(v[0], v[1], v[2]);
            }
            if (type == typeof(Vector2))
            {
                var v = Floats(text, 2, 2);
                return new Vector2(v[0], v[1]);
            }
            if (type == typeof(Color))
            {
                var c = Floats(text, 3, 4);
                return new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f);
            }
            // Any other struct that is not a primitive or decimal must have exactly one public
            // field, and Single throws when it has none or several. Vector2, Vector3 and Color are
            // caught by the cases above, so they never reach this step.
            if (type.IsValueType && !type.IsPrimitive && type != typeof(decimal))
            {
                var field = type.GetFields().Single();
                var value = Activator.CreateInstance(type);
                field.SetValue(value, Parse(text, field.FieldType));
                return value;
            }
            return Convert.ChangeType(text, type, Invariant);
        }

        private static float[] Floats(string text, int min, int max)
        {
            var values = text.Split(',').Select(p => float.Parse(p.Trim(), Invariant)).ToArray();
            if (values.Length < min || values.Length > max)
                throw new CommandException($"expected {min}{(max > min ? "-" + max : "")} numbers: {text}");
            return values;
        }

        private static string Format(object value) => value switch
        {
            null => "null",
            string s => s,
            IFormattable f => f.ToString(null, Invariant),
            IEnumerable items => "[" + string.Join(", ", items.Cast<object>().Select(Format)) + "]",
            _ => value.ToString(),
        };

        // ---- text ----

        /// <summary>Drops a comment: '#' at the start or after a space, outside double quotes.</summary>
        private static string WithoutComment(string line)
        {
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                    quoted = !quoted;
                else if (line[i] == '#' && !quoted && (i == 0 || char.IsWhiteSpace(line[i - 1])))
                    return line[..i];
            }
            return line;
        }

        /// <summary>Words split at spaces; double quotes keep spaces inside a word and stay in it.</summary>
        private static List<string> Split(string text)
        {
            var words = new List<string>();
            var word = new System.Text.StringBuilder();
            var quoted = false;
            foreach (var ch in text)
            {
                if (ch == '"')
                    quoted = !quoted;
                if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (word.Length > 0)
                        words.Add(word.ToString());
                    word.Clear();
                }
                else
                    word.Append(ch);
            }
            if (word.Length > 0)
                words.Add(word.ToString());
            return words;
        }

        private static string Word(List<string> words, int index) =>
            index < words.Count ? Unquote(words[index]) : throw new CommandException("missing argument");

        private static string Unquote(string text) =>
            text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;

        private static string Number(float value) => value.ToString("0.##", Invariant);

        private static string OneLine(string text) => (text ?? "").Replace("\r", "").Replace("\n", "\\n");
    }
}
