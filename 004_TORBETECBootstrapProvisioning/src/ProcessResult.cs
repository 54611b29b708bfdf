namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>What a finished child process left behind.</summary>
public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError)
{
    public bool Ok => ExitCode == 0;

    /// <summary>
    /// The last lines of standard error, or of standard output when the process wrote no errors:
    /// the part of a failure worth showing.
    /// </summary>
    public string Diagnostic(int lines = 20)
    {
        var text = string.IsNullOrWhiteSpace(StandardError) ? StandardOutput : StandardError;
        var all = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        return all.Length == 0 ? $"Exit code {ExitCode}." : string.Join(Environment.NewLine, all.TakeLast(lines));
    }
}
