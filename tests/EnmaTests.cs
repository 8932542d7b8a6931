/*
 * Drives a scripted session through Play's Do command strings and checks the resulting log lines,
 * hit records and Game.Describe text for Hiruzen's Enma form. Each scenario starts with "run",
 * spawns named targets and calls Hold on them before aiming and tapping C. Deploying Enma swaps
 * Hiruzen's skills and drops his staff-form armor, and recalling restores both. A recall can also
 * empower the next staff strike, subject to a reward cooldown. The last test round-trips the
 * swap's private fields through Unity networking serialization.
 */
using System.Linq;
using HiruzenMod;
using Host;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Play;

public class EnmaTests
{
    /// <summary>
    /// Looks the body up again on every access by its clone name, so after a recall or a kill it
    /// reads null, which the assertions rely on.
    /// </summary>
    static CharacterBody Enma => Body("HiruzenEnmaBody(Clone)");
    /// <summary>
    /// Cuts the Describe text from "slot=" up to " cd=", so "primary=Hiruzen_shuriken cd=..."
    /// yields "primary=Hiruzen_shuriken" plus any stock field; an absent slot makes IndexOf return
    /// -1 and Substring throw.
    /// </summary>
    static string Slot(string slot) { var d = Game.Describe(Player); return d.Substring(d.IndexOf(slot + "=")).Split(new[] { " cd=" }, 0)[0]; }

    [Fact]
    public void C_deploys_Enma_with_a_leaping_slam_swaps_the_forms_and_a_recall_empowers_the_next_staff_strike()
    {
        // Both targets stand 1 unit either side of the aim point (0,0,12), inside the landing
        // slam.
        Do("run", "spawn A 1 0 12", "spawn B -1 0 12");
        Hold(2000f, "A", "B");
        // 30 is the "Bonus armor" staff-form value checked in the config test.
        Assert.Equal(30f, Player.armor);
        var log = Do("aim 0 0 12", "tap C", "wait 1.2");
        Assert.Contains(log, l => l.Contains("ENMA_SWAP deploy=True"));
        Assert.Equal(TeamIndex.Player, Enma.teamComponent.teamIndex);
        // Enma must land within 6 units of the aimed point.
        Assert.True((Enma.footPosition - new Vector3(0, 0, 12)).magnitude < 6f);
        foreach (var name in new[] { "A", "B" }) Assert.Contains(log.Hits(), h => h.source == "EnmaDeploySlam" && h.victim == name && h.coef == 4f);
        Assert.Equal("primary=Hiruzen_shuriken", Slot("primary").Split(' ')[0]);
        Assert.Equal("utility=Hiruzen_feint", Slot("utility").Split(' ')[0]);
        // With Enma out the staff form is left, so its bonus armor is gone.
        Assert.Equal(0f, Player.armor);
        log = Do("tap C", "wait 0.5");
        Assert.Contains(log, l => l.Contains("ENMA_SWAP deploy=False"));
        Assert.Null(Enma);
        Assert.Equal(30f, Player.armor);
        // The recall just above grants the empower, so this first staff strike reports coefficient
        // 10 and empowered=True.
        log = Do("aim 0 1 5", "tap M1", "wait 1");
        Assert.Contains(log, l => l.Contains("STAFF_SLAM") && l.Contains("coef=10 empowered=True"));
    }

    [Fact]
    public void Enma_fights_on_his_own_with_Hiruzens_items_kept_in_step()
    {
        Do("run", "item Syringe 2", "spawn A 2 0 14", "spawn B -2 0 14");
        Hold(5000f, "A", "B");
        var log = Do("aim 0 0 14", "tap C", "wait 5");
        // At least three Enma hits other than the deploy slam within five seconds show he attacks
        // without any input.
        Assert.True(log.Hits().Count(h => h.source.StartsWith("Enma") && h.source != "EnmaDeploySlam") >= 3);
        Assert.Contains("items=[Syringex2]", Game.Describe(Enma));
        // An item picked up after deploying is appended to Enma's inventory in the same order as
        // Hiruzen's.
        Do("item Hoof 1");
        Assert.Contains("items=[Syringex2, Hoofx1]", Game.Describe(Enma));
    }

    [Fact]
    public void With_Enma_out_M1_throws_shuriken_that_hit_each_enemy_once()
    {
        Do("run", "spawn A 1.5 0 14", "spawn B -1.5 0 14", "spawn C 0 0 16");
        Hold(5000f, "A", "B", "C");
        // Deploying toward (20,0,0) puts the slam well away from the three targets.
        Do("aim 20 0 0", "tap C", "wait 0.5");
        var log = Do("aim 0 1 15", "tap M1", "wait 1.5");
        Assert.Contains(log, l => l.Contains("SHURIKEN_THROW"));
        var shuriken = log.Hits().Where(h => h.source.StartsWith("Shuriken")).ToList();
        // A sorted victim list of exactly A, B, C proves one shuriken hit per enemy; a second hit
        // on any of them would add a duplicate name.
        Assert.Equal(new[] { "A", "B", "C" }, shuriken.Select(h => h.victim).OrderBy(v => v));
        Assert.All(shuriken, h => Assert.Equal(2f, h.coef));
    }

