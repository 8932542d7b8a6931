/*
 * Checks the utility vault, its fall guard, wall running, the feint decoy and how a vault looks to
 * remote clients. Play's Do drives each scenario, and the log lines are parsed for charge and
 * distance figures. Heights come from sampling the player's foot position.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HiruzenMod;
using Host;
using RoR2;
using UnityEngine;
using Xunit;
using static Play;

public class MovementTests
{
    /// <summary>
    /// Invariant culture keeps "0.95" parsing the same on every machine; a missing line leaves an
    /// empty group and float.Parse throws.
    /// </summary>
    static float Charge(System.Collections.Generic.List<string> log) =>
        float.Parse(Regex.Match(string.Join("\n", log), @"VAULT_LAUNCH charge=(\S+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

    static float Apex(float seconds, System.Collections.Generic.List<string> log)
    {
        float top = 0f;
        // Steps 0.1 s at a time, keeps the highest foot height and appends each step's log for
        // later assertions.
        for (float t = 0; t < seconds; t += 0.1f) { log.AddRange(Do("wait 0.1")); top = Mathf.Max(top, Player.footPosition.y); }
        return top;
    }

    [Fact]
    public void A_held_vault_launches_high_gives_an_air_jump_and_lands_without_fall_damage()
    {
        Do("run", "aim 0 1 10");
        var log = Do("press Shift", "wait 0.45", "release Shift", "wait 0.2");
        float apex = Apex(4.5f, log);
        log.AddRange(Do("wait 1"));
        Assert.Contains(log, l => l.Contains("VAULT_ENTER grounded=True"));
        // A 0.45 s hold gives a charge of 0.9 to 1, while below a 0.3 s hold gives about 0.45 and
        // a tap gives 0.
        Assert.InRange(Charge(log), 0.9f, 1f);
        Assert.Contains(log, l => l.Contains("VAULT_AIRJUMP jumpCount 1 -> 0"));
        Assert.Contains(log, l => l.Contains("VAULT_LANDED"));
        Assert.Equal(Player.maxHealth, Player.healthComponent.health);
        Assert.True(Player.characterMotor.isGrounded);
        // The 6 s wait lets the vault recharge before the plain tap compared against it.
        Do("wait 6", "tap Shift");
        float hop = Apex(3f, log);
        // The held vault must top the tap by more than 10 units.
        Assert.True(apex > hop + 10f, "vault apex " + apex + " vs tap " + hop);
    }

    [Fact]
    public void The_vault_charge_follows_the_hold_time()
    {
        Do("run", "aim 0 1 10");
        Assert.Equal(0f, Charge(Do("tap Shift", "wait 0.4")));
        Do("wait 6");
        Assert.InRange(Charge(Do("press Shift", "wait 0.3", "release Shift", "wait 0.1")), 0.35f, 0.55f);
    }

    [Fact]
    public void The_fall_guard_gives_one_air_jump_and_ends_at_landing()
    {
        Do("run", "aim 0 1 10", "press Shift", "wait 0.45", "release Shift", "wait 0.5");
        // After the vault launch jumpCount is 0 and fall damage is ignored.
        Assert.Equal(0, Player.characterMotor.jumpCount);
        Assert.NotEqual(0, (int)(Player.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage));
        Do("tap Space", "wait 0.2");
        // One air jump is allowed, raising jumpCount to 1.
        Assert.Equal(1, Player.characterMotor.jumpCount);
        Do("tap Space", "wait 6");
        Assert.Equal(0, (int)(Player.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage));
        float before = Player.healthComponent.health;
        // Dropping the player from y 60 after landing must hurt, proving the guard ended with the
        // landing.
        Player.characterMotor.Motor.SetPosition(new Vector3(0f, 60f, 0f));
        Do("wait 3");
        Assert.True(Player.healthComponent.health < before);
    }

    [Fact]
    public void Against_a_wall_in_the_air_he_runs_along_it_and_lets_go_off_it()
    {
        Do("run", "wall 0 4 3 30 10 1", "aim 0 1.5 10", "move 0 1", "wait 0.2");
        var log = Do("press Space", "wait 0.3");
        // The wall's normal must point back toward the player along -z.
        Assert.Contains(log, l => l.Contains("WALL_ATTACH surface=Wall normal=(0.00,") && l.EndsWith("0.00, -1.00)"));
        var start = Player.footPosition;
        Do("move 0.7 0.7", "wait 0.6");
        // While attached he must move over 3 units along the wall, stay above 2 units high and
        // keep z between 1.5 and 2.5, close to the wall face.
        Assert.True(Player.footPosition.x - start.x > 3f);
        Assert.True(Player.footPosition.y > 2f);
        Assert.InRange(Player.footPosition.z, 1.5f, 2.5f);
        log = Do("release Space", "wait 0.1");
        Assert.Contains(log, l => l.Contains("WALL_DETACH"));
        // Aim leaning away from a side wall: the run keeps its first direction, toward the aim.
        Do("run", "wall 2 5 0 1 10 60", "aim -15 1.5 100", "move 1 0", "press Space", "wait 0.1");
        // Each 0.1 s the run must carry him more than 0.5 units further along z.
        for (int i = 0; i < 3; i++) { float z = Player.footPosition.z; Do("wait 0.1"); Assert.True(Player.footPosition.z > z + 0.5f); }
    }

    [Fact]
    public void Feint_dashes_and_leaves_a_decoy_that_draws_the_enemies()
    {
        // Deploying Enma turns the utility into the feint, as the utility swap test shows.
        Do("run", "spawn A 8 0 20", "spawn B -8 0 20", "aim 10 0 0", "tap C", "wait 0.5");
        var log = Do("move 1 0", "tap Shift", "wait 0.4", "move 0 0");
        // The dash must cover 5 to 8 units.
        Assert.InRange(float.Parse(Regex.Match(string.Join("\n", log), @"FEINT moved=(\S+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 5f, 8f);
        Assert.True(Player.footPosition.x > 5f);
        // Both enemies must switch their target to the decoy.
        foreach (var name in new[] { "A", "B" }) Assert.Contains("target=HiruzenDecoyBody(Clone)", Game.Describe(Body(name)));
        log = Do("wait 3");
        Assert.Contains(log, l => l.Contains("DECOY_END"));
        Assert.Null(Body("HiruzenDecoyBody"));
    }

    [Fact]
    public void Seen_from_outside_a_vault_rises_as_one_jump_at_the_motors_speed()
    {
        // Forces the remote-motion path and resets it in finally so that later tests see normal
        // local motion.
        HiruzenRemoteMotion.ForceRemote = true;
        try
        {
            Do("run", "aim 0 1 10", "wait 0.5");
            var remote = HiruzenRemoteMotion.For(Player);
            int serial = remote.JumpSerial;
            Do("press Shift", "wait 0.45", "release Shift", "wait 0.3");
            // The vault must register as exactly one jump, at close to the motor's own velocity
            // and rising faster than 20.
            Assert.Equal(serial + 1, remote.JumpSerial);
            Assert.Equal(1, remote.Jumps);
            Assert.True((remote.Velocity - Player.characterMotor.velocity).magnitude < 3f);
            Assert.True(remote.Velocity.y > 20f);
        }
        finally { HiruzenRemoteMotion.ForceRemote = false; }
    }
}
