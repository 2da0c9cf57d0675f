using System.Globalization;
using UnityEngine;

namespace TordaVik
{
    internal static class K
    {
        internal const float PocketY = 2000f;

        // A position is pocket-band when it lies between these heights, so an
        // exact-Y test is not needed.
        internal const float BandLow = 1940f;
        internal const float BandHigh = 2950f;

        // --- persistence keys ---
        internal const string Pid = "lv_pid";                     // pocket owner (GUID hex)
        internal const string PocketPos = "lv_ppos";              // "x;y;z" pocket position
        internal const string Arrive = "lv_arrive";               // "x;y;z" offset from door
        internal const string Name = "lv_name";                   // instance nickname
        internal const string Stuff = "lv_stuff";                 // StuffDoor wiring
        internal const string Pieces = "lv_pieces";               // multipiece door offsets
        internal const string Lox = "lv_lox";                     // wagon LOX marker (mark box)
        internal const string LoxSerial = "lv_loxserial";         // wagon serial
        internal const string RoomId = "lv_room";                 // room GUID (hex) — identity seed
        internal const string Linked = "lv_linked";               // paired instance key ("scene|gid|zdoid")
        internal const string Train = "lv_train";                 // train wagon serial
        internal const string Large = "lv_large";                 // large-gate variant
        internal const string EastMode = "lv_east";               // "open" | "fixed" | "none"
        internal const string Corridor = "lv_corr";               // arrival corridor length (m)
        internal const string Side = "lv_side"; // side doorway (third open)
        internal const string WestMode = "lv_west";
        internal const string NorthMode = "lv_north";             // "open" | "fixed" | "none"
        internal const string NorthX = "lv_northx";               // north door tile (world x)
        internal const string SouthMode = "lv_south";             // "open" | "fixed" | "none"
        internal const string SouthX = "lv_southx";               // south door tile (world x)
        internal const string LoxWagon = "lv_loxwagon";           // wagon LOX description
        internal const string Packed = "lv_packed";               // crate is packed
        internal const string CrateSerial = "lv_crate";           // crate serial
        internal const string PackData = "lv_packdata";           // held stand() text
        internal const string PackedBy = "lv_packedby";           // packer steam id (theft-safe)
        internal const string PackedByName = "lv_packedbyname";   // packer name (plaque claim)
        internal const string Holder = "lv_holder";               // broker grip roomId ("" or hex)
        internal const string IntakeTarget = "lv_intake_target"; // host MarkIntake target room
        internal const string PackIntake = "lv_packintake";       // packed into arrive's mouth
        internal const string RoomSize = "lv_rs";                 // wood room: interior span (8–32, even)
        internal const string WallH = "lv_wh";                    // wood room: wall height (2.5–8)
        internal const string Doorway = "lv_dw";                  // wood room: "wide" | "tall"
        internal const string Wagon = "lv_wagon";                 // train wagon serial (on the car)
        internal const string WagonName = "lv_wname";             // wagon nickname (serial suffix)
        internal const string WagonPos = "lv_wpos";               // wagon position
        internal const string EntryKey = "TordaVik.entry";

        internal static bool InPocketBand(Vector3 p)
        {
            // Both bounds are exclusive; PocketY sits inside, with 60 below it and 950 above.
            return p.y > BandLow && p.y < BandHigh;
        }

        // --- formatting (CultureInfo.InvariantCulture) ---

        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static string V(Vector3 v)
        {
            // Whole units with parentheses and commas, meant for display; TryDeser does not read
            // this form.
            return string.Format(Inv, "({0:0}, {1:0}, {2:0})", v.x, v.y, v.z);
        }

        internal static string Ser(Vector3 v)
        {
            // Invariant culture keeps '.' as the decimal point, so text written under a
            // comma-decimal locale still parses.
            return string.Format(Inv, "{0};{1};{2}", v.x, v.y, v.z);
        }

        internal static bool TryDeser(string s, out Vector3 v)
        {
            // v is left at zero whenever false is returned.
            v = Vector3.zero;
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }

