using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using WKMapLoader;

namespace StationMap
{
    /// <summary>
    /// The plugin needs the map loader to be present, because every tag, action, command and reset
    /// hook is registered through MapApi in Awake, and the whole run only ever operates while
    /// MapApi.InCustomMap is true.
    /// </summary>
    [BepInPlugin("local.whiteknuckle.stations", "TRACK Radar Stations, Mass, Roaches, Dead Face & Roof Elevator", "0.6.0")]
    [BepInDependency("lazar.wkmaploader")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The only level for which Begin builds the automatic 15-station layout when no stations
        /// were authored, and for which Update waits for a TRACK_AppliedMarker child before
        /// starting.
        /// </summary>
        private const string TargetTrackLevelName = "map_TRACK_start_test";
        /// <summary>
        /// World X distance between sail rows; a row index of -1, 0 or 1 times this gives the row's
        /// X, so the right sail sits at X = 3156.93 and the left one at X = -3156.93.
        /// </summary>
        private const float RowStepX = 3156.93f;
        /// <summary>
        /// World Z distance between neighbouring towers on a sail; tower index 3 lies at Z = 3 ×
        /// 235.90077 ≈ 707.70. Half of this step (117.950386) is used as the bridge offset between
        /// towers.
        /// </summary>
        private const float TowerStepZ = 235.90077f;
        /// <summary>
        /// Deck height for station bases and marker anchors; Remains never spawn below DeckY + 2.5
        /// = 17.5.
        /// </summary>
        private const float DeckY = 15f;
        /// <summary>
        /// Tower indices on each sail run from -10 to 10; the same value is also the default number
        /// of roaches per station cluster and bounds the sail lines drawn on the map.
        /// </summary>
        private const int MaxBeaconTowerRange = 10;
        /// <summary>
        /// Default expanded carry capacity; the config clamps it to 20..500 and the encumbered
        /// limit is always set to it plus 50.
        /// </summary>
        private const int TrackInventoryCapacity = 200;

        // Level & run state
        private M_Level level;
        /// <summary>
        /// Level that Begin was last called for. Update only calls Begin when the current level
        /// differs from it, so a level that fails validation in Begin is not retried every frame;
        /// Reset clears it so the next map load tries again.
        /// </summary>
        private M_Level attempted;
        /// <summary>
        /// Native Mass instance taken over during a run; null outside a run, which also makes
        /// UpdateMass a no-op.
        /// </summary>
        private DEN_DeathFloor mass;
        /// <summary>
        /// Controller built by SetupRoofElevator; it is null when the level provides its own
        /// stations, in which case completion goes straight to victory.
        /// </summary>
        private RoofElevatorController roofElevator;
        /// <summary>
        /// Gold halo above the start deck; UnlockRoofEvacuation recolours it green.
        /// </summary>
        private BeaconHaloBillboard startTowerHalo;
        /// <summary>
        /// Shared progress state: activation count, completion flag and pending pursuer waves.
        /// Begin and StopRun both reset it, and Activate, Update and the console commands all read
        /// or change it.
        /// </summary>
        private readonly RunState run = new RunState();
        /// <summary>
        /// Every GameObject the plugin creates during a run: layout root, elevator logic, faces,
        /// Remains and roaches. StopRun destroys every entry, so anything added here is cleaned up
        /// with the run.
        /// </summary>
        private readonly List<GameObject> spawned = new List<GameObject>();
        /// <summary>
        /// Materials, textures and meshes created at runtime; DestroyCreatedMaterials destroys and
        /// clears all three lists together.
        /// </summary>
        private readonly List<Material> createdMaterials = new List<Material>();
        private readonly List<Texture2D> createdTextures = new List<Texture2D>();
        private readonly List<Mesh> createdMeshes = new List<Mesh>();
        /// <summary>
        /// Starts empty rather than null, so the console's info and pump commands can run LINQ over
        /// it before any run.
        /// </summary>
        private StationMarker[] stations = Array.Empty<StationMarker>();
        private PursuerMarker[] pursuerPoints = Array.Empty<PursuerMarker>();
        /// <summary>
        /// Quad mesh, glow texture and material shared by every beacon halo; EnsureBeaconHaloAssets
        /// builds them lazily and DestroyCreatedMaterials nulls them, so each run rebuilds them.
        /// </summary>
        private Mesh sharedHaloQuadMesh;
        private Texture2D sharedHaloTexture;
        private Material sharedHaloMaterial;

        // Cached template prefabs & model templates
        private GameObject radarBodyTemplate;
        /// <summary>
        /// Radar model pieces found in the level by FindRadarTemplates; they are scene objects, so
        /// Begin and StopRun clear them rather than carrying them across levels.
        /// </summary>
        private GameObject radarButtonTemplate;
        /// <summary>
        /// Cached native prefabs or persistent disabled clones. Unlike the radar templates they
        /// survive StopRun, so a second run reuses them without loading again.
        /// </summary>
        private GameObject cachedRemainsPrefab;
        private GameObject cachedFacePrefab;
        private GameObject cachedRoachPrefab;
        private GameObject cachedGoldRoachPrefab;
        private GameObject cachedWhiteRoachPrefab;
        /// <summary>
        /// True while the matching loader coroutine runs; Begin checks them so a second coroutine
        /// is not started, and spawn code waits until the loader has finished.
        /// </summary>
        private bool loadingRemains, loadingFace, loadingRoach;
        /// <summary>
        /// Set once the marker roach clusters have been spawned, so they are spawned only once per
        /// run, either in Begin or on a later Update tick.
        /// </summary>
        private bool roachesSpawned;

        /// <summary>
        /// True only while the Mass visual root is scaled up, so StopRun restores the scale only
        /// when it was changed.
        /// </summary>
        private bool massScaled;
        private Vector3 oldMassVisualScale;
        private float oldMassCloseShake, oldMassRoarShake;
        /// <summary>
        /// height is the Mass Y that UpdateMass writes each frame; floor is the lowest Y reached by
        /// normal steps; pumpRemaining holds metres of pending downward pump from activations;
        /// nextSpawnAttempt and nextLampRefreshTime are Time.time gates.
        /// </summary>
        private float oldSpeed, oldMult, height, floor, pumpRemaining, nextSpawnAttempt, nextLampRefreshTime;
        /// <summary>
        /// running is the master flag for an active run; OnGUI, Activate and most of Update check
        /// it.
        /// </summary>
        private bool oldActive, running;
        private bool elevatorUnlocked, victoryTriggered;

        // Mass position before the run, restored on stop.
        private Vector3 oldPosition;
        /// <summary>
        /// Update ignores frames before readyFrame, which Reset pushes two frames ahead;
        /// trackWaitFrames counts frames spent waiting for the TRACK marker, at most 30.
        /// </summary>
        private int readyFrame, trackWaitFrames;

        // Offsets, overridable from TRACK_start_test.meta.json
        private Vector3 radarBtnLocalCenter = new Vector3(0.138f, 1.652f, 0.247f);
        /// <summary>
        /// World-space positions of the roof elevator button and cab; LoadTrackMetaJson may replace
        /// any of them, and the map overlay also uses the cab position for the lift distance.
        /// </summary>
        private Vector3 elevBtnWorldCenter = new Vector3(-18.138f, 149.047f, 4.959f);
        private Vector3 elevCabWorldPos = new Vector3(-15.781f, 145.070f, 4.92f);

        /// <summary>
        /// Live Dead Face instances; CountLiveFaces removes destroyed entries, so its count drives
        /// the phase number and the HUD labels.
        /// </summary>
        private readonly List<GameObject> activeFaceObjects = new List<GameObject>();
        /// <summary>
        /// Thresholds whose face has already been spawned this run, so each threshold yields only
        /// one face; BanishAllPursuers clears it.
        /// </summary>
        private readonly HashSet<int> spawnedFaceThresholds = new HashSet<int>();
        /// <summary>
        /// Ascending run counts at which a Dead Face spawns, replaced by ParseFaceThresholds in
        /// Awake and again in Begin.
        /// </summary>
        private int[] faceThresholds = new[] { 2, 6, 10, 13 };

        //TRACK map mode: Compact (corner radar), Expanded (center radar), Hidden (OFF).
        private enum MapDisplayMode { Compact, Expanded, Hidden }
        /// <summary>
        /// Current overlay mode; CycleMapMode steps through the enum values in order and wraps.
        /// </summary>
        private MapDisplayMode mapMode = MapDisplayMode.Compact;
        /// <summary>
        /// 1×1 white texture tinted through GUI.color for every rectangle and line in OnGUI;
        /// destroyed in OnDestroy.
        /// </summary>
        private Texture2D guiPixelTex;
        /// <summary>Native inventory / pouch capacities saved before expanding them on TRACK.</summary>
        private int savedUnencumbered = 5;
        /// <summary>
        /// Native capacities captured the first time the inventory is expanded; the defaults here
        /// only apply if capture never ran or the pouch field is missing.
        /// </summary>
        private int savedMaxEncumbered = 10;
        private int savedPouchCap = 5;
        /// <summary>
        /// Per-pouch original capacities, keyed by pouch instance, filled lazily by BumpPouch and
        /// read by RestorePouch.
        /// </summary>
        private readonly Dictionary<Inventory.Pouch, (int cap, int large)> savedPouchCaps = new Dictionary<Inventory.Pouch, (int cap, int large)>();
        /// <summary>
        /// True from the first expansion until RestoreInventoryCapacity, so originals are captured
        /// once and restored once.
        /// </summary>
        private bool inventoryExpanded;
        private GUIStyle guiTitleStyle, guiLabelStyle, guiSmallStyle;
        /// <summary>
        /// Clips resolved by name from memory; ResolveAudioClips fills only the ones still null, so
        /// they persist across runs.
        /// </summary>
        private AudioClip clipButtonPress, clipGeneratorOnline, clipVictory, clipElevChime, clipElevBeep;
        private readonly List<AudioClip> faceScreamClips = new List<AudioClip>();
        private Material matBtnOffline, matBtnOnline;
        /// <summary>
        /// Console instance the command was last registered with, compared by reference to detect a
        /// new console.
        /// </summary>
        private CommandConsole registeredConsole;

        // ESP32 gauge link
        private System.Net.Sockets.UdpClient hudUdp;
        /// <summary>
        /// Created lazily by the first send; OnDestroy closes the client.
        /// </summary>
        private System.Net.IPEndPoint hudEndpoint;
        /// <summary>
        /// Unscaled-time gate that limits telemetry to one packet every 0.2 s.
        /// </summary>
        private float nextHudSendTime;

        // Player-tunable gameplay config
        private ConfigEntry<bool> gameplayEnabled, showMapOnStart;
        /// <summary>
        /// Read with .Value each time it is used, so edits to the config file take effect without
        /// restarting, except faceThresholds, which is parsed only in Awake and Begin.
        /// </summary>
        private ConfigEntry<KeyCode> mapToggleKey;
        private ConfigEntry<string> faceThresholdsConfig;
        private ConfigEntry<float> rise, lateRiseMult, pumpDistance, pumpSpeed, startDepth, floorDepth,
                                    slowSpeed, mediumSpeed, fastSpeed, finalSpeed;
        private ConfigEntry<int> roachesPerStation, roachesOnActivate, inventoryLimit;
        private ConfigEntry<float> goldRoachChance, whiteRoachChance;
        private ConfigEntry<string> remainsPrefabOverride;

        /// <summary>
        /// Binds every config entry, then registers the map tags, the wkpump action, the console
        /// command and the MapReset hook; the tag handlers run when the loader applies a map and
        /// attach marker components that Begin later collects.
        /// </summary>
        private void Awake()
        {
            gameplayEnabled = Config.Bind("General", "Enabled", true,
                "Enable 15-radar Mass pumping, Roaches, slow Remains, Dead Face & Roof Elevator gameplay on TRACK.");
            inventoryLimit = Config.Bind("General", "InventoryCapacity", TrackInventoryCapacity,
                new ConfigDescription("Expanded item/pouch capacity on TRACK so player can carry many Injectors/Eyes/Pills.",
                    new AcceptableValueRange<int>(20, 500)));
            showMapOnStart = Config.Bind("General", "ShowTacticalMap", true,
                "Show the 3-sail tactical radar map at run start (press M or run 'wkstations map off' to fully turn it off anytime).");
            mapToggleKey = Config.Bind("General", "MapToggleKey", KeyCode.M,
                "Hotkey to cycle TRACK 3-sail tactical map (Compact -> Expanded -> OFF).");
            faceThresholdsConfig = Config.Bind("DeadFace", "SpawnAtActivations", "2,6,10,13",
                "Comma-separated radar activation counts at which new Dead Face instances emerge (escalating phases!).");
            // Parsed here so the value is valid before any run; Begin parses again, so a changed
            // setting applies from the next run.
            faceThresholds = ParseFaceThresholds(faceThresholdsConfig.Value);
            mapMode = showMapOnStart.Value ? MapDisplayMode.Compact : MapDisplayMode.Hidden;

            // Each Number entry is range-limited by the config system; for example RiseSpeed
            // accepts 0.01 to 20 m/s with a default of 0.22.
            rise = Number("Mass", "RiseSpeed", 0.22f, 0.01f, 20f);
            lateRiseMult = Number("Mass", "RiseMultiplierAfter12", 1.35f, 1f, 5f);
            pumpDistance = Number("Mass", "PumpDistance", 22f, 1f, 500f);
            pumpSpeed = Number("Mass", "PumpSpeed", 6.5f, 0.5f, 100f);
            startDepth = Number("Mass", "StartDepthBelowSpawn", 27f, 5f, 500f);
            floorDepth = Number("Mass", "MaximumDepthBelowSpawn", 72f, 10f, 2000f);

            slowSpeed = Number("Remains", "StartSpeedMps", 0.30f, 0.05f, 500f);
            mediumSpeed = Number("Remains", "AfterTwoSpeedMps", 0.35f, 0.05f, 500f);
            fastSpeed = Number("Remains", "AfterEightSpeedMps", 0.40f, 0.05f, 500f);
            finalSpeed = Number("Remains", "AfterTwelveSpeedMps", 0.45f, 0.05f, 500f);
            remainsPrefabOverride = Config.Bind("Remains", "ExactPrefabName", "",
                "Optional exact native prefab name override (defaults to Denizen_Remains_Active).");

            roachesPerStation = Config.Bind("Roaches", "RoachesPerStationCluster", MaxBeaconTowerRange,
                new ConfigDescription("Roaches spawned per tower/bridge cluster.", new AcceptableValueRange<int>(0, 30)));
            roachesOnActivate = Config.Bind("Roaches", "RoachesPerGeneratorActivation", 8,
                new ConfigDescription("Extra roaches emerging when a radar activates.", new AcceptableValueRange<int>(0, 40)));
            goldRoachChance = Config.Bind("Roaches", "GoldRoachChance", 0.15f,
                new ConfigDescription("Fraction of spawned roaches that are golden (Denizen_Roach_Gold).",
                    new AcceptableValueRange<float>(0f, 1f)));
            whiteRoachChance = Config.Bind("Roaches", "WhiteRoachChance", 0.10f,
                new ConfigDescription("Fraction of spawned roaches that are white/platinum (Denizen_Roach_Platinum).",
                    new AcceptableValueRange<float>(0f, 1f)));

            // Map tag "wkstation N" marks a part as station N. Arg gives -1 for a missing, extra
            // or non-numeric argument, so that case fails the 1..15 range check and throws like
            // any out-of-range ID.
            MapApi.RegisterTag("wkstation", delegate(MapPartInfo p)
            {
                int id = Arg(p.Args("wkstation"));
                if (id < 1 || id > 15) throw new ArgumentException("wkstation expects an ID from 1 to 15");
                p.GameObject.AddComponent<StationMarker>().Id = id;
            });

            // Only 0, 2, 8 and 12 are accepted, which are exactly the thresholds SpawnSlowRemains
            // gives distinct speeds to.
            MapApi.RegisterTag("wkdeadman", delegate(MapPartInfo p)
            {
                int threshold = Arg(p.Args("wkdeadman"));
                switch (threshold)
                {
                    case 0: case 2: case 8: case 12:
                        p.GameObject.AddComponent<PursuerMarker>().Threshold = threshold; break;
                    default: throw new ArgumentException("wkdeadman expects 0, 2, 8 or 12");
                }
            });
            // Count is limited to 1..100 per marker, though SpawnRoaches still caps the total
            // across all markers at 340.
            MapApi.RegisterTag("wkroaches", delegate(MapPartInfo p)
            {
                int c = Arg(p.Args("wkroaches"));
                if (c < 1 || c > 100) throw new ArgumentException("wkroaches expects 1..100");
                p.GameObject.AddComponent<RoachMarker>().Count = c;
            });
            // Map action that activates a station by ID; a bad argument becomes -1, which matches
            // no station, so Activate returns without effect.
            MapApi.RegisterAction("wkpump", args => Activate(Arg(args)));
            // Registered through MapApi here and also directly on CommandConsole in
            // EnsureConsoleCommandRegistered, with the same handler both times.
            MapApi.RegisterCommand("wkstations", HandleConsoleCommand);
            // Any map reset ends the run through Reset, which also schedules the two-frame delay
            // before Begin may run again.
            MapApi.MapReset += Reset;
            Logger.LogInfo("TRACK StationMap v0.4.0 loaded (15 grounded TheRadar stations across center+flanking rows, zero cubes, soft red beacons, ultra-slow Remains, real DEN_Face + MFace scream, 200-item inventory, roof Elevator instant clean win).");
        }

        /// <summary>
        /// Binds a float setting with an inclusive range and a shared description; used for all
        /// Mass and Remains tuning values.
        /// </summary>
        private ConfigEntry<float> Number(string section, string key, float value, float min, float max)
        {
            return Config.Bind(section, key, value,
                new ConfigDescription("Gameplay tuning value (metres / metres per second).",
                    new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// Returns the single argument as an int, or -1 when args is null, has any count other than
        /// one, or does not parse. Example: ["7"] gives 7, ["7","8"] gives -1.
        /// </summary>
        private static int Arg(string[] args) { int value; return args != null && args.Length == 1 && int.TryParse(args[0], out value) ? value : -1; }

        /// <summary>
        /// CommandConsole.instance can be replaced over the game's lifetime; comparing against the
        /// last registered instance registers the command once per new console instead of every
        /// frame.
        /// </summary>
        private void EnsureConsoleCommandRegistered()
        {
            CommandConsole current = CommandConsole.instance;
            if (current != null && current != registeredConsole)
            {
                registeredConsole = current;
                CommandConsole.AddCommand("wkstations", HandleConsoleCommand, false);
            }
        }

        /// <summary>
        /// Per-frame driver. The order matters: console registration happens even when gameplay is
        /// off, leaving a custom map resets, level changes restart the run, and only after Begin
        /// succeeds are the Mass, lamps, telemetry and spawns updated.
        /// </summary>
        private void Update()
        {
            try
            {
                EnsureConsoleCommandRegistered();
                // With gameplay disabled in config, Update stops here, after console registration.
                if (!gameplayEnabled.Value) return;
                if (!MapApi.InCustomMap)
                {
                    // Leaving the custom map ends any run; Reset also clears attempted, so
                    // returning to a map starts fresh.
                    if (running) Reset();
                    return;
                }
                // Waits out the frames set by Reset and any game loading before touching level or
                // player state.
                if (Time.frameCount < readyFrame || CL_GameManager.IsLoading()) return;

                WorldLoader worldLoader = WorldLoader.instance;
                // Null-conditional access leaves current null when there is no loader, no current
                // level or no level component, and the null check below then skips the frame.
                M_Level current = worldLoader == null ? null : worldLoader.GetCurrentLevel()?.GetLevel();
                // If the loaded level changes during a run, the whole run is stopped and restarted
                // once readyFrame is reached.
                if (running && current != level) { Reset(); return; }
                ENT_Player player = ENT_Player.playerObject;
                if (current == null || player == null || player.IsDead() || CL_GameManager.gMan == null || CL_GameManager.gMan.isPaused) return;

                // Begin runs once per level. If it fails validation, running stays false and
                // attempted keeps it from being called again for the same level.
                if (!running && current != attempted)
                {
                    // If the TRACK map is loaded, give it up to 30 frames to apply its own
                    // markers before building the fallback layout.
                    if (current.levelName == TargetTrackLevelName &&
                        current.transform.Find("TRACK_AppliedMarker") == null && trackWaitFrames < 30)
                    {
                        trackWaitFrames++;
                        return;
                    }
                    Begin(current);
                }
                if (!running) return;
                float dt = Time.deltaTime;
                // A zero delta time means no simulation step this frame, so all run updates,
                // including hotkey handling, are skipped.
                if (dt <= 0f) return;

                // Map toggle hotkey
                if (mapToggleKey != null && !CommandConsole.IsConsoleVisible() && Input.GetKeyDown(mapToggleKey.Value))
                {
                    CycleMapMode();
                }
                // Keep the expanded inventory capacity applied
                ApplyExpandedInventoryCapacity();

                UpdateMass(player, dt);
                UpdateNearestRedRadarLamps(player);
                UpdateEsp32HudTelemetry(player);

                // Spawning is checked on a 1.5 s cadence rather than every frame; Begin sets the
                // first check 0.5 s after start.
                if (Time.time >= nextSpawnAttempt)
                {
                    nextSpawnAttempt = Time.time + 1.5f;

                    // Spawn the map's roach clusters once the roach prefab is available.
                    if (!roachesSpawned && cachedRoachPrefab != null && !loadingRoach)
                    {
                        roachesSpawned = true;
                        SpawnRoaches(current.GetComponentsInChildren<RoachMarker>(true));
                    }

                    if (!elevatorUnlocked && !victoryTriggered)
                    {
                        // Spawn Remains for every pending pursuer wave, then Dead Faces at their thresholds.
                        foreach (int th in run.PendingPursuers().ToArray())
                        {
                            SpawnSlowRemains(th);
                        }
                        SpawnPendingDeadFaces(player);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Stations disabled for this attempt: " + ex);
                StopRun();
            }
        }

        /// <summary>Expand player inventory & pouch capacity on TRACK only (ON by default).</summary>
        private void ApplyExpandedInventoryCapacity()
        {
            Inventory inv = Inventory.instance;
            if (inv == null) return;
            int cap = Mathf.Clamp(inventoryLimit.Value, 20, 500);

            // Cache native originals on first activation
            if (!inventoryExpanded)
            {
                savedUnencumbered = inv.unencumberedItems;
                savedMaxEncumbered = inv.maxEncumberedItems;
                // The pouch capacity field is read by reflection and may be private; if it is
                // missing or not an int, the restore uses the default of 5.
                FieldInfo capFieldOrig = typeof(Inventory).GetField("pouchMaxCapacity",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (capFieldOrig != null)
                {
                    object v = capFieldOrig.GetValue(inv);
                    if (v is int) savedPouchCap = (int)v;
                }
                savedPouchCaps.Clear();
                inventoryExpanded = true;
            }

            // changed starts true when the main limits differ from the target; BumpPouch can also
            // set it, and CalculateEncumberance runs only when something actually changed.
            bool changed = inv.unencumberedItems != cap || inv.maxEncumberedItems != cap + 50;

            // A pouch already at or above cap in both capacities is left alone, so pouches that
            // were larger than the cap keep their size. The original pair is stored only the first
            // time, so later passes cannot overwrite it with expanded values.
            void BumpPouch(Inventory.Pouch p) {
                if (p == null) return;
                if (p.maxCapacity < cap || p.maxLargeCapacity < cap)
                {
                    // Each pouch's own capacities are kept for the restore, once per run.
                    if (!savedPouchCaps.ContainsKey(p)) savedPouchCaps[p] = (p.maxCapacity, p.maxLargeCapacity);
                    p.maxCapacity = cap;
                    p.maxLargeCapacity = cap;
                    p.UpdatePouch();
                    changed = true;
                }
            }

            inv.unencumberedItems = cap;
            inv.maxEncumberedItems = cap + 50;

            FieldInfo capField = typeof(Inventory).GetField("pouchMaxCapacity",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (capField != null) capField.SetValue(inv, cap);

            // Only update pouch capacities; never clear the inventory
            List<Inventory.Pouch> allPouches = inv.GetAllPouches();
            if (allPouches != null) { foreach (Inventory.Pouch p in allPouches) BumpPouch(p); }
            FieldInfo pouchStorage = typeof(Inventory).GetField("pouches", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            List<Inventory.Pouch> store = pouchStorage != null ? pouchStorage.GetValue(inv) as List<Inventory.Pouch> : null;
            if (store != null) { foreach (Inventory.Pouch p in store) BumpPouch(p); }
            if (changed) inv.CalculateEncumberance(false);
        }

        /// <summary>Restore native inventory caps on run end / map quit.</summary>
        private void RestoreInventoryCapacity()
        {
            if (!inventoryExpanded) return;
            inventoryExpanded = false;
            Inventory inv = Inventory.instance;
            if (inv == null) return;
            inv.unencumberedItems = savedUnencumbered;
            inv.maxEncumberedItems = savedMaxEncumbered;
            FieldInfo capField = typeof(Inventory).GetField("pouchMaxCapacity",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (capField != null) capField.SetValue(inv, savedPouchCap);
            // A pouch that was raised gets its own capacities back; any other gets the saved pouch capacity.
            void RestorePouch(Inventory.Pouch p) {
                if (p == null) return;
                (int cap, int large) c = savedPouchCaps.TryGetValue(p, out var own) ? own : (savedPouchCap, savedPouchCap);
                p.maxCapacity = c.cap; p.maxLargeCapacity = c.large; p.UpdatePouch();
            }
            List<Inventory.Pouch> allPouches = inv.GetAllPouches();
            if (allPouches != null) { foreach (Inventory.Pouch p in allPouches) RestorePouch(p); }
            // Only update pouch capacities; never clear the inventory
            FieldInfo pouchStorage = typeof(Inventory).GetField("pouches", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            List<Inventory.Pouch> store = pouchStorage != null ? pouchStorage.GetValue(inv) as List<Inventory.Pouch> : null;
            if (store != null) { foreach (Inventory.Pouch p in store) RestorePouch(p); }
            // Runs even when nothing differs, unlike the expand path, so encumbrance is always
            // recalculated after a restore.
            inv.CalculateEncumberance(false);
        }

        /// <summary>
        /// Every 0.6 s, passes each still-lit station lamp to FXManager in order of distance.
        /// Activated stations drop out because Activate clears both Activated and lampActive state,
        /// leaving only the lamps the player still needs.
        /// </summary>
        private void UpdateNearestRedRadarLamps(ENT_Player player)
        {
            if (FXManager.fxMan == null || stations == null || stations.Length == 0) return;
            if (Time.time < nextLampRefreshTime) return;
            nextLampRefreshTime = Time.time + 0.6f;

            Vector3 pPos = player.transform.position;

            // Sort unlit stations farthest first, so the nearest lamp is moved to the front of the queue last.
            List<StationMarker> nearestUnlit = stations
                .Where(s => s != null && !s.Activated && s.BeaconLamp != null && s.BeaconLamp.lampActive)
                .OrderByDescending(s => (s.transform.position - pPos).sqrMagnitude)
                .ToList();

            for (int i = 0; i < nearestUnlit.Count; i++)
            {
                FXManager.fxMan.MoveLampToFrontOfQueue(nearestUnlit[i].BeaconLamp);
            }
        }

        /// <summary>
        /// Moves the Mass each frame. advance is the pump consumed this frame: with PumpSpeed 6.5
        /// and dt 0.02 it is 0.13 m, so one 22 m pump takes about 3.4 s to drain. It is capped by
        /// pumpRemaining so pumping never overshoots what was earned.
        /// </summary>
        private void UpdateMass(ENT_Player player, float dt)
        {
            // Continuous pump drain: never snap to a stale target
            if (mass == null) return;
            float advance = Mathf.Min(pumpRemaining, pumpSpeed.Value * dt);
            pumpRemaining -= advance;

            // After unlock or victory the Mass sinks away and is switched off
            if (elevatorUnlocked || victoryTriggered)
            {
                // After unlock or victory the Mass sinks at 2.5 × PumpSpeed (16.25 m/s by
                // default), stops at floor - 80 and is switched off once below floor - 75, so it
                // disappears rather than sitting under the player.
                height = Mathf.Max(floor - 80f, height - pumpSpeed.Value * 2.5f * dt);
                mass.transform.position = new Vector3(player.transform.position.x, height, player.transform.position.z);
                if (height <= floor - 75f && mass.IsActive()) mass.SetActive(false);
                return;
            }

            // From 12 activations on, the rise speed is multiplied; with defaults 0.22 × 1.35 =
            // 0.297 m/s.
            float speed = run.Count >= 12 ? rise.Value * lateRiseMult.Value : rise.Value;
            // The next height comes from MassStep.Next, given the rise speed, frame time, this
            // frame's pump advance and the floor.
            height = MassStep.Next(height, speed, dt, advance, floor);
            Vector3 p = player.transform.position;
            // The Mass is recentred under the player's X and Z every frame, so only its height
            // carries gameplay meaning.
            mass.transform.position = new Vector3(p.x, height, p.z);

            // Drive the native texture offset as the Mass follows the player
            if (mass.deathFloorRenderer != null && mass.deathFloorRenderer.material != null)
            {
                // Shifting the texture by the player's position keeps the surface pattern fixed in
                // the world while the mesh moves with the player; the 0.1 minimum keeps the
                // divisor from reaching zero.
                float scale = Mathf.Max(0.1f, mass.offsetScale);
                mass.deathFloorRenderer.material.SetTextureOffset("_MainTex", new Vector2(p.z, p.x) / scale);
            }
        }

        // ESP32 HUD LOGIC
        private void SendEsp32Udp(string line)
        {
            try
            {
                if (hudUdp == null)
                {
                    hudUdp = new System.Net.Sockets.UdpClient();
                    hudEndpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 42100);
                }
                byte[] data = System.Text.Encoding.UTF8.GetBytes(line);
                hudUdp.Send(data, data.Length, hudEndpoint);
            }
            catch { }
        }

        /// <summary>
        /// Every 0.2 s of unscaled time, sends a state line. Example: 4 stations done, player 12.34
        /// m above the Mass, nearest pursuer 48 m away, no win gives "STATE 4 15 12.3 48.0 0".
        /// Nearest stays 999 when there is no face or Remains.
        /// </summary>
        private void UpdateEsp32HudTelemetry(ENT_Player player)
        {
            if (Time.unscaledTime < nextHudSendTime) return;
            nextHudSendTime = Time.unscaledTime + 0.2f;

            float depth = Mathf.Max(0f, player.transform.position.y - height);
            float nearest = 999f;
            for (int f = 0; f < activeFaceObjects.Count; f++)
            {
                GameObject faceGo = activeFaceObjects[f];
                if (faceGo == null) continue;
                float dist = Vector3.Distance(player.transform.position, faceGo.transform.position);
                if (dist < nearest) nearest = dist;
            }
            for (int i = 0; i < spawned.Count; i++)
            {
                GameObject remainsGo = spawned[i];
                // Only spawned entries carrying DEN_Remains_Active count here, so roaches in the
                // same list do not affect the distance.
                if (remainsGo == null || remainsGo.GetComponent<DEN_Remains_Active>() == null) continue;
                float dist = Vector3.Distance(player.transform.position, remainsGo.transform.position);
                if (dist < nearest) nearest = dist;
            }

            SendEsp32Udp(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "STATE {0} 15 {1:F1} {2:F1} {3}",
                run.Count, depth, nearest, (victoryTriggered ? 1 : 0)
            ));
        }

        /// <summary>
        /// Starts a run on a level. It records the attempt, clears old pursuers, reads config and
        /// meta data, finds or builds the 15 stations, validates them, takes over the native Mass,
        /// expands the inventory and starts prefab loading. Every early return leaves running
        /// false.
        /// </summary>
        private void Begin(M_Level current)
        {
            attempted = current;
            elevatorUnlocked = false; victoryTriggered = false; roachesSpawned = false;
            BanishAllPursuers(); // Clear all persistent Faces/Remains scene-wide from previous session!

            // Re-read per run; a null config entry falls back to the default list.
            faceThresholds = ParseFaceThresholds(faceThresholdsConfig?.Value ?? "2,6,10,13");
            mapMode = showMapOnStart.Value ? MapDisplayMode.Compact : MapDisplayMode.Hidden;
            // Cleared so that FindRadarTemplates looks only at this level and no old elevator
            // receives progress updates.
            roofElevator = null; radarBodyTemplate = null; radarButtonTemplate = null;

            // Load calibrated button/cab positions from the map's meta.json
            LoadTrackMetaJson();

            // BuildButtonMaterials destroys every previously created asset, including the halo
            // assets, so it has to run before the layout build creates new halos.
            ResolveAudioClips();
            BuildButtonMaterials();

            // Stations authored through the wkstation tag take priority; the automatic layout is
            // built only when there are none and the level is the TRACK level.
            stations = current.GetComponentsInChildren<StationMarker>(true);
            if (stations.Length == 0 && current.levelName == TargetTrackLevelName)
            {
                ExpandLevelBounds(current);
                FindRadarTemplates(current);
                BuildTrackAutoGameplayLayout(current);
                SetupRoofElevator(current, GetInteractLayer());
                // Collected again after the build, since the generated stations did not exist at
                // the first lookup.
                stations = current.GetComponentsInChildren<StationMarker>(true);
            }

            // A custom map without stations is not a station map, so Begin returns quietly,
            // running stays false and no error is logged.
            if (stations.Length == 0)
            {
                return;
            }
            // Tag IDs are limited to 1..15, so 15 stations with 15 distinct IDs means every ID
            // from 1 to 15 is present exactly once.
            if (stations.Length != 15 || stations.Select(s => s.Id).Distinct().Count() != 15)
            {
                Logger.LogError($"Map requires exactly 15 unique station IDs (1..15); found {stations.Length}.");
                return;
            }

            pursuerPoints = current.GetComponentsInChildren<PursuerMarker>(true);
            mass = DEN_DeathFloor.instance;
            if (mass == null) { Logger.LogError("Native DEN_DeathFloor (Mass) is unavailable."); return; }

            // The native Mass state is saved before any change, and StopRun restores exactly these
            // values.
            oldActive = mass.IsActive(); oldSpeed = mass.GetCurrentSpeed(); oldMult = mass.GetCurrentSpeedMult(); oldPosition = mass.transform.position;
            oldMassCloseShake = mass.closeScreenShake; oldMassRoarShake = mass.roarShake;
            mass.closeScreenShake = 0f; // disable native screen shake
            mass.roarShake = 0f;

            // Keep visible native Mass model scaled to fill the whole 3-sail map area
            if (mass.visualRoot != null)
            {
                oldMassVisualScale = mass.visualRoot.transform.localScale;
                // Only X and Z are scaled (×35), so the Mass spreads over the sail area without
                // getting thicker.
                mass.visualRoot.transform.localScale = new Vector3(oldMassVisualScale.x * 35f, oldMassVisualScale.y, oldMassVisualScale.z * 35f);
                massScaled = true;
            }

            level = current; run.Reset(); pumpRemaining = 0f;
            // Depths are measured from the level's spawn point, or from the player when the level
            // has none.
            float spawnY = current.spawnPosition != null ? current.spawnPosition.position.y : ENT_Player.playerObject.transform.position.y;
            // Using the larger depth keeps the floor at or below the start height. Example with
            // spawn Y 15 and defaults: the start height is 15 - 27 = -12 and the floor is 15 - 72
            // = -57.
            floor = spawnY - Mathf.Max(floorDepth.Value, startDepth.Value);
            // Native speed and multiplier are zeroed so only UpdateMass moves the Mass during the
            // run.
            height = spawnY - startDepth.Value; running = true; mass.SetSpeed(0f); mass.SetSpeedMultiplier(0f);
            Vector3 p = ENT_Player.playerObject.transform.position;
            mass.transform.position = new Vector3(p.x, height, p.z);
            mass.SetActive(true);

            ApplyExpandedInventoryCapacity(); // Enforce expanded carry / pouch capacity instantly

            // A synchronous search of loaded assets runs first; coroutines are started below only
            // for prefabs it could not find.
            TryFindPrefabsInMemory();

            // Load native Remains, Face & Roach prefabs in the background
            if (cachedRemainsPrefab == null && !loadingRemains) StartCoroutine(LoadRemainsPrefabRoutine());
            if (cachedFacePrefab == null && !loadingFace) StartCoroutine(LoadFacePrefabRoutine());
            // The roach loader is started if any of the three variants is missing, since it fills
            // the gold and white slots as well.
            if ((cachedRoachPrefab == null || cachedGoldRoachPrefab == null || cachedWhiteRoachPrefab == null) && !loadingRoach) StartCoroutine(LoadRoachPrefabRoutine());

            // Spawn the map's roach clusters right away if the prefab is already known.
            if (cachedRoachPrefab != null && !loadingRoach)
            {
                roachesSpawned = true;
                SpawnRoaches(current.GetComponentsInChildren<RoachMarker>(true));
            }

            // The first spawn check happens 0.5 s after the run starts; after that Update uses 1.5
            // s steps.
            nextSpawnAttempt = Time.time + 0.5f;

            // Publishes the progress count to the map as the "generators" variable, which Activate
            // keeps updated.
            MapApi.SetVar("generators", "0");
            MapApi.ShowTitle("SISYPHUS // 15 — 0/15 BEACONS ([M] MAP)");
            Logger.LogInfo($"TRACK v0.6.0 started: 15 radars across 3 sails (±{MaxBeaconTowerRange}), DeadFace phases=[{string.Join(",", faceThresholds)}], MapStart={mapMode}, RoofElevator={roofElevator != null}, InvCap={inventoryLimit.Value}, Remains={cachedRemainsPrefab != null}, DeadFace={cachedFacePrefab != null}.");
        }

        /// <summary>Resolve TRACK_start_test.meta.json next to the plugin, in the WKMapLoader maps folder, or anywhere under plugins.</summary>
        private string ResolveMetaPath()
        {
            string loc = Path.GetDirectoryName(Info.Location);
            if (!string.IsNullOrEmpty(loc))
            {
                string sibling = Path.Combine(loc, "maps", "TRACK_start_test.meta.json");
                if (File.Exists(sibling)) return sibling;
            }
            // WKMapLoader maps folder fallback
            string wkMaps = Path.Combine(Paths.PluginPath, "WKMapLoader", "maps", "TRACK_start_test.meta.json");
            if (File.Exists(wkMaps)) return wkMaps;
            // Search anywhere under Plugins
            try
            {
                // Errors from the recursive search, such as unreadable folders, are ignored so
                // that the fallback path is returned.
                string[] found = Directory.GetFiles(Paths.PluginPath, "TRACK_start_test.meta.json", SearchOption.AllDirectories);
                if (found.Length > 0) return found[0];
            }
            catch { }
            return wkMaps;
        }

        /// <summary>Read calibrated button and elevator positions from TRACK_start_test.meta.json.</summary>
        private void LoadTrackMetaJson()
        {
            try
            {
                string metaPath = ResolveMetaPath();
                if (!File.Exists(metaPath)) return;
                string txt = File.ReadAllText(metaPath);

                if (TryMatchVector(txt, "button_local_center", out Vector3 rlc)) radarBtnLocalCenter = rlc;
                if (TryMatchVector(txt, "button_world_center", out Vector3 ebc)) elevBtnWorldCenter = ebc;
                if (TryMatchVector(txt, "cab_unity_pos", out Vector3 ecp)) elevCabWorldPos = ecp;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to read TRACK_start_test.meta.json (using calibrated defaults): " + ex.Message);
            }
        }

        /// <summary>
        /// Matches "key": [x, y, z] with optional whitespace and parses each number with the
        /// invariant culture. Example: "cab_unity_pos": [-15.781, 145.07, 4.92] gives (-15.781,
        /// 145.07, 4.92). Text like 1.2.3 passes the pattern but fails TryParse, so the method
        /// returns false.
        /// </summary>
        private static bool TryMatchVector(string txt, string key, out Vector3 vec)
        {
            vec = Vector3.zero;
            Match match = Regex.Match(txt, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[\\s*([-0-9.eE+]+)\\s*,\\s*([-0-9.eE+]+)\\s*,\\s*([-0-9.eE+]+)\\s*\\]");
            if (!match.Success) return false;
            if (float.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
                && float.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y)
                && float.TryParse(match.Groups[3].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
            {
                vec = new Vector3(x, y, z);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by mesh name or object name. If several objects match, the last one found wins
        /// for each template.
        /// </summary>
        private void FindRadarTemplates(M_Level current)
        {
            foreach (MeshFilter mf in current.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                string meshName = mf.sharedMesh.name ?? "";
                if (meshName == "TRACK_TheRadar_Body" || mf.gameObject.name == "TRACK_TheRadar_Body")
                {
                    radarBodyTemplate = mf.gameObject;
                }
                else if (meshName == "TRACK_TheRadar_Button" || mf.gameObject.name == "TRACK_TheRadar_Button")
                {
                    radarButtonTemplate = mf.gameObject;
                }
            }
        }

        /// <summary>
        /// Builds the roof elevator under the level. The controller reads progress through
        /// GetActivatedCount and calls TriggerCleanInstantVictory through OnInstantWin; a lamp and
        /// a reusable trigger button are added as children of the logic object, so all of them are
        /// destroyed along with it.
        /// </summary>
        private void SetupRoofElevator(M_Level current, int interactLayer)
        {
            GameObject logic = new GameObject("TRACK_RoofElevatorLogic");
            logic.transform.SetParent(current.transform, false);
            logic.transform.position = elevCabWorldPos;
            spawned.Add(logic);

            RoofElevatorController ctrl = logic.AddComponent<RoofElevatorController>();
            // Falls back to the victory and press clips when the elevator-specific clips were not
            // found in memory.
            ctrl.ClipChime = clipElevChime ?? clipVictory;
            ctrl.ClipBeep = clipElevBeep ?? clipButtonPress;
            ctrl.GetActivatedCount = () => run.Count;
            ctrl.OnInstantWin = TriggerCleanInstantVictory;

            // Red roof status lantern for native FX
            GameObject lampGo = new GameObject("RoofElevatorLamp");
            lampGo.transform.SetParent(logic.transform, false);
            lampGo.transform.position = elevCabWorldPos + new Vector3(0f, 3.8f, 0f);
            CL_Lamp roofLamp = lampGo.AddComponent<CL_Lamp>();
            roofLamp.lampActive = true;
            roofLamp.range = 14f; roofLamp.curRange = 14f;
            roofLamp.startColor = new Color(0.95f, 0.22f, 0.12f);
            roofLamp.color = roofLamp.startColor;
            roofLamp.intensity = 0.35f; roofLamp.attentuation = 1; roofLamp.emissiveMult = 1.0f;
            roofLamp.bypassLightmap = 1f; roofLamp.forwardPlusHiddenMult = 1f; roofLamp.prioritizeOnEnable = false;
            if (FXManager.fxMan != null) FXManager.fxMan.UpdateLamp(roofLamp);
            ctrl.StatusLamp = roofLamp;

            // Reusable call button trigger (BoxCollider + CL_Button + WKMapLoader MapLabel)
            GameObject buttonGo = new GameObject("RoofElevatorButton");
            buttonGo.layer = interactLayer;
            buttonGo.transform.SetParent(logic.transform, false);
            // The trigger sits 0.3 m along X from the button centre, at cab height plus 2.85 m,
            // and uses the button's Z.
            buttonGo.transform.position = new Vector3(elevBtnWorldCenter.x + 0.3f, elevCabWorldPos.y + 2.85f, elevBtnWorldCenter.z);

            BoxCollider buttonCollider = buttonGo.AddComponent<BoxCollider>();
            buttonCollider.size = new Vector3(1.15f, 3.2f, 1.8f);
            buttonCollider.isTrigger = true;

            ObjectTagger tagger = buttonGo.AddComponent<ObjectTagger>();
            tagger.AddTag("Button");

            CL_Button buttonComp = buttonGo.AddComponent<CL_Button>();
            buttonComp.active = true;
            buttonComp.maxPresses = 0;       // infinite reusable button!
            buttonComp.pressCooldown = 0.35f;
            buttonComp.hammerCanPress = true;
            buttonComp.projectilesCanPress = true;
            buttonComp.pressSound = clipElevBeep ?? clipButtonPress;
            buttonComp.activeEvent = new UnityEngine.Events.UnityEvent();
            // Each press is forwarded to the controller, which decides what the press does.
            buttonComp.activeEvent.AddListener(() => ctrl.OnButtonPressed());
            ctrl.Button = buttonComp;

            MapLabel mapLabel = buttonGo.AddComponent<MapLabel>();
            ctrl.Label = mapLabel;

            // The button starts at 0 of 15; Activate updates it after each station.
            ctrl.UpdateProgress(0, 15);
            roofElevator = ctrl;

            Logger.LogInfo($"Roof Elevator_Tether_01 wired at {elevCabWorldPos} (button trigger at {buttonGo.transform.position}, zero blocking colliders, zero cubes).");
        }

        // ── Level & run lifecycle ──
        private static void ExpandLevelBounds(M_Level target)
        {
            if (target == null) return;
            Bounds b = new Bounds(Vector3.zero, new Vector3(24000f, 4000f, 24000f));
            target.customBounds = true;
            target.levelBounds = b;
            FieldInfo boundsField = typeof(M_Level).GetField("currentBoundsLocal",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (boundsField != null) boundsField.SetValue(target, b);
            ENT_Player player = ENT_Player.playerObject;
            if (player != null)
            {
                FieldInfo oob = typeof(ENT_Player).GetField("oobCounter",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (oob != null) oob.SetValue(player, 0f);
            }
        }

        /// <summary>
        /// Builds the default TRACK layout under one root parented to the level: the start halo, 15
        /// stations (5 per sail), roach markers at each station and bridge and around the start,
        /// and the four Remains anchors.
        /// </summary>
        private void BuildTrackAutoGameplayLayout(M_Level current)
        {
            // Build root gameplay container stored inside level hierarchy to guarantee it's properly loaded/unloaded
            GameObject root = new GameObject("TRACK_StationsGameplay");
            root.transform.SetParent(current.transform, false);
            spawned.Add(root);

            int interactLayer = GetInteractLayer();

            EnsureBeaconHaloAssets();

            // Local player-aiding gold beacon over the elevator at the START deck.
            startTowerHalo = CreateBeaconHalo(root.transform, "StartTower_LiftHalo",
                new Vector3(0f, 160f, 0f), new Color(0.96f, 0.78f, 0.34f, 0.78f), 4.0f, 0.011f, 52f, 0f);

            // Positions for all 15 radar stations spread across the 3 sails (5 per sail)
            List<(int id, int rowIndex, int towerIndex, Vector3 pos, float yaw, Vector3 towerCenter, Vector3 bridge)> placements =
                new List<(int, int, int, Vector3, float, Vector3, Vector3)>();

            // IDs follow build order: 1–5 on the centre sail, 6–10 on the left, 11–15 on the
            // right, and within each sail by distance from the start because PickSailTowers
            // returns its list sorted that way.
            int nextId = 1;
            void AddSailStations(int row, List<int> towerIndices)
            {
                float xPos = row * RowStepX;
                foreach (int towerIdx in towerIndices)
                {
                    float zPos = towerIdx * TowerStepZ;
                    Vector3 towerCenter = new Vector3(xPos, DeckY, zPos);

                    Vector3 stationPos; float yaw; Vector3 bridge;
                    // Centre stations sit 13.5 m from the tower towards the start. Example tower
                    // +3: tower Z ≈ 707.70, station Z ≈ 694.20, yaw 180. The bridge marker sits
                    // half a tower step (117.95) towards the start.
                    if (row == 0)
                    {
                        // Center row: station beside the tower on the side facing the start
                        bool posZ = towerIdx > 0;
                        stationPos = new Vector3(0f, DeckY, zPos + (posZ ? -13.5f : 13.5f));
                        yaw = posZ ? 180f : 0f;
                        bridge = new Vector3(0f, 15.2f, zPos + (posZ ? -117.950386f : 117.950386f));
                    }
                    else if (row < 0)
                    {
                        // Left row: station shifted +12.2f in X, yawed 90°
                        stationPos = new Vector3(xPos + 12.2f, DeckY, zPos);
                        yaw = 90f;
                        bridge = new Vector3(xPos, 15.2f, zPos + (towerIdx >= 0 ? -117.950386f : 117.950386f));
                    }
                    else
                    {
                        // Right row: station shifted -12.2f in X, yawed -90°
                        stationPos = new Vector3(xPos - 12.2f, DeckY, zPos);
                        yaw = -90f;
                        bridge = new Vector3(xPos, 15.2f, zPos + (towerIdx >= 0 ? -117.950386f : 117.950386f));
                    }

                    placements.Add((nextId++, row, towerIdx, stationPos, yaw, towerCenter, bridge));
                }
            }

            // 5 of 15 radars on center deck
            AddSailStations(0, PickSailTowers(true, true));
            // 5 of 15 radars on left deck
            AddSailStations(-1, PickSailTowers(false, false));
            // 5 of 15 radars on right deck
            AddSailStations(1, PickSailTowers(false, false));

            foreach ((int id, int rowIndex, int towerIndex, Vector3 pos, float yaw, Vector3 towerCenter, Vector3 bridge) in placements)
            {
                BuildRadarStation(root.transform, id, rowIndex, towerIndex, pos, towerCenter,
                    Quaternion.Euler(0f, yaw, 0f), interactLayer);
                // The bridge cluster gets half the tower count, but never fewer than 4: with 10
                // per station the clusters are 10 and 5. With 0 the tower marker is skipped and
                // the bridge marker still gets 4.
                AddRoachMarker(root.transform, $"Roaches_Tower_{id:00}", pos + Vector3.up * 0.2f, roachesPerStation.Value);
                AddRoachMarker(root.transform, $"Roaches_Bridge_{id:00}", bridge, Mathf.Max(4, roachesPerStation.Value / 2));
            }

            // Spawn anchors (Cluster near start)
            AddRoachMarker(root.transform, "Roaches_StartNorth", new Vector3(0f, DeckY + 0.2f, 14.5f), 8);
            AddRoachMarker(root.transform, "Roaches_StartSouth", new Vector3(0f, DeckY + 0.2f, -14.5f), 8);
            AddRoachMarker(root.transform, "Roaches_StartWest", new Vector3(-11.5f, DeckY + 0.2f, 0f), 8);
            AddRoachMarker(root.transform, "Roaches_StartEast", new Vector3(11.5f, DeckY + 0.2f, -4f), 6);

            // Remains wave anchors
            AddPursuerMarker(root.transform, "RemainsSpawn_00", 0, new Vector3(0f, DeckY + 2.5f, -110f));
            AddPursuerMarker(root.transform, "RemainsSpawn_02", 2, new Vector3(0f, DeckY + 2.5f, 110f));
            AddPursuerMarker(root.transform, "RemainsSpawn_08", 8, new Vector3(0f, DeckY + 2.5f, -115f));
            AddPursuerMarker(root.transform, "RemainsSpawn_12", 12, new Vector3(0f, DeckY + 2.5f, 115f));

            // Builds tags such as "C+1" or "L-3" from row and tower index for the log line.
            string idList = string.Join(", ", placements.Select(p => $"{(p.rowIndex < 0 ? "L" : (p.rowIndex > 0 ? "R" : "C"))}{p.towerIndex:+0;-0;0}"));
            Logger.LogInfo($"Built 15 grounded TheRadar stations strictly on 3 sails (±{MaxBeaconTowerRange} max): [{idList}] (customModel={radarBodyTemplate != null}, soft radial tower halos active, zero cubes).");

            // Randomly pick 5 towers per sail, sorted by distance from the start.
            List<int> PickSailTowers(bool excludeZero, bool forceNearStart)
            {
                HashSet<int> picks = new HashSet<int>();
                List<int> posPool = new List<int>();
                List<int> negPool = new List<int>();
                for (int i = 1; i <= MaxBeaconTowerRange; i++) { posPool.Add(i); negPool.Add(-i); }
                Shuffle(posPool);
                Shuffle(negPool);

                if (forceNearStart)
                {
                    // One station on a tower right next to the start.
                    int startNeighbor = UnityEngine.Random.value < 0.5f ? 1 : -1;
                    picks.Add(startNeighbor);
                }
                else if (!excludeZero)
                {
                    // Range's upper bound is exclusive for ints, so this picks from -2 to 2.
                    int nearTower = UnityEngine.Random.Range(-2, 3);
                    picks.Add(nearTower);
                }

                // Take at most 2 towers from each side's shuffled pool
                int posNeeded = picks.Count(p => p > 0);
                foreach (int c in posPool)
                {
                    if (picks.Count >= 5) break;
                    if (posNeeded >= 2) break;
                    if (picks.Add(c)) posNeeded++;
                }
                int negNeeded = picks.Count(p => p < 0);
                foreach (int c in negPool)
                {
                    if (picks.Count >= 5) break;
                    if (negNeeded >= 2) break;
                    if (picks.Add(c)) negNeeded++;
                }

                // Fill up to 5 from the remaining towers in random order
                List<int> fallback = new List<int>();
                // The fallback pool covers -10..10 minus the picks (and minus 0 for the centre),
                // so the list is never short of the 5 needed.
                for (int i = -MaxBeaconTowerRange; i <= MaxBeaconTowerRange; i++)
                {
                    if (excludeZero && i == 0) continue;
                    if (!picks.Contains(i)) fallback.Add(i);
                }
                Shuffle(fallback);
                foreach (int c in fallback)
                {
                    if (picks.Count >= 5) break;
                    picks.Add(c);
                }

                List<int> finalList = picks.ToList();
                finalList.Sort((a, b) => Math.Abs(a).CompareTo(Math.Abs(b)));
                return finalList;
            }

            // Fisher–Yates shuffle: each position from the end is swapped with a random index at
            // or below it.
            void Shuffle(List<int> list)
            {
                for (int i = list.Count - 1; i > 0; i--)
                {
                    int r = UnityEngine.Random.Range(0, i + 1);
                    int tmp = list[i]; list[i] = list[r]; list[r] = tmp;
                }
            }
        }

        /// <summary>
        /// Builds one station: a marker object at the given position and rotation, an optional
        /// cloned radar body and button cap, a red lamp, three halos, and a single-use trigger
        /// button whose press calls Activate with this station's ID.
        /// </summary>
        private void BuildRadarStation(Transform parent, int id, int rowIndex, int towerIndex, Vector3 worldPos, Vector3 towerCenter, Quaternion rot, int interactLayer)
        {
            GameObject go = new GameObject($"GeneratorStation_{id:00}");
            go.transform.SetParent(parent, false);
            go.transform.position = worldPos;
            go.transform.rotation = rot;

            StationMarker marker = go.AddComponent<StationMarker>();
            marker.Id = id;
            marker.RowIndex = rowIndex;
            marker.TowerIndex = towerIndex;

            // Cloned radar body
            if (radarBodyTemplate != null)
            {
                // Only re-seat Y if the model's mesh bottom is not already near local Y=0
                Vector3 modelLocalPos = radarBodyTemplate.transform.position;
                MeshFilter templateMf = radarBodyTemplate.GetComponent<MeshFilter>();
                if (templateMf != null && templateMf.sharedMesh != null)
                {
                    float meshMinY = templateMf.sharedMesh.bounds.min.y;
                    float ySeat = -meshMinY - 0.05f;
                    // If authored position differs from calculated seat height, replace only Y
                    if (Mathf.Abs(modelLocalPos.y + meshMinY) > 0.25f)
                        modelLocalPos.y = ySeat;
                }

                GameObject body = UnityEngine.Object.Instantiate(radarBodyTemplate, go.transform, false);
                body.name = "TheRadarBody";
                // Clones are put on layer 0 so they are not on the interact layer used by the
                // separate trigger button.
                body.layer = 0;
                body.transform.localPosition = modelLocalPos;
                body.transform.localRotation = Quaternion.identity;
                body.transform.localScale = Vector3.one;
                body.SetActive(true);

                if (body.GetComponent<ObjectMaterial>() == null)
                {
                    ObjectMaterial om = body.AddComponent<ObjectMaterial>();
                    om.type = ObjectMaterial.MaterialType.Metal;
                }

                // Solid collider on the base
                BoxCollider bodyCol = go.AddComponent<BoxCollider>();
                bodyCol.center = new Vector3(0f, 1.85f, 0.05f);
                bodyCol.size = new Vector3(0.45f, 3.7f, 0.45f);

                // Cloned button cap (visual only), kept at the same offset from the body as in the template,
                // painted with the offline material until the station is activated.
                MeshRenderer buttonRend = null;
                if (radarButtonTemplate != null)
                {
                    // The button cap keeps the same offset from the body as in the template's
                    // world layout, added to the possibly re-seated body position.
                    Vector3 relLocal = radarButtonTemplate.transform.position - radarBodyTemplate.transform.position;
                    Vector3 buttonLocal = modelLocalPos + relLocal;
                    GameObject btnCap = UnityEngine.Object.Instantiate(radarButtonTemplate, go.transform, false);
                    btnCap.name = "TheRadarButtonVisual";
                    btnCap.layer = 0;
                    btnCap.transform.localPosition = buttonLocal;
                    btnCap.transform.localRotation = Quaternion.identity;
                    btnCap.transform.localScale = Vector3.one;
                    btnCap.SetActive(true);
                    buttonRend = btnCap.GetComponent<MeshRenderer>();
                    if (buttonRend != null) buttonRend.sharedMaterial = matBtnOffline;
                }
                marker.ButtonRenderer = buttonRend;
            }

            // Red OFF-beacon lamp
            GameObject lampGo = new GameObject("RedBeaconLamp");
            lampGo.transform.SetParent(go.transform, false);
            // The lamp sits 4.4 m up and 0.6 m forward in station space; Activate and
            // UnlockRoofEvacuation switch it off.
            lampGo.transform.localPosition = new Vector3(0f, 4.4f, 0.6f);

            CL_Lamp lamp = lampGo.AddComponent<CL_Lamp>();
            lamp.lampActive = true;
            lamp.range = 34f;
            lamp.curRange = 34f;
            lamp.startColor = new Color(1.0f, 0.14f, 0.04f);
            lamp.color = lamp.startColor;
            lamp.intensity = 0.64f;
            lamp.attentuation = 1;
            lamp.emissiveMult = 1.0f;
            lamp.bypassLightmap = 1.0f;
            lamp.forwardPlusHiddenMult = 1.0f;
            lamp.prioritizeOnEnable = false;
            if (FXManager.fxMan != null) FXManager.fxMan.UpdateLamp(lamp);
            marker.BeaconLamp = lamp;

            Color beaconLobeColor = new Color(1f, 0.16f, 0.05f, 0.92f);
            // Each station's halos get their own phase (0.67 per ID), with the mid and top halos
            // offset by a further 0.5 and 1.0.
            float phaseOffset = id * 0.67f;

            // Halos are parented to the layout root rather than the station: the low one just
            // above the lamp, the mid and top ones above the tower centre at Y 58 and 128.
            // Activate hides all three through BeaconHalos.
            BeaconHaloBillboard low = CreateBeaconHalo(parent, $"BeaconHalo_Low_{id:00}",
                worldPos + new Vector3(0f, 4.25f, 0f), beaconLobeColor,
                baseSize: 1.4f, angularFactor: 0.0045f, maxSize: 16f, phase: phaseOffset);
            BeaconHaloBillboard mid = CreateBeaconHalo(parent, $"BeaconHalo_Mid_{id:00}",
                new Vector3(towerCenter.x, 58f, towerCenter.z), beaconLobeColor,
                baseSize: 2.6f, angularFactor: 0.0085f, maxSize: 36f, phase: phaseOffset + 0.5f);
            BeaconHaloBillboard top = CreateBeaconHalo(parent, $"BeaconHalo_Top_{id:00}",
                new Vector3(towerCenter.x, 128f, towerCenter.z), beaconLobeColor,
                baseSize: 3.6f, angularFactor: 0.0125f, maxSize: 56f, phase: phaseOffset + 1.0f);
            marker.BeaconHalos = new GameObject[] { low.gameObject, mid.gameObject, top.gameObject };

            // Trigger collider on the model's button.
            GameObject btnGo = new GameObject($"GeneratorButton_{id:00}");
            btnGo.layer = interactLayer;
            btnGo.transform.SetParent(go.transform, false);
            // radarBtnLocalCenter can be replaced from the meta file, so the trigger follows the
            // calibrated button position.
            btnGo.transform.localPosition = radarBtnLocalCenter;

            BoxCollider col = btnGo.AddComponent<BoxCollider>();
            col.size = new Vector3(0.55f, 0.65f, 0.42f);
            col.isTrigger = true;

            ObjectTagger tagger = btnGo.AddComponent<ObjectTagger>();
            tagger.AddTag("Button");

            // Single-use press button
            CL_Button button = btnGo.AddComponent<CL_Button>();
            button.active = true;
            // One press only, so the hammer, projectiles or the player can activate a station
            // once.
            button.maxPresses = 1;
            button.pressCooldown = 0.25f;
            button.hammerCanPress = true;
            button.projectilesCanPress = true;
            button.pressSound = clipButtonPress;
            button.activeEvent = new UnityEngine.Events.UnityEvent();
            // The lambda captures this station's id, so each button activates only its own
            // station.
            button.activeEvent.AddListener(() => Activate(id));
            marker.Button = button;

            // Label for console management
            string sideCode = rowIndex < 0 ? "L" : (rowIndex > 0 ? "R" : "C");
            MapLabel lbl = btnGo.AddComponent<MapLabel>();
            lbl.title = $"RADAR {id:00} [{sideCode}{towerIndex:+0;-0;0}]";
            lbl.description = "Press button or hit with Hammer to pump Mass down";
            marker.Label = lbl;
        }

        /// <summary>
        /// Builds each shared halo asset only if it is null. Because DestroyCreatedMaterials nulls
        /// all three fields, every run gets a fresh set, and every halo created in that run shares
        /// the same mesh and material.
        /// </summary>
        private void EnsureBeaconHaloAssets()
        {
            if (sharedHaloQuadMesh == null)
            {
                Mesh quad = new Mesh { name = "TRACK_BeaconHaloQuad" };
                // A unit quad centred on the origin in the XY plane, with normals facing -Z; the
                // triangle order 0,2,1 / 1,2,3 makes the two halves of the square.
                quad.vertices = new[] {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(-0.5f,  0.5f, 0f), new Vector3(0.5f,  0.5f, 0f) };
                quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
                quad.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
                sharedHaloQuadMesh = quad;
                createdMeshes.Add(quad);
            }

            if (sharedHaloTexture == null)
            {
                const int size = 64;
                Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = "TRACK_BeaconRadialGlow",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                Color[] pixels = new Color[size * size];
                // Distances are normalised so the centre is 0 and the middle of each edge is 1.
                // Example: at rr = 0 the alpha is 1 and the shade is 1; at rr = 0.5 the alpha is
                // about 0.35 and the shade about 0.85; from rr = 0.96 outward the pixel is fully
                // transparent.
                float center = (size - 1) * 0.5f;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float dx = (x - center) / center;
                        float dy = (y - center) / center;
                        float rr = Mathf.Sqrt(dx * dx + dy * dy);
                        if (rr >= 0.96f) { pixels[y * size + x] = new Color(1f, 1f, 1f, 0f); continue; }
                        // vign fades the alpha to 0 over the last 0.24 before the cut-off at 0.96,
                        // so the disc has no hard edge.
                        float vign = Mathf.Clamp01((0.96f - rr) / 0.24f);
                        float core = Mathf.Exp(-rr * rr * 16f);
                        float alpha = Mathf.Clamp01(Mathf.Exp(-rr * rr * 3.8f) * vign * 0.88f + core * 0.45f);
                        float shade = Mathf.Lerp(0.85f, 1f, core);
                        pixels[y * size + x] = new Color(shade, shade, shade, alpha);
                    }
                }
                tex.SetPixels(pixels);
                // Uploads without updating mipmaps (there are none) and marks the texture
                // non-readable, freeing its CPU copy.
                tex.Apply(false, true);
                sharedHaloTexture = tex;
                createdTextures.Add(tex);
            }

            if (sharedHaloMaterial == null)
            {
                // Tries the sprite shader first, then the game's unlit transparent shader by name,
                // then by scanning loaded shaders.
                Shader shader = Shader.Find("Sprites/Default")
                                ?? Shader.Find("Dark Machine/SHDR_Base_UnlitTransparent")
                                ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s != null && s.name == "Dark Machine/SHDR_Base_UnlitTransparent");
                Material mat = new Material(shader) { name = "WKMap_TRACK_BeaconHalo" };
                // Each property is set only if the chosen shader has it, so the same code works
                // with either shader.
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", sharedHaloTexture);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                if (mat.HasProperty("_IgnoreFog")) mat.SetFloat("_IgnoreFog", 1f);
                if (mat.HasProperty("_Bright")) mat.SetFloat("_Bright", 0f);
                if (mat.HasProperty("_Shading")) mat.SetFloat("_Shading", 0f);
                if (mat.HasProperty("_DitherAmount")) mat.SetFloat("_DitherAmount", 0f);
                if (mat.HasProperty("_Wiggle")) mat.SetFloat("_Wiggle", 0f);
                if (mat.HasProperty("_WorldWiggleModifier")) mat.SetFloat("_WorldWiggleModifier", 0f);
                if (mat.HasProperty("_ROUNDMULT")) mat.SetFloat("_ROUNDMULT", 0f);
                // 3150 places the halos in the transparent part of the render queue, after opaque
                // geometry.
                mat.renderQueue = 3150;
                sharedHaloMaterial = mat;
                createdMaterials.Add(mat);
            }
        }

        /// <summary>
        /// Creates one halo object using the shared assets and sets its billboard parameters.
        /// MinSize is at least 0.9 and at least 70% of the base size: base 1.4 gives 0.98, base 2.6
        /// gives 1.82.
        /// </summary>
        private BeaconHaloBillboard CreateBeaconHalo(Transform parent, string name, Vector3 worldPos,
            Color color, float baseSize, float angularFactor, float maxSize, float phase)
        {
            GameObject g = new GameObject(name) { layer = 0 };
            g.transform.SetParent(parent, false);
            g.transform.position = worldPos;

            MeshFilter mf = g.AddComponent<MeshFilter>();
            mf.sharedMesh = sharedHaloQuadMesh;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = sharedHaloMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            BeaconHaloBillboard comp = g.AddComponent<BeaconHaloBillboard>();
            comp.BaseColor = color;
            comp.BaseSize = baseSize;
            comp.AngularFactor = angularFactor;
            comp.MinSize = Mathf.Max(0.9f, baseSize * 0.7f);
            comp.MaxSize = maxSize;
            comp.Phase = phase;
            return comp;
        }

        /// <summary>
        /// A count of zero or less creates nothing, so a cluster can be disabled through config.
        /// </summary>
        private static void AddRoachMarker(Transform parent, string name, Vector3 pos, int count)
        {
            if (count <= 0) return;
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.position = pos;
            g.AddComponent<RoachMarker>().Count = count;
        }

        /// <summary>
        /// Creates an anchor object with a PursuerMarker for the given wave threshold.
        /// </summary>
        private static void AddPursuerMarker(Transform parent, string name, int threshold, Vector3 pos)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.position = pos;
            g.AddComponent<PursuerMarker>().Threshold = threshold;
        }

        // Layers & Materials
        private static int GetInteractLayer()
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player != null)
            {
                int mask = player.interactMask.value;
                if ((mask & (1 << 22)) != 0) return 22;
                for (int bit = 0; bit < 32; bit++)
                    if ((mask & (1 << bit)) != 0) return bit;
            }
            return 22;
        }

        /// <summary>
        /// Destroys all previously created assets first, then builds the red offline and green
        /// online button materials from the first loaded material on the game's base shader.
        /// Materials named with the WKMap_ prefix are excluded, so the plugin's own copies are
        /// never used as the template.
        /// </summary>
        private void BuildButtonMaterials()
        {
            DestroyCreatedMaterials();

            Material buttonTemplate = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(mat =>
                mat != null && mat.shader != null && mat.shader.name == "Dark Machine/SHDR_Base" && !(mat.name ?? "").StartsWith("WKMap_"));
            // Without a template, the base shader by name is tried, then Standard.
            Shader fallbackShader = buttonTemplate != null ? buttonTemplate.shader : (Shader.Find("Dark Machine/SHDR_Base") ?? Shader.Find("Standard"));

            matBtnOffline = MakeEmissiveMat(buttonTemplate, fallbackShader, "WKMap_STATION_BtnOffline", new Color(0.95f, 0.18f, 0.06f), 1.4f);
            matBtnOnline = MakeEmissiveMat(buttonTemplate, fallbackShader, "WKMap_STATION_BtnOnline", new Color(0.18f, 0.85f, 0.42f), 1.3f);
        }

        /// <summary>
        /// Copies the template, or makes a new material from the fallback shader. It clears noise,
        /// shimmer and corruption effects, sets white textures and the given colour for both albedo
        /// and emission, and registers the material for destruction. Each property is set only when
        /// the shader has it.
        /// </summary>
        private Material MakeEmissiveMat(Material template, Shader fallback, string matName, Color col, float emiMult)
        {
            Material mat = template != null ? new Material(template) : new Material(fallback);
            mat.name = matName;
            if (mat.HasProperty("_Noise")) mat.SetTexture("_Noise", Texture2D.whiteTexture);
            if (mat.HasProperty("_Shimmer")) mat.SetFloat("_Shimmer", 0f);
            if (mat.HasProperty("_ShimmerTextureMix")) mat.SetFloat("_ShimmerTextureMix", 0f);
            if (mat.HasProperty("_CorruptAmount")) mat.SetFloat("_CorruptAmount", 0f);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", Texture2D.whiteTexture);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", col);
            if (mat.HasProperty("_Emission")) mat.SetTexture("_Emission", Texture2D.whiteTexture);
            if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", col);
            if (mat.HasProperty("_EmissionMultiplier")) mat.SetFloat("_EmissionMultiplier", emiMult);
            if (mat.HasProperty("_Shading")) mat.SetFloat("_Shading", 0.15f);
            createdMaterials.Add(mat);
            return mat;
        }

        private void DestroyCreatedMaterials()
        {
            for (int i = 0; i < createdMaterials.Count; i++)
                if (createdMaterials[i] != null) UnityEngine.Object.Destroy(createdMaterials[i]);
            createdMaterials.Clear();
            for (int i = 0; i < createdTextures.Count; i++)
                if (createdTextures[i] != null) UnityEngine.Object.Destroy(createdTextures[i]);
            createdTextures.Clear();
            for (int i = 0; i < createdMeshes.Count; i++)
                if (createdMeshes[i] != null) UnityEngine.Object.Destroy(createdMeshes[i]);
            createdMeshes.Clear();
            matBtnOffline = matBtnOnline = null;
            sharedHaloMaterial = null;
            sharedHaloTexture = null;
            sharedHaloQuadMesh = null;
        }

        /// <summary>
        /// Resolves clips from every loaded AudioClip. Only clips that are still null are looked
        /// up, so once found they stay for the plugin's lifetime; the face scream list, by
        /// contrast, is rebuilt on every call.
        /// </summary>
        private void ResolveAudioClips()
        {
            AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
            // Every pattern is tried for an exact, case-insensitive name match before any
            // substring match. Example: a clip named exactly "mech_civilian_elevator_button_beep"
            // beats any clip merely containing "button".
            AudioClip FindExactOrPartial(string[] patterns)
            {
                foreach (string pat in patterns)
                {
                    AudioClip exact = clips.FirstOrDefault(c => c != null && string.Equals(c.name, pat, StringComparison.OrdinalIgnoreCase));
                    if (exact != null) return exact;
                }
                foreach (string pat in patterns)
                {
                    AudioClip partial = clips.FirstOrDefault(c => c != null && c.name.IndexOf(pat, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (partial != null) return partial;
                }
                return null;
            }

            // Button press, generator activation, victory and elevator sounds
            if (clipButtonPress == null) clipButtonPress = FindExactOrPartial(new[] { "mech_civilian_elevator_button_beep", "button", "switch", "click", "lever" });
            if (clipGeneratorOnline == null) clipGeneratorOnline = FindExactOrPartial(new[] { "power", "generator", "machine", "hydraulic", "horn" });
            if (clipVictory == null) clipVictory = FindExactOrPartial(new[] { "elevator_chime1", "computer_chime_new", "chime", "bell", "complete" });
            if (clipElevChime == null) clipElevChime = FindExactOrPartial(new[] { "elevator_chime1", "computer_chime_new", "chime" });
            if (clipElevBeep == null) clipElevBeep = FindExactOrPartial(new[] { "mech_civilian_elevator_button_beep", "button" });

            // Face spawn screams
            faceScreamClips.Clear();
            // The scream list keeps only exact name matches, in this order, without duplicates;
            // PlayRealFaceSpawnScream uses its first entry.
            string[] targetNames = new[] {
                "MFace_hunt_start1", "MFace_hunt_start2", "den_face_call",
                "MFace_bark1", "MFace_bark2",
                "den_face_distant1", "den_face_distant2"
            };
            foreach (string nm in targetNames)
            {
                AudioClip exact = clips.FirstOrDefault(c => c != null && string.Equals(c.name, nm, StringComparison.OrdinalIgnoreCase));
                if (exact != null && !faceScreamClips.Contains(exact)) faceScreamClips.Add(exact);
            }
        }

        /// <summary>
        /// Called for each face spawn. It rescans memory for clips, then uses the first known
        /// scream, or else the first clip in the face's own audio handler whose name contains
        /// hunt_start or face_call. The sound plays at the player's position, so it is heard at
        /// full volume.
        /// </summary>
        private void PlayRealFaceSpawnScream(GameObject faceGo, ENT_Player player)
        {
            if (player == null) return;
            ResolveAudioClips();

            // Prefer a known scream clip found in memory
            AudioClip clip = faceScreamClips.FirstOrDefault();

            // Otherwise scan the spawned face's UT_AudioClipHandler
            if (clip == null && faceGo != null)
            {
                UT_AudioClipHandler handler = faceGo.GetComponentInChildren<UT_AudioClipHandler>(true);
                if (handler != null && handler.groups != null)
                {
                    foreach (UT_AudioClipHandler.AudioGroup group in handler.groups)
                    {
                        if (group?.audioSets == null) continue;
                        foreach (UT_AudioClipHandler.AudioSet set in group.audioSets)
                        {
                            if (set?.clips == null) continue;
                            AudioClip c = set.clips.FirstOrDefault(x => x != null && (
                                x.name.IndexOf("hunt_start", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                x.name.IndexOf("face_call", StringComparison.OrdinalIgnoreCase) >= 0));
                            if (c != null)
                            {
                                clip = c;
                                break;
                            }
                        }
                        if (clip != null) break;
                    }
                }
            }

            if (clip != null)
            {
                AudioManager.PlaySound(clip, player.transform.position, 1.0f, 1.0f, 0f, false, 0.85f, null, "");
                Logger.LogInfo($"Played authentic Dead Face (DEN_Face) scream '{clip.name}' (len={clip.length:F2}s).");
            }
            else
            {
                Logger.LogWarning("No MFace_hunt_start / den_face_call clip found in memory.");
            }
        }

        /// <summary>
        /// A roach counts only if it has DEN_Roach and its name contains none of the excluded
        /// variant words, compared case-insensitively. A null object is rejected.
        /// </summary>
        private static bool IsValidCrawlerRoach(GameObject go)
        {
            if (go == null || go.GetComponent<DEN_Roach>() == null) return false;
            string n = go.name ?? "";
            return n.IndexOf("Navmesh", StringComparison.OrdinalIgnoreCase) < 0
                && n.IndexOf("Explosive", StringComparison.OrdinalIgnoreCase) < 0
                && n.IndexOf("Flying", StringComparison.OrdinalIgnoreCase) < 0
                && n.IndexOf("Tick", StringComparison.OrdinalIgnoreCase) < 0
                && n.IndexOf("Hopper", StringComparison.OrdinalIgnoreCase) < 0
                && n.IndexOf("Giant", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Looks for prefabs without loading anything: first by asset name, then in the combined
        /// asset database, then among loaded objects whose scene has no roots, i.e. ones not placed
        /// in a loaded scene. Each slot is filled only if it is still null.
        /// </summary>
        private void TryFindPrefabsInMemory()
        {
            WKAssetDatabase db = CL_AssetManager.GetFullCombinedAssetDatabase() ?? CL_AssetManager.GetBaseAssetDatabase();
            GameObject[] dbPrefabs = db != null
                ? db.denizenPrefabs.Concat(db.entityPrefabs).Where(p => p != null).Distinct().ToArray()
                : Array.Empty<GameObject>();

            // Roaches must be plain crawlers (no Navmesh/Explosive/Flying/Tick/Hopper/Giant variants)
            GameObject[] roachDbPrefabs = dbPrefabs.Where(IsValidCrawlerRoach).Distinct().ToArray();
            GameObject[] sceneInActive = Resources.FindObjectsOfTypeAll<DEN_Roach>()
                .Where(r => r != null && r.gameObject.scene.rootCount == 0 && IsValidCrawlerRoach(r.gameObject))
                .Select(r => r.gameObject).Distinct().ToArray();

            if (cachedRemainsPrefab == null)
            {
                // When an exact Remains name is configured it is tried first; if it is not found,
                // the normal chain below still runs.
                if (!string.IsNullOrEmpty(remainsPrefabOverride.Value))
                    cachedRemainsPrefab = CL_AssetManager.GetAssetGameObject(remainsPrefabOverride.Value, "") ??
                                          dbPrefabs.FirstOrDefault(p => p.name.Equals(remainsPrefabOverride.Value, StringComparison.OrdinalIgnoreCase));
                cachedRemainsPrefab = cachedRemainsPrefab
                                       ?? CL_AssetManager.GetAssetGameObject("Denizen_Remains_Active", "")
                                       ?? dbPrefabs.FirstOrDefault(p => p.GetComponent<DEN_Remains_Active>() != null)
                                       ?? Resources.FindObjectsOfTypeAll<DEN_Remains_Active>().FirstOrDefault(r => r != null && r.gameObject.scene.rootCount == 0)?.gameObject;
            }
            if (cachedFacePrefab == null)
            {
                cachedFacePrefab = CL_AssetManager.GetAssetGameObject("Denizen_Face", "")
                                    ?? dbPrefabs.FirstOrDefault(p => p.GetComponent<DEN_Face>() != null)
                                    ?? Resources.FindObjectsOfTypeAll<DEN_Face>().FirstOrDefault(f => f != null && f.gameObject.scene.rootCount == 0)?.gameObject;
            }
            if (cachedRoachPrefab == null)
            {
                // Named roach assets are accepted only if they pass the crawler check. The plain
                // roach then falls back to any crawler whose name has neither Gold nor Plat.
                GameObject r = CL_AssetManager.GetAssetGameObject("Denizen_Roach", "");
                if (IsValidCrawlerRoach(r)) cachedRoachPrefab = r;
                cachedRoachPrefab = cachedRoachPrefab
                                     ?? roachDbPrefabs.FirstOrDefault(p => p.name.Equals("Denizen_Roach", StringComparison.OrdinalIgnoreCase))
                                     ?? sceneInActive.FirstOrDefault(p => p.name.Equals("Denizen_Roach", StringComparison.OrdinalIgnoreCase))
                                     ?? roachDbPrefabs.FirstOrDefault(p => p.name.IndexOf("Gold", StringComparison.OrdinalIgnoreCase) < 0 && p.name.IndexOf("Plat", StringComparison.OrdinalIgnoreCase) < 0)
                                     ?? sceneInActive.FirstOrDefault(p => p.name.IndexOf("Gold", StringComparison.OrdinalIgnoreCase) < 0 && p.name.IndexOf("Plat", StringComparison.OrdinalIgnoreCase) < 0);
            }
            if (cachedGoldRoachPrefab == null)
            {
                GameObject r = CL_AssetManager.GetAssetGameObject("Denizen_Roach_Gold", "");
                if (IsValidCrawlerRoach(r)) cachedGoldRoachPrefab = r;
                cachedGoldRoachPrefab = cachedGoldRoachPrefab
                                        ?? roachDbPrefabs.FirstOrDefault(p => p.name.Equals("Denizen_Roach_Gold", StringComparison.OrdinalIgnoreCase))
                                        ?? sceneInActive.FirstOrDefault(p => p.name.Equals("Denizen_Roach_Gold", StringComparison.OrdinalIgnoreCase))
                                        ?? roachDbPrefabs.FirstOrDefault(p => p.name.IndexOf("Gold", StringComparison.OrdinalIgnoreCase) >= 0)
                                        ?? sceneInActive.FirstOrDefault(p => p.name.IndexOf("Gold", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (cachedWhiteRoachPrefab == null)
            {
                GameObject r = CL_AssetManager.GetAssetGameObject("Denizen_Roach_Platinum", "");
                if (IsValidCrawlerRoach(r)) cachedWhiteRoachPrefab = r;
                cachedWhiteRoachPrefab = cachedWhiteRoachPrefab
                                          ?? roachDbPrefabs.FirstOrDefault(p => p.name.Equals("Denizen_Roach_Platinum", StringComparison.OrdinalIgnoreCase))
                                          ?? sceneInActive.FirstOrDefault(p => p.name.Equals("Denizen_Roach_Platinum", StringComparison.OrdinalIgnoreCase))
                                          ?? roachDbPrefabs.FirstOrDefault(p => p.name.IndexOf("Plat", StringComparison.OrdinalIgnoreCase) >= 0)
                                          ?? sceneInActive.FirstOrDefault(p => p.name.IndexOf("Plat", StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        /// <summary>
        /// Coroutine that loads up to 12 level assets whose IDs mention Abyss, M4_, Face or
        /// Interlude, with Abyss first, and takes the first DEN_Face found. It clones that face
        /// into a disabled, persistent template before the asset can be released.
        /// </summary>
        private IEnumerator LoadFacePrefabRoutine()
        {
            loadingFace = true;
            // Search Abyss / M4 / Face / Interlude levels for a DEN_Face, Abyss first
            var abyssHolders = CL_AssetManager.GetFullCombinedAssetDatabase()?.levelAssets?
                .Where(la => la != null && la.levelAssetReference != null && la.levelAssetReference.RuntimeKeyIsValid()
                             && (la.id.IndexOf("Abyss", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 la.id.IndexOf("M4_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 la.id.IndexOf("Face", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 la.id.IndexOf("Interlude", StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(la => la.id.IndexOf("Abyss", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
                .Take(12).ToList();
            if (abyssHolders != null)
            {
                foreach (var holder in abyssHolders)
                {
                    // Only the call that starts the load sits inside try, because a yield cannot
                    // appear in a try block with a catch; started tells the code after it whether
                    // there is a handle to wait on.
                    AsyncOperationHandle<GameObject> handle = default;
                    bool started = false;
                    try
                    {
                        handle = Addressables.LoadAssetAsync<GameObject>(holder.levelAssetReference);
                        started = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"Face Addressables load failed for {holder.id}: {ex.Message}");
                    }
                    if (!started) continue;
                    // Yielding the handle suspends the coroutine until the asset load completes.
                    yield return handle;
                    if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                    {
                        DEN_Face faceObj = handle.Result.GetComponentInChildren<DEN_Face>(true);
                        if (faceObj != null)
                        {
                            GameObject template = UnityEngine.Object.Instantiate(faceObj.gameObject);
                            template.name = "TRACK_FaceTemplate";
                            template.SetActive(false);
                            // Kept across scene loads and inactive, so it never appears in the
                            // world and each spawn instantiates a fresh copy from it.
                            UnityEngine.Object.DontDestroyOnLoad(template);
                            cachedFacePrefab = template;
                            Logger.LogInfo($"Extracted native DEN_Face ('{faceObj.gameObject.name}') from '{holder.id}'!");
                            break;
                        }
                    }
                    if (handle.IsValid()) Addressables.Release(handle);
                }
            }
            if (cachedFacePrefab == null) Logger.LogWarning("Could not locate native DEN_Face prefab in memory or Abyss Addressables.");
            // Cleared on every path out of the loop, so SpawnPendingDeadFaces can go ahead once
            // the search is over, even without a prefab.
            loadingFace = false;
        }

        /// <summary>
        /// Same pattern as the face loader for DEN_Remains_Active. Candidates are ordered
        /// RottenDuct_01 first, then other RottenDuct IDs, then Delta_Pier, then the rest, limited
        /// to 10.
        /// </summary>
        private IEnumerator LoadRemainsPrefabRoutine()
        {
            loadingRemains = true;
            // Search Rotten Duct / Pier / Lab levels for a DEN_Remains_Active
            var remainsHolders = CL_AssetManager.GetFullCombinedAssetDatabase()?.levelAssets?
                .Where(la => la != null && la.levelAssetReference != null && la.levelAssetReference.RuntimeKeyIsValid()
                             && (la.id.IndexOf("RottenDuct", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 la.id.IndexOf("M3_Delta_Pier", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 la.id.IndexOf("M3_Habitation_Pier", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 la.id.IndexOf("Lab_Haunted", StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(la => la.id.IndexOf("RottenDuct_01", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : (la.id.IndexOf("RottenDuct", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : (la.id.IndexOf("Delta_Pier", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 3)))
                .Take(10).ToList();
            if (remainsHolders != null)
            {
                foreach (var holder in remainsHolders)
                {
                    AsyncOperationHandle<GameObject> handle = default;
                    bool started = false;
                    try
                    {
                        handle = Addressables.LoadAssetAsync<GameObject>(holder.levelAssetReference);
                        started = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"Remains Addressables load failed for {holder.id}: {ex.Message}");
                    }
                    if (!started) continue;
                    yield return handle;
                    if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                    {
                        DEN_Remains_Active rem = handle.Result.GetComponentInChildren<DEN_Remains_Active>(true);
                        if (rem != null)
                        {
                            GameObject template = UnityEngine.Object.Instantiate(rem.gameObject);
                            template.name = "TRACK_RemainsTemplate";
                            template.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(template);
                            cachedRemainsPrefab = template;
                            Logger.LogInfo($"Extracted native DEN_Remains_Active ('{rem.gameObject.name}') from '{holder.id}'.");
                            break;
                        }
                    }
                    if (handle.IsValid()) Addressables.Release(handle);
                }
            }
            loadingRemains = false;
        }

        /// <summary>
        /// Searches up to 8 level assets whose IDs mention Roach or Silos, RoachRun first. One
        /// asset can fill several of the three variant slots, and the loop stops as soon as all
        /// three are filled.
        /// </summary>
        private IEnumerator LoadRoachPrefabRoutine()
        {
            loadingRoach = true;
            // Search levels whose ids mention roaches or silos, roach runs first
            var roachHolders = CL_AssetManager.GetFullCombinedAssetDatabase()?.levelAssets?
                .Where(la => la != null && la.levelAssetReference != null && la.levelAssetReference.RuntimeKeyIsValid()
                             && (la.id.IndexOf("Roach", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 la.id.IndexOf("Silos", StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(la => la.id.IndexOf("RoachRun", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : (la.id.IndexOf("Roach", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 2))
                .Take(8).ToList();

            if (roachHolders != null)
            {
                foreach (var holder in roachHolders)
                {
                    if (cachedRoachPrefab != null && cachedGoldRoachPrefab != null && cachedWhiteRoachPrefab != null) break;

                    AsyncOperationHandle<GameObject> handle = default;
                    bool started = false;
                    try
                    {
                        handle = Addressables.LoadAssetAsync<GameObject>(holder.levelAssetReference);
                        started = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"Roach Addressables load failed for {holder.id}: {ex.Message}");
                    }
                    if (!started) continue;

                    yield return handle;
                    if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                    {
                        // Only plain crawlers are considered, and the Gold/Plat name checks below
                        // then split them into variants.
                        DEN_Roach[] roachInside = handle.Result.GetComponentsInChildren<DEN_Roach>(true)
                            .Where(r => r != null && IsValidCrawlerRoach(r.gameObject)).ToArray();

                        // Plain crawler (neither gold nor platinum)
                        if (cachedRoachPrefab == null)
                        {
                            DEN_Roach rusty = roachInside.FirstOrDefault(r => r.gameObject.name.IndexOf("Gold", StringComparison.OrdinalIgnoreCase) < 0 &&
                                                                            r.gameObject.name.IndexOf("Plat", StringComparison.OrdinalIgnoreCase) < 0);
                            if (rusty != null) cachedRoachPrefab = CloneAndPersist(rusty.gameObject, "TRACK_RoachTemplate");
                        }

                        // Gold
                        if (cachedGoldRoachPrefab == null)
                        {
                            DEN_Roach gold = roachInside.FirstOrDefault(r => r.gameObject.name.IndexOf("Gold", StringComparison.OrdinalIgnoreCase) >= 0);
                            if (gold != null) cachedGoldRoachPrefab = CloneAndPersist(gold.gameObject, "TRACK_RoachGoldTemplate");
                        }

                        // Platinum (white)
                        if (cachedWhiteRoachPrefab == null)
                        {
                            DEN_Roach white = roachInside.FirstOrDefault(r => r.gameObject.name.IndexOf("Plat", StringComparison.OrdinalIgnoreCase) >= 0);
                            if (white != null) cachedWhiteRoachPrefab = CloneAndPersist(white.gameObject, "TRACK_RoachPlatinumTemplate");
                        }
                    }
                    if (handle.IsValid()) Addressables.Release(handle);
                }
            }
            loadingRoach = false;
        }

        /// <summary>
        /// Makes an inactive clone kept across scene loads, used as a spawn template that does not
        /// depend on the source asset staying loaded.
        /// </summary>
        private static GameObject CloneAndPersist(GameObject src, string name)
        {
            GameObject clone = UnityEngine.Object.Instantiate(src);
            clone.name = name;
            clone.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(clone);
            return clone;
        }

        /// <summary>
        /// Splits on commas, semicolons and spaces and keeps integers from 1 to 14 once each,
        /// sorted. Example: "10; 2, 2,20" gives [2, 10]. An empty or fully invalid string gives the
        /// default [2, 6, 10, 13]. 15 is excluded because the fifteenth activation unlocks the roof
        /// instead of spawning faces.
        /// </summary>
        private static int[] ParseFaceThresholds(string raw)
        {
            List<int> list = new List<int>();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                foreach (string part in raw.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(part.Trim(), System.Globalization.NumberStyles.Integer,
                                     System.Globalization.CultureInfo.InvariantCulture, out int v) && v >= 1 && v <= 14
                        && !list.Contains(v))
                    {
                        list.Add(v);
                    }
                }
            }
            if (list.Count == 0) return new[] { 2, 6, 10, 13 };
            list.Sort();
            return list.ToArray();
        }

        /// <summary>
        /// Removes destroyed faces (which compare equal to null) from the end backwards, so removal
        /// does not skip entries, then returns the live count.
        /// </summary>
        private int CountLiveFaces()
        {
            for (int i = activeFaceObjects.Count - 1; i >= 0; i--)
            {
                if (activeFaceObjects[i] == null) activeFaceObjects.RemoveAt(i);
            }
            return activeFaceObjects.Count;
        }

        /// <summary>
        /// Spawns one face for every threshold the current count has reached and that has not
        /// spawned yet. It returns whether any face spawned, which Activate uses to decide whether
        /// to show the progress title.
        /// </summary>
        private bool SpawnPendingDeadFaces(ENT_Player player)
        {
            if (player == null || cachedFacePrefab == null || loadingFace) return false;
            if (elevatorUnlocked || victoryTriggered) return false;

            bool spawnedAny = false;
            for (int i = 0; i < faceThresholds.Length; i++)
            {
                int threshold = faceThresholds[i];
                if (run.Count >= threshold && !spawnedFaceThresholds.Contains(threshold))
                {
                    spawnedFaceThresholds.Add(threshold);
                    // The phase comes from the number of live faces, not from which threshold
                    // fired. If the first face has been destroyed, the next spawn is phase 1
                    // again.
                    SpawnRealDeadFace(player, CountLiveFaces() + 1);
                    spawnedAny = true;
                }
            }
            return spawnedAny;
        }

        /// <summary>
        /// Spawns one Dead Face at a position set by its phase, tunes its speed and aggression,
        /// adds the flight controller, raises the aggression of existing faces to match, plays a
        /// scream and shows a title. A phaseNum of 0 means live faces + 1.
        /// </summary>
        private void SpawnRealDeadFace(ENT_Player player, int phaseNum = 0)
        {
            if (cachedFacePrefab == null || player == null) return;

            int currentLive = CountLiveFaces();
            int phase = phaseNum > 0 ? phaseNum : (currentLive + 1);

            // Spawn at background/flanking side relative to the camera
            Vector3 baseDir = Camera.main != null ? Camera.main.transform.forward : Vector3.left;
            baseDir.y = 0f;
            if (baseDir.sqrMagnitude < 0.01f) baseDir = Vector3.left;
            baseDir.Normalize();

            // Side and background offsets give each new Dead Face a distinct approach.
            float[] azimuths = { 0f, 55f, -55f, 135f, -135f, 90f, -90f };
            // Phases wrap through the 7 angles. Example: phase 2 gives 55° from the camera's flat
            // forward at 66 m and 9.5 m up; phase 1 gives 0° at 60 m and 8 m up. The distance
            // stops growing after phase 5 (84 m).
            float angle = azimuths[(phase - 1) % azimuths.Length];
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * baseDir;
            float distance = 60f + Mathf.Min(phase - 1, 4) * 6f;
            Vector3 pos = player.transform.position + (dir * distance) + (Vector3.up * (6.5f + (phase % 3) * 1.5f));

            // Keep the Dead Face at least at Y=21
            pos.y = Mathf.Max(21f, pos.y);

            GameObject go = UnityEngine.Object.Instantiate(cachedFacePrefab, pos, Quaternion.identity);
            go.name = $"TRACK_DeadFace_Phase{phase:00}";
            go.SetActive(true);
            activeFaceObjects.Add(go);
            spawned.Add(go);

            // Later phases are faster and more aggressive
            float vel;
            // Phases 1–3 have fixed values; phase 4 and above all use the top tier (0.72 speed,
            // 1.25 aggression, 2.2 max aggression).
            switch (phase) { case 3: vel = 0.68f; break; case 2: vel = 0.62f; break; case 1: vel = 0.56f; break; default: vel = 0.72f; break; }
            float agg;
            switch (phase) { case 3: agg = 1.15f; break; case 2: agg = 1.05f; break; case 1: agg = 0.9f; break; default: agg = 1.25f; break; }
            float maxAggs;
            switch (phase) { case 3: maxAggs = 1.95f; break; case 2: maxAggs = 1.65f; break; case 1: maxAggs = 1.25f; break; default: maxAggs = 2.2f; break; }

            DEN_Face faceObj = go.GetComponent<DEN_Face>();
            if (faceObj != null)
            {
                faceObj.active = true;
                faceObj.canSave = false;
                faceObj.diesInMass = false;
                faceObj.baseVelocityMult = vel;
                faceObj.aggression = agg;
                // The growth rate rises 0.0002 per phase: phase 1 uses 0.0006 and phase 3 uses
                // 0.001.
                faceObj.aggressionIncreaseRate = 0.0006f + ((phase - 1) * 0.0002f);
                faceObj.SetTarget(player.transform);
            }

            TrackFaceController faceCtrl = go.AddComponent<TrackFaceController>();
            faceCtrl.MinFlightY = 17.5f;
            faceCtrl.MaxAggression = maxAggs;

            // Raise MaxAggression and aggression of all faces on the map to the newest phase
            for (int fIdx = 0; fIdx < activeFaceObjects.Count; fIdx++)
            {
                GameObject existingFace = activeFaceObjects[fIdx];
                if (existingFace == null) continue;
                TrackFaceController existingCtrl = existingFace.GetComponent<TrackFaceController>();
                // Values are only ever raised, so an older face never loses aggression when a
                // weaker phase spawns.
                if (existingCtrl != null && existingCtrl.MaxAggression < maxAggs)
                {
                    existingCtrl.MaxAggression = maxAggs;
                }

                DEN_Face existingDenFace = existingFace.GetComponent<DEN_Face>();
                if (existingDenFace != null && existingDenFace.aggression < agg)
                {
                    existingDenFace.aggression = agg;
                }
            }

            // From phase 2 on the hunt starts immediately
            if (phase >= 2)
            {
                DEN_Face.StartHunt();
            }

            PlayRealFaceSpawnScream(go, player);

            int liveCount = CountLiveFaces();
            // The title follows the live count, so four or more faces all get the final-phase
            // line.
            string line;
            switch (liveCount)
            {
                case 3: line = "PHASE III — THREE FACES HUNT YOU!"; break;
                case 2: line = "PHASE II — A SECOND FACE EMERGES!"; break;
                case 1: line = "THE FACE STIRS IN THE FOG..."; break;
                default: line = $"FINAL PHASE — {liveCount} FACES IN THE FOG!"; break;
            }
            MapApi.ShowTitle(line);
            SendEsp32Udp($"EVENT FACE {liveCount}");
            Logger.LogInfo($"Spawned REAL native DEN_Face #{liveCount} (Phase {phase}, vel={vel:F2}, maxAggro={maxAggs:F2}) at {pos}.");
        }

        /// <summary>
        /// Spawns one Remains wave. Its native movement, scanning and proximity damage are switched
        /// off and replaced by RemainsSlowController at the configured speed: threshold 0 uses the
        /// start speed, 2 the medium, 8 the fast, and any other the final speed.
        /// </summary>
        private void SpawnSlowRemains(int threshold)
        {
            if (cachedRemainsPrefab == null) return;
            ENT_Player player = ENT_Player.playerObject;
            if (player == null) return;
            float speed = threshold == 0 ? slowSpeed.Value
                        : threshold == 2 ? mediumSpeed.Value
                        : threshold == 8 ? fastSpeed.Value
                        : finalSpeed.Value;

            // Wave 0 uses a placed marker if any; otherwise spawn behind the player
            Vector3 pos;
            PursuerMarker marker = pursuerPoints.FirstOrDefault(p => p.Threshold == threshold);
            // Wave 0 uses its marker's position when one exists; the other waves, or a wave 0
            // without a marker, spawn 62 m behind the camera's flat facing direction.
            if (threshold == 0 && marker != null) pos = marker.transform.position;
            else
            {
                Vector3 back = Camera.main != null ? -Camera.main.transform.forward : Vector3.back;
                back.y = 0f;
                if (back.sqrMagnitude < 0.01f) back = Vector3.back;
                back.Normalize();
                pos = player.transform.position + (back * 62f);
                // The spawn height is the higher of 17.5 (deck + 2.5) and 1.5 m above the player.
                pos.y = Mathf.Max(DeckY + 2.5f, player.transform.position.y + 1.5f);
            }
            GameObject go = UnityEngine.Object.Instantiate(cachedRemainsPrefab, pos, Quaternion.identity);
            go.name = $"TRACK_Remains_Wave{threshold:00}";
            // Parented to the level with world position kept, so the Remains goes away with the
            // level as well as through spawned.
            if (level != null) go.transform.SetParent(level.transform, true);
            go.SetActive(true);
            spawned.Add(go);

            DEN_Remains_Active comp = go.GetComponent<DEN_Remains_Active>();
            if (comp != null)
            {
                comp.active = true;
                comp.moveSpeed = 0f;
                comp.moveSpeedRand = 0f;
                comp.randomWalkMult = 0f;
                comp.scanDistance = 0f;
                comp.scanCount = 0;
                comp.scanLayerMask = 0;
                comp.diesInMass = false;
                comp.canSave = false;
                comp.proximityRadius = 0f;
                comp.proximityHazardBuildRate = 0f;
                comp.proximityKillTime = -9999f;
            }

            RemainsSlowController movementCtrl = go.AddComponent<RemainsSlowController>();
            movementCtrl.SpeedMetersPerSec = speed;
            movementCtrl.WaveThreshold = threshold;
            movementCtrl.MinDeckY = 16.5f;

            // The wave is acknowledged only after a successful spawn. If the prefab or player is
            // missing the method returns first, so the wave stays pending and is tried again on
            // the next 1.5 s tick.
            run.AcknowledgePursuer(threshold);
            Logger.LogInfo($"Spawned ultra-slow Remains (Wave {threshold}) at {pos}; speed={speed:F2} m/s.");
        }

        /// <summary>
        /// Spawns every marker's cluster against a shared budget of 340. The default layout asks
        /// for 150 tower, 75 bridge and 30 start roaches, 255 in total, so it fits. Markers after
        /// the budget runs out are skipped.
        /// </summary>
        private void SpawnRoaches(RoachMarker[] points)
        {
            if (cachedRoachPrefab == null || points.Length == 0) return;
            int rust = 0, gold = 0, white = 0;
            int spawnedCount = 0;
            foreach (RoachMarker roachMarker in points)
            {
                int remainingBudget = 340 - spawnedCount;
                spawnedCount += SpawnRoachCluster(roachMarker.transform.position, roachMarker.Count, 3.8f, remainingBudget, ref rust, ref gold, ref white);
                if (spawnedCount >= 340) break;
            }
            Logger.LogInfo($"Spawned {spawnedCount} native DEN_Roach across center + flanking rows (rusty={rust}, gold={gold}, white={white}).");
        }

        /// <summary>
        /// Overload for callers that do not need the per-variant counts; Activate uses it with a
        /// budget of 12, so one activation adds at most 12 roaches even though the setting allows
        /// 40.
        /// </summary>
        private int SpawnRoachCluster(Vector3 center, int count, float radius, int maxBudget)
        {
            int dummy1 = 0, dummy2 = 0, dummy3 = 0;
            return SpawnRoachCluster(center, count, radius, maxBudget, ref dummy1, ref dummy2, ref dummy3);
        }

        /// <summary>
        /// For each attempt, casts a ray 4.5 m down from 1.5 m above a random point within radius
        /// of center, ignoring the interact and ignore-raycast layers. Misses and slopes steeper
        /// than about 53° (normal·up below 0.6) are skipped, not retried, so fewer roaches than
        /// requested may spawn.
        /// </summary>
        private int SpawnRoachCluster(Vector3 center, int count, float radius, int maxBudget,
                                      ref int rustyCount, ref int goldCount, ref int whiteCount)
        {
            if (cachedRoachPrefab == null || count <= 0 || maxBudget <= 0) return 0;

            // Fallback materials when the gold/platinum prefabs are missing
            Material goldMat = cachedGoldRoachPrefab == null ? Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m != null && string.Equals(m.name, "Den_Roach_Gold", StringComparison.OrdinalIgnoreCase)) : null;
            Material whiteMat = cachedWhiteRoachPrefab == null ? Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m != null && string.Equals(m.name, "Den_Roach_Plat", StringComparison.OrdinalIgnoreCase)) : null;

            float goldChance = Mathf.Clamp01(goldRoachChance.Value);
            float whiteChance = Mathf.Clamp01(whiteRoachChance.Value);

            int total = Mathf.Min(count, maxBudget);
            int spawnedHere = 0;
            for (int i = 0; i < total; i++)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle * radius;
                // Ignore the interact and ignore-raycast layers when looking for ground.
                if (!Physics.Raycast(center + new Vector3(off.x, 1.5f, off.y), Vector3.down,
                                     out RaycastHit hit, 4.5f, ~(1 << 22 | 1 << 2)))
                    continue;
                if (Vector3.Dot(hit.normal, Vector3.up) < 0.6f)
                    continue;
                float heading = UnityEngine.Random.Range(0f, 360f);
                Vector3 hd = new Vector3(Mathf.Cos(heading * Mathf.Deg2Rad), 0f, Mathf.Sin(heading * Mathf.Deg2Rad));
                // The rotation points the roach's forward axis along the surface normal, with a
                // random heading as its up hint.
                Quaternion rot = Quaternion.LookRotation(hit.normal, hd);

                // Weighted variety distribution (Rusty is base, Gold/White are rarer variants!)
                float roll = UnityEngine.Random.value;
                GameObject prefab = cachedRoachPrefab;
                Material overrideMat = null;
                if (roll < whiteChance)
                {
                    if (cachedWhiteRoachPrefab != null) prefab = cachedWhiteRoachPrefab;
                    else overrideMat = whiteMat; // fallback: plain clone + platinum material
                    whiteCount++;
                }
                else if (roll < whiteChance + goldChance)
                {
                    if (cachedGoldRoachPrefab != null) prefab = cachedGoldRoachPrefab;
                    else overrideMat = goldMat; // fallback: plain clone + gold material
                    goldCount++;
                }
                else
                {
                    rustyCount++;
                }

                // Lifted 2 cm along the normal so the roach does not start inside the ground.
                GameObject go = UnityEngine.Object.Instantiate(prefab, hit.point + (hit.normal * 0.02f), rot);
                go.SetActive(true);

                // Apply the fallback material to all mesh renderers
                if (overrideMat != null)
                {
                    foreach (Renderer rend in go.GetComponentsInChildren<Renderer>(true))
                    {
                        if (rend is MeshRenderer || rend is SkinnedMeshRenderer)
                        {
                            rend.sharedMaterial = overrideMat;
                        }
                    }
                }

                DEN_Roach roachComp = go.GetComponent<DEN_Roach>();
                if (roachComp != null) { roachComp.canSave = false; roachComp.active = true; }
                spawned.Add(go);
                spawnedHere++;
            }
            return spawnedHere;
        }

        /// <summary>
        /// Activates one station by ID, however the press arrived. It refuses when no run is
        /// active, outside the custom map, after victory, while the player is dead or the game
        /// paused, for an unknown ID, or when run.Activate returns false. Only after all of these
        /// checks are the visuals, progress and pump updated.
        /// </summary>
        private void Activate(int id)
        {
            if (!running || !MapApi.InCustomMap || victoryTriggered) return;
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || player.IsDead() || (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)) return;
            StationMarker marker = stations.FirstOrDefault(s => s.Id == id);
            if (marker == null || !run.Activate(id)) return;

            marker.Activated = true;
            // Turn button glow ON
            if (marker.ButtonRenderer != null && matBtnOnline != null) marker.ButtonRenderer.sharedMaterial = matBtnOnline;
            // Disable red OFF beacon lamp & tower halos
            if (marker.BeaconLamp != null)
            {
                marker.BeaconLamp.lampActive = false;
                marker.BeaconLamp.intensity = 0f;
                marker.BeaconLamp.range = 0f;
                marker.BeaconLamp.curRange = 0f;
                // The lamp is zeroed and pushed to FXManager before its object is disabled, so the
                // FX system does not keep showing it.
                if (FXManager.fxMan != null) FXManager.fxMan.UpdateLamp(marker.BeaconLamp);
                marker.BeaconLamp.gameObject.SetActive(false);
            }
            if (marker.BeaconHalos != null)
            {
                foreach (var halo in marker.BeaconHalos)
                    if (halo != null) halo.SetActive(false);
            }
            if (marker.Label != null)
            {
                marker.Label.title = $"RADAR {id:00} [ONLINE]";
                marker.Label.description = $"Active ({run.Count}/15)";
            }

            roofElevator?.UpdateProgress(run.Count, 15);
            if (clipGeneratorOnline != null)
                AudioManager.PlaySound(clipGeneratorOnline, marker.transform.position, 0.85f, 1f, 1f, false, 1f, null, "");

            // Pump distance adds up: two quick activations with the default 22 m leave 44 m for
            // UpdateMass to drain.
            pumpRemaining += pumpDistance.Value;
            MapApi.SetVar("generators", run.Count.ToString());

            // Swarm emerges from THIS radar's area only
            if (roachesOnActivate.Value > 0 && cachedRoachPrefab != null)
            {
                // The burst spawns within 5 m of this station, starting 0.3 m above it, and is
                // limited to 12 roaches.
                SpawnRoachCluster(marker.transform.position + Vector3.up * 0.3f, roachesOnActivate.Value, 5f, 12);
            }

            Logger.LogInfo($"Radar {id:00} activated ({run.Count}/15); red beacon & tower halos turned OFF, pumping Mass down {pumpDistance.Value:F1}m.");
            SendEsp32Udp($"EVENT PUMP {run.Count}");

            // Completion takes priority: the fifteenth activation unlocks the roof, and no face
            // spawns on that press.
            if (run.Complete)
            {
                // All radars pressed: unlock the roof elevator, drain Mass, banish pursuers
                UnlockRoofEvacuation();
            }
            else
            {
                // Spawn pending Faces at their thresholds, otherwise show progress
                if (!SpawnPendingDeadFaces(player))
                {
                    MapApi.ShowTitle($"RADARS {run.Count}/15 — MASS PUMPING DOWN");
                }
            }
        }

        /// <summary>
        /// Removes pursuers in three passes: tracked faces, tracked Remains and faces in spawned,
        /// then a scan of all loaded objects for ones this plugin created. A face whose parent is
        /// named DEN_Face_Root is removed together with that parent.
        /// </summary>
        private void BanishAllPursuers()
        {
            // Destroy all tracked Dead Faces
            for (int i = activeFaceObjects.Count - 1; i >= 0; i--)
            {
                GameObject go = activeFaceObjects[i];
                if (go != null)
                {
                    Transform root = go.transform.parent;
                    if (root != null && root.name == "DEN_Face_Root")
                        UnityEngine.Object.Destroy(root.gameObject);
                    else
                        UnityEngine.Object.Destroy(go);
                }
            }
            activeFaceObjects.Clear();
            spawnedFaceThresholds.Clear();

            // Clear tracked Remains/Face instances
            for (int i = spawned.Count - 1; i >= 0; i--)
            {
                GameObject go = spawned[i];
                if (go == null) { spawned.RemoveAt(i); continue; }
                if (go.GetComponent<DEN_Remains_Active>() != null || go.GetComponent<DEN_Face>() != null)
                {
                    Transform root = go.transform.parent;
                    if (root != null && root.name == "DEN_Face_Root")
                        UnityEngine.Object.Destroy(root.gameObject);
                    else
                        UnityEngine.Object.Destroy(go);
                    // Only pursuer entries are removed from spawned here; roaches and layout
                    // objects stay until StopRun.
                    spawned.RemoveAt(i);
                }
            }

            // Deep scene cleanup (don't destroy the pristine cached template!)
            foreach (DEN_Remains_Active rem in Resources.FindObjectsOfTypeAll<DEN_Remains_Active>())
            {
                // The cached Remains template lives in the persistent scene, whose rootCount is
                // not zero, and its name TRACK_RemainsTemplate matches the TRACK_Remains prefix,
                // so the reference check is what keeps it from being destroyed.
                if (rem != null && rem.gameObject != cachedRemainsPrefab && rem.gameObject.scene.rootCount != 0)
                {
                    if (rem.gameObject.name.StartsWith("TRACK_Remains", StringComparison.OrdinalIgnoreCase) ||
                        rem.GetComponent<RemainsSlowController>() != null)
                    {
                        UnityEngine.Object.Destroy(rem.gameObject);
                    }
                }
            }
            foreach (DEN_Face f in Resources.FindObjectsOfTypeAll<DEN_Face>())
            {
                // Only faces named with TRACK_DeadFace or carrying TrackFaceController are
                // removed, so other faces in the scene stay.
                if (f != null && f.gameObject != cachedFacePrefab && f.gameObject.scene.rootCount != 0)
                {
                    if (f.gameObject.name.StartsWith("TRACK_DeadFace", StringComparison.OrdinalIgnoreCase) ||
                        f.GetComponent<TrackFaceController>() != null)
                    {
                        Transform root = f.transform.parent;
                        if (root != null && root.name == "DEN_Face_Root")
                            UnityEngine.Object.Destroy(root.gameObject);
                        else
                            UnityEngine.Object.Destroy(f.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per run (guarded by elevatorUnlocked). It banishes pursuers, marks every
        /// station activated and turns off all beacons, turns the start halo green, and opens the
        /// roof elevator; without an elevator it goes straight to victory.
        /// </summary>
        private void UnlockRoofEvacuation()
        {
            if (elevatorUnlocked) return;
            elevatorUnlocked = true;

            pumpRemaining = 300f;

            BanishAllPursuers();

            // Turn off all station red beacons & tower halos
            if (stations != null)
            {
                foreach (StationMarker st in stations)
                {
                    if (st != null)
                    {
                        // Marking every marker activated empties the overlay's red markers and the
                        // lamp refresh list, even for stations the console skipped.
                        st.Activated = true;
                        if (st.BeaconLamp != null)
                        {
                            st.BeaconLamp.lampActive = false;
                            st.BeaconLamp.intensity = 0f;
                            st.BeaconLamp.gameObject.SetActive(false);
                        }
                        if (st.BeaconHalos != null)
                        {
                            foreach (var halo in st.BeaconHalos)
                                if (halo != null) halo.SetActive(false);
                        }
                    }
                }
            }

            // Turn start deck GOLD halo beacon GREEN
            if (startTowerHalo != null)
            {
                // The overlay's start marker uses the same green once elevatorUnlocked is set.
                startTowerHalo.BaseColor = new Color(0.22f, 1f, 0.42f, 0.94f);
            }

            if (roofElevator != null)
            {
                roofElevator.Unlock();
                MapApi.ShowTitle("ALL 15 RADARS ONLINE — CLIMB TO ROOF ELEVATOR TO EVACUATE!");
                SendEsp32Udp("EVENT UNLOCK");
                Logger.LogInfo("All 15 radars activated! Mass draining, pursuers banished, Roof Elevator_Tether_01 UNLOCKED.");
            }
            else
            {
                TriggerCleanInstantVictory();
            }
        }

        // ── WIN HANDLING (INSTANT CLEAN VICTORY, NO FIREWORKS!) ──
        private void TriggerCleanInstantVictory()
        {
            if (victoryTriggered) return;
            victoryTriggered = true;

            // Banish all pursuers
            BanishAllPursuers();

            ENT_Player player = ENT_Player.playerObject;
            if (clipVictory != null && player != null)
                AudioManager.PlaySound(clipVictory, player.transform.position, 0.9f, 1f, 0f, false, 1f, null, "");

            MapApi.ShowTitle("EVACUATION COMPLETE — SISYPHUS // 15 CLEARED!");
            SendEsp32Udp("EVENT WIN");

            // Show the native victory screen directly
            if (CL_GameManager.gMan != null)
            {
                CL_GameManager.gMan.Win();
            }
            Logger.LogInfo("Instant clean victory triggered directly via CL_GameManager.gMan.Win() (no fireworks, no animation).");
        }

        // ── Console commands ──
        private void HandleConsoleCommand(string[] args)
        {
            if (args == null || args.Length == 0 || args[0].Equals("info", StringComparison.OrdinalIgnoreCase))
            {
                int remainsCount = spawned.Count(g => g != null && g.GetComponent<DEN_Remains_Active>() != null);
                int roachCount = spawned.Count(g => g != null && g.GetComponent<DEN_Roach>() != null);
                string lift = roofElevator != null ? roofElevator.StateLabel : "NONE";
                // Remaining stations per sail are counted from the markers' Activated flags;
                // roaches and Remains are counted from spawned.
                int leftRem = stations.Count(s => s != null && !s.Activated && s.RowIndex < 0);
                int centerRem = stations.Count(s => s != null && !s.Activated && s.RowIndex == 0);
                int rightRem = stations.Count(s => s != null && !s.Activated && s.RowIndex > 0);
                int curFaces = CountLiveFaces();
                CommandConsole.Log(running
                    ? $"wkstations: {run.Count}/15 (rem L:{leftRem} C:{centerRem} R:{rightRem}) | RoofLift={lift} | Mass Y={height:F1}m | Faces={curFaces} (phases:[{string.Join(",", faceThresholds)}]) | Remains={remainsCount} | Roaches={roachCount} | Map={mapMode}"
                    : "wkstations: inactive (enter TRACK).");
                return;
            }
            string sub = args[0].ToLowerInvariant();
            if (sub == "map")
            {
                if (args.Length >= 2)
                {
                    string arg = args[1].ToLowerInvariant();
                    // Unknown arguments, like no argument, just cycle the mode.
                    if (arg == "off" || arg == "hide" || arg == "0" || arg == "false") mapMode = MapDisplayMode.Hidden;
                    else if (arg == "on" || arg == "compact" || arg == "1" || arg == "true") mapMode = MapDisplayMode.Compact;
                    else if (arg == "big" || arg == "expanded" || arg == "2") mapMode = MapDisplayMode.Expanded;
                    else { CycleMapMode(); }
                }
                else { CycleMapMode(); }
                CommandConsole.Log($"TRACK tactical map mode: {mapMode}");
                return;
            }
            if (sub == "pump")
            {
                // Picks the first station the run has not activated and goes through Activate, so
                // the same guards apply; when refused, the log still prints but the count does not
                // change.
                StationMarker inactive = stations.FirstOrDefault(s => s != null && !run.IsActivated(s.Id));
                if (inactive != null)
                {
                    Activate(inactive.Id);
                    CommandConsole.Log($"Activated radar {inactive.Id:00} ({run.Count}/15).");
                }
                else CommandConsole.Log("All 15 radars are already active.");
                return;
            }
            // Sets the Mass height directly; UpdateMass continues from the new value on the next
            // frame.
            if (sub == "mass" && args.Length >= 2 && float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float target))
            {
                height = target;
                CommandConsole.Log($"Set Mass height to {height:F1}m.");
                return;
            }
            if (sub == "spawnface")
            {
                if (cachedFacePrefab == null) { CommandConsole.Log("DEN_Face prefab still loading or unavailable."); return; }
                ENT_Player p = ENT_Player.playerObject;
                if (p != null)
                {
                    SpawnRealDeadFace(p, CountLiveFaces() + 1);
                    CommandConsole.Log($"Added new DEN_Face! Total active Faces: {CountLiveFaces()}");
                }
                return;
            }
            if (sub == "clearfaces")
            {
                BanishAllPursuers();
                CommandConsole.Log("Cleared all active Dead Faces & Remains.");
                return;
            }
            if (sub == "unlock")
            {
                // Marks every ID in the run state, then unlocks as if all stations had been
                // pressed.
                for (int id = 1; id <= 15; id++) run.Activate(id);
                UnlockRoofEvacuation();
                CommandConsole.Log("Unlocked roof Elevator_Tether_01 (15/15)!");
                return;
            }
            if (sub == "elevator")
            {
                ENT_Player p = ENT_Player.playerObject;
                if (p != null)
                {
                    // Teleport to the roof platform in front of the elevator
                    p.Teleport(new Vector3(-7.0f, 146.5f, 4.9f), Quaternion.LookRotation(Vector3.left, Vector3.up), false);
                    CommandConsole.Log("Teleported to roof projector platform in front of Elevator_Tether_01 (" + (roofElevator != null ? roofElevator.StateLabel : "NONE") + ").");
                }
                return;
            }
            if (sub == "win")
            {
                // Marks every ID complete, then ends the run with the win screen, skipping the
                // elevator.
                for (int id = 1; id <= 15; id++) run.Activate(id);
                TriggerCleanInstantVictory();
                CommandConsole.Log("Triggered instant clean victory (no fireworks).");
                return;
            }
            CommandConsole.Log("Usage: wkstations [info | map [on/off/big] | pump | unlock | elevator | spawnface | clearfaces | mass <Y> | win]");
        }

        /// <summary>
        /// Steps Compact → Expanded → Hidden → Compact by adding one modulo the three enum values.
        /// </summary>
        private void CycleMapMode()
        {
            mapMode = (MapDisplayMode)((((int)mapMode) + 1) % 3);
        }

        /// <summary>
        /// Builds the draw texture and label styles on first use. GUI.skin is only available inside
        /// OnGUI, which is why this is called from there rather than from Awake.
        /// </summary>
        private void EnsureGuiResources()
        {
            if (guiPixelTex == null)
            {
                guiPixelTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                guiPixelTex.SetPixel(0, 0, Color.white);
                guiPixelTex.Apply();
            }
            if (guiTitleStyle == null)
            {
                guiTitleStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12, fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = new Color(0.92f, 0.88f, 0.76f, 0.96f) }
                };
                guiLabelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11,
                    alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = new Color(0.78f, 0.76f, 0.68f, 0.92f) }
                };
                guiSmallStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 10,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(0.70f, 0.68f, 0.60f, 0.85f) }
                };
            }
        }

        /// <summary>
        /// Leaves GUI.color set to the given colour; later code sets it back before drawing labels.
        /// </summary>
        private void DrawRect(float x, float y, float w, float h, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(new Rect(x, y, w, h), guiPixelTex);
        }

        /// <summary>
        /// Draws a line by rotating the GUI matrix around a and drawing a horizontal bar of the
        /// given length and thickness, then restoring the matrix. Lines shorter than half a pixel
        /// are skipped.
        /// </summary>
        private void DrawLine2D(Vector2 a, Vector2 b, float thickness, Color c)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 0.5f) return;
            float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            Matrix4x4 oldMat = GUI.matrix;
            GUI.color = c;
            GUIUtility.RotateAroundPivot(angle, a);
            GUI.DrawTexture(new Rect(a.x, a.y - thickness * 0.5f, len, thickness), guiPixelTex);
            GUI.matrix = oldMat;
        }

        /// <summary>
        /// Draws the tactical overlay only during an active, unpaused, unfinished run with a living
        /// player and the console closed. It shows the sail lines, tower dots, start marker,
        /// stations, player position and facing, and two status lines.
        /// </summary>
        private void OnGUI()
        {
            if (!running || !MapApi.InCustomMap || victoryTriggered) return;
            if (CL_GameManager.gMan == null || CL_GameManager.gMan.isPaused || CommandConsole.IsConsoleVisible()) return;
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || player.IsDead()) return;
            if (mapMode == MapDisplayMode.Hidden) return;

            EnsureGuiResources();

            // Map Bounds: Compact (corner radar) or Expanded (center titled map)
            bool expanded = mapMode == MapDisplayMode.Expanded;
            // Compact mode is a fixed 216 × 238 panel 14 px from the top-right corner; expanded
            // mode is centred and up to 460 px in each direction, shrinking on small screens.
            float mapW = expanded ? Mathf.Min(460f, Screen.width * 0.44f) : 216f;
            float mapH = expanded ? Mathf.Min(460f, Screen.height * 0.68f) : 238f;
            float mapX = expanded ? (Screen.width - mapW) * 0.5f : (Screen.width - mapW - 14f);
            float mapY = expanded ? (Screen.height - mapH) * 0.5f : 14f;

            // Sail map frame
            DrawRect(mapX, mapY, mapW, mapH, new Color(0.07f, 0.07f, 0.055f, expanded ? 0.84f : 0.7f));
            Color borderC = new Color(0.55f, 0.52f, 0.42f, 0.65f);
            DrawRect(mapX, mapY, mapW, 1.5f, borderC);
            DrawRect(mapX, mapY + mapH - 1.5f, mapW, 1.5f, borderC);
            DrawRect(mapX, mapY, 1.5f, mapH, borderC);
            DrawRect(mapX + mapW - 1.5f, mapY, 1.5f, mapH, borderC);

            // Count distribution unactivated radars
            int left = 0, center = 0, right = 0;
            StationMarker nearestUnactivated = null;
            float nearestDist = float.PositiveInfinity;
            Vector3 pPos = player.transform.position;
            if (stations != null)
            {
                for (int i = 0; i < stations.Length; i++)
                {
                    StationMarker s = stations[i];
                    if (s == null || s.Activated) continue;
                    if (s.RowIndex < 0) left++;
                    else if (s.RowIndex > 0) right++;
                    else center++;

                    float d = Vector3.Distance(pPos, s.transform.position);
                    if (d < nearestDist) { nearestDist = d; nearestUnactivated = s; }
                }
            }

            // Title
            GUI.color = Color.white;
            GUI.Label(new Rect(mapX + 8f, mapY + 4f, mapW - 16f, 18f),
                      expanded ? $"SISYPHUS // 15   {run.Count}/15   (L:{left}  C:{center}  R:{right})"
                               : $"SISYPHUS {run.Count}/15  L:{left} C:{center} R:{right}", guiTitleStyle);

            // Plot drawing area
            float plotX = mapX + (expanded ? 34f : 16f);
            float plotY = mapY + (expanded ? 38f : 26f);
            float plotW = mapW - (expanded ? 52f : 32f);
            float plotH = mapH - (expanded ? 94f : 68f);

            // Coordinate converter:
            // Map X-Axis: Maps world X horizontally (-3725.1772f to 3725.1772f => Left to Right)
            // Map Z-Axis: Maps world Z vertically (Forward/North +Z => UP; Backward/South -Z => DOWN)
            float MasterHalfX = 3725.1772f;
            // World X and Z are divided by these half-extents and clamped to ±1 before mapping
            // into the plot.
            float MasterHalfZ = 2630.2935f;

            // Converts world X/Z to screen space, with +Z pointing up on the map. Example: X =
            // 3156.93 maps to about 0.924 of the plot width, and Z = 10 towers (≈2359) maps to
            // about 0.052 of the height from the top.
            Vector2 WorldToMap(float wx, float wz)
            {
                float nx = Mathf.Clamp(wx / MasterHalfX, -1f, 1f) * 0.5f + 0.5f;
                float nz = 0.5f - (Mathf.Clamp(wz / MasterHalfZ, -1f, 1f) * 0.5f);
                return new Vector2(plotX + nx * plotW, plotY + nz * plotH);
            }

            // Deck background
            DrawRect(plotX, plotY, plotW, plotH, new Color(0.04f, 0.04f, 0.03f, 0.72f));

            // Horizontal tower rows
            Color rowLineC = new Color(0.32f, 0.31f, 0.25f, 0.45f);
            // Rows are drawn at towers -10, -5, 0, 5 and 10, with the zero row slightly thicker
            // and brighter.
            int[] labeledTowers = { -10, -5, 0, 5, 10 };
            foreach (int tIdx in labeledTowers)
            {
                float zPos = tIdx * TowerStepZ;
                Vector2 lineStart = WorldToMap(-RowStepX, zPos);
                Vector2 lineEnd = WorldToMap(RowStepX, zPos);
                DrawRect(lineStart.x, lineStart.y, lineEnd.x - lineStart.x, tIdx == 0 ? 1.5f : 1f, tIdx == 0 ? new Color(0.48f, 0.46f, 0.36f, 0.65f) : rowLineC);

                if (expanded)
                {
                    GUI.color = Color.white;
                    GUI.Label(new Rect(mapX + 2f, lineStart.y - 8f, 30f, 16f), $"{tIdx:+0;-0;0}", guiSmallStyle);
                }
            }

            // Three Sails as vertical Bridge Center Lines
            Color sailBridgeC = new Color(0.45f, 0.43f, 0.35f, 0.75f);
            Color towerOnC = new Color(0.38f, 0.36f, 0.3f, 0.65f);
            for (int r = -1; r <= 1; r++)
            {
                float xCol = r * RowStepX;

                // Bridge Center Line
                Vector2 bStart = WorldToMap(xCol, MaxBeaconTowerRange * TowerStepZ);
                Vector2 bEnd = WorldToMap(xCol, -MaxBeaconTowerRange * TowerStepZ);
                DrawRect(bStart.x - 1f, bStart.y, 2f, bEnd.y - bStart.y, sailBridgeC);

                // Tower dots on Sail Center Line
                for (int t = -MaxBeaconTowerRange; t <= MaxBeaconTowerRange; t++)
                {
                    Vector2 p = WorldToMap(xCol, t * TowerStepZ);
                    float ds = expanded ? 3f : 2f;
                    DrawRect(p.x - ds * 0.5f, p.y - ds * 0.5f, ds, ds, towerOnC);
                }

                if (expanded)
                {
                    GUI.color = Color.white;
                    string railName = r < 0 ? "LEFT SAIL" : (r > 0 ? "RIGHT SAIL" : "CENTER");
                    GUI.Label(new Rect(bStart.x - 42f, plotY - 16f, 84f, 15f), railName, guiSmallStyle);
                }
            }

            // Player START deck / elevator marker
            Vector2 pStart = WorldToMap(0f, 0f);
            float startDS = expanded ? 10f : 7f;
            Color goldC = elevatorUnlocked ? new Color(0.22f, 1f, 0.42f, 0.98f) : new Color(0.96f, 0.76f, 0.28f, 0.92f);
            DrawRect(pStart.x - startDS * 0.5f, pStart.y - startDS * 0.5f, startDS, startDS, goldC);
            if (expanded)
            {
                GUI.color = goldC;
                GUI.Label(new Rect(pStart.x + 7f, pStart.y - 8f, 56f, 16f), elevatorUnlocked ? "LIFT OPEN" : "START", guiSmallStyle);
            }

            // Radars: green when online, pulsing red with labels when not
            float pulse = 0.72f + 0.28f * Mathf.Sin(Time.time * 4.5f);
            if (stations != null)
            {
                for (int i = 0; i < stations.Length; i++)
                {
                    StationMarker s = stations[i];
                    if (s == null) continue;
                    Vector2 sp = WorldToMap(s.transform.position.x, s.transform.position.z);
                    if (s.Activated)
                    {
                        float ds = expanded ? 6f : 4f;
                        DrawRect(sp.x - ds * 0.5f, sp.y - ds * 0.5f, ds, ds, new Color(0.22f, 0.78f, 0.36f, 0.8f));
                    }
                    else
                    {
                        float pd = (expanded ? 11f : 7.5f) * (0.92f + 0.14f * pulse);
                        float ds = expanded ? 5f : 3.5f;
                        DrawRect(sp.x - pd * 0.5f, sp.y - pd * 0.5f, pd, pd, new Color(1f, 0.14f, 0.05f, 0.45f * pulse));
                        DrawRect(sp.x - ds * 0.5f, sp.y - ds * 0.5f, ds, ds, new Color(1f, 0.32f, 0.16f, 0.98f));

                        if (expanded)
                        {
                            string tag = $"{(s.RowIndex < 0 ? "L" : (s.RowIndex > 0 ? "R" : "C"))}{s.TowerIndex:+0;-0;0}";
                            GUI.color = new Color(1f, 0.55f, 0.42f, 0.92f);
                            GUI.Label(new Rect(sp.x + 6f, sp.y - 8f, 38f, 16f), tag, guiSmallStyle);
                        }
                    }
                }
            }

            // Player position + forward-facing directional ray
            Vector2 pMap = WorldToMap(pPos.x, pPos.z);
            if (Camera.main != null)
            {
                Vector3 fwd = Camera.main.transform.forward;
                // Z is negated because screen Y grows downward while world +Z points up on the
                // map.
                Vector2 dir = new Vector2(fwd.x, -fwd.z);
                if (dir.sqrMagnitude > 0.0001f)
                {
                    dir.Normalize();
                    float rayLen = expanded ? 22f : 14f;
                    DrawLine2D(pMap, pMap + dir * rayLen, expanded ? 2.2f : 1.8f, new Color(1f, 1f, 1f, 0.95f));
                }
            }
            float pDS = expanded ? 7f : 5.5f;
            DrawRect(pMap.x - pDS * 0.5f, pMap.y - pDS * 0.5f, pDS, pDS, Color.white);

            // Legend / distance / status labels below map
            GUI.color = Color.white;
            string distLabel;
            if (elevatorUnlocked)
            {
                float dE = Vector3.Distance(pPos, elevCabWorldPos);
                distLabel = $"LIFT OPEN AT START ROOF ({dE:F0}m)";
            }
            else if (nearestUnactivated != null)
            {
                string ns = nearestUnactivated.RowIndex < 0 ? "L" : (nearestUnactivated.RowIndex > 0 ? "R" : "C");
                distLabel = $"NEAREST: {ns}{nearestUnactivated.TowerIndex:+0;-0;0} ({nearestDist:F0}m)";
            }
            else
            {
                distLabel = "ALL RADARS ONLINE";
            }

            // The next threshold is the first one in the sorted list that has not spawned; -1
            // means all have spawned, which gives the FINAL label.
            int curFaces = CountLiveFaces();
            int nextThresh = -1;
            for (int i = 0; i < faceThresholds.Length; i++)
            {
                if (!spawnedFaceThresholds.Contains(faceThresholds[i]))
                {
                    nextThresh = faceThresholds[i];
                    break;
                }
            }
            string faceLabel;
            if (curFaces == 0) faceLabel = nextThresh > 0 ? $"FACES: 0 (AT {nextThresh}/15)" : "FACES: 0";
            else faceLabel = nextThresh > 0 ? $"FACES: {curFaces} (NEXT {nextThresh}/15)" : $"FACES: {curFaces} [FINAL]";

            // The hint names the action the next key press will take: zoom in from Compact, hide
            // from Expanded.
            string modeHint = expanded ? $"[{mapToggleKey.Value}] OFF" : $"[{mapToggleKey.Value}] ZOOM";

            float labelY = plotY + plotH + 4f;
            GUI.Label(new Rect(mapX + 8f, labelY, mapW - 16f, 16f), distLabel, guiLabelStyle);
            GUI.color = curFaces > 0 ? new Color(1f, 0.35f, 0.25f, 0.96f) : new Color(0.75f, 0.74f, 0.65f, 0.9f);
            GUI.Label(new Rect(mapX + 8f, labelY + 16f, mapW - 16f, 16f), faceLabel + "  |  " + modeHint, guiLabelStyle);
            GUI.color = Color.white;
        }
        /// <summary>
        /// Ends a run and restores native state. The Mass is restored only if a run was active,
        /// then inventory caps are restored and pursuers banished. Every spawned object and
        /// generated asset is destroyed and all run flags are cleared. The cached prefabs and audio
        /// clips are kept for the next run.
        /// </summary>
        private void StopRun()
        {
            if (running && mass != null)
            {
                if (massScaled && mass.visualRoot != null) { mass.visualRoot.transform.localScale = oldMassVisualScale; massScaled = false; }
                mass.closeScreenShake = oldMassCloseShake; mass.roarShake = oldMassRoarShake;
                // The Mass goes back to the speed, multiplier, position and active state saved in
                // Begin.
                mass.SetSpeed(oldSpeed); mass.SetSpeedMultiplier(oldMult); mass.transform.position = oldPosition; mass.SetActive(oldActive);
            }
            RestoreInventoryCapacity(); // Restore native inventory caps
            BanishAllPursuers();
            roofElevator = null; startTowerHalo = null; radarBodyTemplate = null; radarButtonTemplate = null;
            running = false; elevatorUnlocked = false; victoryTriggered = false; roachesSpawned = false;
            trackWaitFrames = 0;
            mass = null; level = null;
            // Destroying the layout root and elevator logic also removes their children (stations,
            // halos, lamps, buttons).
            foreach (GameObject go in spawned) if (go != null) UnityEngine.Object.Destroy(go);
            spawned.Clear(); DestroyCreatedMaterials(); run.Reset();
        }

        /// <summary>
        /// Stops the run, forgets the attempted level so Begin can run again, and makes Update wait
        /// two frames before trying.
        /// </summary>
        private void Reset()
        {
            StopRun(); attempted = null; readyFrame = Time.frameCount + 2;
        }

        /// <summary>
        /// Unhooks the map reset handler before stopping the run, then frees the GUI texture and
        /// closes the telemetry socket, ignoring any error from the close.
        /// </summary>
        private void OnDestroy()
        {
            MapApi.MapReset -= Reset;
            StopRun();
            if (guiPixelTex != null)
            {
                UnityEngine.Object.Destroy(guiPixelTex);
                guiPixelTex = null;
            }
            try { hudUdp?.Close(); } catch {}
            hudUdp = null;
        }
    }
}
