/*
 * Runs each profile scenario through "signin" commands and checks the log lines, the config file
 * and the migration list file they leave. Covers saved-skin index migration, extra skill key
 * defaults, rebinds and repair, and the lobby's voice line and loadout row order.
 */
using System.IO;
using System.Linq;
using HiruzenMod;
using Host;
using RoR2;
using UnityEngine;
using Xunit;
using static Play;

/// <summary>Sign-in, skins saved in profiles, extra skill keys and the lobby's voices. Each test signs in its own
/// profile and hands the session back to the default one.</summary>
public class ProfileTests
{
    static string Secondary() { var d = Game.Describe(Player); return d.Substring(d.IndexOf("secondary=")).Split(' ')[0]; }
    /// <summary>
    /// The file lists each profile whose skin index has already been shifted.
    /// </summary>
    static string MigrationList => Path.Combine(Play.ConfigDir, "Tellanix.Hiruzen.SkinListMigrated.txt");
    static string Cfg => File.ReadAllText(Path.Combine(Play.ConfigDir, Plugin.Id + ".cfg"));

    [Fact]
    public void A_saved_skin_index_is_shifted_once_per_profile_and_recorded()
    {
        try
        {
            // Saved indices 2 and 1 drop by one, 3 is left as is, and a second sign-in logs no
            // migration.
            Assert.Contains(Do("signin bob 2"), l => l.EndsWith("HIRUZEN_SKIN_MIGRATION profile=bob oldSkin=2 -> 1"));
            Assert.DoesNotContain(Do("signin bob 2"), l => l.Contains("HIRUZEN_SKIN_MIGRATION"));
            // The list must hold exactly one "bob" entry despite two sign-ins.
            Assert.Single(File.ReadAllLines(MigrationList), "bob");
            Assert.Contains(Do("signin carl 1"), l => l.EndsWith("profile=carl oldSkin=1 -> 0"));
            Assert.Contains(Do("signin dora 3"), l => l.EndsWith("profile=dora oldSkin=3 (unchanged)"));
            Assert.DoesNotContain(Do("signin dora 3"), l => l.Contains("HIRUZEN_SKIN_MIGRATION"));
        }
        finally { Do("signin Player"); }
    }

    [Fact]
    public void The_extra_skills_start_on_X_and_C_and_a_rebind_is_remembered_and_fires()
    {
        try
        {
            var log = Do("signin erin");
            Assert.Contains(log, l => l.EndsWith("HIRUZEN_KEYS profile erin extra skill 1=X 2=C"));
            Do("bind 1 V");
            // The rebind is stored per profile as "slot1,slot2".
            Assert.Contains("Profile erin = V,C", Cfg);
            Do("run", "tap X");
            // After the rebind X no longer fires, so the secondary stays water, while V turns it
            // to lightning.
            Assert.Equal("secondary=Hiruzen_water", Secondary());
            Do("tap V");
            Assert.Equal("secondary=Hiruzen_lightning", Secondary());
        }
        finally { Do("signin Player"); }
    }

    [Fact]
    public void A_profile_with_unchosen_keys_gets_its_remembered_keys_back()
    {
        try
        {
            // Writes the remembered keys before sign-in so the profile picks them up.
            Plugin.Instance.Config.Bind("Extra skill keys (managed automatically)", "Profile fay", "", "").Value = "B,N";
            Assert.Contains(Do("signin fay"), l => l.EndsWith("HIRUZEN_KEYS profile fay extra skill 1=B 2=N"));
            Do("run", "tap B");
            Assert.Equal("secondary=Hiruzen_lightning", Secondary());
        }
        finally { Do("signin Player"); }
    }

    [Fact]
    public void A_binding_whose_element_no_longer_matches_its_key_is_repaired()
    {
        try
        {
            Do("signin gus");
            var map = LocalUserManager.GetFirstLocalUser().userProfile.keyboardMap;
            var x = map.AllMaps.Single(m => m.actionId == ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId);
            // Points the X action at the Z element behind its displayed key, which sign-in must
            // detect and repair so that X fires again.
            typeof(Rewired.ActionElementMap).GetProperty("elementIdentifierId").SetValue(x, Rewired.KeyboardMap.ElementId(KeyCode.Z));
            Assert.Contains(Do("signin gus"), l => l.Contains("HIRUZEN_KEYS repair action 100: shown X but element"));
            Do("run", "tap X");
            Assert.Equal("secondary=Hiruzen_lightning", Secondary());
        }
        finally { Do("signin Player"); }
    }

    [Fact]
    public void The_lobby_plays_the_pick_line_in_the_chosen_language_and_puts_the_voice_row_after_the_skin_row()
    {
        try
        {
            Do("signin hana");
            var log = Do("lobby");
            Assert.Contains(log, l => l.Contains("HIRUZEN_SELECT_VOICE lang=Japanese event=Play_Hiruzen_V_Select"));
            // The skin row must come first and the voice row second.
            Assert.StartsWith("row 0 LOADOUT_SKIN", log.First(l => l.StartsWith("row ")));
            Assert.Equal("row 1 Voices: Japanese, English", log.Where(l => l.StartsWith("row ")).ElementAt(1));
            log = Do("loadout voice 1");
            Assert.Contains(log, l => l.Contains("HIRUZEN_SELECT_VOICE lang=English event=Play_Hiruzen_VE_Select"));
            // Choosing the already selected voice again plays no line.
            Assert.DoesNotContain(Do("loadout voice 1"), l => l.Contains("HIRUZEN_SELECT_VOICE"));
            log = Do("run", "aim 0 0 10", "tap M2", "wait 1");
            // The English choice carries into play, as the English water voice event shows.
            Assert.Contains(log, l => l.Contains("VOICE VE_Water"));
        }
        finally { Do("signin Player"); }
    }
}
