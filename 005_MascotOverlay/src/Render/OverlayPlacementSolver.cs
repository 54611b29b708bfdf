/*
 * Places an overlay window so that a mascot's fingertip lands on a target rectangle inside a work
 * area. Candidates turns the target into six pose candidates, ordered by which side has more free
 * room. Solve validates its inputs and gets integer origin limits from TryOriginLimits. It then
 * probes the standard poses before the corner poses, and each candidate needs exactly one matching
 * contact from TryFindContact. The first candidate whose rounded origin fits the limits and clears
 * the reserved avoidance rectangle wins. Otherwise candidates that landed outside are clamped
 * inside, and the one with the smallest contact error becomes a visibility fallback.
 */
using System.Runtime.CompilerServices;

namespace Mascot.Overlay.Render;

/// <summary>
/// Converts the shared mascot's renderer-local placement intentions into concrete overlay window
/// coordinates. The caller supplies the current work area plus the shared mascot's stand-relative
/// window bounds.
/// </summary>
internal static class OverlayPlacementSolver
{
    // Each authored pose lists its stand side, then the contact kind.
    internal static readonly IReadOnlyList<PoseSpec> PoseSpecs = Array.AsReadOnly(
    [
        new PoseSpec("point_left", true, Side.Right, ContactKind.RightMiddle),
        new PoseSpec("point_right", false, Side.Left, ContactKind.LeftMiddle),
        new PoseSpec("point_down_left", true, Side.RightAbove, ContactKind.TopRight),
        new PoseSpec("point_down_right", false, Side.LeftAbove, ContactKind.TopLeft),
        new PoseSpec("point_up_left", true, Side.RightBelow, ContactKind.BottomRight),
        new PoseSpec("point_up_right", false, Side.LeftBelow, ContactKind.BottomLeft),
    ]);

    /// <summary>Converts a projected point into top-left coordinates, flipping Y when it is measured from the bottom.</summary>
    internal static Point ToTopLeft(Point projected, double canvasHeight, bool yFromBottom)
    {
        // A non-finite coordinate or a non-positive canvas height throws. With yFromBottom, a
        // point at Y=30 on a 200-high canvas becomes Y=170.
        if (!double.IsFinite(projected.X) || !double.IsFinite(projected.Y) ||
            !double.IsFinite(canvasHeight) || canvasHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(projected));
        return new Point(projected.X, yFromBottom ? canvasHeight - projected.Y : projected.Y);
    }

    internal static IReadOnlyList<Candidate> Candidates(
        Bounds target, Bounds work, double edgeInset = 0, bool? preferStandRight = null)
    {
        // Maps to PoseSpecs indices 2–5: standing below selects the point_up pair (4, 5),
        // otherwise the point_down pair (2, 3), and standing left adds 1. For example,
        // standRight=false and standBelow=true gives 5, which is point_up_right standing
        // LeftBelow.
        int Diagonal(bool standRight, bool standBelow)
            => (standBelow ? 4 : 2) + (standRight ? 0 : 1);

        // The inset is clamped to half the target's extent so left never passes right and top
        // never passes bottom. For example, a 40-wide target with inset 30 gets horizontal 20, so
        // left and right both sit at the centre.
        double horizontal = Math.Clamp(edgeInset, 0, target.Width / 2),
               vertical = Math.Clamp(edgeInset, 0, target.Height / 2);
        double left = target.Left + horizontal, right = target.Right - horizontal;
        double top = target.Top + vertical, bottom = target.Bottom - vertical;
        // The mascot stands right when free room on the right is at least the room on the left, so
        // ties go right. preferStandRight overrides only this horizontal choice; the vertical
        // choice below is always computed.
        bool standRight = preferStandRight
            ?? work.Right - target.Right >= target.Left - work.Left;
        bool standBelow = work.Bottom - target.Bottom >= target.Top - work.Top;

        // Each index from 0 to 5 appears exactly once. The two standard poses come first,
        // preferred side first. The four corner poses follow: the preferred corner, its horizontal
        // mirror, then the same two with the vertical side flipped.
        int[] poseOrder =
        [
            standRight ? 0 : 1,
            standRight ? 1 : 0,
            Diagonal(standRight, standBelow),
            Diagonal(!standRight, standBelow),
            Diagonal(standRight, !standBelow),
            Diagonal(!standRight, !standBelow),
        ];
        var candidates = new List<Candidate>(poseOrder.Length);
        foreach (int poseIndex in poseOrder)
        {
            PoseSpec spec = PoseSpecs[poseIndex];
            // The contact point is the target edge facing the stand side. A mascot standing right
            // points left at the right edge, and one standing above-right points down at the
            // top-right corner, inset as computed above.
            Point contact = spec.ContactKind switch
            {
                ContactKind.RightMiddle => new Point(right, target.CenterY),
                ContactKind.LeftMiddle => new Point(left, target.CenterY),
                ContactKind.TopRight => new Point(right, top),
                ContactKind.TopLeft => new Point(left, top),
                ContactKind.BottomRight => new Point(right, bottom),
                ContactKind.BottomLeft => new Point(left, bottom),
                _ => throw new InvalidOperationException("Unknown contact kind."),
            };
            candidates.Add(new Candidate(spec, contact));
        }
        return candidates;
    }

