using TORBETEC.Core.Hardware;

namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>
/// The state of the training environment as read from its manifest. PythonExecutable is set only
/// when the environment can still be used.
/// </summary>
public sealed record EnvironmentInspection(EnvironmentState State, EnvironmentManifest? Manifest, string? PythonExecutable = null)
{
    /// <summary>One line for the setup page.</summary>
    public string Summary => State switch
    {
        EnvironmentState.Ready => $"The environment is ready: Python {Manifest?.PythonVersion}" +
            (string.IsNullOrEmpty(Manifest?.TorchVersion) ? "." : $", torch {Manifest.TorchVersion}."),
        EnvironmentState.Outdated => "The environment was built for a different package list. Run setup to update it.",
        EnvironmentState.IncompatibleSchema => "The environment was set up by another version of the app. Run setup to rebuild it.",
        EnvironmentState.StaleManifest => "The installed packages no longer match the environment's record. Run setup to repair it.",
        EnvironmentState.RepairRequired => "This installation is missing its engine files. Reinstall the app.",
        _ => "No environment is installed yet.",
    };
}
