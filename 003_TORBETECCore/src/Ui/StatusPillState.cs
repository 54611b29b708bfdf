namespace TORBETEC.Core.Ui;

/// <summary>The status pill as the engine sees it, before locale and
/// appearance are applied.
///
/// Two items of one engine must never answer with two different meanings.</summary>
public readonly record struct StatusPillState(string LabelKey, string Appearance)
{
    /// <summary>A generation-shaped page. When the engine is otherwise ready
    /// but no model is loaded, the pill asks to select or load one.</summary>
    public static StatusPillState ForGeneration(
        bool engineReady, string? busyOwnerTag, string pageTag,
        bool modelSelected, bool modelLoaded)
    {
        // With no run phase the base state is only EngineOff, Elsewhere, Working or Ready. The
        // model check replaces Ready alone, so engine-off and busy states still win.
        var state = For(engineReady, busyOwnerTag, pageTag, null);
        return state.LabelKey is "Status.Ready" && !modelLoaded
            ? new(modelSelected ? "Workflow.LoadModel"
                                : "Workflow.SelectModel", "Ready")
            : state;
    }

    /// <summary>The busy owner wins over every view.</summary>
    public static StatusPillState For(bool engineReady, string? busyOwnerTag, string pageTag, string? runPhase)
    {
        if (!engineReady)
            return new("Status.EngineOff", "Off");

        // An empty owner tag counts as not busy. A busy owner is checked before the run phase, so
        // a finished phase is not shown while any page is busy.
        if (busyOwnerTag is { Length: > 0 } owner)
            return owner == pageTag
                ? new(RunningLabel(runPhase), runPhase is "preparing" or "prepared"
                    ? "Waiting" : "Live")
                : new("Status.Elsewhere", "Waiting");

        // The outcome of the last run shows only when nothing is busy. A null or unknown phase
        // reads as Ready.
        return runPhase switch
        {
            "failed"    => new("Status.Failed", "Failed"),
            "cancelled" => new("Status.Stopped", "Stopped"),
            "completed" => new("Status.Done", "Done"),
            _           => new("Status.Ready", "Ready"),
        };
    }

    /// <summary>
    /// An unknown phase of the page's own run still reads as Working.
    /// </summary>
    private static string RunningLabel(string? runPhase) => runPhase switch
    {
        "preparing" or "prepared" => "Status.Preparing",
        "running" => "Status.Running",
        "validating" => "Status.Validating",
        "finishing" => "Status.Finishing",
        _ => "Status.Working",
    };
}
