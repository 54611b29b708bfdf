using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using System.Runtime.CompilerServices;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Sft;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.System;
using Windows.UI;

namespace TORBETEC.App.Views;

/// <summary>A SFT dataset example being added or edited: a Prompt box and an Answer box.</summary>
public sealed partial class SftExampleDialog : ContentDialog
{
    private readonly SftExample _original;

    private SftExampleDialog(StringCatalogue strings, SftExample original, string title)
    {
        InitializeComponent();
        _original = original;
        Title = title;
        PrimaryButtonText = strings["SftEditor.Dialog.Apply"];
        CloseButtonText = strings["Common.Cancel"];

        PromptBox.Text = original.Prompt;
        AnswerBox.Text = original.Answer;

        // Any fields the dataset carried beyond the two being edited, shown rather than hidden.
        if (original.SourceFields is { } fields)
        {
            // Excludes the two fields already shown in the boxes; when every field is one of
            // those, the extras panel stays collapsed.
            var extras = fields
                .Where(p => p.Key != original.SourcePromptField && p.Key != original.SourceAnswerField)
                .ToDictionary(p => p.Key, p => p.Value);
            if (extras.Count > 0)
            {
                SourceExtras.Visibility = Visibility.Visible;
                SourceExtrasText.Text = JsonSerializer.Serialize(
                    extras, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            }
        }

        // Validated here rather than on the button, so a failed Apply keeps the dialog open
        // to be corrected instead of discarding what was typed.
        PrimaryButtonClick += OnPrimary;

        // Ctrl+Enter in either field submits the dialog.
        PromptBox.KeyDown += OnFieldKeyDown;
        AnswerBox.KeyDown += OnFieldKeyDown;
    }

    /// <summary>The edited example — null when the dialog was cancelled.</summary>
    public SftExample? Result { get; private set; }

    public static Task<SftExample?> AddAsync(XamlRoot root, StringCatalogue strings, Action<SftExampleDialog>? onOpened = null)
        => ShowAsync(root, strings, new SftExample(), strings["SftEditor.Dialog.AddTitle"], onOpened);

    public static Task<SftExample?> EditAsync(XamlRoot root, StringCatalogue strings, SftExample example, Action<SftExampleDialog>? onOpened = null)
        => ShowAsync(root, strings, example, strings["SftEditor.Dialog.EditTitle"], onOpened);

    /// <summary>Locks both fields and the Apply button while the caller has work in flight.</summary>
    public void SetBusy(bool busy)
    {
        PromptBox.IsEnabled = !busy;
        AnswerBox.IsEnabled = !busy;
        IsPrimaryButtonEnabled = !busy;
    }

    private static async Task<SftExample?> ShowAsync(
        XamlRoot root, StringCatalogue strings, SftExample example, string title, Action<SftExampleDialog>? onOpened)
    {
        var dialog = new SftExampleDialog(strings, example, title) { XamlRoot = root };
        // Runs before the dialog is shown, so the caller can keep the instance to call SetBusy
        // while it is open.
        onOpened?.Invoke(dialog);
        await dialog.ShowAsync();
        return dialog.Result;
    }

    private void OnPrimary(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Whitespace-only counts as empty, and both fields are checked before returning so both
        // error labels update in one pass.
        var missingPrompt = string.IsNullOrWhiteSpace(PromptBox.Text);
        var missingAnswer = string.IsNullOrWhiteSpace(AnswerBox.Text);
        PromptError.Visibility = missingPrompt ? Visibility.Visible : Visibility.Collapsed;
        AnswerError.Visibility = missingAnswer ? Visibility.Visible : Visibility.Collapsed;
        if (missingPrompt || missingAnswer)
        {
            // Cancelling the click keeps the dialog open with the typed text intact; Result stays
            // null, so an Apply that never succeeds reads as cancelled.
            args.Cancel = true;
            return;
        }

        // A with-copy of the original keeps its source fields and other members, so only Prompt
        // and Answer change.
        Result = _original with { Prompt = PromptBox.Text, Answer = AnswerBox.Text };
    }

    private void OnFieldKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Enter alone falls through to the TextBox, which accepts returns, so plain Enter still
        // adds a new line.
        if (!InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) return;

        // Marking the key handled stops the Enter from also inserting a new line into the field.
        e.Handled = true;
        OnPrimaryFromShortcut();
    }

    /// <summary>Same validation as the button's own click — a failed one keeps the dialog open.</summary>
    private void OnPrimaryFromShortcut()
    {
        // Mirrors the disabled button while SetBusy is on, so the shortcut can't submit during
        // work the button is locked against.
        if (!IsPrimaryButtonEnabled) return;

        var missingPrompt = string.IsNullOrWhiteSpace(PromptBox.Text);
        var missingAnswer = string.IsNullOrWhiteSpace(AnswerBox.Text);
        PromptError.Visibility = missingPrompt ? Visibility.Visible : Visibility.Collapsed;
        AnswerError.Visibility = missingAnswer ? Visibility.Visible : Visibility.Collapsed;
        if (missingPrompt || missingAnswer) return;

        Result = _original with { Prompt = PromptBox.Text, Answer = AnswerBox.Text };
        // Hide ends the dialog without a primary click, so OnPrimary does not run again; Result
        // must already be set here.
        Hide();
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Clears only the edited field's error and only once it has non-blank text; errors are
        // never shown here, only on submit.
        if (sender == PromptBox && !string.IsNullOrWhiteSpace(PromptBox.Text)) PromptError.Visibility = Visibility.Collapsed;
        if (sender == AnswerBox && !string.IsNullOrWhiteSpace(AnswerBox.Text)) AnswerError.Visibility = Visibility.Collapsed;
    }
}