    /// <summary>Runs every standard then corner candidate before allowing the visibility fallback.</summary>
    internal static Result Solve(
        Bounds target, Bounds work, Bounds localWindow,
        IReadOnlyList<Contact> contacts,
        double edgeInset = 0,
        bool? preferStandRight = null,
        bool allowVisibilityFallback = true,
        Bounds? avoid = null,
        double avoidanceGap = 0,
        Action<Probe>? onProbe = null)
    {
        // Checks run in a fixed order, and the first failure found is the one reported. A null
        // avoid passes; only a present but invalid avoid rectangle is rejected.
        ArgumentNullException.ThrowIfNull(contacts);
        if (!target.IsValid || !work.IsValid || !localWindow.IsValid ||
            !double.IsFinite(edgeInset) || !double.IsFinite(avoidanceGap) || avoidanceGap < 0 ||
            avoid is { IsValid: false })
            return new Result(null, Failure.InvalidBounds);
        // Fails when the window is wider or taller than the work area at every integer origin.
        if (!TryOriginLimits(work, localWindow, out OriginLimits limits))
            return new Result(null, Failure.OverlayTooLarge);
        // The target must overlap the work area with positive area. A target that only touches the
        // work area's edge counts as outside.
        if (target.Right <= work.Left || target.Left >= work.Right ||
            target.Bottom <= work.Top || target.Top >= work.Bottom)
            return new Result(null, Failure.TargetOutsideWorkArea);

        IReadOnlyList<Candidate> candidates = Candidates(target, work, edgeInset, preferStandRight);
        // The avoided rectangle grows by the gap on all four sides. Overlap tests use strict
        // inequalities, so a window that only touches the inflated edge is accepted.
        Bounds? reserved = avoid?.Inflate(avoidanceGap);
        bool rejectedByAvoidance = false;

        // Build the outside-clamped fallback list while the exact searches run.
        var outside = new List<PreparedCandidate>(candidates.Count);
        // Shares limits, reserved, outside and rejectedByAvoidance with Solve. Returns the first
        // fitting plan of the given stage in candidate order, and appends each candidate that
        // misses the limits to outside as it goes.
        Plan? ProbeStage(Stage stage)
        {
            foreach (Candidate candidate in candidates)
            {
                if (candidate.Stage != stage) continue;
                if (!TryFindContact(candidate.Spec, contacts, localWindow, out Contact contact))
                {
                    // The probe for a missing or ambiguous contact carries no prepared candidate
                    // and a default origin.
                    onProbe?.Invoke(new Probe(candidate, ProbeStatus.MissingContact, null, default, limits));
                    continue;
                }

                var prepared = new PreparedCandidate(candidate, contact, localWindow);
                Point ideal = prepared.IdealOrigin;
                // The fit test uses the half-even rounded origin, not the ideal one. For example,
                // 10.5 rounds to 10 and 11.5 rounds to 12.
                var rounded = new Point(Round(ideal.X), Round(ideal.Y));
                bool roundedFits = double.IsFinite(rounded.X) && double.IsFinite(rounded.Y) &&
                                   limits.Contains(rounded.X, rounded.Y);
                // Overlap is tested only for origins that fit, and it uses the ideal visible
                // bounds rather than the rounded ones.
                bool overlaps = roundedFits && reserved is Bounds barrier &&
                                prepared.IdealVisibleBounds.Intersects(barrier);
                ProbeStatus status = !roundedFits ? ProbeStatus.OutsideWorkArea
                    : overlaps ? ProbeStatus.OverlapsAvoidance
                    : ProbeStatus.Fits;
                onProbe?.Invoke(new Probe(candidate, status, prepared, rounded, limits));
                // A candidate rejected for overlap is not added to outside, so it can never come
                // back as a fallback.
                if (overlaps)
                {
                    rejectedByAvoidance = true;
                    continue;
                }
                // The casts are lossless because the rounded values already lie within the integer
                // limits.
                if (roundedFits)
                    return new Plan(prepared, (int)rounded.X, (int)rounded.Y, true, limits);
                outside.Add(prepared);
            }
            return null;
        }

        // Corner poses are tried only after every standard pose has failed, even when a corner
        // would sit nearer the target.
        Plan? standard = ProbeStage(Stage.Standard);
        if (standard is not null)
            return new Result(standard, Failure.None);
        Plan? corner = ProbeStage(Stage.Corner);
        if (corner is not null)
            return new Result(corner, Failure.None);

        // Outside is empty when every candidate lacked a usable contact or was rejected for
        // overlap. The flag tells those two cases apart.
        if (outside.Count == 0)
            return new Result(null, rejectedByAvoidance
                ? Failure.NoNonOverlappingPlacement
                : Failure.NoUsableContact);

        // Each outside candidate is clamped into the limits with half-even rounding, and clamped
        // windows that hit the reserved rectangle are skipped. Among the rest the smallest contact
        // error wins. A later candidate must beat the current one by more than 1e-9, so on ties
        // the earlier, preferred candidate is kept.
        Plan? nearest = null;
        foreach (PreparedCandidate prepared in outside)
        {
            Point ideal = prepared.IdealOrigin;
            (int windowX, int windowY) = limits.Clamp(ideal.X, ideal.Y);
            var baseline = new Plan(prepared, windowX, windowY, false, limits);
            if (reserved is Bounds barrier && baseline.VisibleBounds.Intersects(barrier))
            {
                rejectedByAvoidance = true;
                continue;
            }
            if (nearest is null || baseline.ContactErrorPixels < nearest.ContactErrorPixels - 1e-9)
                nearest = baseline;
        }
        // When allowVisibilityFallback is false, the nearest plan is still returned in
        // NearestVisiblePlan, but the result reports NoExactPlacement.
        if (nearest is null)
            return new Result(null, rejectedByAvoidance
                ? Failure.NoNonOverlappingPlacement
                : Failure.NoExactPlacement);

        // The no-animation path reports failure instead of inventing contact pixels.
        return allowVisibilityFallback
            ? new Result(nearest, Failure.None) { NearestVisiblePlan = nearest }
            : new Result(null, Failure.NoExactPlacement) { NearestVisiblePlan = nearest };
    }

