/*
 * Drives a GLB mascot overlay: it loads the model, fixes a camera, and on each Tick advances one
 * animation clip, layers a blink on the eye nodes, moves the window origin through a Mover, and
 * runs enter/exit presence timelines, which take priority over everything else. Fingertip
 * placement samples a second scene instance (the probe) at each pose's contact time, projects the
 * fingertip into top-left canvas pixels, and hands those contacts to OverlayPlacementSolver
 * together with a precomputed union box of every pose. Initialize must run before any other
 * member, since almost every path dereferences the model, instances and projection it creates.
 * Presence tasks are completed as canceled or faulted by CancelPresence, or as successful by
 * OnPresented once the frame after a finished timeline has been shown.
 */
using System.Diagnostics;
using System.Numerics;
using Mascot.Overlay.Interop;
using Mascot.Overlay.Motion;
using SharpGLTF.Runtime;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using Win32 = Mascot.Overlay.Interop.Win32;

namespace Mascot.Overlay.Render;

/// <summary>
/// GLB モデル(SharpGLTF + Silk.NET)を描く。
/// </summary>
internal sealed class GlbFrameSource : IFrameSource, IDisposable
{
    private readonly string _glbPath;
    private readonly string? _anchorPath;
    /// <summary>
    /// Interpolates the window origin in screen pixels; Advance returns a fractional position each
    /// tick, which Tick either rounds or clamps.
    /// </summary>
    private readonly Mover _mover = new();

    private ContactAnchors? _contacts;
    private GlbModel? _model;
    private GlbRenderer? _renderer;
    private SceneTemplate? _template;
    private SceneInstance? _instance;
    /// <summary>
    /// Second instance of the same template, posed freely for placement and bounds sampling so the
    /// rendered _instance keeps its pose.
    /// </summary>
    private SceneInstance? _placementProbe;
    /// <summary>
    /// Passed to OverlayPlacementSolver.ToTopLeft so projected Y values are always stored top-down;
    /// the public constructor sets it to false.
    /// </summary>
    private readonly bool _projectionYFromBottom;
    /// <summary>
    /// Integer origin range from the active plan; while pointing, Tick clamps the mover's position
    /// into it.
    /// </summary>
    private OverlayPlacementSolver.OriginLimits? _pointingLimits;
    private OverlayPlacementSolver.Plan? _activePlacement;
    /// <summary>
    /// Makes the arrival check in Tick run once per ApplyPlacement.
    /// </summary>
    private bool _placementArrivalLogged;

    private int _width;
    private int _height;
    private Matrix4x4 _view;
    private Matrix4x4 _proj;

    private int _clipTrack;
    private double _clipDuration = 1.0;
    private double _clipTime;
    private bool _loop = true;
    private bool _visible;

    // Level 2:重ねる瞬き。
    private int _blinkTrack = -1;
    /// <summary>
    /// Seconds the blink track plays before the next random wait begins.
    /// </summary>
    private double _blinkClipDuration;
    private NodeInstance? _eyeL, _eyeR;
    private readonly Random _rng = new();
    private double _blinkElapsed = -1;   // <0 のとき待機中
    private double _timeToNextBlink;

    private Projection? _projection;

    /// <summary>全ポーズ・全時刻の投影範囲。</summary>
    private CanvasBox _unionBox;
    /// <summary>
    /// Pixel padding added around each projected node; set in ComputeUnionBox and reused by
    /// TryGetPlacementContact, so contacts require that step to have run.
    /// </summary>
    private float _bodyMargin;

    /// <summary>指さし中か。</summary>
    private bool _pointing;
    private bool _pointingRightHand;
    /// <summary>
    /// Origin chosen by the plan; the mover is sent here and arrival is detected by the clamped
    /// position matching the plan's WindowX/WindowY.
    /// </summary>
    private int _windowX;
    private int _windowY;
    /// <summary>保持する秒。</summary>
    private float _holdTime;

    /// <summary>キャンバス中心。</summary>
    private (double X, double Y) _canvasCenter;

    /// <summary>指先の関節番号。-1 は未解決。</summary>
    private int _skinJointL = -1;
    private int _skinJointR = -1;
    /// <summary>
    /// Inverse of the joint's inverse-bind matrix; multiplying it by the joint's skin matrix undoes
    /// the inverse bind folded into it, leaving the joint's world transform.
    /// </summary>
    private Matrix4x4 _bindL = Matrix4x4.Identity;
    private Matrix4x4 _bindR = Matrix4x4.Identity;

    /// <summary>人格モーション。PresenceMotion はこの seam 一箇所にだけ接続する。</summary>
    private PresenceRig? _presenceRig;
    private PresenceTimeline? _presence;
    /// <summary>
    /// Start pose for an exit timeline; null for enter.
    /// </summary>
    private PresenceRig.LocalPose[]? _presenceFrom;
    /// <summary>
    /// End pose for an enter timeline, either the rest pose or the contact pose; null for exit.
    /// </summary>
    private PresenceRig.LocalPose[]? _presenceDestination;
    /// <summary>
    /// Plan applied when an enter timeline finishes, if pointing after arrival was requested.
    /// </summary>
    private OverlayPlacementSolver.Plan? _enterPlan;
    /// <summary>
    /// Task for the running timeline; moved to _completionAfterPresent when the timeline finishes,
    /// so success is reported only after that frame is presented.
    /// </summary>
    private TaskCompletionSource<bool>? _presenceCompletion;
    private TaskCompletionSource<bool>? _completionAfterPresent;
    /// <summary>
    /// Makes the first tick after BeginEnter/BeginExit use zero elapsed time, so the timeline's
    /// first frame is actually shown.
    /// </summary>
    private bool _presenceFresh;
    private float _presenceOpacity = 1f;
    /// <summary>
    /// Last position Tick returned; BeginExit starts the exit there and an invisible Tick repeats
    /// it.
    /// </summary>
    private int _reportedWindowX;
    private int _reportedWindowY;

    /// <summary>
    /// 配置時の固定ずらし(論理 px)。
    /// </summary>
    public static int EdgeFineTune { get; set; } = 0;

