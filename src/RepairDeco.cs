/*
 * Builds and drives a looks-only copy of each repair station inside a repair trailer's model.
 * AddTo copies meshes from the game's prefabs into a child tree under the trailer and records each
 * part's CraftingStation name; Show then turns each part on only while that name is in the list
 * RepairTrailer.Tick passes. Placement comes from the config line through Parse, or from
 * varcis_repairdeco's session values, and Apply writes it onto one trailer's part transforms,
 * while ApplyEverywhere does so for the prefab and each live repair trailer. Line and Parse use
 * the same text form, so a printed line can be pasted back into the config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TordaVik
{
    // The repair trailer's looks-only furnishing: copies of the repair stations' models from the game's prefabs
    // (meshes and materials only; no scripts, triggers, colliders, lights or sounds), each shown only while that
    // station is inside the linked Varcis. Per client, never networked.
    internal static class RepairDeco
    {
        internal const string Root = "LV_RepairDeco";
        /// <summary>
        /// The config text last warned about, so a bad line is warned about once until it changes
        /// rather than on every Parse.
        /// </summary>
        private static string _warnedLine;

        // The parts, the prefabs tried for each, and their default placement.
        internal static readonly (string Name, string[] Candidates, Part Xform)[] Parts =
        {
            ("forge", new[] { "forge" }, new Part { X = 0.5f, Y = 2.0f, Z = -1.1f, Scale = 1f, Yaw = 90f }),
            ("blackforge", new[] { "blackforge" }, new Part { X = -0.66f, Y = 2.0f, Z = -0.5f, Scale = 0.75f, Yaw = -90f }),
            ("workbench", new[] { "piece_workbench" }, new Part { X = 0.5f, Y = 2.0f, Z = 1.3f, Scale = 0.9f, Yaw = 90f }),
            ("galdr", new[] { "piece_magetable" }, new Part { X = -0.5f, Y = 2.0f, Z = 1.75f, Scale = 0.75f, Yaw = -90f }),
        };

        // The CraftingStation name of each part's prefab; a part shows only while that station is inside.
        private static readonly string[] _partStation = new string[Parts.Length];

        // One station's spot: where it sits, how big, and how it's turned.
        internal struct Part
        {
            /// <summary>
            /// X is sideways, Y up and Z along the trailer, in metres in the trailer's local space,
            /// since the deco root sits at the trailer's origin.
            /// </summary>
            internal float X;
            internal float Y;
            internal float Z;
            /// <summary>
            /// Uniform scale; text input is clamped to 0.1–3.
            /// </summary>
            internal float Scale;
            /// <summary>
            /// Turn in degrees about the vertical axis.
            /// </summary>
            internal float Yaw;
        }

        // Shows the parts whose stations are in the ';' separated list (RepairTrailer.Tick) and hides the rest.
        internal static void Show(Transform trailer, string stations)
        {
            // Trailers without the deco tree are left alone.
            Transform root = trailer.Find(Root);
            if (root == null)
            {
                return;
            }
            // Parts are matched by their prefab's station name, not by part name; a part whose
            // prefab had no CraftingStation, or any part before AddTo has run, has a null entry
            // and stays hidden. E.g. "a;b;" shows the parts whose station is a or b.
            HashSet<string> wanted = new HashSet<string>((stations ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            for (int i = 0; i < Parts.Length; i++)
            {
                Transform child = root.Find("part_" + Parts[i].Name);
                if (child != null)
                {
                    child.gameObject.SetActive(_partStation[i] != null && wanted.Contains(_partStation[i]));
                }
            }
        }

        // Every part at its default placement.
        internal static Part[] AutoAll()
        {
            Part[] all = new Part[Parts.Length];
            for (int i = 0; i < all.Length; i++)
            {
                all[i] = Parts[i].Xform;
            }
            return all;
        }

        /// <summary>
        /// Parsed from the config on each read, so a config edit takes effect at the next read.
        /// </summary>
        internal static Part[] Current => Parse(Cfg.RepairParts.Value);

        /// <summary>
        /// Case-insensitive lookup of a part name in Parts; -1 when none matches.
        /// </summary>
        internal static int IndexOf(string name)
        {
            for (int i = 0; i < Parts.Length; i++)
            {
                if (string.Equals(Parts[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        // Layout over AutoAll(): any part the text doesn't name keeps its default.
        internal static Part[] Parse(string text)
        {
            // E.g. "forge: 0.5 2 -1 | galdr: 0 2 1 0.8 45" moves those two parts (forge with scale
            // 1 and turn 0) and keeps the defaults for the rest; a name given twice takes its last
            // entry.
            Part[] all = AutoAll();
            text = (text ?? "").Trim();
            if (text.Length == 0 || text.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                return all;
            }
            foreach (string entry in text.Split('|'))
            {
                int colon = entry.IndexOf(':');
                int index = colon > 0 ? IndexOf(entry.Substring(0, colon).Trim()) : -1;
                // One bad entry, such as an unknown name, a missing colon or an empty entry from a
                // trailing '|', throws the whole line away in favour of the defaults.
                if (index < 0 || !TryParsePart(entry.Substring(colon + 1), out Part p))
                {
                    if (_warnedLine != text)
                    {
                        _warnedLine = text;
                        Plugin.Warn("repair trailer: config 'Repair trailer parts' entry '" + entry.Trim() + "' not understood; using auto for every part (format: name: side height along [scale] [turn] | ...)");
                    }
                    return AutoAll();
                }
                all[index] = p;
            }
            return all;
        }

        /// <summary>
        /// True for the same texts Parse treats as defaults: empty, blank or "auto" in any case.
        /// </summary>
        internal static bool IsAuto(string text)
        {
            text = (text ?? "").Trim();
            return text.Length == 0 || text.Equals("auto", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool TryParsePart(string text, out Part p)
        {
            p = default;
            // Commas count as spaces, so "0.5, 2, -1" reads like "0.5 2 -1"; numbers use the
            // invariant culture, so the decimal mark is always a dot.
            string[] f = (text ?? "").Replace(",", " ").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 3 || f.Length > 5)
            {
                return false;
            }
            // Defaults for the optional fields: scale 1 and turn 0.
            float[] v = { 0f, 0f, 0f, 1f, 0f };
            for (int i = 0; i < f.Length; i++)
            {
                if (!float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                {
                    return false;
                }
            }
            p = new Part { X = v[0], Y = v[1], Z = v[2], Scale = Mathf.Clamp(v[3], 0.1f, 3f), Yaw = v[4] };
            return true;
        }

        // A position in config text form: side, height, along, scale, turn.
        internal static string Line(Part p)
        {
            // E.g. X 0.5, Y 2, Z -1.1, scale 1 and turn 90 give "0.5 2.0 -1.1 1.0 90", text that
            // TryParsePart reads back to the same values.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0##} {1:0.0##} {2:0.0##} {3:0.0##} {4:0.#}",
                p.X, p.Y, p.Z, p.Scale, p.Yaw);
        }

        // The whole set in config text form: "name: side height along scale turn | ...".
        internal static string Line(Part[] parts)
        {
            List<string> entries = new List<string>();
            // Pairs entries by index with Parts and stops at the shorter array.
            for (int i = 0; i < parts.Length && i < Parts.Length; i++)
            {
                entries.Add(Parts[i].Name + ": " + Line(parts[i]));
            }
            return string.Join(" | ", entries);
        }

        // Every part on its own line with its placement in metres, its scale and its turn.
        internal static string Describe(Part[] parts)
        {
            string lines = "";
            for (int i = 0; i < parts.Length && i < Parts.Length; i++)
            {
                lines += "\n  " + Parts[i].Name + ": side " + parts[i].X.ToString("0.00") + " m, height " + parts[i].Y.ToString("0.00") + " m, along "
                       + parts[i].Z.ToString("0.00") + " m, scale " + parts[i].Scale.ToString("0.00") + ", turn " + parts[i].Yaw.ToString("0") + "°";
            }
            return lines;
        }

        // A crafting station's model, stripped to looks: the renderers of its new-look tree (or the whole prefab
        // when there's none) copied as plain mesh renderers with their own materials, leaving out farther LOD
        // levels and the worn and broken looks. Returns how many were copied.
        private static int CopyModel(GameObject src, Transform parent, out string how)
        {
            WearNTear wnt = src.GetComponent<WearNTear>();
            HashSet<Renderer> skip = new HashSet<Renderer>();          // renderers not to copy
            HashSet<Renderer> box = new HashSet<Renderer>();           // the closest LOD level's renderers
            // Collects, across all LOD groups, the closest level's renderers as kept and those
            // found only in farther levels as skipped; a renderer already seen in a closest level
            // isn't skipped.
            foreach (LODGroup group in src.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] levels = group.GetLODs();
                if (levels.Length > 0)
                {
                    foreach (Renderer r in levels[0].renderers)
                    {
                        if (r)
                        {
                            box.Add(r);
                        }
                    }
                }
                for (int i = 1; i < levels.Length; i++)                // the farther levels are left out
                {
                    foreach (Renderer r in levels[i].renderers)
                    {
                        if (r && !box.Contains(r))
                        {
                            skip.Add(r);
                        }
                    }
                }
            }
            Transform shown = wnt != null && wnt.m_new != null
                && wnt.m_new.GetComponentsInChildren<Renderer>(true).Length > 0
                ? wnt.m_new.transform : src.transform;
            // Worn and broken trees are skipped unless one of them is the new look or contains it,
            // and renderers under the shown tree are kept even when a worn or broken tree holds
            // them.
            if (wnt != null)
            {
                foreach (GameObject go in new[] { wnt.m_worn, wnt.m_broken })
                {
                    if (go != null && go != wnt.m_new && !shown.IsChildOf(go.transform))
                    {
                        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                        {
                            if (!r.transform.IsChildOf(shown))
                            {
                                skip.Add(r);
                            }
                        }
                    }
                }
            }
            // copied and skinned are counted before the skip test, so the summary's counts include
            // skipped renderers; made counts only the objects actually created.
            int copied = 0, skinned = 0, nonMesh = 0, made = 0;
            Matrix4x4 toSrc = src.transform.worldToLocalMatrix;
            foreach (Renderer r in shown.GetComponentsInChildren<Renderer>(true))
            {
                if (r is MeshRenderer)
                {
                    copied++;
                }
                else if (r is SkinnedMeshRenderer)
                {
                    skinned++;
                }
                else
                {
                    nonMesh++;
                    continue;
                }
                if (skip.Contains(r))
                {
                    continue;
                }
                // A SkinnedMeshRenderer isn't a MeshRenderer: its mesh is sharedMesh (the rest pose).
                Mesh mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh
                                                       : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || mesh.vertexCount == 0)
                {
                    continue;
                }
                // m maps the renderer's space into the prefab root's space, and the copy takes its
                // translation, rotation and lossy scale under parent, so it sits where it sat
                // relative to the prefab root.
                Matrix4x4 m = toSrc * r.transform.localToWorldMatrix;
                GameObject mine = new GameObject("m");
                mine.layer = parent.gameObject.layer;
                mine.transform.SetParent(parent, false);
                mine.transform.localPosition = m.GetColumn(3);
                mine.transform.localRotation = m.rotation;
                mine.transform.localScale = m.lossyScale;
                mine.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Meshes and materials are assigned as shared references, not duplicated, and the
                // copy gets no collider or script.
                mine.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                made++;
            }
            how = (shown == src.transform ? "whole prefab" : "its new look")
                + ": " + copied + " mesh, " + skinned + " skinned, " + nonMesh + " other renderer(s), " + skip.Count + " skipped";
            return made;
        }

        // Adds every part to the trailer, each copied from the first of its candidate prefabs found; a part
        // with nothing drawable is reported and stays empty.
        internal static void AddTo(GameObject trailer)
        {
            // The part objects are named "part_" plus the part name under the Root object; Show
            // and Apply find them by those names.
            GameObject root = new GameObject(Root);
            root.layer = trailer.layer;
            root.transform.SetParent(trailer.transform, false);
            List<string> made = new List<string>();
            List<string> not = new List<string>();
            for (int i = 0; i < Parts.Length; i++)
            {
                GameObject part = new GameObject("part_" + Parts[i].Name);
                part.layer = trailer.layer;
                part.transform.SetParent(root.transform, false);
                GameObject src = null;
                string found = null;
                foreach (string name in Parts[i].Candidates)
                {
                    src = Prefabs.FindPrefab(name);
                    if (src != null)
                    {
                        found = name;
                        break;
                    }
                }
                // A part without a prefab keeps its empty object, and this call doesn't set its
                // station entry.
                if (src == null)
                {
                    not.Add(Parts[i].Name + " (tried " + string.Join(", ", Parts[i].Candidates) + ")");
                    continue;
                }
                // Shared by every trailer: the last AddTo call decides each part's station name.
                _partStation[i] = src.GetComponent<CraftingStation>()?.m_name;
                int copies = CopyModel(src, part.transform, out string how);
                if (copies == 0)
                {
                    not.Add(Parts[i].Name + " (" + found + " found, but nothing drawable copied: " + how + ")");
                }
                // Puts the whole part tree on the trailer's layer, copies included.
                foreach (Transform c in part.GetComponentsInChildren<Transform>(true))
                {
                    c.gameObject.layer = trailer.layer;
                }
                made.Add(Parts[i].Name + "=" + found + " (" + copies + ")");
            }
            // The config layout is applied here, not a varcis_repairdeco session layout.
            Apply(trailer.transform, Current);
            Plugin.Diag("repair trailer: parts " + (made.Count > 0 ? string.Join(", ", made) : "none")
                        + (IsAuto(Cfg.RepairParts.Value) ? " (auto)" : " (from config)"));
            if (not.Count > 0)
            {
                Plugin.Warn("repair trailer: nothing to show for " + string.Join("; ", not)
                            + ". It's left out (looks only). Crafting stations in this game: " + StationNames());
            }
        }

        /// <summary>
        /// Lists the object names of the prefabs that carry a CraftingStation, or a placeholder
        /// when the scene isn't ready or none is found.
        /// </summary>
        private static string StationNames()
        {
            ZNetScene scene = Prefabs.Scene;
            if (scene == null)
            {
                return "(scene not ready)";
            }
            List<string> names = new List<string>();
            foreach (GameObject go in scene.m_prefabs)
            {
                if (go != null && go.GetComponent<CraftingStation>() != null)
                {
                    names.Add(go.name);
                }
            }
            return names.Count > 0 ? string.Join(", ", names) : "(none found)";
        }

        // Position / rotation / scale of each part.
        internal static void Apply(Transform trailer, Part[] parts)
        {
            Transform root = trailer.Find(Root);
            if (root == null)
            {
                return;
            }
            // Only parts present in both Parts and the given array are placed; missing part
            // objects are skipped.
            for (int i = 0; i < Parts.Length && i < parts.Length; i++)
            {
                Transform child = root.Find("part_" + Parts[i].Name);
                if (child == null)
                {
                    continue;
                }
                // Position and scale are local to the deco root, which has an identity local
                // transform, so they read as trailer-local; the turn is about Y only.
                child.localPosition = new Vector3(parts[i].X, parts[i].Y, parts[i].Z);
                child.localRotation = Quaternion.Euler(0f, parts[i].Yaw, 0f);
                child.localScale = Vector3.one * parts[i].Scale;
            }
        }

        /// <summary>
        /// Applies one layout to Prefabs.Repair and to each live repair trailer in
        /// VarcisTrailer.All.
        /// </summary>
        internal static void ApplyEverywhere(Part[] parts)
        {
            if (Prefabs.Repair != null)
            {
                Apply(Prefabs.Repair.transform, parts);
            }
            foreach (VarcisTrailer t in VarcisTrailer.All)
            {
                if (t != null && t.Repair)
                {
                    Apply(t.transform, parts);
                }
            }
        }

        // varcis_repairdeco's session tuning; without it, the config's layout.
        private static Part[] _live;

        /// <summary>
        /// Session values win over the config until the process ends; varcis_repairdeco auto sets
        /// them to the defaults rather than clearing them, so later config edits aren't followed
        /// once the command has been used.
        /// </summary>
        internal static Part[] Live => _live ?? Current;

        private static string Names()
        {
            List<string> names = new List<string>();
            foreach ((string, string[], Part) p in Parts)
            {
                names.Add(p.Item1);
            }
            return string.Join(", ", names);
        }

        internal static void Command(string[] args)
        {
            // The layout is cloned so a rejected command leaves _live untouched.
            Part[] parts = (Part[])Live.Clone();
            // args[0] is the command name; with no further argument, the current layout, its
            // config line and the usage are printed.
            if (args.Length == 1)
            {
                VarcisClient.Print("varcis_repairdeco: now" + Describe(parts) + "\n  config line: " + Line(parts)
                                 + "\n  usage: varcis_repairdeco <part> <side> <height> <along> [scale] [turn], or varcis_repairdeco auto"
                                 + "\n  parts: " + Names());
                return;
            }
            if (args.Length == 2 && args[1].Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                parts = AutoAll();
            }
            else
            {
                int index = IndexOf(args[1]);
                if (index < 0)
                {
                    VarcisClient.Print("varcis_repairdeco: unknown part '" + args[1] + "' (parts: " + Names() + ")");
                    return;
                }
                // The numbers are the arguments after the part name, joined by spaces: "galdr 0 2
                // 1 0.8 45" passes "0 2 1 0.8 45"; a part name alone fails here with the usage
                // hint.
                if (!TryParsePart(string.Join(" ", args, 2, args.Length - 2), out Part p))
                {
                    VarcisClient.Print("varcis_repairdeco: need three to five numbers: side height along [scale] [turn] (e.g. varcis_repairdeco forge 0.5 2.0 -1.1 1 90)");
                    return;
                }
                parts[index] = p;
            }
            // Kept for this session only and applied to all trailers; the printed line is what to
            // put in the config to keep it.
            _live = parts;
            ApplyEverywhere(parts);
            VarcisClient.Print("varcis_repairdeco: applied" + Describe(parts)
                             + "\n  to keep it, set [10 - Caravan] Repair trailer parts = " + Line(parts));
        }
    }
}
