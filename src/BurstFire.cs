/*
 * Turns per-frame trigger input into shots: a paid pull yields PaidFirst and, half an interval
 * later, one PaidFollowup; without money it yields Gray at the full interval.
 */
using System;
namespace StarPointer;
public sealed class BurstFire
{
    int remaining;
    float nextAt;
    public ShotKind Step(float now, bool trigger, bool fresh, bool hasMoney, float interval)
    {
        // Losing fresh cancels a pending followup, even mid-burst.
        if (!fresh) { remaining = 0; return ShotKind.None; }
        if (now < nextAt) return ShotKind.None;
        float cadence = Math.Max(.02f, interval / 2);
        if (remaining > 0)
        {
            remaining--;
            nextAt = now + cadence;
            return ShotKind.PaidFollowup;
        }
        if (!trigger) return ShotKind.None;
        if (!hasMoney) { nextAt = now + Math.Max(.02f, interval); return ShotKind.Gray; }
        remaining = 1; nextAt = now + cadence;
        return ShotKind.PaidFirst;
    }
}
public enum ShotKind { None, PaidFirst, PaidFollowup, Gray }
