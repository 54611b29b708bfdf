using Mascot.Overlay;

namespace TORBETEC.Tests.Mascot;

public sealed class MascotOverlayTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("  ")]
    public void Create_rejects_a_missing_glb_path(string? path)
    {
        Assert.ThrowsAny<ArgumentException>(() => MascotOverlay.Create(path!));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-320)]
    public void Create_rejects_a_canvas_that_is_not_positive(int size)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => MascotOverlay.Create("mascot.glb", canvasSize: size));
    }
}