    /// <param name="glbPath">表示するGLB。</param>
    /// <param name="anchorPath">
    /// 指先アンカー JSON のパス。<c>null</c> なら既定の接触時刻を使う。
    /// </param>
    public GlbFrameSource(string glbPath, string? anchorPath = null)
        : this(glbPath, anchorPath, projectionYFromBottom: false)
    {
    }

    /// <summary>
    /// Only this constructor can set projectionYFromBottom to true.
    /// </summary>
    internal GlbFrameSource(string glbPath, string? anchorPath, bool projectionYFromBottom)
    {
        _glbPath = glbPath;
        _anchorPath = anchorPath;
        _projectionYFromBottom = projectionYFromBottom;
    }

    /// <summary>
    /// Order matters: SetupCamera creates _projection, which ResolveFingertips' later users and
    /// ComputeUnionBox need; ComputeUnionBox sets _bodyMargin for later contacts; SetClip needs
    /// _instance.
    /// </summary>
    public void Initialize(int width, int height)
    {
        // Both dimensions must be positive; the exception names only width.
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Canvas dimensions must be positive.");
        _pointingLimits = null;
        _activePlacement = null;
        _width = width;
        _height = height;
        // For a 512x384 canvas the center is (256, 192); window origin = screen point minus this.
        _canvasCenter = (width / 2.0, height / 2.0);

        var sw = Stopwatch.StartNew();
        // Only restarts the stopwatch; the step name is discarded.
        void Mark(string step) { _ = step; sw.Restart(); }

        _model = GlbModel.Load(_glbPath);
        Mark("GLB parse");
        _renderer = new GlbRenderer(width, height);
        _renderer.Initialize(_model);
        Mark("GL init + upload");
        // Both instances come from one template, so they share track indices and logical node
        // order, which GetPresenceRig relies on.
        _template = SceneTemplate.Create(_model.Root.DefaultScene,
            new RuntimeOptions { IsolateMemory = true });
        _instance = _template.CreateInstance();
        _placementProbe = _template.CreateInstance();
        Mark("scene template");

        SetupCamera();
        ResolveBlink();
        ResolveFingertips();
        ComputeUnionBox();
        if (_anchorPath is not null)
        {
            _contacts = ContactAnchors.Load(_anchorPath);
        }

        SetClip("idle", loop: true);
        // The window origin starts at the screen origin until a move is requested.
        _mover.Reset(0, 0);
    }

    /// <summary>
    /// Finds the first track named "blink"; a track with no positive duration gets 0.28 seconds. If
    /// the track or either eye node is missing, LayerBlink does nothing.
    /// </summary>
    private void ResolveBlink()
    {
        var tracks = _instance!.Armature.AnimationTracks;
        for (int t = 0; t < tracks.Count; t++)
        {
            if (tracks[t].Name == "blink")
            {
                _blinkTrack = t;
                _blinkClipDuration = tracks[t].Duration > 0 ? tracks[t].Duration : 0.28;
                break;
            }
        }
        _eyeL = _instance.Armature.LogicalNodes.FirstOrDefault(n => n.Name == "Eye_L");
        _eyeR = _instance.Armature.LogicalNodes.FirstOrDefault(n => n.Name == "Eye_R");
        _timeToNextBlink = NextBlinkDelay();
    }

    /// <summary>次の瞬きまでの秒(2.5〜6秒)。</summary>
    private double NextBlinkDelay() => 2.5 + _rng.NextDouble() * 3.5;

    /// <summary>
    /// Any running enter/exit is canceled first, so its task completes as canceled and the pose
    /// resets to idle.
    /// </summary>
    public void SetVisible(bool visible)
    {
        CancelPresence();
        _visible = visible;
    }

    /// <summary>
    /// An empty or unknown name returns before anything changes, so presence and pointing keep
    /// running; a known name cancels presence and any pointing placement and restarts the clip at
    /// time 0.
    /// </summary>
    public void SetClip(string name, bool loop)
    {
        if (string.IsNullOrEmpty(name)) return;

        var tracks = _instance!.Armature.AnimationTracks;
        int track = -1;
        for (int i = 0; i < tracks.Count; i++)
        {
            if (tracks[i].Name == name) { track = i; break; }
        }
        if (track < 0) return;   // 知らない clip 名は無視する

        CancelPresence();
        _pointing = false;
        _pointingLimits = null;
        _activePlacement = null;
        _clipTrack = track;
        // Falls back to 1 second so the modulo in Tick never divides by zero.
        _clipDuration = tracks[track].Duration > 0 ? tracks[track].Duration : 1.0;
        _clipTime = 0;
        _loop = loop;
        _instance.Armature.SetAnimationFrame(_clipTrack, 0f, _loop);
    }

    /// <summary>
    /// キャンバス中心が指定点に来るよう、指定秒かけて移動する。
    /// </summary>
    public void PointAt(int screenX, int screenY, double seconds)
    {
        CancelPresence();
        _pointing = false;
        _pointingLimits = null;
        _activePlacement = null;
        _mover.MoveTo(screenX - _canvasCenter.X, screenY - _canvasCenter.Y, seconds);
    }

    /// <summary>キャンバス中心を指定点へ即座に移す。</summary>
    public void MoveTo(int screenX, int screenY)
    {
        CancelPresence();
        _pointing = false;
        _pointingLimits = null;
        _activePlacement = null;
        _mover.Snap(screenX - _canvasCenter.X, screenY - _canvasCenter.Y);
    }

    /// <summary>
    /// Negative or non-finite seconds throw. Failure to resolve the monitor or solve a plan leaves
    /// the current clip, pointing state and motion untouched; a nearest-visible plan is only
    /// logged, never applied.
    /// </summary>
    public void PointAtRect(ScreenRect target, double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
        if (!TryMonitorWorkArea(target.CenterX, target.CenterY, out var work))
        {
            PlaceLog("[Place V3] REJECT: monitor work area unavailable; current action unchanged.");
            return;
        }
        var result = SolvePlacement(target, work);
        var plan = result.Plan;
        if (plan is null)
        {
            PlaceLog($"[Place V3] REJECT: {result.Failure}; current action unchanged.");
            if (result.NearestVisiblePlan is { } nearest)
            {
                PlaceLog($"[Place V3] nearest-visible NOT APPLIED: {nearest.Pose} " +
                    $"origin=({nearest.WindowX},{nearest.WindowY}) gap={nearest.ContactErrorPixels:0.###}px");
            }
            return;
        }

        // Only a solved plan reaches the live instance.
        ApplyPlacement(plan, seconds);
    }

