using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using SolnoNia.Client;
using SolnoNia.Commands;
using SolnoNia.Net;
using SolnoNia.Npc;
using SolnoNia.Server;

namespace SolnoNia
{
    /// <summary>The BepInEx entry point: registers the channel, the NPC prefab and the console
    /// command, applies the Harmony patches and drives the server and client every frame.</summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "solnonia.servernpcs";
        public const string Name = "SolnoNia";
        public const string Version = "1.0.0";

        public static Plugin Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            NetChannel.Register();
            NpcPrefabs.Register();
            CommandManager.Instance.AddConsoleCommand(new TsnCommand());
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.Info($"{Name} {Version} loaded");
        }

        private void Update()
        {
            ServerHost.Tick();
            ClientState.Tick();
        }
    }
}
