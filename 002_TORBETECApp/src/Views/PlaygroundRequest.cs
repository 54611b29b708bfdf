using TORBETEC.Core.Learn;
using Microsoft.UI.Xaml.Controls;

namespace TORBETEC.App.Views;

/// <summary>
/// A request to run a <see cref="Playground"/> block, handed to a handler together with the panel
/// it renders into. The handler reports through <see cref="Handled"/> whether the block could run.
/// </summary>
public sealed class PlaygroundRequest
{
    /// <summary>
    /// Pairs the block with the panel its preview renders into, so a handler needs nothing else to
    /// run it.
    /// </summary>
    public PlaygroundRequest(Playground block, Panel host)
    {
        Block = block;
        Host = host;
    }

    /// <summary>The block to run.</summary>
    public Playground Block { get; }

    /// <summary>The panel the preview renders into.</summary>
    public Panel Host { get; }

    /// <summary>Set by the handler — <c>true</c> when the block could run.</summary>
    public bool Handled { get; set; }
}