    /// <summary>
    /// Guards against a plan whose track index no longer names its pose, then freezes the clip at
    /// the contact time with looping off and moves the mover toward the plan origin; Tick then
    /// clamps to the plan's limits.
    /// </summary>
    private void ApplyPlacement(OverlayPlacementSolver.Plan plan, double seconds)
    {
        var tracks = _instance!.Armature.AnimationTracks;
        if (plan.Track < 0 || plan.Track >= tracks.Count || tracks[plan.Track].Name != plan.Pose)
        {
            PlaceLog("[Place V3] REJECT: stale clip snapshot; current action unchanged.");
            return;
        }
        CancelPresence();
        // LastPlacement is set only after the track check passes.
        LastPlacement = PublicPlacement(plan);
        _clipTrack = plan.Track;
        _clipDuration = tracks[plan.Track].Duration;
        _holdTime = plan.ContactTime;
        _clipTime = plan.ContactTime;
        _loop = false;
        _pointingRightHand = plan.RightHand;
        _pointingLimits = plan.Limits;
        _activePlacement = plan;
        _placementArrivalLogged = false;
        _pointing = true;
        _windowX = plan.WindowX;
        _windowY = plan.WindowY;
        _instance.Armature.SetAnimationFrame(_clipTrack, _holdTime, loop: false);
        _mover.MoveTo(_windowX, _windowY, seconds);

        var visible = plan.VisibleBounds;
        var requested = plan.WindowBounds;
        var actual = plan.ActualContact;
        var shift = plan.VisibilityShift;
        PlaceLog(
            $"[Place V3] CHOSEN stage={plan.Stage} at={plan.ContactKind} {(plan.ExactContact ? "contact" : "visibility-fallback")} {plan.Pose} " +
            $"track={plan.Track} rightHand={plan.RightHand} hold={plan.ContactTime:0.000} " +
            $"anchorLocal=({plan.LocalTip.X:0.###},{plan.LocalTip.Y:0.###}) " +
            $"rectLTRB=[{requested.Left:0.###},{requested.Top:0.###} .. {requested.Right:0.###},{requested.Bottom:0.###}] " +
            $"visibleLTRB=[{visible.Left:0.###},{visible.Top:0.###} .. {visible.Right:0.###},{visible.Bottom:0.###}] " +
            $"requested=({plan.Target.X:0.###},{plan.Target.Y:0.###}) " +
            $"actual=({actual.X:0.###},{actual.Y:0.###}) " +
            $"visibilityShift=({shift.X:0.###},{shift.Y:0.###}) error={plan.ContactErrorPixels:0.###}px");
    }

    /// <summary>
    /// Collects one contact per pose spec that resolves on the probe, converts target, monitor and
    /// union box to solver bounds, and returns the solver's result; the onProbe callback only
    /// builds log text.
    /// </summary>
    internal OverlayPlacementSolver.Result SolvePlacement(ScreenRect target, Win32.RECT work,
        ScreenRect? avoid = null, double avoidanceGap = 0)
    {
        var contacts = new List<OverlayPlacementSolver.Contact>(6);
        foreach (var spec in OverlayPlacementSolver.PoseSpecs)
        {
            if (TryGetPlacementContact(spec, out var contact)) contacts.Add(contact);
        }

        // Screen rectangles become left/top/right/bottom bounds, e.g. X 100, width 50 gives Left
        // 100, Right 150.
        var safeTarget = new OverlayPlacementSolver.Bounds(
            target.X, target.Y, target.Right, target.Bottom);
        var safeWork = new OverlayPlacementSolver.Bounds(
            work.Left, work.Top, work.Right, work.Bottom);
        // The union box is in top-left canvas pixels, matching the contacts' LocalTip coordinates.
        var exclusion = new OverlayPlacementSolver.Bounds(
            _unionBox.MinX, _unionBox.MinY, _unionBox.MaxX, _unionBox.MaxY);
        var avoidBounds = avoid is { } value ? new OverlayPlacementSolver.Bounds(value.X, value.Y, value.Right, value.Bottom) : (OverlayPlacementSolver.Bounds?)null;
        PlaceLog($"[Place V3] --- policy=pose-anchor-standard-then-corners target=" +
            $"[{safeTarget.Left},{safeTarget.Top} .. {safeTarget.Right},{safeTarget.Bottom}] " +
            $"work=[{safeWork.Left},{safeWork.Top} .. {safeWork.Right},{safeWork.Bottom}] " +
            $"fixedWindow={_width}x{_height} inset={EdgeFineTune} allowFallback={AllowVisibilityFallback} " +
            $"avoid=" + (avoidBounds is { } avoidForLog ? $"[{avoidForLog.Left},{avoidForLog.Top} .. {avoidForLog.Right},{avoidForLog.Bottom}]" : "none") + " " +
            $"avoidanceGap={avoidanceGap:0.###} projectionYFromBottom={_projectionYFromBottom}");

        return OverlayPlacementSolver.Solve(
            safeTarget, safeWork, exclusion, contacts, EdgeFineTune, allowVisibilityFallback: AllowVisibilityFallback, avoid: avoidBounds, avoidanceGap: avoidanceGap,
            onProbe: probe =>
            {
                var candidate = probe.Candidate;
                var prepared = probe.Prepared;
                if (prepared is null)
                {
                    PlaceLog($"[Place V3] TRY {candidate.Stage} {candidate.Pose}: " +
                        "missing/invalid/ambiguous pose contact; skipped.");
                    return;
                }

                var contact = prepared.Contact;
                var rel = prepared.AnchorRelativeBounds;
                var exact = prepared.IdealWindowBounds;
                var origin = prepared.IdealOrigin;
                PlaceLog(
                    $"[Place V3] TRY {candidate.Stage} {candidate.Pose} at={candidate.ContactKind} " +
                    $"track={contact.Track} rightHand={contact.RightHand} time={contact.Time:0.000} " +
                    $"target=({candidate.Target.X:0.###},{candidate.Target.Y:0.###}) " +
                    $"anchorLocal=({contact.LocalTip.X:0.###},{contact.LocalTip.Y:0.###}) " +
                    $"anchorOffsetsLTRB=[{rel.Left:0.###},{rel.Top:0.###} .. {rel.Right:0.###},{rel.Bottom:0.###}] " +
                    $"idealRectLTRB=[{exact.Left:0.###},{exact.Top:0.###} .. {exact.Right:0.###},{exact.Bottom:0.###}] " +
                    $"idealOrigin=({origin.X:0.###},{origin.Y:0.###}) " +
                    $"rounded=({probe.RoundedOrigin.X:0},{probe.RoundedOrigin.Y:0}) " +
                    $"limits=[{probe.Limits.MinX},{probe.Limits.MinY} .. {probe.Limits.MaxX},{probe.Limits.MaxY}] " +
                    $"result={probe.Status}");
            });
    }

