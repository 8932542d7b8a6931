// Stand-in for the game: local users, profiles, loadouts, the lobby and key binding events.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ExtraSkillSlots;
using Rewired;
using UnityEngine;
using UnityEngine.Networking;
using Act = RoR2.RewiredConsts.Action;

namespace RoR2
{
    public class UserProfile
    {
        public string fileName;
        public readonly Loadout loadout = new Loadout();
        public readonly KeyboardMap keyboardMap = new KeyboardMap();
        /// <summary>A fresh profile: the default loadout and the game's default keys, the extra skills on theirs.</summary>
        internal UserProfile(string name)
        {
            fileName = name;
            foreach (var (action, key) in new[] { (Act.Jump, KeyCode.Space), (Act.UtilitySkill, KeyCode.LeftShift), (Act.SpecialSkill, KeyCode.R),
                (Act.Sprint, KeyCode.LeftControl), (Act.Interact, KeyCode.E), (Act.Equipment, KeyCode.Q) })
                keyboardMap.CreateElementMap(action, Pole.Positive, key, ModifierKeyFlags.None);
            foreach (var extra in new[] { RewiredAction.FirstExtraSkill, RewiredAction.SecondExtraSkill })
                keyboardMap.CreateElementMap(extra.ActionId, Pole.Positive, (KeyCode)extra.DefaultKeyboardMap.keyboardKeyCode, ModifierKeyFlags.None);
        }
        public void CopyLoadout(Loadout dest) => loadout.Copy(dest);
        public void SetLoadout(Loadout newLoadout) => newLoadout.Copy(loadout);
        /// <summary>
        /// This stub saves nothing, unlike the game, which schedules the profile to be written to
        /// its save file.
        /// </summary>
        public void RequestEventualSave() { }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public Player inputPlayer = new Player();
        internal void ApplyUserProfileBindingsToRewiredPlayer()
            => On.RoR2.LocalUser.Call_ApplyUserProfileBindingsToRewiredPlayer(this, u => u.inputPlayer.keyboardMap = new KeyboardMap(u.userProfile.keyboardMap));
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static event Action<LocalUser> onUserSignIn;
        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;
        /// <summary>The host plays one local user: signing in replaces the one before.</summary>
        internal static LocalUser SignIn(UserProfile profile)
        {
            var user = new LocalUser { userProfile = profile };
            users.Clear();
            users.Add(user);
            user.ApplyUserProfileBindingsToRewiredPlayer();
            onUserSignIn?.Invoke(user);
            return user;
        }
    }

    /// <summary>The choices a profile or master holds: per body, a skin index and a variant index per skill slot (0 when unset).</summary>
    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
        public void Copy(Loadout target)
        {
            target.bodyLoadoutManager.skins = new Dictionary<BodyIndex, uint>(bodyLoadoutManager.skins);
            target.bodyLoadoutManager.skills = new Dictionary<(BodyIndex, int), uint>(bodyLoadoutManager.skills);
        }
        public class BodyLoadoutManager
        {
            internal Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            internal Dictionary<(BodyIndex, int), uint> skills = new Dictionary<(BodyIndex, int), uint>();
            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out var i) ? i : 0;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => skins[bodyIndex] = skinIndex;
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot) => skills.TryGetValue((bodyIndex, skillSlot), out var i) ? i : 0;
            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant) => skills[(bodyIndex, skillSlot)] = skillVariant;
        }
    }

    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        public LocalUser localUser;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    /// <summary>The lobby: there is an instance while character select is open.</summary>
    public class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; private set; }
        void Awake() => instance = this;
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();
        public Camera sceneCam;
        public CharacterBody targetBody;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    public static class InputBindingDisplayController
    {
        /// <summary>Raised when key bindings change (the settings screen, or a plug-in that changed them).</summary>
        public static Action onBindingsChanged;
    }
}
namespace RoR2.Networking
{
    /// <summary>Present so the namespace exists; the plug-in names no member of it.</summary>
    internal static class NetworkManagerSystem { }
}
