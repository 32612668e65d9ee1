/*
 * Keeps a lookup of every placed NPC, keyed by its ZDO id, as a summary that clients receive. Scan
 * rebuilds the whole lookup from the world's ZDOs of one prefab. Refresh merges one ZDO's stored
 * fields with the profile that the current config resolves for it. RefreshAll re-reads the known
 * ids and drops those whose ZDO is gone. Message copies the entries into a list message for
 * sending.
 */
using System.Collections.Generic;
using System.Linq;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.Server
{
    internal class NpcRegistry
    {
        private readonly Dictionary<ZDOID, NpcInfo> _npcs = new Dictionary<ZDOID, NpcInfo>();

        public IEnumerable<NpcInfo> All => _npcs.Values;
        public int Count => _npcs.Count;

        public void Scan()
        {
            // Clearing first means an NPC whose ZDO no longer exists does not survive a rescan.
            _npcs.Clear();
            var zdos = new List<ZDO>();
            int cursor = 0;
            // The call is repeated until it returns true. The cursor carries the position between
            // calls, and zdos collects the results, so the loop body is empty.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("TSN_NPC", zdos, ref cursor)) { }

            foreach (var z in zdos)
                Refresh(z);
            Log.Info($"Found {_npcs.Count} placed NPCs");
        }

        /// <summary>Rebuild one NPC's entry from its ZDO and the current config.</summary>
        public NpcInfo Refresh(ZDO zdo)
        {
            if (zdo == null) return null;
            // When no profile resolves, the name falls back to the ZDO's own stored name, the role
            // to empty and the map pin to "none".
            var profile = NpcData.Effective(ServerHost.Config.Current, zdo);
            var pos     = zdo.GetPosition();

            var info = new NpcInfo
            {
                ZdoUser   = zdo.m_uid.UserID,
                ZdoId     = zdo.m_uid.ID,
                ProfileId = zdo.GetString("tsn_profile", ""),
                Name      = profile?.Name ?? zdo.GetString("tsn_name", ""),
                Role      = profile?.Role ?? "",
                MapPin    = profile?.Behaviour.MapPin ?? "none",
                X = pos.x, Y = pos.y, Z = pos.z,
            };
            // The indexer overwrites, so refreshing an id that is already known replaces its entry
            // instead of adding a second one.
            _npcs[zdo.m_uid] = info;
            return info;
        }

        /// <summary>Push changes after a config reload or a batch of customization edits.</summary>
        public void RefreshAll()
        {
            // The keys are copied first because entries are removed or replaced inside the loop.
            foreach (var id in _npcs.Keys.ToList())
            {
                var z = ZDOMan.instance.GetZDO(id);
                // A ZDO that can no longer be found means the NPC is gone, so its entry is dropped
                // rather than refreshed.
                if (z == null) _npcs.Remove(id);
                else Refresh(z);
            }
        }

        public void Remove(ZDOID id) => _npcs.Remove(id);

        public NpcListMessage Message() => new NpcListMessage { Npcs = _npcs.Values.ToList() };
    }
}
