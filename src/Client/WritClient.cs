using System;
using System.Collections.Generic;
using System.Linq;
using SolnoNia.Shared;

namespace SolnoNia.Client
{
    /// <summary>
    /// The player's half of boss writs: writes a bought key onto the character and tells the
    /// server which boss keys this character holds. The keys are the character's own unique keys,
    /// not the world's global keys.
    /// </summary>
    internal static class WritClient
    {
        /// <summary>The keys last reported, comma-separated; null = nothing reported yet.</summary>
        private static string _reported;

        public static void Reset()
        {
            _reported = null;
        }

        /// <summary>A "grantKey" action: records the key a.Arg and acknowledges writ a.Extra,
        /// saying whether the character really holds the key now (the server refunds if not).</summary>
        public static void Grant(ClientAction a)
        {
            Player player = Player.m_localPlayer;
            if (a == null || player == null) return;

            bool ok = false;
            if (!string.IsNullOrWhiteSpace(a.Arg))
            {
                // The key is trimmed. ok is true only if the character holds the key afterwards.
                player.AddUniqueKey(a.Arg.Trim());
                ok = player.HaveUniqueKey(a.Arg.Trim());
            }
            // An unparsable Extra yields writ id 0.
            long.TryParse(a.Extra, out long writId);
            ClientState.Send("writ.ack", new WritAckRequest { WritId = writId, Ok = ok });
            // Not forced: sends only if the key set changed.
            ReportKeys(false);
        }

        /// <summary>Tells the server which configured boss keys this character holds, when they
        /// changed since the last report, or always when forced.</summary>
        public static void ReportKeys(bool force)
        {
            Player player = Player.m_localPlayer;
            ConfigBundle cfg = ClientState.Config;
            if (player == null || cfg == null) return;

            // Character keys are matched to configured boss keys case-insensitively.
            HashSet<string> mine = new HashSet<string>(player.GetUniqueKeys() ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            // Ordered by the config's boss list, not by the character's keys, so equal sets give
            // equal strings for the check below.
            string keys = string.Join(",", cfg.Settings.Writs.Bosses
                .Where(b => !string.IsNullOrEmpty(b.Key) && mine.Contains(b.Key))
                .Select(b => b.Key));

            if (!force && keys == _reported) return;
            _reported = keys;
            // An empty set is remembered but never sent.
            if (keys.Length == 0) return;   // nothing to record

            ClientState.Send("quest.event", new QuestEventRequest { Kind = "bosskeys", Target = keys });
        }
    }
}
