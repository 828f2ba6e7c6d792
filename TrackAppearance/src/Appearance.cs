using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;
using WKMapLoader;

namespace TrackAppearance
{
    [BepInPlugin("local.whiteknuckle.trackappearance", "TRACK Visuals, Lighting & Props", "0.9.0")]
    [BepInDependency("lazar.wkmaploader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Appearance : BaseUnityPlugin
    {
        private const string TargetLevelName = "map_TRACK_start_test";
        /// <summary>
        /// Spacing of the tower grid, with rows along x and towers along z. Tower lights and
        /// vendors snap to multiples of these.
        /// </summary>
        private const float RowStepX = 3156.93f;
        private const float TowerStepZ = 235.90077f;
        /// <summary>
        /// Deck height used for vendor placement and their floor probe.
        /// </summary>
        private const float DeckY = 15f;

        private Harmony? harmony;
        private M_Level? activeLevel;
        private CommandConsole? registeredConsole;
        private FXManager? boundFxManager;
        private Action<Camera>? preRenderDelegate;
        private bool loggedDefaultFx;
        /// <summary>
        /// Reused every frame by OnPreRenderFX to hold the zones it keeps.
        /// </summary>
        private readonly List<FXManager.FXZoneStore> preservedFxZones = new(8);

        // Camera / light-distance save-and-restore (only modify while an FX map is active)
        private bool cameraSaved;
        private CameraClearFlags origClearFlags;
        private Color origBgColor;
        private float origFarClip;
        private bool lightDistSaved;
        private float origWorldLightDist;

        // Audio / lighting bookkeeping
        private bool ambientPlaying;
        private AudioSource? customAmbientSource;
        private GameObject? lightingRoot;
        private GameObject? playerLightGo;
        private CL_Lamp? playerLamp;
        private readonly List<CL_Lamp> dynamicTowerLamps = new();
        private float nextTowerLightRefresh;

        // Double-sided vertical fog (top & bottom layered decks using native Dark Machine materials)
        private GameObject? verticalFogRoot;
        /// <summary>
        /// One entry per fog deck material, holding what UpdateVerticalFogColors needs to recolour
        /// it.
        /// </summary>
        private readonly List<(Material mat, bool isTop, float layerAlpha, float peakPos, bool isNativeUnlit)> verticalFogMats = new();
        private Mesh? verticalFogMesh;
        /// <summary>Glow copies made for the projector panel by the last scene upgrade.</summary>
        private readonly List<Material> projectorGlowMats = new();

        private bool hammerCheckedForEntry;

        // WUV3 surface manifest + material/texture caches
        private Dictionary<string, (string diffuse, string emission)>? texManifest;
        private readonly Dictionary<string, Material> fallbackMatCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Texture2D> texCache = new(StringComparer.OrdinalIgnoreCase);

        // Prefab cache for interactive ENV_VendingMachine (instantiated after scene load)
        private GameObject? cachedVendorPrefab;
        private bool vendorLoading;

        private ConfigEntry<bool> fxEnabled = null!;
        private ConfigEntry<bool> lightsEnabled = null!;
        private ConfigEntry<bool> verticalFogEnabled = null!;
        private ConfigEntry<bool> spawnMegastructure = null!;
        private ConfigEntry<bool> spawnInteractiveCrates = null!;
        private ConfigEntry<bool> spawnInteractiveVendor = null!;
        private ConfigEntry<bool> enableAmbientAudio = null!;
        private ConfigEntry<bool> disableScreenShake = null!;
        private ConfigEntry<float> fogMult = null!;
        private ConfigEntry<float> fogTwoToneDist = null!;
        private ConfigEntry<float> fogTwoToneOffset = null!;
        private ConfigEntry<float> fogDitherAmount = null!;
        private ConfigEntry<int> fogDitherLevels = null!;
        private ConfigEntry<int> roundVerts = null!;
        private ConfigEntry<float> lightOffset = null!;
        private ConfigEntry<float> worldBright = null!;
        private ConfigEntry<float> entityBright = null!;
        private ConfigEntry<float> wiggleAmount = null!;
        private ConfigEntry<float> dustMult = null!;
        private ConfigEntry<float> farClip = null!;
        private ConfigEntry<float> fallResetY = null!;
        private ConfigEntry<float> playerLightRange = null!;
        private ConfigEntry<float> playerLightIntensity = null!;
        private ConfigEntry<float> injectorSpeedMult = null!;
        private ConfigEntry<string> fogBottomHex = null!;
        private ConfigEntry<string> fogTopHex = null!;
        private ConfigEntry<string> skyHex = null!;
        private ConfigEntry<string> worldTintHex = null!;
        private ConfigEntry<string> minColHex = null!;

        internal static Appearance? Instance { get; private set; }

        /// <summary>
        /// True only on the TRACK level with FX on, because activeLevel is set only for
        /// TargetLevelName.
        /// </summary>
        internal bool IsTrackMapActive
        {
            get
            {
                return fxEnabled != null && fxEnabled.Value && MapApi.InCustomMap && activeLevel != null;
            }
        }

        /// <summary>
        /// Independent of the FX switch: shake stays off whenever DisableScreenShake is on and
        /// TRACK is active.
        /// </summary>
        internal bool ShouldSuppressScreenShake
        {
            get
            {
                return disableScreenShake != null && disableScreenShake.Value && MapApi.InCustomMap && activeLevel != null;
            }
        }

        /// <summary>
        /// Instance is set first because every Harmony patch goes through it.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Cached once so the same delegate can be checked for, added and removed.
            preRenderDelegate = OnPreRenderFX;

            fxEnabled = Config.Bind("Atmosphere", "Enabled", true, "Enable custom fog/lighting/breathing FX on TRACK.");
            fogMult = Config.Bind("Atmosphere", "FogMultiplier", 0.000105f, "Exact SHDR_Base fog multiplier (0.000105 = 5 tower rows visible, 100% dissolved at 13.5km).");
            fogBottomHex = Config.Bind("Atmosphere", "FogBottomColor", "161511", "Deep smoky lower abyss fog color (hex sRGB).");
            fogTopHex = Config.Bind("Atmosphere", "FogTopColor", "302D25", "Upper & horizon haze color matching Blender render (hex sRGB).");
            skyHex = Config.Bind("Atmosphere", "SkyColor", "302D25", "Camera background haze color (matches FogTopColor for seamless dissolve).");
            fogTwoToneDist = Config.Bind("Atmosphere", "FogTwoToneDist", 2.4f, "View-direction vertical two-tone gradient steepness.");
            fogTwoToneOffset = Config.Bind("Atmosphere", "FogTwoToneOffset", 0.35f, "Shifts two-tone horizon slightly down so sky/horizon stay uniform and abyss deepens below.");
            fogDitherLevels = Config.Bind("Atmosphere", "FogDitherLevels", 8, "Dither bands for distance fog dissolve (1..32).");
            fogDitherAmount = Config.Bind("Atmosphere", "FogDitherAmount", 0.42f, "Dithered distance dissolve width (0..1).");
            lightOffset = Config.Bind("Atmosphere", "LightOffset", 0.08f, "Subtle ambient lift so dark unlit concrete stays textured without glare.");
            worldBright = Config.Bind("Atmosphere", "WorldBright", 0.18f, "Restrained moody world base brightness (no blinding glare).");
            entityBright = Config.Bind("Atmosphere", "EntityBright", 0.68f, "Entity/hand/prop brightness so hands, hammer, crates and vendor are crisp.");
            worldTintHex = Config.Bind("Atmosphere", "WorldTint", "EFE6CC", "Warm olive/sepia tint matching Blender render.");
            minColHex = Config.Bind("Atmosphere", "MinColor", "100F0C", "Shadow floor color in sRGB (converted to Linear for _WORLDMIN so shadows stay deep & moody).");
            roundVerts = Config.Bind("Atmosphere", "RoundVerts", 160, "PS1 vertex snapping / breathing jitter.");
            wiggleAmount = Config.Bind("Atmosphere", "WorldWiggle", 0.015f, "Organic megastructure breathing amplitude (kept active!).");
            dustMult = Config.Bind("Atmosphere", "DustMult", 1.5f, "Atmospheric floating dust specks.");
            farClip = Config.Bind("Atmosphere", "CameraFarClip", 25000f, "Far clip plane so megastructure never clips before dissolving into fog.");
            fallResetY = Config.Bind("Atmosphere", "FallResetY", -140f, "Safety fall respawn height inside abyss fog.");

            lightsEnabled = Config.Bind("Lighting", "Enabled", true, "Enable restrained player aura, overhead projector, and subtle deck fill lamps.");
            playerLightRange = Config.Bind("Lighting", "PlayerLightRange", 20f, "Radius of natural soft light around player.");
            playerLightIntensity = Config.Bind("Lighting", "PlayerLightIntensity", 0.42f, "Intensity of natural soft light around player.");
            verticalFogEnabled = Config.Bind("Atmosphere", "VerticalTopBottomFog", true, "Enable 21-layer double-sided volumetric horizontal fog above (+170..+780m) and below (-42..-540m).");

            spawnMegastructure = Config.Bind("Scene", "SpawnMegastructure", true, "Instantiate 360-degree shared-mesh megastructure towers (no bounding walls).");
            spawnInteractiveCrates = Config.Bind("Scene", "SpawnInteractiveCrates", true, "Spawn native interactive crates.");
            spawnInteractiveVendor = Config.Bind("Scene", "SpawnInteractiveVendor", true, "Spawn native interactive ENV_VendingMachine.");
            enableAmbientAudio = Config.Bind("Audio", "EnableWhiteKnuckleAudio", true, "Enable White Knuckle surface materials, cavern reverb, and ambience.");
            // Limited to 1..10 in the config file and clamped again where used.
            injectorSpeedMult = Config.Bind("Gameplay", "InjectorRealSpeedMultiplier", 5.0f, new ConfigDescription("Real top running speed multiplier per single Injector on TRACK (accounts for quadratic drag v~sqrt(1+addSpeed); 5.0 = 5x true speed!).", new AcceptableValueRange<float>(1.0f, 10.0f)));
            disableScreenShake = Config.Bind("Gameplay", "DisableScreenShake", true, "Disable all camera screen shake and camera sway on SISYPHUS // 15 so aiming and climbing stay steady.");

            // Handlers are attached after all config entries exist, since Tick and the command
            // read them.
            MapApi.Tick += Tick;
            MapApi.MapReset += OnMapReset;

            EnsurePreRenderHookAttached();
            MapApi.RegisterCommand("trackfx", HandleTrackFxCommand);

            this.harmony = new Harmony("local.whiteknuckle.trackappearance");

            this.harmony.PatchAll(typeof(FxRenderEnforcePatch));
            this.harmony.PatchAll(typeof(InjectorTurboPatch));
            this.harmony.PatchAll(typeof(NoScreenShakeFloatPatch));
            this.harmony.PatchAll(typeof(NoScreenShakePosPatch));
            this.harmony.PatchAll(typeof(NoCameraSwayPatch));
            this.harmony.PatchAll(typeof(NoScreenShakeLateUpdatePatch));

            Logger.LogInfo("TRACK Visuals v0.9.1 loaded (zero screen shake on SISYPHUS // 15, double-sided 12-layer ceiling fog, 3-sail colliders to ±11 towers, 8 dynamic tower lights, 5x real-speed Injector turbo, 1-roach Injectors).");
        }

        /// <summary>
        /// Called every Update and Tick. Adds the handler back if FXManager's delegate has lost it,
        /// and never adds it twice.
        /// </summary>
        private void EnsurePreRenderHookAttached()
        {
            if (preRenderDelegate == null)
            {
                preRenderDelegate = OnPreRenderFX;
            }
            var invocation = FXManager.OnPreRenderFX;
            // The same cached delegate instance is used so OnDestroy can remove it.
            if (invocation == null || !invocation.GetInvocationList().Contains(preRenderDelegate))
            {
                FXManager.OnPreRenderFX += preRenderDelegate;
            }
            var currentFxManager = FXManager.fxMan;
            // boundFxManager only records which FXManager was seen last, for the log.
            if (currentFxManager != null && currentFxManager != boundFxManager)
            {
                boundFxManager = currentFxManager;
                Logger.LogInfo("Bound OnPreRenderFX to active Game-Main FXManager instance.");
            }
        }

        private void OnMapReset()
        {
            // The hammer is offered again after every reset; other state is cleared only when no
            // custom map is loaded.
            hammerCheckedForEntry = false;
            if (!MapApi.InCustomMap)
            {
                CleanupState();
            }
        }

        /// <summary>
        /// Undoes what Tick and ApplySceneUpgrade changed. Objects under the level are only
        /// dereferenced, while the player light and the fog materials and mesh are destroyed here.
        /// </summary>
        private void CleanupState()
        {
            activeLevel = null;
            hammerCheckedForEntry = false;
            lightingRoot = null;
            dynamicTowerLamps.Clear();
            nextTowerLightRefresh = 0f;
            verticalFogRoot = null;
            // Runtime-created materials and meshes are not destroyed with their GameObjects, so
            // they are released explicitly.
            DestroyVerticalFogResources();
            if (playerLightGo != null)
            {
                UnityEngine.Object.Destroy(playerLightGo);
                playerLightGo = null;
                playerLamp = null;
            }
            RestoreCameraAndLightDistance();
            StopAmbientAudio();

            // Clean up any lingering Injector turbo buffs on TRACK exit
            var player = ENT_Player.playerObject;
            // Turbo buffs would otherwise stay on the player outside TRACK.
            if (player != null && player.curBuffs != null)
            {
                if (player.curBuffs.HasBuffContainer("TRACK_InjectorTurbo_1"))
                {
                    player.curBuffs.RemoveBuffContainer("TRACK_InjectorTurbo_1");
                }
                if (player.curBuffs.HasBuffContainer("TRACK_InjectorTurbo_2"))
                {
                    player.curBuffs.RemoveBuffContainer("TRACK_InjectorTurbo_2");
                }
            }
        }

        private void DestroyVerticalFogResources()
        {
            for (int i = 0; i < verticalFogMats.Count; i++)
            {
                if (verticalFogMats[i].mat != null)
                {
                    UnityEngine.Object.Destroy(verticalFogMats[i].mat);
                }
            }
            verticalFogMats.Clear();
            if (verticalFogMesh != null)
            {
                UnityEngine.Object.Destroy(verticalFogMesh);
                verticalFogMesh = null;
            }
        }

        /// <summary>
        /// Per frame, the player light, tower lights and fog follow the player; level-wide changes
        /// happen in Tick.
        /// </summary>
        private void Update()
        {
            EnsureConsoleCommandRegistered();
            EnsurePreRenderHookAttached();
            if (activeLevel == null || !MapApi.InCustomMap)
            {
                return;
            }
            UpdatePlayerLight();
            UpdateDynamicTowerLights();
            UpdateVerticalFogPosition();
        }

        /// <summary>
        /// Adds trackfx again whenever a new CommandConsole instance appears, on top of the MapApi
        /// registration in Awake.
        /// </summary>
        private void EnsureConsoleCommandRegistered()
        {
            CommandConsole? console = CommandConsole.instance;
            if (console != null && console != registeredConsole)
            {
                registeredConsole = console;
                CommandConsole.AddCommand("trackfx", HandleTrackFxCommand, cheat: false);
                Logger.LogInfo("Registered 'trackfx' command directly with CommandConsole (cheat=false).");
            }
        }

        private void Tick()
        {
            EnsureConsoleCommandRegistered();
            EnsurePreRenderHookAttached();

            // Leaving custom maps, or losing the world loader, undoes the camera, light distance,
            // lights, fog, audio and turbo buffs, but only if something was applied.
            if (!MapApi.InCustomMap || WorldLoader.instance == null)
            {
                if (activeLevel != null || cameraSaved || lightDistSaved)
                {
                    CleanupState();
                }
                return;
            }

            // Any level other than the TRACK map counts as leaving.
            M_Level? level = WorldLoader.instance.GetCurrentLevel()?.GetLevel();
            if (level == null || level.levelName != TargetLevelName)
            {
                if (activeLevel != null || cameraSaved || lightDistSaved)
                {
                    CleanupState();
                }
                return;
            }

            // IsTrackMapActive and the shake patches depend on activeLevel being set here.
            activeLevel = level;
            // Runs every tick; the originals are saved only once per entry.
            ApplyCameraAndLightDistance();

            // Ensure hammer in inventory once per entry
            if (!hammerCheckedForEntry)
            {
                // Waits until both the player and the inventory exist, then makes one attempt per
                // entry.
                if (ENT_Player.playerObject != null && Inventory.instance != null)
                {
                    hammerCheckedForEntry = true; // Mark as handled before the attempt to avoid retrying every tick
                    EnsureHammerInInventory();
                }
            }

            // Safety fall respawn (skip during planned deaths like compactor)
            ENT_Player? player = ENT_Player.playerObject;
            // Skipped while the death floor is active, and when the player is dead or the level
            // has no spawn point. A player below FallResetY (default −140) is moved back to spawn.
            if (!(DEN_DeathFloor.instance != null && DEN_DeathFloor.instance.IsActive()) &&
                player != null && !player.IsDead() && level.spawnPosition != null)
            {
                if (player.transform.position.y < fallResetY.Value)
                {
                    player.Teleport(level.spawnPosition.position, level.spawnPosition.rotation, false);
                }
            }

            // The marker lives under the level, so the same level instance is upgraded only once,
            // while a reloaded instance is upgraded again.
            Transform marker = level.transform.Find("TRACK_AppliedMarker");
            if (marker != null)
            {
                return;
            }

            // The marker goes in before the upgrade, so a failing upgrade is not retried every
            // tick.
            GameObject markerGo = new GameObject("TRACK_AppliedMarker");
            markerGo.transform.SetParent(level.transform, false);
            LogDefaultFxOnce();
            ApplySceneUpgrade(level);
        }

        /// <summary>
        /// Search order: a maps folder next to this plugin, then WKMapLoader/maps under the plugin
        /// path, then a recursive search of the plugin path with errors ignored. If none holds the
        /// file, the WKMapLoader path is still returned and the sidecar read fails later.
        /// </summary>
        private string ResolveTrackMapsDir(string requiredFile)
        {
            string selfDir = Path.GetDirectoryName(Info.Location)!;
            if (!string.IsNullOrEmpty(selfDir))
            {
                string local = Path.Combine(selfDir, "maps");
                if (File.Exists(Path.Combine(local, requiredFile)))
                {
                    return local;
                }
            }
            string knownDir = Path.Combine(Paths.PluginPath, "WKMapLoader", "maps");
            if (File.Exists(Path.Combine(knownDir, requiredFile)))
            {
                return knownDir;
            }
            try
            {
                string[] match = Directory.GetFiles(Paths.PluginPath, requiredFile, SearchOption.AllDirectories);
                if (match.Length > 0)
                {
                    return Path.GetDirectoryName(match[0])!;
                }
            }
            catch
            {
            }
            return knownDir;
        }

        /// <summary>
        /// Runs once per level instance, since Tick places a marker first. Every step sits inside
        /// one try: an exception, including a missing or malformed sidecar, stops the remaining
        /// steps and is logged.
        /// </summary>
        private void ApplySceneUpgrade(M_Level level)
        {
            try
            {
                string mapsDir = ResolveTrackMapsDir("TRACK_start_test.appearance.bin");
                string sidecarPath = Path.Combine(mapsDir, "TRACK_start_test.appearance.bin");
                string texDir = Path.Combine(mapsDir, "TRACK_textures");

                LoadTextureManifest(texDir);
                SidecarData sidecar = ReadSidecar(sidecarPath);
                Material template = FindBaseShaderTemplate();

                int appliedMeshes = 0;
                int mismatchedMeshes = 0;
                int nativeMatsKept = 0;
                int restoredMats = 0;

                MeshFilter? cube14SourceFilter = null;
                MeshRenderer? cube14SourceRenderer = null;

                // Glow copies made for an earlier level instance are released before new ones are made.
                foreach (Material oldGlow in projectorGlowMats) UnityEngine.Object.Destroy(oldGlow);
                projectorGlowMats.Clear();

                MeshFilter[] filters = level.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < filters.Length; i++)
                {
                    MeshFilter filter = filters[i];
                    Mesh? mesh = filter.sharedMesh;
                    // Sidecar names are matched case-sensitively.
                    if (mesh == null || !sidecar.Meshes.TryGetValue(mesh.name, out MeshEntry entry))
                    {
                        continue;
                    }

                    // UV and normal arrays need one entry per vertex, so a mesh whose count
                    // differs is left untouched.
                    if (mesh.vertexCount != entry.UV.Length)
                    {
                        mismatchedMeshes++;
                        Logger.LogError($"Vertex mismatch on '{mesh.name}': runtime={mesh.vertexCount}, sidecar={entry.UV.Length}");
                        continue;
                    }

                    if (entry.HasUv)
                    {
                        // Edits the shared mesh in place, so every renderer using it changes.
                        mesh.uv = entry.UV;
                    }
                    // Normals are always written; UVs only when the sidecar flags them.
                    mesh.normals = entry.Normals;
                    mesh.RecalculateBounds();
                    appliedMeshes++;

                    MeshRenderer? renderer = filter.GetComponent<MeshRenderer>();
                    if (renderer != null && entry.SubmeshMaterials != null && entry.SubmeshMaterials.Length > 0)
                    {
                        Material[] current = renderer.sharedMaterials;
                        bool changedMats = false;
                        // Only slots present in both the renderer and the sidecar are checked.
                        for (int m = 0; m < current.Length && m < entry.SubmeshMaterials.Length; m++)
                        {
                            // Slots holding a game material stay as they are; only empty slots or
                            // WKMap_/blockout ones are replaced.
                            if (IsFallbackMaterial(current[m]))
                            {
                                Material? tex = GetOrCreateTexturedMaterial(entry.SubmeshMaterials[m], template, texDir);
                                if (tex != null)
                                {
                                    current[m] = tex;
                                    changedMats = true;
                                    restoredMats++;
                                }
                            }
                            else
                            {
                                nativeMatsKept++;
                            }
                        }

                        // Projector light panel: use a glowing copy of its material
                        if (mesh.name == "Part · L_Light_2x2_01.010" && current.Length > 0 && current[0] != null)
                        {
                            // Works on a copy, so the material used elsewhere keeps its emission.
                            Material glow = new Material(current[0]);
                            glow.name = "WKMap_TRACK_ProjectorGlow";
                            projectorGlowMats.Add(glow);
                            if (glow.HasProperty("_EmissionMultiplier"))
                            {
                                glow.SetFloat("_EmissionMultiplier", 1.5f);
                            }
                            current[0] = glow;
                            changedMats = true;
                        }

                        // sharedMaterials returns a copy of the array, so changes only take effect
                        // once assigned back.
                        if (changedMats)
                        {
                            renderer.sharedMaterials = current;
                        }
                    }

                    // Native White Knuckle material assignments for footsteps / physics
                    if (enableAmbientAudio.Value)
                    {
                        // Surface types are assigned only with the audio option on.
                        AssignSurfaceMaterial(filter.gameObject, mesh.name);
                    }

                    // Capture source for 360° megastructure cloning
                    if (mesh.name == "Cube.014")
                    {
                        // If several filters use Cube.014, the last one found becomes the clone
                        // source.
                        cube14SourceFilter = filter;
                        cube14SourceRenderer = renderer;
                    }
                    // Hide radar body/button and remove their colliders
                    else if (mesh.name == "TRACK_TheRadar_Body" || mesh.name == "TRACK_TheRadar_Button")
                    {
                        Collider[] radarColliders = filter.gameObject.GetComponents<Collider>();
                        foreach (var col in radarColliders)
                        {
                            UnityEngine.Object.Destroy(col);
                        }
                        filter.gameObject.SetActive(false);
                    }
                }

                Logger.LogInfo($"Restored UV/normals on {appliedMeshes} meshes (mismatches={mismatchedMeshes}); materials native={nativeMatsKept}, PNG-restored={restoredMats}.");

                // Spawn 360-degree shared-mesh megastructure + native MeshColliders & handholds
                if (spawnMegastructure.Value && cube14SourceFilter != null && cube14SourceRenderer != null && sidecar.Cube14Offsets.Count > 0)
                {
                    // Needs Cube.014 to be found in the level and at least one offset in the
                    // sidecar.
                    SpawnMegastructureInstances(level.transform, cube14SourceFilter, cube14SourceRenderer, sidecar.Cube14Offsets);
                }

                // Expand level bounds so playing takes place in 360 degrees and never kills player
                ExpandLevelBounds(level);

                if (lightsEnabled.Value)
                {
                    SpawnTrackLighting(level.transform, sidecar);
                }

                // Double-sided vertical fog decks
                SpawnVerticalFogDecks(level.transform, texDir);

                if (spawnInteractiveCrates.Value && sidecar.Crates.Count > 0)
                {
                    SpawnInteractiveCrates(level.transform, sidecar.Crates);
                }

                if (spawnInteractiveVendor.Value && sidecar.Vendors.Count > 0)
                {
                    // The vendor spawns later from a coroutine, which checks that the level is
                    // still active before spawning.
                    StartCoroutine(SpawnInteractiveVendorRoutine(level, sidecar.Vendors[0]));
                }

                if (enableAmbientAudio.Value)
                {
                    SetupWhiteKnuckleAudio(level.transform);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("TRACK scene upgrade failed: " + ex);
            }
        }

        // Native surface material assignments: Concrete(0), Metal(1), MetalWeak(2)
        private static void AssignSurfaceMaterial(GameObject go, string meshName)
        {
            ObjectMaterial om = go.GetComponent<ObjectMaterial>() ?? go.AddComponent<ObjectMaterial>();

            if (meshName == "Cube.003" || meshName == "NurbsPath.001")
            {
                // Roof panel & banners -> MetalWeak
                om.type = ObjectMaterial.MaterialType.MetalWeak;
            }
            else if (meshName.StartsWith("handhold", StringComparison.OrdinalIgnoreCase) ||
                     meshName.StartsWith("Part · Door", StringComparison.OrdinalIgnoreCase) ||
                     meshName.StartsWith("Part · Prop_EquipmentLocker", StringComparison.OrdinalIgnoreCase) ||
                     meshName.StartsWith("Part · L_Light", StringComparison.OrdinalIgnoreCase) ||
                     meshName.StartsWith("TRACK_Lift_", StringComparison.OrdinalIgnoreCase) ||
                     meshName.StartsWith("TRACK_TheRadar", StringComparison.OrdinalIgnoreCase))
            {
                // Handholds, doors, lockers, lights, lifts & radar machines -> Metal
                om.type = ObjectMaterial.MaterialType.Metal;
            }
            else
            {
                // Default: concrete
                om.type = ObjectMaterial.MaterialType.Concrete;
            }
        }

        // Instantiate 360-degree shared-mesh megastructure + MeshColliders + handholds
        private void SpawnMegastructureInstances(Transform levelRoot, MeshFilter sourceFilter, MeshRenderer sourceRenderer, List<Vector3> offsets)
        {
            GameObject container = new GameObject("TRACK_Megastructure");
            container.transform.SetParent(levelRoot, false);

            Mesh mesh = sourceFilter.sharedMesh;
            Material[] mats = sourceRenderer.sharedMaterials;
            // Turns on GPU instancing on the source's own shared materials, which the original and
            // all clones draw with.
            for (int m = 0; m < mats.Length; m++)
            {
                if (mats[m] != null)
                {
                    mats[m].enableInstancing = true;
                }
            }

            GameObject sourceGo = sourceFilter.gameObject;
            Vector3 pos = sourceGo.transform.position;
            Quaternion rot = sourceGo.transform.rotation;
            // The world scale is copied as each clone's local scale under the container.
            Vector3 scale = sourceGo.transform.lossyScale;
            int layer = sourceGo.layer;

            // Find the original grab ledge at the source position
            GameObject? ledgeSource = null;
            MeshCollider[] tColliders = levelRoot.GetComponentsInChildren<MeshCollider>(true);
            for (int i = 0; i < tColliders.Length; i++)
            {
                MeshCollider mc = tColliders[i];
                if (mc == null || mc.gameObject == sourceGo || mc.sharedMesh == null)
                {
                    continue;
                }
                // The source ledge is a handhold MeshCollider with over 200 vertices within 0.5 m
                // of the source (0.25 m squared).
                if (mc.GetComponent<CL_Handhold>() != null && mc.sharedMesh.vertexCount > 200 && (mc.transform.position - pos).sqrMagnitude < 0.25f)
                {
                    ledgeSource = mc.gameObject;
                    break;
                }
            }

            int count = 0;
            int collidersCount = 0;
            int handholdCount = 0;

            for (int i = 0; i < offsets.Count; i++)
            {
                Vector3 off = offsets[i];

                GameObject inst = new GameObject("Cube.014_inst_" + i.ToString("000"));
                inst.layer = layer;
                inst.transform.SetParent(container.transform, false);
                inst.transform.position = pos + off;
                inst.transform.rotation = rot;
                inst.transform.localScale = scale;
                inst.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Each clone gets its own array, but the materials in it are shared.
                inst.AddComponent<MeshRenderer>().sharedMaterials = (Material[])mats.Clone();

                // Spawn MeshColliders only within core bounds (|x| < 3300, |z| < 2650)
                if (Mathf.Abs(off.x) < 3300f && Mathf.Abs(off.z) < 2650f)
                {
                    // With offsets on the tower grid, this admits rows −1..1 (3156.93 < 3300) and
                    // towers up to ±11 (11 × 235.90 ≈ 2595 < 2650; 12 gives 2831). Clones farther
                    // out are visual only.
                    inst.AddComponent<MeshCollider>().sharedMesh = mesh;
                    if (enableAmbientAudio.Value)
                    {
                        inst.AddComponent<ObjectMaterial>().type = ObjectMaterial.MaterialType.Concrete;
                    }
                    collidersCount++;

                    // Clone grabbable ledge geometry into the container
                    if (ledgeSource != null)
                    {
                        // Placed by the same offset relative to the ledge's own position, so the
                        // ledge keeps its placement against each clone.
                        GameObject ledgeInst = UnityEngine.Object.Instantiate(ledgeSource, ledgeSource.transform.position + off, ledgeSource.transform.rotation, container.transform);
                        ledgeInst.name = "grip_inst_" + i.ToString("000");
                        handholdCount++;
                    }
                }

                count++;
            }

            Logger.LogInfo($"Spawned {count} 360-degree shared-mesh megastructure instances ({collidersCount} MeshColliders, {handholdCount} cloned grabbable ledge meshes; sourceLedge={(ledgeSource != null ? ledgeSource.name : "none")}).");
        }

        private void ExpandLevelBounds(M_Level? level)
        {
            if (level == null)
            {
                return;
            }
            // Expand level bounds so playing and dropping takes place in full 360 degrees with no map walls
            Bounds worldBounds = new Bounds(Vector3.zero, new Vector3(24000f, 4000f, 24000f));
            // A box centred on the origin, ±12,000 m horizontally and ±2,000 m vertically.
            level.customBounds = true;
            level.levelBounds = worldBounds;

            // The private local-bounds field is also set by reflection; if that name is not found,
            // only the public fields change.
            FieldInfo? boundsField = typeof(M_Level).GetField("currentBoundsLocal", BindingFlags.Instance | BindingFlags.NonPublic);
            if (boundsField != null)
            {
                boundsField.SetValue(level, worldBounds);
                Logger.LogInfo("Expanded M_Level local bounds to (24000, 4000, 24000) across full 360-degree megastructure.");
            }

            ENT_Player? player = ENT_Player.playerObject;
            if (player != null)
            {
                // Reset any active OOB timer
                FieldInfo? oobField = typeof(ENT_Player).GetField("oobCounter", BindingFlags.Instance | BindingFlags.NonPublic);
                // Zeroes the out-of-bounds timer so a count already running under the old bounds
                // does not continue.
                if (oobField != null)
                {
                    oobField.SetValue(player, 0f);
                }
            }
        }

        // Double-sided vertical fog decks above (+170..+780m) and below (-42..-540m)
        private void SpawnVerticalFogDecks(Transform levelRoot, string texDir)
        {
            DestroyVerticalFogResources();

            verticalFogRoot = new GameObject("TRACK_VerticalFog");
            verticalFogRoot.transform.SetParent(levelRoot, false);
            // Starts hidden when either switch is off; UpdateVerticalFogPosition toggles it from
            // then on.
            verticalFogRoot.SetActive(verticalFogEnabled.Value && fxEnabled.Value);

            // A 29,000 m square (half-size 14,500) split into 8×8 cells: 81 vertices per side, 162
            // in total, and 768 indices.
            verticalFogMesh = BuildFogDeckMesh(14500f, 8);

            // Tries fog_sheet.png, then cloud_deck.png, then Unity's white texture.
            Texture2D? fogTex = LoadPng(Path.Combine(texDir, "fog_sheet.png"), FilterMode.Bilinear, TextureWrapMode.Repeat)
                                ?? LoadPng(Path.Combine(texDir, "cloud_deck.png"), FilterMode.Bilinear, TextureWrapMode.Repeat)
                                ?? Texture2D.whiteTexture;

            // Prefer a loaded native SHDR_Base_UnlitTransparent material as template
            Material? nativeTemplate = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m =>
                m != null && m.shader != null &&
                m.shader.name == "Dark Machine/SHDR_Base_UnlitTransparent");
            // Shader order: the shader of a loaded native material, then Shader.Find, then a
            // search of loaded shaders, then Sprites/Default.
            Shader? fallbackShader = nativeTemplate != null ? nativeTemplate.shader
                                     : (Shader.Find("Dark Machine/SHDR_Base_UnlitTransparent")
                                       ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s != null && s.name == "Dark Machine/SHDR_Base_UnlitTransparent")
                                       ?? Shader.Find("Sprites/Default"));

            // Only the native unlit shader gets the game-specific properties and the tint
            // compensation.
            bool isNativeUnlit = fallbackShader != null && fallbackShader.name == "Dark Machine/SHDR_Base_UnlitTransparent";

            // Builds one deck per height. renderQueue is 3001 + (count − 1 − i): the bottom stack
            // runs from 3009 (layer 0, at −42) down to 3001, and the top stack from 3012 (at +170)
            // down to 3001. The two stacks share queues, and the deck nearest the play area draws
            // last.
            void AddStack(float[] heights, float[] layerAlphas, float[] layerUvScales, bool isTop)
            {
                for (int i = 0; i < heights.Length; i++)
                {
                    // The outermost layer of each stack is plain white, unscrolled and at alpha
                    // 1.0, which closes off the view.
                    bool isOutermost = (i == heights.Length - 1);
                    // peakPos runs 0..1 across the stack, in 0.125 steps for the 9 bottom layers
                    // and 1/11 steps for the 12 top ones. Each stack needs at least two heights;
                    // with one, this divides 0 by 0.
                    float peakPos = (float)i / (heights.Length - 1);

                    // Each deck gets its own material copy so colour and alpha can differ per
                    // layer. These copies are destroyed in DestroyVerticalFogResources.
                    Material mat = nativeTemplate != null ? new Material(nativeTemplate) : new Material(fallbackShader);
                    mat.name = $"WKMap_TRACK_FogDeck_{(isTop ? "Top" : "Bot")}_{i:00}";

                    // Assign diffusion pattern & offset scale
                    if (mat.HasProperty("_MainTex"))
                    {
                        // fogTex is never null here, because LoadPng misses fall back to the white
                        // texture.
                        mat.SetTexture("_MainTex", isOutermost ? Texture2D.whiteTexture : fogTex!);
                        // Tiling falls with distance from the play area (bottom 22 to 1, top 26 to
                        // 1), so the near layers show a finer pattern.
                        mat.SetTextureScale("_MainTex", Vector2.one * layerUvScales[i]);
                    }

                    // Native SHDR_Base_UnlitTransparent properties
                    if (isNativeUnlit)
                    {
                        if (mat.HasProperty("_IgnoreFog")) mat.SetFloat("_IgnoreFog", 0f);        // Respect fog multipliers
                        if (mat.HasProperty("_Bright")) mat.SetFloat("_Bright", 0f);
                        if (mat.HasProperty("_Shading")) mat.SetFloat("_Shading", 0f);          // Unlit
                        if (mat.HasProperty("_DitherAmount")) mat.SetFloat("_DitherAmount", 0.38f);
                        if (mat.HasProperty("_CorruptDistance")) mat.SetFloat("_CorruptDistance", 0f);
                        if (mat.HasProperty("_Wiggle")) mat.SetFloat("_Wiggle", 0f);
                        if (mat.HasProperty("_WorldWiggleModifier")) mat.SetFloat("_WorldWiggleModifier", 0f);
                        if (mat.HasProperty("_ROUNDMULT")) mat.SetFloat("_ROUNDMULT", 0f);

                        // Per-layer alternating scroll speeds
                        float scrollX = isOutermost ? 0f : ((i % 2 == 0) ? 1f : -1f) * (0.008f - i * 0.0005f);
                        // Scroll speed shrinks outward: X goes from 0.008 at layer 0 to 0.003 at
                        // layer 10, and Y from 0.004 to 0.0015. X flips sign on every odd layer
                        // and Y is positive only on layers 0, 3, 6 and 9, so neighbouring layers
                        // drift apart.
                        float scrollY = isOutermost ? 0f : ((i % 3 == 0) ? 1f : -1f) * (0.004f - i * 0.00025f);
                        if (mat.HasProperty("_ScrollX")) mat.SetFloat("_ScrollX", scrollX);
                        if (mat.HasProperty("_ScrollY")) mat.SetFloat("_ScrollY", scrollY);
                    }

                    // Outer layers render first, layers nearer the deck render last
                    mat.renderQueue = 3001 + (heights.Length - 1 - i);

                    GameObject deck = new GameObject($"FogDeck_{(isTop ? "Top" : "Bot")}_{i:00}")
                    {
                        layer = 0 // Default
                    };
                    // verticalFogRoot is created at the top of this method.
                    deck.transform.SetParent(verticalFogRoot!.transform, false);
                    deck.transform.localPosition = new Vector3(0f, heights[i], 0f);

                    MeshFilter filter = deck.AddComponent<MeshFilter>();
                    filter.sharedMesh = verticalFogMesh;
                    MeshRenderer renderer = deck.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = mat;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;

                    verticalFogMats.Add((mat, isTop, layerAlphas[i], peakPos, isNativeUnlit));
                }
            }

            // Bottom abyss: 9 layers from -42 to -540
            float[] botHeights = { -42f, -68f, -100f, -140f, -190f, -255f, -335f, -430f, -540f };
            // Alpha rises toward the outermost deck, which is fully opaque, so the abyss thickens
            // with depth.
            float[] botAlphas = { 0.18f, 0.24f, 0.30f, 0.38f, 0.48f, 0.60f, 0.74f, 0.90f, 1.00f };
            float[] botUvScales = { 22.0f, 18.0f, 14.0f, 11.0f, 9.0f, 7.0f, 5.0f, 4.0f, 1.0f };

            // Ceiling: 12 layers from +170 to +780
            float[] topHeights = { 170f, 200f, 235f, 275f, 320f, 370f, 425f, 485f, 550f, 620f, 700f, 780f };
            // The ceiling thickens the same way going up, from 0.09 at +170 to 1.0 at +780.
            float[] topAlphas = { 0.09f, 0.13f, 0.17f, 0.22f, 0.28f, 0.35f, 0.43f, 0.52f, 0.63f, 0.75f, 0.88f, 1.00f };
            float[] topUvScales = { 26.0f, 22.0f, 19.0f, 16.0f, 14.0f, 12.0f, 10.0f, 8.0f, 6.0f, 5.0f, 3.0f, 1.0f };

            // Both stacks must exist before colour and position are first applied below.
            AddStack(botHeights, botAlphas, botUvScales, false);
            AddStack(topHeights, topAlphas, topUvScales, true);

            // Colours are set at build time and afterwards only when a colour command runs.
            UpdateVerticalFogColors();
            UpdateVerticalFogPosition();

            Logger.LogInfo($"Spawned 21-layer double-sided vertical fog decks (9 abyss [-42..-540m] + 12 ceiling [+170..+780m]) using shader '{(fallbackShader != null ? fallbackShader.name : "null")}'.");
        }

