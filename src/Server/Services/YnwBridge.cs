/*
 * Finds another plugin's public query methods once, by reflection through the BepInEx plugin list,
 * and uses them to ask whether a player holds a named key. HasKey maps the text of the returned
 * value to present or missing, giving true or false, and null when the answer is unknown.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace SolnoNia.Server.Services
{
    /// <summary>
    /// Query side of the You Are Not Worthy bridge: asks whether a player has a key.
    /// </summary>
    internal static class YnwBridge
    {
        private static bool _resolved;
        /// <summary>
        /// Both stay null when the plugin or its methods are missing; Installed checks only the
        /// peer query.
        /// </summary>
        private static MethodInfo _queryPeer, _queryLocal;

        public static bool Installed
        {
            get { Resolve(); return _queryPeer != null; }
        }

        private static void Resolve()
        {
            if (_resolved)
                return;
            // Set before the lookup, so a failed or missing bind is not retried on later calls.
            _resolved = true;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue("examplemodder.YouAreNotWorthy", out var info) || info.Instance == null)
                    return;
                var api = info.Instance.GetType().Assembly.GetType("YouAreNotWorthy.YouAreNotWorthyApi");
                _queryPeer = api?.GetMethod("QueryPeer", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(ZNetPeer), typeof(string) }, null);
                _queryLocal = api?.GetMethod("QueryLocal", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(string) }, null);
                Log.Info(_queryPeer != null ? "You Are Not Worthy found; boss writs will check its keys" : "You Are Not Worthy present but its API wasn't found");
            }
            catch (Exception ex)
            {
                Log.Warn("Couldn't bind to You Are Not Worthy: " + ex.Message);
            }
        }

        /// <summary>True/false when YNW is there and the player's state is known;
        /// null when there's no YNW, so callers can treat “don't know” separately from “no”.</summary>
        public static bool? HasKey(Ctx ctx, string key)
        {
            Resolve();
            if (_queryPeer == null)
                return null;
            try
            {
                object result = null;
                // Remote players are queried through their peer. With no peer, only a player id
                // starting with host_ falls back to the local query.
                var peer = ZNet.instance.GetPeer(ctx.Peer);
                if (peer != null)
                    result = _queryPeer.Invoke(null, new object[] { peer, key });
                else if (ctx.PlayerId.StartsWith("host_") && _queryLocal != null)
                    result = _queryLocal.Invoke(null, new object[] { key });
                else
                    return null;
                // Matching is done on the result's text, so no reference to the other plugin's
                // types is needed; unknown states give null.
                switch (result?.ToString())
                {
                    case "PersonalPresent":
                    case "SharedPresent":
                        return true;
                    case "PersonalMissing":
                    case "SharedMissing":
                        return false;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Any reflection or query error is logged and treated as unknown.
                Log.Warn("YNW query failed: " + ex.Message);
                return null;
            }
        }
    }
}
