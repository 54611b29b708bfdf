namespace TORBETEC.App.Views.Playgrounds;

/// <summary>A playground that can ask the shell to open a page, by the page's tag.</summary>
public interface IPlaygroundPanel
{
    event EventHandler<string>? PageRequested;
}