    private static void PlaceLog(string line)
    {
    }

    private int TrackOf(string pose)
    {
        var tracks = _instance!.Armature.AnimationTracks;
        for (int i = 0; i < tracks.Count; i++) if (tracks[i].Name == pose) return i;
        return -1;
    }

    /// <summary>
    /// Default contact time is 1.24 seconds unless the anchor file has an entry for the pose; the
    /// time must be finite and within [0, duration]. The probe is posed at that time, the fingertip
    /// projected, and the padded pose bounds attached, or null when they have no area.
    /// </summary>
    private bool TryGetPlacementContact(OverlayPlacementSolver.PoseSpec spec, out OverlayPlacementSolver.Contact contact)
    {
        contact = default;
        var track = TrackOf(spec.Pose);
        if (track < 0) return false;
        var duration = _instance!.Armature.AnimationTracks[track].Duration;
        if (!double.IsFinite(duration) || duration <= 0) return false;
        float contactTime = 1.24f;
        if (_contacts is not null && _contacts.TryGet(spec.Pose, out var entry)) contactTime = entry.ContactTime;
        if (!float.IsFinite(contactTime) || contactTime < 0 || contactTime > duration)
        {
            PlaceLog($"[Place V3] SKIP {spec.Pose}: invalid contact time {contactTime} / duration {duration}.");
            return false;
        }
        // Poses the probe only, so the rendered instance keeps its current frame.
        _placementProbe!.Armature.SetAnimationFrame(track, contactTime, loop: false);
        if (!TryProjectFingertip(_placementProbe!, spec.RightHand, out var tip))
        {
            PlaceLog($"[Place V3] SKIP {spec.Pose}: no finite, visible finger anchor.");
            return false;
        }

        // Uses _bodyMargin, which is zero until ComputeUnionBox runs.
        var projected = ProjectedPoseBounds(_placementProbe!, _bodyMargin);
        OverlayPlacementSolver.Bounds? projectedBounds = projected.Width > 0 && projected.Height > 0
            ? new OverlayPlacementSolver.Bounds(projected.MinX, projected.MinY, projected.MaxX, projected.MaxY)
            : null;
        contact = new OverlayPlacementSolver.Contact(
            spec.Pose,
            track,
            spec.RightHand,
            new OverlayPlacementSolver.Point(tip.X, tip.Y),
            contactTime,
            projectedBounds);
        return true;
    }

    /// <summary>
    /// Each projected node origin adds a square of half-size margin to the box; nodes behind the
    /// camera or non-finite are skipped, so an all-hidden pose returns CanvasBox.Empty.
    /// </summary>
    private CanvasBox ProjectedPoseBounds(SceneInstance instance, float margin)
    {
        var box = CanvasBox.Empty;
        foreach (var node in instance.Armature.LogicalNodes)
        {
            if (TryProjectAnchor(node.ModelMatrix.Translation, out var p))
            {
                box = box.Union(new Vector2(p.X - margin, p.Y - margin));
                box = box.Union(new Vector2(p.X + margin, p.Y + margin));
            }
        }
        return box;
    }

    /// <summary>
    /// Prefers the resolved skin joint, read from the first skinned drawable that has that joint
    /// index; if there is none, falls back to the node named IndexTip, then Index, for the chosen
    /// hand.
    /// </summary>
    private bool TryProjectFingertip(SceneInstance instance, bool rightHand, out Vector2 canvas)
    {
        int jointIndex = rightHand ? _skinJointR : _skinJointL;
        var bind = rightHand ? _bindR : _bindL;
        if (jointIndex >= 0)
        {
            foreach (var drawable in instance)
            {
                if (drawable.Transform is SkinnedTransform skinned && jointIndex < skinned.SkinMatrices.Count)
                {
                    var world = bind * skinned.SkinMatrices[jointIndex];
                    return TryProjectAnchor(world.Translation, out canvas);
                }
            }
        }

        // Also reached when a joint index exists but no skinned drawable covers it.
        string tipName = rightHand ? "IndexTip_R" : "IndexTip_L";
        string fingerName = rightHand ? "Index_R" : "Index_L";
        var node = instance.Armature.LogicalNodes.FirstOrDefault(n => n.Name == tipName)
            ?? instance.Armature.LogicalNodes.FirstOrDefault(n => n.Name == fingerName);
        if (node is not null) return TryProjectAnchor(node.ModelMatrix.Translation, out canvas);
        canvas = default;
        return false;
    }

    /// <summary>
    /// Points behind the camera or with non-finite coordinates fail; successful points are
    /// converted to top-left canvas Y using the canvas height and _projectionYFromBottom.
    /// </summary>
    private bool TryProjectAnchor(Vector3 world, out Vector2 canvas)
    {
        canvas = _projection!.Value.ToCanvas(world, out bool behind);
        if (behind || !float.IsFinite(canvas.X) || !float.IsFinite(canvas.Y))
        {
            canvas = default;
            return false;
        }
        var topLeft = OverlayPlacementSolver.ToTopLeft(new OverlayPlacementSolver.Point(canvas.X, canvas.Y), _height, _projectionYFromBottom);
        canvas = new Vector2((float)topLeft.X, (float)topLeft.Y);
        return float.IsFinite(canvas.X) && float.IsFinite(canvas.Y);
    }

