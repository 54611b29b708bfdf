using TORBETEC.Core;
using TORBETEC.Core.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TORBETEC.App.Services;

// The desktop app's log: a rolling text file under AppData\Logs that the Settings page
// reveals. Unlike the services behind it, the UI cannot say where the screen went - a
// swallowed exception is otherwise a window that froze for reasons nobody can find.
// Fail-soft: if the folder is unwritable the app still runs; only the record is lost.
public sealed class AppLog : ILogger, IDisposable
{
    // Both the name on disk and the argument to a log viewer - never localised.
    public const string FileName = "app.log";

    /// <summary>
    /// Null when the log folder could not be opened; every write path checks IsEnabled first, which
    /// is what makes the later null-forgiving uses hold.
    /// </summary>
    private readonly RollingFileLog? _file;

    public AppLog(AppPaths paths)
    {
        _file = RollingFileLog.TryOpen(paths.Logs, FileName);

        // Set even when the file failed to open, so the Settings card can still point at the
        // folder.
        Directory = paths.Logs;

        // The header: what machine a log came from.
        Write(LogLevel.Information,
            $"Session started. {Environment.OSVersion.VersionString}, .NET {Environment.Version}.");
    }

    // Where the records are kept, for the Settings card's "Open the log folder".
    public string Directory { get; }

    // The full path of the live file, or null when it could not be opened.
    public string? Path => _file?.Path;

    // Shows the log folder in the system's file browser.
    public void OpenFolder() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Directory) { UseShellExecute = true });

    // Debug and Trace stay out: only Information and above are written, and nothing
    // at all when the file could not be opened.
    public bool IsEnabled(LogLevel logLevel) => _file is not null && logLevel >= LogLevel.Information;

    /// <summary>
    /// Scopes are not recorded; callers get null and their using blocks do nothing.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
        Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        // Checked only after the level filter, so a filtered-out call with a null formatter never
        // throws.
        ArgumentNullException.ThrowIfNull(formatter);

        // The exception's whole tree - a caller's one-line message is where the failure
        // gets downgraded, and the type and trace under it are what find the bug.
        var message = formatter(state, exception);
        if (exception is not null)
        {
            // Exceptions go through their own writer regardless of level, so an Information entry
            // with an exception is still kept whole.
            _file!.Exception(message, exception);
            return;
        }

        _file!.Write(Name(logLevel), message);
    }

    // For callers without a Microsoft logger in hand. Still filtered by IsEnabled, so
    // Trace is silent here too.
    public void Write(LogLevel level, string message)
    {
        if (IsEnabled(level))
        {
            _file!.Write(Name(level), message);
        }
    }

    /// <summary>
    /// Information, Debug and Trace all fall to "info", though only Information ever gets past
    /// IsEnabled.
    /// </summary>
    private static string Name(LogLevel level) => level switch
    {
        LogLevel.Critical => "fatal",
        LogLevel.Error => "error",
        LogLevel.Warning => "warning",
        _ => "info",
    };

    /// <summary>
    /// Safe to call when the file never opened; later writes are not guarded against a disposed
    /// file.
    /// </summary>
    public void Dispose() => _file?.Dispose();
}
