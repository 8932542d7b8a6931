using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using R2API;
using RoR2;
using UnityEngine;

namespace HiruzenMod
{
    /// <summary>
    /// Order 1000 runs this component after scripts at the default order 0, so the pivot, bone and
    /// staff writes here come after theirs each frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class CharVisual : MonoBehaviour
    {
        /// True for the Enma form tree, false for Battle.
        public bool isEnma;
        public bool isDisplay;
        public CharacterBody body;

        public Transform Presentation;
        public Transform Rig;
        private WallRun wall;
        private Quaternion wallRot = Quaternion.identity;
        private float wallBlend;
        private Vector3 wallPos;
        private float wallDist;
        private bool wallDistKnown;
        public static bool WallSmooth = true;
        public Animation Anim;
        public StaffProp Staff;
        public EnmaController Controller;
        public ActionPlay Action;
        public Gesture Gest;
        public StaffPlant Plant;
        /// Extra body pitch (degrees, side axis) applied on top of aim — the echo uses it to look leftward.
        public float PitchDegrees;
        /// Set once the model is dead, so the update loop stops fighting the death pose of the rig.
        public bool Dying;

        private float rootRestY;
        private bool rootRestKnown;
        private Transform[] bones;
        private bool[] upper;

        /// Bone-name prefix of this visual's rig ("1hkg00t0 " = Battle, "1enm00t0 " = Enma).
        public string Prefix => isEnma ? "1enm00t0 " : "1hkg00t0 ";
        /// Index of the active skin child, or 0.
        public int SkinIndex
        {
            get
            {
                // The first active skin child wins. With none active, or no Rig, it returns 0.
                for (int i = 0; i < Rigs.SkinCount; i++)
                {
                    Transform s = Rig ? Rig.Find("Skin" + i) : null;
                    if (s && s.gameObject.activeSelf) return i;
                }
                return 0;
            }
        }
        public static CharVisual Find(CharacterBody b)
        {
            if (!b || !b.modelLocator || !b.modelLocator.modelTransform) return null;
            return b.modelLocator.modelTransform.GetComponent<CharVisual>();
        }

        private readonly Dictionary<string, Transform> boneCache = new Dictionary<string, Transform>();
        /// Rig bone by suffix name, e.g. Bone("kuti_j") → "1enm00t0 kuti_j".
        public Transform Bone(string suffix)
        {
            // A cached null, or a destroyed bone, fails the truth test, so that suffix is searched
            // again on every call.
            if (boneCache.TryGetValue(suffix, out Transform t) && t) return t;
            string full = Prefix + suffix;
            t = null;
            // bones must be filled before the first lookup. Build sets it before RemapChildLocator
            // runs, and Start refills it.
            foreach (Transform c in bones)
                if (c.name == full) { t = c; break; }
            boneCache[suffix] = t;
            return t;
        }

        public static CharVisual Build(GameObject model, bool enma = false, bool display = false)
        {
            // Replace the mesh children: keep the original transforms and their child locator.
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
                Object.DestroyImmediate(r);
            // The original animators would otherwise keep driving the old skeleton.
            foreach (Animator an in model.GetComponentsInChildren<Animator>(true))
                an.enabled = false;

            CharVisual v = model.AddComponent<CharVisual>();
            v.isEnma = enma;
            v.isDisplay = display;
            // Presentation pivot, so we rotate and position our rig without fighting RoR2.
            v.Presentation = new GameObject("Hiruzen presentation pivot").transform;
            v.Presentation.SetParent(model.transform, false);

            GameObject rig = Rigs.Instantiate(enma ? "Enma" : "Battle", v.Presentation);
            v.Rig = rig.transform;
            v.Anim = rig.GetComponent<Animation>();
            v.bones = rig.GetComponentsInChildren<Transform>(true);

            // The spring chains and the fade go only on the playable Enma, not its display copy.
            if (enma && !display)
            {
                // Tail chain + mask-string chain.
                rig.AddComponent<ChainSpring>().Init(v, new[]
                {
                    new[] { "tail", "tail1", "tail2", "tail3", "tail4" },
                    new[] { "pony01", "pony02", "pony03", "pony04", "pony05" },
                });
                // Transparent while invisible.
                model.AddComponent<EnmaFade>().visual = v;
            }
            if (!enma)
                rig.AddComponent<ChainSpring>().Init(v, new[] { new[] { "tail01", "tail02", "tail03", "tail04" } });

            // Only the Battle form gets a staff, on the display model too.
            if (!enma)
            {
                GameObject sp = new GameObject("Adamantine Staff");
                sp.transform.SetParent(model.transform, false);
                v.Staff = sp.AddComponent<StaffProp>();
                v.Staff.Init();
            }

            // The renderers are destroyed, so RoR2 must be handed the new set: HUD ability icons, skins and the effect pool read baseRendererInfos.
            CharacterModel cm = model.GetComponent<CharacterModel>();
            if (cm)
            {
                // Enma installs no Commando-derived rule set.
                cm.itemDisplayRuleSet = enma ? null : CommandoRules();
                // The staff renderer skips overlays; every other renderer takes them.
                cm.baseRendererInfos = model.GetComponentsInChildren<Renderer>(true).Select(r => new CharacterModel.RendererInfo
                {
                    renderer = r,
                    defaultMaterial = r.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = r.GetComponent<StaffProp>() != null,
                }).ToArray();

                if (!enma)
                {
                    // One SkinDef per skin child of the rig.
                    int nSkin = Rigs.SkinCount;
                    Transform[] skins = new Transform[nSkin];
                    for (int i = 0; i < nSkin; i++) skins[i] = v.Rig.Find("Skin" + i);
                    Renderer staffR = v.Staff ? v.Staff.GetComponent<Renderer>() : null;
                    SkinDef[] built = new SkinDef[nSkin];
                    for (int si = 0; si < nSkin; si++)
                    {
                        SkinDef sk = ScriptableObject.CreateInstance<SkinDef>();
                        sk.name = "HiruzenSkin" + si;
                        sk.nameToken = Rigs.SkinTokens[si];   // unset token breaks character select and the character menu
                        sk.icon = Media.Icon(Rigs.SkinIcons[si]);
                        sk.rootObject = model;
                        var ri = skins[si].GetComponentsInChildren<Renderer>(true).Select(r => new CharacterModel.RendererInfo
                        {
                            renderer = r, defaultMaterial = r.sharedMaterial,
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false
                        }).ToList();
                        if (staffR)   // the prop is ours, not any Skin's to toggle — RoR2 builds the set once and never added it
                            ri.Add(new CharacterModel.RendererInfo { renderer = staffR, defaultMaterial = staffR.sharedMaterial,
                                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = true });
                        sk.baseSkins = new SkinDef[0];
                        sk.rendererInfos = ri.ToArray();
                        int self = si;
                        // Each SkinDef turns on its own skin child and turns off all the others.
                        sk.gameObjectActivations = skins.Select((g, i) => new SkinDef.GameObjectActivation
                        {
                            gameObject = g.gameObject, shouldActivate = i == self
                        }).ToArray();
                        sk.meshReplacements = new SkinDef.MeshReplacement[0];   // older patches index this unconditionally and threw on an empty SkinDef
                        sk.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0];
                        sk.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];   // SkinDefParams asserts this is non-null
                        // SkinDef.Awake asserts skinDefParams != null; instances built via CreateInstance skip that one-time build.
                        var pm = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams")?.GetMethod("FromSkinDef", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        if (pm != null) typeof(SkinDef).GetField("skinDefParams")?.SetValue(sk, pm.Invoke(null, new object[] { sk }));
                        built[si] = sk;
                    }
                    // A display build reuses the body's set once one exists. Otherwise it keeps
                    // its own set and does not store it.
                    if (display && SharedSkins != null) built = SharedSkins;
                    else if (!display) SharedSkins = built;   // one SkinDef set for the whole session — game-side caches can hold a skin across bodies
                    // Replaces the renderer set assigned above with skin 0's list, staff included.
                    cm.baseRendererInfos = built[0].rendererInfos;
                    ModelSkinController msc = model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>();
                    msc.skins = built;
                }
                else
                {
                    // Stale from a skinned transform — drop it so Enma instantiates against EnmaBody's SkinDef.
                    ModelSkinController m = model.GetComponent<ModelSkinController>();
                    // Removed immediately so it is already gone when the model is set up in this
                    // same frame.
                    if (m) Object.DestroyImmediate(m);
                }
            }
            v.RemapChildLocator(model);
            // The survivor panel frames this pivot: focused on the torso, pulled back and to the side.
            if (!enma && !display)
            {
                ModelPanelParameters panel = model.GetComponent<ModelPanelParameters>() ?? model.AddComponent<ModelPanelParameters>();
                Transform focus = new GameObject("HiruzenPanelFocus").transform;
                focus.SetParent(model.transform, false);
                focus.localPosition = new Vector3(0f, 0.95f, 0f);   // torso, facing somewhat right
                Transform cam = new GameObject("HiruzenPanelCamera").transform;
                cam.SetParent(model.transform, false);
                cam.localPosition = new Vector3(-1.2f, 1.25f, 3.9f);
                panel.focusPointTransform = focus;
                panel.cameraPositionTransform = cam;
                panel.minDistance = 2.2f;
                panel.maxDistance = 6.5f;
                // The game re-aligns the model's up to world (to the content holder, not us inverted) — the torso now lands pointing forward-up.
                panel.modelRotation = Quaternion.identity;
            }
            return v;
        }

        /// Builds Hiruzen's own rule set from a copy of Commando's runtime rule groups with RuleFixes applied, plus the Enma and empty variants, and hands them to the registered bodies.
        public static void InstallHiruzenRules()
        {
            try
            {
                ItemDisplayRuleSet src = CommandoRules();
                if (!src) return;
                System.Type type = typeof(ItemDisplayRuleSet);
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                ItemDisplayRuleSet own = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
                own.name = "idrsHiruzen";
                foreach (string field in new[] { "runtimeItemRuleGroups", "runtimeEquipmentRuleGroups", "runtimeKeyItemRuleGroups" })
                {
                    FieldInfo fi = type.GetField(field, flags);
                    if (fi == null) continue;
                    DisplayRuleGroup[] groups = fi.GetValue(src) as DisplayRuleGroup[];
                    if (groups == null) continue;
                    DisplayRuleGroup[] copy = new DisplayRuleGroup[groups.Length];
                    // ItemDisplayRule is a struct, so cloning the array gives independent copies.
                    // Edits to own never reach Commando's set.
                    for (int i = 0; i < groups.Length; i++)
                        copy[i] = new DisplayRuleGroup { rules = groups[i].rules != null ? (ItemDisplayRule[])groups[i].rules.Clone() : null };
                    fi.SetValue(own, copy);
                }
                DisplayRuleGroup[] items = type.GetField("runtimeItemRuleGroups", flags)?.GetValue(own) as DisplayRuleGroup[];
                if (items == null || items.Length == 0)
                {
                    // Returns before anything is assigned, so HiruzenRules, EnmaRules and NoRules
                    // keep their previous values.
                    Plugin.Log.LogWarning("HIRUZEN_ITEMS commando runtime rules empty; keeping Commando's set");
                    return;
                }
                int tuned = 0;
                foreach (RuleFix fix in RuleFixes)
                {
                    ItemIndex idx = ItemCatalog.FindItemIndex(fix.item);
                    // Needs a known item whose index is inside the copied groups and a non-empty
                    // rule list; otherwise the fix is logged and skipped.
                    if (idx == ItemIndex.None || (int)idx >= items.Length || items[(int)idx].rules == null || items[(int)idx].rules.Length == 0)
                    {
                        Plugin.Log.LogWarning("HIRUZEN_ITEMS no rule for " + fix.item);
                        continue;
                    }
                    ItemDisplayRule[] rules = items[(int)idx].rules;
                    // Only the group's first rule is re-seated. As a struct copy, it must be
                    // stored back below.
                    ItemDisplayRule rule = rules[0];
                    if (!string.IsNullOrEmpty(fix.child)) rule.childName = fix.child;
                    // A positive scaleMul only rescales, keeping Commando's position and angles.
                    // Otherwise position and angles are always overwritten, even with zero
                    // vectors.
                    if (fix.scaleMul > 0f) rule.localScale *= fix.scaleMul;
                    else
                    {
                        rule.localPos = fix.pos;
                        rule.localAngles = fix.ang;
                        if (fix.scale != Vector3.zero) rule.localScale = fix.scale;
                    }
                    rules[0] = rule;
                    tuned++;
                }
                // Failures in the diagnostics are caught here and do not stop the install below.
                try
                {
                    // Diagnostics only: list rule targets that don't resolve onto our rig.
                    Transform modelT = Plugin.Body.GetComponent<ModelLocator>().modelTransform;
                    ChildLocator cl = modelT.GetComponent<ChildLocator>();
                    Transform rig = modelT.GetComponent<CharVisual>().Rig;
                    HashSet<string> off = new HashSet<string>();
                    foreach (DisplayRuleGroup grp in items)
                    {
                        if (grp.rules == null) continue;
                        foreach (ItemDisplayRule r in grp.rules)
                        {
                            if (string.IsNullOrEmpty(r.childName)) continue;
                            Transform child = cl.FindChild(r.childName);
                            if (!child || !child.IsChildOf(rig)) off.Add(r.childName);
                        }
                    }
                    Plugin.Log.LogInfo("HIRUZEN_ITEMS rule children off the rig: " + (off.Count == 0 ? "none" : string.Join(",", off)));
                }
                catch
                {
                }
                // Assigned only after the copy and fixes succeed.
                HiruzenRules = own;
                EnmaRules = ScaledCopy(own, "idrsHiruzenEnma", EnmaItemScale);
                NoRules = ScaledCopy(own, "idrsHiruzenNone", 0f);
                foreach (GameObject go in new[] { Plugin.Body, Plugin.Display })
                {
                    if (!go) continue;
                    foreach (CharacterModel model in go.GetComponentsInChildren<CharacterModel>(true))
                    {
                        CharVisual cv = model.GetComponent<CharVisual>();
                        // Hiruzen's models get NoRules, which is empty, not HiruzenRules. Enma
                        // models are skipped here and handled below.
                        if (cv && !cv.isEnma) model.itemDisplayRuleSet = NoRules;
                    }
                }
                if (Plugin.EnmaBody)
                {
                    foreach (CharacterModel model in Plugin.EnmaBody.GetComponentsInChildren<CharacterModel>(true))
                        model.itemDisplayRuleSet = EnmaRules;
                }
                Plugin.Log.LogInfo("HIRUZEN_ITEMS own rule set installed, " + tuned + " tuned items");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("HIRUZEN_ITEMS rule set copy failed, keeping Commando's: " + e.Message);
            }
        }

        /// Copy of a rule set with every rule's position and scale multiplied; a scale of 0 or less empties every group.
        private static ItemDisplayRuleSet ScaledCopy(ItemDisplayRuleSet src, string name, float scale)
        {
            System.Type type = typeof(ItemDisplayRuleSet);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            ItemDisplayRuleSet copy = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            copy.name = name;
            foreach (string field in new[] { "runtimeItemRuleGroups", "runtimeEquipmentRuleGroups", "runtimeKeyItemRuleGroups" })
            {
                FieldInfo fi = type.GetField(field, flags);
                if (fi == null) continue;
                DisplayRuleGroup[] groups = fi.GetValue(src) as DisplayRuleGroup[];
                if (groups == null) continue;
                DisplayRuleGroup[] outGroups = new DisplayRuleGroup[groups.Length];
                for (int i = 0; i < groups.Length; i++)
                {
                    // A scale of 0 or less, or a null rule list, yields an empty group, so that
                    // item shows nothing.
                    if (scale <= 0f || groups[i].rules == null)
                    {
                        outGroups[i] = new DisplayRuleGroup { rules = new ItemDisplayRule[0] };
                        continue;
                    }
                    ItemDisplayRule[] rules = (ItemDisplayRule[])groups[i].rules.Clone();
                    for (int n = 0; n < rules.Length; n++)
                    {
                        // Position and size scale together, so each item keeps its place relative
                        // to the larger rig. At 1.35, a localPos of (0, 0.2, 0.1) becomes (0,
                        // 0.27, 0.135). Angles are unchanged.
                        rules[n].localPos *= scale;
                        rules[n].localScale *= scale;
                    }
                    outGroups[i] = new DisplayRuleGroup { rules = rules };
                }
                fi.SetValue(copy, outGroups);
            }
            return copy;
        }

        /// Commando's display-rule set, loaded once.
        static RoR2.ItemDisplayRuleSet CommandoRules()
        {
            // A failed load leaves this null, so the load is tried again on the next call.
            if (!commandoRules)
            {
                GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
                CharacterModel cm = prefab ? prefab.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>() : null;
                commandoRules = cm ? cm.itemDisplayRuleSet : null;
            }
            return commandoRules;
        }
        static RoR2.ItemDisplayRuleSet commandoRules;

        /// Hiruzen's own display-rule set, built at startup: Commando's rules with the reported items re-seated in place here.
        public static ItemDisplayRuleSet HiruzenRules;
        /// Enma's copy is scaled by EnmaItemScale; NoRules shows no items and is what Hiruzen's models carry.
        public static ItemDisplayRuleSet EnmaRules, NoRules;

        /// Items whose Commando anchor lands wrong on our rig. Values in Hiruzen's bone-local frame (calibrated in
        /// worldspace against the rig, then converted: pos = bone-local offset, ang = Euler of the bone↔child rotation),
        /// so Hiruzen holds the item exactly where the report was taken. Only reported items.
        public struct RuleFix
        {
            public string item;
            public string child;          // null: keep the Commando target bone
            public Vector3 pos;
            public Vector3 ang;
            public Vector3 scale;         // applied only when non-zero
            public float scaleMul;        // >0: multiply Commando's scale instead of overriding
        }
        public static readonly List<RuleFix> RuleFixes = new List<RuleFix> {
            new RuleFix { item = "Bear", pos = new Vector3(-0.004f, 0.13f, -0.23f), ang = new Vector3(353.3f, 178.2f, 0.9f) },
            new RuleFix { item = "ChainLightning", pos = new Vector3(-0.013f, 0.12f, -0.27f), ang = new Vector3(9f, 176.9f, 1.2f) },
        };

        /// Enma's display scale on the item arrangements.
        public static float EnmaItemScale = 1.35f;

        /// Our bone set replaces the mesh under the model's ChildLocator, so remap it: one anchor transform per Commando target, resting in Commando's bone orientation.
        /// Same-named locator entries (Commando carries duplicates) resolve to the first, which is what the display rules look up.
        void RemapChildLocator(GameObject model)
        {
            ChildLocator cl = model.GetComponent<ChildLocator>();
            if (!cl) return;
            Dictionary<string, string> map = new Dictionary<string, string>
            {
                { "Head",         "head" },
                { "Chest",        "spine1" },
                { "Pelvis",       "pelvis" },
                { "HandR",        "r hand" },
                { "HandL",        "l hand" },
                { "MuzzleRight",  "r hand" },
                { "MuzzleLeft",   "l hand" },
                { "Stomach",      "spine" },
                { "FootR",        "r foot" },
                { "FootL",        "l foot" },
                { "ThighR",       "r thigh" },
                { "ThighL",       "l thigh" },
                { "UpperArmR",    "r upperarm" },
                { "UpperArmL",    "l upperarm" },
                { "LowerArmR",    "r forearm" },
                { "LowerArmL",    "l forearm" },
                { "CalfR",        "r calf" },
                { "CalfL",        "l calf" },
                { "GunR",         "r hand" },
                { "GunL",         "l hand" },
                { "Neck",         "neck" },
                { "ClavicleR",    "r clavicle" },
                { "ClavicleL",    "l clavicle" },
                { "ToeR",         "r toe0" },
                { "ToeL",         "l toe0" },
                { "Finger42R",    "r finger42" },
                { "Finger22R",    "r finger22" },
                { "Base",         "trall" },
                { "LeftJet",      "spine1" },
            };
            ChildLocator.NameTransformPair[] pairs = cl.transformPairs;
            if (pairs == null) return;
            for (int i = 0; i < pairs.Length; i++)
            {
                // Only locator entries named in the map are replaced; the others keep their
                // original transforms.
                if (!map.TryGetValue(pairs[i].name, out string target)) continue;
                Transform bone = Bone(target);
                if (!bone) continue;
                Transform orig = pairs[i].transform;
                Transform anchor = new GameObject("ItemAnchor_" + pairs[i].name).transform;
                anchor.SetParent(bone, false);
                if (orig)
                {
                    // The anchor takes the old transform's world rotation at build time, so
                    // Commando's rule angles keep their meaning on the new bone.
                    anchor.rotation = orig.rotation;
                    Vector3 s = orig.lossyScale, b = bone.lossyScale;
                    // Divides out the bone's world scale so the anchor ends up at the original's
                    // world scale. Original 1 on a bone at 0.01 gives a local scale of 100. The
                    // 0.0001 floor guards against a zero scale.
                    anchor.localScale = new Vector3(s.x / Mathf.Max(0.0001f, b.x), s.y / Mathf.Max(0.0001f, b.y), s.z / Mathf.Max(0.0001f, b.z));
                }
                pairs[i].transform = anchor;
            }
            List<ChildLocator.NameTransformPair> extra = pairs.ToList();
            // Dictionary pairs Commando's locator lacks — display rules look these up by exact name.
            foreach (var kv in map)
            {
                // Names already present, including the replaced ones, are not added twice. Added
                // entries point at the bare bone, not at an anchor.
                if (extra.Any(p => p.name == kv.Key)) continue;
                Transform b = Bone(kv.Value);
                if (b) extra.Add(new ChildLocator.NameTransformPair { name = kv.Key, transform = b });
            }
            cl.transformPairs = extra.ToArray();
        }

        private void Start()
        {
            CharacterModel cm = GetComponent<CharacterModel>();
            body = cm ? cm.body : null;
            // Refilled here so the array also holds objects parented under the rig since Build,
            // such as the item anchors. The cache is cleared so lookups run against the new array.
            bones = Rig.GetComponentsInChildren<Transform>(true);
            boneCache.Clear();
            if (body) Controller = body.GetComponent<EnmaController>();
            Transform trall = Bone("trall");
            if (trall) rootRestY = trall.localPosition.y;
            Transform spine = Bone("spine");
            // IsChildOf is true for the spine itself, so the spine and everything under it count
            // as upper body. Without a spine bone, every bone is treated as legs.
            upper = bones.Select(t => spine && t.IsChildOf(spine)).ToArray();
            cachePos = new Vector3[bones.Length];
            cacheRot = new Quaternion[bones.Length];
            PlayLoop(isDisplay ? (isEnma ? "E_Idle" : "charsel_nut0") : Loco("Idle"), 1f);
        }

        /// Locomotion clip name for a role on this visual's rig.
        string Loco(string role)
        {
            if (isEnma)
                return role == "Idle" ? "E_Idle" : role == "Run" ? "E_Run" : role == "Jump" ? "E_Jump" : role == "Fall" ? "E_Fall" : "E_Idle";
            return role == "Idle" ? "nut0" : role == "Run" ? "run1" : role == "Jump" ? "jmp0" : role == "Fall" ? "jmp1" : "nut0";
        }

        private float airMin;
        private float landUntil;
        private float prevVy;
        private bool groundedBefore = true;
        enum AirSt { None, Up, Crest }
        private AirSt air;
        public string AirPhase { get { return air.ToString(); } }
        /// Number of times the crest hold was entered.
        public int FallEntries;
        HiruzenRemoteMotion motion;
        HiruzenRemoteMotion Motion => motion
            ? motion
            : (motion = HiruzenRemoteMotion.For(body));
        /// Seal-of-Restraint hold: the submerge gesture opens the jaw and thrusts the head.
        public float MouthOpen;   // derived each tick, pinned clips included
        public float HeadThrust;
        string HoldClip => Loco("Jump") + "_hold";
        string LandClip => isEnma ? "E_Land" : "lan0";

        public static bool CastHold = true;
        /// <summary>
        /// Frame numbers are at 30 fps. The rise ends at 10/30 ≈ 0.33 s, and the crest hold freezes
        /// at 20/30 ≈ 0.67 s.
        /// </summary>
        public const float UpStartF = 1f, UpEndF = 10f, HoldF = 20f;
        public const float UpTime = 0.42f;
        public const float CrestBlend = 0.4f, WalkOffBlend = 0.18f;
        public const float CrestVy = 3f;
        public const float HardLandVy = -6f;
        /// Minimum leg weight for gestures that hold the upper body.
        public static float HoldLegKeep = 0.4f;

        bool AirStep(CharacterMotor m, Vector3 vel, float flat)
        {
            bool grounded = m.isGrounded;
            float vy = vel.y;
            bool justGrounded = grounded && !groundedBefore;
            bool justLeft = !grounded && groundedBefore;
            groundedBefore = grounded;
            string js = Loco("Jump");
            AnimationState up = Anim[js];
            if (!up)
            {
                if (!grounded) { PlayLoop(Loco("Fall"), 1f); prevVy = vy; return true; }   // no rising anim — falling beats locomotion
                return false;
            }
            // The hold is a second state on the same clip, so the rise and the frozen crest can
            // crossfade into each other.
            if (!Anim[HoldClip]) Anim.AddClip(up.clip, HoldClip);
            if (!grounded)
            {
                airMin = Mathf.Min(airMin, vy);
                if (air == AirSt.Up && current != js) air = AirSt.None;      // hold-fade or action cut the rise
                if (air == AirSt.Crest && current != HoldClip) air = AirSt.None;
                // A fresh jump is detected by upward speed over 4 when leaving the ground, or by a
                // gain of more than CrestVy in one frame, for example an air jump from 1 to 10.
                if (vy > 4f && (justLeft || vy - prevVy > CrestVy))
                { StartUp(up, 0f); }        // fresh jump: start the rise from its first frame
                else if (air == AirSt.None)
                {
                    if (vy > 4f) StartUp(up, 0.12f);   // already rising: catch the rise a little way in
                    else { foreach (AnimationState c in Anim) if (c.enabled) c.speed = 0f; StartHold(WalkOffBlend); }   // walked off a ledge: freeze the pose and fade into the hold
                }
                else if (air == AirSt.Up)
                {
                    if (up.time >= UpEndF / 30f) up.speed = 0f;   // rise clip ran out: hold its last pose
                    // Below CrestVy (3 m/s up) the rise counts as over, even if the clip had not
                    // reached UpEndF.
                    if (vy < CrestVy) { up.speed = 0f; StartHold(CrestBlend); }   // apex
                }
                prevVy = vy; return true;
            }
            prevVy = vy;
            // The landing clip plays only after an airborne state and a fall faster than 6 m/s
            // down. airMin holds the lowest vertical speed of the flight.
            if (justGrounded && air != AirSt.None && airMin < HardLandVy && Anim[LandClip])
            {   // landing from a real fall
                AnimationState lan = Anim[LandClip];
                lan.wrapMode = UnityEngine.WrapMode.ClampForever; lan.speed = 1f;
                Anim.CrossFade(LandClip, 0.08f); lan.time = 0f;
                // The landing holds 0.1 s when landing at over 1.5 m/s horizontal, and 0.3 s
                // otherwise.
                current = LandClip; landUntil = Time.time + (flat > 1.5f ? 0.1f : 0.3f);
            }
            // airMin is reset to 0 on the ground, so only the current flight's lowest speed
            // counts.
            if (justGrounded || grounded) { air = AirSt.None; airMin = 0f; }
            if (Time.time < landUntil && current == LandClip)
            {
                // Starting to move during a long landing shortens what is left to 0.1 s. It is
                // never lengthened.
                if (flat > 1.5f && landUntil - Time.time > 0.1f) landUntil = Time.time + 0.1f;
                return true;                // moving on landing: cut the landing short
            }
            return false;
        }

        void StartUp(AnimationState js, float t)
        {
            js.wrapMode = UnityEngine.WrapMode.ClampForever;
            // Plays frames UpStartF..UpEndF over UpTime. (10-1)/30/0.42 ≈ 0.71, so the 0.3 s of
            // rise takes 0.42 s.
            js.speed = (UpEndF - UpStartF) / 30f / UpTime;
            Anim.CrossFade(js.name, 0.08f);
            // Set after CrossFade, for the same reason as in PlayAction: the time would otherwise
            // blend from the previous value.
            js.time = UpStartF / 30f + t;
            current = js.name; air = AirSt.Up;
        }
        void StartHold(float blend)
        {   // freeze on the crest frame
            AnimationState cr = Anim[HoldClip];
            cr.wrapMode = UnityEngine.WrapMode.ClampForever; cr.speed = 0f; cr.time = HoldF / 30f;
            Anim.CrossFade(HoldClip, blend);
            current = HoldClip; air = AirSt.Crest; FallEntries++;
        }
        private string current;
        private void PlayLoop(string clip, float speed)
        {
            AnimationState s = Anim[clip];
            if (!s) return;
            s.speed = speed;
            // The crossfade only starts on a clip change. Speed is updated on every call, so a
            // running loop can change rate without restarting.
            if (current != clip) { Anim.CrossFade(clip, clip == Loco("Idle") ? 0.2f : 0.12f); current = clip; }
        }

        public void PlayAction(ActionPlay a)
        {
            AnimationState s = Anim[a.clip];
            if (!s) { Plugin.Log.LogWarning("HIRUZEN_VISUAL missing clip " + a.clip); return; }
            a.started = Time.time;
            Action = a;
            s.wrapMode = UnityEngine.WrapMode.ClampForever;       // hold the last frame until the action ends
            s.time = a.startF / 30f;
            // Maps the frame span onto the action's duration. startF 0, endF 30, duration 0.5
            // gives speed 2. The 0.01 floor keeps a zero duration from dividing by zero.
            s.speed = (a.endF - a.startF) / 30f / Mathf.Max(0.01f, a.duration);
            // From a locomotion clip, or from nothing, the fade is 0.08 s. From another action it
            // is 0.05 s.
            bool fromLoco = current == null || current == Loco("Idle") || current == Loco("Run") || current == Loco("Jump") || current == Loco("Fall") || current == HoldClip || current == LandClip;
            Anim.CrossFade(a.clip, fromLoco ? 0.08f : 0.05f);
            current = a.clip;
            Anim[a.clip].time = a.startF / 30f;     // crossfade otherwise blends from the previous clip's current time
        }
        public void EndAction(ActionPlay a)
        {
            // Clearing current makes the next PlayLoop crossfade even if the same locomotion clip
            // was current before the action.
            if (Action == a) { Action = null; current = null; }     // reassert locomotion
        }

        public void PlayGesture(Gesture g)
        {
            g.started = Time.time;
            Gest = g;
        }
        /// Cut a hold short (e.g. the Illusion ends while the wind-up was still playing): fade out in 0.12 s.
        public void EndGesture(Gesture g, float fade = 0.12f)
        {
            // Can only shorten: duration 2, Age 0.5, fade 0.12 gives 0.62, and the weight then
            // reaches zero at the new end.
            if (Gest == g) { g.duration = Mathf.Min(g.duration, g.Age + fade); g.fadeOut = fade; }
        }

        private void LateUpdate()
        {
            // Once dying, nothing more is posed, including the staff.
            if (Dying) return;
            if (!isDisplay)
            {
                // Not bound to a body yet: only keep the staff posed.
                if (!body)
                {
                    if (Staff) UpdateStaff();
                    return;
                }
                // The model is getting culled physically; stop the pose machinery driving a ghost animation.
                if (!body.healthComponent.alive)
                {
                    Dying = true;
                    // A staff still shown is dropped with the body's velocity.
                    if (Staff)
                    {
                        // A drop failure is logged and the staff is still hidden.
                        if (Staff.Shown) { try { Staff.Drop(Motion ? Motion.Velocity : Vector3.zero); } catch (System.Exception e) { Plugin.Log.LogWarning("HIRUZEN_STAFFDROP " + e.Message); } }
                        Staff.Hide();
                    }
                    return;
                }
                // Settle Enma to the form's true size.
                if (isEnma && Presentation.localScale.x < 1.24f) Presentation.localScale = Vector3.one * 1.25f;
                float yaw = Action != null ? Action.yaw : 0f;
                // Turns up to 900 degrees per second toward the action's yaw, and back to 0 when
                // no action plays.
                yawNow = Mathf.MoveTowardsAngle(yawNow, yaw, Time.deltaTime * 900f);
                Quaternion look = body.characterDirection ? Util.QuaternionSafeLookRotation(body.characterDirection.forward) : body.transform.rotation;
                if (!wall && !isEnma) wall = body.GetComponent<WallRun>();   // the hysteresis component lives on the body
                bool wallOn = wall && wall.ViewRunning;
                wallBlend = Mathf.MoveTowards(wallBlend, wallOn ? 1f : 0f, Time.deltaTime * 8f);
                if (wallOn)
                {
                    wallRot = Quaternion.LookRotation(wall.ViewTravel, wall.ViewNormal);
                    Vector3 nrm = wall.ViewNormal;
                    if (WallSmooth)
                    {
                        // Retarget every frame against the smoothed state, so a rebase never snaps.
                        Vector3 core = body.corePosition;
                        // Signed distance of the body's core from the contact point, measured
                        // along the wall normal.
                        float dist = Vector3.Dot(core - wall.ViewContact, nrm);   // off-wall distance, up the normal
                        // Smoothed at rate 20 per second: at 60 fps about 28% of the gap closes
                        // each frame. The first frame of a wall run takes the raw distance.
                        wallDist = wallDistKnown ? Mathf.Lerp(wallDist, dist, 1f - Mathf.Exp(-Time.deltaTime * 20f)) : dist;
                        wallDistKnown = true;
                        // Projects the body onto the wall at the smoothed distance, then lifts it
                        // 0.06 off along the normal.
                        wallPos = core - nrm * wallDist + nrm * 0.06f;
                    }
                    else wallPos = wall.ViewContact + nrm * 0.06f;
                }
                else wallDistKnown = false;
                Quaternion wantRot = wallOn ? wallRot : look * Quaternion.AngleAxis(yawNow, Vector3.up);
                Presentation.rotation = Quaternion.Slerp(Presentation.rotation, wantRot,
                    1f - Mathf.Exp(-Time.deltaTime * (wallOn ? 18 : 20)));
                Transform mp = body.modelLocator ? body.modelLocator.modelParentTransform : null;
                // Feet go to the body's foot position while the model keeps its offset from the
                // model parent.
                Presentation.position = mp ? base.transform.position + (body.footPosition - mp.position) : body.footPosition;
                // wallBlend moves at 8 per second (0.125 s end to end). It is eased with
                // smoothstep before lerping toward the wall position.
                if (wallBlend > 0f) Presentation.position = Vector3.Lerp(Presentation.position, wallPos, wallBlend * wallBlend * (3f - 2f * wallBlend));
                // Expires by age, so an action also ends when EndAction is never called.
                if (Action != null && Action.Age >= Action.duration) Action = null;
                if (Action == null)
                {
                    CharacterMotor m = body.characterMotor;
                    HiruzenRemoteMotion hm = Motion;
                    Vector3 vel = hm ? hm.Velocity : Vector3.zero;
                    float flat = new Vector2(vel.x, vel.z).magnitude;
                    if (wallOn)
                    {
                        if (wall.ViewStanding) PlayLoop(Loco("Idle"), 1f);   // match the top's grounded standstill — no mime
                        else PlayLoop(Loco("Run"), Mathf.Clamp(Vector3.ProjectOnPlane(vel, wall.ViewNormal).magnitude / 8.5f, 0.5f, 1.7f));
                    }
                    else if (!m || !AirStep(m, vel, flat))
                    {
                        // Run speed 1 matches 8.5 m/s, or 9 m/s for Enma, clamped to 0.65..1.7.
                        // Moving at 4 m/s gives 0.47, which plays at 0.65.
                        if (flat > 1.2f) PlayLoop(Loco("Run"), Mathf.Clamp(flat / (isEnma ? 9f : 8.5f), 0.65f, 1.7f));
                        else PlayLoop(Loco("Idle"), 1f);
                    }
                }
            }
            // Actions that pin the root keep it at its rest height.
            if (Action != null && Action.pinRoot)
            {
                Transform root = Bone("trall");
                if (root)
                {
                    if (!rootRestKnown) rootRestKnown = true;
                    root.localPosition = new Vector3(root.localPosition.x, rootRestY, root.localPosition.z);
                }
            }
            ApplyGesture();
            // The pitch is applied only during an action, after the gesture, so it tilts the final
            // pose.
            if (PitchDegrees != 0f && Action != null)   // look-left tilt
            {
                Transform spine = Bone("spine");
                if (spine) spine.rotation = Quaternion.AngleAxis(PitchDegrees, Presentation.right) * spine.rotation;
            }
            // The mouth goes last so the jaw and head turn on top of the animated, gestured and
            // pitched pose.
            ApplyMouth();
            if (Staff) UpdateStaff();
        }

        /// Opens the jaw by MouthOpen from its rest pose (returning to rest once it drops to zero) and tilts the head by HeadThrust.
        private Quaternion jawRest;
        private bool jawKnown, jawMoved;
        private void ApplyMouth()
        {
            Transform j = Bone("kuti_down");
            // The rest pose is captured once, the first frame the bone exists, from the animated
            // pose of that frame.
            if (j && !jawKnown) { jawKnown = true; jawRest = j.localRotation; }
            if (j && (MouthOpen > 0f || jawMoved))
            {
                j.localRotation = jawRest * Quaternion.AngleAxis(MouthOpen * MudSpew.JawDeg, Vector3.right);
                // jawMoved allows one more write after MouthOpen drops to zero, which puts the jaw
                // back at rest.
                jawMoved = MouthOpen > 0f;
            }
            if (HeadThrust != 0f)
            {
                Transform h = Bone("head");
                if (h) h.rotation = Quaternion.AngleAxis(HeadThrust, Presentation.right) * h.rotation;
            }
        }

        /// Gesture overlay while no action plays: sample the gesture clip, keep the rig root where it was, then blend each bone
        /// between the live pose and the sample — the upper body by the fade weight, the legs by legWeight.
        private void ApplyGesture()
        {
            Gesture g = Gest;
            if (g == null || Action != null) return;
            float age = g.Age;
            if (age >= g.duration) { Gest = null; return; }
            AnimationClip clip = Anim.GetClip(g.clip);
            if (!clip) { Gest = null; return; }
            // Blend weight toward the sampled pose: it ramps in over fadeIn and out over fadeOut.
            // With fadeIn 0.2, fadeOut 0.12, duration 1: age 0.1 gives 0.5, age 0.94 gives 0.5,
            // and between them it is 1.
            float w = Mathf.Clamp01(age / g.fadeIn) * Mathf.Clamp01((g.duration - age) / g.fadeOut);
            // "Still" means grounded and moving under about 1.1 m/s horizontally (the squared
            // speed is compared with 1.2). The display model always counts as still.
            bool still = isDisplay || (body && Motion && Motion.Grounded && new Vector2(Motion.Velocity.x, Motion.Velocity.z).sqrMagnitude < 1.2f);
            // Ramps at 6 per second, so a full switch between live and sampled legs takes about
            // 0.17 s.
            legWeight = Mathf.MoveTowards(legWeight, g.fullBodyWhenStill && still ? 1f : 0f, Time.deltaTime * 6f);
            // Live pose is cached before sampling overwrites it; cachePos and cacheRot must be as
            // long as bones, which Start ensures.
            for (int i = 0; i < bones.Length; i++)
            {
                cachePos[i] = bones[i].localPosition;
                cacheRot[i] = bones[i].localRotation;
            }
            Vector3 rigPos = Rig.localPosition;
            Quaternion rigRot = Rig.localRotation;
            float span = g.playSeconds > 0f ? g.playSeconds : g.duration;
            // The clip plays from startF to endF over playSeconds, or over the full duration when
            // that is unset. With a shorter playSeconds it holds endF while the weight still
            // fades. Frames are at 30 per second.
            clip.SampleAnimation(Rig.gameObject, Mathf.Lerp(g.startF, g.endF, Mathf.Clamp01(age / span)) / 30f);
            // SampleAnimation can write the Rig's own transform too; restoring it keeps the
            // overlay from moving the whole model.
            Rig.localPosition = rigPos;
            Rig.localRotation = rigRot;
            Transform spine = g.holdUpper ? Bone("spine") : null;
            // Taken after sampling, so this is the sampled spine orientation relative to the rig,
            // before the blend below pulls it toward the live hips.
            Quaternion spineRel = spine ? Quaternion.Inverse(Rig.rotation) * spine.rotation : Quaternion.identity;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == Rig) continue;
                // k is how far each bone moves from the live pose toward the sample. Upper-body
                // bones take the fade weight. Legs take legWeight, but never less than HoldLegKeep
                // while the gesture holds the upper body.
                float k = upper[i] ? w : w * (g.holdUpper ? Mathf.Max(legWeight, HoldLegKeep) : legWeight);
                // At full weight the sampled pose is already in the bone, so it is left untouched.
                if (k >= 0.999f) continue;
                bones[i].localPosition = Vector3.Lerp(cachePos[i], bones[i].localPosition, k);
                bones[i].localRotation = Quaternion.Slerp(cacheRot[i], bones[i].localRotation, k);
            }
            // With live legs the blended hips can differ from the sampled ones, so the spine is
            // turned back toward its sampled world orientation. The pull scales with
            // w*(1-legWeight), so it fades out as the legs go fully sampled.
            if (spine) spine.rotation = Quaternion.Slerp(spine.rotation, Rig.rotation * spineRel, w * (1f - legWeight));
        }

        private float yawNow;
        /// Shared by every rig copy: a skin held by one game-side spawn cache keeps its ORIGINAL rig instance's draw set, so per-skin copies left that spawn showing the other skin.
        public static SkinDef[] SharedSkins;
        private float legWeight;                      // 1 = sampled legs, 0 = live legs
        private Vector3[] cachePos;                   // per-bone live local pose, the blend source for gestures
        private Quaternion[] cacheRot;
        public void Hide()
        {
            // The visuals go dark ahead of the physical removal.
            foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            Dying = true;   // pose machinery off: our rig's bones are about to be culled
        }

        /// No staff on Enma or in the Monkey form.
        public bool StaffHidden => isEnma || (Controller && Controller.CurrentForm == EnmaController.Form.Monkey);

        private void UpdateStaff()
        {
            if (StaffHidden)
            {
                Staff.Hide();
                return;
            }
            if (Plant != null && Time.time < Plant.until)
            {
                Transform rh = Bone("r hand"), lh = Bone("l hand");
                // Falls back to the right hand alone, then to 1.2 above the pivot, when hand bones
                // are missing.
                Vector3 hand = rh ? (lh ? (rh.position + lh.position) * 0.5f : rh.position) : Presentation.position + Vector3.up * 1.2f;
                Vector3 dir = (hand - Plant.ground).normalized;
                // The staff runs from the ground point through the hands and 0.55 past them.
                DrawStaff(Plant.ground, hand + dir * 0.55f, 1.1f, Controller && Controller.Empowered, true);
                return;
            }
            ActionPlay a = Action;
            if (a != null && a.staff != null)
            {
                StaffSample s = a.staff.Evaluate(this, a.Frame, Mathf.Clamp01(a.Age / Mathf.Max(0.01f, a.duration)));
                DrawStaff(s.a, s.b, s.thick, a.staff.glow, true);
                Staff.Trail(s.tip, true, s.extension > 2f);   // Mech thrust: only a heavy extension is swing travel worth smearing
                return;
            }
            Staff.Trail(Staff.B, false, false);   // stop trailing: the sling is a static pose again
            if (!Bone("r hand")) { Staff.Hide(); return; }
            Transform anchor = Bone("spine1");
            Vector3 pivot = anchor ? anchor.position : Presentation.position + Vector3.up * 1.1f;
            if (isDisplay || !body)
            {
                // Carried low in front, like a sling, until an owned skill decides otherwise.
                Vector3 f = Vector3.ProjectOnPlane(Presentation.forward, Vector3.up).normalized;
                // The display staff sits 0.3 behind the spine1 anchor, leaning slightly toward the
                // model's right.
                Vector3 side = -f;
                Vector3 dir = (Vector3.up * 0.92f + Presentation.right * 0.3f).normalized;
                Vector3 mid = pivot + side * 0.3f + Vector3.up * 0.12f;
                Staff.Draw(mid - dir * 0.82f, mid + dir * 0.95f, 0.95f, false);
                return;
            }
            Transform pelvis = Bone("pelvis"), neck = Bone("neck");
            // Up follows the pelvis-to-neck line, so the sling leans with the body.
            Vector3 up = pelvis && neck ? (neck.position - pelvis.position).normalized : Presentation.up;
            Vector3 flatF = Vector3.ProjectOnPlane(Presentation.forward, up);
            // If forward is nearly parallel to that up, the flat projection is too short to
            // normalize, so the raw forward is used.
            Vector3 fwd = flatF.sqrMagnitude > 1e-4f ? flatF.normalized : Presentation.forward;
            // In Unity's left-handed axes, up crossed with forward points to the body's right.
            Vector3 right = Vector3.Cross(up, fwd);
            Vector3 dirNow = (up * 0.94f + right * 0.34f).normalized;
            // Carried at the neck line like a sling: tuck SlingDepth behind the chest plane, offset SlingRaise along the body's up.
            Vector3 center = pivot + up * SlingRaise - fwd * SlingDepth;
            DrawStaff(center - dirNow * SlingHalf, center + dirNow * SlingHalf, 0.9f, Controller && Controller.Empowered, false);
            if (!ribSpring && Rig) ribSpring = Rig.GetComponents<ChainSpring>().FirstOrDefault(cs => cs.collide);
            // The ends are refreshed every frame for 0.1 s, so the spring stops reacting soon
            // after the sling stops being drawn.
            if (ribSpring) { ribSpring.staffA = Staff.A; ribSpring.staffB = Staff.B; ribSpring.staffUntil = Time.time + 0.1f; }
        }
        private bool staffHeld;
        private bool staffKnown;
        private Vector3 fromA, fromB;
        private float blendAt, blendDur;
        /// Sling placement: depth behind the chest, raise along the body's up, and half-length of the staff.
        public static float SlingDepth = 0.2f;
        public static float SlingRaise = -0.05f;
        public static float SlingHalf = 0.92f;
        // The colliding chain spring, fed the slung staff's ends so it can push against them.
        ChainSpring ribSpring;

        private void DrawStaff(Vector3 a, Vector3 b, float thick, bool glow, bool held)
        {
            if (!staffKnown || held != staffHeld)
            {
                // The old ends are stored in Presentation space, so the blend follows the body as
                // it moves. Going into a held pose blends in 0.05 s; going back to the sling takes
                // 0.16 s.
                if (staffKnown && Staff.Shown) { fromA = Presentation.InverseTransformPoint(Staff.A); fromB = Presentation.InverseTransformPoint(Staff.B); blendAt = Time.time; blendDur = held ? 0.05f : 0.16f; }
                else blendDur = 0f;
                staffKnown = true; staffHeld = held;
            }
            float k = blendDur > 0f ? Mathf.Clamp01((Time.time - blendAt) / blendDur) : 1f;
            if (k < 1f)
            {
                // Smoothstep easing, 3k²-2k³.
                k = k * k * (3f - 2f * k);
                Vector3 fa = Presentation.TransformPoint(fromA), fb = Presentation.TransformPoint(fromB);
                // If crossing the ends is the shorter path, the old ends are swapped, so the staff
                // does not flip end over end during the blend.
                if ((fa - b).sqrMagnitude + (fb - a).sqrMagnitude < (fa - a).sqrMagnitude + (fb - b).sqrMagnitude)
                    (fa, fb) = (fb, fa);   // match the nearer end
                a = Vector3.Lerp(fa, a, k); b = Vector3.Lerp(fb, b, k);
            }
            Staff.Draw(a, b, thick, glow);
        }

        /// The spine bone's position, or a point above the feet when the bone is missing.
        public Vector3 SpinePivot()
        {
            Transform spine = Bone("spine");
            // Falls back to 1 above the feet, or to the model's own position when there is no
            // body.
            return spine ? spine.position : (body ? body.footPosition + Vector3.up * 1f : base.transform.position);
        }

    }
}
