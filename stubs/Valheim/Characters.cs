// Stand-in for Valheim's characters (Valheim's game code can't be had here): Character (health, damage, death with
// drops and a boss's defeat key), Humanoid (inventory, equipment drawn through VisEquipment, pickup), Player (the
// local player: identity, messages, building, crafting checks, PvP, unique keys, death), HitData, Skills, BaseAI,
// CharacterDrop, SpawnSystem and VisEquipment. The methods the plugin patches with Harmony are public and not inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        var go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    /// <summary>Health at level 1.</summary>
    public float m_health = 10f;
    public HitData m_lastHit;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected int m_level = 1;
    protected float m_currentHealth;
    protected bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        m_lastHit = null;
        m_dead = false;
        if (m_nview != null && m_nview.GetZDO() != null) m_level = m_nview.GetZDO().GetInt("level", 1);
        m_currentHealth = GetMaxHealth();
    }

    private void Update() => m_seman.Update(Time.deltaTime);

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public int GetLevel() => m_level;
    public virtual bool IsPlayer() => false;
    public virtual bool IsDead() => m_dead;
    public virtual bool IsPVPEnabled() => false;
    public string GetHoverName() => Localization.instance.Localize(m_name);

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("level", level);
        m_currentHealth = GetMaxHealth();
    }

    public float GetMaxHealth() => m_health * m_level;
    public float GetHealth() => m_currentHealth;

    /// <summary>
    /// showText is ignored in this stub. In Valheim's game it shows the healed amount as floating
    /// text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_dead) return;
        m_currentHealth = Mathf.Min(GetMaxHealth(), m_currentHealth + hp);
    }

    /// <summary>What the game shows this character; only the local player sees anything.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>Applies a hit: between players only when both have PvP on. At no health the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead) return;
        var attacker = hit.GetAttacker();
        if (attacker != null && attacker != this && attacker.IsPlayer() && IsPlayer() && !(attacker.IsPVPEnabled() && IsPVPEnabled()))
            return;
        m_lastHit = hit;
        // The raw total is taken off at once in this stub. Valheim's game first applies the
        // character's resistances to each damage type.
        m_currentHealth -= hit.GetTotalDamage();
        if (m_currentHealth > 0f) return;
        m_currentHealth = 0f;
        OnDeath();
    }

    /// <summary>Drops the loot on the ground, sets a boss's defeat key and removes the character from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem;
    public VisEquipment m_visEquipment;
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_rightItem = m_leftItem = m_chestItem = m_legItem = m_helmetItem = m_shoulderItem = m_utilityItem = m_ammoItem = null;
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    public Inventory GetInventory() => m_inventory;

    private IEnumerable<ItemDrop.ItemData> Equipped() =>
        new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem }.Where(i => i != null).Distinct();

    // An equipped item that leaves the inventory is taken off.
    private void OnInventoryChanged()
    {
        foreach (var item in Equipped().ToList())
            if (!m_inventory.ContainsItem(item)) UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && Equipped().Contains(item);

    /// <summary>Puts an inventory item into the slot its type goes to, taking off what was there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        var t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (var item in Equipped().ToList()) UnequipItem(item, false);
    }

    private void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>Tells the VisEquipment which prefab each slot shows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        if (!isRagdoll)
        {
            visEq.SetLeftItem(PrefabOf(m_leftItem), m_leftItem?.m_variant ?? 0);
            visEq.SetRightItem(PrefabOf(m_rightItem));
        }
        visEq.SetChestItem(PrefabOf(m_chestItem));
        visEq.SetLegItem(PrefabOf(m_legItem));
        visEq.SetHelmetItem(PrefabOf(m_helmetItem));
        visEq.SetShoulderItem(PrefabOf(m_shoulderItem), m_shoulderItem?.m_variant ?? 0);
        visEq.SetUtilityItem(PrefabOf(m_utilityItem));
    }

    private static string PrefabOf(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";

    /// <summary>Moves a dropped item into the inventory and removes it from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var itemDrop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (itemDrop == null || IsDead()) return false;
        var item = itemDrop.m_itemData;
        int stack = item.m_stack;
        // autoequip and autoPickupDelay are ignored here. Valheim's game can equip the picked-up
        // item when autoequip is set.
        if (!m_inventory.AddItem(item))
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, stack, item.GetIcon());
        return true;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild }

    public static Player m_localPlayer;

    /// <summary>What the player is looking at (set by the host, which has no camera).</summary>
    public GameObject m_hovering;
    protected Skills m_skills;
    private bool m_pvp;
    private HashSet<string> m_uniques;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        m_uniques = new HashSet<string>();
        m_pvp = false;
        m_hovering = null;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("playerID", playerID);
        m_nview.GetZDO().Set("playerName", name);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID") : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "...") : "...";
    public override bool IsPlayer() => true;
    public Skills GetSkills() => m_skills;
    public GameObject GetHoverObject() => m_hovering;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_dead = false;
        m_currentHealth = GetMaxHealth();
    }

    // ---- PvP, travel ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPVP(bool enabled)
    {
        if (m_pvp == enabled) return;
        m_pvp = enabled;
        Message(MessageHud.MessageType.TopLeft, m_pvp ? "$msg_pvpon" : "$msg_pvpoff");
    }

    public override bool IsPVPEnabled() => m_pvp;

    /// <summary>False while an item that can't go through a portal is carried, unless all items are allowed.</summary>
    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.IsTeleportable();

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_dead) return false;
        // The move is immediate here and distantTeleport is ignored. Valheim's game waits until
        // the target area has loaded before it places the player.
        transform.SetPositionAndRotation(pos, rot);
        return true;
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        var interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        interactable?.Interact(this, hold, alt);
    }

    // ---- unique keys of this character ----

    public void AddUniqueKey(string name) => m_uniques.Add(name);
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public List<string> GetUniqueKeys() => m_uniques.ToList();

    // ---- building and crafting ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPieceAvailable(Piece piece) => piece != null && piece.m_enabled && HaveRequirements(piece, RequirementMode.CanBuild);

    /// <summary>
    /// Only inventory counts are checked here. Valheim's game also requires a crafting station in
    /// range when the piece needs one.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (var req in piece.m_resources ?? new Piece.Requirement[0])
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(1)) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var req in recipe.m_resources ?? new Piece.Requirement[0])
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements ?? new Piece.Requirement[0])
            if (req.m_resItem != null)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    /// <summary>Builds the piece at the place: takes its resources and makes a networked copy of the prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack = true)
    {
        if (piece == null) return false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        ConsumeResources(piece.m_resources, 1);
        var go = Object.Instantiate(piece.gameObject, pos, rot);
        var placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        piece.m_placeEffect?.Create(pos, rot, go.transform);
        return true;
    }

    /// <summary>Eats or drinks an item: its status effect starts and one is used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable || !inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        // Valheim's game puts food into the player's food slots, which raise maximum health and
        // stamina. This stub instead heals by the food value.
        if (item.m_shared.m_food > 0f) Heal(item.m_shared.m_food);
        inventory.RemoveOneItem(item);
        return true;
    }

    // ---- death ----

    /// <summary>Drops everything carried unless the world keeps inventories, and lowers the skills.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
        m_currentHealth = 0f;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepInvOnDeath)) CreateTombStone();
        if (m_skills != null) m_skills.OnDeath();
    }

    // What was carried stays where the player fell.
    private void CreateTombStone()
    {
        UnequipAllItems();
        var items = m_inventory.GetAllItems().ToList();
        m_inventory.RemoveAll();
        for (int i = 0; i < items.Count; i++)
        {
            var offset = Quaternion.Euler(0f, i * 137f, 0f) * Vector3.forward * 0.5f;
            ItemDrop.DropItem(items[i], items[i].m_stack, transform.position + offset + Vector3.up * 0.5f, Quaternion.identity);
        }
    }

    // ---- saved in the profile ----

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        m_inventory.Save(pkg);
        m_skills.Save(pkg);
        pkg.Write(m_uniques.Count);
        foreach (var key in m_uniques) pkg.Write(key);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_inventory.Load(pkg);
        m_skills.Load(pkg);
        int keys = pkg.ReadInt();
        for (int i = 0; i < keys; i++) m_uniques.Add(pkg.ReadString());
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList())
        {
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999,
    }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;
    }

    public const float DeathLowerFactor = 0.05f;
    public Player m_player;
    private Dictionary<SkillType, Skill> m_skillData;

    private void Awake()
    {
        m_player = GetComponent<Player>();
        m_skillData = new Dictionary<SkillType, Skill>();
    }

    private Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out var skill)) m_skillData[type] = skill = new Skill { m_type = type };
        return skill;
    }

    /// <summary>The level with what status effects add.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType)
    {
        float level = m_skillData.TryGetValue(skillType, out var skill) ? skill.m_level : 0f;
        if (m_player != null) m_player.GetSEMan()?.ModifySkillLevel(skillType, ref level);
        return level;
    }

    /// <summary>Raises the skill by factor levels, up to 100.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || factor <= 0f) return;
        var skill = GetSkill(skillType);
        float before = skill.m_level;
        // Here the factor is added straight to the level. Valheim's game adds it to the
        // accumulator and raises the level one step at a time.
        skill.m_level = Mathf.Min(100f, skill.m_level + factor);
        if ((int)skill.m_level > (int)before && m_player != null)
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + skillType + ": " + (int)skill.m_level);
    }

    /// <summary>Every skill loses a part of its level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (var skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
        if (m_player != null) m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (var s in m_skillData.Values)
        {
            pkg.Write((int)s.m_type);
            pkg.Write(s.m_level);
            pkg.Write(s.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            var skill = GetSkill((SkillType)pkg.ReadInt());
            skill.m_level = pkg.ReadSingle();
            skill.m_accumulator = pkg.ReadSingle();
        }
    }
}

