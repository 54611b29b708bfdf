// Stand-in for the SharpGLTF.Runtime package (SceneTemplate, SceneInstance, NodeInstance, armature,
// animation tracks, drawables), because that package is not served here. Written from the calls the
// mascot overlay (005) makes; only those members exist. Built on SharpGLTF.Core 1.0.7: it samples the
// glTF animations into node local matrices, chains them into model matrices and updates the skin
// (inverse bind × joint model matrix) of each drawable when the instance is enumerated.
using System.Collections;
using System.Numerics;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;

namespace SharpGLTF.Runtime;

/// <summary>Options for <see cref="SceneTemplate.Create"/>; the stand-in always copies what it needs.</summary>
public sealed class RuntimeOptions
{
    public bool IsolateMemory { get; set; }
}

/// <summary>One glTF animation, addressed by its logical index.</summary>
public sealed record AnimationTrackInfo(string Name, float Duration);

/// <summary>The flattened node tree of one scene (parents before children) and its animations.</summary>
public sealed class SceneTemplate
{
    private readonly Node[] _nodes;
    private readonly int[] _parents;
    private readonly Animation[] _animations;
    private readonly AnimationTrackInfo[] _tracks;

    private SceneTemplate(Scene scene)
    {
        var nodes = new List<Node>();
        var parents = new List<int>();
        void Add(Node node, int parent)
        {
            int index = nodes.Count;
            nodes.Add(node);
            parents.Add(parent);
            foreach (var child in node.VisualChildren) Add(child, index);
        }
        foreach (var root in scene.VisualChildren) Add(root, -1);
        _nodes = nodes.ToArray();
        _parents = parents.ToArray();
        _animations = scene.LogicalParent.LogicalAnimations.ToArray();
        _tracks = _animations.Select(a => new AnimationTrackInfo(a.Name ?? "", a.Duration)).ToArray();
        SphereBounds = MeasureSphere();
    }

    public static SceneTemplate Create(Scene scene, RuntimeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        return new SceneTemplate(scene);
    }

    /// <summary>Bounding sphere of the skinned or rigid vertices in the rest pose.</summary>
    public (Vector3 Center, float Radius) SphereBounds { get; }

    public SceneInstance CreateInstance() => new(this, _nodes, _parents, _animations, _tracks);

    private (Vector3, float) MeasureSphere()
    {
        var points = new List<Vector3>();
        foreach (var drawable in CreateInstance())
        {
            foreach (var prim in drawable.Mesh.Primitives)
            {
                var positions = prim.GetVertexAccessor("POSITION")?.AsVector3Array();
                if (positions is null) continue;
                var joints = prim.GetVertexAccessor("JOINTS_0")?.AsVector4Array();
                var weights = prim.GetVertexAccessor("WEIGHTS_0")?.AsVector4Array();
                for (int i = 0; i < positions.Count; i++)
                {
                    var skin = joints is not null && weights is not null
                        ? SparseWeight8.Create(joints[i], weights[i])
                        : default;
                    points.Add(drawable.Transform.TransformPosition(positions[i], null, skin));
                }
            }
        }
        if (points.Count == 0) return (Vector3.Zero, 0);
        var min = points.Aggregate(Vector3.Min);
        var max = points.Aggregate(Vector3.Max);
        var center = (min + max) / 2;
        return (center, points.Max(p => Vector3.Distance(p, center)));
    }
}

/// <summary>A posable copy of a scene; enumerating it yields its meshes with current transforms.</summary>
public sealed class SceneInstance : IEnumerable<DrawableInstance>
{
    private readonly DrawableInstance[] _drawables;

