// Stand-in for the game program: builds the world, loads the BepInEx plug-ins and plays console lines and host actions.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using WKMapLoader;

public static class Host
{
    static TextWriter output = Console.Out;

    internal static void Print(string line) => output.WriteLine(line);

    public static void Start(string gameRoot, TextWriter writer = null)
    {
        output = writer ?? Console.Out;
        Engine.Shutdown();
        // In Unity, Time.frameCount and Time.time are read-only and count up from the moment the
        // player starts; here both are set back to zero on every Start.
        Time.frameCount = 0;
        Time.time = 0f;
        UnityEngine.Random.rng = new System.Random(1);
        Input.pressed.Clear();
        Input.next.Clear();
        GUI.BeginFrame();
        Shader.globals.Clear();
        FXManager.ResetStatics();
        MapApi.Reset();
        MapLoader.levelRoot = null;
        Content.Create();
        Chainloader.Start(gameRoot);
        Engine.FlushDestroys();
    }

    public static void Stop()
    {
        MapLoader.Leave();
        Engine.Shutdown();
    }

    // One line: a console command as typed into the game, or a host action starting with '/'.
    public static void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return;
        if (line.StartsWith("/")) Act(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        else CommandConsole.instance.Execute(line);
        Engine.FlushDestroys();
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static Vector3 V(string[] w) => new Vector3(F(w[1]), F(w[2]), F(w[3]));

    internal static GameObject Find(string name) =>
        Engine.objects.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && !g.IsAsset && g.name == name);

    static void Act(string[] w)
    {
        ENT_Player player = ENT_Player.playerObject;
        CL_CameraControl rig = player.GetComponentInChildren<CL_CameraControl>(true);
        string arg = w.Length > 1 ? string.Join(" ", w.Skip(1)) : "";
        switch (w[0])
        {
            case "/map": MapLoader.Load(arg); break;
            case "/leave": MapLoader.Leave(); break;
            case "/frames": for (int i = int.Parse(w[1], CultureInfo.InvariantCulture); i > 0; i--) Engine.Frame(); break;
            case "/tp": player.Teleport(V(w), player.transform.rotation, false); break;
            case "/look": rig.transform.rotation = Quaternion.LookRotation(V(w)); break;
            case "/shake": rig.ShakeCamera(F(w[1])); rig.SetCameraSway(F(w[1]), 1f); break;
            case "/key":
                if (Enum.TryParse(arg, true, out KeyCode key)) Input.next.Add(key);
                else Print("Unknown key: " + arg);
                break;
            case "/press":
                CL_Button button = Find(arg)?.GetComponent<CL_Button>();
                if (button != null) button.Press();
                else Print("No button on " + arg);
                break;
            case "/use":
                GameObject prefab = CL_AssetManager.GetAssetGameObject(arg);
                if (prefab == null) { Print("No item " + arg); break; }
                GameObject held = UnityEngine.Object.Instantiate(prefab, Camera.main.transform, false);
                HandItem_Buff hand = held.GetComponent<HandItem_Buff>();
                if (hand != null) hand.Activate();
                else Print(arg + " has nothing to use.");
                UnityEngine.Object.Destroy(held);
                break;
            case "/buy":
                ENV_VendingMachine vm = Find(w[1])?.GetComponentInChildren<ENV_VendingMachine>(true);
                if (vm != null) vm.Buy(int.Parse(w[2], CultureInfo.InvariantCulture));
                else Print("No vending machine " + w[1]);
                break;
            case "/gui":
                foreach ((Rect rect, string text, Color color) in GUI.labels) Print($"[GUI] {rect} {text}");
                Print($"[GUI] {GUI.labels.Count} labels, {GUI.textures} textures");
                break;
            case "/fx":
                foreach (var kv in Shader.globals) Print($"{kv.Key} = {Format(kv.Value, 1)}");
                break;
            case "/list":
                GameObject[] found = Engine.objects.OfType<GameObject>().Where(g => !g.destroyed && !g.IsAsset && g.name.StartsWith(arg, StringComparison.Ordinal)).ToArray();
                foreach (GameObject g in found) Print($"{g.name} {g.transform.position} {(g.activeInHierarchy ? "active" : "inactive")}");
                Print($"{found.Length} objects");
                break;
            case "/show":
                GameObject target = Find(arg);
                if (target == null) { Print("No object " + arg); break; }
                Print($"{target.name} position {target.transform.position} local {target.transform.localPosition} scale {target.transform.localScale} layer {target.layer} {(target.activeInHierarchy ? "active" : "inactive")}");
                foreach (Component c in target.components.Where(c => c is not Transform))
                    Print($"  {c.GetType().Name}: " + string.Join(" ", c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.Name + "=" + Format(f.GetValue(c), 1))));
                break;
            default: Print("Unknown host action: " + w[0]); break;
        }
    }

    // A field's value for /show: objects by name, lists by their items, plain classes by their id, name or fields.
    static string Format(object v, int depth)
    {
        switch (v)
        {
            case null: return "null";
            case Component c: return c == null ? "null" : c.gameObject.name;
            case UnityEngine.Object o: return o == null ? "null" : o.name;
            case string s: return s;
            case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
            case ValueType: return v.ToString();
            case IEnumerable e: return "[" + string.Join(", ", e.Cast<object>().Take(24).Select(x => Format(x, depth + 1))) + "]";
        }
        FieldInfo[] fields = v.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
        FieldInfo key = fields.FirstOrDefault(f => f.Name == "id" || f.Name == "name");
        if (key != null) return Format(key.GetValue(v), depth + 1);
        if (fields.Length == 0 || depth > 2 || v is Delegate) return v.GetType().Name;
        return "{" + string.Join(" ", fields.Select(f => f.Name + "=" + Format(f.GetValue(v), depth + 1))) + "}";
    }
}

internal static class Program
{
    /// <summary>
    /// The real game has no managed Main, because Unity's native player starts it and drives its
    /// frames; here the world is built once, each line read from standard input goes through
    /// Host.Run until input ends, and the world is then torn down.
    /// </summary>
    static void Main(string[] args)
    {
        Host.Start(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
        for (string line; (line = Console.ReadLine()) != null;) Host.Run(line);
        Host.Stop();
    }
}
