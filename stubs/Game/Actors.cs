// Stand-in for the game's characters, creatures and their parts (global namespace): fields hold
// what the mod sets; moves and AI are plain so the mod's patches see real calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public struct HitData
{
    public enum HitType { Undefined, Tree = 20, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart }
    public struct DamageTypes { public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire; public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire; }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public HitType m_hitType;
    public short m_toolTier;
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_canSwim = true;
    public float m_speed = 4f, m_walkSpeed = 2f, m_runSpeed = 7f, m_turnSpeed = 300f, m_runTurnSpeed = 300f;
    public float Health = 100f;
    protected Vector3 m_moveDir, m_lookDir, m_currentVel;
    protected bool m_run;
    public ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); lock (s_characters) s_characters.Add(this); }
    protected virtual void OnDestroy() { lock (s_characters) s_characters.Remove(this); }
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    /// <summary>
    /// The transition time is ignored in this stub, so the look direction switches at once, while
    /// the game's character eases toward it over that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir;
    public void SetRun(bool run) => m_run = run;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public Vector3 GetVelocity() => GetComponent<Rigidbody>() is Rigidbody rb && rb ? rb.linearVelocity : m_currentVel;
    /// <summary>Turns toward the look direction at its turn speed and walks along the move direction at its speed.</summary>
    protected virtual void FixedUpdate()
    {
        if (m_lookDir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(m_lookDir), m_turnSpeed * Time.deltaTime);
        m_currentVel = m_moveDir * (m_run ? m_runSpeed : m_speed);
        transform.position += m_currentVel * Time.deltaTime;
    }
    /// <summary>
    /// Fixed radius and height in this stub; the game's character reads both from its capsule
    /// collider.
    /// </summary>
    public float GetRadius() => 0.5f;
    public float GetHeight() => 1.8f;
    public bool InInterior() => transform.position.y > 3000f;
    public bool IsDead() => Health <= 0f;
    /// <summary>
    /// Fixed answers in this stub: always on the ground, never swimming or teleporting, unlike the
    /// game's character, which works these out from its physics and state.
    /// </summary>
    public bool IsOnGround() => true;
    public bool IsSwimming() => false;
    public bool IsTeleporting() => false;
    public virtual bool IsAttached() => false;
    public void Damage(HitData hit) { if (m_nview == null || m_nview.IsOwner()) ApplyDamage(hit, true, true); }
    /// <summary>
    /// Both flags are ignored here and the full damage sum comes off Health, while the game's
    /// character first applies its resistances and then shows damage text and effects.
    /// </summary>
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects) => Health -= hit.m_damage.GetTotalDamage();
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData RightItem;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => RightItem;
    /// <summary>Uses an item: the base game equips or consumes it; here that is recorded.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) => Used.Add(item);
    public readonly List<ItemDrop.ItemData> Used = new List<ItemDrop.ItemData>();
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Transform m_eye;
    public long PlayerID = 1;
    public string Name = "Player";
    public float Stamina = 100f;
    public bool PlaceMode, Attached, NoCost;
    public Piece Selected;
    public IDoodadController Doodad;
    public IDoodadController GetDoodadController() => Doodad;
    /// <summary>Gets off whatever the player controls.</summary>
    public void StopDoodadControl() { if (Doodad is Sadle saddle) saddle.User = 0; Doodad = null; }
    public readonly List<string> Messages = new List<string>();
    public readonly Dictionary<Skills.SkillType, float> Skill = new Dictionary<Skills.SkillType, float>();
    protected override void Awake() { base.Awake(); lock (s_players) s_players.Add(this); if (m_localPlayer == null) m_localPlayer = this; }
    protected override void OnDestroy() { base.OnDestroy(); lock (s_players) s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() { lock (s_players) return new List<Player>(s_players); }
    public long GetPlayerID() => PlayerID;
    public string GetPlayerName() => Name;
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { Messages.Add(msg); System.Console.WriteLine("[" + type + "] " + msg); }
    public Piece GetSelectedPiece() => Selected;
    public bool InPlaceMode() => PlaceMode;
    public override bool IsAttached() => Attached;
    public bool NoCostCheat() => NoCost;
    public bool HaveStamina(float amount = 0f) => Stamina >= amount;
    public void UseStamina(float v) => Stamina -= v;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => Skill[skill] = (Skill.TryGetValue(skill, out var s) ? s : 0f) + value;
    /// <summary>True when the inventory holds every resource the piece needs.</summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (NoCost || piece.m_resources == null) return true;
        return piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }
    /// <summary>
    /// Quality level and item quality are ignored here, so each requirement costs its base m_amount
    /// times the multiplier.
    /// </summary>
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements) if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier);
    }
    public bool CheckCanRemovePiece(Piece piece) => piece.m_canBeRemoved;
    /// <summary>
    /// The move here is immediate and always succeeds, whatever distantTeleport says, while the
    /// game's player fades out and waits for the target area to load on a distant teleport.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) { transform.position = pos; transform.rotation = rot; return true; }
    public GameObject m_placementGhost;
    public enum PlacementStatus { Valid, Invalid, WrongBiome = 8, NeedCultivated, NeedDirt }
    public PlacementStatus m_placementStatus;
    /// <summary>Moves the ghost of the selected piece to where the build ray hits and says whether the ground there suits it.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (Selected == null) { if (m_placementGhost) Object.Destroy(m_placementGhost); m_placementGhost = null; return; }
        if (m_placementGhost == null || m_placementGhost.name != Selected.name) { if (m_placementGhost) Object.Destroy(m_placementGhost); ZNetView.m_forceDisableInit = true; m_placementGhost = Object.Instantiate(Selected.gameObject); ZNetView.m_forceDisableInit = false; m_placementGhost.name = Selected.name; }
        if (!PieceRayTest(out var point, out _, out _, out var ground, out _, false)) { m_placementGhost.SetActive(false); m_placementStatus = PlacementStatus.Invalid; return; }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        var piece = m_placementGhost.GetComponent<Piece>();
        m_placementStatus = piece.m_cultivatedGroundOnly && !ground.IsCultivated(point) ? PlacementStatus.NeedCultivated
            : piece.m_onlyInBiome != Heightmap.Biome.None && (ground.GetBiome(point) & piece.m_onlyInBiome) == 0 ? PlacementStatus.WrongBiome : PlacementStatus.Valid;
    }
    public Vector3 LookPoint;
    /// <summary>What the build ray hits: the host's look point, on the ground.</summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = LookPoint; normal = Vector3.up; piece = null; heightmap = Heightmap.FindHeightmap(point); waterSurface = null;
        return true;
    }
    /// <summary>Places the selected piece where the ghost is, when the status allows it.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid || m_placementGhost == null) return false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        var go = Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        go.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, PlayerID);
        if (!NoCost && piece.m_resources != null) ConsumeResources(piece.m_resources, 0);
        Placed = go;
        return true;
    }
    public GameObject Placed;
    /// <summary>Builds a piece at a point, as a placement does.</summary>
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool useItem)
    {
        var go = Object.Instantiate(piece.gameObject, pos, rot);
        go.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, PlayerID);
    }
    public void UpdatePlacement(bool takeInput, float dt) { UpdatePlacementGhost(false); if (takeInput && Selected != null) TryPlacePiece(Selected); }
}

