/*
 * Checks MeshData.Extract against the placeholder mascot. The class fixture writes one GLB file,
 * and each test loads it afresh with GlbModel.Load. The texture test attaches its material only to
 * that loaded model, so the file on disk stays the same for other tests.
 */
using System.Numerics;
using Mascot.Overlay.Render;

namespace TORBETEC.Tests.Mascot;

public sealed class MeshDataTests : IClassFixture<PlaceholderFile>
{
    private readonly string _glb;

    /// <summary>
    /// xUnit builds this class once per test, so Write rewrites the same mascot.glb in the
    /// fixture's shared folder before each test.
    /// </summary>
    public MeshDataTests(PlaceholderFile file) => _glb = file.Write();

    [Fact]
    public void Extract_interleaves_the_placeholder_skinned_mesh()
    {
        var meshes = MeshData.Extract(GlbModel.Load(_glb).Root);

        var mesh = Assert.Single(meshes);
        // Ten quads of four corners make 40 vertices, each FloatsPerVertex floats long.
        Assert.Equal(10 * 4 * MeshData.FloatsPerVertex, mesh.Vertices.Length);   // one quad per bone below Root
        Assert.Equal(10 * 6, mesh.Indices.Length);
        // 40 vertices are numbered 0 to 39, so every index must fall in that range.
        Assert.All(mesh.Indices, i => Assert.InRange(i, 0u, 39u));
        // Vertex 4 is the first corner of the head's quad: normal +Z, joint 2 (Head), full weight.
        var v = mesh.Vertices.AsSpan(4 * MeshData.FloatsPerVertex, MeshData.FloatsPerVertex).ToArray();
        Assert.Equal(new[] { 0f, 0f, 1f }, v[3..6]);
        // Floats 6 to 9 are four joint indices and floats 10 to 13 their four weights.
        Assert.Equal(new[] { 2f, 0f, 0f, 0f, 1f, 0f, 0f, 0f }, v[6..14]);
        Assert.Null(mesh.TextureRgba);
        Assert.Equal(Vector4.One, mesh.BaseColor);
    }

    [Fact]
    public void Extract_decodes_the_base_colour_texture_to_rgba()
    {
        var root = GlbModel.Load(_glb).Root;
        var material = root.CreateMaterial("Skin");
        material.InitializePBRMetallicRoughness();
        // A 2×1 PNG: opaque red, then half-transparent blue.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAYAAAD0In+KAAAADklEQVR4nGP4z8AAQg0AD3oDfnfpf5cAAAAASUVORK5CYII=");
        material.FindChannel("BaseColor")!.Value.SetTexture(0, root.UseImage(new SharpGLTF.Memory.MemoryImage(png)));
        // The material only reaches the extracted mesh through the primitive that uses it.
        root.LogicalMeshes[0].Primitives[0].Material = material;

        var mesh = Assert.Single(MeshData.Extract(root));

        Assert.Equal((2, 1), (mesh.TextureWidth, mesh.TextureHeight));
        // Two pixels at four bytes each give eight bytes, red, green, blue, then alpha.
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 255, 128 }, mesh.TextureRgba);
    }
}
