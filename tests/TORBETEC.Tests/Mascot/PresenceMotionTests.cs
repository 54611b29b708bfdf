/*
 * Tests the motion maths behind the mascot's entrance and exit. PresenceMotion.Sample maps elapsed
 * time and duration to scale, opacity, yaw and gait; an exit can start from the values of an
 * interrupted frame. PresenceTimeline accumulates time up to its duration and rejects negative or
 * NaN input. Mover moves toward a target over a given duration, and a zero duration jumps straight
 * there.
 */
using Mascot.Overlay.Motion;

namespace TORBETEC.Tests.Mascot;

public sealed class PresenceMotionTests
{
    [Fact]
    public void Enter_grows_and_fades_in_without_turning()
    {
        // At time 0 the entrance is at SmallScale and fully transparent; at the full duration it
        // is at scale 1 and opacity 1, and yaw stays 0 throughout.
        var start = PresenceMotion.Sample(PresenceKind.Enter, 0, 1.6);
        var end = PresenceMotion.Sample(PresenceKind.Enter, 1.6, 1.6);

        Assert.Equal((PresenceMotion.SmallScale, 0f, 0f, false), (start.Scale, start.Opacity, start.Yaw, start.Finished));
        Assert.Equal((1f, 1f, 0f, true), (end.Scale, end.Opacity, end.Yaw, end.Finished));
        Assert.Equal(0, end.Gait);
    }

    [Fact]
    public void Exit_continues_from_an_interrupted_frame_turns_away_shrinks_and_fades()
    {
        // The exit starts from the interrupted frame's scale, yaw and opacity instead of from the
        // entrance's end state.
        var start = PresenceMotion.Sample(PresenceKind.Exit, 0, 1.6, initialScale: .5f, initialYaw: .3f, initialOpacity: .6f);
        var turned = PresenceMotion.Sample(PresenceKind.Exit, .4, 1.6, .5f, .3f, .6f);
        var end = PresenceMotion.Sample(PresenceKind.Exit, 1.6, 1.6, .5f, .3f, .6f);

        Assert.Equal((.5f, .3f, .6f), (start.Scale, start.Yaw, start.Opacity));
        // By .4 s of a 1.6 s exit, a quarter of the way through, the mascot has already turned to
        // face away (yaw π).
        Assert.Equal(MathF.PI, turned.Yaw, 5);
        Assert.Equal(PresenceMotion.SmallScale, end.Scale, 5);
        Assert.Equal((0f, true), (end.Opacity, end.Finished));
    }

    [Fact]
    public void Timeline_saturates_at_its_duration_and_a_zero_duration_ends_at_once()
    {
        // The last two numbers are passed through unchecked here; only the duration of 1.0
        // matters.
        var timeline = new PresenceTimeline(PresenceKind.Enter, 10, 20, 1.0);
        Assert.False(timeline.Advance(0.6).Finished);
        // The second step brings the total to 1.2 s, which is clamped to the 1.0 s duration.
        Assert.True(timeline.Advance(0.6).Finished);
        Assert.Equal(1.0, timeline.Elapsed);

        // With a zero duration, even a zero step finishes at once.
        Assert.True(new PresenceTimeline(PresenceKind.Exit, 0, 0, 0).Advance(0).Finished);
    }

    [Theory]
    [InlineData(-0.1)]
    [InlineData(double.NaN)]
    public void Timeline_rejects_bad_durations_and_steps(double value)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new PresenceTimeline(PresenceKind.Enter, 0, 0, value));
        // The same check applies to the constructor's duration and to the step given to Advance.
        Assert.Throws<ArgumentOutOfRangeException>(() => new PresenceTimeline(PresenceKind.Enter, 0, 0, 1).Advance(value));
    }

    [Fact]
    public void Mover_eases_to_the_target_and_snaps_when_the_duration_is_not_positive()
    {
        var mover = new Mover();
        mover.MoveTo(100, 50, 1.0);
        // Halfway through the time, the position is halfway to (100, 50).
        var half = mover.Advance(0.5);
        Assert.Equal((50.0, 25.0), half);
        // A total of 1.2 s overshoots the 1.0 s move, but the position lands exactly on the target
        // and the move stops.
        Assert.Equal((100.0, 50.0), mover.Advance(0.7));
        Assert.False(mover.IsMoving);

        mover.MoveTo(-10, -20, 0);
        // With a zero duration, MoveTo jumps, and the first Advance already returns the target.
        Assert.Equal((-10.0, -20.0), mover.Advance(0));
    }
}