    /// <summary>
    /// MONITOR_DEFAULTTONEAREST makes a point outside every monitor still resolve to the nearest
    /// one. The returned rectangle is rcMonitor, the monitor's full bounds, and must have positive
    /// width and height.
    /// </summary>
    private bool TryMonitorWorkArea(int x, int y, out Win32.RECT work)
    {
        var monitor = Win32.MonitorFromPoint(new Win32.POINT(x, y), Win32.MONITOR_DEFAULTTONEAREST);
        var info = new Win32.MONITORINFO
        {
            cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Win32.MONITORINFO>()
        };
        if (Win32.GetMonitorInfo(monitor, ref info) &&
            info.rcMonitor.Right > info.rcMonitor.Left &&
            info.rcMonitor.Bottom > info.rcMonitor.Top)
        {
            work = info.rcMonitor;
            return true;
        }
        work = default;
        return false;
    }

    /// <summary>
    /// A running presence timeline takes precedence; when hidden, the last reported position is
    /// returned with Moved false and no animation advances. Otherwise the clip, blink, debug marker
    /// and mover advance in that order.
    /// </summary>
    public (bool Moved, int WindowX, int WindowY) Tick(double deltaSeconds)
    {
        if (!double.IsFinite(deltaSeconds) || deltaSeconds < 0) throw new ArgumentOutOfRangeException(nameof(deltaSeconds));
        if (TickPresence(deltaSeconds, out var presencePosition)) return presencePosition;
        if (!_visible) return ReportPosition(false, _reportedWindowX, _reportedWindowY);

        // clip 時刻。指さしは hold 時刻で固定する。
        if (_pointing)
        {
            // While pointing the pose stays at the contact time the plan was solved for.
            _clipTime = _holdTime;
        }
        else
        {
            _clipTime += deltaSeconds;
            if (_clipTime > _clipDuration)
            {
                // Example: duration 2, time 1.9, delta 0.3 gives 2.2; looping wraps to 0.2,
                // otherwise it holds at 2.
                _clipTime = _loop ? _clipTime % _clipDuration : _clipDuration;
            }
        }
        _instance!.Armature.SetAnimationFrame(_clipTrack, (float)_clipTime, _loop);
        // Runs after the armature frame so the blink's eye poses are not overwritten by the main
        // clip.
        LayerBlink(deltaSeconds);

        _renderer!.DebugMarker = (_pointing && DebugFingertip) ? CurrentFingertip() : (Vector2?)null;
        var (fx, fy) = _mover.Advance(deltaSeconds);
        if (_pointing && _pointingLimits is { } limits)
        {
            // Clamping to the plan limits keeps the window inside the solved range even if the
            // mover's fractional value overshoots.
            var snapped = limits.Clamp(fx, fy);
            if (!_placementArrivalLogged && _activePlacement is { } plan &&
                snapped.X == plan.WindowX && snapped.Y == plan.WindowY)
            {
                _placementArrivalLogged = true;
                if (TryProjectFingertip(_instance!, _pointingRightHand, out var markerPx))
                {
                    // Window origin plus canvas-local tip gives the fingertip's screen position,
                    // compared with the plan target.
                    double markerX = snapped.X + markerPx.X;
                    double markerY = snapped.Y + markerPx.Y;
                    double deltaX = markerX - plan.Target.X;
                    double deltaY = markerY - plan.Target.Y;
                    double error = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                    double probeDeltaX = markerPx.X - plan.LocalTip.X;
                    double probeDeltaY = markerPx.Y - plan.LocalTip.Y;
                    // Status checks in order: a live tip more than 0.05 px from the probed tip,
                    // then a visibility fallback plan, then a screen error of at most 0.72 px
                    // counting as contact.
                    var status = Math.Sqrt(probeDeltaX * probeDeltaX + probeDeltaY * probeDeltaY) > 0.05
                        ? "POSE-ANCHOR-MISMATCH"
                        : (!plan.ExactContact ? "visibility-fallback" : (error <= 0.72 ? "contact" : "CONTACT-MISMATCH"));
                    PlaceLog($"[Place V3] ARRIVED {status} {plan.Pose} " +
                        $"expected=({plan.Target.X:0.###},{plan.Target.Y:0.###}) " +
                        $"calculatedMarker=({snapped.X + markerPx.X:0.###},{snapped.Y + markerPx.Y:0.###}) " +
                        $"delta=({deltaX:0.###},{deltaY:0.###}) error={error:0.###}px " +
                        $"probeVsLive=({probeDeltaX:0.###},{probeDeltaY:0.###})");
                }
                else
                {
                    PlaceLog("[Place] ARRIVED: live contact projection unavailable.");
                }
            }
            return ReportPosition(true, snapped.X, snapped.Y);
        }
        // Example: mover at (100.5, 20.4) reports (100, 20), since Math.Round rounds halves to
        // even.
        return ReportPosition(true, (int)Math.Round(fx), (int)Math.Round(fy));
    }

    /// <summary>
    /// 立てると、指さし中の毎フレーム現在の指先ピクセルをデバッグマーカーとして渡す(初期値 false)。
    /// </summary>
    public static bool DebugFingertip { get; set; }

    /// <summary>待機時間が過ぎたら瞬きを重ねる。</summary>
    private void LayerBlink(double deltaSeconds)
    {
        if (_blinkTrack < 0 || _eyeL is null || _eyeR is null) return;

        if (_blinkElapsed < 0)
        {
            _timeToNextBlink -= deltaSeconds;
            if (_timeToNextBlink <= 0) _blinkElapsed = 0;
            return;
        }

        _blinkElapsed += deltaSeconds;
        if (_blinkElapsed >= _blinkClipDuration)
        {
            _blinkElapsed = -1;
            _timeToNextBlink = NextBlinkDelay();
            return;
        }
        _eyeL.SetAnimationFrame(_blinkTrack, (float)_blinkElapsed);
        _eyeR.SetAnimationFrame(_blinkTrack, (float)_blinkElapsed);
    }

