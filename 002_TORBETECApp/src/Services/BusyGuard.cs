using TORBETEC.App.Localisation;
using TORBETEC.Engine.Client;
using Microsoft.UI.Xaml.Controls;

namespace TORBETEC.App.Services;

/// <summary>
/// Enables and disables a page's controls from the engine's current job: inputs off while any job
/// runs, Stop on only for this page's own running job.
/// </summary>
public sealed class BusyGuard
{
    private readonly EngineService _engine;
    private readonly Action _recompute;
    private readonly List<Control> _inputs = [];
    private readonly List<Button> _stops = [];
    /// <summary>
    /// Mutable so SetOwnerTag can restamp it once the page knows which job it started.
    /// </summary>
    private string _ownerTag;
    private Func<EngineJob, Button?>? _selectStop;

    public BusyGuard(EngineService engine, string ownerTag, Action recompute)
    {
        _engine = engine;
        _ownerTag = ownerTag;
        _recompute = recompute;
    }

    // The job owning the engine, or null when it is idle.
    public EngineJob? Job => _engine.CurrentJob;

    public bool IsBusy => _engine.IsBusy;

    // Busy and ours: the page that started the job is the one its progress bar and Stop
    // button belong in.
    public bool IsMine => _engine.CurrentJob is { } busy && busy.OwnerTag == _ownerTag;

    // Busy with someone else's job: the job the page points at, on another page.
    public bool IsElsewhere => _engine.CurrentJob is { } busy && busy.OwnerTag != _ownerTag;

    // For a page that owns more than one kind of job and knows which one it started only
    // after asking: restamps the tag the guard measures jobs against, then refreshes.
    public void SetOwnerTag(string ownerTag)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerTag);

        _ownerTag = ownerTag;
        Refresh();
    }

    // Disabled whenever the engine works, whoever for: every control that would start a
    // second job or answer for the first.
    public BusyGuard Watch(params Control[] controls)
    {
        foreach (var control in controls)
        {
            // Nulls are skipped and repeats ignored, so Watch can be called again with overlapping
            // sets.
            if (control is not null && !_inputs.Contains(control))
            {
                _inputs.Add(control);
            }
        }

        return this;
    }

    // A page with one Stop button enables it for any job of its own.
    public BusyGuard StopWith(Button stop)
    {
        if (stop is not null)
        {
            _stops.Add(stop);
            // A later single-button call replaces the selector but keeps earlier buttons in the
            // list, so they are still switched off on every refresh.
            _selectStop = _ => stop;
        }

        return this;
    }

    // A page with several Stop buttons chooses, per running job, which one applies.
    public BusyGuard StopWith(Func<EngineJob, Button?> selector, params Button[] candidates)
    {
        // Replaces any earlier selector; a selector returning a button not among the candidates
        // enables nothing.
        _selectStop = selector;

        foreach (var candidate in candidates)
        {
            if (candidate is not null && !_stops.Contains(candidate))
            {
                _stops.Add(candidate);
            }
        }

        return this;
    }

    public void Refresh()
    {
        if (_engine.CurrentJob is { } job)
        {
            foreach (var input in _inputs)
            {
                input.IsEnabled = false;
            }

            // Only our own job can be stopped (CancelJobAsync would refuse any
            // other), and not while it is still pending.
            var wanted = !job.IsPending && job.OwnerTag == _ownerTag
                ? _selectStop?.Invoke(job)
                : null;

            foreach (var stop in _stops)
            {
                // Every other Stop is forced off, so at most one is ever enabled.
                stop.IsEnabled = ReferenceEquals(stop, wanted);
            }

            // The recompute callback is skipped while busy, so it is never asked to re-enable
            // inputs mid-job.
            return;
        }

        // Idle: Stops go off here, but inputs are not re-enabled directly; _recompute decides
        // their state.
        foreach (var stop in _stops)
        {
            stop.IsEnabled = false;
        }

        _recompute();
    }

    // The Busy.Elsewhere notice for the running job, or null when none is running or it is ours.
    public string? ElsewhereNotice()
    {
        // An idle engine and this page's own job both yield null, so the notice shows only for a
        // foreign job.
        if (_engine.CurrentJob is not { } job || job.OwnerTag == _ownerTag)
        {
            return null;
        }

        return LanguageService.Get("Busy.Elsewhere")
            .Replace("{0}", JobLabel(job), StringComparison.Ordinal)
            .Replace("{1}", PageTitle(job.OwnerTag), StringComparison.Ordinal);
    }

    // The job's own name: a localised Busy.Job.* key derived from its method (embedding.build
    // -> Busy.Job.EmbeddingBuild), else the job's own label, else JobLabels' label for the method.
    private static string JobLabel(EngineJob job)
    {
        // Each dot-separated part gets its first letter capitalised: chat.turn becomes
        // Busy.Job.ChatTurn. Empty parts are dropped so part[0] never indexes an empty string.
        var key = "Busy.Job." + string.Concat(job.Method.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));

        var localised = LanguageService.Get(key);

        // Get returning the key itself is taken as "no translation".
        if (localised != key)
        {
            return localised;
        }

        return string.IsNullOrWhiteSpace(job.Label)
            ? JobLabels.LabelFor(job.Method)
            : job.Label;
    }

    private static string PageTitle(string tag)
    {
        // Answer comparison is shown under the models page.
        var destination = NavigationService.Destinations.FirstOrDefault(destination =>
            destination.Tag == (tag == "answer-comparison" ? "models" : tag));

        // An unknown tag yields an empty page phrase rather than a failure.
        return destination is null
            ? string.Empty
            : LanguageService.Get("Busy.OnPage").Replace("{0}", destination.Title, StringComparison.Ordinal);
    }
}
