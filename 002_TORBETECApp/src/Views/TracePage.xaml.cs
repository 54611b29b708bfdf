/*
 * Records one forward pass of a chosen checkpoint through TraceService and lays it out as a series
 * of stations: tokens, embedding, layers with a fingerprint grid, the raw prediction, and the
 * filtered selection. The constructor binds the lists, the busy guard and the saved draft.
 * OnLoaded picks and lists checkpoints, and OnRecord stores the new snapshot, resets the position,
 * block and head, and refills the pickers before ShowStationAsync chooses which panel to draw.
 * Every detail method reads the shared _snapshot, _position, _layer, _head, _signal and _scaling,
 * and sends the snapshot's id with each engine request. Release, keep and drop buttons depend on
 * whether this page's snapshot is still the one the service holds as Current or Baseline.
 */
using System.Collections.ObjectModel;

using TORBETEC.App.Localisation;
using TORBETEC.App.Services;

using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Sampling;
using TORBETEC.Core.Trace;
using TORBETEC.Core.Ui;

using TORBETEC.Engine.Client;

using Microsoft.Extensions.DependencyInjection;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace TORBETEC.App.Views;

/// <summary>
/// Trace lays one checkpoint's forward pass out station by station, from the
/// text going in to the word the model would write next.
///
/// The instrument is drawn from whatever the engine currently holds. The page
/// is kept alive across navigations, so the engine keeps holding a recording
/// until it is released.
/// </summary>
public sealed partial class TracePage : Page
{
	/// <summary>
	/// Evaluated on every use, so each lookup goes to whatever catalogue LanguageService holds at
	/// that moment.
	/// </summary>
	private StringCatalogue _strings => LanguageService.Current.Strings;
	private readonly TraceService _trace;
	private readonly EngineService _engine;
	/// <summary>
	/// Built in the constructor over every input control, with the owner tag "trace" and
	/// UpdateRecordButton handed to it.
	/// </summary>
	private readonly BusyGuard _busy;
	private readonly PageDraftBinding _draft;
	/// <summary>
	/// Each list below is bound once as an ItemsSource, so clearing or refilling the collection is
	/// all it takes to redraw that list.
	/// </summary>
	private readonly ObservableCollection<CheckpointRow> _checkpoints = [];
	private readonly ObservableCollection<StationRow> _stations = [];
	/// <summary>
	/// Shared by PositionBox and LayerPositionBox, so the two pickers always offer the same tokens.
	/// </summary>
	private readonly ObservableCollection<PositionRow> _positions = [];
	private readonly ObservableCollection<LayerRow> _layers = [];
	private readonly ObservableCollection<AttentionRow> _attention = [];
	private readonly ObservableCollection<CandidateRow> _candidates = [];

	/// <summary>
	/// The checkpoint directory to reselect after the next listing; null means none is wanted and
	/// the first checkpoint is taken.
	/// </summary>
	private string? _draftCheckpointDirectory;
	/// <summary>
	/// The recording this page drew. It can stop matching _trace.Current, which is why the buttons
	/// compare SnapshotId rather than just testing for null.
	/// </summary>
	private TraceSnapshot? _snapshot;

	/// <summary>
	/// The token under inspection; starts at the last one, the token the model
	/// is choosing between. One index serves the embedding, the prediction, and
	/// the layer's block output.
	/// </summary>
	private int _position;
	/// <summary>
	/// Zero-based block index shared by LayerBox, LayerList and the fingerprint cell selection.
	/// </summary>
	private int _layer;
	/// <summary>
	/// Attention head index; only ShowAttentionAsync reads it.
	/// </summary>
	private int _head;

	/// <summary>
	/// The fingerprint's current dimension. Settled from the saved draft, which
	/// restores these with the other controls when the page loads.
	/// </summary>
	private TraceSignalKind _signal;

	/// <summary>
	/// Follows ScalingBox: index 1 is PerLayer and any other index is WholeGrid.
	/// </summary>
	private TraceScaling _scaling;
	/// <summary>
	/// False while the constructor fills the controls, so handlers fired by that setup return
	/// early. It becomes true just before the draft is restored, so restored values do reach the
	/// handlers.
	/// </summary>
	private bool _ready;
	/// <summary>
	/// Counter stamped on each prediction request, so a reply that comes back after a newer request
	/// has started is thrown away.
	/// </summary>
	private int _predictionRequest;

