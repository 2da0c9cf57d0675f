/*
 * Declares every setting of the add-on as a static ConfigEntry and binds them all into one BepInEx
 * ConfigFile when Bind is called, each with its default, description and optional range. Entries
 * built through Admin carry an admin-only tag that Jotunn's config synchronisation reads as
 * server-controlled, so the server's value applies on clients; the rest stay each player's own.
 * Every field is null until Bind has run, so nothing may read a setting before that. After
 * binding, Bind rewrites three outdated saved defaults and attaches change handlers. Those
 * handlers push live edits into benches, repair parts, intake boxes, the packed crate and existing
 * draft lox.
 */
using BepInEx;
using BepInEx.Configuration;

namespace TordaVik
{
    /// <summary>
    /// Static holder with no instance state. The plugin must call Bind with its ConfigFile before
    /// any other code touches a field here, because reading Value on a field that is still null
    /// throws.
    /// </summary>
    internal static class Cfg
    {
        /// <summary>
        /// Each field below is assigned once in Bind. The grouping here is by topic, while the
        /// section string passed to Bind decides where an entry appears in the config file, so a
        /// field's place in this list and its section can differ. For example, NoTrees sits with
        /// the wagon fields but is bound under section 2.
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
        internal static ConfigEntry<bool> Windmills;
        internal static ConfigEntry<float> WindmillPower;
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
        /// <summary>
        /// An enum entry is written to the config file by member name, and BepInEx parses that name
        /// back into a Heightmap.Biome when loading.
        /// </summary>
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
        internal static ConfigEntry<bool> RepairTrailers;
        internal static ConfigEntry<string> RepairRecipe;
        internal static ConfigEntry<string> RepairParts;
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
        /// <summary>
        /// Listed among the intake fields but bound under 8 - Driving, as a local setting rather
        /// than an Admin one.
        /// </summary>
        internal static ConfigEntry<float> SteerGain;
        internal static ConfigEntry<string> IntakeBoxes;
        internal static ConfigEntry<float> IntakeInterval;
        /// <summary>
        /// Uses the nested PinMode enum declared at the end of this class.
        /// </summary>
        internal static ConfigEntry<PinMode> CaravanPins;
        internal static ConfigEntry<bool> HideInsidePins;
        internal static ConfigEntry<bool> PovDungeonMap;

