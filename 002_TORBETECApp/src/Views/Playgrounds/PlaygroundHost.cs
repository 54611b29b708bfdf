using TORBETEC.App.Services;
using TORBETEC.Core.Learn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;

namespace TORBETEC.App.Views.Playgrounds;

/// <summary>
/// Builds the right playground for a conformant chapter page's directive.
/// </summary>
public sealed class PlaygroundHost(IServiceProvider services)
{
    /// <summary>The recognised kinds.</summary>
    public static readonly IReadOnlyList<string> Kinds = ["parameters", "tokenizer", "next-token"];

    /// <summary>A playground asked for a page to be opened beside the lesson.</summary>
    public event EventHandler<string>? PageRequested;

    /// <summary>Make the playground a request names, and put it where the request asked.</summary>
    public void Handle(object? sender, PlaygroundRequest request)
    {
        var control = Build(request.Block);
        if (control is null) return;                  // an unlisted kind stays as its code block

        request.Host.Children.Add(control);
        // Marked handled only once the control is added.
        request.Handled = true;
    }

    FrameworkElement? Build(Playground block)
    {
        switch (block.Kind)
        {
            case "parameters":
                // Needs no service and asks for no pages, so it isn't wired.
                return new ParametersPlayground(block);

            case "tokenizer":
                return Wire(new TokenizerPlayground(block, services.GetRequiredService<DataService>()));

            case "next-token":
                return Wire(new NextTokenPlayground(block, services.GetRequiredService<SampleService>()));

            default:
                // Unrecognised kind → the block stays a plain code block.
                return null;
        }
    }

    FrameworkElement Wire(IPlaygroundPanel panel)
    {
        // Re-raised with the host as sender, so listeners subscribe once here rather than to each
        // panel.
        panel.PageRequested += (_, tag) => PageRequested?.Invoke(this, tag);
        // The cast throws for a panel that isn't a FrameworkElement.
        return (FrameworkElement)panel;
    }
}
