/*
 * Builds and runs the wagon's intake. One Container under the wagon is shared by two box
 * colliders, one per side, which forward hover and use to it. The boxes' placement comes from a
 * config line parsed into a BoxShape, or from the automatic default. The container's contents can
 * also be read and written straight from a ZDO's item bytes. Harmony hooks on ordinary chests add
 * a hover hint and turn alt-use into a routed RPC to the server about that chest's intake-target
 * flag, with any reply shown as a centre-screen message.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace TordaVik
{
    // The wagon's intake: one shared container, reached through a box on
    // each side of the wagon, plus the chest-side "intake target" toggle.
    internal static class Intake
    {
        // Slots wide and tall.
        internal const int Width = 4;
        internal const int Height = 2;
        internal const string RpcTarget = "TordaVik_IntakeTarget";
        internal const string RpcTargetResp = "TordaVik_IntakeTargetResp";

        // Builds the shared container and both boxes on the wagon, once.
        internal static void AddTo(GameObject wagon, ZNetView view)
        {
            // An existing child named intake means the wagon is already built, so repeat calls
            // change nothing.
            if (wagon.transform.Find("intake") != null) return;
            GameObject chest = Prefabs.FindPrefab("piece_chest_wood");
            Container chestCore = chest != null ? chest.GetComponent<Container>() : null;
            int layer = LayerMask.NameToLayer("piece");
            WagonDrive.WheelGeo geo = WagonDrive.WheelGeo.Current;
            // The wheel radius, clamped to 0.4–1.2 m, sets the container's height; it is 0.9 m
            // when no wheel split was found.
            float radius = WheelSplit.Found.HasValue
                ? Mathf.Clamp(WheelSplit.Found.Value.Radius, 0.4f, 1.2f) : 0.9f;
            // Midpoint between the axles, e.g. axles at 1.2 and -0.8 give 0.2.
            float mid = (geo.FrontZ + geo.RearZ) * 0.5f;

            GameObject coreGo = new GameObject("intake") { layer = layer };
            coreGo.transform.SetParent(wagon.transform, false);
            coreGo.transform.localPosition = new Vector3(0.6f, radius, mid);
            Container core = coreGo.AddComponent<Container>();
            core.m_name = "Varcis Intake";
            core.m_width = Width;
            core.m_height = Height;
            core.m_privacy = Container.PrivacySetting.Public;
            core.m_checkGuardStone = true;
            core.m_autoDestroyEmpty = false;
            // Ties the container to the wagon's network view. Eligible rejects any container with
            // this override, so the intake can never be chosen as an intake target itself.
            core.m_rootObjectOverride = view;
            if (chestCore != null)
            {
                // Borrows the wood chest's inventory background and open/close effects only when
                // that prefab was found.
                core.m_bkg = chestCore.m_bkg;
                core.m_openEffects = chestCore.m_openEffects;
                core.m_closeEffects = chestCore.m_closeEffects;
            }
            core.m_defaultItems = new DropTable();

            Vector3 size = new Vector3(1.64f, 0.79f, 0.75f);
            foreach (float side in new[] { 1f, -1f })
            {
                GameObject box = new GameObject(side > 0f ? "intake_right" : "intake_left");
                box.layer = layer;
                box.transform.SetParent(wagon.transform, false);
                GameObject visual = new GameObject("visual");
                visual.layer = layer;
                visual.transform.SetParent(box.transform, false);
                if (chest != null)
                {
                    Bounds bounds;
                    Transform lid = chestCore != null && chestCore.m_open != null
                        ? chestCore.m_open.transform : null;
                    if (Prefabs.CopyMeshes(chest, visual.transform, out bounds, lid) > 0)
                    {
                        // Shifts the copied meshes so their bounds are centred on the box in X and
                        // Z, with their lowest point at the box origin. The collider below is
                        // likewise raised by half its height so it rests on that origin.
                        visual.transform.localPosition =
                            new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
                        // The mesh bounds replace the default size for the collider and later for
                        // Natural.
                        size = bounds.size;
                    }
                }
                BoxCollider col = box.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, size.y * 0.5f, 0f);
                col.size = size;
                box.AddComponent<IntakeBox>().Core = core;
            }
            // Natural is set only after the meshes are measured, so Describe reports real scaled
            // dimensions from here on.
            Natural = size;
            Apply(wagon.transform, CurrentShape);
            Plugin.Diag("varcis intake: a box on each side of the centre beam, "
                + Describe(CurrentShape)
                + (Cfg.IntakeBoxes.Value.Trim().ToLowerInvariant() == "auto" ? " (auto)" : " (from config)")
                + "; auto would be " + Describe(AutoShape)
                + " (wheels: axles " + geo.FrontZ.ToString("0.00") + " / " + geo.RearZ.ToString("0.00")
                + ", radius " + radius.ToString("0.00") + ")");
        }

        // The configured shape, or the automatic one when it doesn't parse.
        internal static BoxShape CurrentShape
        {
            get
            {
                BoxShape s;
                // Any value that fails to parse, including an empty one, falls back to AutoShape
                // rather than failing.
                if (!TryParse(Cfg.IntakeBoxes.Value, out s)) return AutoShape;
                return s;
            }
        }

        // Where and which way the boxes sit, in the wagon's own frame.
        // X is taken as a magnitude; the sides mirror it.
        internal struct BoxShape
        {
            internal float X;     // metres either side of centre
            internal float Y;     // height above the wagon pivot
            internal float Z;     // along the wagon
            internal float Scale;
            internal float Yaw;   // turn away from square, mirrored per side
        }
        private const float MinScale = 0.2f, MaxScale = 3f;
        internal static readonly BoxShape AutoShape =
            new BoxShape { X = 1f, Y = 1.25f, Z = 0f, Scale = 1.2f, Yaw = 0f };
        internal static bool TryParse(string text, out BoxShape s)
        {
            s = default(BoxShape);
            // Commas count as separators, so "1, 1.25, 0, 1.2" and "1 1.25 0 1.2" both split into
            // the same four numbers.
            string[] p = (text ?? "").Replace(',', ' ')
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Only four or five numbers are accepted; with four, Yaw keeps its zero from the
            // array.
            if (p.Length < 4 || p.Length > 5) return false;
            float[] v = new float[5];
            for (int i = 0; i < p.Length; i++)
                if (!float.TryParse(p[i], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v[i])) return false;
            // X is stored as a magnitude and Scale is clamped, e.g. "-2 1 0 5 10" gives X 2, Y 1,
            // Z 0, Scale 3, Yaw 10.
            s.X = Mathf.Abs(v[0]); s.Y = v[1]; s.Z = v[2];
            s.Scale = Mathf.Clamp(v[3], MinScale, MaxScale);
            s.Yaw = v[4];
            return true;
        }
        internal static string Line(BoxShape s)
        {
            // Uses invariant culture so the written line reads back through TryParse, which parses
            // with the same culture.
            return string.Format(CultureInfo.InvariantCulture,
                "{0:0.0##} {1:0.0##} {2:0.0##} {3:0.0##} {4:0.#}",
                s.X, s.Y, s.Z, s.Scale, s.Yaw);
        }
        internal static string Describe(BoxShape s)
        {
            // The trailing size is the unscaled box's x, z and y times Scale, i.e. width across,
            // depth along and height.
            return "side " + s.X.ToString("0.00")
                + " m, height " + s.Y.ToString("0.00")
                + " m, along " + s.Z.ToString("0.00")
                + " m, scale " + s.Scale.ToString("0.00")
                + ", turn " + s.Yaw.ToString("0") + "° ("
                + (Natural.x * s.Scale).ToString("0.00") + " x "
                + (Natural.z * s.Scale).ToString("0.00") + " x "
                + (Natural.y * s.Scale).ToString("0.00") + " m)";
        }
        internal static void Apply(Transform wagon, BoxShape s)
        {
            foreach (float side in new[] { 1f, -1f })
            {
                Transform b = wagon.Find(side > 0f ? "intake_right" : "intake_left");
                // Wagons without these children are skipped.
                if (b == null) continue;
                // The right box sits at +X and the left at -X. The left box's turn is negated, so
                // yaw 10 gives 100° on the right and -100° on the left, a mirror pair.
                b.localPosition = new Vector3(side * s.X, s.Y, s.Z);
                b.localRotation = Quaternion.Euler(0f, side * (90f + s.Yaw), 0f);
                b.localScale = Vector3.one * s.Scale;
            }
        }
        // The prefab's boxes and every live wagon's.
        internal static void ApplyEverywhere(BoxShape s)
        {
            // The prefab is updated too, so wagons spawned later already carry the new shape.
            if (Prefabs.Wagon != null) Apply(Prefabs.Wagon.transform, s);
            foreach (VarcisWagon w in VarcisWagon.All)
                if (w != null) Apply(w.transform, s);
        }

        // Natural size of one box (the copied chest's mesh bounds, set in
        // AddTo); the default stands in until then.
        internal static Vector3 Natural = new Vector3(1.64f, 0.79f, 0.75f);

        internal static bool HasItems(ZDO wagon)
        {
            byte[] raw = wagon == null ? null : wagon.GetByteArray(ZDOVars.s_items);
            // Fewer than 12 bytes counts as no items without a load. If the load throws, the
            // result is true, so callers treat an unreadable inventory as holding items.
            if (raw == null || raw.Length < 12) return false;
            try { return LoadInv(wagon, Width, Height).NrOfItems() > 0; }
            catch { return true; }  // unclear beats deleting anything
        }
        internal static Inventory LoadInv(ZDO z, int w, int h)
        {
            // A detached inventory sized by the caller; with no stored bytes it stays empty.
            Inventory inv = new Inventory("lv_intake", null, w, h);
            byte[] raw = z.GetByteArray(ZDOVars.s_items);
            if (raw != null && raw.Length > 0) inv.Load(new ZPackage(raw));
            return inv;
        }
        internal static void SaveInv(ZDO z, Inventory inv)
        {
            ZPackage pkg = new ZPackage();
            // Overwrites the ZDO's whole item blob with the serialized inventory.
            inv.Save(pkg);
            z.Set(ZDOVars.s_items, pkg.GetArray());
        }

        // Only plain, built, non-private chests in the pocket band; no
        // tombstones, carts or third-party drawers.
        internal static bool Eligible(Container c)
        {
            if (c == null || !Cfg.IntakeOn.Value || !K.InPocketBand(c.transform.position)) return false;
            // The exact type match rejects Container subclasses. A root override marks a container
            // belonging to another object, such as this wagon's own intake.
            if (c.GetType() != typeof(Container) || c.m_rootObjectOverride != null) return false;
            if (c.GetComponent<Piece>() == null || c.m_privacy == Container.PrivacySetting.Private) return false;
            if (c.GetComponent<TombStone>() != null || c.GetComponent<Vagon>() != null) return false;
            return !IntakeMover.IsDrawerObject(c.gameObject);
        }

        private static ZDO Zdo(Container c)
        {
            ZNetView view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return null;
            return view.GetZDO();
        }

        public static void HoverPostfix(Container __instance, ref string __result)
        {
            try
            {
                // Failures are swallowed so the chest's normal hover text still shows.
                if (!Eligible(__instance)) return;
                ZDO z = Zdo(__instance);
                if (z == null) return;
                // The flag is read from the chest's ZDO, so the hint reflects whatever value that
                // ZDO holds.
                bool target = z.GetBool("lv_intake_target", false);
                __result += target
                    ? "\n<color=#9fd3ff>Intake target</color>  [<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Clear"
                    : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Set as intake target";
                // Localize expands the $ tokens in the appended key hints.
                __result = Localization.instance.Localize(__result);
            }
            catch { }
        }

        // Alt-use on an eligible chest toggles it as intake target on the server.
        public static bool InteractPrefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Returning true lets the game's own Interact run, so plain use, hold, other players
            // and ineligible chests behave as usual.
            if (!alt || hold) return true;
            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer || !Eligible(__instance)) return true;
            ZDO z = Zdo(__instance);
            if (z == null) return true;
            // Without ward access, the press is consumed (result true, original skipped) and
            // nothing is sent.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
            {
                __result = true;
                return false;
            }
            // Sends the chest's ZDO id to the server. Returning false keeps the chest from
            // opening.
            ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, RpcTarget, z.m_uid);
            __result = true;
            return false;
        }

        internal static void RPC_TargetResp(long sender, string msg)
        {
            // Shows the server's message centre screen; nothing happens when there is no local
            // player.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg);
        }
    }

    // One of the wagon's two intake boxes; both forward to the shared container.
    public class IntakeBox : MonoBehaviour, Hoverable, Interactable
    {
        public Container Core;
        public string GetHoverText()
        {
            return Core == null ? "" : Core.GetHoverText();
        }
        public string GetHoverName()
        {
            return Core == null ? "Varcis Intake" : Core.GetHoverName();
        }
        public float GetHoverOffset()
        {
            return 0.6f;
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (Core == null) return false;
            // Move the shared container to the box being used.
            Core.transform.position = transform.position;
            return Core.Interact(user, hold, alt);
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items can't be used on a box; returning false leaves the use unhandled.
            return false;
        }
    }
}
