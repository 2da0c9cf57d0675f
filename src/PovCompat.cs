/*
 * Lets a PoV plugin's mass planting work inside pockets by patching its PassiveTree.MassPlant type
 * with Harmony, but only when that plugin is loaded and the soil system is active. Apply finds the
 * methods by name and first transpiles Ground so its layer mask also takes the piece layer while
 * the local player is in a pocket. If that transpile doesn't wrap exactly one GetMask call,
 * nothing else is patched; otherwise it goes on to Cultivated, Sow, Free, Show, Preview and
 * Farming.Room, each in its own try block with its own log line. In the pocket band, the helpers
 * PocketGround, PocketFree and CropWithin answer those checks, using the static buffers _hits and
 * _near. The transpilers leave their swap counts in static fields that Apply reads right after
 * each Patch call. The _inSow flag, set by SowPrefix only when PoV's own Sow will run, lets
 * CountPostfix, CultivatedPrefix and PlacedPostfix tally into _counts until SowFinalizer logs them
 * and clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using TordaVik.Patches;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    // Path of Valheiman's MassPlant plants a whole row of crops at once.
    // Inside a pocket, MassPlant.Ground's layer mask also gets the piece
    // layer, so the row finds the soil tile as ground, and its other checks
    // (cultivated, free spot, sowing, preview, Tight Beds' room) are answered
    // by the pocket checks here.
    //
    // PoV is an optional soft dependency: when it isn't there this file does
    // nothing, and when its internals stop matching (type, method name, or
    // the GetMask call inside Ground not exactly once) it leaves the row
    // alone and says so.
    internal static class PovCompat
    {
        /// <summary>
        /// Set only once the Ground transpile has wrapped exactly one mask; how the later, optional
        /// patches turn out doesn't change it.
        /// </summary>
        internal static bool Applied;
        /// <summary>
        /// Harmony runs Transpiler inside the Patch call, so Apply can read this count right after
        /// patching; each transpiler run resets it to zero.
        /// </summary>
        static int _inserted;

        /// <summary>
        /// Bound with no target, so Cultivated must be static; if it isn't, CreateDelegate throws
        /// and the Show patch block is skipped. CultivatedProxy calls it outside pockets.
        /// </summary>
        static Func<Vector3, bool> _cultivatedOriginal;
        /// <summary>
        /// The exact MethodInfo whose call sites ShowTranspiler replaces; null until the Show block
        /// runs, so nothing matches before then.
        /// </summary>
        static MethodInfo _cultivatedTarget;
        /// <summary>
        /// Calls to Cultivated swapped in Show; Apply reports the Show patch as applied only when
        /// this is above zero, whatever the ground and free counts are.
        /// </summary>
        static int _swapped;

        // The ground and free-spot checks the row's preview uses: in a pocket
        // the same checks as sowing decide them. Outside pockets both proxies
        // call PoV's own check, as before.
        static GroundFn _groundOriginal;
        /// <summary>
        /// Stays null when MassPlant has no Free returning bool; in that case _freeTarget is null
        /// too, so FreeProxy is never swapped in.
        /// </summary>
        static Func<Plant, Vector3, bool> _freeOriginal;
        /// <summary>
        /// Call targets the Show and Preview transpilers compare operands against by reference.
        /// </summary>
        static MethodInfo _groundTarget, _freeTarget;
        /// <summary>
        /// Reset by ShowTranspiler on each run and read by Apply for its log line.
        /// </summary>
        static int _swappedGround, _swappedFree;
        /// <summary>
        /// Ground calls swapped into GroundProxy by PreviewTranspiler.
        /// </summary>
        static int _swappedPreview;

        /// <summary>
        /// Ground is patched before any other method, because everything else is skipped when that
        /// patch fails or doesn't match.
        /// </summary>
        internal static void Apply()
        {
            // PoV is detected by its GUID in BepInEx's loaded plugins; without it nothing is
            // patched and Applied stays false.
            if (!Chainloader.PluginInfos.ContainsKey(Compat.PovGuid))
            {
                Plugin.Info("Path of Valheiman not installed: mass planting on soil not needed");
                return;
            }
            // Nothing is patched when the soil system is off.
            if (!Systems.Soil)
            {
                Plugin.Warn("PoV mass planting on soil: not applied (soil system not applied)");
                return;
            }

            // Ground is looked up by name among declared methods only. A second method with that
            // name sets ground back to null and stops the loop, so an overloaded Ground is treated
            // as not found.
            var t = AccessTools.TypeByName("PassiveTree.MassPlant");
            MethodInfo ground = null;
            if (t != null)
                foreach (var m in AccessTools.GetDeclaredMethods(t))
                    if (m.Name == "Ground")
                    {
                        // With two Ground overloads, the first sets ground and the second resets
                        // it to null here, which then counts as "ambiguous".
                        if (ground != null) { ground = null; break; }
                        ground = m;
                    }
            if (ground == null)
            {
                Plugin.Warn("PoV mass planting on soil: not applied — PassiveTree.MassPlant.Ground not found (or ambiguous) in this PoV version");
                return;
            }

            // A throw from Patch (or from inside the transpiler) ends Apply here, so none of the
            // later patches are tried.
            try { Plugin.Harmony.Patch(ground, transpiler: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(Transpiler)))); }
            catch (Exception e) { Plugin.Warn("PoV mass planting on soil: not applied — " + e.Message); return; }

            // For example, zero or two GetMask calls: only this plugin's transpiler on Ground is
            // removed (Plugin.GUID is the owner), PoV keeps its own mask, and Applied stays false.
            if (_inserted != 1)
            {
                Plugin.Harmony.Unpatch(ground, HarmonyPatchType.Transpiler, Plugin.GUID);
                Plugin.Warn("PoV mass planting on soil: not applied — expected one layer mask in MassPlant.Ground, found " + _inserted + "; left PoV unchanged");
                return;
            }
            // Everything from here on is optional; a failure only logs a warning and doesn't undo
            // Applied.
            Applied = true;

            // Debug log of planting clicks inside pockets.
            var place = AccessTools.Method(typeof(Player), "TryPlacePiece");
            // ClickPrefix is attached as a postfix, so it runs after each TryPlacePiece. It is
            // skipped quietly when Player has no such method.
            if (place != null)
                try { Plugin.Harmony.Patch(place, postfix: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(ClickPrefix)))); }
                catch (Exception e) { Plugin.Warn("pocket planting click log not applied — " + e.Message); }

            // MassPlant.Cultivated: inside a pocket it's answered by the soil
            // tile.
            var cult = AccessTools.Method(t, "Cultivated", new[] { typeof(Vector3) });
            // Only changes the wording of the final "applied" log line.
            bool cultPatched = false;
            if (cult != null)
                try
                {
                    // Inside the pocket band, CultivatedPrefix skips PoV's Cultivated entirely and
                    // answers from the soil tile.
                    Plugin.Harmony.Patch(cult, prefix: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(CultivatedPrefix))));
                    cultPatched = true;
                }
                catch (Exception e) { Plugin.Warn("PoV mass planting: cultivated check not patched — " + e.Message); }

            // Pocket sowing of the row, plus counts of PoV's own checks and
            // placements for the diagnostics.
            MethodInfo sow = AccessTools.GetDeclaredMethods(t).Find(m => m.Name == "Sow");
            // Sow is picked by name alone: the first declared method called Sow.
            if (sow != null)
                try
                {
                    // SowPrefix decides whether pocket sowing replaces PoV's Sow. Harmony runs the
                    // finalizer even when Sow throws, so _inSow is always cleared.
                    Plugin.Harmony.Patch(sow,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(SowPrefix))),
                        finalizer: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(SowFinalizer))));
                    // These postfixes only record results while _inSow is set, i.e. while PoV's
                    // own Sow runs in a pocket. Overloads not returning bool or int are ignored.
                    foreach (string name in new[] { "Free", "Taken", "Affordable" })
                    {
                        // If the Free found here returns bool, it is the same method that gets
                        // FreePrefix below. Harmony still runs postfixes when a prefix skips the
                        // original, so the count then records the pocket answer.
                        var m = AccessTools.GetDeclaredMethods(t).Find(x => x.Name == name && (x.ReturnType == typeof(bool) || x.ReturnType == typeof(int)));
                        if (m != null) Plugin.Harmony.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(CountPostfix))));
                    }
                    // A throw on any Patch in this block skips the rest of the block, but patches
                    // already applied in it stay.
                    var placePiece = AccessTools.Method(typeof(Player), "PlacePiece");
                    if (placePiece != null) Plugin.Harmony.Patch(placePiece, postfix: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(PlacedPostfix))));
                }
                catch (Exception e) { Plugin.Warn("PoV mass planting diagnostics not applied — " + e.Message); }

            // Spacing check: it only takes a plant and a point.
            var free = AccessTools.GetDeclaredMethods(t).Find(x => x.Name == "Free" && x.ReturnType == typeof(bool));
            // Free is the spacing check that takes a plant and a point, so FreePrefix can answer
            // it from those two arguments.
            if (free != null)
                try
                {
                    Plugin.Harmony.Patch(free, prefix: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(FreePrefix))));
                    Plugin.Info("PoV bed spacing in pockets: applied (its free-spot check ignores the soil tile and pocket floor inside pockets)");
                }
                catch (Exception e) { Plugin.Warn("PoV bed spacing in pockets: not applied — " + e.Message); }

            // The row preview (MassPlant.Show): its Cultivated, Ground and Free
            // calls go through proxies that use the pocket checks inside
            // pockets; its exceptions are logged and swallowed.
            var show = AccessTools.GetDeclaredMethods(t).Find(x => x.Name == "Show");
            // Needs Cultivated, because its delegate and target are the ones the Show patch can't
            // do without; ground is known to be non-null at this point.
            if (show != null && cult != null)
                try
                {
                    // The delegates and targets are set before Patch, because ShowTranspiler
                    // compares against the targets while patching and the proxies call the
                    // delegates as soon as the patched Show runs.
                    _cultivatedOriginal = (Func<Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, bool>), cult);
                    _cultivatedTarget = cult;
                    _groundTarget = ground;
                    // GroundFn has Ground's (Vector3, out Vector3) → bool shape; any other
                    // signature throws here and the Show patch is skipped.
                    _groundOriginal = (GroundFn)Delegate.CreateDelegate(typeof(GroundFn), ground);
                    _freeTarget = free;
                    // The else branch keeps _freeTarget null so that no call gets swapped to a
                    // FreeProxy without a delegate behind it.
                    if (free != null) _freeOriginal = (Func<Plant, Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Plant, Vector3, bool>), free);
                    else _freeTarget = null;
                    // The finalizer logs and swallows anything Show throws, including any failure
                    // inside the swapped-in proxies.
                    Plugin.Harmony.Patch(show,
                        transpiler: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(ShowTranspiler))),
                        finalizer: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(ShowFinalizer))));
                    // The swap counts were filled while Patch ran the transpiler, so reading them
                    // here gives this patch's numbers.
                    Plugin.Info("PoV bed preview in pockets: " + (_swapped > 0
                        ? "applied (MassPlant.Show inside pockets: " + _swapped + " cultivated, " + _swappedGround + " ground and " + _swappedFree + " free-spot check(s) answered by Varcis, the same checks its pocket sowing uses)"
                        : "nothing to change in MassPlant.Show"));
                }
                catch (Exception e) { Plugin.Warn("PoV bed preview in pockets: not applied — " + e.Message); }

            // MassPlant.Preview: only its ground check goes through the proxy.
            var preview = AccessTools.GetDeclaredMethods(t).Find(x => x.Name == "Preview" && x.GetParameters().Length == 2);
            // Runs only when the Show block got as far as creating the ground delegate, since
            // GroundProxy falls back to it outside pockets.
            if (preview != null && _groundOriginal != null)
                try
                {
                    // Only the Ground calls in Preview are swapped; its other checks stay PoV's
                    // own.
                    Plugin.Harmony.Patch(preview, transpiler: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(PreviewTranspiler))));
                    Plugin.Info("PoV bed lining-up in Varcis: " + (_swappedPreview > 0
                        ? "applied (" + _swappedPreview + " ground check(s) in MassPlant.Preview answered by Varcis)"
                        : "nothing to change in MassPlant.Preview"));
                }
                catch (Exception e) { Plugin.Warn("PoV bed lining-up in Varcis: not applied — " + e.Message); }

            // Tight Beds' room check (Farming.Room): answered inside pockets
            // by the pocket checks.
            var room = AccessTools.Method(AccessTools.TypeByName("PassiveTree.Farming"), "Room", new[] { typeof(Plant), typeof(Vector3), typeof(float) });
            // When PassiveTree.Farming doesn't exist, the type is null and the lookup gives null,
            // so this falls through to the "skipped" line.
            if (room != null)
                try
                {
                    Plugin.Harmony.Patch(room, prefix: new HarmonyMethod(AccessTools.Method(typeof(PovCompat), nameof(RoomPrefix))));
                    Plugin.Info("PoV Tight Beds in pockets: applied (its room check ignores the soil tile and pocket floor inside pockets)");
                }
                catch (Exception e) { Plugin.Warn("PoV Tight Beds in pockets: not applied — " + e.Message); }
            else Plugin.Info("PoV Tight Beds in pockets: Farming.Room not found in this PoV version; skipped");

            // Logged even when some optional patches above failed; their own warnings report
            // those.
            Plugin.Info("PoV mass planting on soil: applied (MassPlant.Ground also sees Varcis Soil inside pockets" +
                        (cultPatched ? "; MassPlant.Cultivated answers from the soil tile inside pockets" : "") + ")");
        }

        // PoV Tight Beds' Farming.Room inside a pocket: the soil tile and the
        // pocket shell are ignored; any other collider in range that isn't a
        // crop, or a crop closer than 90% of the radius, makes the spot taken.
        public static bool RoomPrefix(Plant __0, Vector3 __1, float __2, ref bool __result)
        {
            // PoV's Room runs unchanged (returns true) when there is no plant, the soil setting is
            // off, or the point is outside the pocket band.
            Plant plant = __0; Vector3 pos = __1; float mult = __2;
            if (plant == null || !Cfg.Soil.Value || !K.InPocketBand(pos)) return true;
            // Radius is the grow radius times the multiplier, at least 0.1 m. For example, grow
            // radius 0.5 and multiplier 0.8 give 0.4 m.
            float r = Mathf.Max(0.1f, plant.m_growRadius * mult);
            // At most 64 colliders are looked at, the length of _near.
            int hits = Physics.OverlapSphereNonAlloc(pos, r, _near, PlantMask);
            for (int i = 0; i < hits; i++)
            {
                Collider c = _near[i];
                // Colliders of the plant itself, the soil tile and the pocket shell never block
                // the spot.
                if (c == null || c.transform.IsChildOf(plant.transform)
                              || c.GetComponentInParent<VarcisSoil>() != null
                              || c.GetComponentInParent<PocketShell>() != null) continue;
                Component other = c.GetComponentInParent<Plant>();
                if (other == null) other = c.GetComponentInParent<Pickable>();
                // Any other collider that belongs to neither a Plant nor a Pickable, such as a
                // wall or a building piece, makes the spot taken.
                if (other == null) { __result = false; return false; }
                Vector3 d = other.transform.position - pos; d.y = 0f;
                // Compares squared horizontal distance to (0.9·r)². With r = 0.4, a crop closer
                // than 0.36 m makes the spot taken; one at 0.38 m does not.
                if (d.sqrMagnitude < r * r * 0.81f) { __result = false; return false; }
            }
            // No blocking collider was found, so the spot has room and PoV's Room is skipped.
            __result = true;
            return false;
        }

        // Same again for MassPlant's spacing check inside a pocket; outside
        // pockets PoV's own check runs.
        public static bool FreePrefix(Plant __0, Vector3 __1, ref bool __result)
        {
            // Same conditions as RoomPrefix for when PoV's own check runs.
            Plant plant = __0; Vector3 pos = __1;
            if (plant == null || !Cfg.Soil.Value || !K.InPocketBand(pos)) return true;
            // PocketFree's reason text isn't needed here and is dropped.
            string whyFree; __result = PocketFree(plant, pos, out whyFree); return false;
        }

        // Whether a collider is on the ghost layer, part of the local
        // player's placement ghost, or a crop.
        static int _ghostLayer = -2;
        /// <summary>
        /// -2 means "not looked up yet"; NameToLayer gives -1 for a missing layer, and -1 never
        /// equals a GameObject's layer, so no collider then counts as a ghost by layer.
        /// </summary>
        static bool IsGhostOrCrop(UnityEngine.Collider c)
        {
            if (_ghostLayer == -2) _ghostLayer = UnityEngine.LayerMask.NameToLayer("ghost");
            if (c.gameObject.layer == _ghostLayer) return true;
            var me = Player.m_localPlayer;
            // The ghost is read by reflection from Player.m_placementGhost; if that field is
            // missing, the ghost is null and only the layer and crop tests apply.
            GameObject gh = me != null ? _ghostF?.GetValue(me) as GameObject : null;
            if (gh != null && c.transform.IsChildOf(gh.transform)) return true;
            // Any collider under a Plant or Pickable counts as a crop, whatever its state.
            return c.GetComponentInParent<Plant>() != null || c.GetComponentInParent<Pickable>() != null;
        }

        // Ground under a cell: the nearest hit of a 12 m ray cast down from
        // 4 m above it, ignoring ghosts and crops, counted as ground when it
        // faces up within 25 degrees.
        internal static bool PocketGround(Vector3 cell, out Vector3 ground)
        {
            // When no hit qualifies, ground stays at the cell itself and the result is false.
            ground = cell;
            // The ray starts 4 m above the cell and is 12 m long, so it reaches 8 m below it. The
            // 16-slot buffer caps the hits, and they come back unordered, so the loop looks for
            // the nearest.
            int n = Physics.RaycastNonAlloc(cell + Vector3.up * 4f, Vector3.down, _hits, 12f, GroundMaskPocket);
            float best = float.MaxValue;
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _hits[i];
                // Only a hit nearer than the best so far replaces it, so the loop ends on the
                // nearest usable hit.
                if (h.collider == null || IsGhostOrCrop(h.collider) || h.distance >= best) continue;
                best = h.distance; ground = h.point;
                // The result reflects only the nearest hit's slope. For example, if the nearest
                // hit is tilted 40°, the result is false even when flat ground lies further down.
                any = Vector3.Angle(h.normal, Vector3.up) <= 25f;
            }
            return any;
        }

        // PoV's spacing for the plant (Farming.Spacing), or its grow radius
        // (at least 0.2) when that can't be read.
        static float SpacingOf(Plant plant)
        {
            // Resolve is called only so that _spacingFn gets looked up; its return value doesn't
            // matter, so spacing still comes from PoV when the other internals didn't match.
            Resolve();
            float s = Mathf.Max(0.2f, plant.m_growRadius);
            // A throw from Farming.Spacing is swallowed and the grow radius is kept; for example,
            // a grow radius of 0.1 gives 0.2.
            if (_spacingFn != null) try { s = (float)_spacingFn.Invoke(null, new object[] { plant }); } catch { }
            return s;
        }

        /// <summary>
        /// Returns the first crop in overlap order, not the nearest, whose root is horizontally
        /// closer than radius. The sphere reaches 1 m beyond radius, and height difference is
        /// ignored.
        /// </summary>
        static Component CropWithin(Vector3 pos, float radius, bool healthyOnly)
        {
            int n = Physics.OverlapSphereNonAlloc(pos, radius + 1f, _near, PlantMask);
            for (int i = 0; i < n; i++)
            {
                Collider c = _near[i];
                if (c == null) continue;
                if (_ghostLayer == -2) _ghostLayer = UnityEngine.LayerMask.NameToLayer("ghost");
                if (c.gameObject.layer == _ghostLayer) continue;
                Component o = c.GetComponentInParent<Plant>();
                // With healthyOnly, a plant that isn't Healthy is skipped outright, without
                // checking for a Pickable in its parents.
                if (o != null && healthyOnly && ((Plant)o).GetStatus() != Plant.Status.Healthy) continue;
                if (o == null) o = c.GetComponentInParent<Pickable>();
                if (o == null) continue;
                GameObject gh = Player.m_localPlayer != null ? _ghostF?.GetValue(Player.m_localPlayer) as GameObject : null;
                // Crops belonging to the local player's placement ghost never count.
                if (gh != null && o.transform.IsChildOf(gh.transform)) continue;
                Vector3 d = o.transform.position - pos; d.y = 0f;
                if (d.magnitude < radius) return o;
            }
            return null;
        }

        // Free where no healthy crop (other than the placement ghost) stands
        // within the plant's spacing.
        internal static bool PocketFree(Plant plant, Vector3 pos, out string why)
        {
            // The spacing is PoV's Farming.Spacing for this plant when it can be read.
            float s = SpacingOf(plant);
            Component b = CropWithin(pos, s, healthyOnly: true);
            // why names the blocking crop, for diagnostics; it is null when the spot is free.
            why = b != null ? "too close to " + b.name : null;
            return b == null;
        }

        // PoV's MassPlant internals used by pocket sowing; looked up once.
        static bool Resolve()
        {
            // All the lookups happen only on the first call, whether they succeed or not, so later
            // calls return the same cached answer.
            if (_resolved) return _usable;
            _resolved = true;
            _mp = AccessTools.TypeByName("PassiveTree.MassPlant");
            if (_mp == null) return false;

            var ms = AccessTools.GetDeclaredMethods(_mp);
            // Overloads are told apart by parameter count, and for Bed also by a Quaternion second
            // parameter; the first declared match is used.
            _shown = ms.Find(m => m.Name == "Shown" && m.GetParameters().Length == 1);
            _aim = ms.Find(m => m.Name == "Aim" && m.GetParameters().Length == 3);
            _bed = ms.Find(m => m.Name == "Bed" && m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType == typeof(Quaternion));
            _nearestCells = ms.Find(m => m.Name == "Nearest" && m.GetParameters().Length == 2);
            _buildStamina = ms.Find(m => m.Name == "BuildStamina");
            _affordable = ms.Find(m => m.Name == "Affordable");
            _aimFrame = AccessTools.Field(_mp, "aimFrame");
            _aimStep = AccessTools.Field(_mp, "aimStep");
            _aimJoined = AccessTools.Field(_mp, "aimJoined");
            _shownFrame = AccessTools.Field(_mp, "shownFrame");
            _shownStep = AccessTools.Field(_mp, "shownStep");
            _shownJoined = AccessTools.Field(_mp, "shownJoined");
            // Optional: sowing falls back to the grow radius without it.
            _spacingFn = AccessTools.Method(AccessTools.TypeByName("PassiveTree.Farming"), "Spacing", new[] { typeof(Plant) });
            _placePiece = AccessTools.Method(typeof(Player), "PlacePiece", new[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) });

            // _aimJoined, _shownJoined and _spacingFn are left out on purpose; pocket sowing works
            // without them.
            _usable = _shown != null && _aim != null && _bed != null && _nearestCells != null
                      && _buildStamina != null && _affordable != null && _aimFrame != null && _aimStep != null
                      && _shownFrame != null && _shownStep != null && _placePiece != null;
            Plugin.Info("PoV mass planting in pockets: " + (_usable
                ? "own sowing ready (PoV picks the cells, Varcis checks them)"
                : "PoV's internals didn't match; PoV's own sowing is used"));
            return _usable;
        }

        static Plant PlantWithin(Vector3 pos, float radius, bool healthyOnly)
        {
            int n = Physics.OverlapSphereNonAlloc(pos, radius, _near, PlantMask);
            for (int i = 0; i < n; i++)
            {
                Plant p = _near[i] ? _near[i].GetComponentInParent<Plant>() : null;
                if (p == null) continue;
                Vector3 d = p.transform.position - pos; d.y = 0f;
                if (d.magnitude <= radius && (!healthyOnly || p.GetStatus() == Plant.Status.Healthy)) return p;
            }
            return null;
        }

        // Own row per pocket bed: the cells are PoV's nearest cells of its
        // aimed row. Each cell needs ground, must not already hold a crop,
        // must be on soil for plants that need cultivated ground, free at
        // PoV's spacing and not warded; the PoV cap, seeds and stamina stop
        // the row.
        public static bool SowPrefix(Player __0, Piece __1, Plant __2, Vector3 __3, Quaternion __4)
        {
            // Reset on every call, so a flag or counts left by an earlier Sow never carry over.
            _inSow = false; _counts.Clear();
            var player = __0; var piece = __1; var plant = __2; var point = __3; var rot = __4;
            // Decided by where the player stands, not by the clicked point; PoV's Sow runs for
            // players outside the band.
            if (player == null || piece == null || plant == null || !Cfg.Soil.Value || !K.InPocketBand(player.transform.position)) return true;

            // Where PoV's own Sow runs in a pocket, its checks and placements are counted.
            if (!Resolve()) { Plugin.Diag("pocket sowing: PoV's internals didn't match, so PoV sows this bed itself"); _inSow = true; return true; }
            // Inner exceptions from the reflected calls land in the catch below, and PoV's Sow
            // then runs instead.
            try
            {
                // When Shown(point) is true, the aim fields are copied from the shown fields;
                // otherwise Aim is called before the aim fields are read below.
                bool shown = (bool)_shown.Invoke(null, new object[] { point });
                if (shown)
                {
                    _aimFrame.SetValue(null, _shownFrame.GetValue(null));
                    _aimStep.SetValue(null, _shownStep.GetValue(null));
                    if (_aimJoined != null && _shownJoined != null) _aimJoined.SetValue(null, _shownJoined.GetValue(null));
                }
                else
                {
                    var args = new object[] { point, plant, Vector3.zero };
                    _aim.Invoke(null, args);
                }
                // Placement is free when the player's no-cost field is set or the piece's
                // free-build global key is on.
                bool noCost = (_noCost != null && (bool)_noCost.GetValue(player)) ||
                              (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()));
                // Affordable's third parameter is by-reference, so a fresh instance of its element
                // type fills that slot; its int result caps the row.
                object[] cin = { player, piece, Activator.CreateInstance(_affordable.GetParameters()[2].ParameterType.GetElementType()) };
                int limit = (int)_affordable.Invoke(null, cin);
                Quaternion align = (Quaternion)_aimFrame.GetValue(null);
                float step = (float)_aimStep.GetValue(null);
                float stamina = (float)_buildStamina.Invoke(null, new object[] { player });
                // The cells are Nearest(Bed(point, align, plant), point), i.e. PoV's choice and
                // order of cells.
                var cells = (IEnumerable<Vector3>)_nearestCells.Invoke(null, new object[] { _bed.Invoke(null, new object[] { point, align, plant }), point });

                int placed = 0, skippedAim = 0, skippedSoil = 0, skippedTaken = 0, skippedSpot = 0, skippedWarded = 0;
                string stop = null;
                // Spacing here only feeds the log line; PocketFree looks it up again for each
                // cell.
                float spacing = Mathf.Max(0.2f, plant.m_growRadius);
                if (_spacingFn != null) try { spacing = (float)_spacingFn.Invoke(null, new object[] { plant }); } catch { }
                foreach (var aimed in cells)
                {
                    Vector3 at;
                    if (!PocketGround(aimed, out at)) { skippedAim++; continue; }   // no ground under the cell
                    Vector3 lean = at - point; lean.y = 0f;
                    // Skips the cell at the clicked point: horizontally within √0.1 ≈ 0.32 of a
                    // step. With step 1 m, a cell 0.2 m from the click is skipped and not counted.
                    if (lean.sqrMagnitude < step * step * 0.1f) continue;   // the cell at the clicked point itself
                    // A crop of any status within 0.35 of a step marks the cell as already
                    // planted; with step 1 m, that is 0.35 m.
                    if (CropWithin(at, step * 0.35f, healthyOnly: false) != null) { skippedTaken++; continue; }
                    // The cap is checked only after the ground and taken tests, so skipped cells
                    // don't use it up; with limit 3 at most three cells are placed.
                    if (placed >= limit) { stop = "limit"; break; }   // PoV's mass-plant cap
                    // Seeds, stamina and the cap stop the whole row; the soil, spacing and ward
                    // tests below only skip one cell.
                    if (!noCost && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) { stop = "seeds"; break; }
                    if (!player.HaveStamina(stamina)) { stop = "stamina"; break; }
                    if (plant.m_needCultivatedGround && !SoilPatches.OnSoil(at)) { skippedSoil++; continue; }
                    string whyFree;
                    if (!PocketFree(plant, at, out whyFree)) { skippedSpot++; continue; }   // a crop within PoV's spacing
                    // Cells inside an area the player can't access are skipped.
                    if (!PrivateArea.CheckAccess(at, 0f, false, false)) { skippedWarded++; continue; }

                    // PlacePiece is invoked by reflection with the two flags false, using the
                    // click's rotation for every cell.
                    _placePiece.Invoke(player, new object[] { piece, at, rot, false, false });
                    // Per placed cell: resources (unless free), stamina and one point of the piece
                    // table's skill.
                    if (!noCost) player.ConsumeResources(piece.m_resources, 0, -1);
                    player.UseStamina(stamina);
                    var table = _buildPieces != null ? _buildPieces.GetValue(player) as PieceTable : null;
                    if (table != null && table.m_skill != Skills.SkillType.None) player.RaiseSkill(table.m_skill, 1f);
                    placed++;
                }
                // Adds one to placed for the clicked cell. For example, placed 4 stopped by seeds
                // gives "Planted: 5 - out of seeds"; a stop at the cap shows no suffix.
                string msg = "Planted: " + (placed + 1) + (stop == "seeds" ? " - out of seeds" : stop == "stamina" ? " - out of stamina" : "");
                player.Message(MessageHud.MessageType.TopLeft, msg);
                Plugin.Diag("pocket sowing: " + msg + " (step " + step.ToString("0.00") + " m" +
                    ", spacing " + spacing.ToString("0.00") + " m" +
                    "; skipped: no ground " + skippedAim + ", not on soil " + skippedSoil + ", already planted " + skippedTaken +
                    ", too close to a plant " + skippedSpot + ", warded " + skippedWarded +
                    (stop != null ? "; stopped: " + stop : "") + ")");
                // PoV's Sow is skipped; its finalizer still runs but logs nothing, since _inSow is
                // false.
                return false;
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions, so the inner message is shown. Cells already placed
                // stay, and PoV's Sow then runs with counting on.
                Plugin.Warn("pocket sowing failed, falling back to PoV's own: " + (e.InnerException ?? e).Message);
                _inSow = true;
                return true;
            }
        }

        // Debug: one line per pocket planting click (at most 40), with the
        // game's verdict and the preview state.
        public static void ClickPrefix(Player __instance)
        {
            // Only in debug, only for the local player, and at most 40 lines per session.
            if (!Plugin.Debug || _clickLines >= 40 || __instance != Player.m_localPlayer) return;
            if (!K.InPocketBand(__instance.transform.position)) return;
            GameObject g = _ghostF?.GetValue(__instance) as GameObject;
            // Only logged when the ghost is a crop.
            if (g == null || g.GetComponent<Plant>() == null) return;
            _clickLines++;
            Vector3 at = g.transform.position;
            Plugin.Diag("pocket planting click: '" + g.name + "' at " + at.ToString("F2")
                + ", preview " + (g.activeSelf ? "shown" : "HIDDEN")
                + ", game's verdict " + (_statusF != null ? _statusF.GetValue(__instance).ToString() : "?")
                + ", on soil " + SoilPatches.OnSoil(at) + (Resolve() ? "" : ", PoV internals unmatched"));
        }

        /// <summary>
        /// Null when Player has no m_placementGhost; every use checks it with ?. first.
        /// </summary>
        static readonly System.Reflection.FieldInfo _ghostF = HarmonyLib.AccessTools.Field(typeof(Player), "m_placementGhost");
        /// <summary>
        /// Read in PreviewDiagnostics only; "?" is logged when the field is missing.
        /// </summary>
        static readonly System.Reflection.FieldInfo _aimJoinedF = HarmonyLib.AccessTools.Field(HarmonyLib.AccessTools.TypeByName("PassiveTree.MassPlant"), "aimJoined");

        /// <summary>
        /// Keys look like "Free=False", "Cultivated=True" or "planted", each with how often it was
        /// seen during one Sow.
        /// </summary>
        static readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
        /// <summary>
        /// Returns the exception unchanged, so a throw from PoV's Sow still reaches its caller
        /// after being logged.
        /// </summary>
        public static System.Exception SowFinalizer(System.Exception __exception)
        {
            if (_inSow)
            {
                var lines = new List<string>();
                foreach (var kv in _counts) lines.Add(kv.Key + " x" + kv.Value);
                Plugin.Diag("PoV mass plant in a pocket: " + (lines.Count == 0 ? "no cells checked" : string.Join(", ", lines))
                          + (__exception != null ? " — PoV threw " + __exception.GetType().Name + ": " + __exception.Message : ""));
            }
            _inSow = false;
            return __exception;
        }
        /// <summary>
        /// Each result is counted under "method=result"; a null result gives a key ending in "=".
        /// </summary>
        public static void CountPostfix(System.Reflection.MethodBase __originalMethod, object[] __args, object __result)
        {
            if (!_inSow) return;
            Count(__originalMethod.Name + "=" + (__result != null ? __result.ToString() : null));
            // With the plants in range when the spacing check is the one
            // failing.
            if (__originalMethod.Name == "Free" && __result is bool && !(bool)__result && _detailLines < 30
                && __args != null && __args.Length >= 2 && __args[0] is Plant && __args[1] is Vector3)
            {
                // At most 30 detail lines; the first Free=False cells are the ones that get
                // logged.
                var plant = (Plant)__args[0]; var at = (Vector3)__args[1]; _detailLines++;
                // Looked up lazily, separately from Resolve's _spacingFn.
                if (_spacing == null) _spacing = HarmonyLib.AccessTools.Method(HarmonyLib.AccessTools.TypeByName("PassiveTree.Farming"), "Spacing", new[] { typeof(Plant) });
                float sp = 0f;
                try { sp = _spacing != null ? (float)_spacing.Invoke(null, new object[] { plant }) : plant.m_growRadius; } catch { sp = plant.m_growRadius; }
                // Uses its own _probe buffer. GetComponent (not InParent) lists only colliders on
                // the Plant object itself.
                int n = Physics.OverlapSphereNonAlloc(at, sp, _probe, PlantMask);
                var found = new List<string>();
                for (int i = 0; i < n; i++)
                {
                    var p = _probe[i] ? _probe[i].GetComponent<Plant>() : null;
                    if (p != null) found.Add(p.name + " " + Vector3.Distance(p.transform.position, at).ToString("0.00") + " m (" + p.GetStatus() + ", collider '" + _probe[i].name + "' on layer " + UnityEngine.LayerMask.LayerToName(_probe[i].gameObject.layer) + ")");
                }
                Plugin.Diag("PoV mass plant in a pocket: Free=False at " + at.ToString("F2") + ", spacing " + sp.ToString("0.00") + " m, plants in range: " + (found.Count == 0 ? "none" : string.Join("; ", found)));
            }
        }
        static readonly Collider[] _probe = new Collider[64];
        /// <summary>
        /// Tallied only while PoV's own Sow runs in a pocket, not for pocket sowing's own
        /// placements.
        /// </summary>
        public static void PlacedPostfix() { if (_inSow) Count("planted"); }

        // MassPlant.Ground: each LayerMask.GetMask result is passed through
        // GroundMask.
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Each GetMask call leaves an int on the stack, and GroundMask takes and returns an
            // int, so the inserted call leaves the stack shape unchanged.
            var getMask = AccessTools.Method(typeof(LayerMask), "GetMask", new[] { typeof(string[]) });
            var helper = AccessTools.Method(typeof(PovCompat), nameof(GroundMask));
            _inserted = 0;
            foreach (CodeInstruction ins in instructions)
            {
                yield return ins;
                // Matched by exact MethodInfo, so only LayerMask.GetMask(string[]) calls are
                // wrapped.
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt) && Equals(ins.operand, getMask))
                {
                    _inserted++;
                    // Inserted right after the call; labels stay on the original instruction, so
                    // jumps still land before the GetMask call.
                    yield return new CodeInstruction(OpCodes.Call, helper);
                }
            }
        }

        /// <summary>
        /// Caps a ground ray at 16 hits.
        /// </summary>
        static readonly UnityEngine.RaycastHit[] _hits = new UnityEngine.RaycastHit[16];
        /// <summary>
        /// Shared by RoomPrefix, CropWithin and PlantWithin, with at most 64 colliders each.
        /// </summary>
        static readonly UnityEngine.Collider[] _near = new UnityEngine.Collider[64];
        /// <summary>
        /// Includes the piece layer, so building pieces inside a pocket can serve as ground.
        /// </summary>
        static readonly LayerMask GroundMaskPocket = LayerMask.GetMask("Default", "static_solid", "terrain", "vehicle", "piece");
        static readonly int PlantMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        static readonly FieldInfo _statusF = AccessTools.Field(typeof(Player), "m_placementStatus");
        /// <summary>
        /// A named delegate type, because Func can't express Ground's out parameter.
        /// </summary>
        delegate bool GroundFn(Vector3 pos, out Vector3 ground);

        // Proxies swapped into MassPlant.Show and Preview: inside a pocket
        // they answer with the pocket checks, elsewhere with PoV's own.
        public static bool GroundProxy(Vector3 pos, out Vector3 ground)
        {
            // Outside the band, PoV's own Ground runs through the delegate.
            if (Cfg.Soil.Value && K.InPocketBand(pos)) return PocketGround(pos, out ground);
            return _groundOriginal(pos, out ground);
        }

        public static bool FreeProxy(Plant plant, Vector3 pos)
        {
            // A null plant always goes to PoV's own check.
            if (plant != null && Cfg.Soil.Value && K.InPocketBand(pos))
            { string why; return PocketFree(plant, pos, out why); }
            return _freeOriginal(plant, pos);
        }

        /// <summary>
        /// -1 means not yet looked up; after that it holds the piece layer's bit mask.
        /// </summary>
        static int _pieceLayer = -1;
        // Adds the piece layer to MassPlant.Ground's mask while the local
        // player is in a pocket.
        public static int GroundMask(int mask)
        {
            var p = Player.m_localPlayer;
            // Decided by the local player's position, not by the position Ground checks.
            if (p == null || !Cfg.Soil.Value || !K.InPocketBand(p.transform.position)) return mask;
            if (_pieceLayer < 0) _pieceLayer = LayerMask.GetMask("piece");
            // For example, a mask without the piece layer gains that one bit; other bits stay as
            // PoV set them.
            return mask | _pieceLayer;
        }

        /// <summary>
        /// Returning null swallows Show's exception, so PoV's preview error doesn't propagate; it
        /// is logged instead.
        /// </summary>
        public static System.Exception ShowFinalizer(System.Exception __exception)
        {
            if (__exception != null) TordaVik.Patches.ClickLog.LogError("PoV's row preview (MassPlant.Show)", __exception);
            return null;
        }

        // Diagnostics: while a crop is selected in a pocket, the preview's
        // state. Debug only, every two seconds, at most 30 lines.
        static int _previewLines;
        /// <summary>
        /// Time.time of the next allowed line; this gives one line every 2 s, and _previewLines
        /// caps the total at 30.
        /// </summary>
        static float _nextPreviewLog;
        internal static void PreviewDiagnostics(Player p)
        {
            // Every gate is checked before any reflection or physics work, so outside debug this
            // returns at once.
            if (!Plugin.Debug || p == null || _previewLines >= 30 || Time.time < _nextPreviewLog || !p.InPlaceMode() || !K.InPocketBand(p.transform.position)) return;
            Piece sel = p.GetSelectedPiece();
            if (sel == null || sel.GetComponent<Plant>() == null) return;
            _nextPreviewLog = Time.time + 2f;
            _previewLines++;
            GameObject ghost = _ghostF?.GetValue(p) as GameObject;
            string desc = ghost == null ? "no preview object"
                : (ghost.activeSelf ? "shown" : "HIDDEN") + " at " + ghost.transform.position.ToString("F2")
                  + ", on soil " + SoilPatches.OnSoil(ghost.transform.position)
                  + ", crop within 0.3 m: " + (CropWithin(ghost.transform.position, 0.3f, false)?.name ?? "none");
            Plugin.Diag("crop preview in a Varcis: " + desc + ", game's verdict " + (_statusF != null ? _statusF.GetValue(p).ToString() : "?")
                      + ", lined up with an existing bed " + (_aimJoinedF != null ? _aimJoinedF.GetValue(null).ToString() : "?"));
        }
        /// <summary>
        /// Call sites of the three targets become static calls to the proxies, which take the same
        /// arguments as the originals. Labels and exception blocks are carried over, so branches
        /// and try regions still line up.
        /// </summary>
        public static IEnumerable<CodeInstruction> ShowTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var proxy = AccessTools.Method(typeof(PovCompat), nameof(CultivatedProxy));
            var gProxy = AccessTools.Method(typeof(PovCompat), nameof(GroundProxy));
            var fProxy = AccessTools.Method(typeof(PovCompat), nameof(FreeProxy));
            _swapped = 0; _swappedGround = 0; _swappedFree = 0;
            foreach (CodeInstruction ins in instructions)
            {
                if (ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                {
                    var m = ins.operand as MethodInfo;
                    MethodInfo rep = null;
                    // Checked in this order; a call matches at most one target.
                    if (m != null && m == _cultivatedTarget) { rep = proxy; _swapped++; }
                    else if (m != null && m == _groundTarget) { rep = gProxy; _swappedGround++; }
                    else if (m != null && m == _freeTarget) { rep = fProxy; _swappedFree++; }
                    // A callvirt also becomes a plain call, since the proxies are static.
                    if (rep != null) { yield return new CodeInstruction(OpCodes.Call, rep) { labels = ins.labels, blocks = ins.blocks }; continue; }
                    yield return ins; continue;
                }
                yield return ins;
            }
        }
        /// <summary>
        /// Swaps only Ground calls, using the target the Show block stored; if that is null,
        /// nothing matches and the count stays zero.
        /// </summary>
        public static IEnumerable<CodeInstruction> PreviewTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var gProxy = AccessTools.Method(typeof(PovCompat), nameof(GroundProxy));
            _swappedPreview = 0;
            foreach (CodeInstruction ins in instructions)
            {
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand is MethodInfo m && m == _groundTarget)
                {
                    _swappedPreview++;
                    yield return new CodeInstruction(OpCodes.Call, gProxy) { labels = ins.labels, blocks = ins.blocks };
                    continue;
                }
                yield return ins;
            }
        }

        // Cultivated inside a pocket: whether the spot is on the soil tile.
        public static bool CultivatedProxy(Vector3 pos) { return Cfg.Soil.Value && K.InPocketBand(pos) ? SoilPatches.OnSoil(pos) : _cultivatedOriginal(pos); }
        public static bool CultivatedPrefix(Vector3 __0, ref bool __result)
        {
            // Outside the band, PoV's own Cultivated runs.
            if (!Cfg.Soil.Value || !K.InPocketBand(__0)) return true;
            __result = SoilPatches.OnSoil(__0);
            // Counted only while PoV's own Sow runs.
            if (_inSow) Count("Cultivated=" + __result);
            return false;
        }

        /// <summary>
        /// A missing key reads as 0, so its first Count stores 1.
        /// </summary>
        static void Count(string key)
        {
            int n; _counts.TryGetValue(key, out n); _counts[key] = n + 1;
        }

        /// <summary>
        /// Optional; when it is missing, only the free-build global key can make placement free.
        /// </summary>
        static readonly FieldInfo _noCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
        /// <summary>
        /// Read only to find the piece table's skill, which gets raised for each placed cell.
        /// </summary>
        static readonly FieldInfo _buildPieces = AccessTools.Field(typeof(Player), "m_buildPieces");
        /// <summary>
        /// True only while PoV's own Sow runs in a pocket; SowPrefix sets it and SowFinalizer
        /// clears it.
        /// </summary>
        static bool _inSow;

        static Type _mp;
        static MethodInfo _shown, _aim, _bed, _nearestCells, _buildStamina, _affordable, _placePiece;
        static FieldInfo _aimFrame, _aimStep, _aimJoined, _shownFrame, _shownStep, _shownJoined;
        /// <summary>
        /// _resolved makes Resolve look things up only once; _usable caches whether all the
        /// required members were found.
        /// </summary>
        static bool _resolved, _usable;
        static MethodInfo _spacingFn;
        /// <summary>
        /// Caps ClickPrefix at 40 lines.
        /// </summary>
        static int _clickLines;

        // Spacing diagnostics for the Free=False lines.
        static MethodInfo _spacing;
        /// <summary>
        /// Caps the Free=False detail lines at 30.
        /// </summary>
        static int _detailLines;
    }
}
