/*
 * Declares the members a frame producer offers and holds GLSL 3.30 sources for a skinned, lit
 * mesh. The vertex shader blends four joint matrices, chosen by the vertex's joint indices and
 * weighted by its weights, then projects with uProj*uView. The fragment shader shades with a fixed
 * directional light plus ambient and takes its colour from the texture or from a base colour.
 */
namespace Mascot.Overlay.Render;

internal interface IFrameSource
{
    void Initialize(int width, int height);
    (bool Moved, int WindowX, int WindowY) Tick(double deltaSeconds);
    bool TryGetFrame(out ReadOnlySpan<byte> bgraPremultiplied);
    bool IsVisible { get; }
    byte Opacity { get; }
    void OnPresented();
    void OnPresentationFailed(Exception error);
}

internal static class Shaders
{
    /// <summary>
    /// Must match the uJoints[64] array size in Vertex; joint indices of 64 or more fall outside
    /// it.
    /// </summary>
    public const int MaxJoints = 64;

    /// <summary>
    /// Weights that don't sum to 1 scale the vertex, for example weights 0.5 and 0.25 shrink it
    /// toward the origin by 0.75.
    /// </summary>
    public const string Vertex = """
        #version 330 core
        layout(location=0) in vec3 aPos;
        layout(location=1) in vec3 aNormal;
        layout(location=2) in vec4 aJoints;
        layout(location=3) in vec4 aWeights;
        layout(location=4) in vec2 aUv;

        uniform mat4 uView;
        uniform mat4 uProj;
        uniform mat4 uJoints[64];

        out vec3 vNormal;
        out vec2 vUv;

        void main()
        {
            mat4 skin =
                aWeights.x * uJoints[int(aJoints.x)] +
                aWeights.y * uJoints[int(aJoints.y)] +
                aWeights.z * uJoints[int(aJoints.z)] +
                aWeights.w * uJoints[int(aJoints.w)];

            vec4 worldPos = skin * vec4(aPos, 1.0);
            vNormal = mat3(skin) * aNormal;
            vUv = aUv;

            gl_Position = uProj * uView * worldPos;
        }
        """;

    /// <summary>
    /// Shade runs from 0.45 when the normal faces away from the light up to 1.2 when it is aligned;
    /// alpha passes through unshaded.
    /// </summary>
    public const string Fragment = """
        #version 330 core
        in vec3 vNormal;
        in vec2 vUv;

        uniform vec4 uBaseColor;
        uniform sampler2D uTexture;
        uniform int uHasTexture;

        out vec4 FragColor;

        void main()
        {
            vec3 n = normalize(vNormal);
            vec3 lightDir = normalize(vec3(0.3, 0.6, 1.0));
            float diffuse = max(dot(n, lightDir), 0.0);
            float ambient = 0.45;
            float shade = ambient + diffuse * 0.75;

            vec4 albedo = uHasTexture == 1 ? texture(uTexture, vUv) : uBaseColor;
            FragColor = vec4(albedo.rgb * shade, albedo.a);
        }
        """;
}
