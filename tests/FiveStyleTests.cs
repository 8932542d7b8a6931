/*
 * Checks the five-strike special fired with R: how the target is picked, the timing and order of
 * the strikes, the closing detonation, cleanup of the actor and its clone models, and the actor's
 * network round trip. Each scenario runs a session through Play's Do commands and reads the log,
 * hit records and scene objects.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HiruzenMod;
using Host;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Play;

public class FiveStyleTests
{
    [Fact]
    public void R_strikes_the_target_five_times_then_detonates_and_the_actor_goes()
    {
        // Near stands 3 units from Target and Away 50 units behind it, yet all three are expected
        // to take the detonation.
        Do("run", "spawn Target 0 0 10", "spawn Near 3 0 11", "spawn Away 0 0 60");
        Hold(5000f, "Target", "Near", "Away");
        var log = Do("aim 0 1 10", "tap R", "wait 5");
        Assert.Contains(log, l => l.Contains("FIVESTYLE") && l.EndsWith("body=Target"));
        var hits = log.Hits();
        // The five strike hits are counted apart from the detonation, and each has coefficient 7.
        Assert.Equal(5, hits.Count(h => h.victim == "Target" && h.source.StartsWith("FiveStyle") && h.source != "FiveStyleDetonation" && h.coef == 7f));
        foreach (var name in new[] { "Target", "Near", "Away" })
            Assert.Contains(hits, h => h.source == "FiveStyleDetonation" && h.victim == name && h.coef == 15f);
        // Health must have fallen by at least the summed logged losses, with 0.5 of float slack.
        Assert.True(Body("Target").healthComponent.health <= 5000f - hits.Where(h => h.victim == "Target").Sum(h => h.loss) + 0.5f);
        Assert.Empty(Scene("HiruzenFiveStyle(Clone)"));
        // After the actor is gone, every active "Battle" clone outside the player must be parked
        // under the pool with its Animation disabled.
        Assert.All(Engine.Objects.Where(g => g && g.activeInHierarchy && g.name == "Battle" && !g.transform.IsChildOf(Player.transform)),
            g => { Assert.Equal("HiruzenClonePool", g.transform.parent.name); Assert.False(g.GetComponent<Animation>().enabled); });
        Assert.Contains("special=Hiruzen_fivestyle stock=0", Game.Describe(Player));
    }

    [Fact]
    public void The_strikes_fall_in_order_at_their_times()
    {
        Do("run", "spawn Target 0 0 10");
        Hold(5000f, "Target");
        Do("aim 0 1 10", "tap R");
        float spawned = -1f;
        var strikes = new System.Collections.Generic.List<(int e, float at)>();
        // 120 steps of 0.02 s sample 2.4 s of fixed time, and each strike's time is measured from
        // the frame that logged the target.
        for (int i = 0; i < 120; i++)
            foreach (var l in Do("wait 0.02"))
            {
                if (l.Contains("FIVESTYLE target")) spawned = Time.fixedTime;
                var m = Regex.Match(l, @"FS_STRIKE e=(\d)");
                if (m.Success) strikes.Add((int.Parse(m.Groups[1].Value), Time.fixedTime - spawned));
            }
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, strikes.Select(s => s.e));
        // The window reaches 0.021 s late because a strike can surface up to one 0.02 s step after
        // its scheduled HitAt time.
        foreach (var s in strikes) Assert.InRange(s.at, FiveStyleActor.HitAt[s.e] - 0.001f, FiveStyleActor.HitAt[s.e] + 0.021f);
    }

    [Fact]
    public void With_nothing_under_the_crosshair_the_nearest_enemy_in_the_aim_cone_is_the_target()
    {
        Do("run", "spawn Off 1.5 0 20");
        Hold(5000f, "Off");
        // The aim point sits 3 units above Off, so the crosshair ray misses and the nearest enemy
        // in the aim cone is chosen.
        var log = Do("aim 0 3 20", "tap R", "wait 0.5");
        Assert.Contains(log, l => l.Contains("FIVESTYLE") && l.EndsWith("body=Off"));
    }

    [Fact]
    public void The_actor_state_survives_a_write_and_read()
    {
        Do("run", "aim 0 1 10", "tap R", "wait 0.5");
        var actor = Scene("HiruzenFiveStyle(Clone)").Single().GetComponent<FiveStyleActor>();
        var w = new NetworkWriter();
        // Passing true writes the initial full state, which the matching OnDeserialize call reads.
        actor.OnSerialize(w, true);
        var copy = new GameObject("copy").AddComponent<FiveStyleActor>();
        copy.OnDeserialize(new NetworkReader(w), true);
        // The owner must come back as the player's own GameObject.
        Assert.Same(Player.gameObject, copy.owner);
        Assert.Equal(actor.origin, copy.origin);
        Assert.Equal(actor.forward, copy.forward);
        Assert.Equal(actor.target, copy.target);
        Assert.Equal(actor.startTime, copy.startTime);
    }
}