            string[] parts = s.Split(';');
            if (parts.Length != 3)
            {
                return false;
            }

            float x, y, z;
            if (!float.TryParse(parts[0], NumberStyles.Float, Inv, out x))
            {
                return false;
            }

            if (!float.TryParse(parts[1], NumberStyles.Float, Inv, out y))
            {
                return false;
            }

            if (!float.TryParse(parts[2], NumberStyles.Float, Inv, out z))
            {
                return false;
            }

            v = new Vector3(x, y, z);
            return true;
        }
    }

    // The wood room's geometry — the interior box, shared by its callers.
    internal static class RoomLayout
    {
        internal static int EvenSize(int s)
        {
            // Clamped to 8..64 and then rounded down to even: 3 gives 8, 33 gives 32, 65 gives 64.
            s = Mathf.Clamp(s, 8, 64);
            return s - (s % 2);
        }

        internal static Vector3 ArriveLocal(float size, bool side = false)
        {
            // 3 in from the wall and 0.6 above the floor; side picks the +z wall over the -z one.
            // Size 16 gives z = -5, or +5 with side.
            return new Vector3(0f, 0.6f, side ? size * 0.5f - 3f : -size * 0.5f + 3f);
        }

        internal static Vector3 ExitDoorLocal(float size, bool side = false)
        {
            return new Vector3(0f, 0f, side ? size * 0.5f - 0.3f : -size * 0.5f + 0.3f);
        }

        /// <summary>
        /// Vertical window is open on both ends, from 30 below to 400 above the center; outside it
        /// nothing counts as inside, whatever x and z are.
        /// </summary>
        internal static bool Contains(Vector3 center, float size, float corridor, Vector3 p, float margin = 2f)
        {
            float dx = p.x - center.x;
            float dz = p.z - center.z;
            // Half-extent of the box plus wall and margin: size 16 with margin 2 gives h = 10.5 on
            // both x and z.
            float h = (size * 0.5f) + 0.5f + margin;
            if (p.y <= center.y - 30f || p.y >= center.y + 400f)
            {
                return false;
            }

            if (Mathf.Abs(dz) <= h && dx <= h && dx >= -h)
            {
                return true;
            }

            // The corridor runs out along negative x from the wall at -(size/2 + 0.5), and is 7 +
            // margin wide either side of center. Size 16, corridor 10, margin 2: dx from -8.5 back
            // to -20.5 and |dz| up to 9. A corridor of 0.01 or less adds nothing.
            return corridor > 0.01f
                && dx < -h + margin
                && dx >= (-size * 0.5f) - 0.5f - corridor - margin
                && Mathf.Abs(dz) <= 7f + margin;
        }
    }


    // The varcis pocket's geometry (its two rooms side by side along x), one definition for every caller.
    internal static class Layout
    {
        internal const float WallThickness = 0.5f;
        internal const float FloorThickness = 3f;

        internal static int EvenRoomSize(int s)
        {
            s = Mathf.Clamp(s, 8, 56);
            return s - (s % 2);
        }

        internal static bool Contains(Vector3 center, float roomSize, Vector3 p, float margin = 2f)
        {
            // x reaches the full roomSize each way but z only half of it, so the crate is twice as
            // long on x. roomSize 16, margin 2: |dx| up to 18.5, |dz| up to 10.5.
            return Mathf.Abs(p.x - center.x) <= (roomSize + 0.5f + margin)
                && Mathf.Abs(p.z - center.z) <= (roomSize * 0.5f + 0.5f + margin)
                && p.y > center.y - 30f && p.y < center.y + 400f;
        }

        internal static Vector3 ArriveLocal(float roomSize)
        {
            // 3 in from the far negative-x wall and 0.6 up: roomSize 16 puts arrival at x = -13,
            // with the exit door at -15.7.
            return new Vector3(-roomSize + 3f, 0.6f, 0f);
        }

        internal static Vector3 ExitDoorLocal(float roomSize)
        {
            return new Vector3(-roomSize + 0.3f, 0f, 0f);
        }
    }
}
