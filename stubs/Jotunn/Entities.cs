// Stand-in for Jotunn's entities (Jotunn can't be had here): CustomRPC, ConsoleCommand, CustomPiece, CustomItem and
// CustomPieceTable, and the configs they take (PieceConfig, ItemConfig, PieceTableConfig).
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A named RPC: packages sent to the server run the server handler, those sent to a client run the
    /// client handler. The handlers' coroutines run to the end at once.</summary>
    public class CustomRPC
    {
        public string Name { get; }
        private readonly Func<long, ZPackage, IEnumerator> m_serverReceive;
        private readonly Func<long, ZPackage, IEnumerator> m_clientReceive;

        internal CustomRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            Name = name;
            m_serverReceive = serverReceive;
            m_clientReceive = clientReceive;
        }

        internal void Register(ZRoutedRpc routed) => routed.Register(Name, Receive);

        /// <summary>Sends to one peer (a remote peer keeps it; this process, being the server, handles it).</summary>
        public void SendPackage(long target, ZPackage package)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Name, package);
        }

        private void Receive(long sender, ZPackage package)
        {
            var handler = ZNet.instance != null && ZNet.instance.IsServer() ? m_serverReceive : m_clientReceive;
            if (handler != null) Run(handler(sender, package));
        }

        /// <summary>
        /// Nested IEnumerators are stepped through in place, and any other yielded value, such as a
        /// WaitForSeconds, is passed over without waiting, unlike a Unity coroutine, which pauses
        /// on it.
        /// </summary>
        private static void Run(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
                if (routine.Current is IEnumerator inner) Run(inner);
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public class CustomPieceTable
    {
        public GameObject PieceTablePrefab { get; }
        public PieceTable PieceTable { get; }

        public CustomPieceTable(string name, PieceTableConfig config)
        {
            PieceTablePrefab = new GameObject(name);
            PieceTablePrefab.transform.SetParent(PrefabManager.Instance.PrefabContainer.transform, false);
            PieceTable = PieceTablePrefab.AddComponent<PieceTable>();
            PieceTable.m_canRemovePieces = config?.CanRemovePieces ?? true;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }

        /// <summary>
        /// fixReference is ignored here, whereas Jotunn uses it to mark the prefab so that its
        /// references to mock objects are swapped for the vanilla ones on registration.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            pieceConfig.Apply(Piece);
        }
    }

    /// <summary>An item made as a copy of a vanilla item under a new name.</summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            itemConfig.Apply(ItemDrop);
        }
    }
}

namespace Jotunn.Configs
{
    public class PieceTableConfig
    {
        public bool CanRemovePieces { get; set; } = true;
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public Sprite Icon { get; set; }

        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
            // A category that is not a Piece.PieceCategory name is dropped without notice here,
            // whereas Jotunn adds it as a new custom category.
            if (Category != null && Enum.TryParse(Category, true, out Piece.PieceCategory category)) piece.m_category = category;
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }

        internal void Apply(ItemDrop item)
        {
            var shared = item.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (PieceTable != null) shared.m_buildPieces = PieceManager.Instance.GetPieceTable(PieceTable);
        }
    }
}