    /// <summary>
    /// A hidden source reports no frame; otherwise the live instance is rendered with the fixed
    /// camera matrices.
    /// </summary>
    public bool TryGetFrame(out ReadOnlySpan<byte> bgraPremultiplied)
    {
        if (!_visible)
        {
            bgraPremultiplied = ReadOnlySpan<byte>.Empty;
            return false;
        }
        bgraPremultiplied = _renderer!.Render(_instance!, _view, _proj);
        return true;
    }

    /// <summary>
    /// Distance fits the model's bounding sphere in a 45° field of view with 10% slack: r = 1 gives
    /// 1 / sin(22.5°) × 1.1 ≈ 2.87. The eye sits 0.1 r above center, near and far planes at 5% and
    /// 400% of that distance.
    /// </summary>
    private void SetupCamera()
    {
        var (center, r) = _template!.SphereBounds;
        // A non-positive radius is treated as 1 so the distance stays positive.
        if (r <= 0) r = 1f;
        const float fov = MathF.PI / 4f;
        float dist = r / MathF.Sin(fov / 2f) * 1.1f;
        var eye = new Vector3(center.X, center.Y + r * 0.1f, center.Z + dist);
        _view = Matrix4x4.CreateLookAt(eye, center, Vector3.UnitY);
        _proj = Matrix4x4.CreatePerspectiveFieldOfView(fov, 1f, dist * 0.05f, dist * 4f);
        _projection = new Projection(_view, _proj, _width, _height);
    }

    /// <summary>
    /// 左右の人差し指の skin 関節と bind 行列を解決する。スキンが無ければ何もしない。
    /// 見つからない指は -1 のままにし、ノード名からの射影に任せる。
    /// </summary>
    private void ResolveFingertips()
    {
        // Only the first skin is searched; a model without skins keeps both joints at -1 and uses
        // node names.
        var skin = _model!.Root.LogicalSkins.Count > 0 ? _model.Root.LogicalSkins[0] : null;
        if (skin is null) return;

        (int index, Matrix4x4 inverseBind) Resolve(string[] names)
        {
            foreach (var name in names)
            {
                for (int j = 0; j < skin.JointsCount; j++)
                {
                    var (joint, inverseBind) = skin.GetJoint(j);
                    if (string.Equals(joint.Name, name, StringComparison.Ordinal) &&
                        Matrix4x4.Invert(inverseBind, out var inv))
                    {
                        return (j, inv);
                    }
                }
            }
            return (-1, Matrix4x4.Identity);
        }

        var left = Resolve(new[] { "IndexTip_L", "Index_L" });
        _skinJointL = left.index;
        _bindL = left.inverseBind;
        var right = Resolve(new[] { "IndexTip_R", "Index_R" });
        _skinJointR = right.index;
        _bindR = right.inverseBind;
    }

    /// <summary>
    /// 各ポーズ clip を 7 時刻で走査し、全ノードを射影した各点に margin を足したユニオン box。
    /// 登場・退場の範囲も含める。
    /// </summary>
    private void ComputeUnionBox()
    {
        // Also stores the margin in _bodyMargin for later contact bounds.
        float margin = _bodyMargin = ProjectedBodyMargin();
        var tracks = _placementProbe!.Armature.AnimationTracks;
        CanvasBox box = CanvasBox.Empty;

        foreach (var pose in UnionPoses)
        {
            int track = -1;
            float duration = 1f;
            for (int t = 0; t < tracks.Count; t++)
            {
                if (tracks[t].Name == pose)
                {
                    track = t;
                    duration = tracks[t].Duration > 0 ? tracks[t].Duration : 1f;
                    break;
                }
            }
            if (track < 0) continue;

            const int steps = 6;
            for (int s = 0; s <= steps; s++)
            {
                float t = duration * s / steps;
                _placementProbe!.Armature.SetAnimationFrame(track, t, loop: false);
                foreach (var node in _placementProbe!.Armature.LogicalNodes)
                {
                    if (TryProjectAnchor(node.ModelMatrix.Translation, out var p))
                    {
                        box = box.Union(new Vector2(p.X - margin, p.Y - margin));
                        box = box.Union(new Vector2(p.X + margin, p.Y + margin));
                    }
                }
            }
        }

        box = IncludePresenceBounds(box, margin);
        _unionBox = box.Width > 0 && box.Height > 0
            ? box
            : CanvasBox.Empty.Union(Vector2.Zero).Union(new Vector2(_width, _height));
    }

    /// <summary>
    /// 35% of the sphere's projected radius: a radius spanning 200 px gives 70 px. Without a usable
    /// projection it is 12% of the canvas height, e.g. 72 px for 600.
    /// </summary>
    private float ProjectedBodyMargin()
    {
        var (center, radius) = _template!.SphereBounds;
        if (radius <= 0) return _height * 0.12f;
        if (TryProjectAnchor(center, out var c) &&
            TryProjectAnchor(center + new Vector3(radius, 0, 0), out var edge))
        {
            return Vector2.Distance(c, edge) * 0.35f;
        }
        return _height * 0.12f;
    }

    /// <summary>
    /// Falls back to the canvas center when no fingertip projects.
    /// </summary>
    private Vector2 CurrentFingertip()
    {
        return TryProjectFingertip(_instance!, _pointingRightHand, out var tip)
            ? tip
            : new Vector2(_width / 2f, _height / 2f);
    }

    /// <summary>
    /// Passing an exception makes pending presence tasks fault instead of being canceled.
    /// </summary>
    public void Dispose()
    {
        CancelPresence(new ObjectDisposedException(nameof(GlbFrameSource)));
        _renderer?.Dispose();
    }

    public bool IsVisible => _visible;

    /// <summary>
    /// Example: opacity 0.5 gives 127.5, rounded to 128.
    /// </summary>
    public byte Opacity => (byte)Math.Clamp((int)MathF.Round(_presenceOpacity * 255f), 0, 255);

