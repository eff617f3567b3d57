/*
 * Recognises a sustained shake of the cursor while near something: each Sample adds elapsed time
 * to Progress while the cursor is near, moving and has reversed within the last Forgiveness
 * seconds, and Healing turns true once Progress passes Warmup with those conditions still met. A
 * gap longer than Forgiveness in any of them zeroes Progress on the next Sample.
 */
using System;
namespace StarPointer;
public sealed class ShakeGesture
{
    public const float Warmup = .5f, Forgiveness = .35f;
    const float MinMotion = .003f;
    bool sampled, haveDirection;
    float x, y, dx, dy, lastAt, lastMotion = float.NegativeInfinity, lastReverse = float.NegativeInfinity, lastNear = float.NegativeInfinity;
    public float Progress { get; private set; }
    public void Reset()
    {
        sampled = haveDirection = false; Progress = 0;
        lastAt = lastMotion = lastReverse = lastNear = float.NegativeInfinity;
    }
    public void Sample(float now, float cursorX, float cursorY, bool near)
    {
        if (!sampled || now - lastAt > Forgiveness || now - lastNear > Forgiveness || now - lastMotion > Forgiveness)
        { Progress = 0; haveDirection = false; lastReverse = float.NegativeInfinity; }
        // Each sample adds at most 0.1 s, so one long frame can't fill Warmup alone.
        float elapsed = sampled ? Math.Max(0f, Math.Min(.1f, now - lastAt)) : 0f;
        if (near) lastNear = now;
        if (!sampled) { x = cursorX; y = cursorY; sampled = true; lastAt = now; return; }
        float moveX = cursorX - x, moveY = cursorY - y, length = (float)Math.Sqrt(moveX * moveX + moveY * moveY);
        if (length >= MinMotion)
        {
            float nextDx = moveX / length, nextDy = moveY / length;
            // A dot below -0.2 means the heading turned more than about 102 degrees.
            if (haveDirection && nextDx * dx + nextDy * dy < -.2f) lastReverse = now;
            dx = nextDx; dy = nextDy; haveDirection = true; lastMotion = now;
            x = cursorX; y = cursorY;
        }
        if (near && now - lastMotion <= Forgiveness && now - lastReverse <= Forgiveness)
            Progress += elapsed;
        lastAt = now;
    }
    public bool Healing(float now) => Progress > Warmup && now - lastAt <= Forgiveness && now - lastNear <= Forgiveness
        && now - lastMotion <= Forgiveness && now - lastReverse <= Forgiveness;
}
