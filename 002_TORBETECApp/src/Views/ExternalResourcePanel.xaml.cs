/*
 * A status panel that polls the engine once a second for external resource telemetry and shows it
 * for whichever source was last passed to SetSource. Loaded starts the polling loop and Unloaded
 * stops it. SetSource and Unloaded bump a shared version counter, so a result that arrives after
 * the source changed, or after the panel was unloaded, is dropped. A reading that matches the
 * current source id and fingerprint is rendered as a one-line headline plus an expandable details
 * block. A failed or timed-out read shows an "unavailable" headline.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TORBETEC.App.Views;

public sealed class ExternalResourcePanel : UserControl
{
    private readonly TextBlock _headline = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly StackPanel _body = new() { Spacing = 6, Visibility = Visibility.Collapsed };
    private readonly Expander _details = new() { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Owned by the current polling loop. It is replaced on each Loaded and disposed and nulled on
    /// Unloaded.
    /// </summary>
    private CancellationTokenSource? _polling;
    private string? _sourceId;
    private string? _fingerprint;
    /// <summary>
    /// Generation counter. A poll result is applied only if this has not changed since the read
    /// began.
    /// </summary>
    private int _version;
    private StringCatalogue Strings => LanguageService.Current.Strings;

    public ExternalResourcePanel()
    {
        _details.Content = _text;
        _body.Children.Add(_headline);
        _body.Children.Add(_details);
        Content = _body;
        // Any earlier loop is cancelled first, so only one loop runs per load. The body stays
        // hidden until the first result arrives.
        Loaded += (_, _) => { _polling?.Cancel(); _polling?.Dispose(); _body.Visibility = Visibility.Collapsed; _polling = new(); _ = PollAsync(_polling.Token); };
        Unloaded += (_, _) => { _version++; _polling?.Cancel(); _polling?.Dispose(); _polling = null; };
    }

    public void SetSource(ExternalModelLink? source)
    {
        // The same id and fingerprint, including both being null, is a no-op, so the reading
        // already on screen is not hidden.
        if (_sourceId == source?.Id && _fingerprint == source?.Fingerprint) return;
        _sourceId = source?.Id;
        _fingerprint = source?.Fingerprint;
        _version++;
        _body.Visibility = Visibility.Collapsed;
    }

    private async Task PollAsync(CancellationToken ct)
    {
        var engine = App.Services.GetRequiredService<EngineService>();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Snapshots the state before awaiting, so the later comparisons can detect changes
                // made during the read.
                var version = _version; var sourceId = _sourceId; var fingerprint = _fingerprint;
                var job = engine.CurrentJob?.JobId;
                if (sourceId is not null && fingerprint is not null)
                {
                    try
                    {
                        // The read ends after 2 seconds or when the panel's own token is
                        // cancelled, whichever comes first.
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        timeout.CancelAfter(TimeSpan.FromSeconds(2));
                        var reading = await engine.ReadExternalResourcesAsync(timeout.Token);
                        ct.ThrowIfCancellationRequested();
                        // The result is discarded if the source changed or the engine switched to
                        // a different job while the read was running.
                        if (version == _version && job == engine.CurrentJob?.JobId)
                        {
                            if (reading?.Matches(sourceId, fingerprint) == true) Render(reading);
                            else _body.Visibility = Visibility.Collapsed;
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception)
                    {
                        // This is also reached when only the 2-second timeout fired, because the
                        // filter above rethrows only for the loop's token. Unlike the success
                        // path, the job id is not rechecked here.
                        if (version == _version)
                        {
                            _headline.Text = Strings["Resources.Unavailable"];
                            _details.Visibility = Visibility.Collapsed;
                            _body.Visibility = Visibility.Visible;
                        }
                    }
                }
                // Cancellation here exits through the outer catch, which ends the loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private string Size(long? value)
    {
        // Null or negative byte counts show the "unknown" label instead of a size.
        return value is null || value < 0
            ? Strings["Recording.State.Unknown"]
            : InferenceMemoryFormat.Gibibytes(value.Value, Strings.Language);
    }

    private void Render(ExternalResourceReading reading)
    {
        // Any state other than the three known ones falls back to the "unknown" label.
        var state = reading.State switch { "loading" => "Resources.Loading", "generating" => "Resources.Generating", "idle" => "Resources.Idle", _ => "Recording.State.Unknown" };
        _headline.Text = $"{Strings[state]} · {reading.DeviceName} · {Strings["Telemetry.Process"]}: {Size(reading.Bytes("process_working_set_bytes"))}";
        _details.Header = Strings["Resources.Details"];
        _details.Visibility = Visibility.Visible;
        var text = $"{reading.Backend} · {reading.DeviceName} ({reading.Device})\n{Strings["Resources.Dtypes"]}: {reading.WeightDtype} / {reading.ComputeDtype} / {reading.CacheDtype}";
        // File progress is shown only while loading. The counts are appended only when both are
        // present, for example "a.bin · 3/7".
        if (reading.State == "loading" && !string.IsNullOrEmpty(reading.File))
            text += $"\n{reading.File}{(reading.Completed is not null && reading.Total is not null ? $" · {reading.Completed}/{reading.Total}" : "")}";
        text += $"\n{Strings["Telemetry.PlannedCache"]}: {Size(reading.CacheBudgetBytes)}";
        // Missing context figures are shown as an em dash.
        text += $"\n{Strings.Format("Telemetry.Context", reading.ContextUsed?.ToString() ?? "—", reading.ContextLimit?.ToString() ?? "—", reading.ContextRemaining?.ToString() ?? "—")}";
        // Each pair maps a telemetry byte key to the string key Telemetry.<label>.
        foreach (var (key, label) in new[] { ("system_available_bytes", "SystemFree"), ("cuda_allocated_bytes", "Allocated"), ("cuda_reserved_bytes", "Reserved"), ("gpu_total_used_bytes", "GpuUsed"), ("gpu_available_bytes", "GpuFree"), ("cache_tensor_bytes", "Cache") })
            text += $"\n{Strings[$"Telemetry.{label}"]}: {Size(reading.Bytes(key))}";
        // German uses a comma as the decimal separator; every other language uses a point.
        var format = new NumberFormatInfo { NumberDecimalSeparator = Strings.Language == "de" ? "," : "." };
        // Only finite, non-negative ages are formatted, to one decimal place. For example, 12.34
        // shows as "12.3", or "12,3" in German.
        var age = reading.SnapshotAgeSeconds is { } raw && double.IsFinite(raw) && raw >= 0 ? raw.ToString("0.0", format) : "—";
        text += $"\n{Strings.Format("Resources.Age", age)}\n{Strings["Resources.Note"]}";
        _text.Text = text;
        _body.Visibility = Visibility.Visible;
    }
}
