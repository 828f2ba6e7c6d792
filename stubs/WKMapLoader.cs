// Stand-in for the WKMapLoader mod: MapApi, part tags and actions, map labels, and a loader for this stand-in's JSON maps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using UnityEngine;

namespace WKMapLoader
{
    public static class MapApi
    {
        static readonly Dictionary<string, Action<MapPartInfo>> tags = new Dictionary<string, Action<MapPartInfo>>();
        static readonly Dictionary<string, Action<string[]>> actions = new Dictionary<string, Action<string[]>>();

        public static event Action Tick;
        public static event Action MapReset;

        public static bool InCustomMap { get; internal set; }

        public static void RegisterTag(string tag, Action<MapPartInfo> handler) => tags[tag] = handler;
        public static void RegisterAction(string action, Action<string[]> handler) => actions[action] = handler;
        public static void RegisterCommand(string command, Action<string[]> handler) => CommandConsole.AddCommand(command, handler, false);
        public static void SetVar(string name, string value) => Host.Print($"[Var] {name} = {value}");
        public static void ShowTitle(string text) => Host.Print("[Title] " + text);

        internal static void RaiseTick() => Tick?.Invoke();
        internal static void RaiseMapReset() => MapReset?.Invoke();

        internal static void Reset()
        {
            Tick = null;
            MapReset = null;
            tags.Clear();
            actions.Clear();
            InCustomMap = false;
        }

        // Runs "name arg arg..." as the map's action of that name.
        internal static void RunAction(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !actions.TryGetValue(words[0], out Action<string[]> action))
            {
                Host.Print($"[Error:WKMapLoader] No action registered for '{line}'.");
                return;
            }
            try { action(words.Skip(1).ToArray()); }
            catch (Exception e) { Host.Print($"[Error:WKMapLoader] Action '{line}' failed: {e.Message}"); }
        }

