using Mascot.Overlay.Render;
using static Mascot.Overlay.Render.OverlayPlacementSolver;

namespace TORBETEC.Tests.Mascot;

public sealed class OverlayPlacementSolverTests
{
    // A 100×100 window whose fingertip sits on the side or corner each pose points from.
    private static readonly Bounds Window = new(0, 0, 100, 100);
    private static readonly Bounds Work = new(0, 0, 1000, 1000);
    private static readonly Contact[] Contacts =
    {
        new("point_left", 0, true, new Point(10, 50), 1.24f),
        new("point_right", 1, false, new Point(90, 50), 1.24f),
        new("point_down_left", 2, true, new Point(10, 90), 1.24f),
        new("point_down_right", 3, false, new Point(90, 90), 1.24f),
        new("point_up_left", 4, true, new Point(10, 10), 1.24f),
        new("point_up_right", 5, false, new Point(90, 10), 1.24f),
    };

    private static Result Solve(Bounds target, Bounds? avoid = null, double gap = 0, bool fallback = true,
        Bounds? work = null, IReadOnlyList<Contact>? contacts = null) =>
        OverlayPlacementSolver.Solve(target, work ?? Work, Window, contacts ?? Contacts,
            allowVisibilityFallback: fallback, avoid: avoid, avoidanceGap: gap);

    [Theory]
    [InlineData(100, 450, "point_left", 290, 450)]          // more room right: stands right, tip on the right edge
    [InlineData(700, 450, "point_right", 610, 450)]         // more room left: stands left, tip on the left edge
    [InlineData(20, 20, "point_up_left", 210, 60)]          // standard sides do not fit at the top-left: a corner pose
    public void Solve_prefers_the_roomier_side_then_the_corners(double x, double y, string pose, int windowX, int windowY)
    {
        var target = new Bounds(x, y, x + 200, y + (y == 20 ? 50 : 100));
        var plan = Solve(target).Plan!;

        Assert.Equal(pose, plan.Pose);
        Assert.Equal((windowX, windowY), (plan.WindowX, plan.WindowY));
        Assert.True(plan.ExactContact);
        Assert.Equal(0, plan.ContactErrorPixels);
    }

    [Theory]
    [InlineData(0, "point_left")]    // touching the avoided rectangle is allowed
    [InlineData(10, "point_right")]  // the clearance makes it overlap: the other side is taken
    public void Solve_keeps_the_requested_clearance_from_the_avoided_rectangle(double gap, string pose)
    {
        var target = new Bounds(100, 450, 300, 550);
        var avoid = new Bounds(390, 0, 500, 1000);   // point_left's window ends at x = 390

        Assert.Equal(pose, Solve(target, avoid, gap).Plan!.Pose);
    }

    [Fact]
    public void Solve_falls_back_to_the_nearest_visible_window_only_when_allowed()
    {
        // Every exact origin leaves a 120×120 work area around a 100×100 window.
        var work = new Bounds(0, 0, 120, 120);
        var target = new Bounds(50, 50, 70, 70);

        var fallback = Solve(target, work: work).Plan!;
        Assert.False(fallback.ExactContact);
        Assert.Equal(Stage.VisibilityFallback, fallback.Stage);
        Assert.InRange(fallback.WindowX, 0, 20);
        Assert.InRange(fallback.WindowY, 0, 20);
        Assert.True(fallback.ContactErrorPixels > 0);

        var strict = Solve(target, fallback: false, work: work);
        Assert.Null(strict.Plan);
        Assert.Equal(Failure.NoExactPlacement, strict.Failure);
        Assert.Equal(fallback, strict.NearestVisiblePlan);
    }

    [Fact]
    public void Solve_says_why_nothing_can_be_placed()
    {
        var target = new Bounds(100, 450, 300, 550);
        Assert.Equal(Failure.TargetOutsideWorkArea, Solve(new Bounds(1000, 0, 1100, 100)).Failure);
        Assert.Equal(Failure.OverlayTooLarge, Solve(target, work: new Bounds(0, 0, 90, 1000)).Failure);
        Assert.Equal(Failure.InvalidBounds, Solve(target, gap: -1).Failure);
        Assert.Equal(Failure.NoUsableContact, Solve(target, contacts: Array.Empty<Contact>()).Failure);
        // Two different contacts for one pose are ambiguous and count as missing.
        var ambiguous = new[] { Contacts[0], Contacts[0] with { LocalTip = new Point(12, 50) } };
        Assert.Equal(Failure.NoUsableContact, Solve(target, contacts: ambiguous).Failure);
        Assert.Equal(Failure.NoNonOverlappingPlacement, Solve(target, avoid: Work).Failure);
    }
}