        /// <summary>
        /// Builds the description for server-controlled settings by attaching a
        /// ConfigurationManagerAttributes tag with IsAdminOnly set. Entries given a plain string or
        /// a plain ConfigDescription skip this tag and stay local. A null range means BepInEx
        /// accepts any value of the entry's type.
        /// </summary>
        private static ConfigDescription Admin(string description, AcceptableValueBase range = null)
        {
            return new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// ConfigFile.Bind returns the saved value when the file already has that section and key,
        /// and writes the default otherwise. Renaming a section or key string therefore orphans
        /// players' saved values and brings back the default. Each change handler is attached only
        /// after its own entry is bound, so loading the file raises none of them.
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

            // Kept as a free string with no range, so any tab name is accepted here.
            BuildTab = c.Bind("1 - Wagon", "Build tab", "SyneRa",
                Admin("Hammer tab for the wagon and the soil tile. Any name makes (or joins) a custom tab via Jotunn, like PritaNex's SyneRa; a vanilla category name (Misc, Crafting, Furniture, ...) uses that one."));
            WagonMaterialFix = c.Bind("1 - Wagon", "Opaque wagon materials", true,
                "Rebuild the wagon model's materials as plain opaque materials with the same texture (as LoxWagon does). The trader wagon's own material doesn't draw in the world. Read at startup.");
            // Not built through Admin, so each machine keeps its own value. The description asks
            // for the same value everywhere, but this binding does nothing to keep server and
            // clients in step.
            WagonModel = c.Bind("1 - Wagon", "Wagon model prefab", "trader_wagon_destructable",
                "Vanilla prefab whose model the wagon uses. Read at startup; use the same value on the server and every client. If it has nothing to draw, the mod falls back to the vanilla Cart model and logs the prefab's layout.");
            // AcceptableValueRange makes BepInEx clamp values read from the file or assigned
            // later: a 70 becomes 56 and a 5 becomes 8. The rounding to an even number is not done
            // here, so RoomSize.Value can still hold an odd number such as 25.
            RoomSize = c.Bind("2 - Pocket", "Room size (m)", 24,
                Admin("Width and depth of each of the two rooms in a NEW Varcis. Existing Varcis interiors keep the size they were made with. Rounded down to an even number.", new AcceptableValueRange<int>(8, 56)));
            RoomHeight = c.Bind("2 - Pocket", "Room height (m)", 8,
                Admin("Height of the walls (and the ceiling). Existing Varcis interiors are raised to this if it's taller than what they were made with, never lowered.", new AcceptableValueRange<int>(4, 16)));
            Ceiling = c.Bind("2 - Pocket", "Canvas roof", true,
                Admin("Cover the rooms with a covered-wagon canvas roof on wooden hoops: wooden walls up to half the room height, canvas arching up to the full room height. It's only a picture: smoke, plants and building aren't affected by it. Players who climb or fall out are put back inside either way. A taller room height gives a rounder canopy."));
            RealCeiling = c.Bind("2 - Pocket", "Solid ceiling", true,
                Admin("Give every Varcis interior a real, solid ceiling collider at the top of the walls (invisible; the canvas roof is only a picture). Roof checks that look straight up for something solid, such as comfort mods deciding whether a piece is roofed, then find a roof. Nothing else changes: sheltered and clear weather work as before. Applies when a Varcis loads."));
            Windmills = c.Bind("2 - Pocket", "Windmills turn", true,
                Admin("Windmills inside a Varcis turn and grind. Vanilla scales a windmill's power by how little cover it has, and the Varcis counts as fully covered, so they stood still. With this on, a windmill inside gets no cover and at least the wind power set below."));
            // The value is a share of full wind. With the default 0.6, a windmill inside runs at
            // no less than sixty percent of a full gale.
            WindmillPower = c.Bind("2 - Pocket", "Windmill power", 0.6f,
                Admin("The least wind power (0-1) a windmill inside a Varcis runs at; 1 is a full gale. A real wind above this is still used.", new AcceptableValueRange<float>(0f, 1f)));
            InteriorLight = c.Bind("2 - Pocket", "Light through the canvas", true,
                "Inside the rooms, the canvas roof blocks direct sunlight and soft lights under it give even, warm daylight that follows the time of day, as if it came through the cloth. Off = the sun shines straight through the roof. Local, visual only; applies when a Varcis loads.");
            // Built as a plain ConfigDescription rather than through Admin, so it gets the 0 to 4
            // range but no admin tag. It remains each player's own setting.
            InteriorLightStrength = c.Bind("2 - Pocket", "Light through the canvas: strength", 1.4f,
                new ConfigDescription("Brightness of that light at midday. Local, visual only; changes apply within a second.", new AcceptableValueRange<float>(0f, 4f)));
            Tailgate = c.Bind("1 - Wagon", "Tailgate", true,
                "A plank tailgate closing the back of the wagon under the canvas cover. Visual only (local); follows the cover shape.");
            WagonCanopy = c.Bind("1 - Wagon", "Canvas cover on the wagon", true,
                "Put a canvas cover on wooden hoops over the wagon model, like a covered wagon. Visual only (local).");
            CanopyShape = c.Bind("1 - Wagon", "Canvas cover shape", "auto",
                "\"auto\" fits the cover to the wagon bed. Or four numbers: width length centreZ baseHeight (metres), e.g. \"3 5.5 -1.6 1.6\". Try values live with the console command varcis_canopy, then copy the line it prints here. Local, visual only.");
            DoorwayWidth = c.Bind("2 - Pocket", "Doorway width (m)", 4,
                Admin("Width of the open doorway between room A and room B in a NEW Varcis.", new AcceptableValueRange<int>(2, 12)));

            // No range is set, so any world coordinate is accepted as the starting point of the
            // outward search. The default 0,0 is the world centre.
            SearchStartX = c.Bind("2 - Pocket", "Search start X", 0,
                Admin("World X coordinate the server starts searching outward from when it looks for open ocean to put a new Varcis interior above. Only affects new Varcis interiors."));
            SearchStartZ = c.Bind("2 - Pocket", "Search start Z", 0,
                Admin("World Z coordinate the server starts searching outward from. Only affects new Varcis interiors."));
            // Measured in 64 m zones. The default 10 keeps interiors at least 640 m apart, and the
            // lowest allowed value, 6, keeps them 384 m apart.
            PocketSpacingZones = c.Bind("2 - Pocket", "Pocket spacing (zones)", 10,
                Admin("Minimum distance between two Varcis interiors, in 64 m zones, so a player in one Varcis interior never loads another.", new AcceptableValueRange<int>(6, 40)));
            OceanCheckRadiusZones = c.Bind("2 - Pocket", "Open ocean radius (zones)", 3,
                Admin("Every zone this many zones around a Varcis must be deep ocean with no location in it, so no land zone or spawner loads beneath a Varcis.", new AcceptableValueRange<int>(1, 6)));
            // No range is given, so whatever number is in the file, negative included, is used as
            // written.
            OceanDepthMargin = c.Bind("2 - Pocket", "Ocean depth margin (m)", 10f,
                Admin("Ground under a Varcis must be at least this far below sea level."));
            DeleteEmptyPocketWithWagon = c.Bind("2 - Pocket", "Remove empty pocket when its wagon is removed", true,
                Admin("When a wagon is deconstructed and its interior is completely empty (only the generated floor and walls, nobody inside), remove the interior too. A Varcis interior with anything in it is never removed."));

            ClearWeather = c.Bind("3 - Environment", "Clear weather inside pockets", true,
                Admin("Force a clear, rain-free environment while you are inside a Varcis, and treat pieces inside a Varcis as roofed so they take no rain wear."));
            TerrainBlock = c.Bind("3 - Environment", "Block terrain changes inside pockets", true,
                Admin("Block hoe, cultivator and pickaxe terrain changes inside a Varcis. Without this a level-ground at Varcis interior height would raise the sea floor below into a pillar."));

            // The keep-running entries act on the server, but they still go through Admin, so
            // clients receive the server's value too.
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
            PocketBiome = c.Bind("5 - Soil tile", "Pocket growing biome", Heightmap.Biome.Plains,
                Admin("Biome that plants inside a Varcis count as growing in (instead of the ocean under the interior). Clients use the server's value."));

            // Bound without Admin, so each player decides locally whether the console commands are
            // registered.
            Commands = c.Bind("6 - Commands", "Console commands", true,
                "Register varcis_list, varcis_exit and varcis_goto in the F5 console.");

            DraftLox = c.Bind("7 - Draft lox", "Draft lox", true,
                Admin("Every wagon comes with its own draft lox, tame and saddled, standing in the shafts. Turning this off stops new ones from being spawned; existing ones stay."));
            LoxInvulnerable = c.Bind("7 - Draft lox", "Invulnerable", true,
                Admin("The draft lox can't be damaged by anything."));
            LoxSpeed = c.Bind("7 - Draft lox", "Speed (m/s)", 4.5f,
                Admin("How fast the draft lox moves when ridden, walking or running alike. About 4-5 is a jogging player.", new AcceptableValueRange<float>(1f, 12f)));
            LoxTurnSpeed = c.Bind("7 - Draft lox", "Turn speed (degrees/s)", 140f,
                Admin("How quickly the draft lox turns when ridden (a wild lox turns much slower). Running turns at 80% of this.", new AcceptableValueRange<float>(20f, 360f)));
            // Stored as one comma-separated string of three numbers. Bind checks nothing about its
            // form. The old hitch default is migrated further down.
            LoxHitch = c.Bind("7 - Draft lox", "Hitch point", "0,0,-6",
                Admin("Where the lox stands, in metres from the wagon's centre: sideways, up, forward/back (negative = in front of the wagon)."));
            LoxCamera = c.Bind("7 - Draft lox", "Camera distance (m)", 14f,
                new ConfigDescription("Riding the draft lox: the camera eases out to this distance (and you can scroll out this far), like on a ship, so the wagon is in view. The wagon doesn't push the camera in. 0 = vanilla. Your own setting, not the server's.", new AcceptableValueRange<float>(0f, 30f)));
            Trample = c.Bind("7 - Draft lox", "Trample saplings and bushes", true,
                Admin("A ridden draft lox walks over saplings and bushes in its way (and under the wagon), breaking them as if chopped, with their usual drops. Only small wild growth: never anything built, planted, pickable, or with real health (trees, stumps, rocks)."));
            TrampleMaxHealth = c.Bind("7 - Draft lox", "Trample max health", 60f,
                Admin("Wild growth with more health than this isn't trampled.", new AcceptableValueRange<float>(1f, 500f)));

            SteerGain = c.Bind("8 - Driving", "Front axle turn", 3f,
                new ConfigDescription("How far the front axle visibly turns, as a multiple of the angle between the shafts and the wagon (that angle is small: the wagon follows the lox closely). Turns are capped at 45°. 1 = true angle. Local, visual only.", new AcceptableValueRange<float>(1f, 6f)));
            Driving = c.Bind("8 - Driving", "Wagon follows the lox", true,
                Admin("Riding the draft lox pulls the wagon behind it. Off: the lox can be ridden but the wagon stays where it is."));
            PullLoad = c.Bind("8 - Driving", "Pull load (%)", 10f,
                Admin("How much slower the draft lox moves than its Speed. The stuff lives in the interior, not on the wagon, so the default is light.", new AcceptableValueRange<float>(0f, 80f)));
            // Either the word auto or three numbers. The old built-in triple is rewritten to auto
            // near the end of Bind.
            WheelLayout = c.Bind("8 - Driving", "Wheel layout", "auto",
                Admin("auto = measured from the model's wheels. Or three numbers: front axle, rear axle (metres along the wagon; negative = towards the shafts) and half the distance between the wheels."));
            // AcceptableValueList allows only these three exact strings. BepInEx replaces any
            // other value with the first list entry, Buildings. That includes a different letter
            // case such as buildings.
            Obstacles = c.Bind("8 - Driving", "Obstacles", "Buildings",
                Admin("What stops the wagon: Buildings (player-built pieces only; it rolls through trees, rocks and stumps), Everything (also trees, rocks, stumps), or Nothing.", new AcceptableValueList<string>("Buildings", "Everything", "Nothing")));

            Trailers = c.Bind("10 - Caravan", "Caravan trailers", true,
                Admin("Add the Varcis Trailer to the Hammer menu. Use one behind a varcis to link it: it follows the wagon and gets its own room inside the Varcis. Turning this off only hides it from the menu and stops new links; linked trailers and their rooms keep working."));
            TrailerRecipe = c.Bind("10 - Caravan", "Trailer recipe", "Wood:20,Stone:6,LeatherScraps:4,Resin:2",
                Admin("Build cost of a Varcis Trailer, as ItemName:amount pairs. Applied right away; clients use the server's value."));
            Passengers = c.Bind("10 - Caravan", "Passenger trailers", true,
                Admin("Add the Varcis Passenger Trailer to the Hammer menu: an open wagon with benches and no room inside. Link it like a trailer; Use on it sits you on a free bench seat while it follows the Varcis."));
            PassengerRecipe = c.Bind("10 - Caravan", "Passenger trailer recipe", "Wood:16,Stone:4,LeatherScraps:2",
                Admin("Build cost of a Varcis Passenger Trailer, as ItemName:amount pairs."));
            // Passing null as the range leaves the string free-form. Its format is checked
            // wherever it is parsed, not here.
            BenchPlacement = c.Bind("10 - Caravan", "Passenger bench placement", "auto",
                new ConfigDescription("\"auto\" = 0.8 2.0 0.75 1.0 0: the benches in the bed along both sides, facing in. Or numbers: side height along scale [turn] — metres out from the middle, height of the bench's feet, metres along the wagon (negative = towards the front), size (1 = vanilla bench), optional turn in degrees. The other side mirrors. Try live with the console command varcis_benches. Local, visual only (the seats move with the benches).", null));
            // Subscribed right after the entry is bound, so loading the file does not fire it.
            // Later edits, from the file or a configuration manager, hand the layout from
            // Benches.Current to Benches.ApplyEverywhere.
            BenchPlacement.SettingChanged += delegate { Benches.ApplyEverywhere(Benches.Current); };
            BenchesPerSide = c.Bind("10 - Caravan", "Passenger benches per side", 2,
                Admin("How many benches line each side of a passenger trailer (seats come from the bench model).", new AcceptableValueRange<int>(1, 3)));
            RepairTrailers = c.Bind("10 - Caravan", "Repair trailers", true,
                Admin("Add the Varcis Repair Trailer to the Hammer menu: an open wagon of smithing tools with no room inside. Link it like a trailer; Use on it repairs your gear with the crafting stations inside that Varcis, at their levels. One per Varcis. Turning this off hides it from the menu and stops new links."));
            RepairRecipe = c.Bind("10 - Caravan", "Repair trailer recipe", "Wood:20,Bronze:4,LeatherScraps:4,Stone:6",
                Admin("Build cost of a Varcis Repair Trailer, as ItemName:amount pairs."));
            RepairParts = c.Bind("10 - Caravan", "Repair trailer parts", "auto",
                new ConfigDescription("Where the station parts and clutter stand in the repair trailer's bed. \"auto\" = the built-in placement. Or entries separated by |, each name: side height along [scale] [turn] (metres from the middle, height, metres along the wagon with negative = towards the front, size, turn in degrees); parts not listed keep their auto place. Try live with the console command varcis_repairdeco and copy the line it prints. Local, visual only.", null));
            // Same pattern as the bench handler: each change to the string passes
            // RepairDeco.Current to RepairDeco.ApplyEverywhere.
            RepairParts.SettingChanged += delegate { RepairDeco.ApplyEverywhere(RepairDeco.Current); };
            MaxTrailers = c.Bind("10 - Caravan", "Max trailers per caravan", 4,
                Admin("How many trailers (each with its own room) one varcis can have.", new AcceptableValueRange<int>(1, 6)));
            StandardRoom = c.Bind("10 - Caravan", "Standard room size (m)", 24,
                Admin("Width and depth of a trailer's Standard room, for NEW rooms. Rounded down to an even number.", new AcceptableValueRange<int>(8, 56)));
            // The two room sizes are bound independently with separate ranges: 8 to 56 for
            // Standard and 16 to 64 for Large.
            LargeRoom = c.Bind("10 - Caravan", "Large room size (m)", 48,
                Admin("Width and depth of a trailer's Large room (for farms), for NEW rooms. Large rooms go at the far end of the row so the Standard rooms stay close together.", new AcceptableValueRange<int>(16, 64)));
            TrailerGap = c.Bind("10 - Caravan", "Gap between wagons (m)", 1.2f,
                Admin("Distance between the back of one wagon and the front of the trailer behind it.", new AcceptableValueRange<float>(0.3f, 6f)));

            Packing = c.Bind("11 - Packing", "Pack caravans", true,
                Admin("Crouch + Use on a Varcis packs it, its linked trailers and its draft lox into one Packed Varcis item, and using the item unpacks them. The interior stays as it is while packed. Off: no new packing (packed crates can still be unpacked)."));
            // A change to this weight reaches Crate.ApplySettings through the handler attached
            // after all three crate entries are bound.
            PackedWeight = c.Bind("11 - Packing", "Packed caravan weight", 50f,
                Admin("Weight of a Packed Varcis item.", new AcceptableValueRange<float>(0f, 1000f)));
            PackedPortals = c.Bind("11 - Packing", "Packed caravan can use portals", false,
                Admin("Let a Packed Varcis go through portals. Off by default, like metals."));
            PackedKeepRunning = c.Bind("11 - Packing", "Keep pocket running while packed", true,
                Admin("A packed Varcis's interior stays loaded (smelters, kilns, fermenters and plants keep working), as when it's set up."));
            ReplacementPrice = c.Bind("11 - Packing", "Replacement crate price (coins)", 100,
                Admin("Haldor sells a replacement for a lost Packed Varcis at this price. Buying one makes the old crate useless (one lying on the ground disappears).", new AcceptableValueRange<int>(1, 10000)));
            Sheltered = c.Bind("11 - Packing", "Sheltered inside", true,
                Admin("Inside a varcis you are sheltered (rested bonus, no wet) and crafting tables count as roofed, whatever is built there."));

            CaravanPins = c.Bind("12 - Map", "Caravan map pins", PinMode.All,
                "Show each set-up Varcis on the map and minimap with the Varcis icon and its name. All: everyone's. Mine: only ones you built. Off: none. Your own setting.");
            HideInsidePins = c.Bind("12 - Map", "Hide pins of things inside", true,
                "Pins of things inside a Varcis (portals, beds, mod markers) are hidden from the map, and other players inside a Varcis show at their Varcis. Nothing is deleted: turn this off and the pins come back. Your own setting.");
            PovDungeonMap = c.Bind("12 - Map", "PoV dungeon map inside", true,
                "With Path of Valheiman's Breadcrumbs (Dungeon Sight) node, the minimap draws the Varcis's rooms you've walked and their doorways, as in a dungeon. Your own setting.");

            IntakeOn = c.Bind("13 - Intake", "Varcis Intake", true,
                Admin("A Varcis Intake (4 x 2) on every varcis: a chest on each side under the bed, both opening the same intake. The server moves what's put in it into the varcis: first into a drawer (ItemDrawers, TigerPlates) for that item, then into a chest already holding it, then into the chest marked as the intake target (Shift + E on a chest inside). What fits nowhere stays in the intake."));
            IntakeBoxes = c.Bind("13 - Intake", "Intake box placement", "auto",
                new ConfigDescription("\"auto\" = 1.0 1.25 0 1.2 0: a chest 1.2 x vanilla size on each side, 1 m out from the middle, its bottom 1.25 m up, midway between the axles. Or numbers: side height along scale [turn] — metres out from the wagon's middle, height of the box's bottom, metres along the wagon (negative = towards the lox), size (1 = a vanilla chest), and an optional turn in degrees. The left box mirrors the right one. Try values live with the console command varcis_intake, then copy the line it prints here. Local, visual only.", null));
            // Third instance of the live-layout pattern: the shape from Intake.CurrentShape goes
            // to Intake.ApplyEverywhere on each change.
            IntakeBoxes.SettingChanged += delegate { Intake.ApplyEverywhere(Intake.CurrentShape); };
            // Clamped to 2 to 120 seconds. With the default 5, the server empties intakes twelve
            // times a minute.
            IntakeInterval = c.Bind("13 - Intake", "Intake interval (s)", 5f,
                Admin("How often the server empties Varcis Intakes.", new AcceptableValueRange<float>(2f, 120f)));

            // Weight and portal rule both route to Crate.ApplySettings, so a change to either one
            // refreshes the crate from both current values.
            PackedWeight.SettingChanged += delegate { Crate.ApplySettings(); };
            PackedPortals.SettingChanged += delegate { Crate.ApplySettings(); };
            // The price uses its own handler, Crate.AddToHaldor, instead of ApplySettings.
            ReplacementPrice.SettingChanged += delegate { Crate.AddToHaldor(); };

            // Both debug switches are bound without Admin, so logging is turned on per machine,
            // the server included.
            CropWatch = c.Bind("9 - Debug", "Log crop removals", false,
                "Write one log line whenever a crop or harvestable disappears inside a Varcis (what removed it, and where), and when a crop finishes growing there. Meant for tracking down vanishing crops; turn it off once it's no longer needed.");
            DebugLog = c.Bind("9 - Debug", "Debug logging", false,
                "Write troubleshooting detail to the log: planting clicks, crop previews, PoV row sowing, draft lox and wagon physics. Off for normal play.");

            // Upgrade from earlier versions: the old default (just 10 wood) is replaced by the new materials, and the lox's spot on the shafts moved from 5.2 m to 6 m out. Leave custom values alone.
            if (WagonRecipe.Value == "Wood:10") WagonRecipe.Value = (string)WagonRecipe.DefaultValue;
            // The match is an exact, case-sensitive string compare. Only the untouched old default
            // is replaced, so a custom value that differs even by spacing is kept. DefaultValue is
            // typed object, hence the cast. Once the new value is saved, later starts no longer
            // match and the migration does nothing.
            if (LoxHitch.Value == "0,0,-5.2") LoxHitch.Value = (string)LoxHitch.DefaultValue;
            // A third migration: the old fixed wheel triple is turned into auto, so the layout is
            // measured from the model instead.
            if (WheelLayout.Value == "-1.3,2.3,1.4") WheelLayout.Value = (string)WheelLayout.DefaultValue;

            // Speed settings can change while a lox is out: push the new values into existing animals.
            LoxSpeed.SettingChanged += delegate { foreach (var d in TordaVik.DraftLox.All) d.ApplySpeed(); };
            // The type is qualified with the namespace because inside Cfg the bare name DraftLox
            // means the ConfigEntry field. Each handler calls ApplySpeed on every lox in
            // DraftLox.All.
            LoxTurnSpeed.SettingChanged += delegate { foreach (var d in TordaVik.DraftLox.All) d.ApplySpeed(); };
            // PullLoad triggers the same ApplySpeed refresh as the two speed settings above it.
            PullLoad.SettingChanged += delegate { foreach (var d in TordaVik.DraftLox.All) d.ApplySpeed(); };
        }

        /// <summary>
        /// Values are written to the file by name. All comes first, so it is the enum's zero value
        /// as well as the default chosen for CaravanPins.
        /// </summary>
        internal enum PinMode { All, Mine, Off }
    }
}