    /// <summary>
    /// A contact matches when it has the same pose name (ordinal comparison) and the same hand, a
    /// non-negative track, a finite non-negative time, and a finite tip lying inside the local
    /// window with the edges included.
    /// </summary>
    private static bool TryFindContact(
        PoseSpec pose, IReadOnlyList<Contact> contacts, Bounds localWindow, out Contact result)
    {
        Contact? found = null;
        foreach (Contact contact in contacts)
        {
            if (!string.Equals(contact.Pose, pose.Pose, StringComparison.Ordinal) ||
                contact.RightHand != pose.RightHand ||
                contact.Track < 0 || !float.IsFinite(contact.Time) || contact.Time < 0 ||
                !double.IsFinite(contact.LocalTip.X) || !double.IsFinite(contact.LocalTip.Y) ||
                contact.LocalTip.X < localWindow.Left || contact.LocalTip.X > localWindow.Right ||
                contact.LocalTip.Y < localWindow.Top || contact.LocalTip.Y > localWindow.Bottom)
                continue;
            // Duplicate entries that are equal as records collapse into one match. Two different
            // matching contacts make the lookup fail instead of picking one.
            if (found is { } existing && existing != contact)
            {
                // The caller must give one unambiguous contact per orientation/side/pose.
                result = default;
                return false;
            }
            found = contact;
        }
        // With no match, found is null and result is the default contact.
        result = found.GetValueOrDefault();
        return found is not null;
    }

    /// <summary>
    /// Converts the shared mascot's stand-relative bounds into concrete integer overlay-window
    /// origin limits.
    /// </summary>
    internal static bool TryOriginLimits(Bounds work, Bounds box, out OriginLimits limits)
    {
        limits = default;
        if (!work.IsValid || !box.IsValid) return false;
        // An origin x keeps the box inside when x + box.Left ≥ work.Left and x + box.Right ≤
        // work.Right. Ceiling and floor keep the limits inside at integer positions. For example,
        // work 0..1920 with a box of -10..190 gives minX 10 and maxX 1730.
        double minX = Math.Ceiling(work.Left - box.Left);
        double maxX = Math.Floor(work.Right - box.Right);
        double minY = Math.Ceiling(work.Top - box.Top);
        double maxY = Math.Floor(work.Bottom - box.Bottom);
        // Fails when a range is empty or a bound cannot be represented as an int, so the casts
        // below cannot overflow.
        if (!double.IsFinite(minX) || !double.IsFinite(maxX) ||
            !double.IsFinite(minY) || !double.IsFinite(maxY) ||
            minX > maxX || minY > maxY ||
            minX < int.MinValue || maxX > int.MaxValue ||
            minY < int.MinValue || maxY > int.MaxValue)
            return false;
        limits = new OriginLimits((int)minX, (int)minY, (int)maxX, (int)maxY);
        return true;
    }

