/*
 * Decides which worn items a player can repair in a repair trailer linked to a Varcis, using
 * station names and levels the server sends as text. Stations parses the cached text for each
 * Varcis id and, while nothing has arrived, asks the server again no sooner than every 5 s;
 * RPC_RepairInfo stores the reply and clears each matching trailer's RepairNextCheck so Tick
 * rebuilds the decoration on its next call. Tick, HoverLines and Use all read that same cache. Use
 * runs each worn item through Check and reports the counts in one message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TordaVik
{
    // The repair trailer: linked to a Varcis, pressing [E] in it repairs the player's worn items with the
    // crafting stations the server reports inside that Varcis, following the game's own repair rules.
    internal static class RepairTrailer
    {
        internal const string DefaultName = "Varcis Repair Trailer";

        private static readonly Dictionary<int, string> _info = new Dictionary<int, string>();           // pid -> "name:level;name:level" as sent by the server
        /// <summary>
        /// pid -&gt; Time.time of the last request sent to the server; entries stay after the reply
        /// arrives, until Reset.
        /// </summary>
        private static readonly Dictionary<int, float> _asked = new Dictionary<int, float>();
        private static readonly Dictionary<string, CraftingStation> _stationPrefabs = new Dictionary<string, CraftingStation>();  // name -> prefab, for the repair effect

        /// <summary>
        /// Outcome of Check for one item: Repair at a station inside, TooLow when a matching
        /// station is inside but below the recipe's level, NotHere when no matching station is
        /// inside, Never when the item can't be repaired at all.
        /// </summary>
        private enum Verdict
        {
            Repair,
            TooLow,
            NotHere,
            Never
        }

        /// <summary>
        /// Swaps angle brackets for look-alike characters so a wagon name can't open or close
        /// rich-text tags in the hover text.
        /// </summary>
        private static string Safe(string s) => s.Replace("<", "‹").Replace(">", "›");

        /// <summary>
        /// Empties the station cache and the request times, so the next Stations call asks the
        /// server again at once.
        /// </summary>
        internal static void Reset()
        {
            _info.Clear();
            _asked.Clear();
        }

        /// <summary>
        /// Keeps the server's reply for a Varcis id, storing null as empty (which parses as no
        /// stations), and zeroes RepairNextCheck on every repair trailer with that id so its
        /// decoration is refreshed on its next Tick instead of up to a second later.
        /// </summary>
        internal static void RPC_RepairInfo(long sender, int pid, string data)
        {
            _info[pid] = data ?? "";
            foreach (VarcisTrailer t in VarcisTrailer.All)
            {
                if (t != null && t.Repair && t.Pid == pid) t.RepairNextCheck = 0f;
            }
        }

        // The stations inside the Varcis, or null while they're not known yet; the server is asked at most
        // once every 5 s.
        internal static List<(string Name, int Level)> Stations(int pid)
        {
            if (pid <= 0)
            {
                return null;
            }
            // Unknown id: a request goes out only if none was sent for it or the last one was more
            // than 5 s ago, and null tells callers to show a waiting state.
            if (!_info.TryGetValue(pid, out string data))
            {
                if (ZRoutedRpc.instance != null && (!_asked.TryGetValue(pid, out float asked) || Time.time - asked > 5f))
                {
                    _asked[pid] = Time.time;
                    ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, "TordaVik_RepairReq", pid);
                }
                return null;
            }
            List<(string, int)> stations = new List<(string, int)>();
            foreach (string entry in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // LastIndexOf keeps any colon inside the name; an entry with no name, no colon or
                // a non-integer level is skipped, so "a:3;bad;b:2" gives (a, 3) and (b, 2).
                int colon = entry.LastIndexOf(':');
                if (colon > 0 && int.TryParse(entry.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int level))
                {
                    stations.Add((entry.Substring(0, colon), level));
                }
            }
            return stations;
        }

        /// <summary>
        /// Rebuilds the trailer's decoration from the station list at most once a second, and only
        /// when the key changes; RepairShown holds the last key passed to RepairDeco.Show.
        /// </summary>
        internal static void Tick(VarcisTrailer t)
        {
            if (Time.time < t.RepairNextCheck)
            {
                return;
            }
            t.RepairNextCheck = Time.time + 1f;                  // checked once a second
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;                                          // the deco shows on clients and the host, never on a dedicated server
            }
            // The key is each station name followed by ';', in the server's order, e.g. "a;b;"; an
            // unlinked trailer or an unknown list gives "", which hides every part.
            string key = "";
            if (t.Linked)
            {
                List<(string, int)> stations = Stations(t.Pid);
                if (stations != null)
                {
                    foreach ((string name, _) in stations)
                    {
                        key += name + ";";
                    }
                }
            }
            if (key == t.RepairShown)
            {
                return;
            }
            t.RepairShown = key;
            RepairDeco.Show(t.transform, key);
        }

        /// <summary>
        /// Builds the status lines added under the trailer's hover name: link state, the stations
        /// inside with their levels (e.g. "Repairs with: a 3, b 2") and the two key hints; when
        /// linked, reading the station list here also sends a server request while the list is
        /// unknown.
        /// </summary>
        internal static string HoverLines(VarcisTrailer t, bool pending)
        {
            string lines = "";
            if (pending)
            {
                lines += "\n<color=#a0a0a0>Linking…</color>";
            }
            else if (t.HasRoom)
            {
                VarcisWagon lead = VarcisTrailer.LeadFor(t.Pid);
                lines += "\n<color=#a0a0a0>Repairs · " + (t.Linked ? "following " + (lead != null ? "'" + Safe(lead.WagonName) + "'" : "its Varcis") : "not linked") + "</color>";
            }
            if (!t.Linked)
            {
                lines += "\n<color=#a0a0a0>Not linked: nothing to repair</color>";
            }
            else
            {
                List<(string, int)> stations = Stations(t.Pid);
                if (stations == null)
                {
                    lines += "\n<color=#a0a0a0>Checking the stations inside…</color>";
                }
                else if (stations.Count == 0)
                {
                    lines += "\n<color=#a0a0a0>No repair stations inside</color>";
                }
                else
                {
                    List<string> parts = new List<string>();
                    foreach ((string name, int level) in stations)
                    {
                        parts.Add(name + " " + level);
                    }
                    lines += "\n<color=#a0a0a0>Repairs with: " + string.Join(", ", parts) + "</color>";
                }
            }
            lines += "\n[<color=yellow><b>$KEY_Use</b></color>] Repair gear";
            lines += "\n[<color=yellow><b>$KEY_Crouch + $KEY_Use</b></color>] " + (t.Linked ? "Unlink" : "Link to Varcis");
            return lines;
        }

        // [E] on the repair trailer: every worn item that one of the stations inside can repair is put back to
        // full durability; the message tells which items need a higher station or one that isn't inside.
        internal static bool Use(VarcisTrailer t, Player player)
        {
            // Use returns true on every path, including those that only show a message.
            if (!t.Linked)
            {
                player.Message(MessageHud.MessageType.Center, "Not linked: nothing to repair. Link it to a Varcis first.");
                return true;
            }
            List<(string Name, int Level)> stations = Stations(t.Pid);
            if (stations == null)
            {
                player.Message(MessageHud.MessageType.Center, "Checking the stations inside…");
                return true;
            }
            if (stations.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "No repair stations inside");
                return true;
            }

            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
            player.GetInventory().GetWornItems(worn);
            int done = 0, away = 0;
            // Too-low counts per station name, kept in ordinal order so the message lists them the
            // same way each time.
            SortedDictionary<string, int> lows = new SortedDictionary<string, int>(StringComparer.Ordinal);
            string atWhat = null;
            foreach (ItemDrop.ItemData item in worn)
            {
                Verdict v = Check(player, item, stations, out string station);
                if (v == Verdict.Repair)
                {
                    // The skill gain is the share of durability that was missing, read before
                    // durability is reset: 25 of 100 left raises Crafting by 0.75.
                    player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / item.GetMaxDurability());
                    item.m_durability = item.GetMaxDurability();
                    done++;
                    if (atWhat == null) atWhat = station;
                }
                else if (v == Verdict.TooLow)
                {
                    lows[station] = lows.TryGetValue(station, out int n) ? n + 1 : 1;
                }
                else if (v == Verdict.NotHere)
                {
                    away++;
                }
            }

            // E.g. two repaired, one too low at station a and one needing an absent station gives
            // "Repaired 2 items · 1 needs a higher a · 1 needs a station that isn't inside"; with
            // nothing worn it's "Nothing to repair".
            string msg = done > 0 ? "Repaired " + done + (done == 1 ? " item" : " items")
                       : worn.Count == 0 ? "Nothing to repair" : "Nothing repaired";
            foreach (KeyValuePair<string, int> kv in lows)
            {
                msg += " · " + kv.Value + (kv.Value == 1 ? " needs a higher " : " need a higher ") + kv.Key;
            }
            if (away > 0)
            {
                msg += " · " + away + (away == 1 ? " needs a station that isn't inside" : " need stations that aren't inside");
            }
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(msg));

            if (done > 0)
            {
                PlayRepairEffect(atWhat, t.transform.position);
            }
            Plugin.Diag("repair trailer: " + player.GetPlayerName() + " repaired " + done + " of " + worn.Count
                      + " worn item(s); too low " + lows.Count + " kind(s), not here " + away);
            return true;
        }

        // The game's repair rule against the stations inside: the recipe's repair or crafting station (any
        // station for items from a lower world level), at the recipe's minimum station level.
        private static Verdict Check(Player player, ItemDrop.ItemData item, List<(string Name, int Level)> stations, out string station)
        {
            // Requires a non-empty station list, since the no-cost branch takes the first entry;
            // Use checks Count before calling.
            station = null;
            if (!item.m_shared.m_canBeReparied)
            {
                return Verdict.Never;
            }
            if (player.NoCostCheat())
            {
                station = stations[0].Name;                      // no-cost mode: the first station will do
                return Verdict.Repair;
            }
            Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            if (recipe == null || (recipe.m_craftingStation == null && recipe.m_repairStation == null))
            {
                return Verdict.Never;
            }
            // An item from a lower world level matches every station inside, but must still meet
            // the recipe's minimum level.
            bool leveled = item.m_worldLevel < Game.m_worldLevel;
            string low = null;
            foreach ((string name, int level) in stations)
            {
                bool atIt = leveled
                    || (recipe.m_repairStation != null && recipe.m_repairStation.m_name == name)
                    || (recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == name);
                if (!atIt)
                {
                    continue;
                }
                // Station levels count as at most 4, so a level-6 station is tested as 4 against
                // m_minStationLevel. The first matching station in list order that is high enough
                // does the repair; otherwise the first matching but too-low one is reported.
                if (Mathf.Min(level, 4) >= recipe.m_minStationLevel)
                {
                    station = name;
                    return Verdict.Repair;
                }
                low ??= name;
            }
            if (low != null)
            {
                station = low;
                return Verdict.TooLow;
            }
            return Verdict.NotHere;
        }

        /// <summary>
        /// Plays the repairing station's done-effect 2 m above the trailer; nothing plays when the
        /// name is empty, the scene isn't up or no prefab carries that station.
        /// </summary>
        private static void PlayRepairEffect(string stationName, Vector3 at)
        {
            if (string.IsNullOrEmpty(stationName) || ZNetScene.instance == null)
            {
                return;
            }
            // Lookups are cached per name, misses as null, so the scene's prefab list is scanned
            // at most once per station name; Reset doesn't clear this cache.
            if (!_stationPrefabs.TryGetValue(stationName, out CraftingStation prefab))
            {
                prefab = null;
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    CraftingStation cs = go != null ? go.GetComponent<CraftingStation>() : null;
                    if (cs != null && cs.m_name == stationName)
                    {
                        prefab = cs;
                        break;
                    }
                }
                _stationPrefabs[stationName] = prefab;
            }
            try
            {
                prefab?.m_repairItemDoneEffects?.Create(at + Vector3.up * 2f, Quaternion.identity, null, 1f);
            }
            catch (Exception e)
            {
                Plugin.Diag("repair trailer: repair effect failed: " + e.Message);
            }
        }

        // varcis_repairinfo [Varcis id]: asks the server for the stations inside; without the id, for the
        // nearest linked repair trailer within 20 m.
        internal static void InfoCommand(string[] args)
        {
            if (ZRoutedRpc.instance == null)
            {
                VarcisClient.Print("varcis_repairinfo: not connected to a world.");
                return;
            }
            // args[0] is the command itself. An id that isn't a number prints the usage; an id of
            // 0 or below falls through to the nearest-trailer search, just like no id.
            int pid = 0;
            if (args.Length >= 2 && !int.TryParse(args[1], out pid))
            {
                VarcisClient.Print("usage: varcis_repairinfo [Varcis id] (see varcis_list)");
                return;
            }
            if (pid <= 0)
            {
                Player player = Player.m_localPlayer;
                // Only linked repair trailers strictly closer than 20 m count, and the closest one
                // wins.
                float best = 20f;
                if (player != null)
                {
                    foreach (VarcisTrailer t in VarcisTrailer.All)
                    {
                        if (t != null && t.Repair && t.Linked)
                        {
                            float d = Vector3.Distance(t.transform.position, player.transform.position);
                            if (d < best)
                            {
                                best = d;
                                pid = t.Pid;
                            }
                        }
                    }
                }
                if (pid <= 0)
                {
                    VarcisClient.Print("varcis_repairinfo: no linked repair trailer within 20 m; give a Varcis id (see varcis_list).");
                    return;
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, "TordaVik_RepairInfoReq", pid);
        }
    }
}
