using System.ComponentModel;
using System.Runtime.CompilerServices;
using TORBETEC.App.Localisation;
using TORBETEC.Core.Chat;

namespace TORBETEC.App.Views;

/// <summary>A chat transcript turn the conversation view binds to.</summary>
public sealed class ChatBubble : INotifyPropertyChanged
{
    private string _content;
    private bool _isPending;

    /// <summary>
    /// Role is fixed for the bubble's lifetime, so Speaker and the chosen template never need a
    /// change notification.
    /// </summary>
    public ChatBubble(string role, string content = "", bool isPending = false)
    {
        Role = role;
        _content = content;
        _isPending = isPending;
    }

    /// <summary>"system" | "user" | "assistant".</summary>
    public string Role { get; }

    public string Content
    {
        get => _content;
        // Display is computed from Content, so it must be raised with it; the equality check skips
        // the notification when the text is unchanged.
        set { if (_content == value) return; _content = value; Raise(); Raise(nameof(Display)); }
    }

    /// <summary>True for the assistant bubble shown while the reply is still streaming.</summary>
    public bool IsPending
    {
        get => _isPending;
        // Display also depends on IsPending, so flipping it must raise Display too, or an empty
        // bubble keeps showing the wrong placeholder.
        set { if (_isPending == value) return; _isPending = value; Raise(); Raise(nameof(Display)); }
    }

    /// <summary>What the bubble shows: the reply if any, otherwise a muted pending or empty line.</summary>
    public string Display => Content.Length == 0
        ? (IsPending ? LanguageService.Get("Chat.Bubble.Pending") : LanguageService.Get("Chat.Bubble.EmptyReply"))
        : Content;

    /// <summary>A short speaker label derived from <see cref="Role"/>.</summary>
    public string Speaker => Role switch
    {
        "user" => LanguageService.Get("Chat.Bubble.You"),
        "assistant" => LanguageService.Get("Chat.Bubble.Model"),
        "system" => LanguageService.Get("Chat.Bubble.System"),
        _ => Role,
    };

    /// <summary>Recompose this bubble as an engine turn.</summary>
    public ChatTurn ToTurn() => new() { Role = Role, Content = Content };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a bare Raise() reports the
    /// property being set.
    /// </summary>
    private void Raise([CallerMemberName] string? property = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
