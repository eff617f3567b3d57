/*
 * Pure math for the pointer view: exponential easing, cursor spin speed, smoothstep opacity,
 * clamped zoom, finiteness and wraparound counter comparison.
 */
using System;

namespace StarPointer;

public static class Rules
{
    public const float CollectRadius = 1.5f;
    public const float HealingHalo = 3f;
    public const float HealFractionPerSecond = .01f;
    public const float CollectibleLifetime = 30f;
    public const float MinZoom = 2f;
    public const float MaxZoom = 40f;

    /// <summary>
    /// Negative delta closes nothing; current 0, target 10, delta equal to seconds gives 6.32.
    /// </summary>
    public static float Approach(float current, float target, float delta, float seconds = .18f)
        => current + (target - current) * (1 - (float)Math.Exp(-Math.Max(0, delta) / seconds));

    /// <summary>
    /// Prior velocity is discarded; moveX 3, moveY -4 gives sign -1, speed 5, result -4500, capped
    /// at 10800.
    /// </summary>
    public static float PointerSpin(float velocity, float moveX, float moveY, float delta)
    {
        if (delta <= 0) return velocity;
        var input = Math.Abs(moveX) >= Math.Abs(moveY) ? moveX : moveY;
        var speed = (float)Math.Sqrt(moveX * moveX + moveY * moveY);
        return Math.Sign(input) * Math.Min(180 * 60, speed * 900);
    }

    /// <summary>
    /// Smoothstep from depth 0.75 to 4; depth 2.375 gives 0.5.
    /// </summary>
    public static float BitOpacity(float cameraDepth)
    {
        var t = Math.Max(0f, Math.Min(1f, (cameraDepth - .75f) / 3.25f));
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Each wheel unit multiplies by about 0.861, so 12 becomes 10.33.
    /// </summary>
    public static float ZoomDistance(float distance, float wheel)
    {
        if (!Finite(distance)) distance = 12;
        if (!Finite(wheel)) wheel = 0;
        return Math.Max(MinZoom, Math.Min(MaxZoom, distance * (float)Math.Exp(-wheel * .15f)));
    }

    public static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);

    /// <summary>
    /// Survives wraparound: previous 0xFFFFFFFF, next 1 differ by 2, so true.
    /// </summary>
    public static bool Newer(uint previous, uint next) => (int)(next - previous) > 0;
}