    [Fact]
    public void When_Enma_falls_the_staff_returns_and_C_is_locked_for_eight_seconds()
    {
        Do("run", "aim 0 0 10", "tap C", "wait 1");
        // Kill plus 0.5 s, the failed tap plus 1 s, and then 6.6 s make 8.1 s, so only the final
        // tap falls past the eight-second lock.
        var log = Do("kill HiruzenEnmaBody", "wait 0.5");
        Assert.Contains(log, l => l.Contains("HIRUZEN_ENMA down"));
        Assert.Equal("primary=Hiruzen_staff", Slot("primary").Split(' ')[0]);
        // The stock is read whole here because stock=0 is what blocks C.
        Assert.Equal("extra2=Hiruzen_enma stock=0", Slot("extra2"));
        Assert.DoesNotContain(Do("tap C", "wait 1"), l => l.Contains("ENMA_SWAP"));
        Do("wait 6.6");
        Assert.Contains(Do("tap C", "wait 0.5"), l => l.Contains("ENMA_SWAP deploy=True"));
    }

    [Fact]
    public void The_empower_is_granted_once_spent_once_and_waits_for_its_reward_cooldown()
    {
        // One deploy and recall cycle grants the empower, which starts the next combo straight at
        // stage 3.
        Do("run", "aim 0 0 8", "tap C", "wait 0.5", "tap C", "wait 0.5");
        var log = Do("aim 0 1 4", "tap M1", "wait 1");
        Assert.Contains(log, l => l.Contains("STAFF_ENTER stage=3 empowered=True"));
        // A second cycle inside the 3 s reward cooldown grants nothing, so the combo starts at
        // stage 0.
        log = Do("aim 0 0 8", "tap C", "wait 0.5", "tap C", "wait 0.3", "aim 0 1 4", "tap M1", "wait 1");
        Assert.Contains(log, l => l.Contains("STAFF_ENTER stage=0 empowered=False"));
        Assert.DoesNotContain(log, l => l.Contains("empowered=True"));
        // Waiting 3 s lets the reward cooldown expire, and the same cycle empowers again.
        log = Do("wait 3", "aim 0 0 8", "tap C", "wait 0.5", "tap C", "wait 0.3", "aim 0 1 4", "tap M1", "wait 1");
        Assert.Contains(log, l => l.Contains("STAFF_ENTER stage=3 empowered=True"));
    }

    [Fact]
    public void The_utility_keeps_its_stock_and_recharge_across_the_form_swap()
    {
        Do("run", "aim 0 1 10", "tap Shift", "wait 1.5");
        Assert.Equal("utility=Hiruzen_vault stock=0", Slot("utility"));
        // Records how far the vault recharge had run before the swap.
        float spent = Player.skillLocator.utility.rechargeStopwatch;
        Do("tap C", "wait 0.5");
        Assert.Equal("utility=Hiruzen_feint stock=0", Slot("utility"));
        // Each 0.5 s wait should add about 0.5 s to the stopwatch; the range allows frame slack,
        // so the swap must neither reset nor pause the recharge.
        Assert.InRange(Player.skillLocator.utility.rechargeStopwatch, spent + 0.4f, spent + 0.7f);
        Do("tap C", "wait 0.5");
        Assert.Equal("utility=Hiruzen_vault stock=0", Slot("utility"));
        Assert.InRange(Player.skillLocator.utility.rechargeStopwatch, spent + 0.9f, spent + 1.3f);
    }

    [Fact]
    public void The_swap_state_survives_a_write_and_read()
    {
        var swap = new EnmaSwap();
        // The private fields are set by reflection because the test needs a known state without
        // going through a real deploy.
        typeof(EnmaSwap).GetField("deploy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(swap, true);
        typeof(EnmaSwap).GetField("aim", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(swap, new Vector3(1, 2, 3));
        var w = new NetworkWriter();
        swap.OnSerialize(w);
        var copy = new EnmaSwap();
        // The reader wraps the writer's buffer, so it reads back exactly the bytes OnSerialize
        // wrote.
        copy.OnDeserialize(new NetworkReader(w));
        Assert.True((bool)typeof(EnmaSwap).GetField("deploy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(copy));
        Assert.Equal(new Vector3(1, 2, 3), (Vector3)typeof(EnmaSwap).GetField("aim", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(copy));
    }
}
