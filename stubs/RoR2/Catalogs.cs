// Stand-in for the game: catalogs, survivors, skins, display rules, effects, language and the application's load event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    /// <summary>The body prefabs, indexed in registration order: the game's own first, then the content packs'.</summary>
    public static class BodyCatalog
    {
        internal static readonly List<GameObject> prefabs = new List<GameObject>();
        internal static void Set(IEnumerable<GameObject> bodies)
        {
            prefabs.Clear();
            prefabs.AddRange(bodies);
            for (int i = 0; i < prefabs.Count; i++) prefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }
        /// <summary>A registered prefab, or an instance by the index its prefab gave it.</summary>
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            int i = prefabs.IndexOf(bodyObject);
            if (i >= 0 || !bodyObject) return (BodyIndex)i;
            var body = bodyObject.GetComponent<CharacterBody>();
            return body && GetBodyPrefab(body.bodyIndex) ? body.bodyIndex : BodyIndex.None;
        }
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => bodyIndex >= 0 && (int)bodyIndex < prefabs.Count ? prefabs[(int)bodyIndex] : null;
        /// <summary>The prefab's skill slots in component order; a slot's position here is its loadout slot index.</summary>
        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex bodyIndex)
        {
            var prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.GetComponents<GenericSkill>() : new GenericSkill[0];
        }
    }
    internal static class SurvivorCatalog { internal static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>(); }
    internal static class MasterCatalog { internal static readonly List<GameObject> masterPrefabs = new List<GameObject>(); }
    internal static class SkillCatalog
    {
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
    }
    /// <summary>The game's own buffs (RoR2Content.Buffs) first, then the content packs'; each BuffDef learns its index.</summary>
    internal static class BuffCatalog
    {
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        internal static void Set(IEnumerable<BuffDef> packBuffs)
        {
            buffDefs.Clear();
            buffDefs.AddRange(typeof(RoR2Content.Buffs).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => f.GetValue(null)).OfType<BuffDef>().Concat(packBuffs));
            for (int i = 0; i < buffDefs.Count; i++) buffDefs[i].buffIndex = (BuffIndex)i;
        }
    }
    internal static class EffectCatalog { internal static readonly List<EffectDef> effectDefs = new List<EffectDef>(); }
    internal static class EntityStateCatalog { internal static readonly List<Type> stateTypes = new List<Type>(); }

    public static class RoR2Application
    {
        public static Action onLoad;
        /// <summary>Runs each load handler; one that throws is reported and the rest still run.</summary>
        internal static void FireLoad()
        {
            foreach (Action a in onLoad?.GetInvocationList() ?? new Delegate[0])
                try { a(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>The token table LanguageAPI fills; a missing token reads as itself.</summary>
    internal static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        internal static string GetString(string token) => token != null && strings.TryGetValue(token, out var s) ? s : token;
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }
        /// <summary>
        /// These replacement structs have no fields in this stub, unlike the game's, which name the
        /// renderer and mesh, the projectile and ghost prefab, or the minion body and skin to swap.
        /// </summary>
        [Serializable] public struct MeshReplacement { }
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }

        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;

        /// <summary>Turns the activations on or off in `model`: each is found there by its path under rootObject.</summary>
        public void Apply(GameObject model)
        {
            // Only the object activations are applied in this stub; the game's SkinDef.Apply also
            // sets renderer materials from rendererInfos and swaps meshes from meshReplacements.
            foreach (var a in gameObjectActivations ?? new GameObjectActivation[0])
            {
                string path = "";
                for (var t = a.gameObject.transform; t && t != rootObject.transform; t = t.parent) path = path == "" ? t.name : t.name + "/" + path;
                var target = path == "" ? model.transform : model.transform.Find(path);
                if (target) target.gameObject.SetActive(a.shouldActivate);
            }
        }
    }

    /// <summary>At Start applies the skin its body's master chose in its loadout, else skin 0.</summary>
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        public int currentSkinIndex = -1;
        void Start()
        {
            var body = GetComponentInParent<CharacterBody>();
            var loadout = body && body.master ? body.master.loadout : null;
            ApplySkin(loadout != null ? (int)loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex) : 0);
        }
        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skins.Length == 0) return;
            if (skinIndex < 0 || skinIndex >= skins.Length) skinIndex = 0;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform, cameraPositionTransform;
        public float minDistance, maxDistance;
        public Quaternion modelRotation = Quaternion.identity;
    }

    /// <summary>Where item displays sit on a model: one group of rules per item, equipment and key item index.</summary>
    public class ItemDisplayRuleSet : ScriptableObject
    {
        internal DisplayRuleGroup[] runtimeItemRuleGroups = new DisplayRuleGroup[0], runtimeEquipmentRuleGroups = new DisplayRuleGroup[0],
            runtimeKeyItemRuleGroups = new DisplayRuleGroup[0];
    }
    [Serializable]
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }
    [Serializable]
    public struct ItemDisplayRule
    {
        public string childName;
        public Vector3 localPos, localAngles, localScale;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            /// <summary>
            /// The constructor keeps nothing in this stub, unlike the game's Node, which stores its
            /// name and folder flag and adds itself to its parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null) { }
        }
    }

    public static class EffectManager
    {
        /// <summary>Spawns a registered effect at data.origin; its EffectComponent holds a copy of data before its Start.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // transmit is ignored here and the effect only spawns locally, whereas the game also
            // sends it to other clients when transmit is set on the server.
            if (!EffectCatalog.effectDefs.Any(d => d.prefab == effectPrefab))
            {
                Debug.LogWarning("EffectManager.SpawnEffect: " + (effectPrefab ? effectPrefab.name : "null") + " is not in the EffectCatalog.");
                return;
            }
            var go = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var c = go.GetComponent<EffectComponent>();
            if (!c) return;
            c.effectData = effectData.Clone();
            if (c.applyScale) go.transform.localScale = Vector3.one * effectData.scale;
        }
    }
    public class EffectDef
    {
        public GameObject prefab;
        public EffectDef(GameObject effectPrefab) { prefab = effectPrefab; }
    }
    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1, genericFloat;
        public Color32 color = new Color32(255, 255, 255, 255);
        internal EffectData Clone() => (EffectData)MemberwiseClone();
    }
    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        public EffectData effectData;
    }

    /// <summary>A camera shake source; the object lives for the shake's duration.</summary>
    public class ShakeEmitter : MonoBehaviour
    {
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            // The wave, radius and scale flag are dropped and nothing shakes in this stub; the
            // game's emitter keeps them and shakes cameras within the radius.
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var s = go.AddComponent<ShakeEmitter>();
            Destroy(go, duration);
            return s;
        }
    }
    [Serializable]
    public struct Wave
    {
        public float amplitude, frequency;
    }
}
