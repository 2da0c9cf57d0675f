// Stand-in for the game's own world classes (global namespace): plain holders of the fields the
// mod reads and sets, with the methods its patches hook doing the simplest honest work.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Gives the world classes fixed or simple answers. Input is a set of held button names, zones are
/// 64-unit squares, and ground is flat at one height with ocean beyond an island radius. A
/// cultivator operation marks a 3×3 grid of metre cells as cultivated.
/// </summary>
public static class Utils
{
    public static string GetPrefabName(GameObject go) { var n = go.name; int i = n.IndexOf('('); return (i >= 0 ? n.Substring(0, i) : n).Trim(); }
}

public class Localization
{
    public static Localization instance = new Localization();
    /// <summary>
    /// Returns the text unchanged, whereas the game's replaces $-tokens with strings in the chosen
    /// language.
    /// </summary>
    public string Localize(string text) => text;
}

public static class ZInput
{
    public static readonly HashSet<string> Held = new HashSet<string>();
    public static bool GetButton(string name) => Held.Contains(name);
    /// <summary>
    /// This is true on every frame the name is held, not only on the frame it is first pressed as
    /// in the game.
    /// </summary>
    public static bool GetButtonDown(string name) => Held.Contains(name);
    public static float GetJoyLeftStickY() => 0f;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class Hud { public static bool InRadial() => false; public static bool IsPieceSelectionVisible() => false; }
public static class Menu { public static bool IsVisible() => false; }
public static class InventoryGui { public static bool IsVisible() => false; }
public class Chat : Terminal { public static Chat instance; public bool HasFocus() => false; }
public class Console : Terminal { public static Console instance; public static bool IsVisible() => false; }

public interface TextReceiver { string GetText(); void SetText(string text); }
public class TextInput
{
    public static TextInput instance = new TextInput();
    public TextReceiver Pending;
    /// <summary>
    /// topic and charLimit are ignored and no input dialog is shown; the receiver is only kept in
    /// Pending.
    /// </summary>
    public void RequestText(TextReceiver receiver, string topic, int charLimit) => Pending = receiver;
}

public class Skills
{
    public enum SkillType { None = 0, Crafting = 107 }
}

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args; public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public class ConsoleCommand
    {
        public string Command, Description; public ConsoleEvent Action;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, Func<List<string>> optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command; Description = description; Action = action; commands[command] = this;
        }
    }
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static readonly List<string> Output = new List<string>();
    public static void InitTerminal() { }
    public void AddString(string text) { Output.Add(text); System.Console.WriteLine(text); }
    /// <summary>Runs a typed line; false when no command has its first word.</summary>
    public bool TryRunCommand(string line)
    {
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || !commands.TryGetValue(args[0], out var c)) return false;
        c.Action(new ConsoleEventArgs { Args = args, Context = this });
        return true;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public string m_StartLocation = "StartTemple";
    public PlayerProfile Profile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() => Profile;
    void Awake() { instance = this; }
    void Start() { }
}

public class PlayerProfile
{
    public Vector3? Bed;
    public bool HaveCustomSpawnPoint() => Bed.HasValue;
    public Vector3 GetCustomSpawnPoint() => Bed ?? Vector3.zero;
}

