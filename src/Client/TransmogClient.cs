using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SolnoNia.Client
{
    /// <summary>
    /// Transmog on the player's side. The look is kept on the item itself (its custom data), so it
    /// travels and is saved with it; worn, the item is drawn as the look's prefab and still does
    /// everything it did.
    /// </summary>
    internal static class TransmogClient
    {
        /// <summary>
        /// Key in the item's custom data. Renaming it orphans every look already saved on items.
        /// </summary>
        private const string LookKey = "TSN_look";

        /// <summary>The prefab this item looks like, or null.</summary>
        public static string LookOf(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null) return null;
            // An empty value counts as no look.
            return item.m_customData.TryGetValue(LookKey, out string look) && !string.IsNullOrEmpty(look) ? look : null;
        }

        /// <summary>Sets the item's look (null clears it) and redraws the local player.</summary>
        public static void SetLook(ItemDrop.ItemData item, string look)
        {
            if (item == null) return;
            if (string.IsNullOrEmpty(look))
                item.m_customData?.Remove(LookKey);
            else
            {
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                item.m_customData[LookKey] = look;
            }

            Player player = Player.m_localPlayer;
            // Redraws at once. SetupVisEquipmentPatch then swaps in the look.
            if (player != null) player.SetupVisEquipment(player.m_visEquipment, false);
        }

        /// <summary>Null when the typed look can go on this item, otherwise why not.</summary>
        public static string Validate(ItemDrop.ItemData item, string typed)
        {
            if (string.IsNullOrWhiteSpace(typed)) return "Type the prefab name of a look first.";
            // The trimmed name is used both for the prefab lookup and for the blocked list.
            typed = typed.Trim();

            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(typed) : null;
            ItemDrop.ItemData look = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (look == null) return $"There's no item called {typed}.";

            // The look must have the same item type, for example a helmet look on a helmet.
            if (item == null || look.m_shared.m_itemType != item.m_shared.m_itemType)
                return "That look is for another slot. Same slot type only.";

            var blocked = ClientState.Config?.Settings.Transmog.BlockedLooks;
            if (blocked != null && blocked.Any(b => string.Equals(b, typed, System.StringComparison.OrdinalIgnoreCase)))
                return "That look isn't allowed here.";
            return null;
        }
    }

    /// <summary>Draws worn items that have a look as the look's prefab.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    internal static class SetupVisEquipmentPatch
    {
        static void Postfix(Humanoid __instance, VisEquipment visEq)
        {
            // Only players. As a postfix, it overrides what the game just set up.
            if (!(__instance is Player player) || visEq == null) return;

            string look;
            if ((look = TransmogClient.LookOf(player.m_helmetItem)) != null) visEq.SetHelmetItem(look);
            if ((look = TransmogClient.LookOf(player.m_chestItem)) != null) visEq.SetChestItem(look);
            if ((look = TransmogClient.LookOf(player.m_legItem)) != null) visEq.SetLegItem(look);
            // Shoulder and left-hand items keep the worn item's variant.
            if ((look = TransmogClient.LookOf(player.m_shoulderItem)) != null) visEq.SetShoulderItem(look, player.m_shoulderItem.m_variant);
            if ((look = TransmogClient.LookOf(player.m_rightItem)) != null) visEq.SetRightItem(look);
            if ((look = TransmogClient.LookOf(player.m_leftItem)) != null) visEq.SetLeftItem(look, player.m_leftItem.m_variant);
        }
    }
}
