// Stand-ins for the other mods TordaVik works with (a seasonal-farming mod, a farming worker mod,
// a dungeon-map and mass-planting mod, a frame-steadying mod; a chunk loader, a bottling mod and an
// extra-pieces mod are only registered): only the types and members TordaVik looks up by name,
// doing the plain work their callers need. The host loads this assembly only when asked, and
// Install registers them in the stand-in Chainloader as BepInEx would.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace OtherMods
{
    public static class Loader
    {
        // The last three only need to be found: TordaVik reaches nothing of theirs.
        public static readonly string[] Guids = { "Norger.Vedr", "com.sorterworks.greydwarfsorter", "treextr.pathofvalheiman", "ru.ivest.steadyframe",
            "quandru.QuanChunkLoader", "sighsorry.BottleShips", "Norger.HDAdditionalPieces" };

        static bool s_patched;

        public static void Install()
        {
            foreach (var guid in Guids) Chainloader.PluginInfos[guid] = new PluginInfo();
            new GameObject("SteadyFrame").AddComponent<SteadyFrame.SceneStreaming.ZoneUnload.Runner>();
            // The mods' own patches go in once per process, as their plug-ins load once.
            if (s_patched) return;
            s_patched = true;
            var pov = new Harmony("stand-in.pathofvalheiman");
            pov.Patch(AccessTools.Method(typeof(Minimap), "Update"), postfix: new HarmonyMethod(typeof(PassiveTree.CraftDungeonMap.Minimap_Update), "Postfix"));
            PassiveTree.MassPlant.Install(pov);
        }
    }
}

namespace Vedr.World
{
    /// <summary>Seasons for crops: in winter a crop outdoors is winter-bound, and grows at the season's rate.</summary>
    public static class SeasonalFarming
    {
        public static bool Winter = true;
        public static bool WinterBound(Plant plant) => Winter;
        /// <summary>The growing time a span of seconds counts for at a rate.</summary>
        public static float ShiftPlantTime(Plant plant, float seconds, float rate) => seconds * rate;
    }
}

namespace GreydwarfSorter.Farming
{
    /// <summary>Where a worker may farm: cultivated ground, and nothing standing in the way.</summary>
    public static class FarmIndex
    {
        public static bool Cultivated(Vector3 p) => Heightmap.FindHeightmap(p).IsCultivated(p);
        public static bool Occupied(Vector3 p, float radius) => Physics.OverlapSphereNonAlloc(p, radius, new Collider[1]) > 0;
        /// <summary>Why a crop can't go here, or "" when it can.</summary>
        public static string WhyNot(Vector3 p) => (Heightmap.FindBiome(p) & (Heightmap.Biome.Meadows | Heightmap.Biome.Plains)) == 0 ? "wrong biome"
            : Mathf.Abs(p.y - ZoneSystem.instance.GetGroundHeight(p)) > 1f ? "not on the ground" : "";
    }

    /// <summary>Walks a row of planting spots over the ground.</summary>
    public static class SoilScan
    {
        /// <summary>Built over: a piece lies under the point.</summary>
        public static bool Paved(Vector3 p) => Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, 1.2f, LayerMask.GetMask("piece"));
        /// <summary>The next spot along a row (east, a spacing on), on the ground.</summary>
        public static Vector3 Step(Vector3 from, float spacing) { var p = from + Vector3.right * spacing; p.y = ZoneSystem.instance.GetGroundHeight(p); return p; }
        /// <summary>A spot is free for a crop when it is land.</summary>
        public static bool MarkFree(Vector3 p) => Heightmap.FindBiome(p) != Heightmap.Biome.Ocean && p.y >= ZoneSystem.instance.GetGroundHeight(p) - 0.5f;
    }
}

namespace GreydwarfSorter.Worker
{
    public static class Placement
    {
        /// <summary>The point on the ground under a spot, where a worker plants.</summary>
        public static Vector3 Ground(Vector3 p) { p.y = ZoneSystem.instance.GetGroundHeight(p); return p; }
    }
}

namespace PassiveTree
{
    /// <summary>The minimap's dungeon map: inside an interior it draws the rooms of the zone the player is in.</summary>
    public static class CraftDungeonMap
    {
        public static Room[] rooms = new Room[0];

