/*
 * Checks Hiruzen's staff combo under M1: held presses chain four stages, and a tap swings once.
 * Each stage has its own reach, the slam staggers, and leaving staff form cancels the swing. Hits
 * are read from the log, and health is read back to check damage.
 */
using System.Linq;
using EntityStates;
using Xunit;
using static Play;

public class StaffComboTests
{
    [Fact]
    public void Held_M1_chains_the_four_stages_whose_hits_land_in_reach_and_the_slam_staggers()
    {
        Do("run", "spawn A 1 0 3", "spawn B -1 0 3", "spawn Far 0 0 40");
        Hold(600f, "A", "B", "Far");
        // Holding M1 for 2.3 s is enough to reach all four stages.
        var log = Do("aim 0 1 3", "press M1", "wait 2.3", "release M1");
        for (int stage = 0; stage < 4; stage++) Assert.Contains(log, l => l.Contains("STAFF_ENTER stage=" + stage));
        var hits = log.Hits().Where(h => h.victim == "A" || h.victim == "B").ToList();
        Assert.Contains(hits, h => h.source == "Staff1");
        Assert.Contains(hits, h => h.source == "StaffSlam");
        // The stand-in body crits 1 time in 100, which doubles a hit.
        foreach (var h in hits) Assert.Equal(h.coef * 12f, h.loss > h.coef * 18f ? h.loss / 2f : h.loss, 1);
        foreach (var name in new[] { "A", "B" })
        {
            // Health must have dropped below 599, by at least the summed losses less 0.5.
            Assert.InRange(Body(name).healthComponent.health, 600f - hits.Where(h => h.victim == name).Sum(h => h.loss) - 0.5f, 599f);
            // The slam leaves each victim's "Body" state machine in StunState.
            Assert.IsType<StunState>(EntityStateMachineOf(name).state);
        }
        // The target 40 units away stays out of reach.
        Assert.Equal(600f, Body("Far").healthComponent.health);
    }

    static RoR2.EntityStateMachine EntityStateMachineOf(string name) => RoR2.EntityStateMachine.FindByCustomName(Body(name).gameObject, "Body");

    [Fact]
    public void A_single_press_swings_once_and_each_stage_reaches_only_as_far_as_its_staff()
    {
        Do("run", "spawn Near 0 0 2.5", "spawn Mid 0 0 8");
        Hold(600f, "Near", "Mid");
        var log = Do("aim 0 1 8", "tap M1", "wait 1");
        Assert.Single(log, l => l.Contains("STAFF_ENTER"));
        Assert.Contains(log.Hits(), h => h.source == "Staff1" && h.victim == "Near");
        // A tap enters one stage, which reaches the target at 2.5 units but not the one at 8.
        Assert.DoesNotContain(log.Hits(), h => h.victim == "Mid");
        log = Do("press M1", "wait 1.6", "release M1", "wait 1");
        // A 1.6 s hold reaches stage 3, whose staff reaches the target at 8 units.
        Assert.Contains(log.Hits(), h => h.source == "Staff3" && h.victim == "Mid");
    }

    [Fact]
    public void Leaving_staff_form_cancels_the_combo()
    {
        Do("run");
        // Tapping C mid-combo leaves staff form, so the combo never gets past its first stage or
        // reports a reach.
        var log = Do("aim 0 1 8", "press M1", "wait 0.1", "tap C", "wait 1", "release M1");
        Assert.Single(log, l => l.Contains("STAFF_ENTER"));
        Assert.DoesNotContain(log, l => l.Contains("STAFF_REACH"));
    }
}
