namespace Mascot.Overlay.Motion;

/// <summary>
/// A tiny smoothstep position tween. The clock is dt passed by the caller, so
/// this is a pure function of (state, dt) and unit-testable without a Stopwatch.
/// </summary>
internal sealed class Mover
{
    private double _startX, _startY, _curX, _curY, _targetX, _targetY;
    private double _duration, _elapsed;
    private bool _moving;

    /// <summary>
    /// Reset keeps the old elapsed and duration, unlike Snap; neither matters once moving is false.
    /// </summary>
    public void Reset(double x, double y) { _curX = _startX = _targetX = x; _curY = _startY = _targetY = y; _moving = false; }

    public void Snap(double x, double y)
    {
        _curX = _startX = _targetX = x;
        _curY = _startY = _targetY = y;
        _elapsed = _duration = 0;
        _moving = false;
    }

    /// <summary>Changes the destination of the current tween without moving the
    /// currently displayed position.
    /// If not moving, snap immediately.</summary>
    public void Retarget(double x, double y)
    {
        _targetX = x;
        _targetY = y;
        // While a tween is running the next Advance eases from the old start toward the new
        // target, so the path bends instead of restarting.
        if (!_moving) { _curX = x; _curY = y; }
    }

    /// <summary>Start a tween over fixed seconds. dt-driven, deterministic.
    /// A non-positive duration (slide disabled) lands immediately.</summary>
    public void MoveTo(double x, double y, double seconds)
    {
        if (seconds <= 0) { Snap(x, y); return; }
        _startX = _curX; _startY = _curY;
        _targetX = x; _targetY = y;
        _duration = seconds; _elapsed = 0; _moving = true;
    }

    /// <summary>Advance the clock by dt and return the current position.</summary>
    public (double X, double Y) Advance(double dt)
    {
        if (!_moving) return (_curX, _curY);
        _elapsed += dt;
        // The clamp keeps an overshooting dt from easing past the target.
        double t = Math.Clamp(_elapsed / _duration, 0, 1);
        double e = Smoothstep(t);
        _curX = _startX + (_targetX - _startX) * e;
        _curY = _startY + (_targetY - _startY) * e;
        // Landing exactly on the target removes rounding left by the easing.
        if (t >= 1) { _moving = false; _curX = _targetX; _curY = _targetY; }
        return (_curX, _curY);
    }

    public bool IsMoving => _moving;

    private static double Smoothstep(double t) => t * t * (3 - 2 * t);
}
