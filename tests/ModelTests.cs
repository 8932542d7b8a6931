/*
 * Checks how the replacement rig looks and moves. It covers model and skin selection, clip choice
 * for idle, running, jumping and attacking, the staff prop, the lobby display, and the death
 * sequence with its ragdoll cap. Clip state is read from the player's Game.Describe text.
 */
using System.Linq;
using HiruzenMod;
using Host;
using UnityEngine;
using Xunit;
using static Play;

public class ModelTests
{
    /// <summary>
    /// Single throws when no word, or more than one, starts with "clip=".
    /// </summary>
    static string Clip() => Game.Describe(Player).Split(' ').Single(w => w.StartsWith("clip="));

    [Fact]
    public void The_rig_replaces_the_model_plays_its_clips_and_draws_the_staff()
    {
        Do("run");
        var d = Game.Describe(Player);
        Assert.Contains("model=Battle", d);
        Assert.Contains("skin=0", d);
        Assert.Equal("clip=nut0", Clip());
        var visual = CharVisual.Find(Player);
        // Only renderers under the rig or carrying StaffProp may remain, so any renderer left on
        // the stock model fails.
        Assert.DoesNotContain(visual.GetComponentsInChildren<Renderer>(true), r => !r.transform.IsChildOf(visual.Rig) && !r.GetComponent<StaffProp>());
        var thigh = visual.Bone("l thigh");
        var idle = thigh.localRotation;
        Do("move 0 1", "wait 1");
        Assert.Equal("clip=run1", Clip());
        // The thigh must turn more than 1 degree from its idle pose, proving the run clip drives
        // the bones.
        Assert.True(Quaternion.Angle(idle, thigh.localRotation) > 1f);
        Do("move 0 0", "wait 0.5", "aim 0 1 5", "press M1", "wait 0.15");
        Assert.Equal("clip=cmb05", Clip());
        Assert.True(visual.Staff.Shown);
        // While attacking, the staff's two ends must be over 1 unit apart.
        Assert.True((visual.Staff.B - visual.Staff.A).magnitude > 1f);
        Do("release M1", "wait 1");
        var lobby = Do("lobby");
        Assert.Contains("display HiruzenDisplay(Clone) skins=2 skin=0", lobby);
    }

    [Fact]
    public void Locomotion_picks_the_clip_for_each_phase()
    {
        Do("run", "wait 0.2");
        Assert.Equal("clip=nut0", Clip());
        Do("move 0 1", "wait 0.5");
        Assert.Equal("clip=run1", Clip());
        Do("move 0 0", "tap Space", "wait 0.1");
        Assert.Equal("clip=jmp0", Clip());
        Do("wait 0.5");
        Assert.Equal("clip=jmp0_hold", Clip());
        Do("wait 2");
        Assert.Equal("clip=nut0", Clip());
    }

    [Fact]
    public void A_saved_skin_turns_on_its_own_skin_only()
    {
        try
        {
            Do("signin skinner 2");
            // The profile saved skin 2, which the display shows as skin=1, matching the shift
            // checked in ProfileTests.
            Assert.Contains("display HiruzenDisplay(Clone) skins=2 skin=1", Do("lobby"));
            Assert.Contains("display HiruzenDisplay(Clone) skins=2 skin=0", Do("loadout LOADOUT_SKIN 0"));
            Assert.Contains("display HiruzenDisplay(Clone) skins=2 skin=1", Do("loadout LOADOUT_SKIN 1"));
            Do("run");
            var rig = CharVisual.Find(Player).Rig;
            Assert.Contains("skin=1", Game.Describe(Player));
            Assert.False(rig.Find("Skin0").gameObject.activeSelf);
            Assert.True(rig.Find("Skin1").gameObject.activeSelf);
        }
        finally { Do("signin Player"); }
    }

    [Fact]
    public void Death_recalls_Enma_speaks_leaves_a_ragdoll_and_the_body_goes()
    {
        Do("run", "aim 0 0 8", "tap C", "wait 2");
        // Enma was deployed first, so the kill must also remove him.
        var log = Do("kill player", "wait 1");
        Assert.Null(Body("HiruzenEnmaBody(Clone)"));
        Assert.Contains(log, l => l.Contains("VOICE V_Death"));
        Assert.Contains(log, l => l.Contains("HIRUZEN_RAGDOLL spawned"));
        Assert.DoesNotContain(log, l => l.Contains("HIRUZEN_RAGDOLL") && l.Contains("Warning"));
        var ragdoll = Scene("Hiruzen presentation pivot").Single(g => g.transform.parent == null);
        // The ragdoll must carry 11 rigidbodies.
        Assert.Equal(11, ragdoll.GetComponentsInChildren<Rigidbody>().Length);
        Do("wait 8.5");
        // The body is still present 9.5 s after the kill and gone a second later.
        Assert.NotNull(Game.Player);
        Do("wait 1");
        Assert.Null(Game.Player);
    }

    [Fact]
    public void At_most_four_ragdolls_are_kept()
    {
        Do("run");
        for (int i = 0; i < 5; i++)
        {
            // Bodies are spawned straight from the prefab and killed, so each death leaves a
            // ragdoll, five in total; only four may survive.
            var body = Object.Instantiate(Plugin.Body, new Vector3(i * 3f, 1f, 10f), Quaternion.identity).GetComponent<RoR2.CharacterBody>();
            Do("wait 0.2");
            body.healthComponent.Suicide();
            Do("wait 0.2");
        }
        Assert.Equal(4, Scene("Hiruzen presentation pivot").Count(g => g.transform.parent == null));
    }
}