        /// <summary>
        /// Builds a flat grid at y = 0 with every vertex duplicated. The copy has a downward normal
        /// and reversed winding, so each deck shows from above and from below whatever the
        /// material's cull mode.
        /// </summary>
        private static Mesh BuildFogDeckMesh(float halfSize, int cells)
        {
            int vertsPerSide = cells + 1;
            int vertCount = vertsPerSide * vertsPerSide;
            int doubleVertCount = vertCount * 2;

            // Double-sided geometry: front faces UP, back faces DOWN
            Vector3[] vertices = new Vector3[doubleVertCount];
            Vector2[] uvs = new Vector2[doubleVertCount];
            Vector3[] normals = new Vector3[doubleVertCount];
            Color[] colors = new Color[doubleVertCount];

            for (int x = 0; x < vertsPerSide; x++)
            {
                float u = (float)x / cells;
                float px = Mathf.Lerp(-halfSize, halfSize, u);
                for (int z = 0; z < vertsPerSide; z++)
                {
                    float v = (float)z / cells;
                    float pz = Mathf.Lerp(-halfSize, halfSize, v);

                    int idxFront = x * vertsPerSide + z;
                    // x and z are swapped together with u and v, so position and UV stay in step.
                    vertices[idxFront] = new Vector3(pz, 0f, px);
                    uvs[idxFront] = new Vector2(v, u);
                    normals[idxFront] = Vector3.up;
                    colors[idxFront] = Color.white;

                    int idxBack = vertCount + idxFront;
                    vertices[idxBack] = new Vector3(pz, 0f, px);
                    uvs[idxBack] = new Vector2(v, u);
                    normals[idxBack] = Vector3.down;
                    colors[idxBack] = Color.white;
                }
            }

            // cells² quads × 2 triangles × 3 indices × 2 sides.
            int[] triangles = new int[cells * cells * 12]; // 6 indices per side
            int tIdx = 0;
            for (int x = 0; x < cells; x++)
            {
                for (int z = 0; z < cells; z++)
                {
                    // Front side
                    int a = x * vertsPerSide + z;
                    int b = a + 1;
                    int c = a + vertsPerSide;
                    int d = c + 1;
                    triangles[tIdx++] = a; triangles[tIdx++] = c; triangles[tIdx++] = b;
                    triangles[tIdx++] = b; triangles[tIdx++] = c; triangles[tIdx++] = d;

                    // Back side (flipped winding)
                    int aBack = vertCount + a;
                    int bBack = vertCount + b;
                    int cBack = vertCount + c;
                    int dBack = vertCount + d;
                    triangles[tIdx++] = aBack; triangles[tIdx++] = bBack; triangles[tIdx++] = cBack;
                    triangles[tIdx++] = bBack; triangles[tIdx++] = dBack; triangles[tIdx++] = cBack;
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "TRACK_VerticalFogDeckMesh";
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.normals = normals;
            mesh.colors = colors;
            mesh.triangles = triangles;
            // Bounds are set by hand because computed ones would be flat. The box is 58,000 m wide
            // and 4,000 m tall, larger than the mesh, so the deck is not culled as the camera
            // moves.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(halfSize * 4f, 4000f, halfSize * 4f));
            return mesh;
        }

        private void UpdateVerticalFogPosition()
        {
            if (verticalFogRoot == null)
            {
                return;
            }
            bool active = verticalFogEnabled.Value && fxEnabled.Value;
            // Toggling through config or the vfog command takes effect here on the next frame.
            if (verticalFogRoot.activeSelf != active)
            {
                verticalFogRoot.SetActive(active);
            }
            if (!active)
            {
                return;
            }

            Camera? cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            // Only x and z follow the camera; y stays 0 so each deck keeps its world height and
            // its edge is always 14.5 km away horizontally.
            Vector3 camPos = cam.transform.position;
            // Anchor fog decks directly above/below camera on horizontal plane, keeping world origin vertical alignment
            verticalFogRoot.transform.position = new Vector3(camPos.x, 0f, camPos.z);
        }

        private void UpdateVerticalFogColors()
        {
            if (verticalFogMats.Count == 0)
            {
                return;
            }

            // Fallbacks are the default hex values as 0..1 floats, e.g. 302D25 → (48, 45, 37) /
            // 255 = (0.188, 0.176, 0.145).
            Color cTop = ParseHex(fogTopHex.Value, new Color(0.188f, 0.176f, 0.145f, 1f));
            Color cBot = ParseHex(fogBottomHex.Value, new Color(0.086f, 0.082f, 0.067f, 1f));
            Color cWorldTint = ParseHex(worldTintHex.Value, new Color(0.937f, 0.902f, 0.800f, 1f));

            for (int i = 0; i < verticalFogMats.Count; i++)
            {
                var (mat, isTop, layerAlpha, peakPos, isNativeUnlit) = verticalFogMats[i];
                if (mat == null)
                {
                    continue;
                }

                Color baseColor;
                if (isTop)
                {
                    baseColor = cTop;
                }
                else
                {
                    // Bottom layers blend from halfway between the top and bottom colours at layer
                    // 0 to the full bottom colour at the last layer. The top stack uses the top
                    // colour throughout.
                    baseColor = Color.Lerp(Color.Lerp(cTop, cBot, 0.5f), cBot, peakPos);
                }

                // Compensate darkening from the world tint applied by the game shader
                if (isNativeUnlit && QualitySettings.activeColorSpace == ColorSpace.Linear)
                {
                    // Divides by the tint in linear space, then converts back to gamma. Example
                    // with defaults: top red 0.188 is 0.0295 linear, / 0.937 = 0.0315, which is
                    // about 0.195 back in gamma. Tint channels below 0.05 count as 0.05 to limit
                    // the boost.
                    Color linearCol = baseColor.linear;
                    Color compensated = new Color(
                        linearCol.r / Mathf.Max(0.05f, cWorldTint.r),
                        linearCol.g / Mathf.Max(0.05f, cWorldTint.g),
                        linearCol.b / Mathf.Max(0.05f, cWorldTint.b), 1f);
                    Color srgbComp = compensated.gamma;
                    srgbComp.a = layerAlpha;
                    mat.SetColor("_Color", srgbComp);
                }
                else
                {
                    if (mat.HasProperty("_Color"))
                    {
                        // Same division without the colour-space round trip; a non-native shader
                        // gets the plain colour.
                        Color compensatedCol = isNativeUnlit
                            ? new Color(baseColor.r / Mathf.Max(0.05f, cWorldTint.r), baseColor.g / Mathf.Max(0.05f, cWorldTint.g), baseColor.b / Mathf.Max(0.05f, cWorldTint.b), layerAlpha)
                            : new Color(baseColor.r, baseColor.g, baseColor.b, layerAlpha);
                        mat.SetColor("_Color", compensatedCol);
                    }
                }
            }
        }

        // Player aura, deck & projector fill lighting + 8 dynamic nearest-tower worklights
        private void SpawnTrackLighting(Transform levelRoot, SidecarData sidecar)
        {
            lightingRoot = new GameObject("TRACK_Lighting");
            lightingRoot.transform.SetParent(levelRoot, false);

            // Deck edge overhead fill lamps
            Color deckColor = new Color(0.95f, 0.87f, 0.68f);
            (float, float, float, float, float)[] deckPositions =
            {
                (-11.0f, 21.0f, -6.0f, 28.0f, 0.34f),
                (-11.0f, 21.0f, 6.0f, 28.0f, 0.34f),
                (11.0f, 21.0f, -6.0f, 28.0f, 0.34f),
                (11.0f, 21.0f, 6.0f, 28.0f, 0.34f)
            };
            // Tuples are (x, y, z, range, intensity): the four deck corners at x ±11, z ±6.
            for (int i = 0; i < deckPositions.Length; i++)
            {
                var dp = deckPositions[i];
                CreateLampChild(lightingRoot.transform, "DeckLamp_" + dp.Item1 + "_" + dp.Item3, new Vector3(dp.Item1, dp.Item2, dp.Item3), deckColor, dp.Item4, dp.Item5, 1, 1.0f, false);
            }

            // Projector aura at the sidecar's projector position
            Vector3 projPos = sidecar.ProjectorPosition;
            CreateLampChild(lightingRoot.transform, "Projector_Upper", projPos, new Color(0.95f, 0.88f, 0.70f), 62.0f, 0.52f, 1, 1.0f, false);
            CreateLampChild(lightingRoot.transform, "Projector_RoofArea", new Vector3(-6f, 151f, 3f), new Color(0.92f, 0.85f, 0.68f), 34.0f, 0.38f, 1, 1.0f, false);

            // 8 dynamic worklights, repositioned near the player in UpdateDynamicTowerLights
            dynamicTowerLamps.Clear();
            Color towerLightColor = new Color(0.94f, 0.86f, 0.66f);
            for (int i = 0; i < 8; i++)
            {
                // Start positions are one to eight tower steps along +z; the first refresh moves
                // them.
                CL_Lamp dynLamp = CreateLampChild(lightingRoot.transform, "DynamicTowerLight_" + i.ToString("00"), new Vector3(0f, 32f, TowerStepZ * (i + 1)), towerLightColor, 58.0f, 0.44f, 1, 1.0f, false);
                dynamicTowerLamps.Add(dynLamp);
            }
            nextTowerLightRefresh = 0f;

            // Player natural aura light (tracks player/camera, subtle, high-priority)
            if (playerLightGo != null)
            {
                // A player light left from an earlier build is removed before a new one is made.
                UnityEngine.Object.Destroy(playerLightGo);
            }
            playerLightGo = new GameObject("TRACK_PlayerNaturalLight");
            playerLightGo.transform.SetParent(lightingRoot.transform, false);
            // The player aura is the only prioritized lamp, and UpdatePlayerLight moves it to the
            // front of the queue every frame.
            playerLamp = CreateLamp(playerLightGo, new Color(0.95f, 0.90f, 0.78f), playerLightRange.Value, playerLightIntensity.Value, 1, 1.0f, true);

            Logger.LogInfo("Spawned 15 restrained atmospheric TRACK CL_Lamps (1 player aura + 6 start/projector + 8 dynamic nearest-tower worklights; 16 hardware slots free for active red radar beacons).");
        }

        // Move the 8 dynamic tower lights to the towers nearest the player
        private void UpdateDynamicTowerLights()
        {
            // Does nothing before SpawnTrackLighting has filled the list.
            if (dynamicTowerLamps.Count == 0 || !lightsEnabled.Value)
            {
                return;
            }

            if (Time.time < nextTowerLightRefresh)
            {
                return;
            }
            // Re-places the lamps at most every 0.55 s.
            nextTowerLightRefresh = Time.time + 0.55f;

            ENT_Player? player = ENT_Player.playerObject;
            if (player == null)
            {
                return;
            }

            Vector3 pPos = player.transform.position;
            // Snaps the player to the tower grid: rows at x = −1, 0, 1 × 3156.93 and towers at z =
            // −10..10 × 235.90. Example: a player at (3000, y, 500) gets row round(0.95) = 1 and
            // tower round(2.12) = 2.
            int rowIdx = Mathf.Clamp(Mathf.RoundToInt(pPos.x / RowStepX), -1, 1);
            int towerIdx = Mathf.Clamp(Mathf.RoundToInt(pPos.z / TowerStepZ), -10, 10);

            // Towers on the player's row within 3 slots (excluding the start tower)
            List<Vector3> candidatePositions = new List<Vector3>(16);
            // Up to 7 towers on the same row. In the example that is towers −1..5 on row 1. Only
            // row 0, tower 0 is skipped, since the deck lamps light the start tower.
            for (int i = -3; i <= 3; i++)
            {
                int currIdx = towerIdx + i;
                if (currIdx >= -10 && currIdx <= 10)
                {
                    if (rowIdx != 0 || currIdx != 0)
                    {
                        candidatePositions.Add(new Vector3(rowIdx * RowStepX, 32f, currIdx * TowerStepZ));
                    }
                }
            }

            // Neighbouring row when the player is far off the current row
            if (Mathf.Abs(pPos.x - rowIdx * RowStepX) > 400f)
            {
                // Applies only when the player is more than 400 m off the row line, and adds up to
                // 3 towers on the row toward the player. At row ±1 the outward side has no row, so
                // flankedRow equals rowIdx and nothing is added. In the example, |3000 − 3156.93|
                // ≈ 157 m, so there is no flank.
                int flankedRow = (pPos.x > rowIdx * RowStepX) ? Mathf.Min(1, rowIdx + 1) : Mathf.Max(-1, rowIdx - 1);
                if (flankedRow != rowIdx)
                {
                    for (int i = -1; i <= 1; i++)
                    {
                        int fTowerIdx = Mathf.Clamp(towerIdx + i, -10, 10);
                        candidatePositions.Add(new Vector3(flankedRow * RowStepX, 32f, fTowerIdx * TowerStepZ));
                    }
                }
            }

            // Sort by distance to player
            candidatePositions.Sort((a, b) => (a - pPos).sqrMagnitude.CompareTo((b - pPos).sqrMagnitude));

            // Lamps take candidates nearest first. With 7 candidates, the 8th lamp is switched off
            // at intensity 0. Range and intensity are written again each time, so a lamp switched
            // off earlier comes back lit.
            for (int i = 0; i < dynamicTowerLamps.Count; i++)
            {
                CL_Lamp lamp = dynamicTowerLamps[i];
                if (lamp == null)
                {
                    continue;
                }
                if (i < candidatePositions.Count)
                {
                    lamp.transform.position = candidatePositions[i];
                    lamp.lampActive = true;
                    lamp.intensity = 0.44f;
                    lamp.range = 58f;
                    lamp.curRange = 58f;
                    if (FXManager.fxMan != null)
                    {
                        FXManager.fxMan.UpdateLamp(lamp);
                    }
                }
                else
                {
                    lamp.lampActive = false;
                    lamp.intensity = 0f;
                    if (FXManager.fxMan != null)
                    {
                        FXManager.fxMan.UpdateLamp(lamp);
                    }
                }
            }
        }

        private static CL_Lamp CreateLampChild(Transform parent, string name, Vector3 worldPos, Color color, float range, float intensity, int attenuation, float fpMult, bool prioritize)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = worldPos;
            return CreateLamp(go, color, range, intensity, attenuation, fpMult, prioritize);
        }

        /// <summary>
        /// Registers with FXManager only if one exists at creation time.
        /// </summary>
        private static CL_Lamp CreateLamp(GameObject go, Color color, float range, float intensity, int attenuation, float fpMult, bool prioritize)
        {
            CL_Lamp lamp = go.AddComponent<CL_Lamp>();
            lamp.lampActive = true;
            lamp.range = range;
            lamp.curRange = range;
            lamp.startColor = color;
            lamp.color = color;
            lamp.intensity = intensity;
            lamp.attentuation = attenuation;
            lamp.emissiveMult = 1f;
            lamp.bypassLightmap = 1f;
            lamp.forwardPlusHiddenMult = fpMult;
            lamp.prioritizeOnEnable = prioritize;
            if (FXManager.fxMan != null)
            {
                FXManager.fxMan.UpdateLamp(lamp);
                if (prioritize)
                {
                    FXManager.fxMan.MoveLampToFrontOfQueue(lamp);
                }
            }
            return lamp;
        }

        private void UpdatePlayerLight()
        {
            if (playerLightGo == null)
            {
                return;
            }
            // Follows the main camera, or the player body when there is no camera.
            Transform target = Camera.main != null ? Camera.main.transform : (ENT_Player.playerObject != null ? ENT_Player.playerObject.transform : null);
            if (target == null)
            {
                return;
            }
            // Aura light centered just above the player so hands / crate / vendor / walls stay readable naturally
            playerLightGo.transform.position = target.position + Vector3.up * 0.4f;
            if (playerLamp != null)
            {
                playerLamp.range = playerLightRange.Value;
                playerLamp.curRange = playerLightRange.Value;
                playerLamp.intensity = playerLightIntensity.Value;
                if (FXManager.fxMan != null)
                {
                    FXManager.fxMan.MoveLampToFrontOfQueue(playerLamp);
                }
            }
        }

        // Native crate interaction (auto-scale + exact floor snap)
        private void SpawnInteractiveCrates(Transform levelRoot, List<PropSpawn> crates)
        {
            // Returns before creating the container when no crate prefab is found.
            GameObject? crateTemplate = FindCratePrefab();
            if (crateTemplate == null)
            {
                Logger.LogWarning("Interactive crate prefab not found; no crates spawned.");
                return;
            }

            GameObject root = new GameObject("TRACK_InteractiveCrates");
            root.transform.SetParent(levelRoot, false);

            // Ordered by height, so the lowest crate is measured first and reported in the log.
            List<PropSpawn> uniqueCrates = crates.OrderBy(c => c.Position.y).ToList();
            int spawned = 0;
            float templateHeight = 0f;
            float templateBottomOffset = -0.5f;
            bool heightKnown = false;
            for (int i = 0; i < uniqueCrates.Count; i++)
            {
                PropSpawn spawnPlan = uniqueCrates[i];
                Quaternion rot = Quaternion.Euler(0f, spawnPlan.YawDeg, 0f);
                // Instantiated at the origin so the measured bounds are offsets from y = 0.
                GameObject inst = UnityEngine.Object.Instantiate(crateTemplate, Vector3.zero, rot, root.transform);
                inst.name = "InteractiveCrate_" + i.ToString("00");
                inst.SetActive(true);

                // Measured only once, because all crates share one template and turn only about Y,
                // which leaves the height and bottom offset unchanged.
                if (!heightKnown)
                {
                    heightKnown = TryMeasureInstanceBounds(inst, out templateBottomOffset, out templateHeight);
                }

                // Scale crate template to target placement height
                float scale = (heightKnown && templateHeight > 0.05f && spawnPlan.Size.y > 0.1f)
                    ? Mathf.Clamp(spawnPlan.Size.y / templateHeight, 0.35f, 1.6f)
                    : 1f;
                // Example: a 1.2 m tall template for a 0.9 m plan gives 0.75, and a 3 m plan is
                // clamped to 1.6. Without a measured height the crate keeps its scale.
                inst.transform.localScale = Vector3.Scale(inst.transform.localScale, Vector3.one * scale);

                // Exact floor snap
                float yOffset = spawnPlan.Position.y > 15.2f ? 0.03f : 0.01f;
                // Lifts the crate so its scaled bottom sits on the plan height: a bottom offset of
                // −0.5 at scale 0.75 on a plan at 15.0 gives 15.375 + 0.01 = 15.385. Above 15.2
                // the lift is 0.03 instead of 0.01.
                inst.transform.position = new Vector3(spawnPlan.Position.x, spawnPlan.Position.y - (templateBottomOffset * scale) + yOffset, spawnPlan.Position.z);

                // Ensure native interactable CL_Prop settings
                CL_Prop prop = inst.GetComponent<CL_Prop>();
                if (prop != null)
                {
                    prop.canSave = false; // Non-persistent interactive crates
                }
                spawned++;
            }

            Logger.LogInfo($"Spawned {spawned} real interactive crates using '{crateTemplate.name}' (height={templateHeight:F3}, scale~{(heightKnown ? (uniqueCrates[0].Size.y / templateHeight) : 1f):F2}).");
        }

        // ENV_VendingMachine (native purchase logic: check items, text displays, deduct inventory, spawn item)
        // Asynchronously extracts an interactive ENV_VendingMachine from a level's native prefab asset
        private IEnumerator SpawnInteractiveVendorRoutine(M_Level targetLevel, PropSpawn vSpawn)
        {
            // The template is cached across level entries; the extracted clone is kept with
            // DontDestroyOnLoad.
            if (cachedVendorPrefab == null)
            {
                // First try a vending machine prefab already loaded in memory
                ENV_VendingMachine? liveVm = Resources.FindObjectsOfTypeAll<ENV_VendingMachine>().FirstOrDefault(v => v != null && v.gameObject.scene.rootCount == 0);
                // The filter above accepts only objects whose scene has no root objects, which
                // leaves out vending machines placed in a loaded scene.
                if (liveVm != null)
                {
                    cachedVendorPrefab = liveVm.gameObject;
                }
                else if (!vendorLoading)
                {
                    vendorLoading = true;
                    WKAssetDatabase? wkdb = CL_AssetManager.GetFullCombinedAssetDatabase();
                    // Candidates are level assets whose ids contain SafeArea or Interlude and have
                    // a valid key, with Silos_SafeArea first, up to 6.
                    var holders = wkdb?.levelAssets?.Where(la => la != null && la.levelAssetReference != null && la.levelAssetReference.RuntimeKeyIsValid() && (la.id.IndexOf("SafeArea", StringComparison.OrdinalIgnoreCase) >= 0 || la.id.IndexOf("Interlude", StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(la => la.id.IndexOf("Silos_SafeArea", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1).Take(6).ToList();
                    if (holders != null)
                    {
                        foreach (var holder in holders)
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
                                Logger.LogWarning("Addressables load failed for " + holder.id + ": " + ex.Message);
                            }
                            if (!started)
                            {
                                continue;
                            }

                            // Waits for the load; the first asset holding a vending machine wins.
                            yield return handle;
                            if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                            {
                                ENV_VendingMachine vm = handle.Result.GetComponentInChildren<ENV_VendingMachine>(true);
                                if (vm != null)
                                {
                                    GameObject clone = UnityEngine.Object.Instantiate(vm.gameObject);
                                    clone.name = "TRACK_VendorTemplate";
                                    clone.SetActive(false);
                                    // Disabled and kept across scene loads so later entries reuse
                                    // it.
                                    UnityEngine.Object.DontDestroyOnLoad(clone);
                                    cachedVendorPrefab = clone;
                                    Logger.LogInfo("Extracted real interactive ENV_VendingMachine from '" + holder.id + "' (keeping Addressable handle alive)!");
                                    break;
                                }
                            }
                            // Only handles that produced no template reach this release. The
                            // successful one stays loaded because the break skips it.
                            if (handle.IsValid())
                            {
                                Addressables.Release(handle);
                            }
                        }
                    }
                    vendorLoading = false;
                }
                // A second routine started while another is loading waits here for the shared
                // result.
                while (vendorLoading)
                {
                    yield return null;
                }
            }

            // The level may have been left or replaced during loading; nothing is spawned then.
            if (targetLevel == null || activeLevel != targetLevel)
            {
                yield break;
            }
            // Every holder failed, so there are no vendors this time and the next level entry
            // tries again.
            if (cachedVendorPrefab == null)
            {
                yield break;
            }

            GameObject root = new GameObject("TRACK_InteractiveVendors");
            root.transform.SetParent(targetLevel.transform, false);

            ENV_VendingMachine templateVm = cachedVendorPrefab.GetComponentInChildren<ENV_VendingMachine>(true);

            // Build unlimited purchases once
            List<ENV_VendingMachine.Purchase> myPurchases = BuildUnlimitedTrackPurchases(templateVm);

            // Start tower vendor at the sidecar position
            SpawnSingleVendor(root.transform, "TRACK_Vendor_StartTower", vSpawn.Position, vSpawn.YawDeg, new Vector3(0, DeckY, 0), myPurchases);

            // One vendor per listed tower, placed in a random deck corner
            (float dx, float dz, float rotY, string label)[] cornerOffsets =
            {
                (-12.2f, -8.0f, 45f, "SW"),
                (-12.2f, 8.0f, 135f, "NW"),
                (12.2f, -8.0f, -45f, "SE"),
                (12.2f, 8.0f, -135f, "NE"),
                (-12.2f, -4.6f, 90f, "WS"),
                (-12.2f, 4.6f, 90f, "WN"),
                (12.2f, -4.6f, -90f, "ES"),
                (12.2f, 4.6f, -90f, "EN")
            };

            // Every second tower slot on the center row (except the start tower) and both side rows
            var towerSlots = new List<(string name, float x, float z)>();
            // zIdx −10..10 in steps of 2 gives 11 positions: 10 on the centre row (0 is skipped
            // because it has the start vendor) and 11 on each side row. That is 32 slots, or 33
            // vendors with the start one. Names format as +02, −04, 00.
            for (int zIdx = -10; zIdx <= 10; zIdx += 2)
            {
                if (zIdx != 0)
                {
                    towerSlots.Add(($"Center_{zIdx:+00;-00;00}", 0f, TowerStepZ * zIdx));
                }
                towerSlots.Add(($"LeftSail_{zIdx:+00;-00;00}", -RowStepX, TowerStepZ * zIdx));
                towerSlots.Add(($"RightSail_{zIdx:+00;-00;00}", +RowStepX, TowerStepZ * zIdx));
            }

            // Counts the start vendor.
            int vSpawned = 1; // Start Tower
            int previousCorner = -1;
            foreach (var slot in towerSlots)
            {
                // Random corner, never the same corner twice in a row
                int ci = PickVariedCorner(cornerOffsets.Length, previousCorner);
                previousCorner = ci;

                (float x, float z) = (slot.x, slot.z);
                (float dx, float dz, float rotY, string label) = cornerOffsets[ci];
                float px = x + dx;
                float pz = z + dz;
                Vector3 rPos = new Vector3(px, DeckY, pz);

                // SpawnSingleVendor handles floor snap and facing
                SpawnSingleVendor(root.transform, $"TRACK_Vendor_{slot.name}_{label}", rPos, rotY, new Vector3(x, DeckY, z), myPurchases);
                vSpawned++;
            }

            string purchaseReport = string.Join(", ", myPurchases.Select(p =>
                p.name + "(price=" + p.price + ", sprite=" +
                (p.purchaseSprite != null ? p.purchaseSprite.name : "null") + ")"));
            Logger.LogInfo($"Spawned {vSpawned} grounded unlimited ENV_VendingMachine instances across Start + Center + Left/Right flanking rows! Stock: [{purchaseReport}].");
        }

        // Uniformly random corner index, guaranteed different from the previous tower's corner
        private static int PickVariedCorner(int count, int previousIndex)
        {
            // With a single corner there is no other choice.
            if (count <= 1)
            {
                return 0;
            }
            int idx = UnityEngine.Random.Range(0, count);
            if (idx == previousIndex)
            {
                // Shifts by 1..count−1 places, so the result never equals previousIndex. Every
                // other corner ends up with a chance of 1/(count−1), which is 1/7 for 8 corners.
                idx = (idx + 1 + UnityEngine.Random.Range(0, count - 1)) % count;
            }
            return idx;
        }

        // Lowest local Y of the vendor body, measured over all 8 bounding box corners of each mesh
        // and ignoring thin meshes (less than 0.8 units tall).
        private static float MeasureVendorBodyBottomLocalY(GameObject vendorGo)
        {
            float best = float.PositiveInfinity;
            var meshFilters = vendorGo.GetComponentsInChildren<MeshFilter>(true);
            Matrix4x4 worldToLocal = vendorGo.transform.worldToLocalMatrix;
            for (int m = 0; m < meshFilters.Length; m++)
            {
                MeshFilter mf = meshFilters[m];
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                Bounds b = mf.sharedMesh.bounds;
                if (b.size.y < 0.8f)
                {
                    continue; // skip thin parts
                }
                Vector3 c = b.center;
                Vector3 e = b.extents;
                for (int sx = -1; sx <= 1; sx += 2)
                {
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 worldPt = mf.transform.TransformPoint(new Vector3(c.x + sx * e.x, c.y + sy * e.y, c.z + sz * e.z));
                            float localY = worldToLocal.MultiplyPoint3x4(worldPt).y;
                            if (localY < best)
                            {
                                best = localY;
                            }
                        }
                    }
                }
            }
            return float.IsInfinity(best) ? 0f : best;
        }

        // Casts down at the anchor point and at samples marching toward the tower center.
        // Returns the floor hit Y and the snapped planted point.
        private static float RaycastConcreteFloorY(Vector3 xzPos, Vector3 towerCenter, out Vector3 safePos)
        {
            safePos = xzPos;
            // Excludes layer 2 (Unity's Ignore Raycast) and layer 22 from the floor probe.
            int floorLayerMask = ~((1 << 2) | (1 << 22));
            const int rayCount = 4;
            for (int i = 0; i < rayCount; i++)
            {
                // Samples at 0%, 12%, 24% and 36% of the way toward the tower centre; the first
                // hit that passes both checks wins.
                Vector3 rayXZ = Vector3.Lerp(xzPos, new Vector3(towerCenter.x, xzPos.y, towerCenter.z), i * 0.12f);
                // Each ray starts 4 m above the sample height and runs 8 m, covering ±4 m.
                Ray probe = new Ray(new Vector3(rayXZ.x, xzPos.y + 4f, rayXZ.z), Vector3.down);
                if (Physics.Raycast(probe, out RaycastHit hit, 8f, floorLayerMask, QueryTriggerInteraction.Ignore))
                {
                    // Floor must lie within 0.6m of the sampled height
                    if (Mathf.Abs(hit.point.y - xzPos.y) > 0.6f)
                    {
                        continue;
                    }
                    // Accepts faces whose normal is within about 32° of straight up (cos 32° ≈
                    // 0.85).
                    float walkableNormalY = Vector3.Dot(hit.normal, Vector3.up);
                    if (walkableNormalY <= 0.85f)
                    {
                        continue; // slanted or side face
                    }
                    safePos = new Vector3(rayXZ.x, hit.point.y, rayXZ.z);
                    return hit.point.y;
                }
            }
            // Fallback: no valid hit, keep the sampled height
            return xzPos.y;
        }

        private void SpawnSingleVendor(Transform parent, string objName, Vector3 basePos, float yawDeg, Vector3 towerCenter, List<ENV_VendingMachine.Purchase> purchases)
        {
            // Instantiated at the origin with its final yaw; the position is set after the floor
            // probe and the measurement.
            GameObject vendorGo = UnityEngine.Object.Instantiate(cachedVendorPrefab, Vector3.zero, Quaternion.Euler(0f, yawDeg, 0f), parent);
            vendorGo.name = objName;

            ENV_VendingMachine? vm = vendorGo.GetComponentInChildren<ENV_VendingMachine>(true);
            // Without any purchases, no TrackUnlimitedVendor is added.
            if (vm != null && purchases != null && purchases.Count > 0)
            {
                TrackUnlimitedVendor unlimitedVendor = vendorGo.GetComponent<TrackUnlimitedVendor>() ?? vendorGo.AddComponent<TrackUnlimitedVendor>();
                unlimitedVendor.Initialize(vm, purchases);
            }

            // TrackUnlimitedVendor has been initialized before this activation.
            vendorGo.SetActive(true);

            float floorY = RaycastConcreteFloorY(basePos, towerCenter, out Vector3 safePos);
            // Measured in the vendor's own space, so its current position and yaw do not matter.
            float bodyBottomLocal = MeasureVendorBodyBottomLocalY(vendorGo);
            // Puts the lowest body point 1 cm above the floor: with the floor at 15.0 and the body
            // bottom at −0.9 local, y = 15.91.
            vendorGo.transform.position = new Vector3(safePos.x, floorY - bodyBottomLocal + 0.01f, safePos.z);
            if (vm != null && vm.spawnSpot != null)
            {
                // Turn the vendor around if its item spot faces away from the tower center
                Vector3 towardLift = new Vector3(towerCenter.x - vendorGo.transform.position.x, 0f, towerCenter.z - vendorGo.transform.position.z);
                Vector3 itemOut = vm.spawnSpot.position - vendorGo.transform.position;
                itemOut.y = 0f;
                // Flips only when the spawn spot points away from the tower centre. A spot within
                // 1 cm of the origin gives no direction and is left alone.
                if (itemOut.sqrMagnitude > 0.0001f && Vector3.Dot(itemOut.normalized, towardLift.normalized) < 0f)
                {
                    vendorGo.transform.Rotate(0f, 180f, 0f, Space.World);
                }
            }
        }

        private List<ENV_VendingMachine.Purchase> BuildUnlimitedTrackPurchases(ENV_VendingMachine? templateVm)
        {
            List<ENV_VendingMachine.Purchase> result = new List<ENV_VendingMachine.Purchase>(3);

            WKAssetDatabase? db = CL_AssetManager.GetFullCombinedAssetDatabase() ?? CL_AssetManager.GetBaseAssetDatabase();
            // Only prefab assets, not scene objects, serve as last-resort item sources.
            Item_Object[] loadedItems = Resources.FindObjectsOfTypeAll<Item_Object>().Where(io => io != null && io.gameObject.scene.rootCount == 0).ToArray();
            Sprite[] allSprites = Resources.FindObjectsOfTypeAll<Sprite>();

            // Exact name matches across all names take precedence over substring matches.
            Sprite? FindSprite(string[] names)
            {
                foreach (string n in names)
                {
                    Sprite? exact = allSprites.FirstOrDefault(s => s != null && string.Equals(s.name, n, StringComparison.OrdinalIgnoreCase));
                    if (exact != null)
                    {
                        return exact;
                    }
                }
                foreach (string n in names)
                {
                    Sprite? contains = allSprites.FirstOrDefault(s => s != null && s.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (contains != null)
                    {
                        return contains;
                    }
                }
                return null;
            }

            // Lookup order: CL_AssetManager by name, then an exact database match, then a database
            // substring match, then any loaded item prefab by substring.
            GameObject? FindItemPrefab(string[] names)
            {
                foreach (string n in names)
                {
                    GameObject? viaAsset = CL_AssetManager.GetAssetGameObject(n);
                    if (viaAsset != null)
                    {
                        return viaAsset;
                    }
                }
                if (db != null && db.itemPrefabs != null)
                {
                    foreach (string n in names)
                    {
                        GameObject? exact = db.itemPrefabs.FirstOrDefault(p => p != null && string.Equals(p.name, n, StringComparison.OrdinalIgnoreCase));
                        if (exact != null)
                        {
                            return exact;
                        }
                    }
                    foreach (string n in names)
                    {
                        GameObject? contains = db.itemPrefabs.FirstOrDefault(p => p != null && p.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
                        if (contains != null)
                        {
                            return contains;
                        }
                    }
                }
                foreach (string n in names)
                {
                    Item_Object? io = loadedItems.FirstOrDefault(i => i.gameObject.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (io != null)
                    {
                        return io.gameObject;
                    }
                }
                return null;
            }

            ENV_VendingMachine.Purchase? MakePurchase(string label, int price, string[] prefabNames, string[] spriteNames, string[] nativeMatchKeywords)
            {
                ENV_VendingMachine.Purchase? donor = null;
                // The donor is the template's first purchase whose name or item name contains a
                // keyword; its item, spawn settings and sprite are reused.
                if (templateVm != null && templateVm.purchaseList != null)
                {
                    donor = templateVm.purchaseList.FirstOrDefault(p =>
                    {
                        if (p == null)
                        {
                            return false;
                        }
                        string pn = p.name ?? "";
                        string itemNm = p.itemObject != null ? p.itemObject.gameObject.name : "";
                        foreach (string kw in nativeMatchKeywords)
                        {
                            if (pn.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0 || itemNm.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return true;
                            }
                        }
                        return false;
                    });
                }

                // Item source order: the donor's item, a name lookup, then the donor's first spawn
                // asset. With none of these, the purchase is skipped.
                GameObject? itemGo = (donor?.itemObject != null) ? donor.itemObject.gameObject : FindItemPrefab(prefabNames);
                if (itemGo == null && donor != null && donor.spawnAssets != null && donor.spawnAssets.Count > 0)
                {
                    itemGo = donor.spawnAssets[0];
                }
                if (itemGo == null)
                {
                    Logger.LogWarning($"Could not resolve vending item prefab for '{label}' ({string.Join("/", prefabNames)}).");
                    return null;
                }

                Item_Object io = itemGo.GetComponent<Item_Object>();
                // The named sprite comes first and the donor sprite second; the sprite may stay
                // null.
                Sprite? sprite = FindSprite(spriteNames) ?? (donor != null ? donor.purchaseSprite : null);

                // spawnAssets holds the raw prefab only when it has no Item_Object.
                return new ENV_VendingMachine.Purchase
                {
                    name = label,
                    chance = 1f,
                    spawnSettings = donor != null ? donor.spawnSettings : null,
                    itemObject = io,
                    spawnAssets = io != null ? new List<GameObject>() : new List<GameObject> { itemGo },
                    price = price,
                    purchaseSprite = sprite,
                    requiredItemTag = "",
                    competitive = true,
                    ignoreUnlocked = true
                };
            }

            // Prices are 1, 3 and 2. Any purchase that cannot be resolved is left out, so the list
            // holds 0 to 3 entries.
            ENV_VendingMachine.Purchase? injector = MakePurchase("Injector", 1, new[] { "Item_Injector", "Spawn_Item_Injector" }, new[] { "Vending_Injector", "Icon_Item_Injector" }, new[] { "Injector", "Syringe" });
            ENV_VendingMachine.Purchase? eye = MakePurchase("Blink Eye", 3, new[] { "Item_BlinkEye", "Spawn_Item_BlinkEye" }, new[] { "Vending_BlinkEye", "Icon_Item_Bleye" }, new[] { "BlinkEye", "Blink" });
            ENV_VendingMachine.Purchase? pills = MakePurchase("Pills", 2, new[] { "Item_Pillbottle", "Spawn_Item_Pillbottle" }, new[] { "Vending_Pills", "Icon_Item_Pillbottle" }, new[] { "Pill" });

            if (injector != null) result.Add(injector);
            if (eye != null) result.Add(eye);
            if (pills != null) result.Add(pills);

            return result;
        }

        private void EnsureHammerInInventory()
        {
            try
            {
                if (Inventory.instance == null || Inventory.instance.HasItemWithTag("hammer", false))
                {
                    return;
                }
                WKAssetDatabase? wkdb = CL_AssetManager.GetFullCombinedAssetDatabase();
                GameObject? hammerPrefab = CL_AssetManager.GetAssetGameObject("Item_Hammer")
                                           ?? wkdb?.itemPrefabs?.FirstOrDefault(p => p != null && p.name.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0);
                Item_Object? hammerItem = hammerPrefab != null ? hammerPrefab.GetComponent<Item_Object>() : null;
                if (hammerItem != null && hammerItem.itemData != null)
                {
                    Item cloneData = hammerItem.itemData.GetClone(null, false);
                    Inventory.instance.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), cloneData, true, false, true);
                    Logger.LogInfo("Granted Hammer ('" + hammerPrefab.name + "') to player inventory.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("EnsureHammerInInventory failed: " + ex.Message);
            }
        }

        // Reverb zone + native game music for the TRACK level
        private void SetupWhiteKnuckleAudio(Transform levelRoot)
        {
            GameObject reverbZone = new GameObject("TRACK_CavernReverb");
            reverbZone.transform.SetParent(levelRoot, false);
            reverbZone.transform.position = new Vector3(0f, 60f, 0f);
            AudioReverbZone reverb = reverbZone.AddComponent<AudioReverbZone>();
            reverb.reverbPreset = AudioReverbPreset.Hangar;
            // A 4,000 m inner radius around (0, 60, 0) gives full reverb over the play area.
            reverb.minDistance = 4000f;
            reverb.maxDistance = 8000f;

            // Play native White Knuckle facility ambience via AudioManager
            try
            {
                AudioManager? audioMan = AudioManager.instance;
                if (audioMan != null && audioMan.music != null && audioMan.music.Count > 0)
                {
                    // The first name found in this order wins; otherwise any track other than
                    // title-theme is used.
                    string[] preferred = { "periphery-delta", "calmbeforestorm", "pipeworks-intro", "habitation-entryway", "pier-entrance" };
                    AudioManager.Soundtrack? chosen = null;
                    foreach (string name in preferred)
                    {
                        chosen = audioMan.music.FirstOrDefault(m => m != null && m.clip != null && m.name.Equals(name, StringComparison.OrdinalIgnoreCase));
                        if (chosen != null)
                        {
                            break;
                        }
                    }
                    if (chosen == null)
                    {
                        chosen = audioMan.music.FirstOrDefault(m => m != null && m.clip != null && !m.name.Equals("title-theme", StringComparison.OrdinalIgnoreCase));
                    }
                    if (chosen != null)
                    {
                        // Volume is 65% of the track's own, kept within 0.25..0.7: 1.0 gives 0.65,
                        // and 0.3 gives 0.25.
                        AudioManager.PlayTrack(chosen.clip, true, Mathf.Clamp(chosen.volume * 0.65f, 0.25f, 0.7f), true, 2f);
                        ambientPlaying = true;
                        Logger.LogInfo("Started White Knuckle facility ambience track '" + chosen.name + "'.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("White Knuckle audio setup failed: " + ex.Message);
            }
        }

        private void StopAmbientAudio()
        {
            // Music is faded only if this plugin started it.
            if (ambientPlaying && AudioManager.instance != null)
            {
                try
                {
                    AudioManager.FadeOutMusic(1.0f, 0);
                }
                catch
                {
                }
                ambientPlaying = false;
            }
            if (customAmbientSource != null)
            {
                customAmbientSource.Stop();
                UnityEngine.Object.Destroy(customAmbientSource.gameObject);
                customAmbientSource = null;
            }
        }

        private GameObject? FindCratePrefab()
        {
            // Order: the named prefabs through CL_AssetManager, the same names in the combined
            // database, then any loaded CL_Prop with Crate in its name.
            string[] preferred = { "Prop_Crate_Large_01", "Prop_Crate_Small_01", "Prop_SupplyCrate_01", "Prop_Crate_Metal_Small_01", "Prop_FlareCrate_01" };
            foreach (string name in preferred)
            {
                GameObject? found = CL_AssetManager.GetAssetGameObject(name);
                if (found != null)
                {
                    return found;
                }
            }
            WKAssetDatabase? wkdb = CL_AssetManager.GetFullCombinedAssetDatabase();
            if (wkdb != null)
            {
                IEnumerable<GameObject> pool = wkdb.entityPrefabs.Concat(wkdb.itemPrefabs).Where(p => p != null);
                foreach (string name in preferred)
                {
                    GameObject? found = pool.FirstOrDefault(p => p.name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            // Last fallback: any crate CL_Prop in memory
            CL_Prop? anyProp = Resources.FindObjectsOfTypeAll<CL_Prop>().FirstOrDefault(x => x != null && x.gameObject.name.IndexOf("Crate", StringComparison.OrdinalIgnoreCase) >= 0);
            return anyProp != null ? anyProp.gameObject : null;
        }

        /// <summary>
        /// Vertical extent relative to the object's own Y, taken from renderers or else from
        /// colliders; zero-size bounds are ignored. On failure it reports bottom −0.5 and height 1
        /// and returns false.
        /// </summary>
        private static bool TryMeasureInstanceBounds(GameObject instance, out float bottomOffset, out float height)
        {
            float min = float.PositiveInfinity;
            float max = float.NegativeInfinity;
            float originY = instance.transform.position.y;
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Bounds b = renderers[r].bounds;
                if (b.size.sqrMagnitude <= 1e-6f)
                {
                    continue;
                }
                min = Mathf.Min(min, b.min.y - originY);
                max = Mathf.Max(max, b.max.y - originY);
            }
            if (float.IsInfinity(min))
            {
                Collider[] colliders = instance.GetComponentsInChildren<Collider>(true);
                for (int c = 0; c < colliders.Length; c++)
                {
                    Bounds b = colliders[c].bounds;
                    if (b.size.sqrMagnitude <= 1e-6f)
                    {
                        continue;
                    }
                    min = Mathf.Min(min, b.min.y - originY);
                    max = Mathf.Max(max, b.max.y - originY);
                }
            }
            if (float.IsInfinity(min) || max <= min)
            {
                bottomOffset = -0.5f;
                height = 1f;
                return false;
            }
            bottomOffset = min;
            height = max - min;
            return true;
        }

        // Injects the TRACK FX zone into FXManager's queue before each render
        private void OnPreRenderFX(Camera cam)
        {
            // Does nothing outside TRACK or while FXManager has no zone queue, so the game's own
            // zone selection is left alone.
            if (!IsTrackMapActive || FXManager.fxZones == null)
            {
                return;
            }
            // Drains the whole queue first: zones below priority 15 and null entries are dropped
            // for this frame, and zones at 15 or above are set aside. Draining before adding
            // matters, since the TRACK zone at priority 1 would otherwise be removed by the same
            // filter.
            preservedFxZones.Clear();
            while (FXManager.fxZones.Count > 0)
            {
                FXManager.FXZoneStore s = FXManager.fxZones.Dequeue();
                if (s != null && s.priority >= 15)
                {
                    preservedFxZones.Add(s);
                }
            }
            // TRACK custom FX must always win backdrop selection
            FXManager.fxZones.Enqueue(new FXManager.FXZoneStore
            {
                blend = 1f,
                priority = 1,
                data = BuildFxData()
            }, 1);
            // Kept zones go back with their own priority after the TRACK zone, so the queue ends
            // up holding the TRACK zone plus only zones at priority 15 or higher.
            for (int i = 0; i < preservedFxZones.Count; i++)
            {
                FXManager.FXZoneStore s = preservedFxZones[i];
                FXManager.fxZones.Enqueue(s, s.priority);
            }
        }

        internal FXManager.FXData BuildFxData()
        {
            float w = Mathf.Max(0f, wiggleAmount.Value);
            Color sky = ParseHex(skyHex.Value, new Color(0.188f, 0.176f, 0.145f, 1f));
            Color fogBot = ParseHex(fogBottomHex.Value, new Color(0.086f, 0.082f, 0.067f, 1f));
            // The fog top colour falls back to the sky colour.
            Color fogTop = ParseHex(fogTopHex.Value, sky);
            Color minCol = ParseHex(minColHex.Value, new Color(0.063f, 0.059f, 0.047f, 1f));
            Color minColLinear = QualitySettings.activeColorSpace == ColorSpace.Linear ? minCol.linear : minCol; // _WORLDMIN expects linear color in Linear space
            // gamma, offset and hsv are taken from the game's default look; without one they are
            // neutral.
            FXManager.FXData? defLook = FXManager.fxMan != null ? FXManager.fxMan.defaultLook : null;
            float gamma = defLook != null ? defLook.gamma : 0f;
            float offset = defLook != null ? defLook.offset : 0f;
            Vector3 hsv = defLook != null ? defLook.hsv : new Vector3(0f, 1f, 1f);

            // Config values are clamped here too: roundVerts 32..1024, fog multiplier 0..1, dither
            // levels 1..32, dither amount 0..1, and two-tone distance at least 0.1.
            return new FXManager.FXData
            {
                affectGeneral = true,
                roundVerts = Mathf.Clamp(roundVerts.Value, 32, 1024),
                ditherLevels = 32f,
                ditherMinimum = 6,
                worldWiggle = new Vector3(w, 1f, 2f),
                worldWarp = Vector4.zero,

                affectLighting = true,
                worldBright = worldBright.Value,
                entityBright = entityBright.Value,
                lightOffset = lightOffset.Value,
                brightCol = new Color(0.95f, 0.90f, 0.78f, 1f),
                lightmapMult = 0f,

                affectFog = true,
                fogMultiplier = Mathf.Clamp(fogMult.Value, 0f, 1f),
                fogDitherLevels = Mathf.Clamp(fogDitherLevels.Value, 1, 32),
                fogDitherAmount = Mathf.Clamp01(fogDitherAmount.Value),
                fog = fogBot,
                fogTop = fogTop,
                fogTwoToneBlend = 1f,
                fogTwoToneDist = Mathf.Max(0.1f, fogTwoToneDist.Value),
                fogTwoToneOffset = fogTwoToneOffset.Value,

                affectColor = true,
                minCol = minColLinear,
                worldTint = ParseHex(worldTintHex.Value, new Color(0.937f, 0.902f, 0.800f, 1f)),
                gamma = gamma,
                offset = offset,
                invert = 0f,

                affectHSV = true,
                hsv = hsv,

                affectNoise = true,
                noise = new Vector2(0.02f, 0.02f),
                affectScreenWarp = false,

                affectDust = true,
                dustMult = Mathf.Max(0f, dustMult.Value),
                dustColor = new Color(0.6f, 0.56f, 0.45f, 1f),
                dustWind = new Vector3(-0.08f, 0.03f, 0.04f),
                dustNoise = 1f
            };
        }

        /// <summary>
        /// Runs as the last postfix of FXManager.FXRender, so these globals replace what that
        /// render set. It also replaces FXManager.fxData.
        /// </summary>
        internal void EnforceShaderGlobals()
        {
            if (!IsTrackMapActive)
            {
                return;
            }
            FXManager.FXData fx = BuildFxData();
            FXManager.fxData = fx;
            Shader.SetGlobalInt("_ROUND", fx.roundVerts);
            Shader.SetGlobalVector("_WORLDWIGGLE", fx.worldWiggle);
            // Fog values are skipped while the game hides fog or is full-bright, and lighting
            // values while full-bright, so those toggles keep working.
            if (FXManager.showFog && !FXManager.fullBright)
            {
                Shader.SetGlobalVector("_FOG", new Vector4(fx.fog.r, fx.fog.g, fx.fog.b, fx.fogMultiplier));
                Shader.SetGlobalFloat("_FOGMULT", fx.fogMultiplier);
                Shader.SetGlobalFloat("_FOGTONEDIST", fx.fogTwoToneDist);
                Shader.SetGlobalFloat("_FOGTONEOFFSET", fx.fogTwoToneOffset);
                Shader.SetGlobalColor("_FOGCOLORTOP", fx.fogTop);
                Shader.SetGlobalColor("_FOGCOLORBOTTOM", fx.fog);
                Shader.SetGlobalFloat("_FOGDITHERAMOUNT", fx.fogDitherAmount);
                Shader.SetGlobalInt("_FOGDITHERLEVELS", fx.fogDitherLevels);
            }
            if (!FXManager.fullBright)
            {
                Shader.SetGlobalFloat("_WORLDBRIGHT", fx.worldBright);
                Shader.SetGlobalFloat("_ENTITYBRIGHT", fx.entityBright);
                Shader.SetGlobalFloat("_LIGHTOFFSET", fx.lightOffset);
                Shader.SetGlobalInt("_DITHERMINIMUM", fx.ditherMinimum);
                Shader.SetGlobalInt("_DITHERLEVELS", Mathf.RoundToInt(fx.ditherLevels));
            }
            Shader.SetGlobalVector("_BRIGHTCOL", fx.brightCol);
            Shader.SetGlobalVector("_WORLDMIN", fx.minCol);
            Shader.SetGlobalVector("_WORLDTINT", fx.worldTint);
        }

        // Injector use on TRACK -> stacking Turbo BuffContainers for a real speed multiplier
        internal void OnHandItemBuffActivated(HandItem_Buff handBuff)
        {
            try
            {
                if (!IsTrackMapActive || handBuff == null)
                {
                    return;
                }

                string goName = (handBuff.gameObject != null) ? handBuff.gameObject.name : "";
                string itemName = (handBuff.item != null) ? (handBuff.item.itemName ?? "") : "";
                string prefabName = (handBuff.item != null) ? (handBuff.item.prefabName ?? "") : "";
                string buffId = (handBuff.buff != null) ? (handBuff.buff.id ?? "") : "";

                bool IsMatch(string str, string kw) => !string.IsNullOrEmpty(str) && str.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0;

                // Pills and grubs are ruled out before any other check, so they never get turbo
                // even if their buff carries speed.
                bool isPillOrGrub = IsMatch(goName, "pill") || IsMatch(itemName, "pill") || IsMatch(prefabName, "pill") ||
                                    IsMatch(goName, "grub") || IsMatch(itemName, "grub") || IsMatch(prefabName, "grub");

                // Any buff with a positive addSpeed or addGroundedSpeed entry counts as an
                // injector, whatever the item is named.
                bool hasSpeedBuff = handBuff.buff != null && handBuff.buff.buffs != null && handBuff.buff.buffs.Any(b =>
                    b != null && b.maxAmount > 0.01f &&
                    (string.Equals(b.id, "addSpeed", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(b.id, "addGroundedSpeed", StringComparison.OrdinalIgnoreCase)));

                bool isInjector = !isPillOrGrub && (IsMatch(goName, "injector") || IsMatch(itemName, "injector") || IsMatch(prefabName, "injector") ||
                                              IsMatch(goName, "syringe") || IsMatch(itemName, "syringe") || IsMatch(prefabName, "syringe") ||
                                              IsMatch(buffId, "injector") || IsMatch(buffId, "syringe") || IsMatch(buffId, "adrenaline") || IsMatch(buffId, "stim") ||
                                              hasSpeedBuff);

                if (!isInjector)
                {
                    return;
                }

                // Prefers the game manager's local player and falls back to the static player
                // object.
                ENT_Player? player = CL_GameManager.gMan != null && CL_GameManager.gMan.localPlayer != null
                    ? CL_GameManager.gMan.localPlayer
                    : ENT_Player.playerObject;
                if (player == null || player.curBuffs == null)
                {
                    return;
                }

                // Clamped to the same 1..10 as the config range. Example: 5 gives addSpeed 5² − 1
                // = 24 per dose, and sqrt(1 + 24) = 5x.
                float mult = Mathf.Clamp(injectorSpeedMult.Value, 1.0f, 10.0f);
                // Multipliers up to 1.05 add no buff at all.
                if (mult <= 1.05f)
                {
                    return;
                }

                // Speed scales as sqrt(1 + addSpeed), so addSpeed = mult^2 - 1
                float addSpeedPerDose = (mult * mult) - 1.0f;

                // Each dose is a container with one addSpeed entry at full amount. A buffTime of
                // 1.0 at loseRate 0.032 gives the ~31 s in the dose-1 log; dose 2 at 0.038 comes
                // to about 26 s.
                BuffContainer MakeTurbo(string id, float loseRate)
                {
                    BuffContainer turbo = new BuffContainer
                    {
                        id = id,
                        desc = $"TRACK {mult:F0}x Injector Turbo",
                        loseRate = loseRate,
                        loseRateEffectedByPerks = true,
                        buffTime = 1.0f,
                        loseOverTime = true,
                        multiplier = 1.0f
                    };
                    turbo.buffs = new List<BuffContainer.Buff>
                    {
                        new BuffContainer.Buff
                        {
                            id = "addSpeed",
                            maxAmount = addSpeedPerDose,
                            amount = addSpeedPerDose
                        }
                    };
                    turbo.Initialize();
                    return turbo;
                }

                // The first dose creates TRACK_InjectorTurbo_1. A later dose while _1 exists calls
                // ResetBuff on _1 and adds _2, so the two stack: at 5x the total addSpeed is 48,
                // and sqrt(49) = 7x, as the dose-2 log prints.
                if (!player.curBuffs.HasBuffContainer("TRACK_InjectorTurbo_1"))
                {
                    player.Buff(MakeTurbo("TRACK_InjectorTurbo_1", 0.032f));
                    Logger.LogInfo($"Injector Turbo DOSE 1 applied ({mult:F1}x true speed, addSpeed=+{addSpeedPerDose:F1}, ~31s) for '{goName}/{prefabName}'.");
                }
                else
                {
                    player.ResetBuff("TRACK_InjectorTurbo_1");
                    player.Buff(MakeTurbo("TRACK_InjectorTurbo_2", 0.038f));
                    Logger.LogInfo($"Injector Turbo DOSE 2 stacked (~{Mathf.Sqrt(1f + addSpeedPerDose * 2f):F1}x true speed, total addSpeed=+{addSpeedPerDose * 2f:F1}) for '{goName}/{prefabName}'.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("OnHandItemBuffActivated failed: " + ex.Message);
            }
        }

        private void ApplyCameraAndLightDistance()
        {
            Camera? cam = Camera.main;
            if (cam != null)
            {
                // Originals are saved once per entry; RestoreCameraAndLightDistance clears the
                // flag.
                if (!cameraSaved)
                {
                    origClearFlags = cam.clearFlags;
                    origBgColor = cam.backgroundColor;
                    origFarClip = cam.farClipPlane;
                    cameraSaved = true;
                }
                if (fxEnabled.Value)
                {
                    cam.clearFlags = CameraClearFlags.SolidColor;
                    cam.backgroundColor = ParseHex(skyHex.Value, new Color(0.188f, 0.176f, 0.145f, 1f));
                    // Never shortens the far clip below the camera's original.
                    cam.farClipPlane = Mathf.Max(origFarClip, farClip.Value);
                }
                else
                {
                    // With FX off, the camera returns to its saved settings while the level stays
                    // active.
                    cam.clearFlags = origClearFlags;
                    cam.backgroundColor = origBgColor;
                    cam.farClipPlane = origFarClip;
                }
            }
            // The default look's light distance is saved once, then held at 6,000 every tick.
            if (FXManager.fxMan != null && FXManager.fxMan.defaultLook != null)
            {
                if (!lightDistSaved)
                {
                    origWorldLightDist = FXManager.fxMan.defaultLook.worldLightDistance;
                    lightDistSaved = true;
                }
                // Raise light visibility distance while fog owns the far distance
                FXManager.fxMan.defaultLook.worldLightDistance = 6000f;
            }
        }

        private void RestoreCameraAndLightDistance()
        {
            if (cameraSaved)
            {
                Camera? cam = Camera.main;
                if (cam != null)
                {
                    cam.clearFlags = origClearFlags;
                    cam.backgroundColor = origBgColor;
                    cam.farClipPlane = origFarClip;
                }
                cameraSaved = false;
            }
            if (lightDistSaved && FXManager.fxMan != null && FXManager.fxMan.defaultLook != null)
            {
                FXManager.fxMan.defaultLook.worldLightDistance = origWorldLightDist;
                lightDistSaved = false;
            }
        }

        private void LogDefaultFxOnce()
        {
            if (loggedDefaultFx || FXManager.fxMan == null || FXManager.fxMan.defaultLook == null)
            {
                return;
            }
            loggedDefaultFx = true;
            FXManager.FXData def = FXManager.fxMan.defaultLook;
            double userBright = SettingsManager.settings != null ? SettingsManager.settings.brightness : -1.0;
            Logger.LogInfo(string.Format(
                "Game defaultLook: colorSpace={0} userBright={1:F2} gamma={2:F2} offset={3:F2} hsv={4} fogMult={5:F3} fog={6} minCol={7} lightOff={8:F2} worldBright={9:F2}",
                QualitySettings.activeColorSpace, userBright, def.gamma, def.offset, def.hsv, def.fogMultiplier,
                ColorUtility.ToHtmlStringRGB(def.fog), ColorUtility.ToHtmlStringRGB(def.minCol), def.lightOffset, def.worldBright));
        }

        private void HandleTrackFxCommand(string[] args)
        {
            // No arguments, or info, prints the current values.
            if (args == null || args.Length == 0 || args[0].Equals("info", StringComparison.OrdinalIgnoreCase))
            {
                // Approximate distance at which the fog fully dissolves
                float fullyDissolvedMeters = (1f + fogDitherAmount.Value) / Mathf.Max(0.000001f, fogMult.Value);
                // With defaults, (1 + 0.42) / 0.000105 ≈ 13,524 m, the 13.5 km named in the
                // config.
                CommandConsole.Log(string.Format(
                    "trackfx: on={0} vfog={1} lights={2} fog={3:F6} (100% cutoff~{4:F0}m) light={5:F2} bright={6:F2} wiggle={7:F3} sky=#{8} fogBot=#{9} fogTop=#{10}",
                    fxEnabled.Value, verticalFogEnabled.Value, lightsEnabled.Value, fogMult.Value, fullyDissolvedMeters, lightOffset.Value, worldBright.Value,
                    wiggleAmount.Value, skyHex.Value, fogBottomHex.Value, fogTopHex.Value));
                return;
            }
            string sub = args[0].ToLowerInvariant();
            if (sub == "on")
            {
                fxEnabled.Value = true;
                ApplyCameraAndLightDistance();
                UpdateVerticalFogPosition();
                EnforceShaderGlobals();
                CommandConsole.Log("trackfx enabled.");
                return;
            }
            if (sub == "off")
            {
                fxEnabled.Value = false;
                ApplyCameraAndLightDistance();
                UpdateVerticalFogPosition();
                CommandConsole.Log("trackfx disabled.");
                return;
            }
            if (sub == "hammer")
            {
                EnsureHammerInInventory();
                CommandConsole.Log("Hammer checked/added.");
                return;
            }
            // reset is its own preset, and several of its values (light 0.12, bright 0.24, entity
            // 0.74, player light 0.72) differ from the Bind defaults.
            if (sub == "reset")
            {
                fogMult.Value = 0.000105f;        // ~5 tower rows visible horizontally before dissolve
                lightOffset.Value = 0.12f;
                worldBright.Value = 0.24f;
                entityBright.Value = 0.74f;
                fogDitherAmount.Value = 0.42f;
                fogDitherLevels.Value = 8;
                wiggleAmount.Value = 0.015f;
                roundVerts.Value = 160;
                skyHex.Value = "302D25";
                fogBottomHex.Value = "161511";
                fogTopHex.Value = "302D25";
                minColHex.Value = "100F0C";       // warm dark shadow floor
                fogTwoToneDist.Value = 2.4f;
                fogTwoToneOffset.Value = 0.35f;
                playerLightIntensity.Value = 0.72f;
                verticalFogEnabled.Value = true;
                ApplyCameraAndLightDistance();
                UpdateVerticalFogColors();
                UpdateVerticalFogPosition();
                EnforceShaderGlobals();
                CommandConsole.Log("trackfx reset to v0.6.0 defaults (360° towers, zero walls, 18-layer top/bottom fog, moody Blender contrast, breathing active).");
                return;
            }

            // Individual settings require: trackfx <Setting> <Value>
            if (args.Length < 2)
            {
                CommandConsole.Log("Usage: trackfx <fog|light|bright|dither|wiggle|round|sky|fogbot|fogtop|mincol|dist|offset|vfog|lights|playerlight|track|hammer|on|off|reset|info> [val]");
                return;
            }

            string value = args[1];
            float nv;
            switch (sub)
            {
                case "fog":
                    if (TryFloat(value, out nv)) fogMult.Value = Mathf.Clamp(nv, 0f, 1f);
                    break;
                case "light":
                    if (TryFloat(value, out nv)) lightOffset.Value = nv;
                    break;
                case "bright":
                    if (TryFloat(value, out nv)) worldBright.Value = nv;
                    break;
                case "dither":
                    if (TryFloat(value, out nv)) fogDitherAmount.Value = Mathf.Clamp01(nv);
                    break;
                case "wiggle":
                    if (TryFloat(value, out nv)) wiggleAmount.Value = Mathf.Max(0f, nv);
                    break;
                case "round":
                    if (int.TryParse(value, out int iv)) roundVerts.Value = Mathf.Clamp(iv, 32, 1024);
                    break;
                case "dist":
                    if (TryFloat(value, out nv)) fogTwoToneDist.Value = Mathf.Max(0.1f, nv);
                    break;
                case "offset":
                    if (TryFloat(value, out nv)) fogTwoToneOffset.Value = nv;
                    break;
                // sky and fogtop both write both values, keeping the camera background and the
                // upper fog equal; fogbot changes only the bottom colour.
                case "sky":
                    {
                        string srgb = value.TrimStart('#');
                        skyHex.Value = srgb;               // hex is sRGB authored
                        fogTopHex.Value = srgb;            // sync fogTop to skyHex for seamless blend
                        ApplyCameraAndLightDistance();
                        UpdateVerticalFogColors();
                        break;
                    }
                case "fogbot":
                    fogBottomHex.Value = value.TrimStart('#');
                    UpdateVerticalFogColors();
                    break;
                case "fogtop":
                    fogTopHex.Value = value.TrimStart('#');
                    skyHex.Value = value.TrimStart('#'); // sync skyHex for seamless blend
                    ApplyCameraAndLightDistance();
                    UpdateVerticalFogColors();
                    break;
                // Takes effect through EnforceShaderGlobals after the switch.
                case "mincol":
                    minColHex.Value = value.TrimStart('#');
                    break;
                case "playerlight":
                    if (TryFloat(value, out nv)) playerLightIntensity.Value = Mathf.Max(0f, nv);
                    break;
                // Hides or shows the lamps already built; with no lighting root, only the setting
                // changes.
                case "lights":
                    {
                        bool enable = value.Equals("on", StringComparison.OrdinalIgnoreCase) || value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                        lightsEnabled.Value = enable;
                        if (lightingRoot != null) lightingRoot.SetActive(enable);
                        break;
                    }
                case "vfog":
                    {
                        bool enable = value.Equals("on", StringComparison.OrdinalIgnoreCase) || value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                        verticalFogEnabled.Value = enable;
                        UpdateVerticalFogPosition();
                        break;
                    }
                // Plays the named soundtrack or lists all names, and returns without touching
                // shader globals.
                case "track":
                    {
                        AudioManager? am = AudioManager.instance;
                        AudioManager.Soundtrack? match = am?.music?.FirstOrDefault(m => m != null && m.clip != null && m.name.Equals(value, StringComparison.OrdinalIgnoreCase));
                        if (match != null)
                        {
                            AudioManager.PlayTrack(match.clip, true, 0.6f, true, 1f);
                            ambientPlaying = true;
                            CommandConsole.Log("Playing track: " + match.name);
                        }
                        else
                        {
                            CommandConsole.Log("Tracks: " + string.Join(", ", am?.music?.Where(m => m != null).Select(m => m.name) ?? Array.Empty<string>()));
                        }
                        return;
                    }
                default:
                    CommandConsole.Log("Unknown trackfx setting: " + sub);
                    return;
            }
            // Pushes every setting that breaks out of the switch to the shaders at once; outside
            // TRACK this does nothing.
            EnforceShaderGlobals();
            CommandConsole.Log("trackfx " + sub + " = " + value);
        }

        /// <summary>
        /// Uses invariant culture, so a dot is the decimal separator in every locale.
        /// </summary>
        private static bool TryFloat(string s, out float value) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private static Color ParseHex(string hex, Color fallback)
        {
            // Accepts values with or without a leading #; null or unparsable text returns the
            // fallback.
            string value = "#" + (hex ?? "").TrimStart('#');
            return ColorUtility.TryParseHtmlString(value, out Color c) ? c : fallback;
        }

        /// <summary>
        /// A missing material counts as a fallback, so empty slots get the textured one.
        /// </summary>
        private static bool IsFallbackMaterial(Material? m)
        {
            if (m == null)
            {
                return true;
            }
            string n = m.name ?? "";
            return n.StartsWith("WKMap_", StringComparison.OrdinalIgnoreCase) || n.IndexOf("blockout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prefers SHDR_Base materials not created by this plugin, whose copies are named WKMap_.
        /// </summary>
        private static Material FindBaseShaderTemplate()
        {
            Material[] all = Resources.FindObjectsOfTypeAll<Material>();
            // Prefer a native SHDR_Base material over our own copies
            Material? exact = all.FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "Dark Machine/SHDR_Base" && !(m.name ?? "").StartsWith("WKMap_"));
            if (exact == null)
            {
                exact = all.FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "Dark Machine/SHDR_Base");
            }
            // Null when no SHDR_Base material is loaded; only name-matched native materials can be
            // used then.
            return exact;
        }


        // ---- WUV3 restoration ----
        private void LoadTextureManifest(string texDir)
        {
            // Read once per plugin lifetime, so a manifest added later, or one missing at first,
            // stays as first seen.
            if (texManifest != null)
            {
                return;
            }
            texManifest = new Dictionary<string, (string diffuse, string emission)>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(texDir, "materials.txt");
            if (!File.Exists(path))
            {
                return;
            }
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                // Lines are name|diffuse[|emission]. Lines with fewer than two fields are skipped,
                // and a repeated name replaces the earlier line.
                string[] parts = line.Split('|');
                if (parts.Length >= 2)
                {
                    texManifest[parts[0].Trim()] = (parts[1].Trim(), parts.Length >= 3 ? parts[2].Trim() : "");
                }
            }
        }

        private Material? GetOrCreateTexturedMaterial(string matName, Material? template, string texDir)
        {
            if (string.IsNullOrEmpty(matName))
            {
                return null;
            }
            // Cached by the sidecar name, case-insensitively; native and generated results are
            // both cached.
            if (fallbackMatCache.TryGetValue(matName, out Material? cached) && cached != null)
            {
                return cached;
            }
            // The wk_ prefix is dropped only when looking for a native material; the manifest
            // lookup uses the full name.
            string stripped = matName.StartsWith("wk_", StringComparison.OrdinalIgnoreCase) ? matName.Substring(3) : matName;
            // Existing native material? (never mutate native mats)
            Material? native = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m =>
                m != null && !(m.name ?? "").StartsWith("WKMap_", StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(m.name, matName, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(m.name, stripped, StringComparison.OrdinalIgnoreCase)));
            // Native materials are reused as they are and never edited.
            if (native != null)
            {
                fallbackMatCache[matName] = native;
                return native;
            }
            if (template == null || texManifest == null || !texManifest.TryGetValue(matName, out (string diffuse, string emission) tex))
            {
                return null;
            }
            // Point filtering, mip-mapped, with repeat wrapping.
            Texture2D? diff = LoadPng(Path.Combine(texDir, tex.diffuse), FilterMode.Point, TextureWrapMode.Repeat);
            if (diff == null)
            {
                return null;
            }
            // Trellis has cut-outs -> prefer a cutout/transparent material if present
            Material source = template;
            // Falls back to the SHDR_Base template when no such material is loaded.
            if (matName.IndexOf("trellis", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Material? cut = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m =>
                    m != null && m.shader != null && !(m.name ?? "").StartsWith("WKMap_", StringComparison.OrdinalIgnoreCase) &&
                    (m.shader.name.IndexOf("Cutout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     m.shader.name.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     m.name.IndexOf("trellis", StringComparison.OrdinalIgnoreCase) >= 0));
                if (cut != null)
                {
                    source = cut;
                }
            }
            Material mat = new Material(source);
            mat.name = "WKMap_TRACK_" + matName;
            if (mat.HasProperty("_MainTex"))
            {
                mat.SetTexture("_MainTex", diff);
            }
            if (mat.HasProperty("_BaseMap"))
            {
                mat.SetTexture("_BaseMap", diff);
            }
            // Without an emission texture, black is bound and the emission multiplier is set to 0,
            // so nothing glows.
            Texture2D? emit = string.IsNullOrEmpty(tex.emission) ? null : LoadPng(Path.Combine(texDir, tex.emission), FilterMode.Point, TextureWrapMode.Repeat);
            if (mat.HasProperty("_Emission"))
            {
                mat.SetTexture("_Emission", emit != null ? emit : Texture2D.blackTexture);
            }
            if (mat.HasProperty("_EmissionMap"))
            {
                mat.SetTexture("_EmissionMap", emit != null ? emit : Texture2D.blackTexture);
            }
            if (mat.HasProperty("_EmissionMultiplier"))
            {
                mat.SetFloat("_EmissionMultiplier", emit != null ? 1f : 0f);
            }
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Color.white);
            }
            fallbackMatCache[matName] = mat;
            return mat;
        }

        private Texture2D? LoadPng(string path, FilterMode filter, TextureWrapMode wrap)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            // The key includes filter and wrap, so one file loaded with different settings yields
            // separate textures.
            string key = path + "|" + (int)filter + "|" + (int)wrap;
            if (texCache.TryGetValue(key, out Texture2D? cached) && cached != null)
            {
                return cached;
            }
            // LoadImage replaces the 2×2 placeholder size with the image's own.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
            tex.filterMode = filter;
            tex.wrapMode = wrap;
            texCache[key] = tex;
            return tex;
        }

        /// <summary>
        /// Reads the appearance sidecar. Layout: a 4-byte tag; a mesh count (0..1024); then per
        /// mesh a name, a UV flag byte, submesh material names (0..256) and a vertex count
        /// (0..4,000,000), followed by 8 bytes of UV and 12 of normal per vertex. After the meshes
        /// come the tower offsets, crate and vendor spawns, the projector position and the named
        /// six-float records. Strings are BinaryReader length-prefixed, and numbers are
        /// little-endian. Any mismatch throws, and ApplySceneUpgrade catches and logs it.
        /// </summary>
        private static SidecarData ReadSidecar(string path)
        {
            SidecarData data = new SidecarData();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

                // On-disk field order: position, yaw in degrees, size.
                PropSpawn ReadPropSpawn() => new PropSpawn
                {
                    Position = ReadVector3(),
                    YawDeg = reader.ReadSingle(),
                    Size = ReadVector3()
                };

                if (reader.ReadUInt32() != 0x33565557u) // "WUV3"
                {
                    throw new InvalidDataException("Expected WUV3 appearance header");
                }

                int meshCount = reader.ReadInt32();
                if (meshCount < 0 || meshCount > 1024)
                {
                    throw new InvalidDataException("Invalid mesh count");
                }

                for (int i = 0; i < meshCount; i++)
                {
                    string meshName = reader.ReadString();
                    bool hasUv = reader.ReadByte() != 0;
                    int submeshCount = reader.ReadInt32();
                    if (submeshCount < 0 || submeshCount > 256)
                    {
                        throw new InvalidDataException("Invalid submesh count");
                    }
                    string[] submeshMaterials = new string[submeshCount];
                    for (int s = 0; s < submeshCount; s++)
                    {
                        submeshMaterials[s] = reader.ReadString();
                    }

                    int vertexCount = reader.ReadInt32();
                    if (vertexCount < 0 || vertexCount > 4000000)
                    {
                        throw new InvalidDataException("Invalid vertex count");
                    }
                    // Example: 1,000 vertices read 8,000 UV bytes and 12,000 normal bytes; at the
                    // 4,000,000 cap that is 32 MB and 48 MB.
                    byte[] uvBytes = reader.ReadBytes(vertexCount * 8);
                    byte[] normalBytes = reader.ReadBytes(vertexCount * 12);
                    float[] uvFloats = new float[vertexCount * 2];
                    float[] normalFloats = new float[vertexCount * 3];
                    Buffer.BlockCopy(uvBytes, 0, uvFloats, 0, uvBytes.Length);
                    Buffer.BlockCopy(normalBytes, 0, normalFloats, 0, normalBytes.Length);

                    Vector2[] uv = new Vector2[vertexCount];
                    Vector3[] normals = new Vector3[vertexCount];
                    for (int v = 0; v < vertexCount; v++)
                    {
                        uv[v] = new Vector2(uvFloats[v * 2], uvFloats[v * 2 + 1]);
                        normals[v] = new Vector3(normalFloats[v * 3], normalFloats[v * 3 + 1], normalFloats[v * 3 + 2]);
                    }

                    // A repeated mesh name replaces the earlier entry.
                    data.Meshes[meshName] = new MeshEntry
                    {
                        HasUv = hasUv,
                        SubmeshMaterials = submeshMaterials,
                        UV = uv,
                        Normals = normals
                    };
                }

                int offsetCount = reader.ReadInt32();
                for (int i = 0; i < offsetCount; i++)
                {
                    data.Cube14Offsets.Add(ReadVector3());
                }

                int crateCount = reader.ReadInt32();
                for (int i = 0; i < crateCount; i++)
                {
                    data.Crates.Add(ReadPropSpawn());
                }

                int vendorCount = reader.ReadInt32();
                for (int i = 0; i < vendorCount; i++)
                {
                    data.Vendors.Add(ReadPropSpawn());
                }

                data.ProjectorPosition = ReadVector3();

                // Trailing named records (name + 6 floats) are not used here
                int extraCount = reader.ReadInt32();
                // These records are still read so the stream reaches the end-of-file check below.
                for (int i = 0; i < extraCount; i++)
                {
                    reader.ReadString();
                    for (int f = 0; f < 6; f++)
                    {
                        reader.ReadSingle();
                    }
                }

                // The file must end exactly after the last record; any extra bytes reject the
                // whole sidecar.
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    throw new InvalidDataException("Trailing bytes in WUV3 sidecar");
                }
            }
            return data;
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            MapApi.Tick -= Tick;
            MapApi.MapReset -= OnMapReset;
            if (preRenderDelegate != null)
            {
                FXManager.OnPreRenderFX -= preRenderDelegate;
            }
            // Cleared only if Instance still points at this object.
            if (Instance == this)
            {
                Instance = null;
            }
            CleanupState();
        }

        /// <summary>
        /// The UV and normal arrays have one entry per vertex of the matching runtime mesh.
        /// </summary>
        private sealed class MeshEntry
        {
            public bool HasUv;
            public string[]? SubmeshMaterials;
            public Vector2[] UV = Array.Empty<Vector2>();
            public Vector3[] Normals = Array.Empty<Vector3>();
        }

        private sealed class SidecarData
        {
            public readonly Dictionary<string, MeshEntry> Meshes = new(StringComparer.Ordinal);
            public readonly List<Vector3> Cube14Offsets = new();
            public readonly List<PropSpawn> Crates = new();
            public readonly List<PropSpawn> Vendors = new();
            public Vector3 ProjectorPosition = new Vector3(0f, 133f, 0f);
        }

        private struct PropSpawn
        {
            public Vector3 Position;
            public float YawDeg;
            public Vector3 Size;
        }

        /// <summary>
        /// Priority.Last makes this postfix run after any other postfix on FXRender.
        /// </summary>
        [HarmonyPatch(typeof(FXManager), "FXRender")]
        private static class FxRenderEnforcePatch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                Instance?.EnforceShaderGlobals();
            }
        }

        [HarmonyPatch(typeof(HandItem_Buff), "Activate")]
        private static class InjectorTurboPatch
        {
            [HarmonyPostfix]
            private static void Postfix(HandItem_Buff __instance)
            {
                Instance?.OnHandItemBuffActivated(__instance);
            }
        }

        /// <summary>
        /// Returning false skips the game's shake entirely while suppression is on.
        /// </summary>
        [HarmonyPatch(typeof(CL_CameraControl), "ShakeCamera", new Type[] { typeof(float) })]
        private static class NoScreenShakeFloatPatch
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                return Instance == null || !Instance.ShouldSuppressScreenShake;
            }
        }

        [HarmonyPatch(typeof(CL_CameraControl), "ShakeCamera", new Type[] { typeof(Vector3), typeof(float), typeof(float) })]
        private static class NoScreenShakePosPatch
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                return Instance == null || !Instance.ShouldSuppressScreenShake;
            }
        }

        [HarmonyPatch(typeof(CL_CameraControl), "SetCameraSway", new Type[] { typeof(float), typeof(float) })]
        private static class NoCameraSwayPatch
        {
            // Sway calls still run, but with zero amount.
            [HarmonyPrefix]
            private static void Prefix(ref float amount)
            {
                if (Instance != null && Instance.ShouldSuppressScreenShake)
                {
                    amount = 0f;
                }
            }
        }

        [HarmonyPatch(typeof(CL_CameraControl), "LateUpdate")]
        private static class NoScreenShakeLateUpdatePatch
        {
            /// <summary>
            /// Zeroes the private shake and sway fields, reached through Harmony's
            /// triple-underscore parameters, after every camera update.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(CL_CameraControl __instance, ref float ___shakeAmount, ref float ___swayAmount, ref float ___curSway)
            {
                if (Instance == null || !Instance.ShouldSuppressScreenShake || __instance == null)
                {
                    return;
                }
                ___shakeAmount = 0f;
                ___swayAmount = 0f;
                ___curSway = 0f;
                // Puts the camera's first child back at its local origin with no rotation.
                if (__instance.transform.childCount > 0)
                {
                    Transform child = __instance.transform.GetChild(0);
                    child.localPosition = Vector3.zero;
                    child.localRotation = Quaternion.identity;
                }
            }
        }
    }
}
