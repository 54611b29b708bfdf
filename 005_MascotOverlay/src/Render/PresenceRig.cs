/*
 * Drives the skeleton through the presence walk. The constructor finds seven named bones, takes
 * the idle track at time 0 as the rest pose and places a standing point between the feet. Apply
 * rebuilds each node from that rest pose plus a sine-driven step cycle, optionally blending from a
 * previous pose or toward a following one, then puts the frame's scale and yaw on the root.
 * Projection then maps model points to canvas pixels.
 */
using System.Numerics;
using Mascot.Overlay.Motion;
using SharpGLTF.Runtime;

namespace Mascot.Overlay.Render;

/// <summary>Overlays a deterministic two-clock presence onto the baked idle pose.</summary>
internal sealed class PresenceRig
{
    private readonly NodeInstance[] _nodes;
    private readonly LocalPose[] _rest;
    private readonly int _root, _body, _head, _leftFoot, _rightFoot, _leftArm, _rightArm;
    private readonly float _height;

    public Vector3 StandingPoint { get; }
    public LocalPose[] LastUnscaledPose { get; private set; }
    public PresenceFrame LastFrame { get; private set; } = new(1, 1, 0, 0, 0, 1, true);

    public PresenceRig(SceneInstance instance, int idleTrack, float modelHeight, float soleY = 0)
    {
        int Find(string name)
        {
            int index = Array.FindIndex(_nodes, n => n.Name == name);
            if (index < 0)
                throw new InvalidOperationException($"Presence animation requires bone '{name}'.");
            return index;
        }
        _nodes = instance.Armature.LogicalNodes.ToArray();
        _root = Find("Root");
        _body = Find("Body");
        _head = Find("Head");
        _leftFoot = Find("Foot_L");
        _rightFoot = Find("Foot_R");
        _leftArm = Find("UpperArm_L");
        _rightArm = Find("UpperArm_R");
        // Around is composed into the root's local matrix as a model-space transform, which holds
        // only while Root has no parent.
        if (_nodes[_root].VisualParent != null)
            throw new InvalidOperationException("Presence animation requires a scene-root 'Root' joint.");
        if (!float.IsFinite(modelHeight) || modelHeight <= 0 || !float.IsFinite(soleY))
            throw new ArgumentOutOfRangeException(nameof(modelHeight));
        _height = modelHeight;
        instance.Armature.SetAnimationFrame(idleTrack, 0, false);
        _rest = Capture();
        // The midpoint of the two feet's model-space X and Z positions, with its height taken from
        // soleY rather than from the foot joints.
        var feet = (_nodes[_leftFoot].ModelMatrix.Translation + _nodes[_rightFoot].ModelMatrix.Translation) / 2;
        StandingPoint = new Vector3(feet.X, soleY, feet.Z);
        LastUnscaledPose = (LocalPose[])_rest.Clone();
    }

    public LocalPose[] Capture() => _nodes.Select(LocalPose.Read).ToArray();
    public LocalPose[] RestPose => (LocalPose[])_rest.Clone();

    public void Apply(PresenceKind kind, PresenceFrame frame, LocalPose[]? from = null, LocalPose[]? destination = null)
    {
        if ((from != null && from.Length != _nodes.Length) || (destination != null && destination.Length != _nodes.Length))
            throw new ArgumentException("Pose belongs to a different skeleton.");
        // Each call starts again from the rest pose, so offsets from earlier frames never
        // accumulate.
        var pose = (LocalPose[])_rest.Clone();
        // Every offset scales with gait, so at gait 0 the rest pose passes through unchanged; the
        // sign of step alternates the left and right feet and arms.
        float step = MathF.Sin(frame.Phase), gait = frame.Gait;
        // Between-step lift makes alternate contacts readable without breaking stance contact.
        Adjust(_leftFoot, new Vector3(0, .034f * _height * MathF.Max(step, 0) * gait, .03f * _height * step * gait),
            Quaternion.CreateFromAxisAngle(Vector3.UnitX, -.2f * step * gait));
        Adjust(_rightFoot, new Vector3(0, .034f * _height * MathF.Max(-step, 0) * gait, -.03f * _height * step * gait),
            Quaternion.CreateFromAxisAngle(Vector3.UnitX, .2f * step * gait));
        // 1 - cos(2·phase) is zero at each contact and peaks mid-step, so the body bobs twice per
        // step cycle.
        Adjust(_body, new Vector3(0, .006f * _height * (1 - MathF.Cos(2 * frame.Phase)) * gait, 0),
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, .022f * step * gait));
        // A cancellation swing and secondary arm motion give the standing bind pose a visible body rhythm.
        Adjust(_head, Vector3.Zero, Quaternion.CreateFromAxisAngle(Vector3.UnitY, -.035f * step * gait));
        Adjust(_leftArm, Vector3.Zero, Quaternion.CreateFromAxisAngle(Vector3.UnitX, .24f * step * gait));
        Adjust(_rightArm, Vector3.Zero, Quaternion.CreateFromAxisAngle(Vector3.UnitX, -.24f * step * gait));
        // Walk away from the old idle at exit and into the new idle at enter.
        float entering = PresenceMotion.Smooth(frame.Progress / .12f);
        float exiting = PresenceMotion.Smooth((frame.Progress - .86f) / .14f);
        for (int i = 0; i < pose.Length; i++)
        {
            if (kind == PresenceKind.Exit && from != null) pose[i] = LocalPose.Blend(from[i], pose[i], entering);
            if (kind == PresenceKind.Enter && destination != null) pose[i] = LocalPose.Blend(pose[i], destination[i], exiting);
            _nodes[i].LocalMatrix = pose[i].Matrix;
        }
        // This pose excludes the presence scale and yaw, which reach only the root's matrix on the
        // next line.
        LastUnscaledPose = pose;
        // With row vectors, the root's own pose applies first, then the frame's scale and yaw
        // about StandingPoint.
        _nodes[_root].LocalMatrix = pose[_root].Matrix * frame.Around(StandingPoint);
        LastFrame = frame;

