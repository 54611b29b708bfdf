/*
 * Turns elapsed time into a walk-on or walk-off frame. Sample maps normalized progress through
 * staggered smoothstep ramps to scale, yaw, step phase, gait strength and opacity.
 * PresenceTimeline accumulates the caller's dt and resamples on every Advance. Exit frames start
 * from the caller's initial scale, yaw and opacity.
 */
using System.Numerics;

namespace Mascot.Overlay.Motion;

/// <summary>Complete, opacity-inclusive model transform sampled from elapsed time.</summary>
internal readonly record struct PresenceFrame(float Progress, float Scale, float Yaw, float Phase, float Gait, float Opacity, bool Finished)
{
    /// <summary>
    /// Moves the pivot to the origin, scales uniformly, yaws about Y, then moves back, so the model
    /// shrinks and turns in place around standingPoint.
    /// </summary>
    public Matrix4x4 Around(Vector3 standingPoint) =>
        Matrix4x4.CreateTranslation(-standingPoint) * Matrix4x4.CreateScale(Scale)
        * Matrix4x4.CreateRotationY(Yaw) * Matrix4x4.CreateTranslation(standingPoint);
}

internal static class PresenceMotion
{
    public const double DefaultDuration = 1.6;
    public const float SmallScale = .05f;
    public static float Smooth(float t)
    {
        t = Math.Clamp(t, 0, 1);
        return t * t * (3 - 2 * t);
    }

    public static PresenceFrame Sample(PresenceKind kind, double elapsed, double duration, float initialScale = 1, float initialYaw = 0, float initialOpacity = 1)
    {
        if (!double.IsFinite(elapsed) || elapsed < 0 || !double.IsFinite(duration) || duration < 0)
            throw new ArgumentOutOfRangeException(nameof(duration));
        if (!float.IsFinite(initialScale) || initialScale <= 0 || initialScale > 1.001f || !float.IsFinite(initialYaw)
            || !float.IsFinite(initialOpacity) || initialOpacity < 0 || initialOpacity > 1)
            throw new ArgumentOutOfRangeException(nameof(initialScale));
        // A zero duration gives p = 1, so the first sample is already the finished frame.
        float p = duration == 0 ? 1 : (float)Math.Clamp(elapsed / duration, 0, 1);
        bool enter = kind == PresenceKind.Enter;
        // Enter grows from .05 to 1 over the first 86% of progress; e.g. p = .43 gives Smooth(.5)
        // = .5 and scale .525. Exit holds initialScale until p = .25, then shrinks toward .05.
        float scale = enter ? SmallScale + .95f * Smooth((p - 0) / .86f)
                            : initialScale + (Math.Min(SmallScale, initialScale) - initialScale)
                                * Smooth((p - .25f) / .75f);
        float yaw = enter ? 0 : initialYaw + (MathF.PI - initialYaw) * Smooth(p / .25f);
        // Gait fades in over the first 9% and fades out over p .72 to .86 on enter, or .9 to 1 on
        // exit; exit also starts at 55% strength and reaches full strength by p = .32.
        float gait = Smooth(p / .09f) * (1 - Smooth((p - (enter ? .72f : .9f)) / (enter ? .14f : .1f)));
        if (!enter) gait *= 0.55f + 0.45f * Smooth((p - .12f) / .2f);
        float opacity = enter ? Smooth(p / .1f) : initialOpacity * (1 - Smooth((p - .9f) / .1f));
        // Phase covers 6π, giving three full step cycles per motion.
        return new(p, scale, yaw, 6 * MathF.PI * p, gait, opacity, p >= 1);
    }
}

/// <summary>Fixed normalized progress without fixed posture or window poses; platforms own lerped windows.</summary>
internal sealed class PresenceTimeline
{
    private float _initialScale, _initialYaw, _initialOpacity;
    public PresenceTimeline(PresenceKind kind, int windowX, int windowY, double duration,
        float initialScale = 1, float initialYaw = 0, float initialOpacity = 1)
    {
        _initialScale = initialScale;
        _initialYaw = initialYaw;
        _initialOpacity = initialOpacity;
        Kind = kind; WindowX = windowX; WindowY = windowY; Duration = Validate(duration);
    }
    public PresenceKind Kind { get; }
    public int WindowX { get; }
    public int WindowY { get; }
    public double Duration { get; }
    public double Elapsed { get; private set; }
    public PresenceFrame Frame => PresenceMotion.Sample(Kind, Elapsed, Duration, _initialScale, _initialYaw, _initialOpacity);
    public PresenceFrame Advance(double dt)
    {
        if (!double.IsFinite(dt) || dt < 0) throw new ArgumentOutOfRangeException(nameof(dt));
        // Clamping at Duration keeps later calls returning the finished frame instead of
        // overshooting.
        Elapsed = Math.Min(Duration, Elapsed + dt);
        return Frame;
    }
    private static double Validate(double value)
    {
        if (!double.IsFinite(value) || value < 0) throw new ArgumentOutOfRangeException(nameof(value));
        return value;
    }
}
