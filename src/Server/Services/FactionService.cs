using System;
using System.Linq;
using SolnoNia.Shared;

namespace SolnoNia.Server.Services;

/// <summary>
/// Faction membership is server-wide, so changes are pushed to all peers.
/// </summary>
internal static class FactionService
{
    /// <summary>Player id -> faction ids, for the peers that are online. Offline members are skipped.</summary>
    public static FactionMembersMessage Members()
    {
        // Keyed by the numeric character id from the ZDO, while the record is found by socket host
        // name. A peer whose ZDO is missing gives 0 and is left out. Players with no faction are
        // omitted.
        var m = new FactionMembersMessage();
        foreach (var peer in ZNet.instance.GetPeers())
        {
            var key = peer.m_socket?.GetHostName();
            // A peer's player id is on their character's ZDO.
            long playerId = ZDOMan.instance?.GetZDO(peer.m_characterID)?.GetLong("playerID") ?? 0L;
            if (key != null && playerId != 0 && ServerHost.Store.Data.Players.TryGetValue(key, out var data) && data.Factions.Count > 0)
                m.Members[playerId] = data.Factions.ToList();
        }
        // The listen host is not a network peer, so it is looked up by its own key.
        if (!ZNet.instance.IsDedicated())
        {
            var profile = Game.instance?.GetPlayerProfile();
            // Same "host_" key as ServerHost.Resolve. Skipped when there is no local profile.
            if (profile != null && ServerHost.Store.Data.Players.TryGetValue("host_" + profile.GetPlayerID(), out var data) && data.Factions.Count > 0)
                m.Members[profile.GetPlayerID()] = data.Factions.ToList();
        }
        return m;
    }

    /// <summary>Admin edit by character name, so someone can be moved without being online. Join keeps every faction they already belong to.</summary>
    public static Response Admin(Ctx ctx, AdminFactionRequest req)
    {
        if (!ctx.Admin)
            return ServerHost.Fail("Admins only.");
        // Actions are compared trimmed and lower-case, so "Join " works.
        var action = (req?.Action ?? "").Trim().ToLowerInvariant();
        if (action == "list")
        {
            // Membership is compared ignoring case, matching how join and leave treat ids.
            var lines = ServerHost.Config.Current.Factions.Select(f =>
                "  " + f.Id + " \"" + f.Name + "\": " + string.Join(", ", ServerHost.Store.Data.Players.Values.Where(p => p.Factions.Contains(f.Id, StringComparer.OrdinalIgnoreCase)).Select(p => p.Name)));
            return new Response { Ok = true, Message = "Factions:\n" + string.Join("\n", lines) };
        }
        // Names match ignoring case. If two records share a name, the first found in the
        // dictionary is edited. No match leaves Value null.
        var hit = ServerHost.Store.Data.Players.FirstOrDefault(kv => string.Equals(kv.Value.Name, req.PlayerName, StringComparison.OrdinalIgnoreCase));
        if (hit.Value == null)
            return ServerHost.Fail($"No player called '{req.PlayerName}' has been seen on this server.");
        var data = hit.Value;
        switch (action)
        {
            case "join":
                var def = ServerHost.Config.Current.GetFaction(req.FactionId);
                if (def == null)
                    return ServerHost.Fail($"No faction '{req.FactionId}'.");
                // The config's spelling of the id is stored, and a repeat join adds nothing.
                if (!data.Factions.Contains(def.Id, StringComparer.OrdinalIgnoreCase))
                    data.Factions.Add(def.Id);
                break;
            case "leave":
                // Removes every case variant. Leaving a faction the player is not in still
                // succeeds.
                data.Factions.RemoveAll(x => string.Equals(x, req.FactionId, StringComparison.OrdinalIgnoreCase));
                break;
            case "clear":
                data.Factions.Clear();
                break;
            default:
                return ServerHost.Fail("Usage: tsn faction <player> join|leave|clear <faction>, or tsn faction list");
        }
        // Logged only after a change has gone through.
        ServerHost.Store.Audit(ctx.Name, "admin.faction " + action + " " + data.Name + " " + req.FactionId);
        // ContextFor finds the target's connection if they are online, so their own state is
        // refreshed too.
        Changed(ServerHost.ContextFor(hit.Key, data));
        return new Response { Ok = true, Message = $"{data.Name} is now in: {(data.Factions.Count == 0 ? "no faction" : string.Join(", ", data.Factions))}" };
    }

    /// <summary>Membership can change who is hostile to whom, so push it to the whole server.</summary>
    public static void Changed(Ctx ctx)
    {
        ServerHost.BroadcastFactions();
        ServerHost.PushState(ctx);
    }
}