public class BaseAI : MonoBehaviour
{
    /// <summary>Characters of different factions are enemies; the same faction is not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        // Only the factions are compared here. Valheim's game also takes tamed creatures and PvP
        // into account.
        return a.GetFaction() != b.GetFaction();
    }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    /// <summary>What this death drops: each drop by its chance, its amount times the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (var drop in m_drops)
        {
            if (drop.m_prefab == null || System.Random.Shared.NextDouble() > drop.m_chance) continue;
            int amount = System.Random.Shared.Next(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath() => DropItems(GenerateDropList(), transform.position + Vector3.up * 0.75f, 0.5f);

    /// <summary>Puts the drops on the ground around the point, in stacks as large as the item allows.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        int n = 0;
        foreach (var kv in drops)
        {
            var template = kv.Key.GetComponent<ItemDrop>();
            int maxStack = template != null ? Mathf.Max(1, template.m_itemData.m_shared.m_maxStackSize) : 1;
            for (int left = kv.Value; left > 0; left -= maxStack)
            {
                var offset = Quaternion.Euler(0f, n++ * 137f, 0f) * Vector3.forward * dropArea;
                var go = Object.Instantiate(kv.Key, centerPos + offset, Quaternion.identity);
                var itemDrop = go.GetComponent<ItemDrop>();
                if (itemDrop == null) continue;
                itemDrop.m_itemData.m_stack = Mathf.Min(left, maxStack);
                itemDrop.Save();
            }
        }
    }
}

