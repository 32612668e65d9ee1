// Stand-in for Jotunn's managers except GUIManager (Jotunn can't be had here): NetworkManager (custom RPCs through
// ZRoutedRpc), CommandManager (console commands into Terminal.commands), PrefabManager (a prefab container kept
// across worlds, OnVanillaPrefabsAvailable, CreateEmptyPrefab, GetPrefab), PieceManager and ItemManager.
// Jotunn hooks ZNetScene.Awake, ObjectDB.Awake and Game.Start to put its custom content into each new world;
// the host calls the Register* methods at those points instead.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        private readonly List<CustomRPC> m_rpcs = new List<CustomRPC>();

        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            m_rpcs.Add(rpc);
            if (ZRoutedRpc.instance != null) rpc.Register(ZRoutedRpc.instance);
            return rpc;
        }

        /// <summary>Jotunn's Game.Start hook: the RPCs are registered with the new world's ZRoutedRpc.</summary>
        public void RegisterToZRoutedRpc()
        {
            foreach (var rpc in m_rpcs) rpc.Register(ZRoutedRpc.instance);
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();

        /// <summary>Adds the command to the game's console commands; typed arguments after the name go to Run.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (CustomCommands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase))) return;
            CustomCommands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()));
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised by the game host once the vanilla prefabs (ObjectDB, ZNetScene) are there.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private GameObject m_container;
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        /// <summary>Inactive and kept across worlds, so the prefabs in it never wake up or update.</summary>
        internal GameObject PrefabContainer
        {
            get
            {
                if (m_container != null) return m_container;
                m_container = new GameObject("Jotunn_PrefabContainer");
                m_container.SetActive(false);
                Object.DontDestroyOnLoad(m_container);
                return m_container;
            }
        }

        /// <summary>Stand-in: the host raises the event.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A cube prefab (MeshRenderer, MeshFilter, BoxCollider), with a ZNetView if asked.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(PrefabContainer.transform, false);
            if (addZNetView) prefab.AddComponent<ZNetView>().m_persistent = true;
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<MeshFilter>();
            prefab.AddComponent<BoxCollider>();
            return prefab;
        }

        /// <summary>A copy of a known prefab under a new name.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (source == null)
            {
                Debug.LogWarning("Jotunn: no prefab " + baseName + " to clone as " + name);
                return null;
            }
            var clone = Object.Instantiate(source, PrefabContainer.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Registers a custom prefab; the world's ZNetScene gets it.</summary>
        public void AddPrefab(GameObject prefab)
        {
            m_prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null) RegisterToZNetScene();
        }

        /// <summary>Own prefabs first, then the world's (ZNetScene), then the items (ObjectDB).</summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out var own) && own != null) return own;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        /// <summary>Jotunn's ZNetScene.Awake hook: the custom prefabs go into the new world's ZNetScene.</summary>
        public void RegisterToZNetScene()
        {
            var scene = ZNetScene.instance;
            foreach (var prefab in m_prefabs.Values.Where(p => p != null))
            {
                int hash = prefab.name.GetStableHashCode();
                if (scene.m_namedPrefabs.ContainsKey(hash)) continue;
                scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[hash] = prefab;
            }
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPieceTable> m_tables = new List<CustomPieceTable>();

        public void AddPieceTable(CustomPieceTable table)
        {
            if (m_tables.Any(t => t.PieceTablePrefab.name == table.PieceTablePrefab.name)) return;
            m_tables.Add(table);
        }

        /// <summary>A custom table by name, else a vanilla one (the build table of an item in ObjectDB).</summary>
        public PieceTable GetPieceTable(string name)
        {
            var own = m_tables.FirstOrDefault(t => t.PieceTablePrefab.name == name);
            if (own != null) return own.PieceTable;
            return ObjectDB.instance?.m_items.Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces)
                .FirstOrDefault(t => t != null && t.name == name);
        }

        /// <summary>The piece's prefab goes into the world (ZNetScene) and into its piece table.</summary>
        public bool AddPiece(CustomPiece piece)
        {
            var table = GetPieceTable(piece.PieceTable);
            if (table == null)
            {
                Debug.LogWarning("Jotunn: no piece table " + piece.PieceTable + " for " + piece.PiecePrefab.name);
                return false;
            }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            return true;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private readonly List<CustomItem> m_items = new List<CustomItem>();

        /// <summary>The item's prefab goes into the world (ZNetScene) and the items (ObjectDB).</summary>
        public bool AddItem(CustomItem item)
        {
            if (item.ItemPrefab == null) return false;
            if (m_items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            m_items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            if (ObjectDB.instance != null) RegisterToObjectDB();
            return true;
        }

        /// <summary>Jotunn's ObjectDB.Awake hook: the custom items go into the new world's ObjectDB.</summary>
        public void RegisterToObjectDB()
        {
            foreach (var item in m_items)
                if (!ObjectDB.instance.m_items.Contains(item.ItemPrefab)) ObjectDB.instance.m_items.Add(item.ItemPrefab);
        }
    }
}