public class ZoneSystem : MonoBehaviour
{
    public bool LocationsGenerated = true;
    public static ZoneSystem instance;
    public const float ZoneSize = 64f;
    public static int ActiveArea = 2;
    public float m_waterLevel = 30f;
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();
    void Awake() { instance = this; }
    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt((p.x + ZoneSize / 2) / ZoneSize), Mathf.FloorToInt((p.z + ZoneSize / 2) / ZoneSize));
    public static Vector3 GetZonePos(Vector2s z) => new Vector3(z.x * ZoneSize, 0f, z.y * ZoneSize);
    /// <summary>Zones kept loaded this frame beside the player's own.</summary>
    public readonly HashSet<Vector2s> Poked = new HashSet<Vector2s>();
    public bool PokeLocalZone(Vector2s zone) => Poked.Add(zone);
    /// <summary>
    /// This is fixed at true for any zone, so nothing ever waits for a zone to load.
    /// </summary>
    public bool IsZoneLoaded(Vector2s z) => true;
    public bool IsZoneReadyForType(Vector2s z, ZDO.ObjectType type) => true;
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    public bool GetGlobalKey(string key) => m_globalKeys.Contains(key);
    public bool GetLocationIcon(string name, out Vector3 pos) { pos = Vector3.zero; return name == Game.instance?.m_StartLocation; }
}

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }
public struct LocationInstance { public Vector3 m_position; }

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>An island of flat land: the areas' biomes inside IslandRadius, deep ocean beyond it.</summary>
    public float GroundHeight = 32f, OceanFloor = -60f, IslandRadius = 1500f;
    public readonly List<(Vector3 center, float radius, Heightmap.Biome biome)> Areas = new List<(Vector3, float, Heightmap.Biome)>();
    public float GetHeight(float x, float z) => GetBiome(x, z) == Heightmap.Biome.Ocean ? OceanFloor : GroundHeight;
    public Heightmap.Biome GetBiome(Vector3 p)
    {
        foreach (var a in Areas) if ((a.center - p).magnitude <= a.radius) return a.biome;
        return new Vector2(p.x, p.z).magnitude > IslandRadius ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
    }
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => GetBiome(new Vector3(x, 0, z));
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public static readonly HashSet<Vector2i> Cultivated = new HashSet<Vector2i>();
    public static Biome FindBiome(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Biome.Meadows;
    static Heightmap s_ground;
    /// <summary>The ground under a point: one heightmap for the whole flat world.</summary>
    public static Heightmap FindHeightmap(Vector3 point) => s_ground != null ? s_ground : s_ground = new GameObject("Heightmap").AddComponent<Heightmap>();
    public Biome GetBiome(Vector3 point, float oceanLevel = 30f, bool waterAlwaysOcean = false) => FindBiome(point);
    public bool IsCultivated(Vector3 worldPos) => Cultivated.Contains(new Vector2i(Mathf.FloorToInt(worldPos.x), Mathf.FloorToInt(worldPos.z)));
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;
    public string Forced = "";
    /// <summary>The wind, a share of a full gale.</summary>
    public float Wind = 0.5f;
    public float GetWindIntensity() => Wind;
    void Awake() { instance = this; }
    public void SetForceEnvironment(string env) => Forced = env ?? "";
}

public class Cover
{
    /// <summary>How much is overhead: open sky unless a collider lies right above the point.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float startOffset = 0.5f)
    {
        underRoof = IsUnderRoof(startPos);
        coverPercentage = underRoof ? 1f : 0f;
    }
    public static bool IsUnderRoof(Vector3 startPos) => Physics.Raycast(startPos + Vector3.up * 0.5f, Vector3.up, 30f);
}

public class StaticPhysics : MonoBehaviour
{
    /// <summary>Once awake, the object drops to its fall height, and its ZDO keeps where it landed.</summary>
    void Start()
    {
        var p = transform.position;
        float fall = GetFallHeight();
        if (p.y <= fall) return;
        transform.position = new Vector3(p.x, fall, p.z);
        GetComponent<ZNetView>()?.GetZDO()?.SetPosition(transform.position);
    }
    public float GetFallHeight() => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : 0f;
}

public class TerrainOp : MonoBehaviour
{
    public static readonly List<Vector3> Done = new List<Vector3>();
    // A placement ghost's copy does nothing.
    void Awake() { if (ZNetView.m_forceDisableInit) return; TerrainComp.DoOperation(transform.position); Object.Destroy(gameObject); }
}

/// <summary>The stand-in's one terrain operation, the cultivator's: the ground within a metre turns cultivated.</summary>
public class TerrainComp : MonoBehaviour
{
    public static void DoOperation(Vector3 pos)
    {
        TerrainOp.Done.Add(pos);
        for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++) Heightmap.Cultivated.Add(new Vector2i(Mathf.FloorToInt(pos.x) + x, Mathf.FloorToInt(pos.z) + z));
    }
}

public class PrivateArea : MonoBehaviour
{
    /// <summary>
    /// This is fixed at true, so every point counts as accessible, whereas the game's checks the
    /// wards covering it.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public class LODGroup : Component
{
    LOD[] _lods = new LOD[0];
    public LOD[] GetLODs() => _lods;
    public int lodCount => _lods.Length;
    public void SetLODs(LOD[] lods) => _lods = lods;
    public bool enabled = true;
    public void RecalculateBounds() { }
}
public struct LOD { public float screenRelativeTransitionHeight; public Renderer[] renderers; public LOD(float h, Renderer[] r) { screenRelativeTransitionHeight = h; renderers = r; } }
