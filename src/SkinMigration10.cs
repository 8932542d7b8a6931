using System;
using System.IO;
using System.Linq;
using RoR2;

namespace HiruzenMod
{
    // Skin indices are stored per profile per body, not per skin name, so a
    // profile saved against the older skin list is shifted once: index 1 becomes
    // 0 and index 2 becomes 1. Each profile is fixed once, the first time it
    // signs in with this version.
    public static class SkinMigration10
    {
        // How a saved index maps to the current skin list.
        static uint Shifted(uint oldIndex)
        {
            // Index 0 stays 0, so saved 0 and 1 both end at 0. Example: 2 becomes 1, 3 stays 3.
            switch (oldIndex)
            {
                case 1: return 0;
                case 2: return 1;
                default: return oldIndex;
            }
        }

        static string ListFile => Path.Combine(BepInEx.Paths.ConfigPath, "Tellanix.Hiruzen.SkinListMigrated.txt");

        public static void Install()
        {
            LocalUserManager.onUserSignIn += u =>
            {
                try { Migrate(u?.userProfile); }
                catch (Exception e) { Plugin.Log.LogError("HIRUZEN_SKIN_MIGRATION " + e); }
            };
        }

        public static void Migrate(UserProfile profile)
        {
            if (profile == null || string.IsNullOrEmpty(profile.fileName)) return;
            // One profile file name per line. A missing file means no profile is done yet.
            string[] done = File.Exists(ListFile) ? File.ReadAllLines(ListFile) : new string[0];
            if (done.Contains(profile.fileName)) return;
            BodyIndex body = BodyCatalog.FindBodyIndex(Plugin.Body);
            // Returns without recording, so the profile is tried again at its next sign-in.
            if (body == BodyIndex.None) return;

            var loadout = new Loadout();
            profile.CopyLoadout(loadout);
            uint oldIndex = loadout.bodyLoadoutManager.GetSkinIndex(body);
            uint newIndex = Shifted(oldIndex);
            if (newIndex != oldIndex)
            {
                loadout.bodyLoadoutManager.SetSkinIndex(body, newIndex);
                profile.SetLoadout(loadout);
            }
            // Recorded even when unchanged, so no profile is ever shifted twice.
            File.AppendAllText(ListFile, profile.fileName + Environment.NewLine);
            Plugin.Log.LogInfo("HIRUZEN_SKIN_MIGRATION profile=" + profile.fileName + " oldSkin=" + oldIndex +
                (newIndex != oldIndex ? " -> " + newIndex : " (unchanged)"));
        }
    }
}
