/*
 * Builds the TSN_NPC network prefab once vanilla prefabs are available and offers it as a piece in
 * its own piece table. That table is reached through an NPC Hammer item cloned from the stock
 * Hammer. Create is hooked to Jotunn's OnVanillaPrefabsAvailable event and guarded by _created, so
 * later firings of the event register nothing twice. The prefab starts as an empty Jotunn prefab
 * without mesh or collider, keeps a persistent network identity, synchronises position and
 * rotation, and carries NpcComponent. Errors during setup are logged, not thrown.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SolnoNia.Npc
{
    internal static class NpcPrefabs
    {
        public const string PrefabName = "TSN_NPC";
        public const string HammerName = "TSN_NpcHammer";
        public const string TableName = "_TSNNpcTable";

        /// <summary>
        /// Valheim's stable string hash, the form in which prefab identities are compared, which
        /// lets IsOurs check a hash against this prefab.
        /// </summary>
        public static readonly int PrefabHash = PrefabName.GetStableHashCode();

        private static bool _created;

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        public static bool IsOurs(int prefabHash) => prefabHash == PrefabHash;

        private static void Create()
        {
            if (_created) return;
            // Set before the try, so a failed attempt is not retried when the event fires again.
            _created = true;

            try
            {
                // The second argument asks Jotunn to add a ZNetView, which is what GetComponent
                // below relies on.
                var prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
                // Removes any mesh, mesh filter or box collider the empty prefab carries, so the
                // object has no shape of its own; a component that is absent is simply skipped.
                foreach (var type in new[] { typeof(MeshRenderer), typeof(MeshFilter), typeof(BoxCollider) })
                {
                    var comp = prefab.GetComponent(type);
                    if (comp) Object.DestroyImmediate(comp);
                }

                var netView = prefab.GetComponent<ZNetView>();
                // A persistent ZDO stays saved with the world, and m_distant false means it is not
                // handled as a distant object.
                netView.m_persistent = true;
                netView.m_distant = false;

                var sync = prefab.AddComponent<ZSyncTransform>();
                sync.m_syncPosition = true;
                sync.m_syncRotation = true;
                // Scale is not synced, because the visual's size comes from each client scaling
                // its own holder from the profile.
                sync.m_syncScale = false;

                prefab.AddComponent<NpcComponent>();

                var hammer = PrefabManager.Instance.GetPrefab("Hammer");
                // Borrows the stock Hammer's first icon; a missing hammer, item, shared data or
                // icon array leaves the icon null.
                var icon = hammer ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons?[0] : null;

                var piece = prefab.AddComponent<Piece>();
                piece.m_name = "Server NPC";
                piece.m_description = "Places an NPC. Shift+E on it afterwards to edit.";
                piece.m_icon = icon;
                // Together with CanRemovePieces = false on the table, this keeps placed NPCs from
                // being deconstructed.
                piece.m_canBeRemoved = false;
                piece.m_groundOnly = false;
                piece.m_allowedInDungeons = true;
                piece.m_enabled = true;
                // An empty requirement list makes placing the piece free.
                piece.m_resources = new Piece.Requirement[0];
                piece.m_placeEffect = new EffectList();
                piece.m_category = Piece.PieceCategory.Misc;

                PieceManager.Instance.AddPieceTable(new CustomPieceTable(TableName, new PieceTableConfig
                {
                    CanRemovePieces = false
                }));
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
                {
                    Name = "Server NPC",
                    Description = "Places an NPC using the selected profile (tsn select <profile>). Shift+E on it afterwards to edit.",
                    PieceTable = TableName,
                    Category = "Misc",
                    Icon = icon
                }));

                // Clones the vanilla Hammer under a new name and points it at the NPC table, so
                // equipping it opens that table instead of the normal build pieces.
                ItemManager.Instance.AddItem(new CustomItem(HammerName, "Hammer", new ItemConfig
                {
                    Name = "NPC Hammer",
                    Description = "Admin tool: builds Server NPCs. Get one with 'tsn hammer'.",
                    PieceTable = TableName
                }));

                Log.Info("Registered NPC prefab, piece and hammer");
            }
            catch (System.Exception e)
            {
                Log.Error($"Couldn't register NPC prefabs: {e}");
            }
        }
    }
}
