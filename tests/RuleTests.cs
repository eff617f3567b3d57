/*
 * Checks the pure rules by feeding fixed inputs and comparing exact outputs. BurstFire and
 * ShakeGesture keep state between calls, so each assertion in their tests depends on the steps
 * before it.
 */
using System.Collections.Generic;
using System.Linq;
using StarPointer;
using Xunit;

/// <summary>The rules the jobs rest on: burst fire, the shake gesture, easing and limits, and the terrain regions.</summary>
public class RuleTests
{
    [Fact]
    public void PaidTriggerFiresABurstOfTwoHalfAnIntervalApart()
    {
        var burst = new BurstFire();
        // The follow-up fires at .1, half the .2 interval, even though the trigger was released at
        // .05; the next burst then waits the full interval and starts at .2.
        Assert.Equal(ShotKind.PaidFirst, burst.Step(0, true, true, true, .2f));
        Assert.Equal(ShotKind.None, burst.Step(.05f, false, true, true, .2f));
        Assert.Equal(ShotKind.PaidFollowup, burst.Step(.1f, false, true, true, .2f));
        Assert.Equal(ShotKind.None, burst.Step(.15f, true, true, true, .2f));
        Assert.Equal(ShotKind.PaidFirst, burst.Step(.2f, true, true, true, .2f));
    }

    [Fact]
    public void BrokeTriggerFiresGraySinglesAndStaleInputCancelsTheFollowup()
    {
        var burst = new BurstFire();
        Assert.Equal(ShotKind.Gray, burst.Step(0, true, true, false, .2f));
        Assert.Equal(ShotKind.None, burst.Step(.1f, true, true, false, .2f));
        Assert.Equal(ShotKind.Gray, burst.Step(.2f, true, true, false, .2f));
        // An interval of .01 puts the follow-up at .505, so the step at .51, whose third argument
        // is false, is where it gets dropped.
        Assert.Equal(ShotKind.PaidFirst, burst.Step(.5f, true, true, true, .01f));
        Assert.Equal(ShotKind.None, burst.Step(.51f, true, false, true, .01f));
        Assert.Equal(ShotKind.PaidFirst, burst.Step(.53f, true, true, true, .01f));
        Assert.Equal(ShotKind.None, burst.Step(.54f, true, true, true, .01f));
    }

    static float Shake(ShakeGesture shake, float from, float to, bool near = true, float swing = .05f)
    {
        // The position alternates between 0 and swing on each sample, and rounding t/.05 keeps
        // that parity right despite float drift in t.
        for (float t = from; t < to; t += .05f) shake.Sample(t, ((int)(t / .05f + .5f) % 2) * swing, .5f, near);
        return to - .05f;
    }

    [Fact]
    public void ShakingOverAnAllyHealsOnlyAfterHalfASecond()
    {
        var shake = new ShakeGesture();
        // About .4 seconds of shaking is too short to heal, another quarter second is enough, and
        // healing has lapsed .4 seconds after the last sample.
        var at = Shake(shake, 0, .45f);
        Assert.False(shake.Healing(at));
        at = Shake(shake, .45f, .7f);
        Assert.True(shake.Healing(at));
        Assert.False(shake.Healing(at + .4f));
    }

    [Fact]
    public void ShakeProgressNeedsNearnessMotionAndNoLongGap()
    {
        var away = new ShakeGesture();
        Assert.Equal(0, away.Progress, 3);
        Shake(away, 0, 1, near: false);
        Assert.Equal(0, away.Progress);
        var still = new ShakeGesture();
        Shake(still, 0, 1, swing: .001f);
        Assert.Equal(0, still.Progress);
        var paused = new ShakeGesture();
        Shake(paused, 0, .4f);
        Assert.True(paused.Progress > 0);
        // A gap of over half a second before the sample at 1 resets progress to 0.
        paused.Sample(1f, 0, .5f, true);
        Assert.Equal(0, paused.Progress);
    }

    [Fact]
    public void RulesEaseClampAndOrderSequences()
    {
        // A step of .18 covers exactly one e-fold toward the target, and a negative step leaves
        // the value unchanged.
        Assert.Equal(10 * (1 - System.Math.Exp(-1)), Rules.Approach(0, 10, .18f), 4);
        Assert.Equal(3, Rules.Approach(3, 10, -1));
        // A large move is capped at -10800, while the (3, -4) move, which has length 5, gives 900
        // per unit.
        Assert.Equal(-10800, Rules.PointerSpin(0, -100, 5, .1f));
        Assert.Equal(-900 * 5, Rules.PointerSpin(0, 3, -4, .1f), 2);
        Assert.Equal(7, Rules.PointerSpin(7, 1, 1, 0));
        // Opacity is 0 at .5, 1 at 5, and .5 midway between .75 and 4.
        Assert.Equal((0f, 1f, .5f), (Rules.BitOpacity(.5f), Rules.BitOpacity(5), Rules.BitOpacity(.75f + 3.25f / 2)));
        Assert.Equal(12 * (float)System.Math.Exp(-.15f), Rules.ZoomDistance(12, 1), 4);
        Assert.Equal((Rules.MinZoom, Rules.MaxZoom, 12f), (Rules.ZoomDistance(2.1f, 5), Rules.ZoomDistance(39, -5), Rules.ZoomDistance(float.NaN, float.PositiveInfinity)));
        // 0 counts as newer than uint.MaxValue, so the counter is compared with wraparound.
        Assert.True(Rules.Newer(uint.MaxValue, 0) && Rules.Newer(4, 5));
        Assert.False(Rules.Newer(5, 5) || Rules.Newer(5, 4));
    }

    static List<(float, float, float, float, bool)> Partition(params TerrainRegions.Region[] windows)
        => TerrainRegions.Partition(windows).Select(r => (r.Left, r.Top, r.Right, r.Bottom, r.Faded)).ToList();

    [Fact]
    public void PartitionCoversTheScreenWithFadedWindowsAndClearGaps()
    {
        Assert.Equal(new[] { (0f, 0f, 1f, 1f, false) }, Partition());
        // A window whose Right is below its Left and one lying wholly off screen are both dropped.
        Assert.Equal(new[] { (0f, 0f, 1f, 1f, false) }, Partition(new TerrainRegions.Region(.5f, .5f, .4f, .9f), new TerrainRegions.Region(2, 0, 3, 1)));
        // Overlapping windows merge into one faded block, and the clear rest is split into a top
        // strip, two side pieces and a bottom strip.
        Assert.Equal(new[]
        {
            (0f, 0f, 1f, .25f, false),
            (0f, .25f, .25f, .75f, false), (.25f, .25f, .75f, .75f, true), (.75f, .25f, 1f, .75f, false),
            (0f, .75f, 1f, 1f, false),
        }, Partition(new TerrainRegions.Region(.25f, .25f, .5f, .75f), new TerrainRegions.Region(.4f, .25f, .75f, .75f)));
        // Windows that reach past the edges are clipped to the screen.
        Assert.Equal(new[] { (0f, 0f, .2f, 1f, true), (.2f, 0f, .6f, 1f, false), (.6f, 0f, 1f, 1f, true) },
            Partition(new TerrainRegions.Region(-1, -1, .2f, 2), new TerrainRegions.Region(.6f, 0, 1.5f, 1)));
    }
}