        // Puts the extra rotation on top of the current rotation and renormalizes; the offset is
        // added to the translation in the parent's space.
        void Adjust(int i, Vector3 offset, Quaternion rotation)
        {
            var local = pose[i];
            pose[i] = local with
            {
                Translation = local.Translation + offset,
                Rotation = Quaternion.Normalize(rotation * local.Rotation)
            };
        }
    }

    internal readonly record struct LocalPose(Vector3 Scale, Quaternion Rotation, Vector3 Translation)
    {
        public Matrix4x4 Matrix => Matrix4x4.CreateScale(Scale) * Matrix4x4.CreateFromQuaternion(Rotation)
            * Matrix4x4.CreateTranslation(Translation);
        public static LocalPose Read(NodeInstance node)
        {
            var m = node.LocalMatrix;
            // Transforms that do not split into scale, rotation and translation are rejected here.
            if (!Matrix4x4.Decompose(m, out var scale, out var rotation, out var translation))
                throw new InvalidOperationException("Non-decomposable transform: " + node.Name);
            return new LocalPose(scale, Quaternion.Normalize(rotation), translation);
        }
        /// <summary>
        /// Scale and translation interpolate linearly and rotation by Slerp; t = 0 gives a and t =
        /// 1 gives b.
        /// </summary>
        public static LocalPose Blend(LocalPose a, LocalPose b, float t) => new(
            Vector3.Lerp(a.Scale, b.Scale, t),
            Quaternion.Slerp(a.Rotation, b.Rotation, t),
            Vector3.Lerp(a.Translation, b.Translation, t));
    }
}

/// <summary>Inclusive CSS-pixel bounds for a visible projected model region.</summary>
internal readonly record struct CanvasBox(float MinX, float MinY, float MaxX, float MaxY)
{
    public float Width => MaxX - MinX;
    public float Height => MaxY - MinY;
    /// <summary>
    /// Inverted extremes make the first Union set both corners to that point; an untouched Empty
    /// has negative Width and Height.
    /// </summary>
    public static CanvasBox Empty => new(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
    public CanvasBox Union(Vector2 p) => new(Math.Min(MinX, p.X), Math.Min(MinY, p.Y),
        Math.Max(MaxX, p.X), Math.Max(MaxY, p.Y));
}

/// <summary>
/// Projects model space to CSS pixels.
/// </summary>
internal readonly struct Projection
{
    private readonly Matrix4x4 _viewProj;
    private readonly int _width, _height;
    public Projection(Matrix4x4 view, Matrix4x4 proj, int width, int height)
    {
        _viewProj = view * proj; _width = width; _height = height;
    }
    public Vector2 ToCanvas(Vector3 world, out bool behind)
    {
        var clip = Vector4.Transform(new Vector4(world, 1), _viewProj);
        // A non-positive W means the point is at or behind the camera plane, so the divided
        // coordinates below are mirrored or non-finite.
        behind = clip.W <= 0;
        float nx = clip.X / clip.W, ny = clip.Y / clip.W;
        // Maps NDC -1..1 with Y up to 0..width and 0..height with Y down: NDC (0, 0) lands at the
        // canvas centre and (1, 1) at the top-right corner.
        return new Vector2((nx * .5f + .5f) * _width, (1 - (ny * .5f + .5f)) * _height);
    }
}
