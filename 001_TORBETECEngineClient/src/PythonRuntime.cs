namespace TORBETEC.Engine.Client;

/// <summary>
/// A Python interpreter on disk, named so a log or a status line can say where it came
/// from rather than merely what it is.
/// </summary>
/// <param name="ExecutablePath"><c>python.exe</c>, never the <c>pythonw.exe</c> windowed stub.</param>
/// <param name="Source">Which of the candidate places it was found in.</param>
public sealed record PythonRuntime(string ExecutablePath, PythonSource Source)
{
    /// <summary>Whether the interpreter is the one the installer provisioned.</summary>
    public bool IsManaged => Source == PythonSource.ProvisionedEnvironment;

    /// <summary>Where the interpreter was found, in words.</summary>
    public string Description => Source switch
    {
        PythonSource.ProvisionedEnvironment => "provisioned environment",
        PythonSource.DeveloperVirtualEnvironment => "developer virtual environment",
        _ => "system PATH",
    };
}
