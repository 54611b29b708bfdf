using SharpGLTF.Schema2;

namespace Mascot.Overlay.Render;

/// <summary>
/// A GLB file parsed once; the renderer uploads its meshes and the frame source builds its scene
/// template from <see cref="Root"/>.
/// </summary>
internal sealed class GlbModel
{
    private GlbModel(ModelRoot root) => Root = root;

    public ModelRoot Root { get; }

    public static GlbModel Load(string path) => new(ModelRoot.Load(path));
}
