/*
 * Builds the physical and visual shell of a caravan interior from values stored on a networked
 * ZDO. A structure is either a two-room pocket or a single room with optional doors, an exit door
 * and a west corridor. Awake reads sizes and door states and records a shape string, then Build
 * creates colliders, snap points and the exit door, adding visuals and signs only off a dedicated
 * server. Update polls the ZDO once a second: a changed shape destroys every child and rebuilds,
 * while a changed label only rewrites the sign text. MapRooms lazily publishes Room objects,
 * cached until the next rebuild, and RoomSign makes the lettered boards.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace TordaVik
{
    // Attached to both the pocket prefab and the plain-room prefab, and each behaves differently.
    // The interior is visual, the solids carry the physics colliders.
    public class PocketShell : MonoBehaviour
    {
        /// <summary>
        /// Awake returns early when this is missing or invalid, leaving the defaults below and
        /// never adding the instance to All.
        /// </summary>
        internal ZNetView View;
        /// <summary>
        /// Corridor stays 0 for pockets; ReadLayout only reads it for single rooms.
        /// </summary>
        internal float RoomSize = 24f, WallHeight = 4f, Doorway = 4f, Corridor;
        internal int Pid;
        // Door states per side: 0 closed, 1 open, 2 door.
        internal int RoomId, East, West, North, South;
        /// <summary>
        /// Offsets along x of the north and south doorways; WallX clamps them so the opening stays
        /// inside its wall.
        /// </summary>
        internal float NorthX, SouthX;
        /// <summary>
        /// Single is chosen by prefab hash in Awake; Side is only ever true for single rooms.
        /// </summary>
        internal bool Single, Side;
        /// <summary>
        /// Time.time of the next poll in Update.
        /// </summary>
        private float _next;
        /// <summary>
        /// Last shape string built from the ZDO, compared on every poll to decide on a rebuild.
        /// </summary>
        private string _shape;
        /// <summary>
        /// Cache for MapRooms, cleared on rebuild because its objects are destroyed with the other
        /// children.
        /// </summary>
        private Room[] _mapRooms;
        /// <summary>
        /// _solids carries every BoxCollider added by Box; _ceilingObj is created lazily by
        /// AddCeiling and reset by Build.
        /// </summary>
        private GameObject _solids, _ceilingObj;

        // The name written on the signs.
        internal string Label = "";
        /// <summary>
        /// Text components of the signs, kept so a renamed structure can update them in place.
        /// </summary>
        private readonly List<TMP_Text> _signs = new List<TMP_Text>();
        /// <summary>
        /// Ceiling descriptions gathered during one build and written as a single log line by
        /// LogCeiling.
        /// </summary>
        private readonly List<string> _ceilingLog = new List<string>();

        /// <summary>
        /// Registry of live structures: added at the end of a valid Awake, removed in OnDestroy.
        /// </summary>
        internal static readonly List<PocketShell> All = new List<PocketShell>();

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            if (View == null || !View.IsValid()) return;
            ZDO zdo = View.GetZDO();

            // A structure whose prefab is the room prefab is a single room; every other prefab
            // builds as a pocket.
            Single = zdo.GetPrefab() == Prefabs.RoomHash;
            Pid = zdo.GetInt("lv_pid", 0);
            RoomId = zdo.GetInt("lv_room", 0);
            // The stored size is rounded to whole metres first, e.g. 23.6 becomes 24, then passed
            // to the room or pocket size helper.
            RoomSize = Single ? RoomLayout.EvenSize(Mathf.RoundToInt(zdo.GetFloat("lv_rs", 24f))) : Layout.EvenRoomSize(Mathf.RoundToInt(zdo.GetFloat("lv_rs", 24f)));
            // The taller of the stored height and the configured room height wins, clamped to
            // 2..16: stored 4 with config 6 gives 6, config 20 gives 16.
            WallHeight = Mathf.Clamp(Mathf.Max(zdo.GetFloat("lv_wh", 4f), Cfg.RoomHeight.Value), 2f, 16f);
            // The doorway is kept at least 2 m wide and at least 2 m narrower than the room, so a
            // 24 m room allows 2..22 m.
            Doorway = Mathf.Clamp(zdo.GetFloat("lv_dw", 4f), 2f, RoomSize - 2f);
            ReadLayout(zdo);

            // The shape is taken from the same raw keys Update reads later, so the first poll
            // matches unless the ZDO changed.
            _shape = Shape(zdo, Single);
            Build();
            // Only structures that finished building are registered.
            All.Add(this);
        }

        // The layout comes off the ZDO.
        private void ReadLayout(ZDO zdo)
        {
            // Side rooms exist only for the room prefab.
            Side = Single && zdo.GetBool("lv_side", false);
            East = Mathf.Clamp(zdo.GetInt("lv_east", 0), 0, 2);
            // A plain room defaults to a west doorway (2) and a side room to a closed west wall
            // (0); pockets never have a west door.
            West = Single ? Mathf.Clamp(zdo.GetInt("lv_west", Side ? 0 : 2), 0, 2) : 0;
            // North accepts only 2; any other value, including 1, counts as closed.
            North = zdo.GetInt("lv_north", 0) == 2 ? 2 : 0;
            NorthX = zdo.GetFloat("lv_northx", 0f);
            // A south door is honoured only in side rooms.
            South = Side && zdo.GetInt("lv_south", 0) == 2 ? 2 : 0;
            SouthX = zdo.GetFloat("lv_southx", 0f);
            // Negative corridor lengths become 0, which means no corridor.
            Corridor = Single ? Mathf.Max(0f, zdo.GetFloat("lv_corr", 0f)) : 0f;
            Label = zdo.GetString("lv_wname", "");
        }

        /// <summary>
        /// The raw values are joined with "|", and floats are written to two decimals so changes
        /// under about 0.005 do not trigger a rebuild. West defaults to -1 here, so an absent key
        /// differs from an explicit 0. Size, height, doorway and label are not part of the string,
        /// so changing them alone never rebuilds.
        /// </summary>
        private static string Shape(ZDO z, bool single) => z.GetInt("lv_east", 0) + "|" + z.GetInt("lv_west", -1) + "|" + z.GetInt("lv_north", 0) + "|" + z.GetFloat("lv_northx", 0f).ToString("0.00") + "|" + z.GetInt("lv_south", 0) + "|" + z.GetFloat("lv_southx", 0f).ToString("0.00") + "|" + (single ? z.GetFloat("lv_corr", 0f).ToString("0.00") : "");

        private void OnDestroy() => All.Remove(this);

        // The layout and the name can change after the structure is built, so they are checked here once a second.
        private void Update()
        {
            // The poll also stops entirely once the view becomes invalid.
            if (Time.time < _next || View == null || !View.IsValid()) return;
            _next = Time.time + 1f;
            ZDO z = View.GetZDO();

            string label = z.GetString("lv_wname", "");
            string shape = Shape(z, Single);
            if (shape != _shape)
            {
                Plugin.Diag((Single ? "room " + RoomId : "pocket") + " of caravan " + Pid + " reshaped: " + shape);
                // Only the door, corridor and label keys are re-read; size, height and doorway
                // width keep their Awake values.
                _shape = shape; ReadLayout(z);
                // Children are deactivated before Destroy because Destroy takes effect at the end
                // of the frame, and the old colliders would otherwise overlap the ones rebuilt
                // below. The loop runs backwards over visuals, solids, ceiling, snap points, exit
                // door and map rooms.
                for (int c = transform.childCount - 1; c >= 0; c--) { GameObject go = transform.GetChild(c).gameObject; go.SetActive(false); Destroy(go); }
                _signs.Clear(); _mapRooms = null;
                // Label was already refreshed by ReadLayout, so the rebuilt signs carry the new
                // name and the label check is skipped.
                Build(); return;
            }
            if (label != Label)
            {
                Label = label;
                // Entries can be null once their objects are destroyed, so those are skipped.
                foreach (TMP_Text t in _signs) if (t != null) t.text = SignText;
            }
        }

        /// <summary>
        /// An empty label falls back to a default per prefab kind.
        /// </summary>
        private string SignText => !string.IsNullOrEmpty(Label) ? Label : (Single ? "Caravan room" : "Varcis");

        // Is a point anywhere inside this structure, including the corridor.
        internal bool Inside(Vector3 worldPos, float margin)
        {
            // The test runs in the structure's local space, so rotation and position need no
            // special handling.
            Vector3 c = transform.InverseTransformPoint(worldPos);
            if (c.y < -margin || c.y > WallHeight + margin) return false;
            // A pocket spans two rooms along x: with RoomSize 24 and margin 0 that is x in [-24,
            // 24] and z in [-12, 12].
            if (!Single) return Mathf.Abs(c.x) <= RoomSize + margin && Mathf.Abs(c.z) <= RoomSize * 0.5f + margin;
            float h = RoomSize * 0.5f;
            if (Mathf.Abs(c.z) <= h + margin && Mathf.Abs(c.x) <= h + margin) return true;
            // The corridor extends west past the 0.5 m wall: with half 12 and a 6 m corridor it
            // reaches x = -18.5, within the doorway's width in z.
            return Corridor > 0.01f && c.x < 0f && c.x >= -h - 0.5f - Corridor - margin && Mathf.Abs(c.z) <= Doorway * 0.5f + margin;
        }

        // The map rooms this structure publishes, with a RoomConnection at each doorway.
        internal Room[] MapRooms()
        {
            // Built once per shape; a rebuild nulls the cache.
            if (_mapRooms != null) return _mapRooms;
            // The holder is inactive before any Room is added, so every Room and RoomConnection
            // below sits in an inactive hierarchy.
            GameObject holder = new GameObject("lv_maprooms"); holder.SetActive(false); holder.transform.SetParent(transform, false);
            // T is the same 0.5 m wall thickness the builders use, so doors land mid-wall.
            float sz = RoomSize, full = WallHeight, T = 0.5f, dw = Doorway, half = sz * 0.5f;
            List<Room> list = new List<Room>();
            Room Make(string name, Vector3 center, float sx, float sz2)
            {
                GameObject go = new GameObject(name); go.transform.SetParent(holder.transform, false);
                go.transform.localPosition = center;
                Room r = go.AddComponent<Room>();
                // Sizes are rounded to whole metres with a floor of 1, so a 3.6 m wall height
                // becomes 4 and a sub-metre size becomes 1.
                r.m_size = new Vector3Int(Mathf.Max(1, Mathf.RoundToInt(sx)), Mathf.Max(1, Mathf.RoundToInt(full)), Mathf.Max(1, Mathf.RoundToInt(sz2)));
                r.m_entrance = false;
                list.Add(r); return r;
            }
            void Door(Room r, Vector3 local)
            {
                GameObject go = new GameObject("door"); go.transform.SetParent(r.transform, false);
                // The point is converted from structure space to world space, so callers pass
                // structure-local positions even though the door is parented to a room.
                go.transform.position = transform.TransformPoint(local);
                go.AddComponent<RoomConnection>();
            }
            if (!Single)
            {
                Room a = Make("A", new Vector3(-half, full / 2f, 0f), sz, sz);
                Room b = Make("B", new Vector3(half, full / 2f, 0f), sz, sz);
                // Both rooms get a connection at the origin, the middle doorway, which is how A
                // and B link.
                Door(a, Vector3.zero); Door(b, Vector3.zero);
                Door(a, Layout.ExitDoorLocal(sz));
                // East value 1 (open) and 2 (door) both publish a doorway at the centre of the
                // east wall.
                if (East != 0) Door(b, new Vector3(sz + T / 2f, 0f, 0f));
                // The north door belongs to A when it lies west of the middle wall, otherwise to
                // B.
                if (North == 2) Door(NorthX < 0f ? a : b, new Vector3(NorthX, 0f, half + T / 2f));
                return _mapRooms = list.ToArray();
            }
            Room r2 = Make("room", new Vector3(0f, full / 2f, 0f), sz, sz);
            if (West != 0) Door(r2, new Vector3(-half - T / 2f, 0f, 0f));
            if (East != 0) Door(r2, new Vector3(half + T / 2f, 0f, 0f));
            if (North == 2) Door(r2, new Vector3(NorthX, 0f, half + T / 2f));
            if (South == 2) Door(r2, new Vector3(SouthX, 0f, -half - T / 2f));
            // Every single room publishes its exit door, whatever its other doors.
            Door(r2, RoomLayout.ExitDoorLocal(sz, Side));
            if (Corridor > 0.01f)
            {
                // Example: half 12 gives west = -12.5 and, with a 6 m corridor, far = -18.5, so
                // the corridor room is centred at -15.5 and is Corridor by Doorway in size.
                float west = -half - T;
                float far = west - Corridor;
                Room c = Make("corridor", new Vector3((far + west) / 2f, full / 2f, 0f), Corridor, dw);
                // One door at each end of the corridor.
                Door(c, new Vector3(far, 0f, 0f));
                Door(c, new Vector3(west, 0f, 0f));
            }
            return _mapRooms = list.ToArray();
        }

        // Full wall height without a ceiling, lower when the canvas vault sits on top.
        internal float SideHeight => !Cfg.Ceiling.Value ? WallHeight : Mathf.Clamp(WallHeight * 0.5f, 2.5f, 4f);
        internal Vector3 ArriveWorld => transform.TransformPoint(Single ? RoomLayout.ArriveLocal(RoomSize, Side) : Layout.ArriveLocal(RoomSize));
        /// <summary>
        /// Pockets face local +x; single rooms face forward, or backward for side rooms.
        /// </summary>
        internal Quaternion ArriveRotation => Quaternion.LookRotation(Single ? (Side ? -transform.forward : transform.forward) : transform.right);

        // ---- solids (colliders and snap points) ----

        private void Box(Vector3 center, Vector3 size)
        {
            // Every solid lands on the one _solids object, which Build puts on the piece layer.
            BoxCollider col = _solids.AddComponent<BoxCollider>();
            col.center = center; col.size = size;
        }

        private static int CeilingLayer()
        {
            // Falls back to the "vehicle" layer when "Default_small" does not exist.
            int l = LayerMask.NameToLayer("Default_small");
            return l >= 0 ? l : LayerMask.NameToLayer("vehicle");
        }

        // One box collider for the ceiling above a floor area.
        private void AddCeiling(string what, Vector3 floorCentre, float sizeX, float sizeZ)
        {
            // One ceiling object per build holds all ceiling boxes; Build resets the reference so
            // a rebuild makes a fresh one.
            if (_ceilingObj == null)
            {
                _ceilingObj = new GameObject("ceiling");
                _ceilingObj.layer = CeilingLayer();
                _ceilingObj.transform.SetParent(transform, false);
            }
            BoxCollider col = _ceilingObj.AddComponent<BoxCollider>();
            // The box is 0.3 m thick and centred 0.15 m above the wall height, so its underside
            // sits exactly at WallHeight.
            col.center = new Vector3(floorCentre.x, WallHeight + 0.15f, floorCentre.z);
            col.size = new Vector3(sizeX, 0.3f, sizeZ);
            col.isTrigger = false;
            _ceilingLog.Add(what + " " + sizeX.ToString("0.#") + " x " + sizeZ.ToString("0.#") + " m");
        }

        // Logged once per rebuild.
        private void LogCeiling()
        {
            // Nothing is logged when no ceiling was added in this build.
            if (_ceilingLog.Count == 0 || _ceilingObj == null) return;
            Plugin.Info("ceiling collider: " + (Single ? "room " + RoomId : "pocket") + " of caravan " + Pid + ", underside at y " + WallHeight.ToString("0.#") + " m above the floor: " + string.Join(", ", _ceilingLog) + "; BoxCollider on layer " + LayerMask.LayerToName(_ceilingObj.layer) + ", tag " + _ceilingObj.tag + ", not a trigger");
            _ceilingLog.Clear();
        }

        // A wall running along the z axis, one piece or two with a doorway between them.
        private void WallZ(float x, float half, float height, bool door, Transform vis, Material mat, bool collide)
        {
            float T = 0.5f, dw = Doorway;
            if (!door)
            {
                // Colliders take the full wall height while visuals stop at SideHeight, so the
                // canvas vault above is not walkable through.
                if (collide) Box(new Vector3(x, height / 2f, 0f), new Vector3(T, height, 2f * half));
                if (vis) Shapes.Box(vis, "wall", new Vector3(x, SideHeight / 2f, 0f), new Vector3(T, SideHeight, 2f * half), mat);
                return;
            }
            // Example: half 12.5 and a 4 m doorway give two 10.5 m pieces centred at z = ±7.25.
            float seg = half - dw / 2f;
            // When the doorway is as wide as the wall, the wall is left out entirely.
            if (seg <= 0.01f) return;
            foreach (float s in new float[] { 1, -1 })
            {
                Vector3 p = new Vector3(x, height / 2f, s * (dw / 2f + seg / 2f));
                if (collide) Box(p, new Vector3(T, height, seg));
                if (vis) Shapes.Box(vis, "wall_door", new Vector3(x, SideHeight / 2f, p.z), new Vector3(T, SideHeight, seg), mat);
            }
        }

        // A wall running along the x axis, one piece with an optional doorway.
        private void WallX(float z, float half, float height, bool door, float doorX, Transform vis, Material mat)
        {
            // Unlike WallZ, this wall always collides; vis only controls whether a visual piece is
            // drawn.
            float T = 0.5f;
            void Seg(float a, float b)
            {
                // Pieces thinner than 0.01 m are dropped, so a doorway pushed to one end leaves a
                // single piece.
                if (b - a <= 0.01f) return;
                Box(new Vector3((a + b) / 2f, height / 2f, z), new Vector3(b - a, height, T));
                if (vis) Shapes.Box(vis, "wall_x", new Vector3((a + b) / 2f, SideHeight / 2f, z), new Vector3(b - a, SideHeight, T), mat);
            }
            float dw = Doorway;
            if (!door) { Seg(-half, half); return; }
            // Keeps the doorway inside the wall: half 12.5 and a 4 m doorway limit doorX to
            // [-10.5, 10.5].
            doorX = Mathf.Clamp(doorX, -half + dw / 2f, half - dw / 2f);
            Seg(-half, doorX - dw / 2f);
            Seg(doorX + dw / 2f, half);
        }

        private void Build()
        {
            int pieceLayer = LayerMask.NameToLayer("piece");
            // Visuals are built when no network instance exists yet or when this is not a
            // dedicated server.
            bool visuals = !ZNet.instance || !ZNet.instance.IsDedicated();
            _solids = new GameObject("solids"); _solids.layer = pieceLayer;
            _solids.transform.SetParent(transform, false);
            // The ceiling log and object are reset here so a rebuild starts from nothing.
            _ceilingLog.Clear();
            _ceilingObj = null;
            if (Single) BuildRoom(pieceLayer, visuals);
            else BuildPocket(pieceLayer, visuals);
        }

        // Snap points on a 2 m grid over the floor, tagged "snappoint" and named "_snappoint".
        private void SnapGrid(float x0, float x1, float z0, float z1)
        {
            // Bounds are inclusive with a small tolerance for float drift: -12..12 gives 13 points
            // per axis, 169 in all.
            for (float px = x0; px <= x1 + 0.01f; px += 2f)
                for (float pz = z0; pz <= z1 + 0.01f; pz += 2f)
                {
                    GameObject snap = new GameObject("_snappoint") { tag = "snappoint" };
                    // Snap points hang directly off the structure, not off _solids.
                    snap.transform.SetParent(transform, false);
                    snap.transform.localPosition = new Vector3(px, 0f, pz);
                }
        }

        // The exit door: a collider and the ExitDoor component, with its flap on clients.
        private void AddExitDoor(int pieceLayer, Vector3 local, Quaternion rot, bool visuals)
        {
            GameObject g = new GameObject("ExitDoor"); g.layer = pieceLayer;
            g.transform.SetParent(transform, false);
            g.transform.localPosition = local; g.transform.localRotation = rot;
            BoxCollider col = g.AddComponent<BoxCollider>();
            // The 0.3 m deep box is offset 0.15 m along local x so it sits wholly in front of the
            // door origin; it is 2.2 m tall and 1.6 m wide.
            col.center = new Vector3(0.15f, 1.1f, 0f);
            col.size = new Vector3(0.3f, 2.2f, 1.6f);
            g.AddComponent<ExitDoor>();

            if (!visuals) return;
            // The flap is visual only, so servers skip it.
            ExitFlap.Build(g.transform);
        }

        // ---- pocket prefab: two rooms along x with a doorway in the wall between them ----

        private void BuildPocket(int pieceLayer, bool visuals)
        {
            float L = RoomSize, H = WallHeight, T = 0.5f, F = 3f, dw = Doorway;
            float sh = SideHeight;

            // Depth of the pocket in z including both side walls.
            float street = L + 2f * T;

            Transform vis = null;
            if (visuals) { GameObject v = new GameObject("visuals"); v.transform.SetParent(transform, false); vis = v.transform; }
            Material floor = visuals ? Shapes.Wood("wood_floor", new Vector2(street / 2f, sh / 2f)) : null;

            // Floor, one box covering both rooms, with its top at the floor level.
            Box(new Vector3(0f, -F / 2f, 0f), new Vector3(2f * L + 2f * T, F, street));
            // A single ceiling box spans both rooms and both end walls.
            if (Cfg.RealCeiling.Value) AddCeiling("rooms A+B", Vector3.zero, 2f * L + 2f * T, street);

            // The far gable.
            Box(new Vector3(-L - T / 2f, H / 2f, 0f), new Vector3(T, H, street));

            Material doorMat = visuals ? Shapes.Wood("wood_floor", new Vector2(L + T, sh / 2f)) : null;

            // The north wall, with a doorway when there is a north door.
            WallX(L / 2f + T / 2f, L + T, H, North == 2, NorthX, North == 2 ? vis : null, doorMat);

            // The south wall and the east end.
            Box(new Vector3(0f, H / 2f, -L / 2f - T / 2f), new Vector3(2f * L + 2f * T, H, T));
            // East 1 leaves the end open, 2 cuts a doorway and 0 closes it.
            if (East != 1) WallZ(L + T / 2f, street / 2f, H, East == 2, vis, floor, true);

            // The middle wall, two pieces either side of the doorway.
            float wallSeg = (L - dw) / 2f;
            if (wallSeg > 0.01f)
            {
                // These middle pieces use SideHeight, not full height, so they match the visible
                // partition.
                Box(new Vector3(0f, sh / 2f, dw / 2f + wallSeg / 2f), new Vector3(T, sh, wallSeg));
                Box(new Vector3(0f, sh / 2f, -dw / 2f - wallSeg / 2f), new Vector3(T, sh, wallSeg));
            }

            // The grid covers both rooms: x over [-L, L], z over half a room each way.
            SnapGrid(-L, L, -L / 2f, L / 2f);

            AddExitDoor(pieceLayer, Layout.ExitDoorLocal(L), Quaternion.identity, visuals);
            LogCeiling();
            if (!visuals) return;

            // The pocket passes its full room size as halfLen, so the interior spans both rooms.
            BuildInterior(vis, L, H, T, dw, wallSeg, true, North != 2, true);
            // A sign on each side of the middle wall beside the doorway.
            float y = Mathf.Min(dw / 2f + 0.3f + 0.9f, L / 2f - 0.9f);
            Sign(vis, new Vector3(T / 2f, 2.1f, y), Vector3.right);
            Sign(vis, new Vector3(-T / 2f, 2.1f, y), Vector3.left);
        }

        // ---- plain room prefab: one room with optional doors and a corridor ----

        private void BuildRoom(int pieceLayer, bool visuals)
        {
            float L = RoomSize, H = WallHeight, T = 0.5f, F = 3f, dw = Doorway;
            float half = L / 2f;
            float sh = SideHeight;

            float spanX = L + 2f * T;

            Transform vis = null;
            if (visuals) { GameObject v = new GameObject("visuals"); v.transform.SetParent(transform, false); vis = v.transform; }
            Material floor = visuals ? Shapes.Wood("wood_floor", new Vector2(spanX / 2f, sh / 2f)) : null;
            // Same material as the floor; walls take this one through WallX.
            Material wallPart = visuals ? Shapes.Wood("wood_floor", new Vector2(spanX / 2f, sh / 2f)) : null;

            // Floor, with its top at the floor level.
            Box(new Vector3(0f, -F / 2f, 0f), new Vector3(spanX, F, spanX));
            if (Cfg.RealCeiling.Value) AddCeiling("room", Vector3.zero, spanX, spanX);

            // Walls, each with a doorway when its door is set.
            WallX(half + T / 2f, spanX / 2f, H, North == 2, NorthX, North == 2 ? vis : null, wallPart);
            WallX(-half - T / 2f, spanX / 2f, H, South == 2, SouthX, South == 2 ? vis : null, wallPart);
            // Same rule as the east wall: 1 open, 2 doorway, 0 closed.
            if (West != 1) WallZ(-half - T / 2f, spanX / 2f, H, West == 2, vis, floor, true);
            if (East != 1) WallZ(half + T / 2f, spanX / 2f, H, East == 2, vis, floor, true);

            // Corridor out of the west end: a floor and a wall on each side.
            float west = -half - T;
            // Centre of the corridor along x, outside the west wall's outer face.
            float cx = (west - Corridor + west) / 2f;
            if (Corridor > 0.01f)
            {
                // The floor is the doorway width plus both corridor walls; the far end has no
                // wall.
                Box(new Vector3(cx, -F / 2f, 0f), new Vector3(Corridor, F, dw + 2f * T));
                if (Cfg.RealCeiling.Value) AddCeiling("corridor", new Vector3(cx, 0f, 0f), Corridor, dw + 2f * T);
                Box(new Vector3(cx, H / 2f, dw / 2f + T / 2f), new Vector3(Corridor, H, T));
                Box(new Vector3(cx, H / 2f, -dw / 2f - T / 2f), new Vector3(Corridor, H, T));
            }

            SnapGrid(-half, half, -half, half);

            // The exit door turns +90 degrees in side rooms and -90 otherwise, matching its helper
            // position.
            AddExitDoor(pieceLayer, RoomLayout.ExitDoorLocal(L, Side), Quaternion.Euler(0f, Side ? 90f : -90f, 0f), visuals);
            LogCeiling();
            if (!visuals) return;

            // A negative seg and pocket false skip the middle wall and the west wall, which WallZ
            // already drew.
            BuildInterior(vis, half, H, T, dw, -1f, false, North != 2, South != 2);

            // Corridor floor, walls and, with the ceiling on, a canvas vault.
            if (Corridor > 0.01f)
            {
                Shapes.Box(vis, "corridor_floor", new Vector3(cx, -0.1f, 0f), new Vector3(Corridor, 0.2f, dw + 2f * T), Shapes.Wood("wood_floor", new Vector2(Corridor / 2f, (dw + 2f * T) / 2f)));
                Material fence = Shapes.Wood("wood_floor", new Vector2(Corridor / 2f, sh / 2f));
                Shapes.Box(vis, "corridor_n", new Vector3(cx, sh / 2f, dw / 2f + T / 2f), new Vector3(Corridor, sh, T), fence);
                Shapes.Box(vis, "corridor_s", new Vector3(cx, sh / 2f, -dw / 2f - T / 2f), new Vector3(Corridor, sh, T), fence);
                if (Cfg.Ceiling.Value)
                {
                    // The corridor vault rises between 1 and 2.5 m above the side walls.
                    float wHalf = dw / 2f + T, wRise = Mathf.Clamp(H - sh, 1f, 2.5f);
                    GameObject roof = Shapes.MeshObject(vis, "corridor_canvas", Shapes.Vault(Corridor, wHalf, sh, wRise, 24), Shapes.Canvas(new Vector2(0.25f, 0.25f)), Cfg.InteriorLight.Value);
                    roof.transform.localPosition = new Vector3(cx, 0f, 0f);
                }
            }

            // A sign on each side of the wall beside the way in.
            float y = dw / 2f + 0.3f + 0.9f;
            if (Side)
            {
                if (South == 2)
                {
                    // The sign is offset beside the south doorway: half 12, SouthX 10 and a 4 m
                    // doorway give 13.2, beyond 11.1, so it flips to 6.8.
                    float ds = Mathf.Clamp(SouthX, -half + dw / 2f, half - dw / 2f) + y;
                    if (ds > half - 0.9f) ds -= 2f * y;
                    // Two boards back to back, one on each face of the south wall.
                    Sign(vis, new Vector3(ds, 2.1f, -half), Vector3.forward);
                    Sign(vis, new Vector3(ds, 2.1f, -half - T), Vector3.back);
                }
            }
            else
            {
                float ry = Mathf.Min(y, half - 0.9f);
                // The west wall carries one board facing in and one facing out.
                Sign(vis, new Vector3(-half, 2.1f, ry), Vector3.right);
                Sign(vis, new Vector3(-half - T, 2.1f, ry), Vector3.left);
            }
        }

        // The visible interior: floor, walls, rails and, with the ceiling on, a canvas vault with end caps, hoops every 4 m and optional glow.
        private void BuildInterior(Transform vis, float halfLen, float H, float T, float D, float seg, bool pocket, bool drawN, bool drawS)
        {
            float sz = RoomSize;
            float sh = SideHeight;
            // spanX covers the given half length plus both end walls; spanZ covers the room depth
            // plus both side walls.
            float spanX = 2f * halfLen + 2f * T, spanZ = sz + 2f * T;
            Shapes.Box(vis, "floor", new Vector3(0f, -0.1f, 0f), new Vector3(spanX, 0.2f, spanZ), Shapes.Wood("wood_floor", new Vector2(spanX / 2f, spanZ / 2f)));
            Material along = Shapes.Wood("wood_floor", new Vector2(spanX / 2f, sh / 2f));
            Material across = Shapes.Wood("wood_floor", new Vector2(spanZ / 2f, sh / 2f));
            if (drawN) Shapes.Box(vis, "wall_n", new Vector3(0f, sh / 2f, sz / 2f + T / 2f), new Vector3(spanX, sh, T), along);
            if (drawS) Shapes.Box(vis, "wall_s", new Vector3(0f, sh / 2f, -sz / 2f - T / 2f), new Vector3(spanX, sh, T), along);
            if (pocket)
            {
                Shapes.Box(vis, "wall_w", new Vector3(-halfLen - T / 2f, sh / 2f, 0f), new Vector3(T, sh, spanZ), across);
                // Only pockets with room beside the doorway draw the middle partition.
                if (seg > 0.01f)
                {
                    Material part = Shapes.Wood("wood_floor", new Vector2(seg / 2f, sh / 2f));
                    Shapes.Box(vis, "wall_mid_n", new Vector3(0f, sh / 2f, D / 2f + seg / 2f), new Vector3(T, sh, seg), part);
                    Shapes.Box(vis, "wall_mid_s", new Vector3(0f, sh / 2f, -D / 2f - seg / 2f), new Vector3(T, sh, seg), part);
                }
            }

            // Rails along the tops of the side walls.
            Material post = Shapes.Wood("wood_pole2", new Vector2(spanX / 2f, 1f));
            Shapes.Box(vis, "rail_n", new Vector3(0f, sh + 0.1f, sz / 2f + T / 2f), new Vector3(spanX, 0.3f, T + 0.2f), post);
            Shapes.Box(vis, "rail_s", new Vector3(0f, sh + 0.1f, -sz / 2f - T / 2f), new Vector3(spanX, 0.3f, T + 0.2f), post);

            // No canvas when the ceiling is off.
            if (!Cfg.Ceiling.Value) return;

            // The vault rises at least 1 m: height 4 and side height 2.5 give 1.5.
            float halfW = sz / 2f + T, rise = Mathf.Max(1f, H - sh);
            bool glow = Cfg.InteriorLight.Value;
            Shapes.MeshObject(vis, "canvas", Shapes.Vault(spanX, halfW, sh, rise, 24), Shapes.Canvas(new Vector2(0.25f, 0.25f)), glow);
            // Both end caps share one mesh and one material.
            Mesh caps = Shapes.EndCap(halfW, sh, rise, 24);
            Material capCloth = Shapes.Canvas(new Vector2(0.25f, 0.25f));
            Shapes.MeshObject(vis, "canvas_w", caps, capCloth, glow).transform.localPosition = new Vector3(-halfLen - T, 0f, 0f);
            Shapes.MeshObject(vis, "canvas_e", caps, capCloth, glow).transform.localPosition = new Vector3(halfLen + T, 0f, 0f);

            Mesh hoop = Shapes.Hoop(halfW - 0.08f, sh, rise - 0.08f, 0.35f, 24);
            Material hoopMat = Shapes.Wood("wood_pole2", new Vector2(1f, 1f));
            // Hoops every 4 m from the west end, pulled 0.2 m inside at both ends: halfLen 12
            // gives 7 hoops from -11.8 to 11.8.
            for (float hx = -halfLen; hx <= halfLen + 0.01f; hx += 4f)
                Shapes.MeshObject(vis, "hoop", hoop, hoopMat, false).transform.localPosition = new Vector3(Mathf.Clamp(hx, -halfLen + 0.2f, halfLen - 0.2f), 0f, 0f);

            if (!glow) return;
            CanvasGlow cg = vis.gameObject.AddComponent<CanvasGlow>();
            // Lights hang just over halfway up the vault.
            float space = sh + rise * 0.55f;
            // Pockets get four lights, two per room across z; a single room gets two on its centre
            // line.
            foreach (float ex in (pocket ? new[] { -halfLen * 0.5f, halfLen * 0.5f } : new[] { 0f }))
                foreach (float ez in new[] { -sz * 0.2f, sz * 0.2f })
                    cg.Add(vis, new Vector3(ex, space, ez), sz * 1.1f);
        }

        // ---- signs ----

        private void Sign(Transform vis, Vector3 local, Vector3 face)
        {
            try
            {
                // A failing sign is logged and swallowed so the rest of the build still completes.
                TMP_Text t = RoomSign.Make(vis, local, face, SignText);
                if (t != null) _signs.Add(t);
            }
            catch (System.Exception e) { Plugin.Diag("room sign failed: " + e.Message); }
        }
    }

    // A wooden board with lettering, using the vanilla sign's font where it can be found.
    internal static class RoomSign
    {
        /// <summary>
        /// Board size and thickness in metres; Height is the mounting height the callers also use.
        /// </summary>
        internal const float Width = 1.8f, BoardHeight = 0.6f, Height = 2.1f, Thick = 0.06f;
        private static bool _tried;
        private static TMP_FontAsset _font;
        private static Material _fontMat;
        private static Color _color = Color.white;

        private static void Init()
        {
            // The lookup runs once per session, even when the vanilla sign was not found.
            if (_tried) return;
            _tried = true;
            GameObject p = Prefabs.FindPrefab("sign");
            Sign s = p != null ? p.GetComponent<Sign>() : null;
            if (s != null && s.m_textWidget != null)
            {
                _font = s.m_textWidget.font;
                _fontMat = s.m_textWidget.fontSharedMaterial;
                _color = s.m_textWidget.color;
            }
            // Without the vanilla font, text stays on the TextMeshPro default and the colour stays
            // white.
            if (_font == null) Plugin.Warn("room signs: the vanilla sign's lettering wasn't found; boards use the default font");
        }

        internal static TMP_Text Make(Transform parent, Vector3 local, Vector3 face, string text)
        {
            Init();
            // A face mostly along z gets a board wide along x, otherwise a board wide along z.
            Vector3 board = Mathf.Abs(face.z) > Mathf.Abs(face.x)
                ? new Vector3(Width, BoardHeight, Thick) : new Vector3(Thick, BoardHeight, Width);
            Shapes.Box(parent, "sign_board", local + face * 0.04f, board, Shapes.Wood("wood_pole2", new Vector2(1f, 0.4f)));

            GameObject g = new GameObject("sign_text");
            g.transform.SetParent(parent, false);
            // Text sits 0.08 m out, in front of the 0.06 m board centred at 0.04, so it is not
            // hidden inside the wood.
            g.transform.localPosition = local + face * 0.08f;
            // Pointing the text forward against the face makes it readable from the side the face
            // vector points to.
            g.transform.localRotation = Quaternion.LookRotation(-face, Vector3.up);
            TextMeshPro t = g.AddComponent<TextMeshPro>();
            if (_font != null) t.font = _font;
            if (_fontMat != null) t.fontSharedMaterial = _fontMat;
            t.color = _color;
            t.rectTransform.sizeDelta = new Vector2(1.65f, 0.5f);
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = true;
            // Auto-sizing between 0.4 and 3.2 fits the name into a 1.65 by 0.5 m box, wrapping
            // long names.
            t.enableAutoSizing = true;
            t.fontSizeMin = 0.4f; t.fontSizeMax = 3.2f;
            t.overflowMode = TextOverflowModes.Overflow;
            t.text = text;
            return t;
        }
    }
}
