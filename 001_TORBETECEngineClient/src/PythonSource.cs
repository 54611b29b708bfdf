namespace TORBETEC.Engine.Client;

/// <summary>Which of the candidate places an interpreter was found in.</summary>
public enum PythonSource
{
    ProvisionedEnvironment,
    DeveloperVirtualEnvironment,
    SystemPath,
}
