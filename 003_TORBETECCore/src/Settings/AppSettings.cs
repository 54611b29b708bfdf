using TORBETEC.Core.Hardware;
using TORBETEC.Core.Learn;
using TORBETEC.Core.Json;
using TORBETEC.Core.Localisation;

namespace TORBETEC.Core.Settings;
// The one menu the user controls — appearance, language, the bits of
// behaviour they've opted into. Plain record so the whole thing
// serialises straight through the shared JSON file store.
public sealed record AppSettings
{
    /// <summary>
    /// Theme and Language have no initialiser, so a new install or a file without them gets each
    /// enum's zero member.
    /// </summary>
    public ThemePreference Theme { get; init; }
    public AppLanguage Language { get; init; }

    /// <summary>
    /// True until the operator completes (or explicitly skips)
    /// the first-run pathway. Brand-new installs read this as <c>true</c>
    /// from the record's default initialiser; every prior user's saved
    /// blob deserialises with the missing field falling back to the same
    /// <c>true</c> initialiser — so defaults and absence deserialise to
    /// one and the same value.
    /// </summary>
    public bool NeedsFirstRunSetup { get; init; } = true;

    /// <summary>
    /// The last Studio route the operator visited, so the next
    /// launch reopens the workbench they left rather than always
    /// landing on Home. A null or empty value means no preference (first
    /// run or after a settings reset) — the shell falls back to its home
    /// default. Stored verbatim as the route string the navigation
    /// service already produces; the validation/normalisation lives in
    /// <see cref="SettingsService"/>, not here, so this record stays a
    /// plain data shape with nothing shell-specific in it.
    /// </summary>
    public string LastPage { get; init; }

    /// <summary>
    /// Defaults to the GPU. A user can still choose CPU from the Advanced
    /// inference setting.
    /// </summary>
    public bool UseCpuInferenceProfile { get; init; }

    /// <summary>
    /// Off unless the user turns it on; a file without the field reads as false.
    /// </summary>
    public bool WikiModeEnabled { get; init; }

    /// <summary>
    /// Saved shell preference for the chart-point budget.
    /// </summary>
    public int ChartPointBudget { get; init; } = 4096;

    /// <summary>
    /// Saved shell preference: how hardware and runtime status is shown.
    /// This is non-invasive; it never enables or disables a backend.
    /// </summary>
    public GpuStatusMode GpuStatus { get; init; }

    /// <summary>
    /// No initialiser, so a missing value deserialises to the enum's zero member.
    /// </summary>
    public ReadingLevel ReadingLevel { get; init; }

    /// <summary>
    /// Initialised so a settings file that omits this field still gives a ReadingProgress instance
    /// instead of null.
    /// </summary>
    public ReadingProgress Reading { get; init; } = new();

    /// <summary>
    /// Versioned shell-settings schema, starting at 1. A legacy
    /// settings file has no <c>schemaVersion</c> field — deserialisation
    /// falls back to this same <c>1</c> initialiser, so old files read as
    /// schema 1 rather than as an error, and omitted-because-default and
    /// actually-written-as-1 deserialise to the same number.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
}
