using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Host;
using UnityEngine.UI;

/// <summary>
/// The device the game runs on, driven by typed commands: it prints what the screen shows and turns commands
/// into taps, gestures, key presses and time. See the README for the commands.
/// </summary>
public class Device
{
    /// Where board tile (x, y) lies in the world; set by the board's part of the scene.
    public static Func<int, int, Vector3?> TilePosition;

    /// Lines describing the board as drawn; set by the board's part of the scene.
    public static Func<IEnumerable<string>> BoardView;

    const float SettleSeconds = 0.2f;

    /// Runs one command and returns what the device prints for it.
    public string Execute(string line)
    {
        string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        try
        {
            string result = Run(words[0].ToLowerInvariant(), words.Skip(1).ToArray(), line.Trim());
            if (words[0] != "wait" && words[0] != "show" && words[0] != "quit") Settle();
            return result;
        }
        catch (DeviceError e)
        {
            return "error: " + e.Message;
        }
    }

    static void Settle()
    {
        GameHost.RunUntil(() => DeviceInput.Idle, 10);
        EngineLoop.RunFor(SettleSeconds);
    }

    string Run(string command, string[] args, string line)
    {
        switch (command)
        {
            case "show":
                return Show();
            case "press":
                Need(args, 1, "press <object> [<Method> [arg]]");
                return Press(args[0], args.Length > 1 ? args[1] : null, args.Length > 2 ? string.Join(" ", args.Skip(2)) : null);
            case "type":
                Need(args, 1, "type <object> <text>");
                return Type(args[0], string.Join(" ", args.Skip(1)));
            case "tap":
                Need(args, 2, "tap <x> <y>");
                return Tap(Int(args[0]), Int(args[1]));
            case "pan":
                Need(args, 2, "pan <dx> <dy>");
                return Gesture(new[] { Center }, new[] { Center + new Vector2(Float(args[0]), Float(args[1])) });
            case "pinch":
                Need(args, 1, "pinch <factor>");
                return Pinch(Float(args[0]));
            case "rotate":
                Need(args, 1, "rotate <degrees>");
                return Rotate(Float(args[0]));
            case "network":
                Need(args, 1, "network on|off");
                EngineLoop.NetworkReachable = args[0] != "off";
                return "ok";
            case "back":
                DeviceInput.PressKey(KeyCode.Escape);
                return "ok";
            case "wait":
                Need(args, 1, "wait <seconds>");
                EngineLoop.RunFor(Float(args[0]));
                return "ok";
            case "quit":
                EngineLoop.Broadcast("OnApplicationQuit", null);
                return "bye";
            default:
                throw new DeviceError($"unknown command '{command}' (show, press, type, tap, pan, pinch, rotate, network, back, wait, quit)");
        }
    }

    static Vector2 Center => new Vector2(Screen.width / 2f, Screen.height / 2f);

    static void Need(string[] args, int count, string usage)
    {
        if (args.Length < count) throw new DeviceError("usage: " + usage);
    }

    static int Int(string s) => int.TryParse(s, out int v) ? v : throw new DeviceError($"'{s}' is not a whole number");

    static float Float(string s) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : throw new DeviceError($"'{s}' is not a number");

    static GameObject Find(string name)
    {
        // "Row#2": the second active object of that name, for rows of a list.
        string[] parts = name.Split('#');
        int nth = parts.Length == 2 && int.TryParse(parts[1], out int n) ? n : 1;
        name = parts[0];
        GameObject active = (nth == 1 ? GameObject.Find(name) : null)
            ?? EngineLoop.LiveObjects().Where(g => g.activeInHierarchy && EndsWith(g.transform, name)).Skip(nth - 1).FirstOrDefault();
        if (active != null) return active;
        string leaf = name.Split('/').Last();
        if (EngineLoop.LiveObjects().Any(g => g.name == leaf)) throw new DeviceError($"'{name}' is not active");
        throw new DeviceError($"no object named '{name}'");
    }

    /// Whether the object's path in the hierarchy ends with the given one ("Row/CloseButton").
    static bool EndsWith(Transform t, string path)
    {
        foreach (string part in path.Split('/').Reverse())
        {
            if (t == null || t.name != part) return false;
            t = t.parent;
        }
        return true;
    }