        public static void RefreshRooms(Vector3 at)
        {
            var zone = ZoneSystem.GetZone(at);
            rooms = Object.FindObjectsByType<Room>(FindObjectsSortMode.None).Where(r => ZoneSystem.GetZone(r.transform.position) == zone).ToArray();
        }

        static Vector2s? s_zone;

        public static class Minimap_Update
        {
            /// <summary>After the minimap's update: in an interior, the rooms are gathered again whenever the player's zone changes.</summary>
            public static void Postfix()
            {
                var player = Player.m_localPlayer;
                if (player == null || !player.InInterior()) { rooms = new Room[0]; s_zone = null; return; }
                var zone = ZoneSystem.GetZone(player.transform.position);
                if (s_zone.Equals(zone)) return;
                s_zone = zone;
                RefreshRooms(player.transform.position);
            }
        }
    }
}

namespace PassiveTree
{
    /// <summary>Crop spacing: twice the grow radius, and whether a crop has that room at a spot.</summary>
    public static class Farming
    {
        public static float Spacing(Plant plant) => Mathf.Max(0.5f, plant.m_growRadius * 2f);
        public static bool Room(Plant plant, Vector3 pos, float mult) => !Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
            .Any(o => o != plant && Vector3.Distance(o.transform.position, pos) < plant.m_growRadius * mult);
    }

    /// <summary>Plants a row of crops at once: placing a crop with the alternative key held sows the row of cells
    /// along the player's facing, each on cultivated ground with room to grow, as far as seeds and stamina go.</summary>
    public static class MassPlant
    {
        public const int Cells = 5, Cap = 10;
        public static Quaternion aimFrame, shownFrame;
        public static float aimStep, shownStep;
        public static bool aimJoined, shownJoined;
        static Vector3? s_shownAt;

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"), postfix: new HarmonyMethod(typeof(MassPlant), nameof(GhostPostfix)));
            harmony.Patch(AccessTools.Method(typeof(Player), "TryPlacePiece"), postfix: new HarmonyMethod(typeof(MassPlant), nameof(PlacedPostfix)));
        }
        static Plant Crop(Player player) => ZInput.GetButton("AltPlace") ? player.GetSelectedPiece()?.GetComponent<Plant>() : null;
        public static void GhostPostfix(Player __instance) { if (Crop(__instance) is { } plant) Show(__instance, plant); else s_shownAt = null; }
        public static void PlacedPostfix(Player __instance, Piece piece, bool __result)
        {
            if (__result && Crop(__instance) is { } plant) Sow(__instance, piece, plant, __instance.Placed.transform.position, __instance.Placed.transform.rotation);
        }