    /// <summary>Round-half-even pixel conversion used consistently by the planner.</summary>
    private static double Round(double value) => Math.Round(value, MidpointRounding.ToEven);

    /// <summary>
    /// Used only by OriginLimits.Clamp. It rounds half-even before clamping, so the fallback rounds
    /// the same way as the exact search.
    /// </summary>
    private static int RoundAndClamp(double value, int min, int max)
    {
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
        return (int)Math.Clamp(Round(value), min, max);
    }

    // ───────────────────────── value types ─────────────────────────

    internal readonly record struct Point(double X, double Y);

    /// <summary>
    /// IsValid also checks Width and Height for finiteness, because the difference of two large
    /// finite edges can overflow to infinity. Empty or inverted rectangles are invalid.
    /// </summary>
    internal readonly record struct Bounds(double Left, double Top, double Right, double Bottom)
    {
        public double Width => Right - Left;
        public double Height => Bottom - Top;
        public double CenterX => Left + Width / 2;
        public double CenterY => Top + Height / 2;
        public bool IsValid => double.IsFinite(Left) && double.IsFinite(Top) &&
            double.IsFinite(Right) && double.IsFinite(Bottom) &&
            double.IsFinite(Width) && double.IsFinite(Height) && Width > 0 && Height > 0;
        public Bounds Translate(double x, double y) => new(Left + x, Top + y, Right + x, Bottom + y);
        public Bounds Inflate(double value) => new(Left - value, Top - value, Right + value, Bottom + value);
        /// <summary>
        /// Strict comparisons mean that rectangles sharing only an edge do not intersect.
        /// </summary>
        public bool Intersects(Bounds other) =>
            Left < other.Right && Right > other.Left && Top < other.Bottom && Bottom > other.Top;
    }

    internal enum ContactKind { RightMiddle, LeftMiddle, TopRight, BottomRight, TopLeft, BottomLeft }

    internal sealed record PoseSpec(string Pose, bool RightHand, Side StandSide, ContactKind ContactKind)
    {
        /// <summary>
        /// Right and Left stands are standard poses; the four diagonal stands are corner poses.
        /// </summary>
        public Stage Stage => StandSide is Side.Right or Side.Left ? Stage.Standard : Stage.Corner;
    }

    /// <summary>
    /// LocalTip and LocalVisibleBounds are in the same window-local space as the localWindow passed
    /// to Solve.
    /// </summary>
    internal readonly record struct Contact(
        string Pose, int Track, bool RightHand, Point LocalTip, float Time,
        Bounds? LocalVisibleBounds = null);

    internal readonly record struct Candidate(PoseSpec Spec, Point Target)
    {
        public string Pose => Spec.Pose;
        public bool RightHand => Spec.RightHand;
        public Side StandSide => Spec.StandSide;
        public ContactKind ContactKind => Spec.ContactKind;
        public Stage Stage => Spec.Stage;
    }

    internal sealed record PreparedCandidate(Candidate Candidate, Contact Contact, Bounds LocalWindow)
    {
        /// <summary>
        /// Shifts the window so the fingertip sits at (0,0); adding the target point then places
        /// the window.
        /// </summary>
        public Bounds AnchorRelativeBounds => LocalWindow.Translate(-Contact.LocalTip.X, -Contact.LocalTip.Y);
        /// <summary>Alpha coverage. Renderer art may occupy larger transparent bounds.</summary>
        public Bounds LocalVisibleBounds => Contact.LocalVisibleBounds ?? LocalWindow;
        public Bounds VisibleAnchorRelativeBounds =>
            LocalVisibleBounds.Translate(-Contact.LocalTip.X, -Contact.LocalTip.Y);
        /// <summary>
        /// The ideal origin puts the tip exactly on the target. For example, target (500,300) and
        /// tip (120,80) give an origin of (380,220).
        /// </summary>
        public Point IdealOrigin => new(Candidate.Target.X - Contact.LocalTip.X, Candidate.Target.Y - Contact.LocalTip.Y);
        public Bounds IdealWindowBounds => AnchorRelativeBounds.Translate(Candidate.Target.X, Candidate.Target.Y);
        public Bounds IdealVisibleBounds =>
            VisibleAnchorRelativeBounds.Translate(Candidate.Target.X, Candidate.Target.Y);
    }

