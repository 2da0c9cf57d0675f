using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace TordaVik
{
    internal static class Cfg
    {
        /// <summary>
        /// BepInEx writes enum settings by member name, so renaming a member makes saved values
        /// fall back to the default.
        /// </summary>
        internal enum PinMode { All, Mine, Off }

        /// <summary>
        /// These stay null until Bind has run.
        /// </summary>
        internal static ConfigEntry<bool> WagonBuildable;
        internal static ConfigEntry<string> WagonRecipe;
        internal static ConfigEntry<bool> WagonRemovalGuard;
        internal static ConfigEntry<bool> PlacementGuard;
        internal static ConfigEntry<bool> NoTrees;
        internal static ConfigEntry<string> WagonModel;
        internal static ConfigEntry<string> BuildTab;
        internal static ConfigEntry<bool> WagonMaterialFix;
        internal static ConfigEntry<int> RoomSize;
        internal static ConfigEntry<int> RoomHeight;
        internal static ConfigEntry<bool> Ceiling;
        internal static ConfigEntry<bool> RealCeiling;
        internal static ConfigEntry<bool> WagonCanopy;
        internal static ConfigEntry<bool> Tailgate;
        internal static ConfigEntry<bool> InteriorLight;
        internal static ConfigEntry<float> InteriorLightStrength;
        internal static ConfigEntry<string> CanopyShape;
        internal static ConfigEntry<int> DoorwayWidth;
        internal static ConfigEntry<int> SearchStartX;
        internal static ConfigEntry<int> SearchStartZ;
        internal static ConfigEntry<int> PocketSpacingZones;
        internal static ConfigEntry<int> OceanCheckRadiusZones;
        internal static ConfigEntry<float> OceanDepthMargin;
        internal static ConfigEntry<bool> DeleteEmptyPocketWithWagon;
        internal static ConfigEntry<bool> ClearWeather;
        internal static ConfigEntry<bool> TerrainBlock;
        internal static ConfigEntry<bool> KeepLoaded;
        internal static ConfigEntry<bool> CountAsActiveArea;
        internal static ConfigEntry<bool> ServerPickFix;
        internal static ConfigEntry<bool> Soil;
        internal static ConfigEntry<string> SoilRecipe;
        internal static ConfigEntry<Heightmap.Biome> PocketBiome;
        internal static ConfigEntry<bool> Commands;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<bool> CropWatch;
        internal static ConfigEntry<bool> DraftLox;
        internal static ConfigEntry<bool> LoxInvulnerable;
        internal static ConfigEntry<float> LoxSpeed;
        internal static ConfigEntry<float> LoxTurnSpeed;
        internal static ConfigEntry<float> LoxCamera;
        internal static ConfigEntry<float> TrampleMaxHealth;
        internal static ConfigEntry<bool> Trample;
        internal static ConfigEntry<string> LoxHitch;
        internal static ConfigEntry<string> WheelLayout;
        internal static ConfigEntry<bool> Driving;
        internal static ConfigEntry<float> PullLoad;
        internal static ConfigEntry<string> Obstacles;
        internal static ConfigEntry<bool> Trailers;
        internal static ConfigEntry<bool> Passengers;
        internal static ConfigEntry<string> PassengerRecipe;
        internal static ConfigEntry<string> BenchPlacement;
        internal static ConfigEntry<int> BenchesPerSide;
        internal static ConfigEntry<string> TrailerRecipe;
        internal static ConfigEntry<int> MaxTrailers;
        internal static ConfigEntry<int> StandardRoom;
        internal static ConfigEntry<int> LargeRoom;
        internal static ConfigEntry<float> TrailerGap;
        internal static ConfigEntry<bool> Packing;
        internal static ConfigEntry<bool> PackedPortals;
        internal static ConfigEntry<bool> PackedKeepRunning;
        internal static ConfigEntry<bool> Sheltered;
        internal static ConfigEntry<float> PackedWeight;
        internal static ConfigEntry<int> ReplacementPrice;
        internal static ConfigEntry<bool> IntakeOn;
        internal static ConfigEntry<float> SteerGain;
        internal static ConfigEntry<string> IntakeBoxes;
        internal static ConfigEntry<float> IntakeInterval;
        internal static ConfigEntry<PinMode> CaravanPins;
        internal static ConfigEntry<bool> HideInsidePins;
        internal static ConfigEntry<bool> PovDungeonMap;

        /// <summary>
        /// Entries made through here are marked admin-only for the configuration manager. Entries
        /// given a plain string or their own ConfigDescription stay each player's own setting. A
        /// null range means any value of the type is accepted.
        /// </summary>
        private static ConfigDescription Admin(string description, AcceptableValueBase range = null)
        {
            return new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// BepInEx stores each value under its section and key strings, so renaming either one
        /// drops the user's saved value and falls back to the default. Every entry is null until
        /// this runs, so it must come before anything that reads these fields.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            WagonBuildable = c.Bind("1 - Wagon", "Wagon in Hammer menu", true,
                Admin("Show the Varcis in the Hammer build menu. Turning this off only hides it from the menu: existing wagons keep working (the prefab is always registered so the server never treats placed wagons as unknown objects)."));
            WagonRecipe = c.Bind("1 - Wagon", "Wagon recipe", "Wood:20,Stone:10,LeatherScraps:6,DeerHide:4,Resin:4",
                Admin("Build cost, as ItemName:amount pairs separated by commas (e.g. Wood:10,Stone:5). Applied right away; clients use the server's value."));
            WagonRemovalGuard = c.Bind("1 - Wagon", "Refuse to deconstruct a wagon whose pocket has stuff in it", true,
                Admin("Safety: a wagon cannot be deconstructed while its interior contains any player-built piece, item or other object. Leave this on."));
            PlacementGuard = c.Bind("1 - Wagon", "No wagons inside pockets", true,
                Admin("Refuse to place a Varcis inside a Varcis (no wagons inside wagons in this build)."));
            NoTrees = c.Bind("2 - Pocket", "No trees in pockets", true,
                Admin("Refuse to plant saplings that grow into trees inside a Varcis. Crops are still allowed."));
            BuildTab = c.Bind("1 - Wagon", "Build tab", "LynxStations",
                Admin("Hammer tab for the wagon and the soil tile. Any name makes (or joins) a custom tab via Jotunn, like LynxShredder's LynxStations; a vanilla category name (Misc, Crafting, Furniture, ...) uses that one."));
            WagonMaterialFix = c.Bind("1 - Wagon", "Opaque wagon materials", true,
                "Rebuild the wagon model's materials as plain opaque materials with the same texture (as LoxWagon does). The trader wagon's own material doesn't draw in the world. Read at startup.");
            WagonModel = c.Bind("1 - Wagon", "Wagon model prefab", "trader_wagon_destructable",
                "Vanilla prefab whose model the wagon uses. Read at startup; use the same value on the server and every client. If it has nothing to draw, the mod falls back to the vanilla Cart model and logs the prefab's layout.");
            // AcceptableValueRange makes BepInEx clamp out-of-range values, for example 60 becomes
            // 56. Per the description, an odd size such as 25 is then used as 24.
            RoomSize = c.Bind("2 - Pocket", "Room size (m)", 24,
                Admin("Width and depth of each of the two rooms in a NEW Varcis. Existing Varcis interiors keep the size they were made with. Rounded down to an even number.",
                    new AcceptableValueRange<int>(8, 56)));
            // Range is 4 to 16. Existing interiors only grow to a taller value and are never
            // lowered.
            RoomHeight = c.Bind("2 - Pocket", "Room height (m)", 8,
                Admin("Height of the walls (and the ceiling). Existing Varcis interiors are raised to this if it's taller than what they were made with, never lowered.",
                    new AcceptableValueRange<int>(4, 16)));
            Ceiling = c.Bind("2 - Pocket", "Canvas roof", true,
                Admin("Cover the rooms with a covered-wagon canvas roof on wooden hoops: wooden walls up to half the room height, canvas arching up to the full room height. It's only a picture: smoke, plants and building aren't affected by it. Players who climb or fall out are put back inside either way. A taller room height gives a rounder canopy."));
            RealCeiling = c.Bind("2 - Pocket", "Solid ceiling", true,
                Admin("Give every Varcis interior a real, solid ceiling collider at the top of the walls (invisible; the canvas roof is only a picture). Roof checks that look straight up for something solid, such as comfort mods deciding whether a piece is roofed, then find a roof. Nothing else changes: sheltered and clear weather work as before. Applies when a Varcis loads."));
            InteriorLight = c.Bind("2 - Pocket", "Light through the canvas", true,
                "Inside the rooms, the canvas roof blocks direct sunlight and soft lights under it give even, warm daylight that follows the time of day, as if it came through the cloth. Off = the sun shines straight through the roof. Local, visual only; applies when a Varcis loads.");
            // Built without Admin, so each player sets their own brightness. The value is clamped
            // to 0 to 4.
            InteriorLightStrength = c.Bind("2 - Pocket", "Light through the canvas: strength", 1.4f,
                new ConfigDescription("Brightness of that light at midday. Local, visual only; changes apply within a second.",
                    new AcceptableValueRange<float>(0f, 4f)));
            Tailgate = c.Bind("1 - Wagon", "Tailgate", true,
                "A plank tailgate closing the back of the wagon under the canvas cover. Visual only (local); follows the cover shape.");
            WagonCanopy = c.Bind("1 - Wagon", "Canvas cover on the wagon", true,
                "Put a canvas cover on wooden hoops over the wagon model, like a covered wagon. Visual only (local).");
            CanopyShape = c.Bind("1 - Wagon", "Canvas cover shape", "auto",
                "\"auto\" fits the cover to the wagon bed. Or four numbers: width length centreZ baseHeight (metres), e.g. \"3 5.5 -1.6 1.6\". Try values live with the console command varcis_canopy, then copy the line it prints here. Local, visual only.");
            DoorwayWidth = c.Bind("2 - Pocket", "Doorway width (m)", 4,
                Admin("Width of the open doorway between room A and room B in a NEW Varcis.",
                    new AcceptableValueRange<int>(2, 12)));
            SearchStartX = c.Bind("2 - Pocket", "Search start X", 0,
                Admin("World X coordinate the server starts searching outward from when it looks for open ocean to put a new Varcis interior above. Only affects new Varcis interiors."));
            SearchStartZ = c.Bind("2 - Pocket", "Search start Z", 0,
                Admin("World Z coordinate the server starts searching outward from. Only affects new Varcis interiors."));
            // The default of 10 zones at 64 m each keeps two interiors at least 640 m apart.
            PocketSpacingZones = c.Bind("2 - Pocket", "Pocket spacing (zones)", 10,
                Admin("Minimum distance between two Varcis interiors, in 64 m zones, so a player in one Varcis interior never loads another.",
                    new AcceptableValueRange<int>(6, 40)));
            // With the default of 3, the check reaches 192 m past the interior's own zone in each
            // direction.
            OceanCheckRadiusZones = c.Bind("2 - Pocket", "Open ocean radius (zones)", 3,
                Admin("Every zone this many zones around a Varcis must be deep ocean with no location in it, so no land zone or spawner loads beneath a Varcis.",
                    new AcceptableValueRange<int>(1, 6)));
            OceanDepthMargin = c.Bind("2 - Pocket", "Ocean depth margin (m)", 10f,
                Admin("Ground under a Varcis must be at least this far below sea level."));
            DeleteEmptyPocketWithWagon = c.Bind("2 - Pocket", "Remove empty pocket when its wagon is removed", true,
                Admin("When a wagon is deconstructed and its interior is completely empty (only the generated floor and walls, nobody inside), remove the interior too. A Varcis interior with anything in it is never removed."));
            ClearWeather = c.Bind("3 - Environment", "Clear weather inside pockets", true,
                Admin("Force a clear, rain-free environment while you are inside a Varcis, and treat pieces inside a Varcis as roofed so they take no rain wear."));
            TerrainBlock = c.Bind("3 - Environment", "Block terrain changes inside pockets", true,
                Admin("Block hoe, cultivator and pickaxe terrain changes inside a Varcis. Without this a level-ground at Varcis interior height would raise the sea floor below into a pillar."));
            KeepLoaded = c.Bind("4 - Keep pockets running", "Keep pockets loaded", true,
                Admin("Server: keep every Varcis interior's zone loaded while nobody is inside, and let the server own unowned objects there so smelters, kilns, fermenters and plants keep working."));
            CountAsActiveArea = c.Bind("4 - Keep pockets running", "Pockets count as active area", false,
                Admin("Server: also make vanilla's 'is this in the active area' check (ZNetScene.OutsideActiveArea) say yes for Varcis zones. Off by default: while a zone is outside the active area vanilla treats every piece there as fully supported and skips wear, which is the safest state for an unattended Varcis interior. Turning it on makes the server run support and wear checks on unattended Varcis interiors."));
            ServerPickFix = c.Bind("4 - Keep pockets running", "Fix picking server-owned crops", true,
                Admin("Vanilla Pickable.RPC_Pick reads the local player, which a dedicated server doesn't have, so picking a crop the server owns fails. This replaces that one read with a safe version."));
            Soil = c.Bind("5 - Soil tile", "Varcis Soil", true,
                Admin("Add the 2x2 m Varcis Soil floor piece to the Hammer menu and let seeds and saplings be planted and grow on it inside a Varcis."));
            SoilRecipe = c.Bind("5 - Soil tile", "Soil recipe", "Stone:2",
                Admin("Build cost for one Varcis Soil tile, as ItemName:amount pairs. Applied right away; clients use the server's value."));
            // Clients use the server's value here, so the biome that crops check is the same for
            // everyone inside a pocket.
            PocketBiome = c.Bind("5 - Soil tile", "Pocket growing biome", Heightmap.Biome.Plains,
                Admin("Biome that plants inside a Varcis count as growing in (instead of the ocean under the interior). Clients use the server's value."));
            Commands = c.Bind("6 - Commands", "Console commands", true,
                "Register varcis_list, varcis_exit and varcis_goto in the F5 console.");
            DraftLox = c.Bind("7 - Draft lox", "Draft lox", true,
                Admin("Every wagon comes with its own draft lox, tame and saddled, standing in the shafts. Turning this off stops new ones from being spawned; existing ones stay."));
            LoxInvulnerable = c.Bind("7 - Draft lox", "Invulnerable", true,
                Admin("The draft lox can't be damaged by anything."));
            LoxSpeed = c.Bind("7 - Draft lox", "Speed (m/s)", 4.5f,
                Admin("How fast the draft lox moves when ridden, walking or running alike. About 4-5 is a jogging player.",
                    new AcceptableValueRange<float>(1f, 12f)));
            // Per the description, running turns at 80% of this, so the default 140 °/s becomes
            // 112 °/s.
            LoxTurnSpeed = c.Bind("7 - Draft lox", "Turn speed (degrees/s)", 140f,
                Admin("How quickly the draft lox turns when ridden (a wild lox turns much slower). Running turns at 80% of this.",
                    new AcceptableValueRange<float>(20f, 360f)));
            // The value is three comma-separated numbers (x, y, z) in metres. The default puts the
            // lox 6 m in front of the wagon's centre.
            LoxHitch = c.Bind("7 - Draft lox", "Hitch point", "0,0,-6",
                Admin("Where the lox stands, in metres from the wagon's centre: sideways, up, forward/back (negative = in front of the wagon)."));
            // Built without Admin, so each player keeps their own camera distance. A value of 0
            // leaves vanilla behaviour.
            LoxCamera = c.Bind("7 - Draft lox", "Camera distance (m)", 14f,
                new ConfigDescription("Riding the draft lox: the camera eases out to this distance (and you can scroll out this far), like on a ship, so the wagon is in view. The wagon doesn't push the camera in. 0 = vanilla. Your own setting, not the server's.",
                    new AcceptableValueRange<float>(0f, 30f)));
            Trample = c.Bind("7 - Draft lox", "Trample saplings and bushes", true,
                Admin("A ridden draft lox walks over saplings and bushes in its way (and under the wagon), breaking them as if chopped, with their usual drops. Only small wild growth: never anything built, planted, pickable, or with real health (trees, stumps, rocks)."));
            TrampleMaxHealth = c.Bind("7 - Draft lox", "Trample max health", 60f,
                Admin("Wild growth with more health than this isn't trampled.",
                    new AcceptableValueRange<float>(1f, 500f)));
            // Per the description, a 10° shaft angle shows as 30° at gain 3, while 20° would give
            // 60° and is held at the 45° cap.
            SteerGain = c.Bind("8 - Driving", "Front axle turn", 3f,
                new ConfigDescription("How far the front axle visibly turns, as a multiple of the angle between the shafts and the wagon (that angle is small: the wagon follows the lox closely). Turns are capped at 45°. 1 = true angle. Local, visual only.",
                    new AcceptableValueRange<float>(1f, 6f)));
            Driving = c.Bind("8 - Driving", "Wagon follows the lox", true,
                Admin("Riding the draft lox pulls the wagon behind it. Off: the lox can be ridden but the wagon stays where it is."));
            // This is a percentage taken off Speed. With the defaults, 10% off 4.5 m/s leaves
            // about 4.05 m/s.
            PullLoad = c.Bind("8 - Driving", "Pull load (%)", 10f,
                Admin("How much slower the draft lox moves than its Speed. The stuff lives in the interior, not on the wagon, so the default is light.",
                    new AcceptableValueRange<float>(0f, 80f)));
            WheelLayout = c.Bind("8 - Driving", "Wheel layout", "auto",
                Admin("auto = measured from the model's wheels. Or three numbers: front axle, rear axle (metres along the wagon; negative = towards the shafts) and half the distance between the wheels."));
            // AcceptableValueList accepts only these three exact strings. Any other value is
            // replaced by the first one, Buildings.
            Obstacles = c.Bind("8 - Driving", "Obstacles", "Buildings",
                Admin("What stops the wagon: Buildings (player-built pieces only; it rolls through trees, rocks and stumps), Everything (also trees, rocks, stumps), or Nothing.",
                    new AcceptableValueList<string>("Buildings", "Everything", "Nothing")));
            Trailers = c.Bind("10 - Caravan", "Caravan trailers", true,
                Admin("Add the Varcis Trailer to the Hammer menu. Use one behind a varcis to link it: it follows the wagon and gets its own room in the caravan's interior. Turning this off only hides it from the menu and stops new links; linked trailers and their rooms keep working."));
            TrailerRecipe = c.Bind("10 - Caravan", "Trailer recipe", "Wood:20,Stone:6,LeatherScraps:4,Resin:2",
                Admin("Build cost of a Varcis Trailer, as ItemName:amount pairs. Applied right away; clients use the server's value."));
            Passengers = c.Bind("10 - Caravan", "Passenger trailers", true,
                Admin("Add the Varcis Passenger Trailer to the Hammer menu: an open wagon with benches and no room inside. Link it like a trailer; Use on it sits you on a free bench seat while it follows the caravan."));
            PassengerRecipe = c.Bind("10 - Caravan", "Passenger trailer recipe", "Wood:16,Stone:4,LeatherScraps:2",
                Admin("Build cost of a Varcis Passenger Trailer, as ItemName:amount pairs."));
            BenchPlacement = c.Bind("10 - Caravan", "Passenger bench placement", "auto",
                "\"auto\" = 0.8 2.0 0.75 1.0 0: the benches in the bed along both sides, facing in. Or numbers: side height along scale [turn] — metres out from the middle, height of the bench's feet, metres along the wagon (negative = towards the front), size (1 = vanilla bench), optional turn in degrees. The other side mirrors. Try live with the console command varcis_benches. Local, visual only (the seats move with the benches).");
            // This is subscribed right after binding, so bench layout edits reach every existing
            // passenger trailer live instead of waiting for a reload.
            BenchPlacement.SettingChanged += (_, __) => Benches.ApplyEverywhere(Benches.Current);
            BenchesPerSide = c.Bind("10 - Caravan", "Passenger benches per side", 2,
                Admin("How many benches line each side of a passenger trailer (seats come from the bench model).",
                    new AcceptableValueRange<int>(1, 3)));
            MaxTrailers = c.Bind("10 - Caravan", "Max trailers per caravan", 4,
                Admin("How many trailers (each with its own room) one varcis can have.",
                    new AcceptableValueRange<int>(1, 6)));
            StandardRoom = c.Bind("10 - Caravan", "Standard room size (m)", 24,
                Admin("Width and depth of a trailer's Standard room, for NEW rooms. Rounded down to an even number.",
                    new AcceptableValueRange<int>(8, 56)));
            // The range differs from StandardRoom (16 to 64 against 8 to 56), so a Large room is
            // never smaller than 16 m.
            LargeRoom = c.Bind("10 - Caravan", "Large room size (m)", 48,
                Admin("Width and depth of a trailer's Large room (for farms), for NEW rooms. Large rooms go at the far end of the row so the Standard rooms stay close together.",
                    new AcceptableValueRange<int>(16, 64)));
            TrailerGap = c.Bind("10 - Caravan", "Gap between wagons (m)", 1.2f,
                Admin("Distance between the back of one wagon and the front of the trailer behind it.",
                    new AcceptableValueRange<float>(0.3f, 6f)));
            Packing = c.Bind("11 - Packing", "Pack caravans", true,
                Admin("Crouch + Use on a varcis packs it, its linked trailers and its draft lox into one Packed Caravan item, and using the item unpacks them. The interior stays as it is while packed. Off: no new packing (packed crates can still be unpacked)."));
            PackedWeight = c.Bind("11 - Packing", "Packed caravan weight", 50f,
                Admin("Weight of a Packed Caravan item.", new AcceptableValueRange<float>(0f, 1000f)));
            PackedPortals = c.Bind("11 - Packing", "Packed caravan can use portals", false,
                Admin("Let a Packed Caravan go through portals. Off by default, like metals."));
            PackedKeepRunning = c.Bind("11 - Packing", "Keep pocket running while packed", true,
                Admin("A packed caravan's interior stays loaded (smelters, kilns, fermenters and plants keep working), as when it's set up."));
            // Clamped to 1 to 10000, so the replacement crate always costs at least one coin.
            ReplacementPrice = c.Bind("11 - Packing", "Replacement crate price (coins)", 100,
                Admin("Haldor sells a replacement for a lost Packed Caravan at this price. Buying one makes the old crate useless (one lying on the ground disappears).",
                    new AcceptableValueRange<int>(1, 10000)));
            Sheltered = c.Bind("11 - Packing", "Sheltered inside", true,
                Admin("Inside a varcis you are sheltered (rested bonus, no wet) and crafting tables count as roofed, whatever is built there."));
            CaravanPins = c.Bind("12 - Map", "Caravan map pins", PinMode.All,
                "Show set-up caravans on the map and minimap with the varcis icon and the caravan's name. All: everyone's. Mine: only ones you built. Off: none. Your own setting.");
            HideInsidePins = c.Bind("12 - Map", "Hide pins of things inside", true,
                "Pins of things inside a Varcis (portals, beds, mod markers) are hidden from the map, and other players inside a Varcis show at their caravan. Nothing is deleted: turn this off and the pins come back. Your own setting.");
            PovDungeonMap = c.Bind("12 - Map", "PoV dungeon map inside", true,
                "With Path of Valheiman's Breadcrumbs (Dungeon Sight) node, the minimap draws the Varcis's rooms you've walked and their doorways, as in a dungeon. Your own setting.");
            IntakeOn = c.Bind("13 - Intake", "Varcis Intake", true,
                Admin("A Varcis Intake (4 x 2) on every varcis: a chest on each side under the bed, both opening the same intake. The server moves what's put in it into the varcis: first into a drawer (ItemDrawers, TigerPlates) for that item, then into a chest already holding it, then into the chest marked as the intake target (Shift + E on a chest inside). What fits nowhere stays in the intake."));
            IntakeBoxes = c.Bind("13 - Intake", "Intake box placement", "auto",
                "\"auto\" = 1.0 1.25 0 1.2 0: a chest 1.2 x vanilla size on each side, 1 m out from the middle, its bottom 1.25 m up, midway between the axles. Or numbers: side height along scale [turn] — metres out from the wagon's middle, height of the box's bottom, metres along the wagon (negative = towards the lox), size (1 = a vanilla chest), and an optional turn in degrees. The left box mirrors the right one. Try values live with the console command varcis_intake, then copy the line it prints here. Local, visual only.");
            // Same live path for the intake chests: a shape change is pushed to every existing
            // intake box at once.
            IntakeBoxes.SettingChanged += (_, __) => Intake.ApplyEverywhere(Intake.CurrentShape);
            IntakeInterval = c.Bind("13 - Intake", "Intake interval (s)", 5f,
                Admin("How often the server empties Varcis Intakes.", new AcceptableValueRange<float>(2f, 120f)));
            // Weight and portal rule are pushed to the crate item as soon as they change. A new
            // price re-adds the crate to Haldor's stock.
            PackedWeight.SettingChanged += (_, __) => Crate.ApplySettings();
            PackedPortals.SettingChanged += (_, __) => Crate.ApplySettings();
            ReplacementPrice.SettingChanged += (_, __) => Crate.AddToHaldor();
            CropWatch = c.Bind("9 - Debug", "Log crop removals", true,
                "Write one log line whenever a crop or harvestable disappears inside a Varcis (what removed it, and where), and when a crop finishes growing there. Meant for tracking down vanishing crops; turn it off once it's no longer needed.");
            DebugLog = c.Bind("9 - Debug", "Debug logging", false,
                "Write troubleshooting detail to the log: planting clicks, crop previews, PoV row sowing, draft lox and wagon physics. Off for normal play.");

            // values that older versions wrote as defaults are moved to the current defaults
            if (WagonRecipe.Value == "Wood:10") WagonRecipe.Value = (string)WagonRecipe.DefaultValue;
            // Only the exact old default text matches, so any value the user set differently is
            // kept. Setting Value saves the file and raises SettingChanged, and this happens
            // before the speed handlers below are subscribed.
            if (LoxHitch.Value == "0,0,-5.2") LoxHitch.Value = (string)LoxHitch.DefaultValue;
            if (WheelLayout.Value == "-1.3,2.3,1.4") WheelLayout.Value = (string)WheelLayout.DefaultValue;

            // The type is written out in full because inside Cfg the bare name DraftLox means the
            // ConfigEntry field declared above. Speed, turn speed and pull load all feed the lox's
            // effective movement, so a change to any of them makes every live lox reapply it at
            // once.
            LoxSpeed.SettingChanged += (s, e) => { foreach (var l in TordaVik.DraftLox.All) l.ApplySpeed(); };
            LoxTurnSpeed.SettingChanged += (s, e) => { foreach (var l in TordaVik.DraftLox.All) l.ApplySpeed(); };
            PullLoad.SettingChanged += (s, e) => { foreach (var l in TordaVik.DraftLox.All) l.ApplySpeed(); };
        }
    }

    internal static class Compat
    {
        /// <summary>
        /// These must equal the companions' plugin GUIDs character for character, because the
        /// dictionary lookup is case-sensitive.
        /// </summary>
        internal const string QuanGuid = "quandru.QuanChunkLoader";
        internal const string SteadyFrameGuid = "ru.ivest.steadyframe";
        internal const string PovGuid = "treextr.pathofvalheiman";

        internal static bool Quan;
        internal static bool SteadyFrame;
        internal static bool BottleShips;

        /// <summary>
        /// Companions are found by exact GUID. A plugin that is not in Chainloader.PluginInfos when
        /// this runs counts as not installed.
        /// </summary>
        internal static void Detect()
        {
            Quan = Chainloader.PluginInfos.ContainsKey(QuanGuid);
            SteadyFrame = Chainloader.PluginInfos.ContainsKey(SteadyFrameGuid);

            if (Quan)
            {
                Plugin.Info("Quan's Chunk Loader detected: both mods only create objects that aren't created yet (no double-loading), and both hand ownership of unattended objects to the server (no ownership fight). TordaVik only claims objects inside its own pockets.");
            }
            else
            {
                Plugin.Info("Quan's Chunk Loader not installed.");
            }

            PovCompat.Apply();
            // Each companion patch has its own try/catch. If one fails, it is logged as a warning
            // and the ones after it are still applied.
            try { VedrCompat.Apply(); }
            catch (Exception ex) { Plugin.Warn("Vedr greenhouse: not applied — " + ex.Message); }
            try { KvistCompat.Apply(); }
            catch (Exception ex) { Plugin.Warn("Kvist farming on Varcis Soil: not applied — " + ex.Message); }
            try { IntakeMover.Detect(); }
            catch (Exception ex) { Plugin.Warn("varcis intake: drawer detection failed — " + ex.Message); }
            try { PovMap.Apply(); }
            catch (Exception ex) { Plugin.Warn("PoV dungeon map inside a Varcis: not applied — " + ex.Message); }
            var plugins = Chainloader.PluginInfos;
            // The GUID is a literal here, and the result is kept in BottleShips. HD Additional
            // Pieces is only logged, not stored.
            BottleShips = plugins.ContainsKey("sighsorry.BottleShips");
            Plugin.Info(BottleShips
                ? "BottleShips detected: varcis wagons and trailers carry no cart (Vagon) or ship component, so its cart and ship bottling can't pick them up; a Packed Caravan crate is an ordinary item to it."
                : "BottleShips not installed.");
            // This reads Cfg.PackedPortals, so Cfg.Bind must run before Detect or this line throws
            // a NullReferenceException. The log shows the value at startup only; later changes are
            // not logged.
            Plugin.Info(plugins.ContainsKey("Norger.HDAdditionalPieces")
                ? "HD Additional Pieces detected: its portal rules decide what goes through its own portals, so a Packed Caravan crate is treated like metal there (an 'everything' or 'heavy' portal carries it; TordaVik's own setting: " + (Cfg.PackedPortals.Value ? "allowed" : "not allowed") + "). Its portals built inside a caravan are closed while the caravan is packed, like all others."
                : "HD Additional Pieces not installed.");

            // The guard has to be attempted before the log line below, because that line prints
            // KeepLoaded.SteadyFrameState. If the guard throws, the state holds the exception
            // message instead, and startup carries on.
            if (SteadyFrame)
            {
                try
                {
                    // Inside Compat, KeepLoaded here resolves to the type, not to the
                    // Cfg.KeepLoaded config entry, which can only be reached as Cfg.KeepLoaded
                    // from this class.
                    KeepLoaded.TryGuardSteadyFrame();
                }
                catch (Exception ex)
                {
                    KeepLoaded.SteadyFrameState = "not applied (" + ex.Message + ")";
                }
            }

            Plugin.Info(SteadyFrame
                ? "SteadyFrame detected: teleports go through Player.TeleportTo and respect its cooldown; its zone unloading is kept away from pocket zones: " + KeepLoaded.SteadyFrameState + "."
                : "SteadyFrame not installed.");
        }
    }
}
