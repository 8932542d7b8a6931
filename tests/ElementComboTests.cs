/*
 * Checks how the elements combine through Play's scripted session. Each test picks an element with
 * Element, spawns named targets, casts with M2 at an aim point and waits. It then reads the
 * returned log lines, the hit records from Hits, the objects Scene finds by name, and each body's
 * Describe text. A combo is a cast into another element's live effect: fire through a gale, or
 * fire onto an earth wall.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using static Play;

public class ElementComboTests
{
    /// <summary>
    /// Each tap steps the secondary through water, lightning, wind, fire and earth in turn, so
    /// Element(2) leaves wind selected and Element(4) leaves earth.
    /// </summary>
    static void Element(int taps) { Do("run"); for (int i = 0; i < taps; i++) Do("tap X"); }
    /// <summary>
    /// Keeps the Describe text from "secondary=" to its end, which is why callers match it with
    /// StartsWith.
    /// </summary>
    static string Secondary() { var d = Game.Describe(Player); return d.Substring(d.IndexOf("secondary=")); }

    [Fact]
    public void Wind_hits_each_enemy_around_once_a_wave_and_leaves_a_gale_zone()
    {
        Element(2);
        Do("spawn N 0 0 3", "spawn S 0 0 -3", "spawn E 3 0 0", "spawn W -3 0 0");
        Hold(900f, "N", "S", "E", "W");
        // The gale must be in the scene at 1 s and gone by 2.5 s. In that span each enemy, 3 m
        // away, takes exactly two hits, one per wave.
        var log = Do("aim 0 1 10", "tap M2", "wait 1");
        Assert.Single(Scene("HiruzenGale(Clone)"));
        log.AddRange(Do("wait 1.5"));
        foreach (var name in new[] { "N", "S", "E", "W" })
            Assert.Equal(2, log.Hits().Count(h => h.source == "WindSlash" && h.victim == name && h.coef == 3.5f));
        Assert.Contains(log, l => l.Contains("WIND_BLADES n=61"));
        Assert.Empty(Scene("HiruzenGale(Clone)"));
    }

    [Fact]
    public void Fire_burns_hotter_over_its_channel_and_ignites()
    {
        Element(3);
        Do("spawn A 1 0 6", "spawn B -1 0 6");
        Hold(2000f, "A", "B");
        var log = Do("aim 0 1 6", "tap M2", "wait 4.5");
        var a = log.Hits().Where(h => h.source == "Fire" && h.victim == "A").ToList();
        // Over 4.5 s the channel ticks 26 to 29 times on A; its coefficient starts at 0.35, peaks
        // at 1.2 and by the eleventh tick is more than twice the first.
        Assert.InRange(a.Count, 26, 29);
        Assert.Equal(0.35f, a.First().coef, 2);
        Assert.Equal(1.2f, a.Max(h => h.coef), 2);
        Assert.True(a.Skip(10).First().coef > a.First().coef * 2f);
        Assert.Contains("bdOnFire", Game.Describe(Body("A")));
        // The channel is over by now, so health lost in the next second has to come from the burn.
        float hp = Body("A").healthComponent.health;
        Do("wait 1");
        Assert.True(Body("A").healthComponent.health < hp);
    }

    [Fact]
    public void Fire_through_a_fresh_gale_becomes_a_flame_front_wider_and_stronger()
    {
        Element(2);
        Do("spawn Side 6 0 10");
        Hold(5000f, "Side");
        // Fire follows the wind by 0.8 s, while the gale is still live. Side stands 6 m off the
        // aim line, and the front's top coefficient of 1.5 beats plain fire's 1.2.
        var log = Do("aim 0 1 10", "tap M2", "wait 0.8", "tap X", "tap M2", "wait 4.5");
        Assert.Contains(log, l => l.Contains("HIRUZEN_COMBO flame front"));
        var front = log.Hits().Where(h => h.source == "FlameFront").ToList();
        Assert.Contains(front, h => h.victim == "Side");
        Assert.Equal(1.5f, front.Max(h => h.coef), 2);
        Assert.Contains(log, l => l.Contains("FIRE_END") && l.EndsWith("front=True"));
    }

    [Fact]
    public void Earth_raises_a_wall_that_hits_where_it_emerges_pushes_enemies_out_blocks_projectiles_and_lets_allies_pass()
    {
        Element(4);
        Do("spawn Left 4 0 10", "spawn Inside -3 0 8.5");
        Hold(900f, "Left", "Inside");
        var log = Do("aim 0 1 10", "tap M2", "wait 0.8");
        Assert.Contains(log, l => l.Contains("WALL_SPAWN at=(0.00, 0.00, 8.50)"));
        foreach (var name in new[] { "Left", "Inside" })
        {
            Assert.Contains(log.Hits(), h => h.source == "WallEmergence" && h.victim == name && h.coef == 4f);
            Assert.Contains("state=StunState", Game.Describe(Body(name)));
        }
        // Inside started right on the wall's plane at z = 8.5 and must end at least 1.8 m from it.
        Assert.True(Mathf.Abs(Body("Inside").footPosition.z - 8.5f) >= 1.8f);
        Do("spawn projectile 0 1.5 25", "wait 1.5");
        Assert.Empty(Scene("Projectile"));
        Assert.Equal(Player.maxHealth, Player.healthComponent.health);
        // Three seconds of walking forward must carry the player past z = 12, through the wall.
        Do("move 0 1", "wait 3", "move 0 0");
        Assert.True(Player.footPosition.z > 12f);
        Do("spawn Blocked 0 0 0", "wait 3");
        // An enemy spawned at the origin must stop on the near side, at least 1.3 m short of the
        // wall's plane.
        Assert.InRange(Body("Blocked").footPosition.z, 3f, 8.5f - 1.3f);
    }

    [Fact]
    public void Fire_on_the_wall_makes_it_molten_and_enemies_beside_it_burn()
    {
        Element(4);
        Do("spawn Beside 2 0 10.5");
        Hold(900f, "Beside");
        // Four taps from earth wrap round to fire (4 + 4 = 8, and 8 mod 5 = 3), which is then
        // aimed at the wall's face.
        var log = Do("aim 0 1 10", "tap M2", "wait 1.5", "tap X", "tap X", "tap X", "tap X", "aim 0 3 9", "tap M2", "wait 2");
        Assert.Contains(log, l => l.Contains("HIRUZEN_COMBO superheated wall"));
        Assert.Contains(log.Hits(), h => h.source == "SuperheatedWall" && h.victim == "Beside");
        Assert.Contains("bdOnFire", Game.Describe(Body("Beside")));
    }

    [Fact]
    public void An_earth_cast_with_no_ground_ahead_gives_its_charge_back()
    {
        Element(4);
        Game.Box("Pillar", new Vector3(0f, 29.5f, 0f), new Vector3(3f, 1f, 3f));
        Player.characterMotor.Motor.SetPosition(new Vector3(0f, 31f, 0f));
        Do("wait 0.5");
        var log = Do("aim 0 30 20", "tap M2", "wait 1");
        Assert.Contains(log, l => l.Contains("WALL_NO_SPACE"));
        Assert.StartsWith("secondary=Hiruzen_earth stock=1", Secondary());
    }
}