        /// <summary>The ground under a spot: a collider within 2 m below or above it, else the terrain there.</summary>
        public static bool Ground(Vector3 pos, out Vector3 ground)
        {
            ground = pos;
            if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out var hit, 4f, LayerMask.GetMask("terrain", "Default", "static_solid"))) { ground = hit.point; return true; }
            ground.y = ZoneSystem.instance.GetGroundHeight(pos);
            return Mathf.Abs(ground.y - pos.y) < 2f;
        }
        public static bool Cultivated(Vector3 pos) => Heightmap.FindHeightmap(pos).IsCultivated(pos);
        /// <summary>Nothing but the ground within the crop's spacing.</summary>
        public static bool Free(Plant plant, Vector3 pos) => Physics.OverlapSphereNonAlloc(pos + Vector3.up * 0.3f, Farming.Spacing(plant) * 0.5f, new Collider[1], LayerMask.GetMask("Default", "piece", "piece_nonsolid")) == 0;
        public static bool Taken(Vector3 pos) => Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Any(p => Vector3.Distance(p.transform.position, pos) < 0.1f);
        /// <summary>How many crops the row may take: the seeds carried, up to the cap.</summary>
        public static int Affordable(Player player, Piece piece, ref int seeds)
        {
            seeds = piece.m_resources.Length == 0 ? Cap : piece.m_resources.Min(r => player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) / Mathf.Max(1, r.m_amount));
            return Mathf.Min(Cap, seeds);
        }
        public static float BuildStamina(Player player) => 2f;
        public static bool Shown(Vector3 point) => s_shownAt.HasValue && Vector3.Distance(s_shownAt.Value, point) < 0.5f;
        /// <summary>Lines the row up along the player's facing, one spacing apart.</summary>
        public static void Aim(Vector3 point, Plant plant, Vector3 hint)
        {
            aimFrame = Quaternion.LookRotation(Player.m_localPlayer != null ? Player.m_localPlayer.transform.forward : Vector3.forward);
            aimStep = Farming.Spacing(plant);
            aimJoined = false;
        }
        public static List<Vector3> Bed(Vector3 point, Quaternion frame, Plant plant)
        {
            float step = Farming.Spacing(plant);
            return Enumerable.Range(0, Cells).Select(i => point + frame * Vector3.right * (i - Cells / 2) * step).ToList();
        }
        public static List<Vector3> Nearest(List<Vector3> cells, Vector3 point) => cells.OrderBy(c => Vector3.Distance(c, point)).ToList();
        /// <summary>Lines a crop up with an existing bed when one is near.</summary>
        public static void Preview(Vector3 point, Plant plant)
        {
            shownJoined = Ground(point, out _) && Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Any(p => p != plant && Vector3.Distance(p.transform.position, point) < Farming.Spacing(plant) * 2f);
        }
        /// <summary>The row preview: the cells where the row would go.</summary>
        public static void Show(Player player, Plant plant)
        {
            var point = player.m_placementGhost.transform.position;
            Aim(point, plant, Vector3.zero);
            Preview(point, plant);
            shownFrame = aimFrame; shownStep = aimStep;
            int ok = 0;
            foreach (var cell in Bed(point, aimFrame, plant))
                if (Ground(cell, out var g) && (!plant.m_needCultivatedGround || Cultivated(g)) && Free(plant, g)) ok++;
            s_shownAt = ok > 1 ? point : null;
        }
        /// <summary>Sows the row around the crop just placed.</summary>
        public static void Sow(Player player, Piece piece, Plant plant, Vector3 point, Quaternion rot)
        {
            if (!Shown(point)) Aim(point, plant, Vector3.zero);
            int seeds = 0, limit = Affordable(player, piece, ref seeds), placed = 0;
            foreach (var cell in Nearest(Bed(point, aimFrame, plant), point))
            {
                if (Vector3.Distance(cell, point) < 0.1f || !Ground(cell, out var at) || Taken(at)) continue;
                if (placed >= limit || !player.HaveStamina(BuildStamina(player))) break;
                if ((plant.m_needCultivatedGround && !Cultivated(at)) || !Free(plant, at)) continue;
                player.PlacePiece(piece, at, rot, false, false);
                player.ConsumeResources(piece.m_resources, 0);
                player.UseStamina(BuildStamina(player));
                placed++;
            }
            player.Message(MessageHud.MessageType.TopLeft, "Planted: " + (placed + 1));
        }
    }
}

namespace SteadyFrame.SceneStreaming
{
    /// <summary>Unloads the objects of the zones away from the player, a few each frame, to keep frames steady.</summary>
    public static class ZoneUnload
    {
        public static readonly List<ZNetView> Removed = new List<ZNetView>();

        /// <summary>Gathers the loaded objects outside the player's active area.</summary>
        public static void Collect()
        {
            Removed.Clear();
            var player = Player.m_localPlayer;
            if (player == null) return;
            var here = ZoneSystem.GetZone(player.transform.position);
            foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                if (view.IsValid() && view.GetComponent<Player>() == null && !ZNetScene.InActiveArea(ZoneSystem.GetZone(view.transform.position), here)) Removed.Add(view);
        }

        public class Runner : MonoBehaviour
        {
            void Update()
            {
                Collect();
                foreach (var view in Removed) { view.GetZDO().Created = false; Object.Destroy(view.gameObject); }
                if (Removed.Count > 0) System.Console.WriteLine("SteadyFrame: unloaded " + string.Join(", ", Removed.Select(v => v.name.Replace("(Clone)", "") + " at " + v.transform.position)));
            }
        }
    }
}
