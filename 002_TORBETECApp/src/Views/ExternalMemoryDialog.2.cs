/*
 * Estimates how much memory an external model needs on a chosen device and context length, shows
 * the estimate in a dialog, and can then load the model. ShowAsync first checks the source, probes
 * system memory and the GPU, and builds a device list filtered by the fixed device target. It then
 * builds the controls and a local Update routine that recomputes the plan whenever an input
 * changes. The controls, the current plan, the dialog and a re-entrancy flag are shared through
 * closures. On confirmation it saves the execution preferences, reports the approval, and loads
 * the model only when asked.
 */
using System.IO;
using System.Text.Json;
using TORBETEC.App.Services;
using TORBETEC.Bootstrap.Gpu;
using TORBETEC.Core;
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace TORBETEC.App.Views;

// Exact trial dialog: measured memory, selected device, and optional
// immediate loading with progress.
internal sealed class ExternalMemoryDialog
{
    private StringCatalogue _strings
    {
        get;
    }
    private XamlRoot XamlRoot
    {
        get;
    }
    private ExternalModelLink source { get; }
    private ExternalDeviceTarget DeviceTarget
    {
        get;
    }
    private ExternalLinkStore ExternalStore
    {
        get
        {
            // Each read builds a new store from the AppPaths resolved from the application's
            // service container.
            AppPaths paths = App.Services.GetRequiredService<AppPaths>();
            return new ExternalLinkStore(paths);
        }
    }

    public ExternalMemoryDialog(XamlRoot root, StringCatalogue strings, ExternalModelLink source,
        ExternalDeviceTarget deviceTarget = ExternalDeviceTarget.Automatic)
    {
        XamlRoot = root;
        _strings = strings;
        this.source = source;
        DeviceTarget = deviceTarget;
    }

    /// <summary>
    /// A null byte count means the size is unknown and is shown as localized text; otherwise it is
    /// formatted as gibibytes in the catalogue's language.
    /// </summary>
    private string MemorySize(long? bytes)
        => bytes is null ? _strings["Models.External.MemoryUnknown"]
            : InferenceMemoryFormat.Gibibytes(bytes.Value, _strings.Language);

