// Stand-in for Valheim's items, pieces and status effects (Valheim's game code can't be had here): ItemDrop with
// ItemData/SharedData, Inventory (stacks up to the max stack), ObjectDB (item prefabs, recipes, status effects),
// StatusEffect, SE_Stats, SEMan, Piece with its requirements, PieceTable, Recipe and EffectList.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Models the game's items, inventories, status effects and build pieces. When an item drop wakes,
/// it links its shared data to the ObjectDB prefab of the same name, then restores stack,
/// durability, quality, crafter and custom data from its ZDO if it has one. An inventory holds item
/// data in a flat list of at most width times height entries: it tops up stacks with the same name,
/// quality and world level before taking new slots, and on load rebuilds each saved item from its
/// ObjectDB prefab by name. SEMan keeps per-character clones of ObjectDB status effects, advances
/// them each update and drops those whose time has run out.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23,
        }

        /// <summary>What every item of a prefab has in common (shared between them).</summary>
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
            public bool m_teleportable = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_food;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;

            public SharedData Clone() => (SharedData)MemberwiseClone();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    // Unity copies the item data with the object; its shared data is joined up with the prefab's in Awake.
    internal override void ResetCopy()
    {
        base.ResetCopy();
        m_itemData = m_itemData.Clone();
        m_itemData.m_shared = m_itemData.m_shared.Clone();
    }

    private void Awake()
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        var template = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (template != null)
        {
            m_itemData.m_dropPrefab = prefab;
            m_itemData.m_shared = template.m_itemData.m_shared;
        }
        m_nview = GetComponent<ZNetView>();
        Load();
    }

    /// <summary>Writes the item's own data into its ZDO, so the item is the same after the world is loaded again.</summary>
    public void Save()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName ?? "");
        zdo.Set("dataCount", m_itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in m_itemData.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i++, kv.Value);
        }
    }

    private void Load()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        var d = m_itemData;
        d.m_stack = Mathf.Min(zdo.GetInt("stack", d.m_stack), Mathf.Max(1, d.m_shared.m_maxStackSize));
        d.m_durability = zdo.GetFloat("durability", d.m_durability);
        d.m_quality = zdo.GetInt("quality", d.m_quality);
        d.m_variant = zdo.GetInt("variant", d.m_variant);
        d.m_worldLevel = zdo.GetInt("worldLevel", d.m_worldLevel);
        d.m_crafterID = zdo.GetLong("crafterID", d.m_crafterID);
        d.m_crafterName = zdo.GetString("crafterName", d.m_crafterName);
        int count = zdo.GetInt("dataCount", 0);
        if (count > 0) d.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < count; i++) d.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    /// <summary>Puts a copy of the item on the ground.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

/// <summary>A grid of slots; each item takes one slot and stacks up to its max stack.</summary>
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    /// <summary>
    /// Items here carry no grid position and slots are only counted, whereas the game's Inventory
    /// places each item at a grid position.
    /// </summary>
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public System.Action m_onChanged;

    /// <summary>
    /// The background sprite is ignored in this stub, while the game's Inventory keeps it.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);

    private void Changed() => m_onChanged?.Invoke();

    private IEnumerable<ItemDrop.ItemData> FreeStacks(ItemDrop.ItemData item) => m_inventory.Where(i =>
        i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality &&
        i.m_worldLevel == item.m_worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = FreeStacks(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack)
                   + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize);
        return room >= stack;
    }

    /// <summary>Fills the stacks of the same item first, then takes a new slot. False (nothing added) when it doesn't fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var stack in FreeStacks(item).ToList())
        {
            int moved = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
            if (left == 0) break;
        }
        while (left > 0)
        {
            var part = m_inventory.Contains(item) ? item.Clone() : item;
            part.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    /// <summary>Adds new items made from the prefab; the one placed last, or null when they don't fit.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var template = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (template == null) return null;
        var item = template.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>Removes that many of the item with this (shared) name, from the smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality))
                     .OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>How many items with this (shared) name are held.</summary>
    public int CountItems(string name, int quality = -1) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            bool equipped = pkg.ReadBool();
            var data = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int j = 0; j < n; j++) data[pkg.ReadString()] = pkg.ReadString();

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var template = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (template == null)
            {
                Debug.LogWarning("Unknown item " + prefabName + " in inventory " + m_name + " dropped");
                continue;
            }
            var item = template.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_equipped = equipped;
            item.m_customData = data;
            m_inventory.Add(item);
        }
        Changed();
    }
}

/// <summary>The item prefabs, the recipes and the status effects of the game.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);

    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) =>
        m_items.FirstOrDefault(i => i != null && i.GetComponent<ItemDrop>()?.m_itemData.m_shared == shared);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    /// <summary>Seconds it lasts; 0 = until removed.</summary>
    public float m_ttl;
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) character.Message(m_startMessageType, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public float GetRemaningTime() => m_ttl - m_time;
    public void ResetTime() => m_time = 0f;
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public float m_addMaxCarryWeight;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_tickInterval;
    public float m_healthPerTick;
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;
    private float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval <= 0f) return;
        m_tickTimer += dt;
        if (m_tickTimer < m_tickInterval) return;
        m_tickTimer = 0f;
        if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick, true);
    }

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel != Skills.SkillType.None && (m_skillLevel == skill || m_skillLevel == Skills.SkillType.All))
            level += m_skillLevelModifier;
    }
}

/// <summary>A character's status effects: copies of the ObjectDB ones, which run out after their time.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(se => se.NameHash() == nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        var se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList()) se.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(se => se.IsDone());
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, All = 100 }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_groundOnly;
    public bool m_allowedInDungeons;
    public PieceCategory m_category = PieceCategory.Misc;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    public void SetCreator(long uid)
    {
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null) nview.GetZDO().Set("creator", uid);
    }
}

/// <summary>The pieces a build tool can place.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>Effects played on an event (sounds, particles); there is nothing to show them, so none are made.</summary>
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => new GameObject[0];
}
