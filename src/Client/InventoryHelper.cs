using System.Collections.Generic;
using System.Linq;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.Client
{
    /// <summary>Coin + generic item accounting against the real inventory.</summary>
    internal static class InventoryHelper
    {
        /// <summary>
        /// Null until a local player exists; every caller then treats the inventory as empty and
        /// counts or takes nothing.
        /// </summary>
        private static Inventory Inv => Player.m_localPlayer?.GetInventory();

        /// <summary>What the server calls the currency: <c>Settings.Currency</c>. "Coin" is only a name.</summary>
        public static string Currency => ClientState.Config?.Settings.Currency ?? "Coins";

        public static string PrefabName(ItemDrop.ItemData item)
        {
            // Tries the stored drop prefab first, then an ObjectDB lookup by shared data, then the
            // raw shared name, so a name always comes back.
            if (item.m_dropPrefab) return item.m_dropPrefab.name;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item.m_shared) : null;
            return prefab ? prefab.name : item.m_shared.m_name;
        }

        /// <summary>The prefab's item data, for building rows and tooltips.</summary>
        public static ItemDrop.ItemData Template(string prefabName)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            return prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
        }

        public static string DisplayName(string prefabName)
        {
            ItemDrop.ItemData t = Template(prefabName);
            return t == null ? prefabName : Localization.instance.Localize(t.m_shared.m_name);
        }

        public static Sprite Icon(string prefabName)
        {
            ItemDrop.ItemData t = Template(prefabName);
            // Checks the icon array first so GetIcon is only called when there is an icon to
            // return.
            return t != null && t.m_shared.m_icons != null && t.m_shared.m_icons.Length > 0 ? t.GetIcon() : null;
        }

        /// <summary>How many plain copies the player holds. Plain means unequipped, base quality, no custom data.</summary>
        public static int Count(string prefabName)
        {
            Inventory inv = Inv;
            return inv == null ? 0
                : inv.GetAllItems().Where(i => IsPlain(i, prefabName)).Sum(i => i.m_stack);
        }

        /// <summary>Plain copies of the currency the player holds.</summary>
        public static int CountCoins()
        {
            return Count(Currency);
        }

        /// <summary>Everything the player holds whose prefab matches, regardless of quality or variant — for quest items that don't care about either.</summary>
        public static int CountAny(string prefabName)
        {
            Inventory inv = Inv;
            return inv == null ? 0
                : inv.GetAllItems().Where(i => string.Equals(PrefabName(i), prefabName, System.StringComparison.OrdinalIgnoreCase)).Sum(i => i.m_stack);
        }

        /// <summary>Removes up to <paramref name="amount"/> matching stacks and returns how many were removed.</summary>
        public static int Take(string prefabName, int amount)
        {
            Inventory inv = Inv;
            if (inv == null || amount <= 0) return 0;
            int taken = 0;
            // ToList copies the matches first because RemoveItem changes the inventory while this
            // loop runs.
            foreach (ItemDrop.ItemData stack in inv.GetAllItems().Where(i => IsPlain(i, prefabName)).ToList())
            {
                // Takes at most what is still owed, so with stacks of 30 and 30 and an amount of
                // 50 it removes 30 and then 20.
                int remove = Mathf.Min(stack.m_stack, amount - taken);
                inv.RemoveItem(stack, remove);
                taken += remove;
                if (taken >= amount) break;
            }
            return taken;
        }

        /// <summary>Takes the given amount of currency, or nothing if the player holds too little.</summary>
        public static bool TakeCoins(int amount)
        {
            if (amount <= 0) return true;
            // Counts first because Take removes whatever it can; without this check a short player
            // would lose coins and get no sale.
            if (CountCoins() < amount) return false;
            return Take(Currency, amount) == amount;
        }

        /// <summary>
        /// Removes the given stack and returns a record that can be handed back.
        /// Null and nothing removed if the item is no longer in the inventory (it was moved between the
        /// request and the reply).
        /// </summary>
        public static ItemRecord TakeStack(ItemDrop.ItemData item)
        {
            Inventory inv = Inv;
            if (inv == null || !inv.ContainsItem(item)) return null;

            // The record is made before removal so it shows the stack exactly as it was held.
            ItemRecord rec = ToRecord(item);
            if (!inv.RemoveItem(item)) return null;
            return rec;
        }

        /// <summary>A snapshot of an item's data.</summary>
        public static ItemRecord ToRecord(ItemDrop.ItemData d) => new ItemRecord
        {
            Prefab      = PrefabName(d),
            Stack       = d.m_stack,
            Quality     = d.m_quality,
            Variant     = d.m_variant,
            Durability  = d.m_durability,
            CrafterId   = d.m_crafterID,
            CrafterName = d.m_crafterName ?? "",
            WorldLevel  = d.m_worldLevel,
            CustomData  = d.m_customData != null ? new Dictionary<string, string>(d.m_customData) : new Dictionary<string, string>(),
            DisplayName = d.m_shared.m_name,
        };

        /// <summary>A server-sent item record materialised back into a real stack in the local player's inventory.</summary>
        public static void Give(ItemRecord rec)
        {
            Player player = Player.m_localPlayer;
            if (player == null || rec == null || rec.Stack <= 0) return;

            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(rec.Prefab) : null;
            ItemDrop.ItemData template = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (template == null)
            {
                Log.Error($"Can't give unknown item '{rec.Prefab}' x{rec.Stack}");
                ClientState.Notify($"Unknown item {rec.Prefab}; tell an admin.");
                return;
            }

            Inventory inv = player.GetInventory();
            // At least 1, so a zero max stack size cannot leave the loop stuck; a stack of 250
            // with a max of 100 arrives as 100, 100 and 50.
            int maxStack = Mathf.Max(1, template.m_shared.m_maxStackSize);
            int remaining = rec.Stack;
            while (remaining > 0)
            {
                int chunk = Mathf.Min(maxStack, remaining);
                remaining -= chunk;

                // Each chunk gets its own clone so no two stacks share one ItemData.
                ItemDrop.ItemData item = template.Clone();
                item.m_dropPrefab  = prefab;
                item.m_stack       = chunk;
                // Quality is never below 1.
                item.m_quality     = Mathf.Max(1, rec.Quality);
                item.m_variant     = rec.Variant;
                // A negative durability in the record means full durability.
                item.m_durability  = rec.Durability >= 0 ? rec.Durability : item.GetMaxDurability();
                item.m_crafterID   = rec.CrafterId;
                item.m_crafterName = rec.CrafterName ?? "";
                item.m_worldLevel  = rec.WorldLevel;
                // Copied so the new item and the record never share one dictionary.
                item.m_customData  = new Dictionary<string, string>(rec.CustomData ?? new Dictionary<string, string>());
                item.m_equipped    = false;

                // If CanAddItem refuses, AddItem is never tried and the chunk is dropped straight
                // away.
                if (!inv.CanAddItem(item, chunk) || !inv.AddItem(item))
                {
                    // Inventory full: drop at the player's feet rather than lose it.
                    Transform t = player.transform;
                    ItemDrop.DropItem(item, chunk, t.position + t.forward + Vector3.up, t.rotation);
                    ClientState.Notify("Inventory full; items dropped at your feet.");
                }
            }
        }

        /// <summary>Unequipped, base quality, and no custom data — the only state a plain NPC sale should ever involve.</summary>
        private static bool IsPlain(ItemDrop.ItemData i, string prefabName) =>
            !i.m_equipped && i.m_quality <= 1 &&
            (i.m_customData == null || i.m_customData.Count == 0) &&
            string.Equals(PrefabName(i), prefabName, System.StringComparison.OrdinalIgnoreCase);
    }
}