    string Press(string objectName, string method, string arg)
    {
        GameObject go = Find(objectName);
        var button = go.GetComponent<Button>();
        var toggle = go.GetComponent<Toggle>();
        Selectable control = (Selectable)button ?? toggle;
        if (control != null && !control.IsInteractable()) throw new DeviceError($"'{objectName}' is not interactable");
        if (method == null)
        {
            if (control == null) throw new DeviceError($"'{objectName}' is neither a button nor a toggle: name a method");
            if (button != null ? !Wired(button.onClick) : !Wired(toggle.onValueChanged) && toggle.group == null && !HeldByScreen(toggle))
                throw new DeviceError($"nothing wired to '{objectName}'");
            try
            {
                // As the event system does, the finger going down reaches the control's pointer-down handlers first.
                foreach (IPointerDownHandler h in go.GetComponents<IPointerDownHandler>()) h.OnPointerDown(new PointerEventData(EventSystem.current));
                if (button != null) button.onClick.Invoke();
                else toggle.isOn = !toggle.isOn;
            }
            catch (Exception e)
            {
                // As in the engine, a handler that throws is logged and the game goes on.
                Debug.LogException(e is TargetInvocationException call ? call.InnerException : e);
            }
            DeviceInput.Tap(Center, go);
            return "ok";
        }
        // The handler sits on the control or, as scenes wire buttons to their screen's script, on a parent.
        foreach (MonoBehaviour mb in go.GetComponentsInParent<MonoBehaviour>())
        {
            MethodInfo m = Handler(mb.GetType(), method);
            if (m == null) continue;
            ParameterInfo[] ps = m.GetParameters();
            object[] values = ps.Length == 0 ? null : new[] { Convert(arg, ps[0].ParameterType) };
            if (toggle != null && ps.Length == 1 && ps[0].ParameterType == typeof(bool)) toggle.isOn = (bool)values[0];
            try
            {
                m.Invoke(mb, values);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
            DeviceInput.Tap(Center, go);
            return "ok";
        }
        string handlers = string.Join(", ", go.GetComponents<MonoBehaviour>().Where(IsGameScript)
            .SelectMany(mb => mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            .Where(m => m.ReturnType == typeof(void) && m.GetParameters().Length <= 1 && !m.IsSpecialName).Select(m => m.Name).Distinct());
        throw new DeviceError($"'{objectName}' has no method '{method}'" + (handlers.Length > 0 ? $" (its handlers: {handlers})" : ""));
    }

    /// Whether a control's event calls anything: a call the scene wired (kept with the object, as a scene file keeps
    /// it) or a listener a script added.
    static bool Wired(object unityEvent)
    {
        for (Type t = unityEvent.GetType(); t != null; t = t.BaseType)
        {
            var listeners = (System.Collections.ICollection)t.GetField("listeners", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(unityEvent);
            if (listeners != null && listeners.Count > 0) return true;
        }
        return unityEvent is UnityEngine.Events.UnityEvent e && e.GetPersistentEventCount() > 0;
    }

    /// Whether a game script of the toggle's screen keeps it in a field to read its state: such a toggle flips with
    /// nothing wired to it.
    static bool HeldByScreen(Toggle toggle) =>
        toggle.GetComponentsInParent<MonoBehaviour>().Where(IsGameScript).Any(mb =>
            mb.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => f.GetValue(mb) == (object)toggle));

    static MethodInfo Handler(Type type, string method)
    {
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(x => x.Name == method && x.GetParameters().Length <= 1);
            if (m != null) return m;
        }
        return null;
    }

    static object Convert(string arg, Type type)
    {
        if (arg == null) throw new DeviceError($"the method needs a {type.Name} argument");
        if (type == typeof(string)) return arg;
        if (type.IsEnum) return Enum.Parse(type, arg, true);
        try { return System.Convert.ChangeType(arg, type, CultureInfo.InvariantCulture); }
        catch (FormatException) { throw new DeviceError($"'{arg}' is not a {type.Name}"); }
    }

    string Type(string objectName, string text)
    {
        GameObject go = Find(objectName);
        InputField field = go.GetComponent<InputField>();
        if (field == null) throw new DeviceError($"'{objectName}' is not an input field");
        if (!field.IsInteractable()) throw new DeviceError($"'{objectName}' is not interactable");
        field.text = text;
        field.onEndEdit.Invoke(text);
        return "ok";
    }

    string Tap(int x, int y)
    {
        Vector3? world = TilePosition?.Invoke(x, y);
        if (world == null) throw new DeviceError($"there is no board tile ({x}, {y}) on the screen");
        Camera camera = Camera.main;
        if (camera == null) throw new DeviceError("no camera shows the board");
        Vector3 screen = camera.WorldToScreenPoint(world.Value);
        if (screen.z <= 0 || screen.x < 0 || screen.y < 0 || screen.x > Screen.width || screen.y > Screen.height)
            throw new DeviceError($"tile ({x}, {y}) is off the screen");
        DeviceInput.Tap(new Vector2(screen.x, screen.y));
        return "ok";
    }

    static string Gesture(Vector2[] from, Vector2[] to)
    {
        DeviceInput.Gesture(from, to);
        return "ok";
    }

    static string Pinch(float factor)
    {
        var d = new Vector2(150, 0);
        return Gesture(new[] { Center - d, Center + d }, new[] { Center - d * factor, Center + d * factor });
    }

    static string Rotate(float degrees)
    {
        var d = new Vector2(150, 0);
        Vector2 r = Quaternion.Euler(0, 0, degrees) * (Vector3)d;
        return Gesture(new[] { Center - d, Center + d }, new[] { Center - r, Center + r });
    }

    /// The active screens and popups (objects with a game script) with the texts and controls they show,
    /// then the board as drawn.
    public static string Show()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"== scene {EngineLoop.ActiveScene} ==");
        foreach (GameObject root in EngineLoop.LiveObjects().Where(g => g.transform.parent == null && g.activeSelf))
            Describe(root, 0, sb);
        IEnumerable<string> board = BoardView?.Invoke();
        if (board != null)
            foreach (string l in board) sb.AppendLine(l);
        return sb.ToString().TrimEnd();
    }

    /// An object is shown when it shows a text or a control, or when a game script (a screen, a popup) holds
    /// such objects; the board's tiles and pieces are drawn by the board view instead.
    static void Describe(GameObject go, int depth, StringBuilder sb)
    {
        string indent = new string(' ', depth * 2);
        var scripts = go.GetComponents<MonoBehaviour>().Where(IsGameScript).Select(m => m.GetType().Name).ToArray();
        string text = TextOf(go);
        var controls = new List<string>();
        if (go.GetComponent<Button>() is Button b) controls.Add(b.interactable ? "button" : "button, disabled");
        if (go.GetComponent<Toggle>() is Toggle t) controls.Add(t.isOn ? "toggle on" : "toggle off");
        if (go.GetComponent<InputField>() is InputField f) controls.Add($"input \"{f.text}\"");
        if (go.GetComponent<Image>() is Image image && image.sprite != null && !string.IsNullOrEmpty(image.sprite.name))
            controls.Add($"image \"{image.sprite.name}\"");
        if (go.GetComponent<ActionButtonScript>() is ActionButtonScript action) controls.Add(Target(action));
        bool own = text != null || controls.Count > 0;
        var inner = new StringBuilder();
        var pips = new List<MovementPoint>();
        if (go.GetComponent<BoardController>() == null)
            foreach (Transform child in go.transform)
                if (child.gameObject.activeSelf)
                {
                    if (child.GetComponent<MovementPoint>() is MovementPoint pip) pips.Add(pip);
                    else Describe(child.gameObject, depth + 1, inner);
                }
        // A row of pips reads as how many of them are full.
        foreach (var row in pips.GroupBy(p => p.name.TrimEnd("0123456789".ToCharArray())))
            inner.Append(indent).Append("  ").AppendLine($"{row.Key} (pips: {row.Count(p => p.IsFull)} of {row.Count()} full)");
        if (!own && (scripts.Length == 0 || inner.Length == 0))
        {
            Unindent(inner, sb);
            return;
        }
        sb.Append(indent).Append(go.name);
        if (scripts.Length > 0) sb.Append(" [").Append(string.Join(", ", scripts)).Append(']');
        if (controls.Count > 0) sb.Append(" (").Append(string.Join("; ", controls)).Append(')');
        if (text != null) sb.Append(": \"").Append(text.Replace("\n", " / ")).Append('"');
        sb.AppendLine();
        sb.Append(inner);
    }

    /// The tile an action button floats over (the piece it acts on, or the tile to go to), and a push's way.
    static string Target(ActionButtonScript button)
    {
        Vector2 tile = SceneBuilder.Get<BaseTileScript>(button, "targetTile").GetCoord();
        return $"target ({tile.x}, {tile.y})" + (button.Direction != ActionsRules.EPushDirection.None ? ", push " + button.Direction : "");
    }

    static void Unindent(StringBuilder inner, StringBuilder sb)
    {
        foreach (string l in inner.ToString().Split('\n'))
            if (l.Length > 0) sb.AppendLine(l.StartsWith("  ") ? l.Substring(2) : l);
    }

    /// A script of the game or its plug-ins, not of the engine nor of the scene's own wiring.
    static bool IsGameScript(MonoBehaviour m)
    {
        string ns = m.GetType().Namespace ?? "";
        return !ns.StartsWith("UnityEngine") && ns != "TMPro" && m.GetType().Assembly != typeof(Device).Assembly;
    }

    static string TextOf(GameObject go)
    {
        string s = go.GetComponent<Text>()?.text ?? go.GetComponent<TMP_Text>()?.text;
        return string.IsNullOrEmpty(s) ? null : s;
    }

    class DeviceError : Exception
    {
        public DeviceError(string message) : base(message) { }
    }
}
