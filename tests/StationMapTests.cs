/*
 * End-to-end scenarios for the TRACK station run, each starting its own TestGame host and
 * disposing it through using. A test feeds slash commands (/map, /frames, /press, /tp, /key, /gui,
 * /list, /show) and wkstations console lines through Run, then checks the printed text, object
 * listings, GUI labels, transforms or UDP datagrams. Frame counts matter: with the stub's fixed
 * 0.02 s step, 50 frames are one second, which is how the expected distances below are worked out.
 * Track is the common setup that enters the built-in TRACK layout and waits for it to build.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StationMapTests
    {
        /// <summary>
        /// Info prefix the run's plugin puts on its log lines; Error is the matching error prefix.
        /// </summary>
        const string Log = "[Info:TRACK Radar Stations, Mass, Roaches, Dead Face & Roof Elevator] ";
        const string Error = "[Error:TRACK Radar Stations, Mass, Roaches, Dead Face & Roof Elevator] ";

        /// <summary>
        /// World height of the singleton Mass (DEN_DeathFloor), read directly rather than through
        /// console output.
        /// </summary>
        static float MassY => DEN_DeathFloor.instance.transform.position.y;

        /// <summary>
        /// The optional stationsConfig text is written to the stations config file in the setup
        /// callback, so it is in place when the run starts; the 60 frames give the layout build,
        /// which can wait about 30 frames, time to finish.
        /// </summary>
        static TestGame Track(string stationsConfig = null)
        {
            TestGame g = new TestGame(t => { if (stationsConfig != null) File.WriteAllText(t.StationsConfig, stationsConfig); });
            g.Run("/map TRACK_start_test", "/frames 60");
            return g;
        }

        /// <summary>
        /// Only names with (Clone) are spawned roaches; template objects such as
        /// TRACK_RoachGoldTemplate share the prefix and are filtered out.
        /// </summary>
        static string[] RoachClones(TestGame g) =>
            TestGame.Lines(g.Run("/list TRACK_Roach"), "TRACK_Roach").Where(l => l.Contains("(Clone)")).ToArray();

        [Fact]
        public void S1_load_writes_the_config_sections_and_registers_the_command()
        {
            using TestGame g = new TestGame();
            // Loading alone must create the config file with every section and the default
            // InventoryCapacity of 200; outside TRACK the command reports inactive.
            string cfg = File.ReadAllText(g.StationsConfig);
            foreach (string section in new[] { "[General]", "[Mass]", "[Remains]", "[Roaches]", "[DeadFace]" })
                Assert.Contains(section, cfg);
            Assert.Contains("InventoryCapacity = 200", cfg);
            Assert.Contains("wkstations: inactive (enter TRACK).", g.Run("wkstations"));
        }

        [Fact]
        public void S2_map_tags_add_markers_and_refuse_bad_arguments()
        {
            using TestGame g = new TestGame(t => t.WriteMap("tags", TestGame.MapWithTags(
                "wkstation 1", "wkstation 15", "wkdeadman 0", "wkdeadman 12", "wkroaches 1", "wkroaches 100",
                "wkstation 16", "wkdeadman 3", "wkroaches 0", "wkstation 3 4")));
            // Each tag string becomes its own part in order, so Part0–Part5 hold valid edge values
            // and Part6–Part9 hold an out-of-range id, an unlisted deadman threshold, a zero roach
            // count and a station tag with an extra argument.
            string loaded = g.Run("/map tags");
            string shown = g.Run("/show Part0", "/show Part1", "/show Part2", "/show Part3", "/show Part4", "/show Part5");
            foreach (string marker in new[] { "StationMarker: Id=1 ", "StationMarker: Id=15 ", "PursuerMarker: Threshold=0 ",
                                              "PursuerMarker: Threshold=12 ", "RoachMarker: Count=1 ", "RoachMarker: Count=100 " })
                Assert.Contains(marker, shown);
            // A failing tag is reported with the part's name and adds no marker, which the /show
            // of Part6–Part9 confirms.
            Assert.Contains("Tag 'wkstation' on 'Part6' failed: wkstation expects an ID from 1 to 15", loaded);
            Assert.Contains("Tag 'wkdeadman' on 'Part7' failed: wkdeadman expects 0, 2, 8 or 12", loaded);
            Assert.Contains("Tag 'wkroaches' on 'Part8' failed: wkroaches expects 1..100", loaded);
            Assert.Contains("Tag 'wkstation' on 'Part9' failed: wkstation expects an ID from 1 to 15", loaded);
            Assert.DoesNotContain("Marker", g.Run("/show Part6", "/show Part7", "/show Part8", "/show Part9"));
        }

        [Fact]
        public void S3_track_run_builds_15_stations_on_three_sails_and_takes_over_the_mass()
        {
            using TestGame g = Track();
            Assert.Contains(Log + "Built 15 grounded TheRadar stations", g.Output);
            Assert.Contains("[Title] SISYPHUS // 15 — 0/15 BEACONS ([M] MAP)", g.Output);
            Assert.Contains("[Var] generators = 0", g.Output);

            // The 15 stations are numbered 01..15 and spread five per sail at x = 0 and ±3144.73,
            // all at y = 15.
            string[] stations = TestGame.Lines(g.Run("/list GeneratorStation_"), "GeneratorStation_");
            Assert.Equal(Enumerable.Range(1, 15).Select(i => $"GeneratorStation_{i:00}"), stations.Select(s => s.Split(' ')[0]));
            Assert.Equal(5, stations.Count(s => s.Contains(" (0.00, 15.00, ")));
            Assert.Equal(5, stations.Count(s => s.Contains(" (-3144.73, 15.00, ")));
            Assert.Equal(5, stations.Count(s => s.Contains(" (3144.73, 15.00, ")));
            Assert.Equal(15, TestGame.Lines(g.Run("/list TheRadarBody"), "TheRadarBody").Count(l => l.EndsWith(" active")));
            string button = g.Run("/show GeneratorButton_01");
            Assert.Contains("CL_Button: active=True maxPresses=1", button);
            Assert.Contains("MapLabel: title=RADAR 01 [", button);
            // The station button allows one press; the roof elevator button is expected with
            // maxPresses=0 and is pressed repeatedly in later tests.
            Assert.Contains("CL_Button: active=True maxPresses=0", g.Run("/show RoofElevatorButton"));
            Assert.Contains("CL_Lamp: lampActive=True", g.Run("/show RoofElevatorLamp"));
            // The layout places 34 roach markers and 4 remains spawn points.
            Assert.Contains("34 objects", g.Run("/list Roaches_"));
            Assert.Contains("4 objects", g.Run("/list RemainsSpawn_"));

            // The run takes over the Mass: it stays active but its native speed and multiplier are
            // zeroed, its height is checked within −12..−11.5 to allow for the rise during the
            // setup frames, its visual is widened to 35 × 35 and the player can carry 200 items,
            // 250 encumbered.
            DEN_DeathFloor mass = DEN_DeathFloor.instance;
            Assert.True(mass.IsActive());
            Assert.Equal(0f, mass.GetCurrentSpeed());
            Assert.Equal(0f, mass.GetCurrentSpeedMult());
            Assert.InRange(MassY, -12f, -11.5f);
            Assert.Contains("scale (35.00, 1.00, 35.00)", g.Run("/show MassVisual"));
            Assert.Contains("unencumberedItems=200 maxEncumberedItems=250", g.Run("/show Player"));
        }

        [Fact]
        public void S3_without_the_appearance_marker_the_layout_waits_30_frames()
        {
            using TestGame g = new TestGame(t => Directory.Delete(Path.Combine(t.Plugins, "TrackAppearance"), true));
            g.Run("/map TRACK_start_test", "/frames 30");
            Assert.Contains("0 objects", g.Run("/list GeneratorStation_"));
            Assert.Contains("Built 15 grounded TheRadar stations", g.Run("/frames 5"));
        }

        [Fact]
        public void S4_a_map_with_its_own_15_stations_runs_without_the_built_in_layout()
        {
            using TestGame g = new TestGame(t => t.WriteMap("fifteen", TestGame.MapWithTags(TestGame.Stations(15))));
            string log = g.Run("/map fifteen", "/frames 40");
            Assert.Contains("[Title] SISYPHUS // 15 — 0/15 BEACONS ([M] MAP)", log);
            Assert.Contains("RoofElevator=False", log);
            Assert.DoesNotContain("Built 15 grounded", log);
            // Part4 carries station 5; the second press must not produce a second RADARS title, so
            // each station counts once.
            string pressed = g.Run("/press Part4", "/press Part4");
            Assert.Single(TestGame.Lines(pressed, "[Title] RADARS"));
            Assert.Contains("Radar 05 activated (1/15)", pressed);
            Assert.StartsWith("wkstations: 1/15", g.Run("wkstations"));
        }

        [Theory]
        [InlineData(14, false, "found 14.")]
        [InlineData(14, true, "found 15.")]
        public void S4_a_map_without_15_unique_station_ids_starts_no_run(int count, bool repeatLast, string found)
        {
            // Either 14 ids, or 14 ids plus a repeat of the 14th; the message counts the station
            // tags found, so the repeat case reads found 15 though only 14 ids are unique.
            string[] tags = TestGame.Stations(count).Concat(repeatLast ? new[] { "wkstation " + count } : new string[0]).ToArray();
            using TestGame g = new TestGame(t => t.WriteMap("wrong", TestGame.MapWithTags(tags)));
            string log = g.Run("/map wrong", "/frames 60");
            // Exactly one error over 60 frames, and no title or active run follows.
            Assert.Single(Regex.Matches(log, Regex.Escape(Error + "Map requires exactly 15 unique station IDs (1..15); " + found)));
            Assert.DoesNotContain("[Title]", log);
            Assert.Contains("wkstations: inactive (enter TRACK).", g.Run("wkstations"));
        }

        [Fact]
        public void S5_pressing_a_station_button_activates_that_radar_once()
        {
            using TestGame g = Track();
            float before = MassY;
            int roaches = RoachClones(g).Length;
            string pressed = g.Run("/press GeneratorButton_01");
            Assert.Contains("[Var] generators = 1", pressed);
            Assert.Contains("[Title] RADARS 1/15 — MASS PUMPING DOWN", pressed);
            Assert.Contains("MapLabel: title=RADAR 01 [ONLINE] description=Active (1/15)", g.Run("/show GeneratorButton_01"));
            string[] lamps = TestGame.Lines(g.Run("/list RedBeaconLamp"), "RedBeaconLamp");
            // Activating radar 01 turns off its red beacon lamp (lamps[0]) and its three halos
            // while the other lamps stay lit.
            Assert.EndsWith(" inactive", lamps[0]);
            Assert.All(lamps.Skip(1), l => Assert.EndsWith(" active", l));
            foreach (string halo in new[] { "Low", "Mid", "Top" })
                Assert.EndsWith(" inactive", TestGame.Lines(g.Run($"/list BeaconHalo_{halo}_01"), "BeaconHalo")[0]);
            // The press spawns between 1 and 8 extra roach clones.
            Assert.InRange(RoachClones(g).Length - roaches, 1, 8);

            g.Run("/frames 200");
            // 200 frames are 4 s: the press pumps the Mass 22 m down and the 0.22 m/s rise brings
            // back 0.88 m, inside the 0.8–0.95 window.
            Assert.InRange(MassY, before - 22f + 0.8f, before - 22f + 0.95f);
            string again = g.Run("/press GeneratorButton_01", "wkstations");
            // The button was built with maxPresses=1, so a second press is refused and the count
            // stays 1/15.
            Assert.Contains("[Button] GeneratorButton_01 does not respond.", again);
            Assert.Contains("wkstations: 1/15", again);
        }

        [Fact]
        public void S6_the_mass_rises_stops_at_the_floor_and_stays_under_the_player()
        {
            using TestGame g = Track();
            float y = MassY;
            g.Run("/frames 100");
            // 100 frames (2 s) at 0.22 m/s raise the Mass 0.44 m; asking for −100 then leaves it
            // at the −57 floor.
            Assert.Equal(y + 0.44f, MassY, 3);
            g.Run("wkstations mass -100", "/frames 1");
            Assert.Equal(-57f, MassY, 3);
            g.Run("/tp 120 15 -340", "/frames 1");
            // After a teleport the Mass follows the player on x and z while keeping its height.
            Assert.Contains("DEN_DeathFloor position (120.00, -57.00, -340.00)", g.Run("/show DEN_DeathFloor"));
        }

        [Fact]
        public void S6_the_rise_is_faster_from_the_12th_activation()
        {
            using TestGame g = Track("[Mass]\nPumpDistance = 1\n");
            for (int i = 0; i < 11; i++) g.Run("wkstations pump");
            g.Run("/frames 100");
            float y = MassY;
            g.Run("/frames 100");
            Assert.Equal(0.44f, MassY - y, 3);
            g.Run("wkstations pump", "/frames 20");
            y = MassY;
            g.Run("/frames 100");
            Assert.Equal(0.594f, MassY - y, 3);
        }

        [Fact]
        public void S7_remains_creep_while_unseen_freeze_when_seen_and_come_back_when_far()
        {
            using TestGame g = Track();
            // Wave 0 starts at z −110 at 0.30 m/s; 100 frames (2 s) allow at most 0.6 m, with 0.61
            // as tolerance.
            Assert.Contains(Log + "Spawned ultra-slow Remains (Wave 0) at (0.00, 17.50, -110.00); speed=0.30 m/s.", g.Output);
            Transform remains = TestGame.Find("TRACK_Remains_Wave00").transform;
            float z = remains.position.z;
            g.Run("/frames 100");
            Assert.InRange(remains.position.z - z, 0.4f, 0.61f);

            // Standing at z −150 and looking along +z puts the remains in view, and for 50 frames
            // its z must not change.
            g.Run("/tp 0 15 -150", "/look 0 0 1", "/frames 1");
            Vector3 seen = remains.position;
            g.Run("/frames 50");
            Assert.Equal(seen.z, remains.position.z);

            g.Run("/tp 0 15 2000", "/frames 1");
            // Teleporting 2000 m away brings the remains back to 68 m behind the player on z
            // (1932).
            Assert.Equal(2000f - 68f, remains.position.z, 2);
        }

        [Fact]
        public void S7_remains_waves_and_dead_faces_follow_the_activation_count()
        {
            using TestGame g = Track();
            // With the default phases [2,6,10,13], two activations raise face #1 and remains wave
            // 2 at 0.35 m/s, and six raise the second face.
            string two = g.Run("wkstations pump", "wkstations pump", "/frames 80");
            Assert.Contains("[Title] THE FACE STIRS IN THE FOG...", two);
            Assert.Contains("[Sound] MFace_hunt_start1", two);
            Assert.Contains("Spawned REAL native DEN_Face #1 (Phase 1, vel=0.56, maxAggro=1.25)", two);
            Assert.Contains("Spawned ultra-slow Remains (Wave 2)", two);
            Assert.Contains("speed=0.35 m/s", two);

            string six = g.Run("wkstations pump", "wkstations pump", "wkstations pump", "wkstations pump");
            Assert.Contains("[Title] PHASE II — A SECOND FACE EMERGES!", six);
            Assert.Contains("(Phase 2, vel=0.62, maxAggro=1.65)", six);
            Assert.Contains("[DEN_Face] The hunt begins.", six);
            string eight = g.Run("wkstations pump", "wkstations pump", "/frames 80");
            // Wave 8 starts 48 m closer than wave 0 (z −62 against −110) and moves at 0.40 m/s;
            // the Phase0 prefix matches both faces spawned so far.
            Assert.Contains("Spawned ultra-slow Remains (Wave 8) at (0.00, 17.50, -62.00); speed=0.40 m/s.", eight);
            Assert.Contains("2 objects", g.Run("/list TRACK_DeadFace_Phase0"));
        }

        [Fact]
        public void S7_faces_come_at_the_configured_thresholds()
        {
            using TestGame g = Track("[DeadFace]\nSpawnAtActivations = 3, 1, 99\n");
            // The thresholds come out sorted as [1,3] with 99, beyond 15, dropped; so the first
            // pump raises a face, the second none, the third the second face.
            Assert.Contains("DeadFace phases=[1,3]", g.Output);
            Assert.Contains("[Title] THE FACE STIRS IN THE FOG...", g.Run("wkstations pump"));
            Assert.Contains("[Title] RADARS 2/15", g.Run("wkstations pump"));
            Assert.Contains("[Title] PHASE II", g.Run("wkstations pump"));
        }

        [Fact]
        public void S8_roach_markers_are_filled_on_the_deck_once_the_prefabs_load()
        {
            using TestGame g = Track();
            Assert.Contains(Log + "Spawned 255 native DEN_Roach", g.Output);
            string[] roaches = RoachClones(g);
            // All 255 spawned clones stand at y 15.02 on the deck, with gold and platinum variants
            // among them.
            Assert.Equal(255, roaches.Length);
            Assert.All(roaches, r => Assert.Contains(", 15.02, ", r));
            Assert.Contains(roaches, r => r.StartsWith("TRACK_RoachGoldTemplate(Clone)"));
            Assert.Contains(roaches, r => r.StartsWith("TRACK_RoachPlatinumTemplate(Clone)"));
        }

        [Fact]
        public void S8_one_call_spawns_at_most_340_roaches()
        {
            using TestGame g = Track("[Roaches]\nRoachesPerStationCluster = 30\n");
            // 30 per cluster would go past the cap, so the log shows exactly 340.
            Assert.Contains(Log + "Spawned 340 native DEN_Roach", g.Output);
        }

        [Fact]
        public void S9_all_15_radars_unlock_the_roof_elevator_which_then_wins()
        {
            using TestGame g = Track();
            // 14 pumps leave the elevator locked; the 15th unlocks it and clears every remains and
            // face within one frame.
            for (int i = 0; i < 14; i++) g.Run("wkstations pump");
            string locked = g.Run("/press RoofElevatorButton");
            Assert.Contains("[Title] ELEVATOR LOCKED — ACTIVATE ALL 15 RADARS (14/15)", locked);
            Assert.DoesNotContain("[Win]", locked);

            string unlocked = g.Run("wkstations pump", "/frames 1");
            Assert.Contains("[Title] ALL 15 RADARS ONLINE — CLIMB TO ROOF ELEVATOR TO EVACUATE!", unlocked);
            Assert.Contains("0 objects", g.Run("/list TRACK_Remains_Wave"));
            Assert.Contains("0 objects", g.Run("/list TRACK_DeadFace"));
            g.Run("/frames 400");
            // 400 frames later the Mass has sunk to −137 and is switched off.
            Assert.Equal(-137f, MassY, 3);
            Assert.False(DEN_DeathFloor.instance.IsActive());

            string won = g.Run("/press RoofElevatorButton", "/frames 20", "/press RoofElevatorButton");
            // Two presses 20 frames apart give one [Win], so victory fires only once.
            Assert.Single(TestGame.Lines(won, "[Win]"));
            Assert.Contains("[Title] EVACUATION COMPLETE — SISYPHUS // 15 CLEARED!", won);
        }

        [Fact]
        public void S9_a_map_without_an_elevator_wins_at_15_of_15()
        {
            using TestGame g = new TestGame(t => t.WriteMap("fifteen", TestGame.MapWithTags(TestGame.Stations(15))));
            g.Run("/map fifteen", "/frames 10");
            for (int i = 0; i < 14; i++) g.Run("wkstations pump");
            Assert.DoesNotContain("[Win]", g.Output);
            // With no elevator in the map, the 15th pump alone produces the win.
            Assert.Contains("[Win]", g.Run("wkstations pump"));
        }

        [Fact]
        public void S10_the_wkstations_console_command()
        {
            using TestGame g = Track();
            // The info line lists remaining stations per sail, lock state, Mass height, faces with
            // their default phases, remains, roaches and map mode.
            Assert.Matches(@"^wkstations: 0/15 \(rem L:5 C:5 R:5\) \| RoofLift=LOCKED \| Mass Y=-11\.\dm \| Faces=0 \(phases:\[2,6,10,13\]\) \| Remains=1 \| Roaches=255 \| Map=Compact", g.Run("wkstations info"));
            Assert.StartsWith("wkstations: 0/15", g.Run("wkstations"));
            Assert.Contains("map mode: Hidden", g.Run("wkstations map off"));
            Assert.Contains("map mode: Compact", g.Run("wkstations map on"));
            Assert.Contains("map mode: Expanded", g.Run("wkstations map big"));
            // Any map argument other than on or big hides the map.
            Assert.Contains("map mode: Hidden", g.Run("wkstations map other"));
            Assert.Contains("Activated radar 01 (1/15).", g.Run("wkstations pump"));
            Assert.Contains("Set Mass height to 5.0m.", g.Run("wkstations mass 5"));
            Assert.StartsWith("Usage: wkstations [info", g.Run("wkstations mass"));
            Assert.Contains("Added new DEN_Face! Total active Faces: 1", g.Run("wkstations spawnface"));
            Assert.Contains("Cleared all active Dead Faces & Remains.", g.Run("wkstations clearfaces"));
            Assert.Contains("Faces=0", g.Run("wkstations"));
            // elevator teleports the player to (−7, 146.5, 4.9) without unlocking; unlock then
            // sets 15/15 and win ends the run at once.
            Assert.Contains("Teleported to roof projector platform in front of Elevator_Tether_01 (LOCKED).", g.Run("wkstations elevator"));
            Assert.Contains("Player position (-7.00, 146.50, 4.90)", g.Run("/show Player"));
            Assert.Contains("Unlocked roof Elevator_Tether_01 (15/15)!", g.Run("wkstations unlock"));
            Assert.Contains("RoofLift=UNLOCKED", g.Run("wkstations"));
            string win = g.Run("wkstations win");
            Assert.Contains("[Win]", win);
            Assert.Contains("Triggered instant clean victory (no fireworks).", win);
            Assert.StartsWith("Usage: wkstations [info | map [on/off/big] | pump | unlock | elevator | spawnface | clearfaces | mass <Y> | win]", g.Run("wkstations bogus"));
        }

        [Fact]
        public void S11_the_m_key_cycles_the_tactical_map_compact_expanded_hidden()
        {
            using TestGame g = Track();
            // /gui dumps this frame's GUI labels; each M press followed by a frame moves Compact →
            // Expanded → Hidden (no labels or textures) → Compact.
            string compact = g.Run("/gui");
            Assert.Contains(" SISYPHUS 0/15  L:5 C:5 R:5", compact);
            Assert.Contains(" NEAREST: C", compact);
            Assert.Contains(" FACES: 0 (AT 2/15)  |  [M] ZOOM", compact);
            string expanded = g.Run("/key M", "/frames 1", "/gui");
            Assert.Contains(" SISYPHUS // 15   0/15   (L:5  C:5  R:5)", expanded);
            Assert.Contains(" LEFT SAIL", expanded);
            Assert.Contains(" [M] OFF", expanded);
            Assert.Contains("[GUI] 0 labels, 0 textures", g.Run("/key M", "/frames 1", "/gui"));
            Assert.Contains(" [M] ZOOM", g.Run("/key M", "/frames 1", "/gui"));
        }

        [Fact]
        public void S12_telemetry_goes_to_udp_42100()
        {
            using UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 42100));
            using TestGame g = Track();
            g.Run("wkstations pump", "/frames 10", "wkstations spawnface", "wkstations unlock", "/frames 1", "/press RoofElevatorButton", "/frames 12");
            IPEndPoint from = null;
            var lines = new System.Collections.Generic.List<string>();
            while (udp.Available > 0) lines.Add(Encoding.UTF8.GetString(udp.Receive(ref from)));
            // The first datagram is the opening STATE line, one STATE line during the run must
            // match the pattern, the events must come in this order, and the last STATE starts
            // with 15 and ends with 1 after the win.
            Assert.Equal("STATE 0 15 27.0 999.0 0", lines[0]);
            Assert.Contains(lines, l => Regex.IsMatch(l, @"^STATE 0 15 2\d\.\d 1\d\d\.\d 0$"));
            Assert.Equal(new[] { "EVENT PUMP 1", "EVENT FACE 1", "EVENT UNLOCK", "EVENT WIN" }, lines.Where(l => l.StartsWith("EVENT")));
            Assert.Matches(@"^STATE 15 15 \d+\.\d 999\.0 1$", lines.Last());
        }

        /// <summary>
        /// The meta file is found in any folder under plugins, however deep.
        /// </summary>
        [Theory]
        [InlineData("StationMap/maps")]
        [InlineData("WKMapLoader/maps")]
        [InlineData("Extra/deeper")]
        public void S13_a_meta_json_under_plugins_moves_the_buttons_and_the_cab(string folder)
        {
            using TestGame g = new TestGame(t =>
            {
                Directory.CreateDirectory(Path.Combine(t.Plugins, folder));
                File.WriteAllText(Path.Combine(t.Plugins, folder, "TRACK_start_test.meta.json"),
                    "{ \"button_local_center\": [0.5, 2.0, 0.1], \"button_world_center\": [-20.0, 150.0, 6.0], \"cab_unity_pos\": [-16.0, 146.0, 5.0] }");
            });
            g.Run("/map TRACK_start_test", "/frames 5");
            Assert.Contains("local (0.50, 2.00, 0.10)", g.Run("/show GeneratorButton_01"));
            // The local button center is used as given and the cab goes exactly to cab_unity_pos;
            // the expected elevator button sits at (+0.30, −1.15, 0) from button_world_center.
            Assert.Contains("RoofElevatorButton position (-19.70, 148.85, 6.00)", g.Run("/show RoofElevatorButton"));
            Assert.Contains("TRACK_RoofElevatorLogic position (-16.00, 146.00, 5.00)", g.Run("/show TRACK_RoofElevatorLogic"));
        }

        [Fact]
        public void S14_leaving_restores_the_mass_and_inventory_and_removes_the_run()
        {
            using TestGame g = Track();
            // Leaving after two pumps and a face must put the Mass back to y −100, speeds 1,
            // inactive, shake 0.4 and scale 1, return the inventory to 5/10 and remove every run
            // object.
            g.Run("wkstations pump", "wkstations pump", "/frames 80", "/leave");
            DEN_DeathFloor mass = DEN_DeathFloor.instance;
            Assert.Equal(new Vector3(0f, -100f, 0f), mass.transform.position);
            Assert.Equal(1f, mass.GetCurrentSpeed());
            Assert.Equal(1f, mass.GetCurrentSpeedMult());
            Assert.False(mass.IsActive());
            Assert.Equal(0.4f, mass.closeScreenShake);
            Assert.Contains("scale (1.00, 1.00, 1.00)", g.Run("/show MassVisual"));
            Assert.Contains("unencumberedItems=5 maxEncumberedItems=10", g.Run("/show Player"));
            foreach (string prefix in new[] { "GeneratorStation_", "TRACK_Remains_Wave", "TRACK_DeadFace", "TRACK_RoofElevatorLogic" })
                Assert.Contains("0 objects", g.Run("/list " + prefix));
            Assert.Empty(RoachClones(g));
            Assert.Contains("wkstations: inactive (enter TRACK).", g.Run("wkstations"));
        }

        [Fact]
        public void S14_loading_the_map_again_resets_and_restarts_the_run()
        {
            using TestGame g = Track();
            g.Run("wkstations pump", "wkstations pump");
            string again = g.Run("/map TRACK_start_test", "/frames 60");
            // Reloading mid-run builds the layout once more, not twice, and the count restarts at
            // 0/15 with 15 stations.
            Assert.Single(Regex.Matches(again, "Built 15 grounded"));
            Assert.StartsWith("wkstations: 0/15", g.Run("wkstations"));
            Assert.Contains("15 objects", g.Run("/list GeneratorStation_"));
        }
    }
}
