// Stand-in for the game: its resource folder, here the few body, display and master prefabs built once in code.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        const string Bodies = "Prefabs/CharacterBodies/", Masters = "Prefabs/CharacterMasters/";
        static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();
        static Transform holder;

        /// <summary>The inactive parent the prefabs live under, so none of them wakes.</summary>
        internal static Transform Holder
        {
            get
            {
                if (holder) return holder;
                var h = new GameObject("GamePrefabs");
                h.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(h);
                return holder = h.transform;
            }
        }
        /// <summary>The game's own body prefabs, for the body catalog.</summary>
        internal static IEnumerable<GameObject> BodyPrefabs => new[] { "CommandoBody", "BeetleBody" }.Select(n => Get(Bodies + n));

        public static T Load<T>(string path) where T : UnityEngine.Object => Get(path) as T;

        /// <summary>
        /// Only the paths listed below give a prefab, built in code on first use and cached; the
        /// game loads its prefabs from its packaged assets, and any other path here gives null with
        /// a warning.
        /// </summary>
        static GameObject Get(string path)
        {
            if (cache.TryGetValue(path, out var go) && go) return go;
            switch (path)
            {
                case Bodies + "CommandoBody": go = Body("CommandoBody", 0.5f, 1.8f, 110, 33, 7, false); break;
                case Bodies + "BeetleBody": go = Body("BeetleBody", 0.8f, 1.8f, 300, 90, 5, true); go.GetComponent<CharacterBody>().baseDamage = 3; break;
                case "Prefabs/CharacterDisplays/CommandoDisplay":
                    go = New("CommandoDisplay", Holder, Vector3.zero);
                    Model(New("mdlCommando", go.transform, Vector3.zero), 1.8f);
                    break;
                case Masters + "MercMonsterMaster": case Masters + "CommandoMonsterMaster": go = Master(path, "CommandoBody"); break;
                case Masters + "BeetleMaster": go = Master(path, "BeetleBody"); break;
                default: Debug.LogWarning("No resource at " + path); return null;
            }
            return cache[path] = go;
        }

        static GameObject New(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        static GameObject Body(string name, float radius, float height, float health, float levelHealth, float speed, bool rigidbody)
        {
            var go = New(name, Holder, Vector3.zero);
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            body.baseMaxHealth = health; body.levelMaxHealth = levelHealth; body.baseMoveSpeed = speed;
            var hc = go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<InputBankTest>();
            var skills = go.AddComponent<SkillLocator>();
            skills.primary = Skill(go, name + "Primary");
            skills.secondary = Skill(go, name + "Secondary");
            skills.utility = Skill(go, name + "Utility");
            skills.special = Skill(go, name + "Special");
            var main = Machine(go, "Body", typeof(GenericCharacterMain));
            main.initialStateType = new SerializableEntityStateType(typeof(SpawnState));
            var weapon = Machine(go, "Weapon", typeof(Idle));
            go.AddComponent<NetworkStateMachine>().stateMachines = new[] { main, weapon };
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = main;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weapon };
            go.AddComponent<DeathRewards>();
            go.AddComponent<CharacterMotor>().mass = rigidbody ? 200 : 100;
            go.AddComponent<KinematicCharacterMotor>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<NetworkIdentity>();
            if (rigidbody) go.AddComponent<Rigidbody>().mass = 200;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius; capsule.height = height;

            var modelBase = New("ModelBase", go.transform, Vector3.down * (height * 0.5f));
            var model = New("mdl" + name, modelBase.transform, Vector3.zero);
            var locator = go.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelParentTransform = modelBase.transform;
            var cm = Model(model, height);
            cm.body = body;
            cm.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            cm.itemDisplayRuleSet.runtimeItemRuleGroups = new DisplayRuleGroup[ItemCatalog.itemCount];
            foreach (var item in new[] { "Bear", "ChainLightning" })
                cm.itemDisplayRuleSet.runtimeItemRuleGroups[(int)ItemCatalog.FindItemIndex(item)] =
                    new DisplayRuleGroup { rules = new[] { new ItemDisplayRule { childName = "Chest", localScale = Vector3.one } } };

            var box = New("HurtBox", model.transform, Vector3.up * (height * 0.5f));
            box.layer = LayerIndex.entityPrecise.intVal;
            var c = box.AddComponent<CapsuleCollider>();
            c.radius = radius; c.height = height;
            var hb = box.AddComponent<HurtBox>();
            hb.healthComponent = hc;
            var group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hb };
            group.mainHurtBox = hb;
            return go;
        }

        static GenericSkill Skill(GameObject go, string name)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = name;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            var skill = go.AddComponent<GenericSkill>();
            skill._skillFamily = family;
            return skill;
        }

        static EntityStateMachine Machine(GameObject go, string name, Type state)
        {
            var m = go.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.initialStateType = m.mainStateType = new SerializableEntityStateType(state);
            return m;
        }

        /// <summary>A model: animator, one renderer, and a child locator over a few named points up the figure.</summary>
        static CharacterModel Model(GameObject model, float height)
        {
            model.AddComponent<Animator>();
            var renderer = New("Mesh", model.transform, Vector3.zero).AddComponent<MeshRenderer>();
            var cm = model.AddComponent<CharacterModel>();
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer } };
            var points = new (string, Vector3)[]
            {
                ("Head", new Vector3(0, 0.95f, 0)), ("Chest", new Vector3(0, 0.72f, 0)), ("Pelvis", new Vector3(0, 0.5f, 0)),
                ("HandR", new Vector3(0.3f, 0.5f, 0.1f)), ("HandL", new Vector3(-0.3f, 0.5f, 0.1f)),
                ("MuzzleRight", new Vector3(0.3f, 0.5f, 0.3f)), ("MuzzleLeft", new Vector3(-0.3f, 0.5f, 0.3f)),
            };
            model.AddComponent<ChildLocator>().transformPairs = points
                .Select(p => new ChildLocator.NameTransformPair { name = p.Item1, transform = New(p.Item1, model.transform, p.Item2 * height).transform })
                .ToArray();
            return cm;
        }

        static GameObject Master(string path, string body)
        {
            var go = New(path.Substring(path.LastIndexOf('/') + 1), Holder, Vector3.zero);
            go.AddComponent<CharacterMaster>().bodyPrefab = Get(Bodies + body);
            go.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            go.AddComponent<Inventory>();
            go.AddComponent<BaseAI>();
            // One empty driver here, while the game's monster masters carry several configured
            // AISkillDrivers.
            go.AddComponent<AISkillDriver>();
            go.AddComponent<NetworkIdentity>();
            return go;
        }
    }
}
