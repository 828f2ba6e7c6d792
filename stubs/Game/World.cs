// Stand-in for the game's world services: levels, the world loader, game manager, console, settings and asset database.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

public sealed class M_Level : MonoBehaviour
{
    public string levelName;
    public Transform spawnPosition;
    public bool customBounds;
    public Bounds levelBounds;
    // The bounds in the level's own space that the out-of-bounds check reads.
    Bounds currentBoundsLocal;
}

public sealed class WorldLoader : MonoBehaviour
{
    public static WorldLoader instance;
    internal LoadedLevel current;

    public sealed class LoadedLevel
    {
        readonly M_Level level;
        internal LoadedLevel(M_Level level) { this.level = level; }
        public M_Level GetLevel() => level;
    }

    void Awake() => instance = this;

    public LoadedLevel GetCurrentLevel() => current;
}

public sealed class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public bool isPaused;
    public ENT_Player localPlayer;

    void Awake() => gMan = this;

    // Levels load at once here, so there is never a loading screen in between.
    public static bool IsLoading() => false;

    public void Win() => Host.Print("[Win] The run is won.");
}

public sealed class CommandConsole : MonoBehaviour
{
    public static CommandConsole instance;
    readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    void Awake() => instance = this;

    public static void AddCommand(string command, Action<string[]> callback, bool cheat)
    {
        if (instance != null) instance.commands[command] = callback;
    }

    public static void Log(string message) => Host.Print(message);

    // Lines come from standard input; the console window is never open over the game.
    public static bool IsConsoleVisible() => false;

    internal void Execute(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (!commands.TryGetValue(words[0], out Action<string[]> callback))
        {
            Log("Unknown command: " + words[0]);
            return;
        }
        try { callback(words.Skip(1).ToArray()); }
        catch (Exception e) { Log($"Command '{words[0]}' failed: {e}"); }
    }
}

public static class SettingsManager
{
    public static Settings settings = new Settings();

    public sealed class Settings
    {
        public float brightness = 1f;
    }
}

public sealed class WKAssetDatabase
{
    public List<GameObject> denizenPrefabs = new List<GameObject>();
    public List<GameObject> entityPrefabs = new List<GameObject>();
    public List<GameObject> itemPrefabs = new List<GameObject>();
    public List<LevelAsset> levelAssets = new List<LevelAsset>();

    public sealed class LevelAsset
    {
        public string id;
        public AssetReference levelAssetReference;
    }
}

public static class CL_AssetManager
{
    internal static WKAssetDatabase database;

    public static WKAssetDatabase GetFullCombinedAssetDatabase() => database;
    public static WKAssetDatabase GetBaseAssetDatabase() => database;

    public static GameObject GetAssetGameObject(string name, string modId = "") =>
        database?.denizenPrefabs.Concat(database.entityPrefabs).Concat(database.itemPrefabs).FirstOrDefault(p => p != null && p.name == name);
}
