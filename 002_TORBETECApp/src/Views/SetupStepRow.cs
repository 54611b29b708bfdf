using CommunityToolkit.Mvvm.ComponentModel;
using TORBETEC.Bootstrap.Provisioning;

namespace TORBETEC.App.Views;

/// <summary>
/// One step of the setup list. The step and its title stay fixed; State and Message change as
/// provisioning reports progress, and the bound row follows.
/// </summary>
public sealed class SetupStepRow : ObservableObject
{
    private StepState _state = StepState.Pending;
    private string _message = "";

    public SetupStepRow(ProvisioningStep step, string title)
    {
        Step = step;
        Title = title;
    }

    public ProvisioningStep Step { get; }
    public string Title { get; }

    public StepState State { get => _state; set => SetProperty(ref _state, value); }
    public string Message { get => _message; set => SetProperty(ref _message, value); }
}
