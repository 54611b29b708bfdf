/*
 * Builds a minimal mascot as a glTF binary with SharpGLTF and saves it to the given path. Bone
 * nodes are placed by local translations. Each bone apart from the root gets a small quad at its
 * world position, rigidly skinned to that bone. A skin binds all the joints to one mesh node, and
 * named animation clips move, rotate or scale the bones. Clips named in omitClips are not written,
 * so tests can check how a missing clip is handled.
 */
using System.Numerics;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace TORBETEC.Tests.Mascot;

/// <summary>
/// Writes the blank placeholder mascot: a default scene, a tiny skinned mesh (one quad per bone),
/// the bones the overlay needs and its clips. 002_TORBETECApp/Assets/Mascot/mascot.glb was written
/// with it; tests write their own copy to a temp folder.
/// </summary>
internal static class PlaceholderMascot
{
    /// <summary>
    /// The names of the clips Write can produce; omitClips picks among them.
    /// </summary>
    public static readonly string[] Clips =
    {
        "idle", "point_left", "point_right", "point_down_left", "point_down_right", "point_up_left", "point_up_right", "blink",
    };

    public static string Write(string path, params string[] omitClips)
    {
        var root = ModelRoot.CreateModel();
        var scene = root.UseScene("Mascot");
        // Set as the default scene so a loader knows which scene to show.
        root.DefaultScene = scene;

        // The mascot faces +Z (the camera), so its right side is at -X.
        var rig = scene.CreateNode("Root");
        // Offsets are relative to the parent. For example, IndexTip_L ends up at (0, .5, 0) +
        // (.15, .25, 0) + (0, −.3, 0) = (.15, .45, 0) in the world.
        var body = Bone(rig, "Body", 0, .5f, 0);
        var head = Bone(body, "Head", 0, .35f, 0);
        var eyeL = Bone(head, "Eye_L", .05f, .03f, .1f);
        var eyeR = Bone(head, "Eye_R", -.05f, .03f, .1f);
        var armL = Bone(body, "UpperArm_L", .15f, .25f, 0);
        var tipL = Bone(armL, "IndexTip_L", 0, -.3f, 0);
        var armR = Bone(body, "UpperArm_R", -.15f, .25f, 0);
        var tipR = Bone(armR, "IndexTip_R", 0, -.3f, 0);
        var footL = Bone(body, "Foot_L", .08f, -.5f, 0);
        var footR = Bone(body, "Foot_R", -.08f, -.5f, 0);
        // The order of this array sets the skin's joint indices, so index j in JOINTS_0 means
        // joints[j], and Root is 0.
        var joints = new[] { rig, body, head, eyeL, eyeR, armL, tipL, armR, tipR, footL, footR };

        var mesh = root.CreateMesh("Placeholder");
        var positions = new List<Vector3>();
        var jointIndices = new List<byte>();
        var indices = new List<uint>();
        // Starting at 1 leaves the Root node without a quad.
        for (int j = 1; j < joints.Length; j++)
        {
            // WorldMatrix is built from the local translations above, so each quad sits where its
            // bone is.
            var c = joints[j].WorldMatrix.Translation;
            // The body quad is .3 wide; every other bone gets a .08 square.
            float h = j == 1 ? .15f : .04f;
            uint first = (uint)positions.Count;
            // Four corners in counter-clockwise order in the XY plane, so the quad faces +Z, the
            // same as the normals below.
            positions.AddRange(new[] { c + new Vector3(-h, -h, 0), c + new Vector3(h, -h, 0), c + new Vector3(h, h, 0), c + new Vector3(-h, h, 0) });
            // Each vertex names only its own bone; with WEIGHTS_0 of (1, 0, 0, 0) it follows that
            // bone fully.
            for (int k = 0; k < 4; k++) jointIndices.AddRange(new[] { (byte)j, (byte)0, (byte)0, (byte)0 });
            // Two triangles, (0, 1, 2) and (0, 2, 3), offset by the index of the quad's first
            // vertex.
            indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }
        var prim = mesh.CreatePrimitive();
        prim.DrawPrimitiveType = PrimitiveType.TRIANGLES;
        prim.SetVertexAccessor("POSITION", Floats(root, positions.SelectMany(p => new[] { p.X, p.Y, p.Z }), positions.Count, DimensionType.VEC3));
        prim.SetVertexAccessor("NORMAL", Floats(root, positions.SelectMany(_ => new[] { 0f, 0f, 1f }), positions.Count, DimensionType.VEC3));
        // The count is in vertices, not floats; Floats packs three or four floats per element.
        prim.SetVertexAccessor("WEIGHTS_0", Floats(root, positions.SelectMany(_ => new[] { 1f, 0f, 0f, 0f }), positions.Count, DimensionType.VEC4));
        var jointAccessor = root.CreateAccessor();
        // Joint indices are stored as four unsigned bytes per vertex, hence the byte stride of 4.
        jointAccessor.SetVertexData(root.UseBufferView(jointIndices.ToArray(), 0, null, 4, BufferMode.ARRAY_BUFFER),
            0, positions.Count, new AttributeFormat(DimensionType.VEC4, EncodingType.UNSIGNED_BYTE));
        prim.SetVertexAccessor("JOINTS_0", jointAccessor);
        var indexAccessor = root.CreateAccessor();
        // Indices go in as 32-bit unsigned integers in an element-array buffer view with no
        // stride.
        indexAccessor.SetIndexData(root.UseBufferView(indices.SelectMany(BitConverter.GetBytes).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER),
            0, indices.Count, IndexEncodingType.UNSIGNED_INT);
        prim.SetIndexAccessor(indexAccessor);

        var skin = root.CreateSkin("Placeholder");
        skin.BindJoints(joints);
        var skinned = scene.CreateNode("Mesh");
        skinned.Mesh = mesh;
        skinned.Skin = skin;

        // Creates the animation only when its name is not in omitClips, so left-out clips leave no
        // empty animation behind.
        void Clip(string name, Action<Animation> channels)
        {
            if (!omitClips.Contains(name)) channels(root.CreateAnimation(name));
        }
        // Idle lifts the body by .01 at 1 s and back at 2 s, so the clip loops without a jump; the
        // true argument asks for linear interpolation.
        Clip("idle", a => a.CreateTranslationChannel(body, new Dictionary<float, Vector3>
            { [0] = new(0, .5f, 0), [1] = new(0, .51f, 0), [2] = new(0, .5f, 0) }, true));
        // Each pointing clip raises one arm from hanging (0°) to the pointing angle by 1 s and holds
        // it to 2 s, past the default contact time of 1.24 s.
        foreach (var (name, arm, degrees) in new[]
        {
            ("point_left", armR, -90f), ("point_down_left", armR, -45f), ("point_up_left", armR, -135f),
            ("point_right", armL, 90f), ("point_down_right", armL, 45f), ("point_up_right", armL, 135f),
        })
        {
            // A rotation of θ about Z turns the hanging direction (0, −1) into (sin θ, −cos θ). At
            // −90° the right arm points to −X, and at −135° it points up and to −X.
            var raised = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, degrees * MathF.PI / 180);
            Clip(name, a => a.CreateRotationChannel(arm, new Dictionary<float, Quaternion>
                { [0] = Quaternion.Identity, [1] = raised, [2] = raised }, true));
        }
        // Both eyes flatten to a tenth of their height at 0.1 s and are back at 0.2 s.
        Clip("blink", a =>
        {
            foreach (var eye in new[] { eyeL, eyeR })
                a.CreateScaleChannel(eye, new Dictionary<float, Vector3>
                    { [0] = Vector3.One, [.1f] = new(1, .1f, 1), [.2f] = Vector3.One }, true);
        });

        root.SaveGLB(path);
        return path;
    }

    /// <summary>
    /// Only a translation is set, so every bone starts unrotated and unscaled.
    /// </summary>
    private static Node Bone(Node parent, string name, float x, float y, float z)
    {
        var node = parent.CreateNode(name);
        node.LocalMatrix = Matrix4x4.CreateTranslation(x, y, z);
        return node;
    }

    private static Accessor Floats(ModelRoot root, IEnumerable<float> values, int count, DimensionType dimensions)
    {
        // The floats are flattened into one byte array, with each float written as its four bytes.
        var bytes = values.SelectMany(BitConverter.GetBytes).ToArray();
        var accessor = root.CreateAccessor();
        accessor.SetVertexData(root.UseBufferView(bytes, 0, null, 0, BufferMode.ARRAY_BUFFER),
            0, count, new AttributeFormat(dimensions, EncodingType.FLOAT));
        return accessor;
    }
}