/// <summary>Spawns creatures into the world (Valheim has one per zone; the host keeps one).</summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public static SpawnSystem instance;
    /// <summary>Stand-in: the creature the last Spawn made (null when it made none).</summary>
    public GameObject m_lastSpawned;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        var go = Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, System.Random.Shared.Next(360), 0f));
        var character = go.GetComponent<Character>();
        // Each level from the minimum to the maximum is equally likely here. Valheim's game starts
        // at the minimum and rolls a chance for each further level.
        int level = System.Random.Shared.Next(critter.m_minLevel, critter.m_maxLevel + 1);
        if (character != null && level > 1) character.SetLevel(level);
        m_lastSpawned = go;
    }
}

/// <summary>What a humanoid's model shows in each slot: prefab names ("" = nothing), the model and colours.</summary>
public class VisEquipment : MonoBehaviour
{
    public string m_leftItem = "", m_rightItem = "", m_chestItem = "", m_legItem = "", m_helmetItem = "", m_shoulderItem = "",
        m_utilityItem = "", m_leftBackItem = "", m_rightBackItem = "", m_hairItem = "", m_beardItem = "";
    public int m_leftItemVariant, m_shoulderItemVariant, m_leftBackItemVariant;
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;

    public void SetLeftItem(string name, int variant) { m_leftItem = name ?? ""; m_leftItemVariant = variant; }
    public void SetRightItem(string name) => m_rightItem = name ?? "";
    public void SetLeftBackItem(string name, int variant) { m_leftBackItem = name ?? ""; m_leftBackItemVariant = variant; }
    public void SetRightBackItem(string name) => m_rightBackItem = name ?? "";
    public void SetChestItem(string name) => m_chestItem = name ?? "";
    public void SetLegItem(string name) => m_legItem = name ?? "";
    public void SetHelmetItem(string name) => m_helmetItem = name ?? "";
    public void SetShoulderItem(string name, int variant) { m_shoulderItem = name ?? ""; m_shoulderItemVariant = variant; }
    public void SetUtilityItem(string name) => m_utilityItem = name ?? "";
    public void SetHairItem(string name) => m_hairItem = name ?? "";
    public void SetBeardItem(string name) => m_beardItem = name ?? "";
    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
}
