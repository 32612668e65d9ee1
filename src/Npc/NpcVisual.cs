/*
 * Builds and removes the local look of an NPC from its profile. Build resolves the model name to a
 * prefab, falling back to Haldor, and clones it under an inactive holder with ZNetView
 * initialisation forced off. It then strips the clone's behaviours and physics, scales and
 * activates the holder, reads the Animator and measures the height. Humanoid models are then
 * dressed and coloured through VisEquipment. The returned Built goes back to Destroy, and callers
 * check animator parameters with Has before setting them.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.Npc
{
    // Visual-only copy of a stock character prefab: it is instantiated with
    // ZNetView init suppressed and stripped of its behaviours, so none of its
    // AI/interaction components ever run.
    internal static class NpcVisual
    {
        public class Built
        {
            public GameObject Root;
            public Animator Animator;
            /// <summary>
            /// Filled once in Build from the Animator's parameters, so Has needs no animator query.
            /// </summary>
            public HashSet<string> Params = new HashSet<string>();
            public float Height = 2f;
            /// <summary>
            /// False when there is no Animator or it has been destroyed (Unity's bool conversion),
            /// or when the name is empty.
            /// </summary>
            public bool Has(string param) => Animator && !string.IsNullOrEmpty(param) && Params.Contains(param);
        }

        public static Built Build(Transform parent, NpcProfile profile)
        {
            // For example, "PlayerFemale" gives prefab "Player" with index 1, and "Troll" stays
            // "Troll" with index 0.
            ResolveModel(profile.Model, out string prefabName, out int modelIndex);
            var source = FindPrefab(prefabName);
            if (!source)
            {
                Log.Warn($"NPC model '{profile.Model}' not found; using Haldor");
                source = FindPrefab("Haldor");
                // Null is returned only when the Haldor fallback is missing too, so callers must
                // handle a null Built.
                if (!source) return null;
            }

            var holder = new GameObject("TSN_Visual");
            // Because the holder is inactive, the clone's Awake and OnEnable cannot run while it
            // is instantiated and stripped.
            holder.SetActive(false);
            holder.transform.SetParent(parent, false);

            var wasDisabled = ZNetView.m_forceDisableInit;
            // The flag is static and game-wide, so its previous value is saved and restored in
            // finally, even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject body;
            try
            {
                body = UnityEngine.Object.Instantiate(source, holder.transform);
            }
            finally
            {
                ZNetView.m_forceDisableInit = wasDisabled;
            }
            // Instantiate adds "(Clone)" to the name; this puts back the source prefab's name.
            body.name = source.name;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;

            // Humanoids keep their VisEquipment and ZNetView so the profile's
            // equipment can be applied.
            bool humanoid = body.GetComponentInChildren<VisEquipment>(true) != null;
            // Runs while the holder is still inactive, so the removed behaviours never start.
            Strip(body, keepNetView: humanoid);

            // The scale goes on the holder, not the body, and is clamped: 0.2 becomes 0.5, 5
            // becomes 3, and 1.2 stays 1.2.
            holder.transform.localScale = Vector3.one * Mathf.Clamp(profile.Look.Scale, 0.5f, 3f);

            var wasGuard = ZNetView.m_forceDisableInit;
            // Activation wakes the ZNetView kept on humanoids, so the guard is raised again for
            // that moment and then restored the same way.
            ZNetView.m_forceDisableInit = true;
            try
            {
                holder.SetActive(true);
            }
            finally
            {
                ZNetView.m_forceDisableInit = wasGuard;
            }

            var built = new Built();
            built.Root = holder;
            built.Animator = body.GetComponentInChildren<Animator>(true);
            if (built.Animator)
            {
                foreach (var p in built.Animator.parameters) built.Params.Add(p.name);
                // Nothing that could update this parameter survives on the clone, so it is set to
                // true once here.
                if (built.Has("onGround")) built.Animator.SetBool("onGround", true);
            }

            built.Height = MeasureHeight(body);   // world-space bounds already hold the scale

            if (humanoid)
                ApplyLook(body.GetComponentInChildren<VisEquipment>(true), profile, modelIndex, built);
            return built;
        }

        public static void Destroy(Built built)
        {
            // Handles both a null Built and a Root that is already destroyed; Unity's Destroy
            // removes the object at the end of the frame.
            if (built?.Root) UnityEngine.Object.Destroy(built.Root);
        }

        // Profiles name models by prefab; "PlayerMale" and "PlayerFemale" map
        // to the Player prefab with model index 0 and 1.
        private static void ResolveModel(string model, out string prefabName, out int modelIndex)
        {
            modelIndex = 0;
            // A blank model means Haldor. Names are only trimmed, and just the two player aliases
            // are compared ignoring case.
            prefabName = string.IsNullOrWhiteSpace(model) ? "Haldor" : model.Trim();
            if (string.Equals(prefabName, "PlayerFemale", StringComparison.OrdinalIgnoreCase))
            {
                prefabName = "Player";
                modelIndex = 1;
            }
            else if (string.Equals(prefabName, "PlayerMale", StringComparison.OrdinalIgnoreCase))
            {
                prefabName = "Player";
            }
        }

        private static GameObject FindPrefab(string name)
        {
            // Tries ZNetScene's registry first when a scene exists, then Jotunn's PrefabManager
            // cache.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab) prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab;
        }

        // Walk the clone and destroy everything that is not the visuals
        // themselves, in dependency order where that works out.
        private static readonly Dictionary<Type, Type[]> RequiredCache = new Dictionary<Type, Type[]>();

        private static void Strip(GameObject root, bool keepNetView)
        {
            // Collects only MonoBehaviours (except VisEquipment, and ZNetView when it is kept)
            // plus Rigidbody and Joint. Renderers, colliders and the Animator stay.
            var remaining = new List<Component>();
            foreach (var comp in root.GetComponentsInChildren<Component>(true))
            {
                if (comp == null || comp is Transform) continue;
                if (comp is MonoBehaviour)
                {
                    if (comp is VisEquipment) continue;
                    if (comp is ZNetView && keepNetView) continue;
                    remaining.Add(comp);
                }
                else if (comp is Rigidbody || comp is Joint)
                    remaining.Add(comp);
            }

            // Up to 10 passes. Each pass destroys the components that no other candidate on the
            // same object requires, and defers the rest. For example, if B is marked
            // RequireComponent(A), pass 0 removes B and defers A, and pass 1 removes A.
            for (int pass = 0; pass < 10 && remaining.Count > 0; pass++)
            {
                var deferred = new List<Component>();
                foreach (var comp in remaining)
                {
                    if (comp == null) continue;
                    if (IsRequiredByAnother(comp, remaining))
                    {
                        deferred.Add(comp);
                        continue;
                    }
                    UnityEngine.Object.DestroyImmediate(comp);
                    // Unity's == null is true once a component is destroyed, so a component that
                    // survived DestroyImmediate is carried into the next pass.
                    if (comp != null) deferred.Add(comp);
                }
                // If a pass removes nothing, every survivor gets one last DestroyImmediate and the
                // loop ends, so requirement cycles cannot spin.
                if (deferred.Count == remaining.Count)
                {
                    foreach (var comp in deferred)
                        if (comp != null) UnityEngine.Object.DestroyImmediate(comp);
                    break;
                }
                remaining = deferred;
            }
        }

        private static bool IsRequiredByAnother(Component c, List<Component> candidates)
        {
            var type = c.GetType();
            foreach (var other in candidates)
            {
                // Only dependents on the same GameObject count, because RequireComponent applies
                // per object.
                if (other == null || other == c || other.gameObject != c.gameObject) continue;
                foreach (var required in Required(other.GetType()))
                    if (required.IsAssignableFrom(type)) return true;
            }
            return false;
        }

        private static Type[] Required(Type t)
        {
            // Attribute reflection runs once per type; the cache is static and shared by all
            // Builds.
            if (RequiredCache.TryGetValue(t, out var cached)) return cached;
            var list = new List<Type>();
            // inherit: true also counts requirements declared on base classes, and each attribute
            // can name up to three types.
            foreach (RequireComponent attr in t.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (attr.m_Type0 != null) list.Add(attr.m_Type0);
                if (attr.m_Type1 != null) list.Add(attr.m_Type1);
                if (attr.m_Type2 != null) list.Add(attr.m_Type2);
            }
            cached = list.ToArray();
            RequiredCache[t] = cached;
            return cached;
        }

        // Top of the renderers/colliders above the body's root, so props like a
        // staff count; decorative particle systems don't.
        private static float MeasureHeight(GameObject body)
        {
            float top = 0f;
            // Tops are measured from the body root's world y, and only active renderers and
            // colliders are searched.
            float origin = body.transform.position.y;
            foreach (var r in body.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;
                top = Mathf.Max(top, r.bounds.max.y - origin);
            }
            foreach (var c in body.GetComponentsInChildren<Collider>())
                top = Mathf.Max(top, c.bounds.max.y - origin);
            // A top of 0.5 m or less, including no renderers at all, falls back to 2. For example,
            // tops of 1.8 and 2.3 give 2.3.
            return top > 0.5f ? top : 2f;
        }

        private static void ApplyLook(VisEquipment vis, NpcProfile profile, int modelIndex, Built built)
        {
            var look = profile.Look;
            // Selects the body variant from ResolveModel: 1 for PlayerFemale, otherwise 0.
            vis.SetModel(modelIndex);
            vis.SetHelmetItem(Prefab(look.Helmet));
            vis.SetChestItem(Prefab(look.Chest));
            vis.SetLegItem(Prefab(look.Legs));
            // Setters that take a variant get 0, the item's default variant.
            vis.SetShoulderItem(Prefab(look.Cape), 0);
            vis.SetLeftItem(Prefab(look.LeftHand), 0);
            vis.SetRightItem(Prefab(look.RightHand));
            vis.SetLeftBackItem(Prefab(look.LeftBack), 0);
            vis.SetRightBackItem(Prefab(look.RightBack));
            vis.SetHairItem(Prefab(look.Hair));
            vis.SetBeardItem(Prefab(look.Beard));
            // A colour is set only when its string parses; otherwise the prefab's own colour
            // stays.
            if (TryColor(look.HairColor, out var hair)) vis.SetHairColor(Utils.ColorToVec3(hair));
            if (TryColor(look.SkinColor, out var skin)) vis.SetSkinColor(Utils.ColorToVec3(skin));

            int pose = profile.Behaviour.CraftingPose;
            // A negative pose leaves the parameter untouched. Other values are clamped into 0–3,
            // so 7 becomes 3.
            if (pose >= 0 && built.Has("crafting")) built.Animator.SetInteger("crafting", Mathf.Clamp(pose, 0, 3));
        }

        // VisEquipment's setters take the prefab name ("" = nothing).
        private static string Prefab(string prefab) => string.IsNullOrWhiteSpace(prefab) ? "" : prefab.Trim();

        private static bool TryColor(string hex, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrWhiteSpace(hex)) return false;
            string s = hex.Trim();
            // Accepts hex with or without the leading '#': "ff8800" becomes "#ff8800".
            if (!s.StartsWith("#")) s = "#" + s;
            return ColorUtility.TryParseHtmlString(s, out color);
        }
    }
}