        internal static void RunTags(GameObject part, List<string> lines)
        {
            Dictionary<string, string[]> args = new Dictionary<string, string[]>();
            foreach (string line in lines)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && !args.ContainsKey(words[0])) args[words[0]] = words.Skip(1).ToArray();
            }
            MapPartInfo info = new MapPartInfo(part, args);
            foreach (string tag in args.Keys)
            {
                if (!tags.TryGetValue(tag, out Action<MapPartInfo> handler))
                {
                    Host.Print($"[Warning:WKMapLoader] No handler for tag '{tag}' on '{part.name}'.");
                    continue;
                }
                try { handler(info); }
                catch (Exception e) { Host.Print($"[Error:WKMapLoader] Tag '{tag}' on '{part.name}' failed: {e.Message}"); }
            }
        }
    }

    public sealed class MapPartInfo
    {
        readonly Dictionary<string, string[]> args;
        internal MapPartInfo(GameObject gameObject, Dictionary<string, string[]> args) { GameObject = gameObject; this.args = args; }
        public GameObject GameObject { get; }
        public string[] Args(string tag) => args.TryGetValue(tag, out string[] a) ? a : null;
    }

    public sealed class MapLabel : MonoBehaviour
    {
        public string title = "";
        public string description = "";
    }

    // Loads BepInEx/plugins/WKMapLoader/maps/<NAME>.json: a spawn point and a list of parts, each a child of the level.
    internal static class MapLoader
    {
        internal static GameObject levelRoot;

        sealed class MapFile
        {
            public float[] spawn = { 0f, 0f, 0f };
            public float spawnYaw;
            public List<PartFile> parts = new List<PartFile>();
        }

        sealed class PartFile
        {
            public string name = "Part";
            public float[] position, rotation, scale, center, size;
            public string mesh;
            public int vertices;
            public string collider;
            public bool trigger;
            public string material;
            public int layer;
            public bool handhold;
            public List<string> tags = new List<string>();
            public string action;
        }

        static Vector3 Vec(float[] v, Vector3 fallback) => v == null || v.Length < 3 ? fallback : new Vector3(v[0], v[1], v[2]);

        internal static void Load(string name)
        {
            string path = Path.Combine(Paths.PluginPath, "WKMapLoader", "maps", name + ".json");
            MapFile map;
            try { map = JsonSerializer.Deserialize<MapFile>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true }); }
            catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
            {
                Host.Print($"[Error:WKMapLoader] Cannot load map '{name}': {e.Message}");
                return;
            }
            Leave();

            levelRoot = new GameObject("Map_" + name);
            M_Level level = levelRoot.AddComponent<M_Level>();
            level.levelName = "map_" + name;
            GameObject spawn = new GameObject("SpawnPoint");
            spawn.transform.SetParent(levelRoot.transform, false);
            spawn.transform.localPosition = Vec(map.spawn, Vector3.zero);
            spawn.transform.localRotation = Quaternion.Euler(0f, map.spawnYaw, 0f);
            level.spawnPosition = spawn.transform;

            Shader shader = Shader.Find("Dark Machine/SHDR_Base");
            Dictionary<string, Material> materials = new Dictionary<string, Material>();
            List<(GameObject, List<string>)> tagged = new List<(GameObject, List<string>)>();
            foreach (PartFile p in map.parts)
            {
                GameObject go = new GameObject(p.name) { layer = p.layer };
                go.transform.SetParent(levelRoot.transform, false);
                go.transform.localPosition = Vec(p.position, Vector3.zero);
                Vector3 euler = Vec(p.rotation, Vector3.zero);
                go.transform.localRotation = Quaternion.Euler(euler.x, euler.y, euler.z);
                go.transform.localScale = Vec(p.scale, Vector3.one);
                Vector3 center = Vec(p.center, Vector3.zero), size = Vec(p.size, Vector3.one);
                Mesh mesh = null;
                if (p.vertices > 0)
                {
                    mesh = Content.BoxMesh(p.mesh ?? p.name, p.vertices, center, size);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer r = go.AddComponent<MeshRenderer>();
                    if (p.material != null)
                    {
                        if (!materials.TryGetValue(p.material, out Material m)) materials[p.material] = m = new Material(shader) { name = p.material };
                        r.sharedMaterial = m;
                    }
                }
                if (p.collider == "box")
                {
                    BoxCollider box = go.AddComponent<BoxCollider>();
                    box.center = center;
                    box.size = size;
                    box.isTrigger = p.trigger;
                }
                else if (p.collider == "mesh")
                {
                    MeshCollider mc = go.AddComponent<MeshCollider>();
                    mc.sharedMesh = mesh;
                    mc.isTrigger = p.trigger;
                }
                if (p.handhold) go.AddComponent<CL_Handhold>();
                if (p.action != null)
                {
                    string action = p.action;
                    go.AddComponent<CL_Button>().activeEvent.AddListener(() => MapApi.RunAction(action));
                }
                if (p.tags.Count > 0) tagged.Add((go, p.tags));
            }
            foreach ((GameObject go, List<string> lines) in tagged) MapApi.RunTags(go, lines);

            WorldLoader.instance.current = new WorldLoader.LoadedLevel(level);
            MapApi.InCustomMap = true;
            ENT_Player.playerObject.Teleport(spawn.transform.position, spawn.transform.rotation, false);
            Host.Print($"[Info:WKMapLoader] Loaded map '{name}' ({map.parts.Count} parts).");
            MapApi.RaiseMapReset();
        }

        internal static void Leave()
        {
            if (levelRoot == null) return;
            UnityEngine.Object.Destroy(levelRoot);
            levelRoot = null;
            WorldLoader.instance.current = null;
            MapApi.InCustomMap = false;
            ENT_Player player = ENT_Player.playerObject;
            player.Teleport(Vector3.zero, Quaternion.identity, false);
            Host.Print("[Info:WKMapLoader] Left the map.");
            MapApi.RaiseMapReset();
        }
    }
}