    public async Task<JsonElement?> ShowAsync(
        bool load,
        Action<string> progress,
        CancellationToken ct,
        string? ownerTag = null,
        Action<ExternalMemoryApproval>? approved = null)
    {
        // An unsupported architecture is rejected before any probing; the match check runs on the
        // thread pool and fails when the source no longer matches what was inspected.
        if (!source.SupportedArchitecture) throw new InvalidDataException(_strings["Models.External.Unsupported"]);
        if (!await Task.Run(() => ExternalModelInspector.Matches(source, ct), ct)) throw new InvalidDataException(_strings["Models.External.SourceChanged"]);

        (SystemMemory memory, GpuProbe probe, GpuTelemetry? telemetry) = await Task.Run(() => (
            SystemMemoryProbe.Read(),
            NvmlProbe.Probe(),
            NvmlProbe.ReadTelemetry()), ct);
        // The CPU entry is built from system memory, with id "cpu", and is the first entry in this
        // local list.
        List<InferenceDevice> devices = [new InferenceDevice("cpu", "CPU", false, false,
            memory.Total, memory.Available)];
        // A GPU is added only when exactly one device was probed and telemetry has a non-empty
        // UUID. Available VRAM is total minus used, or null if either is missing; for example 8
        // GiB total and 2 GiB used gives 6 GiB.
        if (probe.Devices.Count == 1 && telemetry is not null)
        {
            string? gpuUuid = telemetry.Uuid;
            if (gpuUuid is { Length: > 0 })
            {
                devices.Add(new InferenceDevice(gpuUuid, telemetry.Name, true,
                    probe.Devices[0].SupportsBfloat16, telemetry.Total,
                    telemetry.Total is { } totalVram && telemetry.Used is { } usedVram
                        ? totalVram - usedVram : null));
            }
        }
        ExternalModelService service = App.Services.GetRequiredService<ExternalModelService>();
        // When loading, the service's device list replaces the local probe, so the plan is built
        // against the devices the loader reports.
        if (load) devices = (await service.DevicesAsync(ct)).Devices.ToList();
        List<InferenceDevice> trialDevices = DeviceTarget switch
        {
            ExternalDeviceTarget.Cpu => devices.Where(device => !device.IsGpu).ToList(),
            ExternalDeviceTarget.Gpu => devices.Where(device => device.IsGpu).ToList(),
            _ => devices
        };
        // An empty filtered list can only come from a fixed target, so the message names the
        // missing GPU or CPU.
        if (trialDevices.Count == 0)
            throw new InvalidOperationException(_strings[DeviceTarget == ExternalDeviceTarget.Gpu
                ? "External.Trial.NoGpu" : "External.Trial.NoCpu"]);
        bool automaticAllowed = DeviceTarget == ExternalDeviceTarget.Automatic;
        // Available RAM comes from the full list, not the filtered one, so it is still known when
        // the target is GPU-only.
        long? availableRam = devices.FirstOrDefault(device => !device.IsGpu)?.AvailableBytes;
        int limit = source.Configuration.GetProperty("max_position_embeddings").GetInt32();
        ComboBox deviceBox = new()
        {
            Header = _strings["Models.External.Device"],
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        if (automaticAllowed) deviceBox.Items.Add(_strings["Models.External.Automatic"]);
        foreach (InferenceDevice d in trialDevices) deviceBox.Items.Add(d.Name);
        // With Automatic at index 0, trial device i sits at box index i+1. A saved device that is
        // not among the trial devices selects index 0. For example, a saved match at trial index 1
        // selects box index 2.
        int selectedDevice = trialDevices.FindIndex(d => d.Id == source.Execution.DeviceId);
        deviceBox.SelectedIndex = selectedDevice < 0 ? 0 : selectedDevice + (automaticAllowed ? 1 : 0);
        // The box stays enabled only when there is more than one choice.
        deviceBox.IsEnabled = automaticAllowed || trialDevices.Count > 1;
        // The saved context is clamped to the range from 2 to the model's max_position_embeddings.
        NumberBox tokens = new() { Header = _strings["Models.External.Context"], Minimum = 2, Maximum = limit,
            Value = Math.Clamp(source.Execution.ContextTokens, 2, limit), SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        NumberBox budget = new() { Header = _strings["Models.External.CacheBudget"], Minimum = 0,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        NumberBoxFormatting.UseCompactDecimal(budget, 6);
        TextBlock summary = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        Grid bar = new() { Height = 20, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Memory categories are the interface itself: wrap the legend in
        // narrow windows rather than clipping names and byte counts.
        HorizontalFlowPanel legend = new();
        TextBlock warning = new() { TextWrapping = TextWrapping.Wrap };
        CheckBox acknowledge = new() { Content = _strings["Models.External.AcceptUnknown"] };
        // Update writes tokens.Value and budget.Value, which raise ValueChanged again; this flag
        // makes those nested calls return at once.
        bool updating = false;
        InferenceMemoryPlan? plan = null;
        // Update sets dialog.IsPrimaryButtonEnabled, so it must not run before the dialog is
        // assigned further down.
        ContentDialog dialog = null!;

        void Update(bool fromBudget)
        {
            if (updating) return;
            updating = true;
            try
            {
                // The token box must hold a finite whole number.
                if (!double.IsFinite(tokens.Value) || tokens.Value != Math.Truncate(tokens.Value))
                    throw new ArgumentException(_strings["Models.External.InvalidTokens"]);
                int ctx = checked((int)tokens.Value);
                // Box index 0 means Automatic when it is offered, and the plan then chooses among
                // all devices; otherwise the offset is removed to index into trialDevices.
                plan = automaticAllowed && deviceBox.SelectedIndex == 0 ? InferenceMemoryPlan.Automatic(source, devices, ctx, availableRam)
                    : InferenceMemoryPlan.Create(source, trialDevices[deviceBox.SelectedIndex - (automaticAllowed ? 1 : 0)], ctx, availableRam);
                if (fromBudget)
                {
                    if (!double.IsFinite(budget.Value) || budget.Value < 0) throw new ArgumentException(_strings["Models.External.InvalidTokens"]);
                    // The budget is in GiB; 1.5 becomes 1,610,612,736 bytes, and the plan turns it
                    // into a token count capped at limit.
                    ctx = plan.TokensForCacheBudget(checked((long)(budget.Value * (1024d * 1024 * 1024))), limit);
                    if (ctx < 2) throw new ArgumentException(_strings["Models.External.InvalidTokens"]);
                    tokens.Value = ctx;
                    // The plan is rebuilt on the device the first plan chose, looked up in the
                    // full list because an automatic plan may pick any device.
                    plan = InferenceMemoryPlan.Create(source, devices.Single(d => d.Id == plan.DeviceId), ctx, availableRam);
                }
                // Writing the budget back keeps both boxes in step after either changes.
                budget.Value = plan.CacheBudgetBytes / (1024d * 1024 * 1024);
                InferenceDevice exec = devices.Single(d => d.Id == plan.DeviceId);
                // VRAM availability is listed only for a GPU and the RAM peak only for the CPU.
                summary.Text = $"{_strings["Models.External.Execution"]}: {exec.Name} · {plan.Dtype}\n" +
                    $"{_strings[exec.IsGpu ? "Models.External.VramRequired" : "Models.External.RamRequired"]}: {MemorySize(plan.DeviceBytes)}\n" +
                    (exec.IsGpu ? $"{_strings["Models.External.VramAvailable"]}: {MemorySize(plan.AvailableDeviceBytes)}\n" : "") +
                    $"{_strings["Models.External.LoadingRam"]}: {MemorySize(plan.LoadingRamBytes)}\n" +
                    (!exec.IsGpu ? $"{_strings["Models.External.RamPeak"]}: {MemorySize(plan.RequiredRamBytes)}\n" : "") +
                    $"{_strings["Models.External.AvailableRam"]}: {MemorySize(availableRam)}\n" +
                    $"{_strings["Models.External.PerToken"]}: {plan.CacheBytesPerToken:N0} B · {_strings["Models.External.Context"]}: {ctx:N0}";
                (string name, long value, string brushKey)[] categories =
                [
                    ("Weights", plan.WeightBytes, "ArticleqBrush"),
                    ("Cache", plan.CacheBudgetBytes, "ArticlevBrush"),
                    ("Workspace", plan.WorkspaceBytes, "ArticleconceptBrush"),
                    ("Safety", plan.SafetyBytes, "SystemFillColorCautionBrush")
                ];
                // The bar and legend are rebuilt from scratch on every update.
                bar.Children.Clear(); bar.ColumnDefinitions.Clear(); legend.Children.Clear();
                for (int i = 0; i < categories.Length; i++)
                {
                    // Star widths are proportional to bytes, so 4 GiB of weights beside 1 GiB of
                    // cache gives a 4:1 ratio. Max(1, …) keeps a zero-byte category from getting
                    // zero width.
                    bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1, categories[i].value), GridUnitType.Star) });
                    Rectangle r = new() { Fill = ThemeSwatch.For(categories[i].brushKey) };
                    string name = _strings["Models.External.Memory." + categories[i].name] + ": " + MemorySize(categories[i].value);
                    ToolTipService.SetToolTip(r, name); AutomationProperties.SetName(r, name);
                    Grid.SetColumn(r, i); bar.Children.Add(r);
                    // A durable name and amount belongs beside the swatch;
                    // a tooltip alone is invisible to assistive technology.
                    Grid item = new() { ColumnSpacing = 6, Margin = new Thickness(0, 0, 8, 0) };
                    item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    item.Children.Add(new Rectangle { Width = 12, Height = 12, Fill = r.Fill, VerticalAlignment = VerticalAlignment.Center });
                    TextBlock label = new() { Text = name, TextWrapping = TextWrapping.Wrap };
                    Grid.SetColumn(label, 1); item.Children.Add(label);
                    legend.Children.Add(item);
                }
                // Any fit value other than the two named ones is shown as Unknown.
                string fit = plan.Fit switch { "estimated_fit" => "EstimatedFit", "insufficient" => "Insufficient", _ => "Unknown" };
                warning.Text = _strings["Models.External.Fit." + fit];
                acknowledge.Visibility = plan.Fit == "unknown" ? Visibility.Visible : Visibility.Collapsed;
                // An insufficient plan always disables the primary button; an unknown fit needs
                // the acknowledgement box checked.
                dialog.IsPrimaryButtonEnabled = plan.Fit == "estimated_fit" || (plan.Fit == "unknown" && acknowledge.IsChecked == true);
            }
            catch (Exception exception)
            {
                // Any failure drops the plan, shows its message, and blocks confirmation.
                plan = null;
                warning.Text = exception.Message; dialog.IsPrimaryButtonEnabled = false;
            }
            finally { updating = false; }
        }

        // Device, token and checkbox changes recompute from the context; only a budget edit
        // derives the context from the budget.
        deviceBox.SelectionChanged += (_, _) => Update(false);
        tokens.ValueChanged += (_, _) => Update(false);
        budget.ValueChanged += (_, _) => Update(true);
        acknowledge.Checked += (_, _) => Update(false); acknowledge.Unchecked += (_, _) => Update(false);

        StackPanel content = new() { Spacing = 12 };
        content.Children.Add(deviceBox);
        // When the target is fixed, a note explains why the device choice is restricted.
        if (!automaticAllowed)
            content.Children.Add(new TextBlock { Text = _strings[DeviceTarget == ExternalDeviceTarget.Cpu
                    ? "External.Trial.CpuLocked" : "External.Trial.GpuLocked"],
                TextWrapping = TextWrapping.Wrap, Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush") });
        foreach (FrameworkElement child in new FrameworkElement[] { tokens, budget, summary, bar, legend, warning, acknowledge })
            content.Children.Add(child);
        content.Children.Add(new TextBlock { Text = _strings[load ? "Models.External.LoadHint" : "Models.External.PlanningOnly"], TextWrapping = TextWrapping.Wrap });
        dialog = new()
        {
            XamlRoot = XamlRoot, Title = _strings["Models.External.Plan"], Content = content,
            PrimaryButtonText = _strings[load ? "Models.External.Load" : "Models.External.SavePlan"], CloseButtonText = _strings["Common.Cancel"]
        };
        // The first update fills the summary, bar and button state before the dialog opens.
        Update(false);
        // A cancelled dialog or a failed last update returns null.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || plan is null) return null;
        ct.ThrowIfCancellationRequested();
        // The saved device is "auto" when the Automatic entry is selected, otherwise the plan's
        // device id, together with the plan's context.
        ExternalStore.SetExecution(source.Id, new ExternalExecutionPreferences(
            automaticAllowed && deviceBox.SelectedIndex == 0 ? "auto" : plan.DeviceId,
            plan.ContextTokens));
        // The approval carries the plan, the device's display name, and whether the unknown fit
        // was acknowledged.
        approved?.Invoke(new ExternalMemoryApproval(plan,
            devices.Single(device => device.Id == plan.DeviceId).Name,
            acknowledge.IsChecked == true));
        // Progress messages append the file name when the progress JSON has a "file" property;
        // planning only returns null.
        return load
            ? await service.LoadAsync(source, plan, acknowledge.IsChecked == true, p =>
                progress?.Invoke(_strings["Models.External.Loading"] +
                    (p.TryGetProperty("file", out JsonElement f) ? "\n" + f.GetString() : "")), ct, ownerTag)
            : null;
    }
}