public class BaseAI : MonoBehaviour
{
    public float m_randomMoveRange = 20f;
    public bool m_avoidFire, m_afraidOfFire;
    protected Character m_character;
    protected virtual void Awake() { m_character = GetComponent<Character>(); }
    public static bool IsEnemy(Character a, Character b) => a != b && (a is Player) != (b is Player) && !(a.GetComponent<Tameable>() && b is Player) && !(b.GetComponent<Tameable>() && a is Player);
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);
    public void StopMoving() { if (m_character) m_character.SetMoveDir(Vector3.zero); }
    public bool MoveTowards(Vector3 dir, bool run) { if (m_character) { m_character.SetMoveDir(dir.normalized); m_character.SetRun(run); } return true; }
}

public class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public GameObject Follow;
    public bool UpdateAI(float dt) { if (Follow) MoveTowards(Follow.transform.position - transform.position, false); return true; }
    void FixedUpdate() => UpdateAI(Time.deltaTime);
    public void SetFollowTarget(GameObject go) => Follow = go;
}

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public bool m_commandable, m_startsTamed, m_dropSaddleOnDeath = true;
    public List<string> m_randomStartingName = new List<string>();
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public float Fed;
    public bool IsHungry() => Time.time > Fed;
    public string GetHoverText() => Localization.instance.Localize(GetComponent<Character>()?.m_name ?? name);
    public string GetHoverName() => GetComponent<Character>()?.m_name ?? name;
    /// <summary>
    /// Always false in this stub, while the game's tameable lets the user pet it or command it.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { Fed = Time.time + 60f; return true; }
}

public interface IDoodadController { }

