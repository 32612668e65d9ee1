/*
 * Keeps Minimap pins in step with the latest NPC list from Apply and with the NPCs reported
 * through Discovered. Neither of those touches the map; they only mark the state dirty. Tick, when
 * called while a Minimap exists, rebuilds once per batch of changes by removing every tracked pin
 * and adding one for each NPC that should show. Clear resets pins, discoveries and the list
 * together.
 */
using System.Collections.Generic;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.Npc
{
    // Map pins for NPCs: "always" pins are shown straight away, "discovered"
    // pins only once the NPC has been reported as discovered on this client.
    internal static class NpcPins
    {
        private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// Holds "user:id" keys from Key, and Apply does not clear it, so a re-sent list keeps the
        /// pins already discovered.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();
        private static List<NpcInfo> _current = new List<NpcInfo>();
        private static bool _dirty;

        public static void Apply(List<NpcInfo> npcs)
        {
            _current = npcs ?? new List<NpcInfo>();
            _dirty = true;
        }

        public static void Discovered(NpcComponent npc)
        {
            var zdo = npc.Zdo;
            if (zdo == null) return;
            // Add returns false for an NPC already seen, so only a new discovery forces a rebuild.
            if (Seen.Add(Key(zdo.m_uid.UserID, zdo.m_uid.ID)))
                _dirty = true;
        }

        public static void Tick()
        {
            // While there is no Minimap the flag stays set, so the rebuild happens on the first
            // Tick after the map exists.
            if (!_dirty || Minimap.instance == null) return;
            _dirty = false;
            Rebuild();
        }

        public static void Clear()
        {
            if (Minimap.instance != null)
                foreach (var p in Pins.Values)
                    Minimap.instance.RemovePin(p);
            Pins.Clear();
            Seen.Clear();
            _current = new List<NpcInfo>();
        }

        private static void Rebuild()
        {
            foreach (var p in Pins.Values)
                Minimap.instance.RemovePin(p);
            Pins.Clear();

            foreach (var n in _current)
            {
                // Built from the same ZDO user/id pair that Discovered uses, so the two keys
                // match.
                string key = Key(n.ZdoUser, n.ZdoId);
                bool show = n.MapPin == "always" || (n.MapPin == "discovered" && Seen.Contains(key));
                if (!show) continue;
                var pin = Minimap.instance.AddPin(new Vector3(n.X, n.Y, n.Z), Minimap.PinType.Icon1, n.Name, false, false);
                if (pin != null) Pins[key] = pin;
            }
        }

        /// <summary>
        /// For example, user 12 and id 7 give "12:7".
        /// </summary>
        private static string Key(long user, uint id) => user + ":" + id;
    }
}
