/*
 * Drives the track appearance plug-in end to end through TestGame. Most tests load the
 * TRACK_start_test map through Track, advance frames, and then check log lines, console output,
 * world objects found by name and the game's static FX state. Faulty or altered input, such as a
 * corrupted sidecar, an edited map or config files, is seeded through the prepare callback before
 * the game starts. Several tests first act off the map and then enter it, showing that patches and
 * settings take effect only on track, and the last test checks that leaving undoes them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class TrackAppearanceTests
    {
        /// <summary>
        /// These prefixes precede the plug-in's info and error lines, and tests match the full
        /// message after them, so wording changes in the plug-in break these asserts.
        /// </summary>
        const string Log = "[Info:TRACK Visuals, Lighting & Props] ";
        const string Error = "[Error:TRACK Visuals, Lighting & Props] ";

        /// <summary>
        /// Loads the track map and runs ten frames so the map-load work is done before the test
        /// inspects anything; prepare still runs before the host starts.
        /// </summary>
        static TestGame Track(Action<TestGame> prepare = null)
        {
            TestGame g = new TestGame(prepare);
            g.Run("/map TRACK_start_test", "/frames 10");
            return g;
        }

        /// <summary>
        /// Reads the renderer's shared material, the one the plug-in assigns, rather than a
        /// per-renderer copy.
        /// </summary>
        static Material SharedMaterial(string objectName) => TestGame.Find(objectName).GetComponent<MeshRenderer>().sharedMaterial;
        static Color MaterialColor(string objectName) => (Color)SharedMaterial(objectName).values["_Color"];
        /// <summary>
        /// Points at the copied sidecar inside this game's folder, so the bad-sidecar tests rewrite
        /// only their own copy.
        /// </summary>
        static string Sidecar(TestGame g) => Path.Combine(g.Plugins, "TrackAppearance", "maps", "TRACK_start_test.appearance.bin");

        [Fact]
        public void A1_load_writes_the_config_registers_trackfx_and_patches_the_game()
        {
            using TestGame g = new TestGame();
            // The config exists with all five sections even though this test never enters the map.
            string cfg = File.ReadAllText(g.AppearanceConfig);
            foreach (string section in new[] { "[Atmosphere]", "[Lighting]", "[Scene]", "[Audio]", "[Gameplay]" })
                Assert.Contains(section, cfg);
            // Only the prefix is checked: everything on and the default fog value.
            Assert.StartsWith("trackfx: on=True vfog=True lights=True fog=0.000105 (100% cutoff~13524m)", g.Run("trackfx info"));
            // Both ShakeCamera overloads are chosen by parameter types, and each listed method
            // must name the plug-in's Harmony id among its patch owners.
            MethodBase[] patched =
            {
                AccessTools.Method(typeof(FXManager), "FXRender"), AccessTools.Method(typeof(HandItem_Buff), "Activate"),
                AccessTools.Method(typeof(CL_CameraControl), "ShakeCamera", new[] { typeof(float) }),
                AccessTools.Method(typeof(CL_CameraControl), "ShakeCamera", new[] { typeof(Vector3), typeof(float), typeof(float) }),
                AccessTools.Method(typeof(CL_CameraControl), "SetCameraSway"), AccessTools.Method(typeof(CL_CameraControl), "LateUpdate")
            };
            Assert.All(patched, m => Assert.Contains("local.whiteknuckle.trackappearance", Harmony.GetPatchInfo(m).Owners));
        }

        [Fact]
        public void A2_entering_track_sets_camera_light_distance_and_hammer_and_marks_each_level_once()
        {
            using TestGame g = Track();
            // Extra frames let the per-frame work apply the camera and light-distance settings.
            g.Run("/frames 20");
            Assert.Contains("Camera: clearFlags=SolidColor backgroundColor=RGBA(0.188, 0.176, 0.145, 1.000) farClipPlane=25000", g.Run("/show Main Camera"));
            Assert.Equal(6000f, FXManager.fxMan.defaultLook.worldLightDistance);
            // Reloading the map must not add a second marker or a second hammer: the marker count
            // stays at one and the Hammer line appears once in the whole log, while the sidecar
            // restore logs again.
            Assert.Contains("1 objects", g.Run("/list TRACK_AppliedMarker"));
            string again = g.Run("/map TRACK_start_test", "/frames 30");
            Assert.Contains("1 objects", g.Run("/list TRACK_AppliedMarker"));
            Assert.Contains(Log + "Restored UV/normals", again);
            Assert.Single(TestGame.Lines(g.Output, "[Inventory] Added Hammer."));
        }

        [Fact]
        public void A2_a_player_below_the_fall_reset_height_goes_back_to_spawn()
        {
            using TestGame g = Track(t => File.WriteAllText(t.StationsConfig, "[General]\nEnabled = false\n"));
            // With the stations config disabled, a teleport to y -150 returns the player to spawn
            // (0, 15, 0) after one frame, while y -130 is left alone, so the reset height lies
            // between those two values.
            g.Run("/tp 30 -150 30", "/frames 1");
            Assert.Contains("Player position (0.00, 15.00, 0.00)", g.Run("/show Player"));
            g.Run("/tp 30 -130 30", "/frames 1");
            Assert.Contains("Player position (30.00, -130.00, 30.00)", g.Run("/show Player"));
        }

        [Fact]
        public void A3_the_sidecar_restores_meshes_materials_and_surfaces_and_hides_the_radar_templates()
        {
            using TestGame g = Track();
            // Nine meshes are restored with no mismatches, and all nine materials are rebuilt from
            // PNG data, with none found natively.
            Assert.Contains(Log + "Restored UV/normals on 9 meshes (mismatches=0); materials native=0, PNG-restored=9.", g.Output);
            Mesh deck = TestGame.Find("Deck_Center").GetComponent<MeshFilter>().sharedMesh;
            // The restored deck mesh has 24 UVs and only upward normals, both taken from the
            // sidecar.
            Assert.Equal(24, deck.uv.Length);
            Assert.All(deck.normals, n => Assert.Equal(Vector3.up, n));
            Material deckMat = SharedMaterial("Deck_Center");
            Assert.Equal("WKMap_TRACK_wk_concrete_deck", deckMat.name);
            // A 4-pixel-wide texture shows the PNG data was decoded into _MainTex.
            Assert.Equal(4, ((Texture2D)deckMat.values["_MainTex"]).width);
            Assert.Equal("WKMap_TRACK_ProjectorGlow", SharedMaterial("Part · L_Light_2x2_01.010").name);
            // Surface types are set per object; the space after "Metal" stops it from matching
            // MetalWeak.
            Assert.Contains("ObjectMaterial: type=MetalWeak", g.Run("/show Cube.003"));
            Assert.Contains("ObjectMaterial: type=Concrete", g.Run("/show Deck_Left"));
            Assert.Contains("ObjectMaterial: type=Metal ", g.Run("/show Cube.014_Ledge"));
            // The radar templates stay in the scene but are inactive and have every collider
            // removed.
            foreach (string template in new[] { "TRACK_TheRadar_Body", "TRACK_TheRadar_Button" })
            {
                GameObject t = TestGame.Find(template);
                Assert.False(t.activeSelf);
                Assert.Empty(t.GetComponents<Collider>());
            }
        }

        /// <summary>
        /// Both cases change only the copied sidecar before start: a wrong first byte fails the
        /// header check, and one extra zero byte fails the end-of-data check.
        /// </summary>
        [Theory]
        [InlineData(true, "Expected WUV3 appearance header")]
        [InlineData(false, "Trailing bytes in WUV3 sidecar")]
        public void A3_a_bad_sidecar_is_logged_and_stops_the_upgrade(bool badHeader, string message)
        {
            using TestGame g = Track(t =>
            {
                byte[] data = File.ReadAllBytes(Sidecar(t));
                if (badHeader) data[0] = (byte)'X';
                File.WriteAllBytes(Sidecar(t), badHeader ? data : data.Append((byte)0).ToArray());
            });
            // The exception is caught and logged with its type and message, and the whole upgrade
            // stops: no restore line appears and no megastructure clones exist.
            Assert.Contains(Error + "TRACK scene upgrade failed: System.IO.InvalidDataException: " + message, g.Output);
            Assert.DoesNotContain("Restored UV/normals", g.Output);
            Assert.Contains("0 objects", g.Run("/list Cube.014_inst_"));
        }

        [Fact]
        public void A3_a_mesh_whose_vertex_count_differs_is_logged_and_skipped()
        {
            using TestGame g = Track(t =>
            {
                string map = Path.Combine(t.Plugins, "WKMapLoader", "maps", "TRACK_start_test.json");
                // The replace matches Cube.003's whole entry text so only its vertex count
                // changes, from 24 to 12, while the sidecar still says 24.
                File.WriteAllText(map, File.ReadAllText(map).Replace("\"Cube.003\", \"position\": [-10, 144.5, 4], \"vertices\": 24", "\"Cube.003\", \"position\": [-10, 144.5, 4], \"vertices\": 12"));
            });
            // A mismatch skips only that mesh: eight of nine are restored, and Cube.003 keeps its
            // blockout material and an empty UV array.
            Assert.Contains(Error + "Vertex mismatch on 'Cube.003': runtime=12, sidecar=24", g.Output);
            Assert.Contains("Restored UV/normals on 8 meshes (mismatches=1)", g.Output);
            Assert.Equal("blockout_metal", SharedMaterial("Cube.003").name);
            Assert.Empty(TestGame.Find("Cube.003").GetComponent<MeshFilter>().sharedMesh.uv);
        }

        [Fact]
        public void A4_the_megastructure_clones_cube014_per_offset_with_colliders_only_in_the_core()
        {
            using TestGame g = Track();
            // Of the 124 clones, only 68 get MeshColliders, and 68 grabbable ledges are cloned
            // from Cube.014_Ledge.
            Assert.Contains(Log + "Spawned 124 360-degree shared-mesh megastructure instances (68 MeshColliders, 68 cloned grabbable ledge meshes; sourceLedge=Cube.014_Ledge).", g.Output);
            // FindObjectsOfTypeAll also returns inactive objects, so clones are counted whether or
            // not they are active.
            GameObject[] towers = Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.name.StartsWith("Cube.014_inst_")).ToArray();
            Assert.Equal(124, towers.Length);
            foreach (GameObject t in towers)
            {
                Vector3 p = t.transform.position;
                // A clone has a MeshCollider exactly when it lies inside the box |x| < 3300 and
                // |z| < 2650; one at x 3400 has none.
                Assert.Equal(Math.Abs(p.x) < 3300f && Math.Abs(p.z) < 2650f, t.GetComponent<MeshCollider>() != null);
            }
            GameObject[] ledges = Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.name.StartsWith("grip_inst_")).ToArray();
            Assert.Equal(68, ledges.Length);
            Assert.All(ledges, l => Assert.NotNull(l.GetComponent<CL_Handhold>()));
        }

        [Fact]
        public void A5_lighting_follows_the_player_and_switches_off()
        {
            using TestGame g = Track();
            Assert.Contains("4 objects", g.Run("/list DeckLamp_"));
            Assert.Contains("2 objects", g.Run("/list Projector_"));
            // The frames after the teleport give the tower lights time to move with the player.
            g.Run("/tp 3156.93 15 500", "/frames 30");
            CL_Lamp[] towers = Resources.FindObjectsOfTypeAll<CL_Lamp>().Where(l => l.gameObject.name.StartsWith("DynamicTowerLight_")).ToArray();
            Assert.Equal(8, towers.Length);
            CL_Lamp[] lit = towers.Where(l => l.lampActive).ToArray();
            // Seven of the eight lamps are lit. At z 500, z divided by the constant is about 2.1,
            // rounding to 2, and the lit indices run from -1 to 5, three on each side.
            Assert.Equal(new[] { -1, 0, 1, 2, 3, 4, 5 }, lit.Select(l => Mathf.RoundToInt(l.transform.position.z / 235.90077f)).OrderBy(i => i));
            Assert.All(lit, l => Assert.Equal(3156.93f, l.transform.position.x, 2));
            // The one unlit lamp also has zero intensity.
            Assert.Equal(0f, towers.Single(l => !l.lampActive).intensity);
            // The natural light sits 2 units above the player's y of 15.
            Assert.Contains("TRACK_PlayerNaturalLight position (3156.93, 17.00, 500.00)", g.Run("/show TRACK_PlayerNaturalLight"));
            g.Run("trackfx lights off");
            // Turning lights off deactivates the whole TRACK_Lighting root.
            Assert.Contains("TRACK_Lighting (0.00, 0.00, 0.00) inactive", g.Run("/list TRACK_Lighting"));
        }

        [Fact]
        public void A6_vertical_fog_follows_the_camera_takes_the_fog_colours_and_hides()
        {
            using TestGame g = Track();
            Assert.Contains("9 objects", g.Run("/list FogDeck_Bot_"));
            Assert.Contains("12 objects", g.Run("/list FogDeck_Top_"));
            // One frame is enough for the fog root to follow to the player's x and z, with y held
            // at 0.
            g.Run("/tp 500 15 700", "/frames 1");
            Assert.Contains("TRACK_VerticalFog (500.00, 0.00, 700.00) active", g.Run("/list TRACK_VerticalFog"));
            Color before = MaterialColor("FogDeck_Bot_08");
            // fogbot takes a hex colour: 80 hex is 128/255, about 0.502, so red goes just above
            // 0.5 while green and blue stay near zero and alpha is 1.
            g.Run("trackfx fogbot 800000");
            Color after = MaterialColor("FogDeck_Bot_08");
            Assert.NotEqual(before, after);
            Assert.True(after.r > 0.5f && after.g < 0.01f && after.b < 0.01f);
            Assert.Equal(1f, after.a);
            // vfog off and the master off switch both hide the fog root, and vfog on brings it
            // back; the leading space keeps " active" from matching "inactive".
            Assert.Contains("inactive", g.Run("trackfx vfog off", "/frames 1", "/list TRACK_VerticalFog"));
            Assert.Contains(" active", g.Run("trackfx vfog on", "/frames 1", "/list TRACK_VerticalFog"));
            Assert.Contains("inactive", g.Run("trackfx off", "/frames 1", "/list TRACK_VerticalFog"));
        }

        [Fact]
        public void A7_crates_are_scaled_to_their_planned_height_and_set_on_the_floor()
        {
            using TestGame g = Track();
            // The crate model is picked by name, and its planned height of 1.2 gives an
            // approximate scale.
            Assert.Contains(Log + "Spawned 3 real interactive crates using 'Prop_Crate_Large_01' (height=1.200, scale~0.75).", g.Output);
            // Crate 00 is scaled 0.75 and set at y 15.01 on the floor, while crate 01 is scaled
            // 1.25, so the scale is worked out per crate.
            Assert.Contains("InteractiveCrate_00 position (6.00, 15.01, 9.00) local (6.00, 15.01, 9.00) scale (0.75, 0.75, 0.75)", g.Run("/show InteractiveCrate_00"));
            Assert.Contains("scale (1.25, 1.25, 1.25)", g.Run("/show InteractiveCrate_01"));
            // Crates are active props with saving turned off.
            Assert.Contains("CL_Prop: active=True canSave=False", g.Run("/show InteractiveCrate_02"));
        }

        [Fact]
        public void A8_vendors_sell_a_fixed_stock_and_restock_the_next_frame()
        {
            using TestGame g = Track();
            // Thirty-three vendors are spawned, each with the same three-item stock and prices.
            Assert.Contains(Log + "Spawned 33 grounded unlimited ENV_VendingMachine instances across Start + Center + Left/Right flanking rows! Stock: [Injector(price=1, sprite=null), Blink Eye(price=3, sprite=null), Pills(price=2, sprite=null)].", g.Output);
            string[] vendors = TestGame.Lines(g.Run("/list TRACK_Vendor_"), "TRACK_Vendor_");
            Assert.Equal(33, vendors.Length);
            // Every vendor stands at y 15.01, the same floor height as the crates.
            Assert.All(vendors, v => Assert.Contains(", 15.01, ", v));
            // Buying slot 1 sells Blink Eye for 3, shows SOLD OUT and spawns one Blink Eye item;
            // one frame later the machine is available again with the same item.
            Assert.Contains("[Vendor] TRACK_Vendor_StartTower sold Blink Eye for 3.", g.Run("/buy TRACK_Vendor_StartTower 1"));
            Assert.Contains("{available=False purchase=Blink Eye display=SOLD OUT}", g.Run("/show TRACK_Vendor_StartTower"));
            Assert.Contains("1 objects", g.Run("/list Item_BlinkEye(Clone)"));
            Assert.Contains("{available=True purchase=Blink Eye display=Blink Eye 3}", g.Run("/frames 1", "/show TRACK_Vendor_StartTower"));
        }

        [Fact]
        public void A9_track_gets_a_reverb_zone_and_music_that_fades_on_leaving()
        {
            using TestGame g = Track();
            // The reverb zone uses the Hangar preset over 4000 to 8000, and the map's music starts
            // on load.
            Assert.Contains("AudioReverbZone: reverbPreset=Hangar minDistance=4000 maxDistance=8000", g.Run("/show TRACK_CavernReverb"));
            Assert.Contains("[Music] periphery-delta (volume 0.59)", g.Output);
            // Leaving the map fades the music out over one second.
            Assert.Contains("[Music] Fading out over 1 s.", g.Run("/leave"));
        }

        [Fact]
        public void A10_the_track_fx_zone_wins_and_sets_the_globals_only_on_track()
        {
            using TestGame g = new TestGame();
            FXManager.FXData other = new FXManager.FXData { fogMultiplier = 0.5f };
            void Zone() => FXManager.fxZones.Enqueue(new FXManager.FXZoneStore { priority = 0, data = other }, 0);
            // Before the track loads, a queued zone's fogMultiplier of 0.5 reaches the globals.
            Zone();
            Assert.Contains("_FOGMULT = 0.5", g.Run("/frames 1", "/fx"));
            g.Run("/map TRACK_start_test", "/frames 5");
            // The zone is queued again before the frame that is checked.
            Zone();
            string fx = g.Run("/frames 1", "/fx");
            // On track the plug-in's values replace the zone's, so fog becomes 0.000105 instead of
            // 0.5, along with the other listed globals.
            foreach (string global in new[] { "_FOGMULT = 0.000105", "_ROUND = 160", "_WORLDBRIGHT = 0.18", "_ENTITYBRIGHT = 0.68", "_LIGHTOFFSET = 0.08",
                                               "_FOGCOLORBOTTOM = RGBA(0.086, 0.082, 0.067, 1.000)", "_FOGCOLORTOP = RGBA(0.188, 0.176, 0.145, 1.000)",
                                               "_WORLDTINT = (0.937255, 0.901961, 0.800000, 1.000000)", "_FOGDITHERAMOUNT = 0.42" })
                Assert.Contains(global, fx);
            // Console changes reach the globals on the next frame.
            Assert.Contains("_WORLDBRIGHT = 0.3", g.Run("trackfx bright 0.3", "/frames 1", "/fx"));

            FXManager.FXZoneStore high = new FXManager.FXZoneStore { priority = 20, data = other };
            Zone();
            FXManager.fxZones.Enqueue(high, 20);
            // With a priority-0 and a priority-20 zone queued, one pre-render pass leaves two
            // entries: the plug-in's zone at priority 1 with its fog value, which dequeues first,
            // then the priority-20 zone unchanged; the priority-0 zone is gone.
            FXManager.OnPreRenderFX(Camera.main);
            Assert.Equal(2, FXManager.fxZones.Count);
            FXManager.FXZoneStore track = FXManager.fxZones.Dequeue();
            Assert.Equal(1, track.priority);
            Assert.Equal(0.000105f, track.data.fogMultiplier, 6);
            Assert.Same(high, FXManager.fxZones.Dequeue());
        }

        [Fact]
        public void A11_injectors_on_track_stack_two_turbo_doses_and_pills_get_none()
        {
            using TestGame g = new TestGame();
            // Off track, an injector gives no turbo buff.
            Assert.DoesNotContain("TRACK_InjectorTurbo", g.Run("/use Item_Injector"));
            g.Run("/map TRACK_start_test", "/frames 5");
            string first = g.Run("/use Item_Injector");
            Assert.Contains("[Buff] TRACK_InjectorTurbo_1", first);
            // Dose 1 adds +24 speed, and dose 2 stacks another 24 for a total of +48.
            Assert.Contains("Injector Turbo DOSE 1 applied (5.0x true speed, addSpeed=+24.0, ~31s)", first);
            string second = g.Run("/use Item_Injector");
            Assert.Contains("[Buff] TRACK_InjectorTurbo_2", second);
            Assert.Contains("Injector Turbo DOSE 2 stacked (~7.0x true speed, total addSpeed=+48.0)", second);
            // Pills add no dose, so the player ends with dose 2 and no dose 3.
            Assert.DoesNotContain("TRACK_InjectorTurbo", g.Run("/use Item_Pillbottle"));
            string player = g.Run("/show Player");
            Assert.Contains("TRACK_InjectorTurbo_2", player);
            Assert.DoesNotContain("TRACK_InjectorTurbo_3", player);
        }

        [Fact]
        public void A12_camera_shake_and_sway_stay_zero_on_track_only()
        {
            using TestGame g = new TestGame();
            // Off track, a shake moves the camera away from its local origin; on track, the same
            // shake leaves it at zero.
            Assert.DoesNotContain("local (0.00, 0.00, 0.00)", g.Run("/shake 2", "/frames 1", "/show Main Camera"));
            g.Run("/map TRACK_start_test", "/frames 5");
            Assert.Contains("local (0.00, 0.00, 0.00)", g.Run("/shake 2", "/frames 1", "/show Main Camera"));
        }

        [Fact]
        public void A12_shake_stays_when_the_setting_is_off()
        {
            using TestGame g = Track(t => File.WriteAllText(t.AppearanceConfig, "[Gameplay]\nDisableScreenShake = false\n"));
            // With DisableScreenShake set to false in the config, the camera shakes even on track.
            Assert.DoesNotContain("local (0.00, 0.00, 0.00)", g.Run("/shake 2", "/frames 1", "/show Main Camera"));
        }

        [Fact]
        public void A13_the_trackfx_console_command()
        {
            using TestGame g = Track();
            // Switching off brings back the Skybox clear.
            Assert.Contains("trackfx disabled.", g.Run("trackfx off"));
            Assert.Contains("clearFlags=Skybox", g.Run("/show Main Camera"));
            Assert.Contains("trackfx enabled.", g.Run("trackfx on"));
            Assert.Contains("Hammer checked/added.", g.Run("trackfx hammer"));
            // Each setting is echoed back as "trackfx name = value".
            foreach (string setting in new[] { "fog 0.0002", "light 0.2", "bright 0.3", "dither 0.5", "wiggle 0.02", "round 200", "dist 3", "offset 0.5",
                                               "sky 112233", "fogbot 221100", "fogtop 334455", "mincol 010203", "playerlight 0.5", "lights on", "vfog on" })
                Assert.Contains("trackfx " + setting.Replace(" ", " = "), g.Run("trackfx " + setting));
            // Doubling fog to 0.0002 shortens the reported cutoff. sky reads #334455 rather than
            // 112233, so setting fogtop after sky overrides it, and the camera background matches
            // that colour (33 hex / 255 = 0.2).
            Assert.Contains("trackfx: on=True vfog=True lights=True fog=0.000200 (100% cutoff~7500m) light=0.20 bright=0.30 wiggle=0.020 sky=#334455 fogBot=#221100 fogTop=#334455", g.Run("trackfx info"));
            Assert.Contains("backgroundColor=RGBA(0.200, 0.267, 0.333, 1.000)", g.Run("/show Main Camera"));
            // reset brings back the defaults seen in A1, and bare "trackfx" prints the same info
            // line.
            Assert.Contains("trackfx reset to v0.6.0 defaults", g.Run("trackfx reset"));
            Assert.StartsWith("trackfx: on=True vfog=True lights=True fog=0.000105 (100% cutoff~13524m) light=0.12 bright=0.24", g.Run("trackfx"));
            // track plays a named tune; an unknown name lists the available ones instead.
            string track = g.Run("trackfx track calmbeforestorm");
            Assert.Contains("[Music] calmbeforestorm (volume 0.60)", track);
            Assert.Contains("Playing track: calmbeforestorm", track);
            Assert.Contains("Tracks: title-theme, pipeworks-intro, periphery-delta, calmbeforestorm", g.Run("trackfx track nothing"));
            // A setting with no value prints usage, and an unknown setting name is reported.
            Assert.StartsWith("Usage: trackfx <fog|light|bright|", g.Run("trackfx fog"));
            Assert.Contains("Unknown trackfx setting: bogus", g.Run("trackfx bogus 1"));
        }

        [Fact]
        public void A14_leaving_track_restores_the_camera_and_light_distance_and_removes_what_it_added()
        {
            using TestGame g = Track();
            // An injector is used before leaving so the player's state afterwards can be checked.
            g.Run("/use Item_Injector");
            string left = g.Run("/leave", "/frames 1");
            Assert.Contains("[Music] Fading out over 1 s.", left);
            // Leaving restores the game's camera (Skybox, far clip 1000) and the world light
            // distance of 800.
            Assert.Contains("Camera: clearFlags=Skybox backgroundColor=RGBA(0.190, 0.300, 0.470, 0.000) farClipPlane=1000", g.Run("/show Main Camera"));
            Assert.Equal(800f, FXManager.fxMan.defaultLook.worldLightDistance);
            // Every lighting and fog object the plug-in spawned is gone.
            foreach (string prefix in new[] { "TRACK_Lighting", "TRACK_PlayerNaturalLight", "TRACK_VerticalFog", "FogDeck_" })
                Assert.Contains("0 objects", g.Run("/list " + prefix));
            Assert.Contains("containers=[injector]", g.Run("/show Player"));
        }
    }
}