    /// <summary>
    /// Built once and cached. The height span comes from the min and max Y of all mesh POSITION
    /// values; each node's local matrix is read before construction and written back afterwards, so
    /// the live pose is as it was. Throws without an idle track or vertices.
    /// </summary>
    private PresenceRig GetPresenceRig()
    {
        if (_presenceRig is not null) return _presenceRig;
        int rest = TrackOf("idle");
        if (rest < 0) throw new InvalidOperationException("The mascot has no idle animation.");
        var positions = _model!.Root.LogicalMeshes.SelectMany(mesh => mesh.Primitives)
            .SelectMany(p => p.GetVertexAccessor("POSITION").AsVector3Array())
            .ToArray();
        if (positions.Length == 0) throw new InvalidOperationException("The mascot has no vertices.");
        float min = positions.Min(p => p.Y);
        float height = positions.Max(p => p.Y) - min;
        var poses = _instance!.Armature.LogicalNodes.Select(PresenceRig.LocalPose.Read).ToArray();
        _presenceRig = new PresenceRig(_instance, rest, height, min);
        // Restores by index, relying on the rig instance's node order staying fixed.
        for (int i = 0; i < poses.Length; i++) _instance.Armature.LogicalNodes[i].LocalMatrix = poses[i].Matrix;
        return _presenceRig;
    }

    public MascotPlacement? LastPlacement { get; private set; }

    public void BeginEnter(ScreenRect target, double duration, bool pointAfterArrival, TaskCompletionSource<bool> completion)
    {
        BeginEnter(target, null, 0, duration, pointAfterArrival, completion);
    }

    /// <summary>
    /// Unlike PointAtRect, failure to find a monitor or plan throws. The end pose is the rig's rest
    /// pose, or the plan's contact pose sampled on the probe when pointing after arrival; the
    /// window snaps to the plan origin and fades in from opacity 0.
    /// </summary>
    public void BeginEnter(ScreenRect target, ScreenRect? avoid, double avoidanceGap, double duration, bool pointAfterArrival, TaskCompletionSource<bool> completion)
    {
        ValidatePresenceDuration(duration);
        // Cleared first so a failed solve leaves no stale placement.
        LastPlacement = null;
        if (!TryMonitorWorkArea(target.CenterX, target.CenterY, out var work))
            throw new InvalidOperationException("Cannot resolve the target monitor.");
        var result = SolvePlacement(target, work, avoid, avoidanceGap);
        var plan = result.Plan ?? throw new InvalidOperationException($"Cannot place mascot: {result.Failure}");
        LastPlacement = PublicPlacement(plan);
        var rig = GetPresenceRig();
        var selectedPose = rig.RestPose;
        if (pointAfterArrival)
        {
            _placementProbe!.Armature.SetAnimationFrame(plan.Track, plan.ContactTime, loop: false);
            selectedPose = _placementProbe.Armature.LogicalNodes.Select(PresenceRig.LocalPose.Read).ToArray();
        }

        // Cancels the previous timeline only after solving, so a throwing solve leaves it running.
        CancelPresence();
        _pointing = false;
        _pointingLimits = null;
        _activePlacement = null;
        _enterPlan = pointAfterArrival ? plan : null;
        _presenceFrom = null;
        _presenceDestination = selectedPose;
        _mover.Snap(plan.WindowX, plan.WindowY);
        _reportedWindowX = plan.WindowX;
        _reportedWindowY = plan.WindowY;
        _presence = new PresenceTimeline(PresenceKind.Enter, plan.WindowX, plan.WindowY, duration, 1, 0, 1);
        _presenceCompletion = completion;
        _presenceFresh = true;
        _presenceOpacity = 0;
        _visible = true;
        // Applies the first frame at once so a render before the next Tick already shows the
        // entering pose.
        rig.Apply(PresenceKind.Enter, _presence.Frame, null, selectedPose);
    }