public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public Character m_character;
    public long User;
    public bool HaveValidUser() => User != 0;
    public bool Interact(Humanoid character, bool repeat, bool alternativeMode) { if (repeat) return false; User = (character as Player)?.GetPlayerID() ?? 0; if (character is Player p) p.Doodad = this; return true; }
    public void RPC_RemoveSaddle(long sender, Vector3 userPoint) => Object.Destroy(gameObject);
    public string GetHoverText() => Localization.instance.Localize("Saddle\n[<color=yellow><b>$KEY_Use</b></color>] Ride\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Remove saddle");
    public string GetHoverName() => "Saddle";
    int m_speed;
    /// <summary>The rider's keys: Forward walks, Left and Right turn; the rider sits on the saddle.</summary>
    public bool UpdateRiding(float dt)
    {
        if (!HaveValidUser()) return false;
        bool forward = ZInput.GetButton("Forward");
        m_speed = forward ? 1 : 0;
        float turn = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        m_character.SetLookDir(Quaternion.Euler(0f, turn * 45f, 0f) * m_character.transform.forward);
        m_character.SetMoveDir(forward ? m_character.transform.forward : Vector3.zero);
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetDoodadController() == this) Player.m_localPlayer.transform.SetPositionAndRotation(transform.position, transform.rotation);
        return true;
    }
}

public class Chair : MonoBehaviour, Interactable
{
    public string m_name = "Chair";
    public bool Interact(Humanoid human, bool hold, bool alt) { if (hold) return false; if (human is Player p) { p.Attached = true; p.transform.position = m_attachPoint != null ? m_attachPoint.position : transform.position; } return true; }
    public bool m_inShip;
    public float m_useDistance = 2f;
    public Vector3 m_detachOffset;
    public string m_attachAnimation = "";
    public Transform m_attachPoint;
}

public class Procreation : MonoBehaviour { }
public class CharacterDrop : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class Sign : MonoBehaviour { public TMPro.TMP_Text m_textWidget; }

public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_maxDistance = 6f, m_distance = 4f;
    /// <summary>How far behind the player's head the camera stands, pulled in front of what is in the way.</summary>
    public float Behind;
    static readonly int BlockMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
    void Awake() { instance = this; }
    void LateUpdate() => UpdateCamera(Time.deltaTime);
    /// <summary>The camera stays within its maximum distance, and in front of what stands behind the player.</summary>
    void UpdateCamera(float dt)
    {
        m_distance = Mathf.Min(m_distance, m_maxDistance);
        var p = Player.m_localPlayer;
        if (p == null) return;
        RayTestPoint(p.transform.position + Vector3.up * p.GetHeight(), Vector3.zero, -p.transform.forward, m_distance, out Behind);
    }
    /// <summary>How far the camera may back off from the point before something is in the way.</summary>
    bool RayTestPoint(Vector3 point, Vector3 offset, Vector3 dir, float maxDist, out float distance)
    {
        distance = maxDist;
        if (!Physics.SphereCast(point + offset, 0.2f, dir, out var hit, maxDist, BlockMask)) return false;
        distance = hit.distance;
        return true;
    }
    bool RayTestPoint(Vector3 point, Vector3 dir, float maxDist, out Vector3 hitPoint)
    {
        hitPoint = point + dir * maxDist;
        if (!Physics.Raycast(point, dir, out var hit, maxDist, BlockMask)) return false;
        hitPoint = hit.point;
        return true;
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1 }
    public class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public Sprite m_icon; public bool m_save, Shown; }
    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>(), m_playerPins = new List<PinData>();
    void Awake() { instance = this; }
    void Update() { UpdatePlayerPins(Time.deltaTime); UpdatePins(); }
    /// <summary>
    /// In this stub isChecked, ownerID and author are ignored and the pin gets no icon.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var p = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save }; m_pins.Add(p); return p;
    }
    public void RemovePin(PinData pin) => m_pins.Remove(pin);
    /// <summary>A pin at each player's position.</summary>
    void UpdatePlayerPins(float dt)
    {
        var players = Player.GetAllPlayers();
        while (m_playerPins.Count < players.Count) m_playerPins.Add(new PinData { m_type = PinType.Player });
        while (m_playerPins.Count > players.Count) m_playerPins.RemoveAt(m_playerPins.Count - 1);
        for (int i = 0; i < players.Count; i++) { m_playerPins[i].m_name = players[i].GetPlayerName(); m_playerPins[i].m_pos = players[i].transform.position; }
    }
    /// <summary>Draws the pins that lie where the map shows.</summary>
    void UpdatePins() { foreach (var p in m_pins.Concat(m_playerPins)) p.Shown = IsPointVisible(p.m_pos, null); }
    /// <summary>
    /// Every point counts as visible in this stub, while the game's map checks the point against
    /// the area the map currently shows.
    /// </summary>
    bool IsPointVisible(Vector3 p, UnityEngine.UI.RawImage map) => true;
}

namespace Splatform { public struct PlatformUserID { } }
