/*
 * Checks each element on its own through Play's scripted session. The tests cover the X cycle,
 * per-element stocks and HUD pips, and water's vortex pulling, bursting and soaking its targets.
 * They also cover the soaked icon, lightning's chain and how soaking extends it, and a bolt
 * through a vortex. Each test casts with M2 at an aim point and reads log lines, hit records,
 * scene objects and Describe text.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HiruzenMod;
using Host;
using UnityEngine;
using Xunit;
using static Play;

public class ElementTests
{
    /// <summary>
    /// Picks the single space-separated word that starts with "secondary=", such as
    /// secondary=Hiruzen_water.
    /// </summary>
    static string Secondary() => Game.Describe(Player).Split(' ').First(w => w.StartsWith("secondary="));
    static string Line(string name) => Game.Describe(Body(name));

    [Fact]
    public void X_cycles_the_secondary_through_the_five_elements_and_back()
    {
        Do("run");
        // Records the starting element and then the one after each of five taps: six entries, the
        // last of which must repeat the first.
        var seen = new[] { Secondary() }.Concat(Enumerable.Range(0, 5).Select(_ => { Do("tap X"); return Secondary(); })).ToList();
        Assert.Equal(new[] { "water", "lightning", "wind", "fire", "earth", "water" }.Select(e => "secondary=Hiruzen_" + e), seen);
    }

    [Fact]
    public void Each_element_keeps_its_own_cooldown_and_the_pips_show_it()
    {
        Do("run", "aim 0 0 10", "tap M2", "wait 1");
        // The word after the element name is its stock, and water's has been spent by the cast.
        Assert.Contains("stock=0", Game.Describe(Player).Split(new[] { "secondary=" }, 0)[1].Split(' ')[1]);
        Do("tap X");
        Assert.StartsWith("secondary=Hiruzen_lightning stock=1", Game.Describe(Player).Substring(Game.Describe(Player).IndexOf("secondary=")));
        var hud = Do("hud");
        // Finds the line naming the pip, reads the fill= value two lines below it and parses it
        // culture-free.
        float Fill(int pip) => float.Parse(hud[hud.FindIndex(l => l.Trim() == "Pip" + pip || l.Trim().StartsWith("Pip" + pip + " ")) + 2]
            .Split(new[] { "fill=" }, 0)[1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
        // About 1 s into water's cooldown its pip is only partly refilled, while lightning's pip
        // is full.
        Assert.InRange(Fill(0), 0.05f, 0.5f);
        Assert.Equal(1f, Fill(1));
        Do("tap X", "tap X", "tap X", "tap X");
        // Back on water after four more taps, its stock is still 0, so switching elements kept its
        // cooldown running.
        Assert.StartsWith("secondary=Hiruzen_water stock=0", Game.Describe(Player).Substring(Game.Describe(Player).IndexOf("secondary=")));
    }

    [Fact]
    public void Water_pulls_a_group_in_crushes_it_bursts_and_soaks_it()
    {
        Do("run", "spawn A 4 0 10", "spawn B -4 0 10", "spawn C 0 0 14");
        Hold(600f, "A", "B", "C");
        var center = new Vector3(0f, 0f, 10f);
        float before = (Body("C").footPosition - center).magnitude;
        var log = Do("aim 0 0 10", "tap M2", "wait 6.2");
        Assert.Contains(log, l => l.Contains("VORTEX_SPAWN at=(0.00, 0.00, 10.00)"));
        foreach (var name in new[] { "A", "B", "C" })
        {
            Assert.Contains(log.Hits(), h => h.source == "VortexTick" && h.victim == name);
            Assert.Contains(log.Hits(), h => h.source == "VortexBurst" && h.victim == name && h.coef == 5f);
            Assert.Contains("HiruzenSoaked", Line(name));
        }
        // C started 4 m from the vortex centre and must end more than 1 m closer, measured in the
        // horizontal plane.
        Assert.True(new Vector2(Body("C").footPosition.x, Body("C").footPosition.z - 10f).magnitude < before - 1f);
        Do("wait 6.5");
        Assert.DoesNotContain("HiruzenSoaked", Line("A"));
    }

    [Fact]
    public void Water_aimed_at_a_body_lands_under_it()
    {
        Do("run", "spawn T 0 0 8");
        Hold(600f, "T");
        var log = Do("aim 0 1 8", "tap M2", "wait 1.5");
        var at = Regex.Match(log.First(l => l.Contains("VORTEX_SPAWN")), @"at=\(\S+, \S+, (\S+)\)").Groups[1].Value;
        // Aimed 1 m above T, the vortex centre must still fall within 2 m of T along z.
        Assert.InRange(float.Parse(at, System.Globalization.CultureInfo.InvariantCulture), 6f, 10f);
        Assert.Contains(log.Hits(), h => h.source == "VortexTick" && h.victim == "T");
    }

    [Fact]
    public void The_soaked_icon_hangs_over_each_soaked_body_until_the_buff_ends()
    {
        Do("run", "spawn A 2 0 10", "spawn B -2 0 10");
        Hold(900f, "A", "B");
        Do("aim 0 0 10", "tap M2", "wait 6.2");
        var icons = Scene("Soaked");
        Assert.Equal(2, icons.Count);
        foreach (var name in new[] { "A", "B" })
            Assert.Contains(icons, i => (new Vector2(i.transform.position.x, i.transform.position.z) - new Vector2(Body(name).corePosition.x, Body(name).corePosition.z)).magnitude < 0.01f
                && i.transform.position.y > Body(name).corePosition.y);
        Do("wait 6.5");
        Assert.Empty(Scene("Soaked"));
    }

    [Fact]
    public void Lightning_strikes_the_primary_target_then_chains_to_three_more()
    {
        Do("run", "spawn A 0 0 8", "spawn B 5 0 8", "spawn C 10 0 8", "spawn D 15 0 8", "spawn E 20 0 8");
        Hold(600f, "A", "B", "C", "D", "E");
        var log = Do("tap X", "aim 0 1 8", "tap M2", "wait 0.2");
        // Four bolts are live at 0.2 s, as many as the victims, and all are gone by 0.5 s.
        Assert.Equal(4, Scene("HiruzenBolt(Clone)").Count);
        log.AddRange(Do("wait 0.3"));
        Assert.Empty(Scene("HiruzenBolt(Clone)"));
        var hits = log.Hits();
        Assert.Equal(("Lightning", "A", 6f, 72f), hits[0]);
        Assert.Equal(3, hits.Count(h => h.source == "LightningChain" && h.coef == 3f));
        // The chain hops from A along the 5 m spaced line, so E, a fourth hop away, is never hit.
        Assert.Equal(new[] { "A", "B", "C", "D" }, hits.Select(h => h.victim));
        Assert.Contains(log, l => l.Contains("LIGHTNING primary=A soaked=False chains=3"));
    }

    [Fact]
    public void Soaked_targets_take_more_chains_farther_and_half_again_the_damage()
    {
        foreach (var soaked in new[] { false, true })
        {
            Do("run");
            var names = Enumerable.Range(0, 6).Select(i => "M" + i).ToArray();
            for (int i = 0; i < names.Length; i++) Do($"spawn {names[i]} {i * 12} 0 8");
            Hold(900f, names);
            if (soaked) foreach (var n in names) Body(n).AddTimedBuff(Plugin.Soaked, 6f);
            var hits = Do("tap X", "aim 0 1 8", "tap M2", "wait 0.5").Hits();
            // Targets 12 m apart are out of reach for a plain chain (0 hops) but within a soaked
            // one (5 hops, reaching all six). Soaking raises the primary from 6 to 9 and each
            // chain from 3 to 4.5, both 1.5 times.
            Assert.Equal(soaked ? 9f : 6f, hits.Single(h => h.source == "Lightning").coef);
            Assert.Equal(soaked ? 5 : 0, hits.Count(h => h.source == "LightningChain"));
            Assert.All(hits.Where(h => h.source == "LightningChain"), h => Assert.Equal(4.5f, h.coef));
        }
    }

    [Fact]
    public void A_bolt_through_a_live_vortex_electrifies_it()
    {
        Do("run", "spawn A 0 0 24");
        Hold(900f, "A");
        // Water lands at 12 m, halfway to A at 24 m, so the bolt aimed at A passes through the
        // live vortex.
        var log = Do("aim 0 0 12", "tap M2", "wait 1", "tap X", "aim 0 1 24", "tap M2", "wait 0.5");
        Assert.Contains(log, l => l.Contains("HIRUZEN_COMBO electrified vortex"));
        Assert.Contains(log.Hits(), h => h.source == "Lightning" && h.victim == "A");
    }
}
