/*
 * Converts a glTF model's triangle primitives into CPU arrays ready for upload: one interleaved
 * float vertex array, one flat uint index array and the base-color texture and color for each
 * primitive. Extract walks every logical mesh and each of its primitives, fills 16 floats per
 * vertex and uses defaults for attributes the primitive lacks. It then flattens the triangle
 * indices and calls ExtractMaterial for that primitive's material. Each call builds a new list and
 * shares no state.
 */
using System.Numerics;
using SharpGLTF.Schema2;
using StbImageSharp;

namespace Mascot.Overlay.Render;

/// <summary>
/// CPU-side extracted mesh data: vertex buffer + index buffer + material info.
/// Extracted once via SharpGLTF, then uploaded to GPU by the renderer.
/// </summary>
internal sealed class MeshData
{
    /// <summary>
    /// Float offsets within one vertex are position 0–2, normal 3–5, joints 6–9, weights 10–13 and
    /// uv 14–15. Changing this constant or the order requires matching every offset written in
    /// Extract.
    /// </summary>
    public const int FloatsPerVertex = 16;  // pos(3) + nrm(3) + joints(4) + weights(4) + uv(2)

    public required float[] Vertices { get; init; }   // [pos(3), nrm(3), joints(4), weights(4), uv(2)] per vertex
    public required uint[] Indices { get; init; }
    /// <summary>
    /// A mesh with several triangle primitives yields several entries with the same index.
    /// </summary>
    public required int LogicalMeshIndex { get; init; }

    // Material — optional per-texture data
    public byte[]? TextureRgba { get; init; }
    /// <summary>
    /// Width and height stay 0 whenever TextureRgba is null.
    /// </summary>
    public int TextureWidth { get; init; }
    public int TextureHeight { get; init; }
    /// <summary>
    /// This stays white when the primitive has no material or its base-color channel has no
    /// parameters.
    /// </summary>
    public Vector4 BaseColor { get; init; } = Vector4.One;

    /// <summary>
    /// Extracts all primitives from a model root into CPU-side mesh data.
    /// Only handles triangle primitives (skips lines, points, etc.).
    /// </summary>
    public static List<MeshData> Extract(ModelRoot root)
    {
        var result = new List<MeshData>();

        foreach (var mesh in root.LogicalMeshes)
        {
            foreach (var prim in mesh.Primitives)
            {
                // Line, point and strip primitives produce no entry at all, so the result can be
                // shorter than the total primitive count.
                if (prim.DrawPrimitiveType != PrimitiveType.TRIANGLES)
                    continue;

                var positions = prim.GetVertexAccessor("POSITION")?.AsVector3Array();
                // A primitive without positions is dropped, because the vertex count comes from
                // the positions.
                if (positions is null) continue;

                var normals = prim.GetVertexAccessor("NORMAL")?.AsVector3Array();

                // Skin attributes
                var jointsAcc = prim.GetVertexAccessor("JOINTS_0")?.AsVector4Array();
                var weightsAcc = prim.GetVertexAccessor("WEIGHTS_0")?.AsVector4Array();

                // Texture UVs (optional)
                var texcoords = prim.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();

                int vertexCount = positions.Count;
                var vertices = new float[vertexCount * FloatsPerVertex];

                for (int i = 0; i < vertexCount; i++)
                {
                    // For example, vertex 3 starts at float 48.
                    int offset = i * FloatsPerVertex;
                    var pos = positions[i];
                    vertices[offset + 0] = pos.X;
                    vertices[offset + 1] = pos.Y;
                    vertices[offset + 2] = pos.Z;

                    // Missing normals default to +Y for every vertex.
                    var nrm = normals is not null ? normals[i] : Vector3.UnitY;
                    vertices[offset + 3] = nrm.X;
                    vertices[offset + 4] = nrm.Y;
                    vertices[offset + 5] = nrm.Z;

                    // Joints (4 components) — default to joint 0 (root)
                    var joints = jointsAcc is not null ? jointsAcc[i] : new Vector4(0, 0, 0, 0);
                    vertices[offset + 6] = joints.X;
                    vertices[offset + 7] = joints.Y;
                    vertices[offset + 8] = joints.Z;
                    vertices[offset + 9] = joints.W;

                    // Weights (4 components) — default to full weight on joint 0
                    var weights = weightsAcc is not null ? weightsAcc[i] : new Vector4(1, 0, 0, 0);
                    // A vertex whose four weights sum to zero or less is given full weight on
                    // joint 0. For example, (0,0,0,0) becomes (1,0,0,0).
                    if (weights.X + weights.Y + weights.Z + weights.W <= 0f)
                        weights = new Vector4(1, 0, 0, 0);       // avoid div-by-zero in shader
                    vertices[offset + 10] = weights.X;
                    vertices[offset + 11] = weights.Y;
                    vertices[offset + 12] = weights.Z;
                    vertices[offset + 13] = weights.W;

                    // TexCoord (2 components)
                    var uv = texcoords is not null ? texcoords[i] : Vector2.Zero;
                    vertices[offset + 14] = uv.X;
                    vertices[offset + 15] = uv.Y;
                }

                // Each triangle expands to three indices in A, B, C order, so the array length is
                // three times the triangle count. The indices point into this primitive's own
                // vertex array.
                var indices = prim.GetTriangleIndices()
                    .SelectMany(t => new uint[] { (uint)t.A, (uint)t.B, (uint)t.C })
                    .ToArray();

                // The material is read once per primitive, so primitives sharing a material each
                // decode their own copy of the texture.
                var (texData, texW, texH, baseColor) = ExtractMaterial(prim.Material);

                result.Add(new MeshData
                {
                    Vertices = vertices,
                    Indices = indices,
                    LogicalMeshIndex = mesh.LogicalIndex,
                    TextureRgba = texData,
                    TextureWidth = texW,
                    TextureHeight = texH,
                    BaseColor = baseColor,
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a null texture with zero size when there is no material, no base-color channel, no
    /// texture or no image content. The base color is still returned whenever the channel exists.
    /// </summary>
    private static (byte[]? data, int w, int h, Vector4 baseColor) ExtractMaterial(Material? material)
    {
        Vector4 baseColor = Vector4.One;

        if (material is null)
            return (null, 0, 0, baseColor);

        var channel = material.FindChannel("BaseColor");
        if (channel.HasValue)
        {
            var c = channel.Value;
            // A channel without parameters keeps white instead of reading Color.
            baseColor = c.Parameters.Count > 0 ? c.Color : Vector4.One;

            var texture = c.Texture;
            if (texture is not null)
            {
                var image = texture.PrimaryImage?.Content;
                if (image.HasValue)
                {
                    // The image holds the file's PNG or JPEG bytes; decode them to RGBA rows.
                    var decoded = ImageResult.FromMemory(image.Value.Content.ToArray(), ColorComponents.RedGreenBlueAlpha);
                    // The decoded bytes are RGBA at four bytes per pixel, with a length of width ×
                    // height × 4.
                    return (decoded.Data, decoded.Width, decoded.Height, baseColor);
                }
            }
        }

        return (null, 0, 0, baseColor);
    }
}
