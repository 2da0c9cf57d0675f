using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    // Map pins for placed caravans.  A caravan is pinned at its wagon when that wagon is loaded, and at its stored world spot otherwise.  The pins use the
    // wagon's icon, are kept in step once a second, and are removed when the caravan is packed or gone.  Player pins inside a pocket are shown at the caravan's
    // spot, and pins in the pocket band are hidden while the map draws its pins.
    internal static class MapPins
    {
        private static readonly Dictionary<int, Minimap.PinData> _pins = new Dictionary<int, Minimap.PinData>();
        private static readonly HashSet<Minimap.PinData> _ours = new HashSet<Minimap.PinData>();
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> _allPins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> _playerPins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_playerPins");
        private static float _next;
        private static bool _inPins;
        private static Sprite _icon;

        internal static void Changed()
        {
            // Forces a full refresh on the next Tick.
            _next = 0f;
        }

        private static Sprite Icon()
        {
            if (_icon == null && Prefabs.Wagon != null) _icon = Prefabs.Wagon.GetComponent<Piece>()?.m_icon;
            return _icon;
        }

        internal static void Tick()
        {
            Minimap minimap = Minimap.instance;
            Player local = Player.m_localPlayer;
            if (minimap == null || local == null || Time.time < _next) return;
            _next = Time.time + 1f;
            Cfg.PinMode caravanPins = Cfg.CaravanPins.Value;
            long me = local.GetPlayerID();
            List<Minimap.PinData> all = _allPins.Invoke(minimap);

            // Loaded wagons by caravan id: their live position and name win over the stored ones.
            Dictionary<int, VarcisWagon> wagons = new Dictionary<int, VarcisWagon>();
            foreach (VarcisWagon w in VarcisWagon.All)
            {
                ZDO zdo = w != null ? w.ZdoPublic : null;
                // A wagon without lv_pid is filed under 0. A later wagon with the same id replaces
                // an earlier one.
                if (zdo != null) wagons[zdo.GetInt("lv_pid", 0)] = w;
            }

            HashSet<int> live = new HashSet<int>();
            if (caravanPins != Cfg.PinMode.Off)
            {
                foreach (Packing.Packed c in Packing.Caravans.Values)
                {
                    if (c.IsPacked || !c.Placed) continue;
                    if (caravanPins == Cfg.PinMode.Mine && c.Creator != me) continue;
                    VarcisWagon w;
                    // The stored spot has no height, so a fixed y of 30 is used.
                    Vector3 at = wagons.TryGetValue(c.Pid, out w) ? w.transform.position : new Vector3(c.WX, 30f, c.WZ);
                    // The live name is copied into the caravan, so the label check below sees a
                    // rename.
                    if (wagons.TryGetValue(c.Pid, out w) && !string.IsNullOrEmpty(w.ZdoPublic.GetString("lv_name", ""))) c.Name = w.ZdoPublic.GetString("lv_name", "");
                    live.Add(c.Pid);
                    Minimap.PinData pin;
                    // A pin that has dropped out of the minimap's list is made again.
                    if (!_pins.TryGetValue(c.Pid, out pin) || !all.Contains(pin))
                    {
                        if (pin != null) _ours.Remove(pin);
                        pin = minimap.AddPin(at, Minimap.PinType.Icon3, c.Label, false, false, 0L, default(Splatform.PlatformUserID));
                        Sprite icon = Icon();
                        if (icon != null) pin.m_icon = icon;
                        _pins[c.Pid] = pin;
                        _ours.Add(pin);
                    }
                    else
                    {
                        // The pin moves only when it is over 0.5 m off (0.25 squared).
                        if ((pin.m_pos - at).sqrMagnitude > 0.25f) pin.m_pos = at;
                        // A relabelled caravan gets a fresh pin on the next pass.
                        if (pin.m_name != c.Label)
                        {
                            minimap.RemovePin(pin);
                            _ours.Remove(pin);
                            _pins.Remove(c.Pid);
                            // The pid stays in live, so the cleanup below leaves it alone. The
                            // fresh pin comes next frame, not a second later.
                            _next = 0f;
                        }
                    }
                }
            }

            List<int> gone = new List<int>();
            foreach (KeyValuePair<int, Minimap.PinData> kv in _pins) { if (!live.Contains(kv.Key)) gone.Add(kv.Key); }
            foreach (int k in gone)
            {
                Minimap.PinData pin = _pins[k];
                if (all.Contains(pin)) minimap.RemovePin(pin);
                _ours.Remove(pin);
                _pins.Remove(k);
            }
        }

        internal static void Clear()
        {
            _pins.Clear();
            _ours.Clear();
        }

        // Player pins inside a placed caravan's pocket are shown at the caravan's world spot.
        public static void PlayerPinsPostfix(Minimap __instance)
        {
            if (!Cfg.HideInsidePins.Value) return;
            foreach (Minimap.PinData p in _playerPins.Invoke(__instance))
            {
                if (p == null || !K.InPocketBand(p.m_pos)) continue;
                Packing.Packed c = Packing.CaravanAt(p.m_pos);
                // This overwrites the pin's stored position, not just where it is drawn.
                if (c != null && c.Placed && !c.IsPacked) p.m_pos = new Vector3(c.WX, 30f, c.WZ);
            }
        }

        public static void UpdatePinsPrefix()
        {
            // IsPointVisiblePrefix hides pocket-band points only between this and
            // UpdatePinsPostfix.
            _inPins = true;
        }

        public static void UpdatePinsPostfix()
        {
            _inPins = false;
        }

        public static bool IsPointVisiblePrefix(Vector3 __0, ref bool __result)
        {
            if (!_inPins || !Cfg.HideInsidePins.Value || !K.InPocketBand(__0)) return true;
            __result = false;
            return false;
        }
    }
}
