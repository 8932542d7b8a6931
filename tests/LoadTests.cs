/*
 * Checks what plugin loading leaves behind: boot log lines, catalog registration of bodies,
 * masters, skills, families, buffs, effects, network prefabs and entity states, and the config
 * file. A changed config value must take effect in the next run. PackTests builds small model
 * files byte by byte and checks that HiruzenPack.Load accepts well-formed data and rejects
 * malformed data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HiruzenMod;
using Host;
using RoR2;
using Xunit;

public class LoadTests
{
    [Fact]
    public void Loading_registers_the_bodies_skills_and_media_without_warm_up_failures()
    {
        var boot = Play.Boot;
        // The build line must name the DLL in the test's own base directory.
        Assert.Contains(boot, l => l.EndsWith("HIRUZEN_BUILD 1.1.5 path=" + Path.Combine(AppContext.BaseDirectory, "HiruzenMod.dll")));
        Assert.Contains(boot, l => l.Contains("HIRUZEN_MEDIA models=Battle,Reanim,Enma,Staff2,Wall,Fuma clipMeta="));
        // The optional minus lets a body index that came back as -1 still match, so the catalog
        // lookups below then fail on that index.
        var ready = Regex.Match(string.Join("\n", boot), @"HIRUZEN_READY body=(-?\d+) enma=(-?\d+) skills=(\d+)");
        Assert.True(ready.Success);
        Assert.Equal("HiruzenBody", BodyCatalog.GetBodyPrefab((BodyIndex)int.Parse(ready.Groups[1].Value)).name);
        Assert.Equal("HiruzenEnmaBody", BodyCatalog.GetBodyPrefab((BodyIndex)int.Parse(ready.Groups[2].Value)).name);
        Assert.Equal(Plugin.Skills.Count, int.Parse(ready.Groups[3].Value));
        // Any HIRUZEN_WARM line counts as a warm-up failure.
        Assert.DoesNotContain(boot, l => l.Contains("HIRUZEN_WARM"));
        Assert.Contains(Plugin.Survivor, SurvivorCatalog.survivorDefs);
        // xUnit's Assert.Subset takes the superset first, so every plugin object must appear in
        // the game catalog.
        Assert.Subset(new HashSet<UnityEngine.GameObject>(MasterCatalog.masterPrefabs), new HashSet<UnityEngine.GameObject> { Plugin.Master, Plugin.EnmaMaster });
        Assert.Subset(new HashSet<RoR2.Skills.SkillDef>(SkillCatalog.skillDefs), new HashSet<RoR2.Skills.SkillDef>(Plugin.Skills));
        Assert.Subset(new HashSet<RoR2.Skills.SkillFamily>(SkillCatalog.skillFamilies), new HashSet<RoR2.Skills.SkillFamily>(Plugin.Families));
        Assert.Equal(Plugin.Soaked, BuffCatalog.buffDefs[(int)Plugin.Soaked.buffIndex]);
        Assert.Subset(new HashSet<UnityEngine.GameObject>(EffectCatalog.effectDefs.Select(e => e.prefab)), new HashSet<UnityEngine.GameObject>(Fx.Effects.Select(e => e.prefab)));
        Assert.Subset(new HashSet<UnityEngine.GameObject>(RoR2.ContentManagement.ContentManager.networkPrefabs), new HashSet<UnityEngine.GameObject>(Plugin.NetworkPrefabs));
        Assert.Subset(new HashSet<Type>(EntityStateCatalog.stateTypes), new HashSet<Type>(Plugin.StateTypes));
        Assert.Empty(Game.Exceptions);
        var run = Play.Do("run");
        // A fresh run must give 140 max health and stand the player on the ground at y near 0.
        Assert.Equal(140f, Play.Player.maxHealth);
        Assert.InRange(Play.Player.footPosition.y, -0.05f, 0.05f);
    }

    [Fact]
    public void The_config_file_holds_the_entries_and_a_changed_value_changes_play()
    {
        string cfg = File.ReadAllText(Path.Combine(Play.ConfigDir, Plugin.Id + ".cfg"));
        foreach (var line in new[] { "[Enma]", "Inherit Hiruzen items = true", "Damage scale = 1", "[Staff Form]", "Bonus armor = 30",
            "Swap reward cooldown = 3", "[Wall Run]", "Speed at base movement = 9", "Minimum travel angle = -12", "[Debug]", "Verbose log = true" })
            Assert.Contains(line, cfg);
        // Binding an existing section and key returns BepInEx's live entry, so setting Value here
        // changes the running setting.
        var armor = Plugin.Instance.Config.Bind("Staff Form", "Bonus armor", 30f, "");
        try
        {
            armor.Value = 50f;
            Play.Do("run");
            // The next run already uses the new value, and the file is rewritten with it.
            Assert.Equal(50f, Play.Player.armor);
            Assert.Contains("Bonus armor = 50", File.ReadAllText(Path.Combine(Play.ConfigDir, Plugin.Id + ".cfg")));
        }
        finally { armor.Value = 30f; }
    }
}

/// <summary>The model file's rules, on bytes the test writes: magic, version, trailing bytes, delta-coded pools.</summary>
public class PackTests
{
    /// <summary>
    /// Writes the smallest file the loader accepts: one float pool, no int pools, and one model
    /// "Role" with a single mesh whose optional arrays are marked absent with -1.
    /// </summary>
    static byte[] Pack(string magic = "HZP1", int version = 1, uint[] pool = null, int stride = 0, bool trailing = false)
    {
        pool = pool ?? new uint[0];
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms, Encoding.UTF8);
        w.Write(Encoding.ASCII.GetBytes(magic)); w.Write(version);
        w.Write(1); w.Write(pool.Length); w.Write(stride);      // one float pool
        w.Write(0);                                              // no int pools
        w.Write(pool.Length);                                    // float words as four byte planes
        // Float words are split into four byte planes: all low bytes first, then all second bytes,
        // and so on; two words give w0b0, w1b0, w0b1, w1b1 and onward.
        for (int plane = 0; plane < 4; plane++) foreach (var word in pool) w.Write((byte)(word >> (8 * plane)));
        w.Write(0);                                              // no int words
        w.Write(1); w.Write("Role");                             // one model
        w.Write(0);                                              // bones
        w.Write(1); w.Write("mesh"); w.Write((byte)0); w.Write(0); w.Write(0);
        for (int i = 0; i < 5; i++) w.Write(-1);                 // n, uv, bw, bi, tri absent
        w.Write(0);                                              // clips
        // One extra byte after the last section must trip the trailing-bytes check.
        if (trailing) w.Write((byte)7);
        return ms.ToArray();
    }
    /// <summary>
    /// The temp file is deleted in the finally block even when Load throws, as the malformed cases
    /// expect.
    /// </summary>
    static Dictionary<string, ModelData> Load(byte[] bytes)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        try { return HiruzenPack.Load(path); } finally { File.Delete(path); }
    }
    /// <summary>
    /// Reinterprets a float's bits as a uint without converting the value.
    /// </summary>
    static uint Bits(float f) => BitConverter.ToUInt32(BitConverter.GetBytes(f), 0);

    [Fact]
    public void A_well_formed_file_loads_and_a_positive_stride_undoes_the_delta_coding()
    {
        var plain = new[] { 1f, 2f, 3f, 1.5f, -2f, 0.25f };
        Assert.Equal(plain, Load(Pack(pool: plain.Select(Bits).ToArray()))["Role"].meshes[0].v);
        var words = plain.Select(Bits).ToArray();
        // With stride 3, the first three words stay raw and each later word is stored minus the
        // word three places before it; unchecked lets the subtraction wrap, so for index 3 the
        // stored word is Bits(1.5f) - Bits(1f).
        var deltas = words.Select((w, i) => i < 3 ? w : unchecked(w - words[i - 3])).ToArray();
        var mesh = Load(Pack(pool: deltas, stride: 3))["Role"].meshes[0];
        Assert.Equal(plain, mesh.v);
        // An array marked -1 loads as null.
        Assert.Null(mesh.n);
    }

    [Theory]
    [InlineData("HZP2", 1, false, "bad magic")]
    [InlineData("HZP1", 2, false, "version 2")]
    [InlineData("HZP1", 1, true, "trailing bytes")]
    public void A_malformed_file_is_rejected(string magic, int version, bool trailing, string why)
    {
        // Each bad variant must throw InvalidDataException whose message names the reason.
        var e = Assert.Throws<InvalidDataException>(() => Load(Pack(magic, version, new[] { 1u }, 0, trailing)));
        Assert.Contains(why, e.Message);
    }
}
