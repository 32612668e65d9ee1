// The game host's world: builds the stand-in game from vanilla.json (Valheim's prefabs can't be had here), loads
// the plugin once per process, starts a listen-host world with one character and does the player's actions
// (give, equip, move, kill, build, craft, die) the way the game does them. What the game shows goes to Console.Out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GameHost
{
    public static class GameWorld
    {
        public static readonly Vector3 SpawnPoint = new Vector3(0f, ZoneSystem.GroundHeight, 0f);

        /// <summary>The prefab data; by default vanilla.json next to the program.</summary>
        public static string DataFile = Path.Combine(AppContext.BaseDirectory, "vanilla.json");

        public static string ConfigDir { get; private set; }
        public static string WorldName { get; private set; }
        public static string CharacterName { get; private set; }
        public static Player Player => Player.m_localPlayer;

        private static bool s_pluginLoaded;

        // ------------------------------------------------------------------ world

        /// <summary>Starts the world (leaving a running one first): the vanilla prefabs, the plugin (loaded once per
        /// process), the world objects, the saved world, and the character spawned at the start point.
        /// hostId sets the character's player id (a number, or any text hashed to one); by default a new character
        /// gets one from its name and a saved character keeps its own.</summary>
        public static void Start(string configDir, string worldName, string characterName, string hostId = null)
        {
            if (ZNet.instance != null) Leave();
            Frame.Reset();
            ConfigDir = Path.GetFullPath(configDir);
            WorldName = worldName;
            CharacterName = characterName;
            Directory.CreateDirectory(ConfigDir);
            BepInEx.Paths.ConfigPath = ConfigDir;
            GUIManager.Init();

            var data = JsonConvert.DeserializeObject<VanillaData>(File.ReadAllText(DataFile));
            var prefabs = new VanillaPrefabs(data);
            NewObject<ObjectDB>("ObjectDB", db =>
            {
                db.m_items = prefabs.Items.ToList();
                db.m_recipes = prefabs.Recipes;
                db.m_StatusEffects = prefabs.StatusEffects;
            });
            NewObject<ZNetScene>("ZNetScene", scene => scene.m_prefabs = prefabs.All.ToList());

            if (!s_pluginLoaded)
            {
                s_pluginLoaded = true;
                BepInEx.Bootstrap.Chainloader.Load(typeof(SolnoNia.Plugin).Assembly);
                foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                    if (info.Instance != null) Object.DontDestroyOnLoad(info.Instance.gameObject);
            }
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PrefabManager.Instance.RegisterToZNetScene();
            ItemManager.Instance.RegisterToObjectDB();

            ZNet.m_world = new World(worldName, Path.Combine(ConfigDir, "..", "worlds", worldName + ".world.json"));
            NewObject<ZoneSystem>("ZoneSystem");
            NewObject<ZNet>("ZNet");
            NetworkManager.Instance.RegisterToZRoutedRpc();
            foreach (var type in new[] { typeof(Minimap), typeof(Chat), typeof(global::Console), typeof(Menu), typeof(InventoryGui),
                         typeof(MessageHud), typeof(SpawnSystem) })
                new GameObject(type.Name, type);
            NewObject<Game>("Game", game =>
            {
                game.m_playerPrefab = ZNetScene.instance.GetPrefab("Player");
                game.m_playerProfile = LoadProfile(characterName, hostId);
            });
            ZNet.instance.LoadWorld();

            // The world runs a moment (the server side starts) before the player arrives.
            Frames(1);
            Game.instance.SpawnPlayer(SpawnPoint);
        }

        /// <summary>Leaves the world: the character and the world are saved, ZNet shuts down and is destroyed.</summary>
        public static void Leave()
        {
            if (ZNet.instance == null) return;
            Game.instance?.SavePlayerProfile();
            ZNet.instance.Shutdown();
            Frame.Reset();
            Frames(1);
        }

        /// <summary>Leaves and comes back to the same world as another character.</summary>
        public static void Login(string characterName, string hostId = null)
        {
            Leave();
            Start(ConfigDir, WorldName, characterName, hostId);
        }

        public static void Frames(int n = 1)
        {
            for (int i = 0; i < n; i++) Frame.Run(0.1f);
        }

        public static void Wait(float seconds) => Frames(Math.Max(1, (int)Math.Ceiling(seconds / 0.1f)));

        private static T NewObject<T>(string name, Action<T> setup = null) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var component = go.AddComponent<T>();
            setup?.Invoke(component);
            go.SetActive(true);
            return component;
        }

        private static PlayerProfile LoadProfile(string name, string hostId)
        {
            string file = Path.Combine(ConfigDir, "..", "characters", name + ".json");
            var profile = new PlayerProfile(file, name, IdFrom(name));
            profile.Load();
            if (hostId != null) profile.SetPlayerID(long.TryParse(hostId, out long id) ? id : IdFrom(hostId));
            return profile;
        }

        private static long IdFrom(string text) => (long)(uint)text.GetStableHashCode() + 1;

        // ------------------------------------------------------------------ the player's actions

        private static Player Me => Player.m_localPlayer ?? throw new InvalidOperationException("No player in the world.");

        private static string Show(string token) => Localization.instance.Localize(token);

        private static GameObject FindPrefab(string name, Func<GameObject, bool> kind) =>
            ZNetScene.instance.m_prefabs.FirstOrDefault(p => p != null && kind(p) && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Puts items into the inventory.</summary>
        public static string Give(string prefab, int amount = 1)
        {
            var item = ObjectDB.instance.m_items.FirstOrDefault(i => string.Equals(i.name, prefab, StringComparison.OrdinalIgnoreCase));
            if (item == null) return "There's no item called " + prefab + ".";
            string name = Show(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            return Me.GetInventory().AddItem(item.name, amount, 1, 0, 0L, "") == null
                ? "No room for " + amount + " " + name + "." : "Added " + amount + " " + name + ".";
        }

        /// <summary>Uses an inventory item as a click does: eats a consumable, takes off what is worn, equips the rest.</summary>
        public static string Equip(string prefab)
        {
            var inventory = Me.GetInventory();
            var item = inventory.GetAllItems()
                .Where(i => i.m_dropPrefab != null && string.Equals(i.m_dropPrefab.name, prefab, StringComparison.OrdinalIgnoreCase))
                .OrderBy(i => i.m_equipped).FirstOrDefault();
            if (item == null) return "You have no " + prefab + ".";
            string name = Show(item.m_shared.m_name);
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                return Me.ConsumeItem(inventory, item) ? "Used " + name + "." : "Couldn't use " + name + ".";
            if (item.m_equipped)
            {
                Me.UnequipItem(item);
                return "Took off " + name + ".";
            }
            return Me.EquipItem(item) ? "Equipped " + name + "." : "Couldn't equip " + name + ".";
        }

        /// <summary>Goes to a place on the ground.</summary>
        public static string Move(float x, float z)
        {
            var pos = new Vector3(x, 0f, z);
            ZoneSystem.instance.GetGroundHeight(pos, out pos.y);
            Me.transform.position = pos;
            Me.m_hovering = null;
            return $"You are at {x:0}, {z:0}.";
        }

        /// <summary>A creature (through the world's SpawnSystem) a few metres in front; null when none came.</summary>
        public static GameObject Spawn(string creature, int level = 1)
        {
            var prefab = FindPrefab(creature, p => p.GetComponent<Character>() != null);
            if (prefab == null || SpawnSystem.instance == null) return null;
            SpawnSystem.instance.m_lastSpawned = null;
            SpawnSystem.instance.Spawn(new SpawnSystem.SpawnData { m_prefab = prefab, m_minLevel = level, m_maxLevel = level }, InFront(4f), false);
            return SpawnSystem.instance.m_lastSpawned;
        }

        /// <summary>Brings a creature in front of the player, who strikes it until it dies, then picks up what it dropped.</summary>
        public static string Kill(string creature, int level = 1)
        {
            var prefab = FindPrefab(creature, p => p.GetComponent<Character>() != null);
            if (prefab == null) return "There's no creature called " + creature + ".";
            var before = new HashSet<ItemDrop>(LiveObjects<ItemDrop>());
            var pos = InFront(3f);
            var target = Object.Instantiate(prefab, pos, Quaternion.LookRotation(Me.transform.position - pos)).GetComponent<Character>();
            target.SetLevel(Mathf.Max(1, level));
            string name = target.GetHoverName();
            for (int blow = 0; blow < 10 && !target.IsDead(); blow++)
            {
                var hit = new HitData { m_point = pos, m_dir = Me.transform.forward };
                hit.m_damage.m_slash = target.GetMaxHealth();
                hit.SetAttacker(Me);
                target.Damage(hit);
            }
            if (!target.IsDead())
            {
                ZNetScene.instance.Destroy(target.gameObject);
                return name + " would not die.";
            }
            foreach (var drop in LiveObjects<ItemDrop>().Where(d => !before.Contains(d)).ToList()) Me.Pickup(drop.gameObject);
            return "Killed " + name + (level > 1 ? " (level " + level + ")" : "") + ".";
        }

        /// <summary>Builds a piece of the build tool in the right hand, two metres in front, facing the player.</summary>
        public static string Build(string piece)
        {
            var table = Me.m_rightItem?.m_shared.m_buildPieces;
            if (table == null) return "Equip a build tool first.";
            var prefab = table.m_pieces.FirstOrDefault(p => string.Equals(p.name, piece, StringComparison.OrdinalIgnoreCase)
                                                            || string.Equals(Show(p.GetComponent<Piece>().m_name), piece, StringComparison.OrdinalIgnoreCase));
            if (prefab == null) return Show(Me.m_rightItem.m_shared.m_name) + " can't build " + piece + ".";
            var component = prefab.GetComponent<Piece>();
            if (!Me.IsPieceAvailable(component)) return Show(component.m_name) + " isn't available to you.";
            var pos = InFront(2f);
            return Me.PlacePiece(component, pos, Quaternion.LookRotation(Me.transform.position - pos), true)
                ? "Built " + Show(component.m_name) + "." : "Couldn't build " + Show(component.m_name) + ".";
        }

        /// <summary>Crafts an item through the crafting window.</summary>
        public static string Craft(string item)
        {
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && string.Equals(r.m_item.name, item, StringComparison.OrdinalIgnoreCase));
            if (recipe == null) return "There's no recipe for " + item + ".";
            string name = Show(recipe.m_item.m_itemData.m_shared.m_name);
            int before = Me.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name);
            InventoryGui.instance.m_craftRecipe = recipe;
            InventoryGui.instance.DoCrafting(Me);
            InventoryGui.instance.m_craftRecipe = null;
            return Me.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name) > before
                ? "Crafted " + name + "." : "Couldn't craft " + name + ".";
        }

        /// <summary>The player dies where they stand and wakes up at the start point.</summary>
        public static string Die()
        {
            var dead = Me;
            dead.OnDeath();
            Game.instance.m_playerProfile.SavePlayerData(dead);
            ZNetScene.instance.Destroy(dead.gameObject);
            Frames(1);
            Game.instance.SpawnPlayer(SpawnPoint);
            return "You died, and wake up at the start.";
        }

        /// <summary>The inventory, the equipment as it is drawn, status effects, the character's keys and the world's.</summary>
        public static string Inventory()
        {
            var me = Me;
            var inventory = me.GetInventory();
            var lines = new List<string> { $"Inventory ({inventory.GetAllItems().Count}/{inventory.GetWidth() * inventory.GetHeight()}):" };
            foreach (var item in inventory.GetAllItems())
            {
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "?";
                string extra = (item.m_equipped ? " (equipped)" : "") + (item.m_quality > 1 ? " q" + item.m_quality : "")
                               + (item.m_customData.Count > 0 ? " {" + string.Join(", ", item.m_customData.Select(kv => kv.Key + "=" + kv.Value)) + "}" : "");
                lines.Add($"  {Show(item.m_shared.m_name)} x{item.m_stack} [{prefab}]{extra}");
            }
            var vis = me.m_visEquipment;
            if (vis != null)
                lines.Add($"Worn (as shown): helmet {OrDash(vis.m_helmetItem)}, chest {OrDash(vis.m_chestItem)}, legs {OrDash(vis.m_legItem)}, "
                          + $"cape {OrDash(vis.m_shoulderItem)}, right hand {OrDash(vis.m_rightItem)}, left hand {OrDash(vis.m_leftItem)}, utility {OrDash(vis.m_utilityItem)}");
            var effects = me.GetSEMan().GetStatusEffects();
            lines.Add("Status effects: " + (effects.Count == 0 ? "-" : string.Join(", ",
                effects.Select(se => Show(se.m_name) + (se.m_ttl > 0 ? $" ({se.GetRemaningTime():0}s)" : "")))));
            lines.Add("Character keys: " + OrDash(string.Join(", ", me.GetUniqueKeys().OrderBy(k => k))));
            lines.Add("World keys: " + OrDash(string.Join(", ", ZoneSystem.instance.GetGlobalKeys())));
            return string.Join("\n", lines);
        }

        private static string OrDash(string s) => string.IsNullOrEmpty(s) ? "-" : s;

        /// <summary>The NPC in the world whose hover name or profile id contains the text (an exact match first).</summary>
        public static GameObject FindNpc(string text)
        {
            var npcs = Frame.RootObjects.Where(g => g != null && g.GetComponent<Hoverable>() != null && g.GetComponent<ZNetView>() != null)
                .Select(g => (go: g, name: g.GetComponent<Hoverable>().GetHoverName() ?? "", profile: g.GetComponent<ZNetView>().GetZDO()?.GetString("tsn_profile", "") ?? ""))
                .ToList();
            return npcs.FirstOrDefault(n => string.Equals(n.name, text, StringComparison.OrdinalIgnoreCase) || string.Equals(n.profile, text, StringComparison.OrdinalIgnoreCase)).go
                   ?? npcs.FirstOrDefault(n => n.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                                              || n.profile.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).go;
        }

        /// <summary>Walks up to the object: two metres in front of it, facing it, looking at it.</summary>
        public static void WalkTo(GameObject target)
        {
            var me = Me;
            var pos = target.transform.position + target.transform.forward * 2f;
            ZoneSystem.instance.GetGroundHeight(pos, out pos.y);
            me.transform.position = pos;
            var look = target.transform.position - pos;
            look.y = 0f;
            if (look.sqrMagnitude > 0.001f) me.transform.rotation = Quaternion.LookRotation(look);
            me.m_hovering = target;
        }

        private static Vector3 InFront(float distance)
        {
            var forward = Me.transform.forward;
            forward.y = 0f;
            var pos = Me.transform.position + (forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward) * distance;
            ZoneSystem.instance.GetGroundHeight(pos, out pos.y);
            return pos;
        }

        private static IEnumerable<T> LiveObjects<T>() where T : Component =>
            Frame.RootObjects.Where(g => g != null && g.activeInHierarchy).Select(g => g.GetComponent<T>()).Where(c => c != null);

        // ------------------------------------------------------------------ the vanilla prefabs

        private class VanillaData
        {
            public List<ItemDef> items = new List<ItemDef>();
            public List<CreatureDef> creatures = new List<CreatureDef>();
            public List<PieceDef> pieces = new List<PieceDef>();
            public List<RecipeDef> recipes = new List<RecipeDef>();
            public List<ModelDef> models = new List<ModelDef>();
            public List<string> statusEffects = new List<string>();
        }

        private class ItemDef { public string name, display, type; public int maxStack; public bool teleportable; public float maxDurability; }
        private class Amount { public string item; public int amount; }
        private class CreatureDef { public string name; public float health; public bool boss; public string defeatKey; public List<Amount> drops = new List<Amount>(); }
        private class PieceDef { public string name, display; }
        private class RecipeDef { public string item; public int amount; public List<Amount> resources = new List<Amount>(); }
        private class ModelDef { public string name; public bool humanoid; }

        private static readonly string[] HumanoidParameters =
        {
            "forward_speed", "sideway_speed", "onGround", "crafting", "emote_wave", "emote_sit", "emote_point", "emote_nonono",
            "emote_cheer", "emote_thumbsup", "emote_dance", "emote_laugh", "emote_bow", "emote_flex", "emote_kneel", "emote_cry",
            "emote_comehere", "emote_shrug", "emote_challenge", "emote_despair", "emote_headbang", "emote_blowkiss", "emote_relax",
            "emote_rest", "emote_stop", "emote_toast",
        };

        private static readonly string[] CreatureParameters = { "forward_speed", "onGround", "attack", "Greet", "Talk" };

        private static readonly Dictionary<string, float> ModelHeights = new Dictionary<string, float>
        {
            ["Player"] = 1.8f, ["PlayerFemale"] = 1.75f, ["Haldor"] = 2.1f, ["Hildir"] = 1.9f, ["BogWitch"] = 1.8f, ["Troll"] = 4.5f,
        };

        /// <summary>The game's prefabs made from the data, kept inactive under a container (they never wake up).</summary>
        private class VanillaPrefabs
        {
            private readonly GameObject m_container;
            public readonly List<GameObject> Items = new List<GameObject>();
            public readonly List<GameObject> All = new List<GameObject>();
            public readonly List<Recipe> Recipes = new List<Recipe>();
            public readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();

            public VanillaPrefabs(VanillaData data)
            {
                m_container = new GameObject("VanillaPrefabs");
                m_container.SetActive(false);
                var words = Localization.instance;

                foreach (var def in data.items)
                {
                    var go = Prefab(def.name, persistent: true);
                    var drop = go.AddComponent<ItemDrop>();
                    var shared = drop.m_itemData.m_shared;
                    shared.m_name = "$item_" + def.name.ToLowerInvariant();
                    shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(def.type);
                    shared.m_maxStackSize = Math.Max(1, def.maxStack);
                    shared.m_teleportable = def.teleportable;
                    shared.m_maxDurability = def.maxDurability;
                    shared.m_icons = new[] { new Sprite { name = "icon_" + def.name } };
                    drop.m_itemData.m_durability = def.maxDurability;
                    drop.m_itemData.m_dropPrefab = go;
                    words.AddWord("item_" + def.name.ToLowerInvariant(), def.display);
                    Items.Add(go);
                }
                ItemDrop ItemOf(string name) => Items.First(i => i.name == name).GetComponent<ItemDrop>();

                var hammerTable = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
                hammerTable.transform.SetParent(m_container.transform, false);
                foreach (var def in data.pieces)
                {
                    var go = Prefab(def.name, persistent: true);
                    var piece = go.AddComponent<Piece>();
                    piece.m_name = "$piece_" + def.name.ToLowerInvariant();
                    words.AddWord("piece_" + def.name.ToLowerInvariant(), def.display);
                    go.AddComponent<MeshRenderer>();
                    go.AddComponent<BoxCollider>();
                    hammerTable.m_pieces.Add(go);
                }
                var hammer = Items.FirstOrDefault(i => i.name == "Hammer");
                if (hammer != null) hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerTable;

                foreach (var def in data.creatures)
                {
                    var go = Prefab(def.name, persistent: true);
                    var character = go.AddComponent<Character>();
                    character.m_name = "$enemy_" + def.name.ToLowerInvariant();
                    character.m_health = def.health;
                    character.m_boss = def.boss;
                    character.m_defeatSetGlobalKey = def.defeatKey ?? "";
                    // Faction is picked here from a short table of names, with ForestMonsters for
                    // any other non-boss; in the game, each creature prefab carries its own
                    // faction.
                    character.m_faction = FactionOf(def.name, def.boss);
                    words.AddWord("enemy_" + def.name.ToLowerInvariant(), def.name);
                    var drops = go.AddComponent<CharacterDrop>();
                    foreach (var d in def.drops)
                        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = ItemOf(d.item).gameObject, m_amountMin = d.amount, m_amountMax = d.amount });
                    Body(go, def.name, CreatureParameters);
                }

                foreach (var def in data.models)
                {
                    var go = All.FirstOrDefault(p => p.name == def.name);
                    if (go != null) continue;   // a creature already has its body
                    if (def.name == "Player")
                    {
                        go = Prefab(def.name, persistent: false);
                        go.AddComponent<Player>().m_health = 25f;
                        go.AddComponent<Skills>();
                    }
                    else go = Prefab(def.name, persistent: true);
                    if (def.humanoid) go.AddComponent<VisEquipment>().m_modelIndex = def.name == "PlayerFemale" ? 1 : 0;
                    Body(go, def.name, def.humanoid ? HumanoidParameters : CreatureParameters);
                }

                foreach (var def in data.recipes)
                {
                    var recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = "Recipe_" + def.item;
                    recipe.m_item = ItemOf(def.item);
                    recipe.m_amount = Math.Max(1, def.amount);
                    recipe.m_resources = def.resources.Select(r => new Piece.Requirement { m_resItem = ItemOf(r.item), m_amount = r.amount }).ToArray();
                    Recipes.Add(recipe);
                }

                foreach (var name in data.statusEffects)
                {
                    var se = ScriptableObject.CreateInstance<StatusEffect>();
                    se.name = name;
                    se.m_name = "$se_" + name.ToLowerInvariant() + "_name";
                    // Every status effect gets the same 60-second duration here, whereas the
                    // game's status effects each have their own.
                    se.m_ttl = 60f;
                    words.AddWord("se_" + name.ToLowerInvariant() + "_name", name);
                    StatusEffects.Add(se);
                }
            }

            // A networked prefab: its ZNetView comes first, so it has its ZDO when the rest wakes up.
            private GameObject Prefab(string name, bool persistent)
            {
                var go = new GameObject(name);
                go.transform.SetParent(m_container.transform, false);
                go.AddComponent<ZNetView>().m_persistent = persistent;
                All.Add(go);
                return go;
            }

            private static void Body(GameObject go, string name, string[] parameters)
            {
                float height = ModelHeights.TryGetValue(name, out var h) ? h : 1.5f;
                go.AddComponent<SkinnedMeshRenderer>().size = new Vector3(height / 3f, height, height / 3f);
                go.AddComponent<CapsuleCollider>().size = new Vector3(height / 3f, height, height / 3f);
                go.AddComponent<Animator>().parameters = parameters.Select(p => new AnimatorControllerParameter
                {
                    name = p,
                    type = p == "crafting" ? AnimatorControllerParameterType.Int
                        : p.StartsWith("emote_") || p == "attack" || p == "Greet" || p == "Talk" ? AnimatorControllerParameterType.Trigger
                        : p == "onGround" ? AnimatorControllerParameterType.Bool : AnimatorControllerParameterType.Float,
                }).ToArray();
            }

            private static Character.Faction FactionOf(string name, bool boss)
            {
                if (boss) return Character.Faction.Boss;
                switch (name)
                {
                    case "Boar": case "Deer": return Character.Faction.AnimalsVeg;
                    case "Neck": case "Serpent": return Character.Faction.SeaMonsters;
                    case "Skeleton": return Character.Faction.Undead;
                    case "Wolf": return Character.Faction.MountainMonsters;
                    case "Goblin": return Character.Faction.PlainsMonsters;
                    default: return Character.Faction.ForestMonsters;
                }
            }
        }
    }
}
