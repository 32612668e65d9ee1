/*
 * Carries Envelope messages between clients and the server over one Jotunn RPC, writing each
 * Envelope into a ZPackage as a single JSON string. A send whose target is the local machine does
 * not go over the network: a server sending to the server, or anyone addressing its own UID, calls
 * the handler directly. Packages that arrive are unpacked and passed to ServerHost.Handle or
 * ClientState.Handle, depending on which side receives them, and exceptions are logged rather than
 * thrown. Register must run before any send that reaches the network, because those sends use the
 * RPC handle it stores.
 */
using System;
using System.Collections;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using SolnoNia.Shared;
using SolnoNia.Client;
using SolnoNia.Server;
using UnityEngine;

namespace SolnoNia.Net
{
    // The whole protocol is a single RPC; the JSON inside stays evolvable.
    internal static class NetChannel
    {
        /// <summary>
        /// Pack and Unpack share these settings, so null members are left out of the JSON, and an
        /// omitted member reads back as its type's default.
        /// </summary>
        internal static readonly JsonSerializerSettings Json = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// Set only by Register, and every network send calls through it.
        /// </summary>
        private static CustomRPC _rpc;

        public static void Register()
        {
            // The first callback runs for packages that arrive at the server and the second for
            // those that arrive at a client.
            _rpc = NetworkManager.Instance.AddRPC("TSN_Channel", OnServerReceive, OnClientReceive);
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        public static void SendToServer(Envelope env)
        {
            if (ZNet.instance == null) return;
            // A server, including a listen host, has no server peer to send to, so the message
            // goes straight to ServerHost with the local UID as the sender.
            if (IsServer)
            {
                ServerHost.Handle(ZNet.GetUID(), env);
                return;
            }
            _rpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), Pack(env));
        }

        public static void SendToClient(long peer, Envelope env)
        {
            if (ZNet.instance == null) return;
            // Addressing the local UID, for example the server replying to its own host player, is
            // delivered in-process to ClientState.
            if (peer == ZNet.GetUID())
            {
                ClientState.Handle(env);
                return;
            }
            _rpc.SendPackage(peer, Pack(env));
        }

        public static void Broadcast(Envelope env)
        {
            if (ZNet.instance == null) return;
            // Pack runs once per peer, so each peer gets its own package. The local player on a
            // non-dedicated host is reached by the direct call below.
            foreach (var peer in ZNet.instance.GetPeers())
                _rpc.SendPackage(peer.m_uid, Pack(env));
            if (!ZNet.instance.IsDedicated()) ClientState.Handle(env);
        }

        private static ZPackage Pack(Envelope env)
        {
            var pkg = new ZPackage();
            pkg.Write(JsonConvert.SerializeObject(env, Json));
            return pkg;
        }

        private static Envelope Unpack(ZPackage pkg)
        {
            // Reads the one string that Pack writes, so the two must stay in step.
            return JsonConvert.DeserializeObject<Envelope>(pkg.ReadString(), Json);
        }

        private static IEnumerator OnServerReceive(long sender, ZPackage pkg)
        {
            try
            {
                ServerHost.Handle(sender, Unpack(pkg));
            }
            catch (Exception e)
            {
                Log.Error($"Server failed to handle message from {sender}: {e}");
            }
            // The handling is synchronous, and the iterator form only satisfies the RPC callback
            // signature.
            yield break;
        }

        private static IEnumerator OnClientReceive(long sender, ZPackage pkg)
        {
            try
            {
                ClientState.Handle(Unpack(pkg));
            }
            catch (Exception e)
            {
                Log.Error($"Client failed to handle message: {e}");
            }
            yield break;
        }
    }
}