    /// <summary>
    /// Widens the visible bounds outward to whole pixels: Left 10.4 and Right 20.2 give 10 and 21,
    /// width 11; width and height are at least 1.
    /// </summary>
    private static MascotPlacement PublicPlacement(OverlayPlacementSolver.Plan plan)
    {
        var b = plan.VisibleBounds;
        int left = (int)Math.Floor(b.Left);
        int top = (int)Math.Floor(b.Top);
        int right = (int)Math.Ceiling(b.Right);
        int bottom = (int)Math.Ceiling(b.Bottom);
        return new MascotPlacement(
            new ScreenRect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top)),
            plan.Pose, plan.ExactContact, plan.ContactErrorPixels);
    }

    public void BeginExit(double duration, TaskCompletionSource<bool> completion)
    {
        ValidatePresenceDuration(duration);
        // Already hidden completes successfully at once without a timeline.
        if (!_visible)
        {
            completion.TrySetResult(true);
            return;
        }
        var rig = GetPresenceRig();
        bool interrupting = _presence is not null;
        // Interrupting a running timeline continues from its last pose, scale, yaw and opacity
        // instead of jumping to full size; these are read before CancelPresence resets opacity and
        // the idle pose.
        var from = interrupting ? (PresenceRig.LocalPose[])rig.LastUnscaledPose.Clone() : rig.Capture();
        float scale = interrupting ? rig.LastFrame.Scale : 1;
        float yaw = interrupting ? rig.LastFrame.Yaw : 0;
        float opacity = interrupting ? _presenceOpacity : 1;
        CancelPresence();
        _pointing = false;
        _pointingLimits = null;
        _activePlacement = null;
        _presenceFrom = from;
        _presenceDestination = null;
        _enterPlan = null;
        // The exit runs where the window was last reported.
        _mover.Snap(_reportedWindowX, _reportedWindowY);
        _presence = new PresenceTimeline(PresenceKind.Exit, _reportedWindowX, _reportedWindowY, duration, scale, yaw, opacity);
        _presenceCompletion = completion;
        _presenceFresh = true;
        _presenceOpacity = opacity;
        rig.Apply(PresenceKind.Exit, _presence.Frame, from, null);
    }

    private static void ValidatePresenceDuration(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
    }

    /// <summary>
    /// Returns false when no timeline runs. Once a frame finishes, the timeline state is cleared
    /// before SetClip or ApplyPlacement, so their CancelPresence finds no running timeline and
    /// leaves the pose alone.
    /// </summary>
    private bool TickPresence(double dt, out (bool Moved, int WindowX, int WindowY) position)
    {
        position = default;
        var timeline = _presence;
        if (timeline is null) return false;
        if (_presenceFresh)
        {
            dt = 0;
            _presenceFresh = false;
        }
        var frame = timeline.Advance(dt);
        GetPresenceRig().Apply(timeline.Kind, frame, _presenceFrom, _presenceDestination);
        _presenceOpacity = frame.Opacity;
        _renderer!.DebugMarker = null;
        position = ReportPosition(true, timeline.WindowX, timeline.WindowY);
        if (!frame.Finished) return true;

        var completion = _presenceCompletion;
        var afterEnter = _enterPlan;
        _presence = null;
        _presenceCompletion = null;
        _presenceFrom = _presenceDestination = null;
        _enterPlan = null;
        if (timeline.Kind == PresenceKind.Enter)
        {
            // After an enter with a plan, pointing starts immediately with zero move time at the
            // plan origin.
            if (afterEnter is not null) ApplyPlacement(afterEnter, 0);
            else SetClip("idle", loop: true);
            _presenceOpacity = 1;
            _visible = true;
        }
        else
        {
            SetClip("idle", loop: true);
            _presenceOpacity = 0;
            _visible = false;
        }
        // Stored after ApplyPlacement/SetClip, since their CancelPresence would otherwise cancel
        // it; OnPresented completes it after this frame is shown.
        _completionAfterPresent = completion;
        return true;
    }

    /// <summary>
    /// Every position Tick returns passes here, keeping _reportedWindowX/Y current for BeginExit
    /// and hidden ticks.
    /// </summary>
    private (bool Moved, int WindowX, int WindowY) ReportPosition(bool moved, int x, int y)
    {
        _reportedWindowX = x;
        _reportedWindowY = y;
        return (moved, x, y);
    }

    /// <summary>
    /// Acts only when the given task is the running or awaiting-present one, so a stale caller
    /// cannot cancel a newer timeline.
    /// </summary>
    public void CancelPresence(TaskCompletionSource<bool>? owner)
    {
        if (ReferenceEquals(owner, _presenceCompletion) || ReferenceEquals(owner, _completionAfterPresent))
            CancelPresence();
    }

    /// <summary>
    /// Tasks are taken and fields cleared before completion, so continuations see a reset state. A
    /// running timeline also resets the clip to idle at time 0; tasks are canceled, or faulted when
    /// an error is given.
    /// </summary>
    private void CancelPresence(Exception? error = null)
    {
        bool restBase = _presence is not null;
        var ordinary = _presenceCompletion;
        var present = _completionAfterPresent;
        _presence = null;
        _presenceCompletion = _completionAfterPresent = null;
        _presenceFrom = _presenceDestination = null;
        _enterPlan = null;
        _presenceOpacity = 1;
        if (restBase)
        {
            int idle = TrackOf("idle");
            if (idle >= 0)
            {
                var idleDuration = _instance!.Armature.AnimationTracks[idle].Duration;
                _clipTrack = idle;
                _clipTime = 0;
                _clipDuration = idleDuration > 0 ? idleDuration : 1.0;
                _loop = true;
                _instance.Armature.SetAnimationFrame(idle, 0f, loop: false);
            }
        }
        Complete(ordinary, error);
        Complete(present, error);
    }

    /// <summary>
    /// Completes the task held back when a timeline finished; the host calls this after presenting
    /// the frame.
    /// </summary>
    public void OnPresented()
    {
        var completion = _completionAfterPresent;
        _completionAfterPresent = null;
        completion?.TrySetResult(true);
    }

    public void OnPresentationFailed(Exception error) => CancelPresence(error);

    /// <summary>
    /// Samples enter and exit at s / 30 seconds for s = 0..48 (0 to 1.6 s) on the probe, padding
    /// each node by margin times the frame's scale: margin 70 at scale 0.5 pads 35. The probe is
    /// reset to idle at time 0 afterwards.
    /// </summary>
    private CanvasBox IncludePresenceBounds(CanvasBox box, float margin)
    {
        int rest = TrackOf("idle");
        if (rest < 0) return box;
        var positions = _model!.Root.LogicalMeshes.SelectMany(m => m.Primitives)
            .SelectMany(p => p.GetVertexAccessor("POSITION").AsVector3Array())
            .ToArray();
        if (positions.Length == 0) return box;
        float min = positions.Min(p => p.Y), extent = positions.Max(p => p.Y) - min;
        var rig = new PresenceRig(_placementProbe!, rest, extent, min);
        foreach (var kind in new[] { PresenceKind.Enter, PresenceKind.Exit })
        for (int s = 0; s <= 48; s++)
        {
            var frame = PresenceMotion.Sample(kind, s / 30.0, PresenceMotion.DefaultDuration, 1, 0, 1);
            rig.Apply(kind, frame, null, null);
            foreach (var node in _placementProbe!.Armature.LogicalNodes)
            {
                if (TryProjectAnchor(node.ModelMatrix.Translation, out var p))
                {
                    float pad = margin * frame.Scale;
                    box = box.Union(new Vector2(p.X - pad, p.Y - pad))
                             .Union(new Vector2(p.X + pad, p.Y + pad));
                }
            }
        }
        _placementProbe!.Armature.SetAnimationFrame(rest, 0f, loop: false);
        return box;
    }

    /// <summary>
    /// Passed to the solver on every solve as allowVisibilityFallback.
    /// </summary>
    public static bool AllowVisibilityFallback { get; set; } = true;

    /// <summary>
    /// Clips scanned by ComputeUnionBox; names not present in the model are skipped.
    /// </summary>
    private static readonly string[] UnionPoses =
    {
        "idle", "point_left", "point_right", "point_up_left", "point_up_right", "point_down_left", "point_down_right",
    };

    /// <summary>
    /// TrySet calls make completing an already finished task do nothing.
    /// </summary>
    private static void Complete(TaskCompletionSource<bool>? task, Exception? error)
    {
        if (error is null) task?.TrySetCanceled();
        else task?.TrySetException(error);
    }
}
