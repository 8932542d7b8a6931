// Stand-in for the game's host side: boots the engine, the mod loader and the content, and does what a player's
// session does (sign-in, lobby, run, monsters, input), for the example and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using ExtraSkillSlots;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;

namespace Host
{
    public static class Game
    {
        public static BaseUnityPlugin Plugin { get; private set; }
        public static CharacterBody Player => master ? master.GetBody() : null;
        public static Action<string> Output { get => Engine.Output; set => Engine.Output = value; }
        public static IReadOnlyList<Exception> Exceptions => Engine.Exceptions;
        static CharacterMaster master;
        static HUD hud;
        static LoadoutPanelController panel;
        static GameObject lobby, display;
        static Transform cam;

        /// <summary>Loads the plug-in dll as the mod loader does, after writing the given `Section:Key=Value` entries
        /// into its config file, then runs the content-pack providers, fills the catalogs and fires onLoad.</summary>
        public static void Boot(string dllPath, IEnumerable<string> config = null)
        {
            Physics.gravity = new Vector3(0f, -30f, 0f);
            foreach (var entry in config ?? new string[0]) SetConfig(dllPath, entry);
            Plugin = Chainloader.Load(dllPath);
            ContentManager.Load();
            RoR2Application.FireLoad();
        }

        static void SetConfig(string dllPath, string entry)
        {
            int colon = entry.IndexOf(':'), eq = entry.IndexOf('=');
            if (colon < 0 || eq < colon) throw new ArgumentException("config entries are Section:Key=Value: " + entry);
            string section = entry.Substring(0, colon), key = entry.Substring(colon + 1, eq - colon - 1), value = entry.Substring(eq + 1);
            // The plug-in's GUID is taken from the first type in the dll that carries a
            // BepInPlugin attribute, and the config file is the GUID plus ".cfg" in a
            // BepInEx/config folder created beside the dll.
            var guid = Assembly.LoadFrom(dllPath).GetTypes().Select(t => t.GetCustomAttribute<BepInPlugin>()).First(a => a != null).GUID;
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dllPath)), "BepInEx", "config")).FullName;
            string path = Path.Combine(dir, guid + ".cfg");
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int at = lines.IndexOf("[" + section + "]");
            if (at < 0) { lines.Add("[" + section + "]"); at = lines.Count - 1; }
            // The key is looked for only between the section's header and the next header, or to
            // the end of the file. A match is rewritten in place, and otherwise the key goes right
            // after the header, so "General:Speed=2" on a missing file writes "[General]" and then
            // "Speed = 2".
            int end = lines.FindIndex(at + 1, l => l.StartsWith("["));
            int found = lines.FindIndex(at + 1, (end < 0 ? lines.Count : end) - at - 1, l => l.Split('=')[0].Trim() == key);
            if (found >= 0) lines[found] = key + " = " + value; else lines.Insert(at + 1, key + " = " + value);
            File.WriteAllLines(path, lines);
        }

        /// <summary>Steps the game: fixed steps of 1/50 s, each with Update and LateUpdate.</summary>
        public static void Wait(float seconds)
        {
            // Rounds to whole fixed steps, with at least one: at 1/50 s, Wait(0.2f) runs 10 steps
            // and Wait(0) still runs one.
            int steps = Math.Max(1, (int)Math.Round(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < steps; i++) Step();
        }
        static void Step()
        {
            Engine.Step(Time.fixedDeltaTime);
            var body = Player;
            // Keeps the camera 5 units behind the player along the aim and 1 unit up, looking
            // along the aim, so anything that reads the camera follows the body.
            if (cam && body && body.inputBank) cam.SetPositionAndRotation(body.corePosition - body.inputBank.aimDirection * 5f + Vector3.up, Quaternion.LookRotation(body.inputBank.aimDirection));
        }

        static SurvivorDef Survivor => SurvivorCatalog.survivorDefs.First();
        static BodyIndex SurvivorBody => BodyCatalog.FindBodyIndex(Survivor.bodyPrefab);
        static LocalUser User => LocalUserManager.GetFirstLocalUser();

        static readonly Dictionary<string, UserProfile> profiles = new Dictionary<string, UserProfile>();
        /// <summary>Signs a local user in with the named profile, made fresh (default keys) the first time in a session.</summary>
        public static void SignIn(string name, uint? skin)
        {
            if (!profiles.TryGetValue(name, out var profile)) profiles[name] = profile = new UserProfile(name);
            if (skin.HasValue) profile.loadout.bodyLoadoutManager.SetSkinIndex(SurvivorBody, skin.Value);
            LocalUserManager.SignIn(profile);
        }

        /// <summary>Character select with the survivor picked: the lobby, the local player's pick, the loadout panel and the
        /// display model. Returns the rows, one line each.</summary>
        public static List<string> Lobby()
        {
            if (User == null) SignIn("Player", null);
            if (lobby) UnityEngine.Object.DestroyImmediate(lobby);
            lobby = new GameObject("Lobby");
            lobby.AddComponent<PreGameController>();
            var user = lobby.AddComponent<NetworkUser>();
            user.localUser = User;
            user.bodyIndexPreference = SurvivorBody;
            panel = new GameObject("LoadoutPanel", typeof(RectTransform)).AddComponent<LoadoutPanelController>();
            panel.transform.SetParent(lobby.transform, false);
            panel.currentDisplayData = new LoadoutPanelController.DisplayData { bodyIndex = SurvivorBody };
            panel.Rebuild();
            display = UnityEngine.Object.Instantiate(Survivor.displayPrefab, lobby.transform);
            Wait(0.2f);
            var lines = Rows();
            lines.Add(Display());
            return lines;
        }

        /// <summary>The display model wears the profile's skin, as character select shows a pick on it.</summary>
        static string Display()
        {
            var skins = display.GetComponentInChildren<ModelSkinController>();
            if (skins) skins.ApplySkin((int)User.userProfile.loadout.bodyLoadoutManager.GetSkinIndex(SurvivorBody));
            return "display " + display.name + " skins=" + (skins ? skins.skins.Length : 0) + " skin=" + (skins ? skins.currentSkinIndex : -1);
        }
        static List<string> Rows() => panel.rows.OrderBy(r => r.rowPanelTransform.GetSiblingIndex()).Select(r =>
        {
            var labels = r.rowPanelTransform.GetComponentsInChildren<LanguageTextMeshController>().Select(l => Language.GetString(l.token)).ToList();
            return "row " + r.rowPanelTransform.GetSiblingIndex() + " " + labels[0] + ": " + string.Join(", ", labels.Skip(1));
        }).ToList();

        /// <summary>Picks choice `variant` on the loadout row whose title starts with `row`, as its buttons do.</summary>
        public static List<string> ChooseLoadout(string row, int variant)
        {
            if (!panel) Lobby();
            var r = panel.rows.FirstOrDefault(x => Language.GetString(x.rowPanelTransform.GetComponentInChildren<LanguageTextMeshController>().token)
                .StartsWith(row, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("no loadout row " + row);
            r.Choose(variant);
            panel.Rebuild();
            Wait(0.2f);
            var lines = Rows();
            lines.Add(Display());
            return lines;
        }

        /// <summary>Rebinds extra skill slot 1 or 2 to a key in the profile, as the settings screen does.</summary>
        public static void Bind(int slot, KeyCode key)
        {
            if (User == null) SignIn("Player", null);
            int action = (slot == 1 ? RewiredAction.FirstExtraSkill : RewiredAction.SecondExtraSkill).ActionId;
            var map = User.userProfile.keyboardMap;
            map.DeleteElementMapsWithAction(action);
            map.CreateElementMap(action, Rewired.Pole.Positive, key, Rewired.ModifierKeyFlags.None);
            User.ApplyUserProfileBindingsToRewiredPlayer();
            User.userProfile.RequestEventualSave();
            InputBindingDisplayController.onBindingsChanged?.Invoke();
        }

        /// <summary>A new run: the scene is cleared, the stage floor, the camera, the player's master and body, the HUD.</summary>
        public static CharacterBody StartRun()
        {
            if (User == null) SignIn("Player", null);
            Engine.ResetScene();
            // Clears held keys, the stick and the aim point, so input left over from an earlier
            // run can't reach the new body.
            Devices.Held.Clear(); Devices.Move = Vector3.zero; Devices.AimPoint = null;
            new GameObject("Run").AddComponent<Run>();
            Box("Stage floor", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            cam = camera.transform;
            var go = new GameObject("PlayerMaster");
            master = go.AddComponent<CharacterMaster>();
            go.AddComponent<Inventory>();
            go.AddComponent<PlayerCharacterMasterController>();
            master.teamIndex = TeamIndex.Player;
            master.destroyOnBodyDeath = false;
            User.userProfile.loadout.Copy(master.loadout);
            master.bodyPrefab = Survivor.bodyPrefab;
            var body = master.SpawnBody(new Vector3(0f, 1f, 0f), Quaternion.identity);
            var rig = camera.AddComponent<CameraRigController>();
            rig.sceneCam = camera.GetComponent<Camera>();
            rig.targetBody = body;
            var hudObject = new GameObject("HUD", typeof(RectTransform));
            hud = hudObject.AddComponent<HUD>();
            hud.targetBodyObject = body.gameObject;
            Wait(0.1f);
            return body;
        }

        public static GameObject Box(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name) { layer = LayerIndex.world.intVal };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>A monster of the given name with a master and an AI, or a monster projectile fired at the player.</summary>
        public static GameObject Spawn(string name, Vector3 at)
        {
            var target = Player ? Player.corePosition : Vector3.zero;
            if (name == "projectile") return ProjectileSimple.Fire(at, (target - at).normalized, null, TeamIndex.Monster, 12f);
            // Every name except "projectile" spawns a BeetleMaster. The name only renames the
            // body, which is what Find and Kill later match against.
            var m = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/BeetleMaster")).GetComponent<CharacterMaster>();
            var flat = target - at; flat.y = 0f;
            var body = m.SpawnBody(at, flat.sqrMagnitude > 0.01f ? Quaternion.LookRotation(flat) : Quaternion.identity);
            body.gameObject.name = name;
            return body.gameObject;
        }

        public static void GiveItem(string name, int count)
        {
            if (!master) throw new InvalidOperationException("start a run first");
            var index = ItemCatalog.FindItemIndex(name);
            if (index == ItemIndex.None) throw new ArgumentException("no item " + name);
            master.inventory.GiveItem(index, count);
        }

        public static KeyCode Key(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "M1": return KeyCode.Mouse0;
                case "M2": return KeyCode.Mouse1;
                case "SHIFT": return KeyCode.LeftShift;
                default: return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            }
        }
        public static void Press(KeyCode k) => Devices.Held.Add(k);
        public static void Release(KeyCode k) => Devices.Held.Remove(k);
        /// <summary>
        /// The key is down for exactly one step and up for the next, so a skill that needs a fresh
        /// press sees a single press.
        /// </summary>
        public static void Tap(KeyCode k) { Press(k); Step(); Release(k); Step(); }

        /// <summary>
        /// An exact name match wins over a case-insensitive prefix, so "Beetle" finds a body named
        /// "Beetle" before "Beetle2".
        /// </summary>
        public static CharacterBody Find(string name) => name.Equals("player", StringComparison.OrdinalIgnoreCase) ? Player
            : CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && b.name == name)
              ?? CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && b.name.StartsWith(name, StringComparison.OrdinalIgnoreCase));

        public static void Kill(string name)
        {
            var body = Find(name) ?? throw new ArgumentException("no body " + name);
            body.healthComponent.Suicide();
        }

        static string F(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>One line a live body.</summary>
        public static List<string> Status() => CharacterBody.readOnlyInstancesList.Where(b => b).Select(Describe).ToList();
        public static string Describe(CharacterBody b)
        {
            var s = new StringBuilder(b.name);
            s.Append(" team=").Append(b.teamComponent ? b.teamComponent.teamIndex.ToString() : "?");
            s.Append(" hp=").Append(F(b.healthComponent.health)).Append('/').Append(F(b.healthComponent.fullHealth));
            s.Append(" armor=").Append(F(b.armor)).Append(" pos=").Append(b.footPosition.ToString("F1"));
            s.Append(" buffs=[").Append(string.Join(", ", b.ActiveBuffs().Select(x => x.name + (x.count > 1 ? "x" + x.count : "") + (x.seconds > 0 ? " " + F(x.seconds) + "s" : "")))).Append(']');
            var items = Enumerable.Range(0, ItemCatalog.itemCount).Select(i => (ItemIndex)i).Where(i => b.inventory && b.inventory.GetItemCount(i) > 0).ToList();
            if (items.Count > 0) s.Append(" items=[").Append(string.Join(", ", items.Select(i => ItemCatalog.GetItemDef(i).name + "x" + b.inventory.GetItemCount(i)))).Append(']');
            var state = EntityStateMachine.FindByCustomName(b.gameObject, "Body")?.state;
            if (state != null) s.Append(" state=").Append(state.GetType().Name);
            var ai = b.master ? b.master.GetComponent<BaseAI>() : null;
            if (ai) s.Append(" target=").Append(ai.currentEnemy.gameObject ? ai.currentEnemy.gameObject.name : "-");
            if (b == Player)
            {
                var sl = b.skillLocator;
                var extra = b.GetComponent<ExtraSkillLocator>();
                foreach (var (slot, skill) in new[] { ("primary", sl.primary), ("secondary", sl.secondary), ("utility", sl.utility), ("special", sl.special),
                    ("extra1", extra ? extra.extraFirst : null), ("extra2", extra ? extra.extraSecond : null) })
                    if (skill) s.Append(' ').Append(slot).Append('=').Append(skill.skillDef ? skill.skillDef.skillName : "-").Append(" stock=").Append(skill.stock)
                        .Append(" cd=").Append(F(skill.rechargeStopwatch)).Append('/').Append(F(skill.CalculateFinalRechargeInterval()));
                var model = b.modelLocator ? b.modelLocator.modelTransform : null;
                var anim = model ? model.GetComponentInChildren<Animation>() : null;
                if (anim)
                {
                    var playing = anim.Cast<AnimationState>().Where(a => a.enabled).OrderByDescending(a => a.weight).FirstOrDefault();
                    var msc = model.GetComponent<ModelSkinController>();
                    s.Append(" model=").Append(anim.name).Append(" bones=").Append(anim.GetComponentsInChildren<Transform>().Length - 1)
                        .Append(" skin=").Append(msc ? msc.currentSkinIndex : -1).Append(" clip=").Append(playing != null ? playing.name : "-");
                }
            }
            return s.ToString();
        }

        /// <summary>The active objects under the player's HUD with their image fill and colour and their text.</summary>
        public static List<string> Hud()
        {
            var lines = new List<string>();
            if (!hud) return lines;
            foreach (var t in hud.GetComponentsInChildren<Transform>())
            {
                if (t == hud.transform) continue;
                var line = new StringBuilder(new string(' ', Depth(t) * 2)).Append(t.name);
                var img = t.GetComponent<UnityEngine.UI.Image>();
                if (img) line.Append(" fill=").Append(img.fillAmount.ToString("0.00", CultureInfo.InvariantCulture)).Append(" color=").Append(img.color)
                    .Append(img.sprite ? " sprite" : "");
                var text = t.GetComponent<LanguageTextMeshController>();
                if (text) line.Append(" text=").Append(Language.GetString(text.token));
                lines.Add(line.ToString());
            }
            return lines;
        }
        /// <summary>
        /// Counts the parents up to the HUD and subtracts one, so the HUD's direct children get no
        /// indent.
        /// </summary>
        static int Depth(Transform t) { int d = 0; for (; t != hud.transform; t = t.parent) d++; return d - 1; }
    }
}
