// Stand-ins for the other mods TordaVik works with (a seasonal-farming mod, a farming worker mod,
// a dungeon-map mod, a frame-steadying mod): only the types and members TordaVik looks up by
// name, doing the plain work their callers need. The host loads this assembly only when asked,
// and Install registers them in the stand-in Chainloader as BepInEx would.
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
        public static readonly string[] Guids = { "Norger.Vedr", "com.sorterworks.greydwarfsorter", "treextr.pathofvalheiman", "ru.ivest.steadyframe" };

        public static void Install()
        {
            foreach (var guid in Guids) Chainloader.PluginInfos[guid] = new PluginInfo();
            new Harmony("stand-in.pathofvalheiman").Patch(AccessTools.Method(typeof(Minimap), "Update"), postfix: new HarmonyMethod(typeof(PassiveTree.CraftDungeonMap.Minimap_Update), "Postfix"));
            new GameObject("SteadyFrame").AddComponent<SteadyFrame.SceneStreaming.ZoneUnload.Runner>();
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
