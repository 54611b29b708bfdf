/*
 * Shows a modal memory-planning dialog for one external model, letting the user pick a device and
 * a context length or cache budget, and optionally loading the model. ShowAsync first checks the
 * source, probes system RAM and NVML, and when loading asks the external service for its devices,
 * then picks a GpuFix case. Every control change goes through Calculate, which rebuilds an
 * InferenceMemoryPlan and redraws the summary, bar and legend. BuildGpuCard adds an inline card
 * that can install a GPU runtime or switch inference profile; it reaches the dialog's state only
 * through the reread, invalidate and setWorking callbacks. On primary close with a plan, the
 * execution preferences are saved, the approval callback runs and, when loading, the load reply is
 * returned.
 */
using System.Text.Json;
using TORBETEC.App.Services;
using TORBETEC.Bootstrap.Gpu;
using TORBETEC.Bootstrap.Provisioning;
using TORBETEC.Core;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using TORBETEC.Engine.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
namespace TORBETEC.App.Views;

/// <summary>
/// deviceTarget limits which devices are offered and decides whether an "Automatic" entry appears
/// at combo index 0.
/// </summary>
internal sealed class ExternalMemoryDialog(
    XamlRoot root,
    StringCatalogue strings,
    ExternalModelLink source,
    ExternalDeviceTarget deviceTarget = ExternalDeviceTarget.Automatic)
{
    private StringCatalogue _strings => strings;
    private XamlRoot XamlRoot => root;
    /// <summary>
    /// A new store is built from the container's AppPaths on each access; it is read only once,
    /// after the dialog closes.
    /// </summary>
    private ExternalLinkStore ExternalStore =>
        new(App.Services.GetRequiredService<AppPaths>());

    /// <summary>
    /// Null becomes the localised "unknown" text; any other count is formatted as gibibytes in the
    /// catalogue's language.
    /// </summary>
    private string MemorySize(long? bytes)
    {
        if (bytes is null) return _strings["Models.External.MemoryUnknown"];
        return InferenceMemoryFormat.Gibibytes(bytes.Value, _strings.Language);
    }

    /// <summary>
    /// Returns null when the user cancels, when no valid plan exists, or when load is false;
    /// otherwise returns the external load reply. An unsupported architecture or a source that no
    /// longer matches its inspection throws InvalidDataException before any UI appears.
    /// </summary>
    public async Task<JsonElement?> ShowAsync(bool load, Action<string>? progress,
        CancellationToken ct, string? ownerTag = null,
        Action<ExternalMemoryApproval>? approved = null)
    {
        if (!source.SupportedArchitecture)
            throw new InvalidDataException(_strings["Models.External.Unsupported"]);
        // The match check runs off the UI thread, and the same token cancels both the check and
        // the task.
        var unchanged = await Task.Run(
            () => ExternalModelInspector.Matches(source, ct), ct);
        if (!unchanged)
            throw new InvalidDataException(_strings["Models.External.SourceChanged"]);

        // The three probes run together on one background task; their results only seed the device
        // list, which a load replaces with the engine's own list.
        var (memory, gpuProbe, telemetry) = await Task.Run(() =>
            (SystemMemoryProbe.Read(), NvmlProbe.Probe(),
             NvmlProbe.ReadTelemetry(null)), ct);
        // The CPU entry is always first and carries total and available system memory.
        var availableDevices = new List<InferenceDevice>
        {
            new("cpu", "CPU", false, false, memory.Total, memory.Available)
        };
        // A GPU is added only when NVML sees exactly one device and telemetry has a non-empty
        // UUID. Free VRAM is total minus used, so 8 GiB total and 2 GiB used gives 6 GiB; it is
        // null when either figure is missing.
        if (gpuProbe.Devices.Count == 1 &&
            telemetry?.Uuid is { Length: > 0 } uuid)
        {
            availableDevices.Add(new(
                uuid, telemetry.Name, true, gpuProbe.Devices[0].SupportsBfloat16,
                telemetry.Total, telemetry.Total is { } total && telemetry.Used is { } used
                    ? total - used : null));
        }
        var externalService = App.Services.GetRequiredService<ExternalModelService>();
        var engine = App.Services.GetRequiredService<EngineService>();
        // NVML observes CUDA devices; a usable engine has a compatible CUDA
        // Torch build even when the display uses another adapter.
        bool gpuAdapterPresent = gpuProbe.Devices.Count > 0;
        // Planning without a load assumes a backend; a load replaces both the flag and the device
        // list with the engine's reply.
        var backend = true;
        if (load)
        {
            var reply = await externalService.DeviceReplyAsync(ct);
            backend = reply.BackendAvailable;
            availableDevices = reply.Devices.ToList();
        }
        // Trace: loading, backend up, target not CPU, NVML sees a GPU, but the engine lists none.
        // A CPU inference profile gives Switch when the adapter is ready, else Install; a GPU
        // profile gives NoCuda. Loading with no backend, a GPU profile and a training Python gives
        // Install. Every other case gives None.
        var fix = load && backend && deviceTarget != ExternalDeviceTarget.Cpu &&
            gpuAdapterPresent && !availableDevices.Any(device => device.IsGpu)
                ? engine.UsesCpuInferenceProfile
                    ? engine.GpuAdapterReady() ? GpuFix.Switch : GpuFix.Install
                    : GpuFix.NoCuda
                : load && !backend && !engine.UsesCpuInferenceProfile && engine.TrainingPython() != null
                    ? GpuFix.Install
                    : GpuFix.None;
        // With no backend and nothing the card could offer, no plan is possible, so the dialog is
        // never shown.
        if (!backend && fix == GpuFix.None)
            throw new InvalidOperationException(_strings["External.Error.AdapterUnavailable"]);
        var automaticAllowed = deviceTarget == ExternalDeviceTarget.Automatic;

        var devices = new List<InferenceDevice>();
        long? availableRam = null;

        // RefreshDevices and the later callbacks reassign the captured devices, availableRam and
        // backend, so every closure sees the latest lists.
        void RefreshDevices()
        {
            // Without a backend nothing is offered. availableRam is taken from the first non-GPU
            // entry of the unfiltered list, so a GPU-only target still plans against CPU RAM.
            devices = !backend
                ? []
                : deviceTarget switch
                {
                    ExternalDeviceTarget.Cpu => availableDevices.Where(device => !device.IsGpu).ToList(),
                    ExternalDeviceTarget.Gpu => availableDevices.Where(device => device.IsGpu).ToList(),
                    _ => availableDevices,
                };
            availableRam = availableDevices.FirstOrDefault(device => !device.IsGpu)?.AvailableBytes;
        }

        RefreshDevices();
        // An empty list is fatal only when no Install or Switch step could add devices; the
        // message is chosen by target.
        if (devices.Count == 0 && fix is GpuFix.None or GpuFix.NoCuda)
            throw new InvalidOperationException(deviceTarget switch
            {
                ExternalDeviceTarget.Gpu when fix == GpuFix.NoCuda => _strings["Models.External.GpuHiddenNoCuda"],
                ExternalDeviceTarget.Gpu => _strings["External.Trial.NoGpu"],
                _ => _strings["External.Trial.NoCpu"]
            });
        // The context limit comes from the model's max_position_embeddings; GetProperty throws
        // when that key is absent.
        var limit = source.Configuration.GetProperty("max_position_embeddings").GetInt32();

        var deviceBox = new ComboBox { Header = _strings["Models.External.Device"],
                                       HorizontalAlignment = HorizontalAlignment.Stretch };
        // After a reread, preferGpu selects the new GPU. Trace: Automatic allowed, devices [CPU,
        // GPU], preferGpu gives FindIndex 1 and SelectedIndex 2. With no match the index is 0,
        // which is "Automatic" when allowed, else the first device.
        void RefreshDeviceItems(bool preferGpu)
        {
            deviceBox.Items.Clear();
            if (automaticAllowed && devices.Count > 0)
                deviceBox.Items.Add(_strings["Models.External.Automatic"]);
            foreach (var device in devices)
                deviceBox.Items.Add(device.Name);
            var index = preferGpu
                ? devices.FindIndex(d => d.IsGpu)
                : devices.FindIndex(d => d.Id == source.Execution.DeviceId);
            deviceBox.SelectedIndex = devices.Count == 0
                ? -1
                : (index < 0 ? 0 : index + (automaticAllowed ? 1 : 0));
            // The box is disabled when there is no real choice: no devices, or one device with no
            // Automatic entry.
            deviceBox.IsEnabled = devices.Count > 0 && (automaticAllowed || devices.Count > 1);
        }
        RefreshDeviceItems(false);
        // The saved context is clamped into [2, limit], so a saved 8192 with a limit of 4096 shows
        // 4096.
        var tokens = new NumberBox { Header = _strings["Models.External.Context"],
                                     Minimum = 2, Maximum = limit,
                                     Value = Math.Clamp(source.Execution.ContextTokens, 2, limit),
                                     SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        // The budget is shown in GiB with no maximum; Calculate writes it back from each plan.
        var budget = new NumberBox { Header = _strings["Models.External.CacheBudget"],
                                     Minimum = 0, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        NumberBoxFormatting.UseCompactDecimal(budget, 6);
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        var bar = new Grid { Height = 20, HorizontalAlignment = HorizontalAlignment.Stretch };
        var legend = new HorizontalFlowPanel();
        var warning = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var acknowledge = new CheckBox { Content = _strings["Models.External.AcceptUnknown"] };
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(deviceBox);
        var fixCard = new StackPanel { Spacing = 8 };
        // The card is added only when some fix applies; BuildGpuCard fills it later.
        if (fix != GpuFix.None) content.Children.Add(fixCard);
        if (!automaticAllowed)
        {
            content.Children.Add(new TextBlock
            {
                Text = _strings[deviceTarget == ExternalDeviceTarget.Cpu
                    ? "External.Trial.CpuLocked" : "External.Trial.GpuLocked"],
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush")
            });
        }
        foreach (var element in new FrameworkElement[] { tokens, budget, summary, bar, legend, warning, acknowledge })
            content.Children.Add(element);
        content.Children.Add(new TextBlock { Text = _strings[load ? "Models.External.LoadHint" : "Models.External.PlanningOnly"],
                                             TextWrapping = TextWrapping.Wrap });
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = _strings["Models.External.Plan"],
                                         Content = content,
                                         PrimaryButtonText = _strings[load ? "Models.External.Load" : "Models.External.SavePlan"],
                                         CloseButtonText = _strings["Common.Cancel"] };
        // plan holds the last valid plan; while it is null the primary button stays off and the
        // dialog returns null.
        InferenceMemoryPlan? plan = null;
        // Calculate writes tokens.Value and budget.Value, which raise ValueChanged again; updating
        // makes those nested calls return at once instead of recursing.
        var updating = false;
        var working = false;
        void Calculate(bool fromBudget)
        {
            if (updating) return;
            updating = true;
            try
            {
                // With no devices or no selection, all outputs are cleared and the primary button
                // is disabled.
                if (devices.Count == 0 || deviceBox.SelectedIndex < 0)
                {
                    plan = null;
                    summary.Text = "";
                    bar.Children.Clear();
                    legend.Children.Clear();
                    warning.Text = "";
                    acknowledge.Visibility = Visibility.Collapsed;
                    dialog.IsPrimaryButtonEnabled = false;
                    return;
                }
                // NumberBox supplies a floating value. Reject fractional text
                // before truncation so the visible public preference is exact.
                if (!double.IsFinite(tokens.Value) || tokens.Value != Math.Truncate(tokens.Value))
                    throw new ArgumentException(_strings["Models.External.InvalidTokens"]);
                // checked throws OverflowException above int range; the catch below shows it as
                // the warning.
                var contextTokens = checked((int)tokens.Value);
                // Automatic plans across all offered devices; otherwise the combo index minus the
                // Automatic offset selects one device.
                plan = automaticAllowed && deviceBox.SelectedIndex == 0
                    ? InferenceMemoryPlan.Automatic(source, devices, contextTokens, availableRam)
                    : InferenceMemoryPlan.Create(source,
                        devices[deviceBox.SelectedIndex - (automaticAllowed ? 1 : 0)],
                        contextTokens, availableRam);
                if (fromBudget)
                {
                    if (!double.IsFinite(budget.Value) || budget.Value < 0)
                        throw new ArgumentException(_strings["Models.External.InvalidTokens"]);
                    // GiB to bytes: 1.5 gives 1,610,612,736; the checked cast throws on overflow.
                    var budgetBytes = checked((long)(budget.Value * 1_073_741_824.0));
                    // The plan turns the byte budget into a token count capped at limit; fewer
                    // than 2 is rejected, matching the tokens box minimum.
                    contextTokens = plan.TokensForCacheBudget(budgetBytes, limit);
                    if (contextTokens < 2)
                        throw new ArgumentException(_strings["Models.External.InvalidTokens"]);
                    tokens.Value = contextTokens;
                    // The rebuilt plan uses the device the first plan chose, so an Automatic
                    // selection keeps that device for the derived context.
                    plan = InferenceMemoryPlan.Create(source,
                        devices.Single(d => d.Id == plan.DeviceId), contextTokens,
                        availableRam);
                }
                // The box is rewritten from the plan's real cache size; the ValueChanged this
                // raises is absorbed by the updating guard.
                budget.Value = plan.CacheBudgetBytes / 1_073_741_824.0;
                var device = devices.Single(d => d.Id == plan.DeviceId);
                // VRAM available appears only for a GPU and RAM peak only for the CPU; the other
                // lines always appear.
                summary.Text = $"{_strings["Models.External.Execution"]}: {device.Name} · {plan.Dtype}\n" +
                    $"{_strings[device.IsGpu ? "Models.External.VramRequired" : "Models.External.RamRequired"]}: {MemorySize(plan.DeviceBytes)}\n" +
                    (device.IsGpu ? $"{_strings["Models.External.VramAvailable"]}: {MemorySize(plan.AvailableDeviceBytes)}\n" : "") +
                    $"{_strings["Models.External.LoadingRam"]}: {MemorySize(plan.LoadingRamBytes)}\n" +
                    (!device.IsGpu ? $"{_strings["Models.External.RamPeak"]}: {MemorySize(plan.RequiredRamBytes)}\n" : "") +
                    $"{_strings["Models.External.AvailableRam"]}: {MemorySize(availableRam)}\n" +
                    $"{_strings["Models.External.PerToken"]}: {plan.CacheBytesPerToken:N0} B · {_strings["Models.External.Context"]}: {contextTokens:N0}";
                // Each segment holds a string-key suffix, a byte count and a theme brush key.
                var segments = new[]
                {
                    ("Weights", plan.WeightBytes, "ArticleqBrush"),
                    ("Cache", plan.CacheBudgetBytes, "ArticlevBrush"),
                    ("Workspace", plan.WorkspaceBytes, "ArticleconceptBrush"),
                    ("Safety", plan.SafetyBytes, "SystemFillColorCautionBrush")
                };
                bar.Children.Clear();
                bar.ColumnDefinitions.Clear();
                legend.Children.Clear();
                for (var index = 0; index < segments.Length; index++)
                {
                    // Star widths make columns proportional to bytes; a zero-byte segment gets
                    // weight 1 rather than 0.
                    bar.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(Math.Max(1, segments[index].Item2), GridUnitType.Star)
                    });
                    var rectangle = new Rectangle
                    {
                        Fill = ThemeSwatch.For(segments[index].Item3)
                    };
                    // One label serves as the tooltip, the automation name and the legend text.
                    var label = $"{_strings[$"Models.External.Memory.{segments[index].Item1}"]}: {MemorySize(segments[index].Item2)}";
                    ToolTipService.SetToolTip(rectangle, label);
                    AutomationProperties.SetName(rectangle, label);
                    Grid.SetColumn(rectangle, index);
                    bar.Children.Add(rectangle);
                    var box = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 0, 8, 0) };
                    box.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    box.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    box.Children.Add(new Rectangle { Width = 12, Height = 12, Fill = rectangle.Fill,
                        VerticalAlignment = VerticalAlignment.Center });
                    var text = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap };
                    Grid.SetColumn(text, 1);
                    box.Children.Add(text);
                    legend.Children.Add(box);
                }
                // Any Fit value other than the two named ones, "unknown" included, uses the
                // Unknown text.
                var fitKey = plan.Fit switch
                {
                    "estimated_fit" => "EstimatedFit",
                    "insufficient" => "Insufficient",
                    _ => "Unknown"
                };
                warning.Text = _strings[$"Models.External.Fit.{fitKey}"];
                // "insufficient" never enables the primary button; "unknown" enables it only after
                // the acknowledgement box is checked.
                acknowledge.Visibility = plan.Fit == "unknown"
                    ? Visibility.Visible : Visibility.Collapsed;
                dialog.IsPrimaryButtonEnabled = plan.Fit == "estimated_fit" ||
                    (plan.Fit == "unknown" && acknowledge.IsChecked == true);
            }
            catch (Exception exception)
            {
                // On any failure, the old bar and summary stay on screen, but the plan is cleared
                // so it cannot be approved.
                plan = null;
                warning.Text = exception.Message;
                dialog.IsPrimaryButtonEnabled = false;
            }
            finally
            {
                updating = false;
                // While the GPU card works, the button is forced off again, whatever the plan
                // decided.
                if (working) dialog.IsPrimaryButtonEnabled = false;
            }
        }
        // Every input recalculates; only budget edits take the budget-to-tokens path.
        deviceBox.SelectionChanged += (_, _) => Calculate(false);
        tokens.ValueChanged += (_, _) => Calculate(false);
        budget.ValueChanged += (_, _) => Calculate(true);
        acknowledge.Checked += (_, _) => Calculate(false);
        acknowledge.Unchecked += (_, _) => Calculate(false);
        // Closing is cancelled while setup runs, so the dialog cannot be dismissed during an
        // install or switch.
        dialog.Closing += (_, args) => { if (working) args.Cancel = true; };
        // Runs after the runtime changes: it asks DevicesAsync, marks the backend available,
        // rebuilds the list preferring a GPU and recalculates; the result says whether any GPU is
        // now listed.
        async Task<bool> RereadDevicesAsync()
        {
            var reply = await externalService.DevicesAsync(ct);
            backend = true;
            availableDevices = reply.Devices.ToList();
            RefreshDevices();
            RefreshDeviceItems(true);
            Calculate(false);
            return availableDevices.Any(device => device.IsGpu);
        }
        // After a failed reread the in-memory device state is discarded, so
        // the dialog does not keep offering the old device list.
        void InvalidateDevices()
        {
            // With empty lists the combo index becomes -1, so Calculate clears the outputs and
            // disables the primary button.
            availableDevices = [];
            devices = [];
            availableRam = null;
            RefreshDeviceItems(false);
            Calculate(false);
        }
        // Block both the button and dialog close while setup is running.
        void SetWorking(bool value)
        {
            working = value;
            // Turning work off recalculates, so the primary button follows the current plan again
            // instead of staying disabled.
            if (value) dialog.IsPrimaryButtonEnabled = false;
            else Calculate(false);
        }
        // The card is built before the first Calculate; its callbacks are the local functions
        // above and share their captured state.
        BuildGpuCard(fixCard, fix, dialog, ct, RereadDevicesAsync, InvalidateDevices, SetWorking);
        Calculate(false);
        // Cancel, or a primary click with no plan, returns null without saving anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || plan is null)
            return null;
        // Cancellation is checked before any preference is saved.
        ct.ThrowIfCancellationRequested();
        // "auto" is saved when the Automatic entry is chosen, otherwise the plan's concrete device
        // id, with the plan's context length.
        ExternalStore.SetExecution(
            source.Id,
            new ExternalExecutionPreferences(
                automaticAllowed && deviceBox.SelectedIndex == 0
                    ? "auto"
                    : plan.DeviceId,
                plan.ContextTokens));
        // The approval reports the plan, the chosen device's display name and whether the unknown
        // fit was acknowledged.
        approved?.Invoke(new ExternalMemoryApproval(
            plan,
            devices.Single(device => device.Id == plan.DeviceId).Name,
            acknowledge.IsChecked == true));
        // Each progress report is the "Loading" text plus, when the JSON carries a "file"
        // property, a new line and that value.
        return load
            ? await externalService.LoadAsync(
                source, plan, acknowledge.IsChecked == true,
                p => progress?.Invoke(_strings["Models.External.Loading"] +
                    (p.TryGetProperty("file", out var f) ? "\n" + f.GetString() : "")),
                ct, ownerTag)
            : null;
    }

    /// <summary>
    /// When Sizes gives no value, the "size unknown" text is returned; otherwise both byte counts
    /// are formatted into one line.
    /// </summary>
    internal static string SizeLine(StringCatalogue strings, string engineRoot)
    {
        if (GpuInferenceProvisioner.Sizes(engineRoot) is not { } sizes)
            return strings["Models.External.GpuInline.Install.SizeUnknown"];
        return strings.Format("Models.External.GpuInline.Install.Size",
            ExternalCatalogModel.Bytes(sizes.Item1), ExternalCatalogModel.Bytes(sizes.Item2));
    }

    /// <summary>
    /// None adds no card and NoCuda only an explanation; Install and Switch also add an action
    /// button.
    /// </summary>
    private enum GpuFix { None, NoCuda, Install, Switch }

    // The inline GPU card offers the GPU runtime install or profile switch
    // inside the dialog; once it finishes, the dialog rereads the devices.
    private void BuildGpuCard(StackPanel card, GpuFix fix, ContentDialog dialog, CancellationToken ct,
        Func<Task<bool>> reread, Action invalidate, Action<bool> setWorking)
    {
        // The first hint depends on the fix, and for Install also on whether the engine uses the
        // CPU inference profile.
        var engine = App.Services.GetRequiredService<EngineService>();
        var secondary = ThemeSwatch.For("TextFillColorSecondaryBrush");
        card.Children.Add(new TextBlock
        {
            Text = _strings[fix switch
            {
                GpuFix.NoCuda => "Models.External.GpuHiddenNoCuda",
                GpuFix.Switch => "Models.External.GpuInline.Switch.Hint",
                _ => engine.UsesCpuInferenceProfile
                    ? "Models.External.GpuInline.Install.CpuRuntime" : "Models.External.GpuInline.Install.NoAdapter"
            }],
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeSwatch.For("SystemFillColorCautionBrush")
        });
        // NoCuda stops after the hint, so that card has no button.
        if (fix is GpuFix.None or GpuFix.NoCuda) return;
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = secondary };
        var ring = new ProgressRing { IsActive = false, Width = 16, Height = 16,
                                      Visibility = Visibility.Collapsed };
        var action = new Button { Content = _strings[fix == GpuFix.Switch
            ? "Models.External.GpuInline.Switch.Button" : "Models.External.InstallGpu"] };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(action);
        row.Children.Add(ring);
        SetupPreview? preview = null;
        CheckBox? consent = null;
        // Only Install builds a preview; an IO, data or access error shows its message and returns
        // before the button row is added.
        if (fix == GpuFix.Install)
        {
            // An empty string is passed as the engine root when none is found.
            var directory = EngineLocator.FindEngineRoot() ?? "";
            try { preview = GpuInferenceProvisioner.Preview(App.Services.GetRequiredService<AppPaths>(), directory); }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                status.Text = exception.Message;
                card.Children.Add(status);
                return;
            }
            // The package version shows "?" when no transformers package is listed.
            var transformers = preview.Packages.FirstOrDefault(p => p.Name == "transformers");
            card.Children.Add(new TextBlock
            {
                Text = _strings.Format("Models.External.GpuInline.Install.What",
                    preview.Packages.Count, transformers?.Version ?? "?"),
                TextWrapping = TextWrapping.Wrap
            });
            card.Children.Add(new TextBlock
            {
                Text = SizeLine(_strings, directory), TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold
            });
            // The details list the hint, environment path, each package and version, two fixed
            // download sources, free disk space and the requirements hash.
            card.Children.Add(new Expander
            {
                Header = _strings["Models.External.GpuInline.Install.Details"],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
                    Foreground = secondary,
                    Text = _strings["Models.External.GpuSetupHint"] + "\n\n" + preview.EnvironmentPath + "\n\n" +
                        string.Join("\n", preview.Packages.Select(p => p.Name + " " + p.Version)) +
                        "\n\nhttps://pypi.org/simple\nhttps://github.com/astral-sh/uv/releases\n\n" +
                        _strings["Models.External.DiskAvailable"] + ": " +
                        MemorySize(preview.AvailableBytes) + "\nSHA-256: " + preview.RequirementsHash
                }
            });
            // Without space, a warning is shown and checking consent still leaves the button
            // disabled.
            bool space = GpuInferenceProvisioner.HasSpace(preview);
            if (!space)
            {
                card.Children.Add(new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = ThemeSwatch.For("SystemFillColorCriticalBrush"),
                    Text = _strings.Format("Models.Catalog.NoSpace", MemorySize(1024L * 1024 * 1024))
                });
            }
            consent = new CheckBox { Content = new TextBlock
                {Text = _strings["Models.External.GpuSetupConsent"], TextWrapping = TextWrapping.Wrap}};
            // The install button starts disabled and is enabled only by the consent box when space
            // allows.
            action.IsEnabled = false;
            consent.Checked += (_, _) => action.IsEnabled = space;
            consent.Unchecked += (_, _) => action.IsEnabled = false;
            card.Children.Add(consent);
        }
        card.Children.Add(row);
        card.Children.Add(status);
        // Installer lines can arrive off the UI thread, so they hop back
        // explicitly.
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        // runtimeChanged becomes true once the install or switch succeeds; from then on a click
        // only rereads the devices.
        var runtimeChanged = false;
        // cuda comes from the install manifest, or is taken as true after a profile switch.
        var cuda = false;
        // Lines are queued onto the UI thread with TryEnqueue; its result is ignored.
        void Progress(string line) =>
            dispatcher.TryEnqueue(() => status.Text = line);
        // A click disables the controls, shows the ring, blocks the dialog, runs the step, then
        // rereads the devices.
        action.Click += async (_, _) =>
        {
            action.IsEnabled = false;
            if (consent is not null) consent.IsEnabled = false;
            ring.IsActive = true;
            ring.Visibility = Visibility.Visible;
            // The status text matches the step about to run: reread, switch or install.
            status.Text = _strings[runtimeChanged ? "Models.External.GpuInline.Rereading"
                : fix == GpuFix.Switch ? "Models.External.GpuInline.Switching"
                : "Models.External.GpuInline.Installing"];
            setWorking(true);
            try
            {
                if (runtimeChanged)
                {
                    // The runtime already changed; only the devices are reread.
                }
                else if (fix == GpuFix.Install)
                {
                    // The hash from the preview is passed on; preview is set on this path because
                    // the Install card returns early when the preview fails.
                    var manifest = await engine.SetupGpuInferenceAsync(
                        preview!.RequirementsHash, Progress, ct);
                    cuda = manifest.CudaAvailable;
                }
                else
                {
                    await engine.SelectInferenceProfileAsync(false, ct);
                    cuda = true;
                }
                // This is set before the reread, so a reread failure is routed to the reread-only
                // retry below.
                runtimeChanged = true;
                var ready = await reread();
                // Working is cleared before the card is replaced; clearing the card removes the
                // button, so it cannot be clicked again.
                setWorking(false);
                card.Children.Clear();
                card.Children.Add(new TextBlock
                {
                    Text = _strings[ready && cuda
                        ? "Models.External.GpuInline.Done" : "Models.External.GpuReadyNoCuda"],
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = ThemeSwatch.For(ready && cuda
                        ? "SystemFillColorSuccessBrush" : "SystemFillColorCautionBrush")
                });
            }
            catch (Exception exception)
            {
                // A cancellation shows no error text.
                var cancelled = exception is OperationCanceledException;
                var message = cancelled ? "" : exception.Message;
                if (runtimeChanged)
                {
                    // The runtime already changed; a retry only rereads the
                    // devices.
                    invalidate();
                    // Device state is cleared first, then work ends and the button is relabelled
                    // as a reread.
                    setWorking(false);
                    status.Text = _strings["Models.External.GpuInline.RereadFailed"] +
                        (message.Length > 0 ? "\n" + message : "");
                    action.Content = _strings["Models.External.GpuInline.Reread"];
                    action.IsEnabled = true;
                    return;
                }
                // Before any runtime change, the button is re-enabled when there is no consent box
                // or it is still checked.
                setWorking(false);
                status.Text = message;
                action.IsEnabled = consent is null || consent.IsChecked != false;
                if (consent is not null) consent.IsEnabled = true;
            }
            finally
            {
                // The ring is hidden on every path, including the early return from the catch.
                ring.IsActive = false;
                ring.Visibility = Visibility.Collapsed;
            }
        };
    }
}
