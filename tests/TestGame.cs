/*
 * Gives each test its own throwaway game folder. The constructor copies the built plug-ins into a
 * new temp directory, creates an empty config folder, lets the caller seed files, and then starts
 * the in-process host, which writes to one StringWriter. Run slices that writer so each call
 * returns only the text its own lines produced, while Output keeps the whole log. Host is called
 * statically, and the assembly attribute stops tests from running in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The start program run in-process on a copy of the built game folder, so each test may edit
    /// its own config, maps and plug-in files.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        /// <summary>
        /// Resolved once per run from the repository root, and every TestGame copies from it; if
        /// the built plugins folder is absent, Directory.GetDirectories in Copy throws.
        /// </summary>
        static readonly string BuiltPlugins = Path.Combine(RepoRoot(), "game", "BepInEx", "plugins");
        /// <summary>
        /// Collects all host output for the game's whole life: Run returns slices of it and Output
        /// returns all of it.
        /// </summary>
        readonly StringWriter output = new StringWriter();

        public TestGame(Action<TestGame> prepare = null)
        {
            // CreateTempSubdirectory adds a random suffix to the prefix, so each game gets a
            // fresh, empty folder.
            Root = Directory.CreateTempSubdirectory("track-game-").FullName;
            Copy(BuiltPlugins, Plugins);
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            // prepare runs after the copy and the config folder exist but before Host.Start, so
            // any configs, maps or sidecars it writes are what the game reads on load.
            prepare?.Invoke(this);
            Host.Start(Root, output);
        }

        public string Root { get; }
        public string Plugins => Path.Combine(Root, "BepInEx", "plugins");
        public string Output => output.ToString();

        public string StationsConfig => Path.Combine(Root, "BepInEx", "config", "local.whiteknuckle.stations.cfg");
        public string AppearanceConfig => Path.Combine(Root, "BepInEx", "config", "local.whiteknuckle.trackappearance.cfg");

        /// <summary>Runs the lines and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            // Marks where this call's output begins: if 120 characters were logged before,
            // everything from index 120 onward is returned, including log lines the commands
            // trigger.
            int from = output.GetStringBuilder().Length;
            foreach (string line in lines) Host.Run(line);
            return output.ToString().Substring(from);
        }

        public void WriteMap(string name, string json) =>
            File.WriteAllText(Path.Combine(Plugins, "WKMapLoader", "maps", name + ".json"), json);

        /// <summary>A flat floor with parts carrying the given tags, each part also pressing "wkpump id" for a station.</summary>
        public static string MapWithTags(params string[] tags)
        {
            StringBuilder sb = new StringBuilder("{ \"spawn\": [0, 0, 0], \"parts\": [\n");
            sb.Append("{ \"name\": \"Floor\", \"position\": [0, -0.5, 0], \"vertices\": 8, \"size\": [400, 1, 400], \"collider\": \"box\" }");
            for (int i = 0; i < tags.Length; i++)
            {
                // Only tags starting with "wkstation " get an action: the text after those ten
                // characters becomes the pump id, so "wkstation 3" yields "wkpump 3" and other
                // tags give a part without an action.
                string action = tags[i].StartsWith("wkstation ") ? $", \"action\": \"wkpump {tags[i].Substring(10)}\"" : "";
                // Parts sit three units apart along x at z 20, so Part2 is at x 6; the doubled
                // braces produce literal JSON braces.
                sb.Append($",\n{{ \"name\": \"Part{i}\", \"position\": [{i * 3}, 0, 20], \"tags\": [\"{tags[i]}\"]{action} }}");
            }
            return sb.Append("\n] }").ToString();
        }

        /// <summary>
        /// Stations(3) gives "wkstation 1" to "wkstation 3", numbered from 1, ready to pass to
        /// MapWithTags.
        /// </summary>
        public static string[] Stations(int count) => Enumerable.Range(1, count).Select(i => "wkstation " + i).ToArray();

        /// <summary>The live world object of that name.</summary>
        public static GameObject Find(string name) => Host.Find(name);

        /// <summary>
        /// Trims a trailing carriage return before the ordinal prefix match, so CRLF-ended lines
        /// still match.
        /// </summary>
        public static string[] Lines(string text, string prefix) =>
            text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith(prefix, StringComparison.Ordinal)).ToArray();

        public void Dispose()
        {
            // The host is stopped first, so the folder is deleted only after the game has finished
            // with it.
            Host.Stop();
            Directory.Delete(Root, true);
        }

        static void Copy(string from, string to)
        {
            // Every subdirectory is created before any file is copied, so File.Copy always finds
            // its target folder.
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
            // Covers a source with no subdirectories; File.Copy without overwrite cannot collide,
            // because the target is a fresh temp folder.
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)));
        }

        static string RepoRoot()
        {
            // Walks up from the test binary folder until the solution file appears; with none,
            // GetDirectoryName eventually returns null and Path.Combine throws.
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "TrackPlugins.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
