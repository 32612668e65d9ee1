/*
 * Holds the client's copy of what the server has sent: the config bundle, the NPC list, and
 * callbacks waiting for responses. Tick runs every frame. While no config has arrived, it sends a
 * hello at most every five seconds, and it clears all state once the network instance is gone.
 * Handle sends each incoming envelope to its consumer by op. Responses are matched to Pending
 * callbacks by request id, after any items, actions and teleports they carry have been applied.
 * The Harmony patch also sends a hello as soon as the local player spawns.
 */
using System;
using System.Collections.Generic;
using SolnoNia.Net;
using SolnoNia.Shared;
using SolnoNia.UI;
using UnityEngine;

namespace SolnoNia.Client
{
    // What the server has told us about: the config bundle, the NPCs in the world, and any in-flight requests.
    internal static class ClientState
    {
        public static ConfigBundle Config { get; private set; }
        public static int ConfigVersion { get; private set; }
        /// <summary>
        /// Replaced as a whole on each "npcs" message rather than edited in place.
        /// </summary>
        public static List<NpcInfo> Npcs { get; private set; } = new List<NpcInfo>();

        /// <summary>
        /// Maps request id to the callback given to Send; an entry is removed when its response
        /// arrives, and all entries are dropped by Reset.
        /// </summary>
        private static readonly Dictionary<string, Action<Response>> Pending = new Dictionary<string, Action<Response>>();
        public static bool IsLocalAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

        /// <summary>
        /// Starts far in the past, so the first Tick with a spawned player sends a hello at once
        /// instead of waiting five seconds.
        /// </summary>
        private static float _lastHello = -100f;

        public static void Tick()
        {
            // A null network instance means the client has left the world. The non-null Config
            // check makes Reset run only once per session, not on every frame.
            if (ZNet.instance == null)
            {
                if (Config != null) Reset();
                return;
            }

            // Keeps retrying the hello every five seconds until a config arrives. For example,
            // after a hello at time 10, the next one can go at time 15.01.
            if (Config == null && Player.m_localPlayer != null && Time.time - _lastHello > 5f)
                SendHello();

            NpcPanel.Tick();
            NpcEditor.Tick();
            UI.ConfigEditor.Tick();
            QuestDesigner.Tick();
            DialoguePanel.Tick();
            QuestJournal.Tick();
            QuestClient.Tick();
            FactionClient.Tick();
            TerritoryClient.Tick();
            Npc.NpcPins.Tick();
        }

        public static void SendHello()
        {
            _lastHello = Time.time;
            NetChannel.SendToServer(Envelope.Request("hello", null));
        }

        /// <summary>
        /// Drops every piece of server-derived state and closes all panels, so nothing from the
        /// last session remains when joining another.
        /// </summary>
        private static void Reset()
        {
            Config = null;
            Npcs = new List<NpcInfo>();
            Pending.Clear();
            NpcPanel.Close();
            NpcEditor.Close();
            UI.ConfigEditor.Close();
            QuestDesigner.Close();
            DialoguePanel.Close();
            QuestJournal.Close();
            QuestClient.Reset();
            FactionClient.Reset();
            TerritoryClient.Reset();
            WritClient.Reset();
            Npc.NpcPins.Clear();
        }

        public static void Send(string op, object data, Action<Response> onResponse = null)
        {
            var env = Envelope.Request(op, data);
            // A callback is stored only when one is given; responses without one fall through to
            // Notify in HandleResponse.
            if (onResponse != null) Pending[env.RequestId] = onResponse;
            NetChannel.SendToServer(env);
        }

        public static void Handle(Envelope env)
        {
            if (env == null) return;

            switch (env.Op)
            {
                case "config":
                    // Replace makes deserialization create new collections instead of adding to
                    // the ones the ConfigBundle constructor may already fill, so default entries
                    // are not duplicated.
                    Config = env.Data.ToObject<ConfigBundle>(Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings { ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace }));
                    foreach (var p in Config.Profiles) p.FillDefaults();
                    // Rises by one on every config push.
                    ConfigVersion++;
                    Log.Info($"Received config: {Config.Profiles.Count} NPC profiles");
                    // The hammer gets a default profile only when none is selected, so an earlier
                    // choice survives config reloads.
                    if (string.IsNullOrEmpty(Npc.NpcHammer.SelectedProfile) && Config.Profiles.Count > 0)
                        Npc.NpcHammer.SelectedProfile = Config.Profiles[0].Id;
                    // Buffs are rebuilt on every config push, which also removes buffs dropped
                    // from the config.
                    BuffRegistry.Apply(Config.Buffs);
                    TerritoryClient.OnConfig();
                    WritClient.ReportKeys(true);
                    NpcPanel.OnConfigChanged();
                    QuestDesigner.OnConfigChanged();
                    break;

                case "npcs":
                    Npcs = env.Data.ToObject<NpcListMessage>()?.Npcs ?? new List<NpcInfo>();
                    Npc.NpcPins.Apply(Npcs);
                    break;

                case "state":
                    QuestClient.SetState(env.Data.ToObject<PlayerStateView>());
                    break;

                case "factions":
                    FactionClient.SetMembers(env.Data.ToObject<FactionMembersMessage>());
                    break;

                case "resp":
                    HandleResponse(env, env.Data.ToObject<Response>());
                    break;
            }
        }

        /// <summary>
        /// Side effects come first, so a response with no waiting callback still changes the
        /// inventory and runs its actions.
        /// </summary>
        private static void HandleResponse(Envelope env, Response r)
        {
            // Items and actions are applied regardless of which panel is open.
            foreach (var item in r.Give) InventoryHelper.Give(item);
            foreach (var item in r.Take) InventoryHelper.Take(item.Prefab, item.Stack);
            foreach (var action in r.Actions) QuestClient.RunAction(action);

            // The server may send the player to a location; close the panels first.
            if (r.Ok && r.TeleportTo != null && r.TeleportTo.Length >= 3 && Player.m_localPlayer != null)
            {
                var player = Player.m_localPlayer;
                NpcPanel.Close();
                DialoguePanel.Close();
                player.TeleportTo(new Vector3(r.TeleportTo[0], r.TeleportTo[1], r.TeleportTo[2]), player.transform.rotation, true);
            }

            // The null id is mapped to an empty string because Dictionary.TryGetValue throws on a
            // null key.
            if (Pending.TryGetValue(env.RequestId ?? "", out var cb))
            {
                // The entry is removed before the callback runs, so a callback that throws still
                // does not leave it in Pending.
                Pending.Remove(env.RequestId);
                try { cb(r); }
                catch (Exception e) { Log.Error($"Handling {r.Op} response failed: {e}"); }
            }
            else if (!string.IsNullOrEmpty(r.Message))
            {
                // The server's message appears on screen only when no callback took the response;
                // a callback has to show it itself.
                Notify(r.Message);
            }
        }

        public static void Notify(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
        }
    }

    // Ask the server for config once the local player has spawned.
    [HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerSpawnedPatch
    {
        /// <summary>
        /// Harmony postfix on Player.OnSpawned; only the local player's instance triggers the
        /// hello.
        /// </summary>
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) ClientState.SendHello();
        }
    }
}
