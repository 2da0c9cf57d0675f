using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    /// <summary>
    /// Everything about a player's own actions: travelling in and out, receiving the RPC replies,
    /// remembering where to put them back, and watching whether they are still standing inside their shell.
    /// </summary>
    internal static class VarcisClient
    {
        internal const string RpcExitReq   = "TordaVik_ExitReq";
        internal const string RpcExitResp  = "TordaVik_ExitResp";
        internal const string RpcListReq   = "TordaVik_ListReq";
        internal const string RpcListResp  = "TordaVik_ListResp";
        internal const string RpcGotoReq   = "TordaVik_GotoReq";
        internal const string RpcGotoResp  = "TordaVik_GotoResp";
        internal const string RpcWagonPlaced = "TordaVik_WagonPlaced";
        internal const string RpcLinkReq   = "TordaVik_LinkReq";
        internal const string RpcLinkResp  = "TordaVik_LinkResp";

        // Exit response codes — so the client knows WHY and can say so accurately.
        internal const int ExitNotInPocket = 0;      // server has never heard of this varcis
        internal const int ExitToWagon     = 1;      // ok — here, it's where you parked
        internal const int ExitWagonGone   = 2;      // the wagon was taken out: server falls back

        // ---------------------------------------------------------------- RPCs

        internal static void RegisterRpcs()
        {
            // When no routed RPC instance exists, nothing is registered, so this must be called
            // again once one exists.
            var r = ZRoutedRpc.instance;
            if (r == null) return;
            r.Register<Vector3>(RpcExitReq, PocketServer.RPC_ExitReq);
            r.Register<int, Vector3, Quaternion>(RpcExitResp, RPC_ExitResp);
            r.Register(RpcListReq, PocketServer.RPC_ListReq);
            r.Register<string>(RpcListResp, RPC_ListResp);
            r.Register<int>(RpcGotoReq, PocketServer.RPC_GotoReq);
            r.Register<int, Vector3>(RpcGotoResp, RPC_GotoResp);
            r.Register(RpcWagonPlaced, PocketServer.RPC_WagonPlaced);
            r.Register<ZDOID, int, int>(RpcLinkReq, PocketServer.RPC_LinkReq);
            r.Register<ZDOID, int, string>(RpcLinkResp, VarcisTrailer.RPC_LinkResp);
            r.Register<int>("TordaVik_RepairReq", PocketServer.RPC_RepairReq);
            r.Register<int, string>("TordaVik_RepairInfo", RepairTrailer.RPC_RepairInfo);
            r.Register<int>("TordaVik_RepairInfoReq", PocketServer.RPC_RepairInfoReq);
            Packing.RegisterRpcs(r);
        }

        /// <summary>The peer hosting the world. Everything goes here, so the answer is always consistent.</summary>
        internal static long Server
        {
            get
            {
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    var s = ZNet.instance.GetServerPeer();
                    // Returns 0 when the server peer is not yet known.
                    return s != null ? s.m_uid : 0L;
                }
                // On the hosting peer, or before ZNet exists, requests are routed to this peer's
                // own session id.
                return ZDOMan.GetSessionID();
            }
        }

        // ---------------------------------------------------------------- entering

        // The player the "it's bigger on the inside!" line is still owed to. Set by whichever
        // door they came through, fulfilled the first time they're seen standing in the rooms.
        private static int _welcomePid;
        private static float _welcomeAt;
        internal const string SeenKey = "TordaVik.seen";

        private static bool HasSeen(Player p, int pid)
        {
            // Both sides are wrapped in commas so that only whole ids match. For example, with
            // "12,30" stored, pid 1 is checked as ",1," against ",12,30,", which does not match.
            return p.m_customData.TryGetValue(SeenKey, out var s) &&
                   ("," + s + ",").Contains("," + pid + ",");
        }

        private static void MarkSeen(Player p, int pid)
        {
            p.m_customData.TryGetValue(SeenKey, out var s);
            // Appends without checking for duplicates. Welcome clears _welcomePid right after this
            // call, so each pocket is added at most once per arming.
            p.m_customData[SeenKey] = string.IsNullOrEmpty(s) ? pid.ToString() : s + "," + pid;
        }

        /// <summary>
        /// The player has been moved through a door. Remembers where they came from (when outside the
        /// pocket band), arms the welcome line for a pocket they have not seen yet, and teleports them in.
        /// </summary>
        internal static void Enter(Player p, Vector3 arrive, int pid = 0, Vector3? look = null)
        {
            // A pid of 0, or a pocket already seen, arms no welcome. Resetting _welcomeAt makes
            // the 0.75 s delay start over from this arrival.
            _welcomePid = (pid > 0 && !HasSeen(p, pid)) ? pid : 0;
            _welcomeAt = 0f;

            // The entry spot is saved only from outside the band. Moving between pockets, or a
            // goto from inside, keeps the original outside point for Fallback.
            if (!K.InPocketBand(p.transform.position))
                p.m_customData[K.EntryKey] = K.Ser(p.transform.position);

            // With no look direction given, the player faces +X on arrival.
            if (!p.TeleportTo(arrive, Quaternion.LookRotation(look ?? Vector3.right), false))
                p.Message(MessageHud.MessageType.Center, "You can't travel right now — try again in a moment.");
        }

        // ---------------------------------------------------------------- exit

        private static bool _exitPending;
        private static float _exitSentAt;

        /// <summary>
        /// Ask the server where "your wagon" is, right now, and go there.
        /// <para>
        /// The server alone sees all clients' points and remembers which wagon each player placed,
        /// so the client does not compute the answer; it asks the one party that has it.
        /// </para>
        /// </summary>
        internal static void RequestExit(bool fromCommand)
        {
            var me = Player.m_localPlayer;
            if (me == null || ZRoutedRpc.instance == null) return;
            if (!K.InPocketBand(me.transform.position))
            {
                if (fromCommand) Print("varcis_exit: you're not inside a varcis.");
                return;
            }
            // A second request within 5 seconds of one still pending is dropped. After that, Tick
            // gives up on the first and falls back, so a request is never held open for longer
            // than about 5 seconds.
            if (_exitPending && Time.time - _exitSentAt < 5f) return;
            _exitPending = true;
            _exitSentAt = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(Server, RpcExitReq, me.transform.position);
            if (fromCommand) Print("varcis_exit: asking the server where your wagon is…");
        }

        private static void RPC_ExitResp(long sender, int code, Vector3 pos, Quaternion rot)
        {
            // Drops any reply that no pending request is waiting for, including one that arrives
            // after Tick's 5-second timeout has already run the fallback. This keeps the player
            // from being teleported twice.
            if (!_exitPending) return;
            _exitPending = false;
            var me = Player.m_localPlayer;
            if (me == null) return;

            // The server knows where the wagon is: go there.
            if (code == ExitToWagon)
            {
                if (!me.TeleportTo(pos, rot, false))
                    me.Message(MessageHud.MessageType.Center, "You can't travel right now — try again in a moment.");
                return;
            }
            Fallback(me, code == ExitWagonGone
                ? "Your wagon is gone."
                : "The server doesn't know this varcis.");
        }

        private static void Fallback(Player p, string why)
        {
            Vector3 to;
            string where;
            // A saved entry that lies inside the pocket band is treated as unusable, so the
            // fallback moves on to the bed or the world spawn.
            if (p.m_customData.TryGetValue(K.EntryKey, out var s) && K.TryDeser(s, out to) && !K.InPocketBand(to))
                where = "where you entered";
            else
            {
                var pf = Game.instance ? Game.instance.GetPlayerProfile() : null;
                if (pf != null && pf.HaveCustomSpawnPoint())
                {
                    to = pf.GetCustomSpawnPoint();
                    where = "your bed";
                }
                else if (ZoneSystem.instance != null && Game.instance != null &&
                         ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out to))
                    where = "the world spawn";
                else
                {
                    // No spawn location known at all.
                    to = new Vector3(0f, 40f, 0f);
                    where = "the world centre";
                }
            }
            p.Message(MessageHud.MessageType.Center, why + " Returning you to " + where + ".");
            // The 0.5 m lift avoids landing inside the ground. A distant teleport is used because
            // these destinations can be anywhere in the world.
            if (!p.TeleportTo(to + Vector3.up * 0.5f, p.transform.rotation, true))
                p.Message(MessageHud.MessageType.Center, "You can't travel right now — use the Exit door again in a moment.");
        }

        // ---------------------------------------------------------------- responses (all just Print)

        private static void RPC_ListResp(long sender, string text) => Print(text);

        /// <summary>
        /// varcis_goto's answer: a destination that is travelled to exactly like a door,
        /// with the packing checks bypassed for the duration.
        /// </summary>
        private static void RPC_GotoResp(long sender, int ok, Vector3 arrive)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            if (ok != 1)
            {
                Print("varcis_goto: no such pocket, or you're not an admin.");
                return;
            }
            // The finally block restores the flag even if Enter throws. The bypass covers only the
            // synchronous Enter call.
            Packing.Bypass = true; // deliberate intervention — exactly like going back in through a door
            try
            {
                Enter(me, arrive, _gotoPid);
            }
            finally { Packing.Bypass = false; }
        }

        private static int _gotoPid;

        internal static void RequestList()
        {
            if (ZRoutedRpc.instance == null) { Print("varcis_list: not connected to a world."); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(Server, RpcListReq);
        }

        internal static void RequestGoto(int pid)
        {
            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null)
                { Print("varcis_goto: not in a world."); return; }
            // The goto reply carries no pid, so the id is kept here for the welcome check. A
            // second goto sent before the first reply arrives overwrites it.
            _gotoPid = pid;
            ZRoutedRpc.instance.InvokeRoutedRPC(Server, RpcGotoReq, pid);
        }

        internal static void Print(string text)
        {
            // The console takes one string per line. The plugin log receives the whole text at
            // once.
            if (Console.instance != null)
                foreach (var line in text.Split('\n'))
                    Console.instance.AddString(line);
            Plugin.Info(text);
        }

        // ---------------------------------------------------------------- the integrity watchdog
        //
        // A player standing in the pocket band but outside every shell's rooms is put back at the
        // arrival point of the nearest shell, as long as it is close enough to be theirs.

        private static float _nextGuard;

        private static void Guard(Player p)
        {
            if (p == null || p.IsTeleporting() || p.IsDead() || Time.time < _nextGuard) return;
            // Runs at most four times a second.
            _nextGuard = Time.time + 0.25f;

            Vector3 pos = p.transform.position;
            if (!K.InPocketBand(pos)) return; // not in the rooms: nothing to guard

            PocketShell nearest = null;
            float best = float.MaxValue;
            foreach (var s in PocketShell.All)
            {
                if (s == null) continue;
                // One shell containing the player, within a 1.5 m margin, is enough to stop the
                // check, even if a nearer shell exists.
                if (s.Inside(pos, 1.5f)) return; // standing in their rooms: nothing to do
                float d = Vector3.Distance(s.transform.position, pos);
                if (d < best) { best = d; nearest = s; }
            }
            // Beyond 300 m the nearest shell is not assumed to be the player's own, so the player
            // is left where they are.
            if (nearest == null || best > 300f) return; // too far from any shell: not our place to help

            Plugin.Diag($"player left the rooms of pocket {nearest.Pid} at {K.V(pos)}; putting them back inside");
            p.Message(MessageHud.MessageType.Center, "You're back inside the varcis.");
            p.TeleportTo(nearest.ArriveWorld, nearest.ArriveRotation, false);
        }

        // ---------------------------------------------------------------- the welcome line

        private static void Welcome(Player p)
        {
            if (_welcomePid == 0 || p == null) return;
            if (p.IsTeleporting() || !K.InPocketBand(p.transform.position))
            {
                _welcomeAt = 0f;
                return;
            }
            // A value of 0 means the greeting is armed but not yet timed. The first frame seen
            // standing in the band starts a 0.75 s delay. Teleporting or leaving the band resets
            // it.
            if (_welcomeAt == 0f) { _welcomeAt = Time.time + 0.75f; return; }
            if (Time.time < _welcomeAt) return;
            p.Message(MessageHud.MessageType.Center, "It's bigger on the inside!");
            MarkSeen(p, _welcomePid);
            _welcomePid = 0;
        }

        // ---------------------------------------------------------------- build preview diagnostics

        private static readonly FieldInfo _rayMask = AccessTools.Field(typeof(Player), "m_placeRayMask");
        private static readonly FieldInfo _maxDist = AccessTools.Field(typeof(Player), "m_maxPlaceDistance");
        private static readonly FieldInfo _ghostF = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static float _nextGhostLog;

        private static void GhostDiagnostics(Player p)
        {
            if (!Plugin.Debug || p == null) return;
            if (Time.time < _nextGhostLog) return;
            // Only matters inside the rooms, and only while the player is actually placing something.
            if (!K.InPocketBand(p.transform.position) || !p.InPlaceMode()) return;

            var ghost = _ghostF?.GetValue(p) as GameObject;
            // Logs only when a ghost exists but is hidden, which is the case this diagnostic is
            // for.
            if (ghost == null || ghost.activeSelf) return;
            if (GameCamera.instance == null) return;
            // The 2 s throttle is set only after those checks, so frames that are skipped do not
            // delay the next useful log.
            _nextGhostLog = Time.time + 2f;

            // A mask of -1 hits every layer when the field cannot be found.
            int mask = _rayMask != null ? (int)_rayMask.GetValue(p) : -1;
            float reach = _maxDist != null ? (float)_maxDist.GetValue(p) : 0f;

            var cam = GameCamera.instance.transform;
            string hit;
            if (Physics.Raycast(cam.position, cam.forward, out var h, 50f, mask))
            {
                var c = h.collider;
                // Falls back to the player's position when there is no eye transform.
                float d = Vector3.Distance(p.m_eye != null ? p.m_eye.position : p.transform.position, h.point);
                hit = $"hits '{c.name}' on '{c.transform.root.name}' " +
                      $"(layer {LayerMask.LayerToName(c.gameObject.layer)}" +
                      (c.attachedRigidbody ? $", HAS A RIGIDBODY: '{c.attachedRigidbody.name}'" : "") +
                      $") at {d:0.0} m from your eyes (reach {reach:0.0} m)";
            }
            else
                hit = "hits nothing within 50 m";

            Plugin.Diag($"build preview hidden in a pocket while placing '{ghost.name}': the placement ray {hit}");
        }

        // ---------------------------------------------------------------- the per-frame work

        internal static void Tick()
        {
            var me = Player.m_localPlayer;
            Guard(me);
            GhostDiagnostics(me);
            if (PovCompat.Applied) PovCompat.PreviewDiagnostics(me);
            Welcome(me);
            Packing.Tick();
            MapPins.Tick();
            ItemRescue.Tick();

            // The server never answered (server without TordaVik installed): take them home rather than
            // leave them stranded with no way out but the door.
            if (_exitPending && Time.time - _exitSentAt > 5f)
            {
                _exitPending = false;
                if (me != null && K.InPocketBand(me.transform.position))
                    Fallback(me, "The server didn't answer.");
            }

            // Weather: while the player stands in the rooms, force a clear local environment,
            // and hand it back once they have left.
            if (!Systems.Environment || EnvMan.instance == null) return;

            // When the option is turned off, only an override this code set is released.
            if (!Cfg.ClearWeather.Value)
            {
                // An empty name clears the forced environment.
                if (_weMadeItClear) { EnvMan.instance.SetForceEnvironment(""); _weMadeItClear = false; }
                return;
            }
            // A player who is teleporting counts as outside the rooms, so the clear weather is not
            // forced during the transition.
            bool inRooms = me != null && !me.IsTeleporting() && K.InPocketBand(me.transform.position);

            if (inRooms && !_weMadeItClear)
            {
                EnvMan.instance.SetForceEnvironment("Clear");
                _weMadeItClear = true;
            }
            else if (!inRooms && _weMadeItClear)
            {
                // Wait until they are no longer teleporting before clearing the override.
                if (me == null || !me.IsTeleporting())
                {
                    EnvMan.instance.SetForceEnvironment("");
                    _weMadeItClear = false;
                }
            }
        }
        /// <summary>
        /// Records that this code forced the weather. Because of it, the override is cleared only
        /// when it was set here.
        /// </summary>
        private static bool _weMadeItClear;
    }
}