	public TracePage()
	{
		InitializeComponent();
		// The page stays cached across navigations; the Unloaded handler below checks this before
		// unsubscribing.
		PageSession.Keep(this);
		_trace = App.Services.GetRequiredService<TraceService>();
		_engine = App.Services.GetRequiredService<EngineService>();
		_busy = new BusyGuard(_engine, "trace", UpdateRecordButton).Watch(
			CheckpointBox, RefreshButton, TextBox, RecordButton, ReleaseButton,
			StationList, SignalBox, ScalingBox, KeepButton, DropBaselineButton, PositionBox,
			LayerPositionBox, LayerBox, HeadBox, TemperatureSlider, TopKBox);
		_engine.BusyChanged += OnBusyChanged;
		// A kept page stays subscribed, so it still hears busy changes while it sits in the cache.
		Unloaded += (_, _) => { if (!PageSession.IsKept(this)) _engine.BusyChanged -= OnBusyChanged; };

		CheckpointBox.ItemsSource = _checkpoints;
		StationList.ItemsSource = _stations;
		PositionBox.ItemsSource = _positions;
		// Both position pickers read one collection, so an index means the same token in either.
		LayerPositionBox.ItemsSource = _positions;
		LayerList.ItemsSource = _layers;
		AttentionList.ItemsSource = _attention;
		CandidateList.ItemsSource = _candidates;

		// Built here rather than in XAML: the whole point is that the order is one
		// place in the core (TraceStation.All).
		foreach (TraceStation station in TraceStation.All)
			_stations.Add(new StationRow(station, _stations.Count + 1,
				_strings[StationKey(station.Id, "Title")]));

		SignalBox.ItemsSource = TraceSignal.All.Select(signal => new SignalRow(signal)).ToList();
		// These settings happen while _ready is false, so OnFingerprintOptionChanged ignores them.
		SignalBox.SelectedIndex = 0;
		ScalingBox.SelectedIndex = 0;

		Loaded += OnLoaded;
		// Another page's run can finish while this one is sitting in the cache: the
		// engine ends it from this page's own context, so this page's busy guard
		// does not hear about it, and nothing would re-enable its buttons until it
		// was next drawn.
		Loaded += (_, _) => ApplyBusy();
		// Has to be set before Restore below, so the restored SignalBox and ScalingBox choices
		// update _signal and _scaling through their handlers.
		_ready = true;
		// Saves the listed controls and one extra value, the selected checkpoint's directory,
		// under "trace". The callback reads that directory back when the draft is restored.
		_draft = App.Services.GetRequiredService<DraftRecoveryService>().Bind(
			"trace",
			[TextBox, SignalBox, ScalingBox, TemperatureSlider, TopKBox],
			() => new Dictionary<string, string>
			{
				["checkpoint_dir"] = (CheckpointBox.SelectedItem as CheckpointRow)?.Checkpoint.Directory ?? "",
			},
			extras =>
			{
				string? directory = extras.GetValueOrDefault("checkpoint_dir");
				// An empty string is what gets saved when nothing is selected, so it is turned
				// back into null here.
				_draftCheckpointDirectory = string.IsNullOrEmpty(directory) ? null : directory;
			});
		_draft.Restore();
	}

	private void OnOpenExplorer(object sender, RoutedEventArgs e) =>
		App.Services.GetRequiredService<ExplorerWindowService>().Open(null);

	private async void OnLoaded(object sender, RoutedEventArgs e)
	{
		// A checkpoint handed over by another page wins over the current choice,
		// which in turn wins over the one remembered in the draft.
		_draftCheckpointDirectory =
			App.Services.GetRequiredService<NavigationService>().TakeCheckpointRequest("trace")?.Directory
			?? (CheckpointBox.SelectedItem as CheckpointRow)?.Checkpoint.Directory
			?? _draftCheckpointDirectory;
		// With no station chosen yet, the first one is selected.
		if (StationList.SelectedIndex < 0)
			StationList.SelectedIndex = 0;
		// A page drawn back from the cache while its own run is still going: the
		// checkpoint list is untouched, and listing would race the run.
		ApplyBusy();
		// Listing is skipped while a run is in progress.
		if (!_busy.IsBusy)
			await RefreshCheckpointsAsync();
	}

	private async void OnRefresh(object sender, RoutedEventArgs e) =>
		await RefreshCheckpointsAsync();