    internal SceneInstance(SceneTemplate template, Node[] nodes, int[] parents, Animation[] animations,
        AnimationTrackInfo[] tracks)
    {
        var instances = new NodeInstance[nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
            instances[i] = new NodeInstance(nodes[i], parents[i] < 0 ? null : instances[parents[i]], animations);
        Armature = new ArmatureInstance(instances, tracks);

        var byLogical = new Dictionary<int, NodeInstance>();
        for (int i = 0; i < nodes.Length; i++) byLogical[nodes[i].LogicalIndex] = instances[i];
        _drawables = instances.Where(n => n.Source.Mesh is not null)
            .Select(n => new DrawableInstance(n, byLogical))
            .ToArray();
    }

    public ArmatureInstance Armature { get; }

    public IEnumerator<DrawableInstance> GetEnumerator()
    {
        foreach (var drawable in _drawables)
        {
            drawable.Update();
            yield return drawable;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The nodes of one instance and the animation tracks that pose them.</summary>
public sealed class ArmatureInstance
{
    internal ArmatureInstance(NodeInstance[] nodes, AnimationTrackInfo[] tracks)
    {
        LogicalNodes = nodes;
        AnimationTracks = tracks;
    }

    public IReadOnlyList<NodeInstance> LogicalNodes { get; }

    public IReadOnlyList<AnimationTrackInfo> AnimationTracks { get; }

    /// <summary>
    /// Poses every node at <paramref name="time"/> of the track; nodes the track does not animate
    /// take their rest transform. With <paramref name="loop"/> the time wraps around the duration.
    /// </summary>
    public void SetAnimationFrame(int track, float time, bool loop = true)
    {
        float duration = AnimationTracks[track].Duration;
        if (loop && duration > 0)
        {
            time %= duration;
            if (time < 0) time += duration;
        }
        foreach (var node in LogicalNodes) node.SetAnimationFrame(track, time);
    }
}

/// <summary>One node of an instance: its own local matrix, and the model matrix through its parents.</summary>
public sealed class NodeInstance
{
    private readonly Animation[] _animations;

    internal NodeInstance(Node source, NodeInstance? parent, Animation[] animations)
    {
        Source = source;
        VisualParent = parent;
        _animations = animations;
        LocalMatrix = source.LocalMatrix;
    }

    internal Node Source { get; }

    public string Name => Source.Name ?? "";

    public NodeInstance? VisualParent { get; }

    public Matrix4x4 LocalMatrix { get; set; }

    /// <summary>Local matrix times the parent's model matrix, read fresh each time.</summary>
    public Matrix4x4 ModelMatrix => VisualParent is null ? LocalMatrix : LocalMatrix * VisualParent.ModelMatrix;

    /// <summary>Sets only this node's local transform from the track at the given time.</summary>
    public void SetAnimationFrame(int track, float time)
    {
        LocalMatrix = Source.GetLocalTransform(_animations[track], time).Matrix;
    }
}

/// <summary>A mesh node of an instance with its current rigid or skinned transform.</summary>
public sealed class DrawableInstance
{
    private readonly NodeInstance _node;
    private readonly NodeInstance?[] _joints = Array.Empty<NodeInstance?>();
    private readonly Matrix4x4[] _inverseBind = Array.Empty<Matrix4x4>();
    private readonly Matrix4x4[] _restWorld = Array.Empty<Matrix4x4>();

    internal DrawableInstance(NodeInstance node, IReadOnlyDictionary<int, NodeInstance> byLogical)
    {
        _node = node;
        var skin = node.Source.Skin;
        if (skin is null)
        {
            Transform = new RigidTransform();
            return;
        }
        _joints = new NodeInstance?[skin.JointsCount];
        _inverseBind = new Matrix4x4[skin.JointsCount];
        _restWorld = new Matrix4x4[skin.JointsCount];
        for (int j = 0; j < skin.JointsCount; j++)
        {
            var (joint, inverseBind) = skin.GetJoint(j);
            _joints[j] = byLogical.GetValueOrDefault(joint.LogicalIndex);
            _inverseBind[j] = inverseBind;
            _restWorld[j] = joint.WorldMatrix;
        }
        Transform = new SkinnedTransform();
    }

    internal Mesh Mesh => _node.Source.Mesh;

    public IGeometryTransform Transform { get; }

    internal void Update()
    {
        if (Transform is SkinnedTransform skinned)
        {
            // A joint outside the scene keeps its rest world matrix.
            skinned.Update(_joints.Length, j => _inverseBind[j],
                j => _joints[j]?.ModelMatrix ?? _restWorld[j]);
        }
        else ((RigidTransform)Transform).Update(_node.ModelMatrix);
    }
}