    /// <summary>Inclusive integer window-origin ranges.</summary>
    internal readonly record struct OriginLimits(int MinX, int MinY, int MaxX, int MaxY)
    {
        /// <summary>
        /// All four limits are inclusive.
        /// </summary>
        public bool Contains(double x, double y) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
        public (int X, int Y) Clamp(double x, double y) =>
            (RoundAndClamp(x, MinX, MaxX), RoundAndClamp(y, MinY, MaxY));
    }

    internal sealed record Plan(
        PreparedCandidate Prepared, int WindowX, int WindowY, bool ExactContact, OriginLimits Limits)
    {
        public string Pose => Prepared.Contact.Pose;
        public int Track => Prepared.Contact.Track;
        public bool RightHand => Prepared.Contact.RightHand;
        public float ContactTime => Prepared.Contact.Time;
        public Side StandSide => Prepared.Candidate.StandSide;
        public ContactKind ContactKind => Prepared.Candidate.ContactKind;
        public Point Target => Prepared.Candidate.Target;
        public Point LocalTip => Prepared.Contact.LocalTip;
        public Bounds AnchorRelativeBounds => Prepared.AnchorRelativeBounds;
        public Bounds IdealWindowBounds => Prepared.IdealWindowBounds;
        /// <summary>Art/renderer rectangle, including transparent overdraw.</summary>
        public Bounds WindowBounds => Prepared.LocalWindow.Translate(WindowX, WindowY);
        /// <summary>Alpha coverage used for visibility and avoidance.</summary>
        public Bounds VisibleBounds => Prepared.LocalVisibleBounds.Translate(WindowX, WindowY);
        /// <summary>
        /// ActualContact is zero distance from the target only for exact plans. For clamped
        /// fallbacks, ContactErrorPixels is the Euclidean distance the fingertip misses by.
        /// </summary>
        public Point ActualContact => new(WindowX + LocalTip.X, WindowY + LocalTip.Y);
        public Point ContactDelta => new(ActualContact.X - Target.X, ActualContact.Y - Target.Y);
        public double ContactErrorPixels => Math.Sqrt(ContactDelta.X * ContactDelta.X + ContactDelta.Y * ContactDelta.Y);
        /// <summary>
        /// Shows how far clamping moved the window from its rounded ideal. For example, an ideal X
        /// of 1750.4 with MaxX 1730 gives WindowX 1730 and a shift of -20.
        /// </summary>
        public Point VisibilityShift => new(
            WindowX - Round(Prepared.IdealOrigin.X), WindowY - Round(Prepared.IdealOrigin.Y));
        /// <summary>
        /// Every non-exact plan reports VisibilityFallback, whatever stage its pose belongs to.
        /// </summary>
        public Stage Stage => ExactContact ? Prepared.Candidate.Stage : Stage.VisibilityFallback;
    }

    internal enum Side
    {
        Right, Left, RightAbove, RightBelow, LeftAbove, LeftBelow,
    }

    internal enum Stage
    {
        Standard, Corner, VisibilityFallback,
    }

    internal enum Failure
    {
        None, InvalidBounds, OverlayTooLarge, TargetOutsideWorkArea,
        NoUsableContact, NoExactPlacement, NoNonOverlappingPlacement,
    }

    /// <summary>
    /// Plan is null whenever Failure is not None.
    /// </summary>
    internal readonly record struct Result(Plan? Plan, Failure Failure)
    {
        /// <summary>
        /// The non-exact baseline even when a no-animation caller rejects it.
        /// It is not reported as the successful Plan because its contact intentionally misses.
        /// </summary>
        public Plan? NearestVisiblePlan { get; init; }
    }

    internal enum ProbeStatus { MissingContact, OutsideWorkArea, OverlapsAvoidance, Fits }

    /// <summary>
    /// Prepared is null and RoundedOrigin is default only for MissingContact. Limits is the same
    /// for every probe in one Solve call.
    /// </summary>
    internal readonly record struct Probe(
        Candidate Candidate, ProbeStatus Status, PreparedCandidate? Prepared,
        Point RoundedOrigin, OriginLimits Limits);
}