	/// <summary>
	/// Rebuilds the checkpoint rows from the engine. It reselects the one whose directory matches
	/// _draftCheckpointDirectory, ignoring case, or falls back to the first. Setting SelectedItem
	/// fires OnCheckpointSelected, which schedules a draft save.
	/// </summary>
	private async Task RefreshCheckpointsAsync()
	{
		try
		{
			IReadOnlyList<CheckpointInfo> found = await _trace.ListCheckpointsAsync();
			_checkpoints.Clear();
			foreach (CheckpointInfo checkpoint in found)
				_checkpoints.Add(new CheckpointRow(checkpoint));

			if (_checkpoints.Count > 0)
			{
				CheckpointRow? match = _checkpoints.FirstOrDefault(row => string.Equals(
					row.Checkpoint.Directory, _draftCheckpointDirectory, StringComparison.OrdinalIgnoreCase));
				CheckpointBox.SelectedItem = match ?? _checkpoints[0];
			}
			else
				EmptyText.Text = _strings["Trace.EmptyDetail"];
		}
		catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException)
		{
			Notify(InfoBarSeverity.Error, "Could not list the checkpoints", Describe(exception));
		}
		// Runs after both success and a caught failure, so the buttons always reflect the list as
		// it ends up.
		UpdateRecordButton();
	}

	private void OnCheckpointSelected(object sender, SelectionChangedEventArgs e)
	{
		_draft.Schedule();
		UpdateRecordButton();
	}

	private void OnTextChanged(object sender, TextChangedEventArgs e)
	{
		if (_ready)
			UpdateRecordButton();
	}

	/// <summary>
	/// Turns every input back on, then gates the four action buttons. Record needs a selected
	/// checkpoint. Release and Keep need this page's snapshot to still be the service's Current.
	/// Keep is also refused when that snapshot is already the Baseline, and Drop needs any baseline
	/// at all.
	/// </summary>
	private void UpdateRecordButton()
	{
		CheckpointBox.IsEnabled = true;
		RefreshButton.IsEnabled = true;
		TextBox.IsEnabled = true;
		StationList.IsEnabled = true;
		SignalBox.IsEnabled = true;
		ScalingBox.IsEnabled = true;
		PositionBox.IsEnabled = true;
		LayerPositionBox.IsEnabled = true;
		LayerBox.IsEnabled = true;
		HeadBox.IsEnabled = true;
		TemperatureSlider.IsEnabled = true;
		TopKBox.IsEnabled = true;
		RecordButton.IsEnabled = CheckpointBox.SelectedItem is CheckpointRow;
		ReleaseButton.IsEnabled = _snapshot != null && _trace.Current?.SnapshotId == _snapshot.SnapshotId;
		KeepButton.IsEnabled = _snapshot != null && _trace.Current?.SnapshotId == _snapshot.SnapshotId
			&& _trace.Baseline?.SnapshotId != _snapshot.SnapshotId;
		DropBaselineButton.IsEnabled = _trace.Baseline != null;
	}

	private void OnBusyChanged(object? sender, EngineJob job) =>
		ApplyBusy();

	private void ApplyBusy()
	{
		// The waiting notice opens only while another owner holds the engine, and shows the
		// guard's text.
		Waiting.Message = _busy.ElsewhereNotice() ?? string.Empty;
		Waiting.IsOpen = _busy.IsElsewhere;
		_busy.Refresh();
		// Whether the shared one is this page's own job, or the other page's while
		// this one is kept and being revisited from the cache.
		TraceStatus.Show(StatusPillState.For(
			_engine.Status.State == EngineState.Ready, _engine.CurrentJob?.OwnerTag,
			"trace", null));
	}

	private async void OnRecord(object sender, RoutedEventArgs e)
	{
		// Nothing to record without a selected checkpoint row.
		if (CheckpointBox.SelectedItem is not CheckpointRow row)
			return;

		RecordButton.IsEnabled = false;
		Busy.IsActive = true;
		Notice.IsOpen = false;
		try
		{
			_snapshot = await _trace.RecordAsync(row.Checkpoint, TextBox.Text);
			// A null result leaves the page as it was; the finally block still restores the busy
			// indicator and buttons.
			if (_snapshot == null)
				return;

			// Starts on the last token: with 7 tokens the position is 6, and with 0 tokens it is
			// clamped to 0.
			_position = Math.Max(0, _snapshot.TokenCount - 1);
			// Block and head go back to 0 because the new recording may have fewer of either.
			_layer = 0;
			_head = 0;

			// The fields are set before the pickers are filled. The SelectedIndex changes this
			// causes then equal the fields, and their handlers return without redrawing.
			FillPositions(_snapshot);
			FillLayerChoices(_snapshot);
			FillHeadChoices(_snapshot);

			SnapshotText.Text = _snapshot.Summary + _strings.Format("Trace.Held", _snapshot.HeldLabel);
			EmptyText.Visibility = Visibility.Collapsed;
			ApplyBusy();

			if (_snapshot.Truncated)
				Notify(InfoBarSeverity.Informational,
					_strings["Trace.TruncatedTitle"], _strings["Trace.TruncatedBody"]);

			// Draws whichever station is selected, now with the new snapshot.
			await ShowStationAsync();
		}
		catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException)
		{
			Notify(InfoBarSeverity.Error, "Could not record a pass", Describe(exception));
		}
		finally
		{
			Busy.IsActive = false;
			UpdateRecordButton();
		}
	}

	private async void OnRelease(object sender, RoutedEventArgs e)
	{
		// Only the recording this page holds as Current can be freed from here.
		if (_snapshot?.SnapshotId != _trace.Current?.SnapshotId)
			return;
		try { await _trace.ReleaseAsync(); }
		catch (Exception exception) when (exception is EngineCallException or EngineGoneException)
		{ Notify(InfoBarSeverity.Warning, "Could not free the recording", Describe(exception)); }

		// The page is cleared even when freeing failed; that failure only raises a warning.
		_snapshot = null;
		_positions.Clear();
		_layers.Clear();
		_attention.Clear();
		_candidates.Clear();
		TokenStrip.ItemsSource = null;
		PrimaryHeader.ItemsSource = null;
		PrimaryRows.ItemsSource = null;
		BaselineHeader.ItemsSource = null;
		BaselineRows.ItemsSource = null;
		BaselineGrid.Visibility = Visibility.Collapsed;
		ApplyBusy();
		EmbeddingVectors.Children.Clear();
		LayerVectors.Children.Clear();
		SnapshotText.Text = string.Empty;
		EmptyText.Visibility = Visibility.Visible;
		EmptyText.Text = _strings["Trace.Released"];
		HideStationPanels();
	}

	/// <summary>
	/// One row per token. The chosen index is applied to both pickers only when at least one token
	/// exists.
	/// </summary>
	private void FillPositions(TraceSnapshot snapshot)
	{
		_positions.Clear();
		foreach (TraceToken token in snapshot.Tokens)
			_positions.Add(new PositionRow(token));
		if (_positions.Count > 0)
		{
			PositionBox.SelectedIndex = _position;
			LayerPositionBox.SelectedIndex = _position;
		}
	}

	private void FillLayerChoices(TraceSnapshot snapshot)
	{
		LayerBox.Items.Clear();
		for (int layer = 0; layer < snapshot.LayerCount; layer++)
			LayerBox.Items.Add(_strings.Format("Trace.Block", layer));
		if (snapshot.LayerCount > 0)
			LayerBox.SelectedIndex = 0;
	}

	private void FillHeadChoices(TraceSnapshot snapshot)
	{
		HeadBox.Items.Clear();
		// At least one head entry is listed even when NHead is 0, so SelectedIndex 0 below is
		// always valid.
		for (int head = 0; head < Math.Max(1, snapshot.NHead); head++)
			HeadBox.Items.Add(_strings.Format("Trace.Head", head));
		HeadBox.SelectedIndex = 0;
	}

	// --- stations ------------------------------------------------------------

	private async void OnStationSelected(object sender, SelectionChangedEventArgs e)
	{
		if (StationList.SelectedItem is not StationRow selected)
			return;
		// The three explanatory texts come from the catalogue by the station's id, so every
		// station needs See, Happens and Try strings.
		StationTitle.Text = selected.Title;
		StationSee.Text = _strings[StationKey(selected.Station.Id, "See")];
		StationHappens.Text = _strings[StationKey(selected.Station.Id, "Happens")];
		StationTry.Text = _strings[StationKey(selected.Station.Id, "Try")];
		await ShowStationAsync();
	}

	/// <summary>
	/// en-GB's reserved form: <c>Trace.Station.Token.Title</c>, built from the
	/// station's id so a new station needs no change here.
	/// </summary>
	private static string StationKey(string id, string field) =>
		$"Trace.Station.{char.ToUpperInvariant(id[0])}{id[1..]}.{field}";

	/// <summary>en-GB's reserved form, <c>Trace.Fingerprint.Signal.Value.Meaning</c>,
	/// built from the dimension's name for the same reason.</summary>
	private static string SignalKey(TraceSignalKind kind, string field) =>
		$"Trace.Fingerprint.Signal.{kind}{field}";

	/// <summary>The scale in force, in plain words: what "fuller" is measured against.</summary>
	private string ScaleLabelText(TraceFingerprint fingerprint)
	{
		// Only whole-grid scaling states a peak, to at most three decimals with the signal's unit;
		// per-layer scaling uses a fixed label.
		if (fingerprint.Scaling != TraceScaling.WholeGrid)
			return _strings["Trace.Fingerprint.ScalePerLabel"];
		return _strings.Format("Trace.Fingerprint.ScaleWholeLabel",
			fingerprint.Peak.ToString("0.###"),
			_strings[SignalKey(fingerprint.Kind, "Unit")]);
	}

	/// <summary>
	/// Falls back to "tokens" when no station row is selected.
	/// </summary>
	private string SelectedStation =>
		(StationList.SelectedItem as StationRow)?.Station.Id ?? "tokens";

	private void HideStationPanels()
	{
		TokensPanel.Visibility = Visibility.Collapsed;
		EmbeddingPanel.Visibility = Visibility.Collapsed;
		FingerprintPanel.Visibility = Visibility.Collapsed;
		LayersPanel.Visibility = Visibility.Collapsed;
		PredictionPanel.Visibility = Visibility.Collapsed;
	}

	/// <summary>
	/// Hides every panel, then shows only the selected station's. An id that matches no case leaves
	/// them all hidden, and so does having no snapshot.
	/// </summary>
	private async Task ShowStationAsync()
	{
		HideStationPanels();
		if (_snapshot == null)
			return;

		switch (SelectedStation)
		{
			case "tokens":
				ShowTokens(_snapshot);
				break;
			case "embedding":
				EmbeddingPanel.Visibility = Visibility.Visible;
				await ShowEmbeddingAsync();
				break;
			case "layers":
				// The fingerprint and the per-block detail share one station.
				FingerprintPanel.Visibility = Visibility.Visible;
				LayersPanel.Visibility = Visibility.Visible;
				ShowFingerprint();
				ShowLayerOverview(_snapshot);
				await ShowLayerAsync();
				break;
			case "prediction":
				PredictionPanel.Visibility = Visibility.Visible;
				SamplingControls.Visibility = Visibility.Collapsed;
				await ShowPredictionAsync(unfiltered: true);
				break;
			case "selection":
				PredictionPanel.Visibility = Visibility.Visible;
				SamplingControls.Visibility = Visibility.Visible;
				await ShowPredictionAsync(unfiltered: false);
				break;
		}
	}

	// --- tokens ----------------------------------------------------------------

	private void ShowTokens(TraceSnapshot snapshot)
	{
		TokensPanel.Visibility = Visibility.Visible;
		TokenStrip.ItemsSource = snapshot.Tokens;
		// Characters per token: 20 characters over 5 tokens is 4, shown as "4". Zero tokens gives
		// 0 instead of dividing by zero.
		double charactersPerToken = snapshot.TokenCount > 0 ? (double)snapshot.Text.Length / snapshot.TokenCount : 0;
		TokensText.Text = _strings.Format("Trace.TokensSummary",
			snapshot.TokenCount, snapshot.Text.Length, charactersPerToken.ToString("0.#"));
	}

	// --- embedding ---------------------------------------------------------------

	private async Task ShowEmbeddingAsync()
	{
		EmbeddingVectors.Children.Clear();
		try
		{
			// Captured before the await, so the id sent is the id of the recording on screen when
			// the call began.
			TraceSnapshot? snapshot = _snapshot;
			if (snapshot == null)
				return;
			TraceTokenDetail? detail = await _trace.TokenAsync(_position, snapshot.SnapshotId);
			if (detail == null)
				return;

			EmbeddingSummary.Text = _strings.Format(
				"Trace.EmbeddingSummary", detail.TokenId, detail.Position, detail.TokenEmbedding?.Dimensions ?? 0);
			AddVector(EmbeddingVectors, _strings["Trace.Vector.WhichToken"], detail.TokenEmbedding);
			AddVector(EmbeddingVectors, _strings["Trace.Vector.WhereItSits"], detail.PositionEmbedding);
			AddVector(EmbeddingVectors, _strings["Trace.Vector.Combined"], detail.Combined);
		}
		catch (Exception exception) when (exception is EngineCallException or EngineGoneException)
		{
			Notify(InfoBarSeverity.Warning, "Could not read that token", Describe(exception));
		}
	}

	// --- fingerprint ---------------------------------------------------------

	private void ShowLayerOverview(TraceSnapshot snapshot)
	{
		_layers.Clear();
		// The largest absolute change at the current position across all blocks, or 0 when there
		// are none. Every row gets it as a shared reference.
		double biggest = snapshot.Layers.Select(layer => Math.Abs(layer.ChangeAt(_position))).DefaultIfEmpty().Max();
		foreach (TraceLayerOverview layer in snapshot.Layers)
			_layers.Add(new LayerRow(layer, _position, biggest));

		// Setting this fires OnLayerRowSelected, which returns at once because the index already
		// equals _layer.
		if (_layer < _layers.Count)
			LayerList.SelectedIndex = _layer;
	}

	private void ShowFingerprint()
	{
		if (_snapshot == null)
		{
			PrimaryHeader.ItemsSource = null;
			PrimaryRows.ItemsSource = null;
			BaselineGrid.Visibility = Visibility.Collapsed;
			return;
		}

		(TraceFingerprint fingerprint, TraceFingerprint baseline) =
			TraceFingerprint.Pair(_snapshot, _trace.Baseline, _signal, _scaling);
		SignalMeaning.Text = _strings[SignalKey(fingerprint.Kind, "Meaning")];
		FingerprintScale.Text = ScaleLabelText(fingerprint);

		PrimaryGridLabel.Text = GridLabel(_snapshot, _strings["Trace.GridNow"]);
		PrimaryHeader.ItemsSource = Headers(fingerprint);
		PrimaryRows.ItemsSource = Rows(fingerprint, selectable: true);

		// The kept grid is shown only when the service allows comparison and the baseline grid has
		// content.
		bool comparing = _trace.CanCompare && !baseline.IsEmpty;
		BaselineGrid.Visibility = comparing ? Visibility.Visible : Visibility.Collapsed;
		if (comparing && _trace.Baseline is { } kept)
		{
			BaselineGridLabel.Text = GridLabel(kept, _strings["Trace.GridKept"]);
			BaselineHeader.ItemsSource = Headers(baseline);
			BaselineRows.ItemsSource = Rows(baseline, selectable: false);
		}
		else
		{
			BaselineHeader.ItemsSource = null;
			BaselineRows.ItemsSource = null;
		}

		FingerprintFooter.Text = Footer(fingerprint, comparing);
		// Same rule as in UpdateRecordButton: keepable only while the page's snapshot is Current
		// and not already the Baseline.
		KeepButton.IsEnabled = _trace.Current?.SnapshotId == _snapshot.SnapshotId
			&& _trace.Baseline?.SnapshotId != _snapshot.SnapshotId;
		DropBaselineButton.IsEnabled = _trace.Baseline != null;
	}

	/// <summary>What the footer says about the two readings the fingerprint itself cannot:
	/// where each kind of block concentrates, and whether the grid rewards that at all.</summary>
	private string Footer(TraceFingerprint fingerprint, bool comparing)
	{
		// The footer is up to three pieces joined in order. The busiest block, with its position
		// and token when a busiest cell is known, comes first; then the neighbour-change note,
		// only for that signal; then the comparing note.
		string busiest = string.Empty;
		if (fingerprint.BusiestLayer is { } busy)
		{
			busiest = _strings.Format("Trace.Footer.Busiest", busy.Layer);
			busiest += busy.Busiest is { } cell
				? _strings.Format("Trace.Footer.BusiestAt", cell.Position, cell.Token)
				: _strings["Trace.Footer.BusiestEnd"];
		}

		string neighbour = _signal == TraceSignalKind.NeighbourChange ? _strings["Trace.Footer.NeighbourBlank"] : string.Empty;

		string compared = comparing ? _strings["Trace.Footer.Comparing"] : string.Empty;
		return busiest + neighbour + compared;
	}

	private string GridLabel(TraceSnapshot snapshot, string prefix) =>
		_strings.Format("Trace.GridLabel", prefix, snapshot.Step.ToString("N0"),
			snapshot.TokenCount, snapshot.LayerCount, Shorten(snapshot.Text));

	/// <summary>
	/// Texts of 48 characters or fewer stay whole. A 60-character text becomes its first 45
	/// characters plus an ellipsis.
	/// </summary>
	private static string Shorten(string text) => text.Length <= 48 ? text : text[..45] + "…";

	private static List<FingerprintHeaderView> Headers(TraceFingerprint fingerprint) =>
		fingerprint.Tokens.Select(token => new FingerprintHeaderView(token)).ToList();

	/// <summary>
	/// The selection lands on the primary grid only: the baseline has no position
	/// of its own to sit on.
	/// </summary>
	private List<FingerprintRowView> Rows(TraceFingerprint fingerprint, bool selectable)
	{
		// A new palette for each grid build, shared by all cells of that grid.
		var palette = new FingerprintPalette();
		return fingerprint.Rows.Select(row =>
		{
			var cells = new List<FingerprintCellView>();
			cells.AddRange(row.Cells.Select(cell => new FingerprintCellView(
				cell, palette,
				Selectable: selectable,
				Selected: selectable && cell.Layer == _layer && cell.Position == _position)));
			return new FingerprintRowView(row, cells, fingerprint.Scaling);
		}).ToList();
	}

	private async void OnFingerprintCellTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
	{
		if (sender is not FrameworkElement element || _snapshot == null)
			return;
		// The cell is read from Tag first and from DataContext otherwise; baseline cells are not
		// selectable and are ignored.
		if ((element.Tag ?? element.DataContext) is not FingerprintCellView cell || !cell.Selectable)
			return;

		// Moves every selector that reads this position and block at once.
		_layer = Math.Clamp(cell.Cell.Layer, 0, Math.Max(0, _snapshot.LayerCount - 1));
		// Clamped into range: a cell claiming layer 12 when there are 12 layers becomes 11, and a
		// count of 0 gives 0.
		_position = Math.Clamp(cell.Cell.Position, 0, Math.Max(0, _snapshot.TokenCount - 1));
		// These selections fire their handlers, which return because the indices equal the fields
		// already set, so the redraw below runs only once.
		PositionBox.SelectedIndex = _position;
		LayerPositionBox.SelectedIndex = _position;
		LayerBox.SelectedIndex = _layer;

		ShowFingerprint();
		ShowLayerOverview(_snapshot);
		await ShowLayerAsync();
	}

	private void OnFingerprintOptionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (!_ready)
			return;

		// A signal always reads better on its own natural scale first, so choosing
		// one moves the scale with it. Choosing the scale by hand then is not undone.
		if (SignalBox.SelectedItem is SignalRow row)
		{
			_signal = row.Signal.Kind;
			// Only a change that came from SignalBox moves the scale: index 1 for PerLayer, 0
			// otherwise. That change fires this handler again with ScalingBox as sender.
			if (ReferenceEquals(sender, SignalBox))
				ScalingBox.SelectedIndex = row.Signal.NaturalScaling == TraceScaling.PerLayer ? 1 : 0;
		}
		_scaling = ScalingBox.SelectedIndex == 1 ? TraceScaling.PerLayer : TraceScaling.WholeGrid;

		ShowFingerprint();
	}

	private void OnKeepForComparison(object sender, RoutedEventArgs e)
	{
		// Keeping needs this page's snapshot to be Current, and the service must accept it.
		if (_snapshot?.SnapshotId != _trace.Current?.SnapshotId || !_trace.KeepForComparison())
			return;
		Notify(InfoBarSeverity.Informational, _strings["Trace.KeptTitle"], _strings["Trace.KeptBody"]);
		ShowFingerprint();
	}

	private async void OnDropComparison(object sender, RoutedEventArgs e)
	{
		try { await _trace.ClearBaselineAsync(); }
		catch (Exception exception) when (exception is EngineCallException or EngineGoneException)
		{ Notify(InfoBarSeverity.Warning, "Could not free the kept recording", Describe(exception)); }
		// The grid is redrawn even when freeing failed, so it shows whatever baseline the service
		// still reports.
		ShowFingerprint();
	}

	// --- one block ---------------------------------------------------------------

	private async Task ShowLayerAsync()
	{
		LayerVectors.Children.Clear();
		try
		{
			TraceSnapshot? snapshot = _snapshot;
			if (snapshot == null)
				return;
			// Asks for the block's before, after and difference at the current position, for the
			// recording captured above.
			TraceLayerDetail? detail = await _trace.LayerAsync(_layer, _position, snapshot.SnapshotId);
			if (detail == null)
				return;

			LayerSummary.Text = _strings.Format("Trace.LayerSummary", detail.Layer, detail.Position, detail.ChangeLabel);
			AddVector(LayerVectors, _strings["Trace.Vector.Before"], detail.Before);
			AddVector(LayerVectors, _strings["Trace.Vector.After"], detail.After);
			AddVector(LayerVectors, _strings["Trace.Vector.Difference"], detail.Difference);

			// Attention is loaded after the block vectors, inside the same try, so a failure there
			// does not undo the vectors.
			await ShowAttentionAsync();
		}
		catch (Exception exception) when (exception is EngineCallException or EngineGoneException)
		{
			Notify(InfoBarSeverity.Warning, "Could not read that block", Describe(exception));
		}
	}

	private async Task ShowAttentionAsync()
	{
		_attention.Clear();
		try
		{
			TraceSnapshot? snapshot = _snapshot;
			if (snapshot == null)
				return;
			TraceAttention? attention = await _trace.AttentionAsync(_layer, _head, _position, snapshot.SnapshotId);
			if (attention == null)
				return;

			AttentionSummary.Text = _strings.Format("Trace.AttentionSummary",
				attention.Position + 1, attention.Layer + 1, attention.Head + 1, attention.Summary);
			foreach (TraceAttentionWeight weight in attention.AttendsTo)
				_attention.Add(new AttentionRow(weight, Allowed: true, string.Empty));

			// Greyed out rather than omitted: the later positions are listed as the
			// ones this token is not allowed to look at.
			for (int position = attention.ForbiddenFrom; position < attention.TokenCount; position++)
			{
				TraceToken? token = snapshot.Tokens.FirstOrDefault(entry => entry.Position == position);
				_attention.Add(AttentionRow.Forbidden(position, token?.Visible ?? "?", _strings["Trace.NotAllowed"]));
			}
		}
		catch (Exception exception) when (exception is EngineCallException or EngineGoneException)
		{
			Notify(InfoBarSeverity.Error, "Could not read the attention weights", Describe(exception));
		}
	}

	// --- prediction ------------------------------------------------------------

	private async Task ShowPredictionAsync(bool unfiltered)
	{
		// Claims a new request number before any await; rapid slider moves can start several
		// requests at once.
		int request = ++_predictionRequest;
		_candidates.Clear();
		try
		{
			TraceSnapshot? snapshot = _snapshot;
			if (snapshot == null)
				return;
			// The unfiltered view always uses temperature 1 with no top-k or top-p, whatever the
			// controls say.
			SamplingOptions options = unfiltered
				? new SamplingOptions { Temperature = 1.0, TopK = null, TopP = null }
				: CurrentOptions();

			TraceSampling? sampling = await _trace.SampleAsync(options, 20, snapshot.SnapshotId);
			// If requests 4 and 5 are both in flight, a reply to 4 arriving after 5 began is
			// dropped here.
			if (sampling == null || request != _predictionRequest)
				return;

			foreach (TraceCandidate candidate in sampling.Candidates)
				_candidates.Add(new CandidateRow(candidate));
			FilterText.Text = sampling.FilterLabel;
			PredictionSummary.Text = unfiltered
				? _strings.Format("Trace.PredictionUnfiltered",
					sampling.VocabSize.ToString("N0"), sampling.MostLikely?.Visible, sampling.MostLikely?.ModelLabel)
				: _strings["Trace.PredictionFiltered"];
		}
		catch (Exception exception) when (exception is EngineCallException or EngineGoneException)
		{
			Notify(InfoBarSeverity.Error, "Could not read the prediction", Describe(exception));
		}
	}

	private SamplingOptions CurrentOptions()
	{
		// The value is truncated, so 3.7 becomes 3. Zero or a negative number means no top-k
		// limit.
		int topK = (int)TopKBox.Value;
		return new SamplingOptions { Temperature = TemperatureSlider.Value, TopK = topK > 0 ? topK : null, TopP = null };
	}

	private async void OnPositionSelected(object sender, SelectionChangedEventArgs e)
	{
		// Both position pickers write to the one position, so a position chosen in
		// either moves the other and redraws the station on show.
		if (sender is not ComboBox box || box.SelectedIndex < 0 || box.SelectedIndex == _position)
			return;
		_position = box.SelectedIndex;
		PositionBox.SelectedIndex = _position;
		LayerPositionBox.SelectedIndex = _position;
		await ShowStationAsync();
	}

	private async void OnLayerSelected(object sender, SelectionChangedEventArgs e)
	{
		// Returns when the index already equals _layer, so syncing LayerList below does not redraw
		// twice.
		if (LayerBox.SelectedIndex < 0 || LayerBox.SelectedIndex == _layer)
			return;
		_layer = LayerBox.SelectedIndex;
		LayerList.SelectedIndex = _layer;
		await ShowLayerAsync();
	}

	private async void OnLayerRowSelected(object sender, SelectionChangedEventArgs e)
	{
		// The mirror of OnLayerSelected, for the overview list.
		if (LayerList.SelectedIndex < 0 || LayerList.SelectedIndex == _layer)
			return;
		_layer = LayerList.SelectedIndex;
		LayerBox.SelectedIndex = _layer;
		await ShowLayerAsync();
	}

	private async void OnHeadSelected(object sender, SelectionChangedEventArgs e)
	{
		if (HeadBox.SelectedIndex < 0 || HeadBox.SelectedIndex == _head)
			return;
		// A head change only redraws attention; the block vectors do not depend on the head.
		_head = HeadBox.SelectedIndex;
		await ShowAttentionAsync();
	}

	private void OnSamplingChanged(object sender, RangeBaseValueChangedEventArgs e)
	{
		// Redraws only while the selection station is showing. The task is not awaited; the
		// request counter discards stale replies.
		if (_ready && _snapshot != null && SelectedStation == "selection")
			_ = ShowPredictionAsync(unfiltered: false);
	}

	/// <summary>
	/// Same rule as OnSamplingChanged, for the top-k box.
	/// </summary>
	private void OnTopKChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
	{
		if (_ready && _snapshot != null && SelectedStation == "selection")
			_ = ShowPredictionAsync(unfiltered: false);
	}

	// --- helpers ---------------------------------------------------------------

	private static void AddVector(Panel target, string caption, TraceVector? vector)
	{
		if (vector == null)
			return;
		var stack = new StackPanel { Spacing = 2 };
		stack.Children.Add(new TextBlock { Text = caption, FontWeight = FontWeights.SemiBold });
		stack.Children.Add(new TextBlock
		{
			Text = VectorGrid.Format(vector.Values),
			FontFamily = new FontFamily("Consolas"),
			FontSize = 11,
			TextWrapping = TextWrapping.Wrap,
			IsTextSelectionEnabled = true,
		});
		stack.Children.Add(new TextBlock
		{
			Text = vector.Label + $", smallest {vector.Min:0.###}, largest {vector.Max:0.###}",
			FontFamily = new FontFamily("Consolas"),
			FontSize = 11,
			Foreground = ThemeSwatch.For("TextFillColorTertiaryBrush"),
		});
		target.Children.Add(stack);
	}

	/// <summary>
	/// There is one notice bar, so each call replaces whatever message it was showing.
	/// </summary>
	private void Notify(InfoBarSeverity severity, string title, string message)
	{
		Notice.Severity = severity;
		Notice.Title = title;
		Notice.Message = message;
		Notice.IsOpen = true;
	}

	/// <summary>
	/// Engine call errors show the engine's own message, and a stopped engine gets a fixed hint;
	/// anything else falls back to the exception's message.
	/// </summary>
	private static string Describe(Exception exception) => exception switch
	{
		EngineCallException call => call.Error.Message,
		EngineGoneException => "The engine is not running. Open Settings to start it.",
		EngineStartException start => start.Message,
		_ => exception.Message,
	};
}
