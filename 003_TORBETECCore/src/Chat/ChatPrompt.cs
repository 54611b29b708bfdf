namespace TORBETEC.Core.Chat;

using System.Text.Json.Serialization;
using TORBETEC.Core.Runs;

/// <summary>One message in the chat panel.</summary>
/// <remarks>
/// The panel is plain user/assistant text, so a conversation is a value callers drive.
/// </remarks>
public sealed record ChatTurn
{
    /// <summary>Gets who said it: <c>user</c> or <c>assistant</c>.</summary>
    public required string Role { get; init; } = "user";

    /// <summary>Gets the message text.</summary>
    public required string Content { get; init; } = string.Empty;

    /// <summary>Gets a value indicating whether this turn came from the operator.</summary>
    [JsonIgnore]
    public bool IsUser => Role == "user";

    /// <summary>Gets a value indicating whether this turn came from the model.</summary>
    [JsonIgnore]
    public bool IsAssistant => Role == "assistant";
}

/// <summary>A chat as the model reads it, with the template decided rather than reconstructed by callers.</summary>
public sealed record ChatPrompt
{
    /// <summary>Gets the formatted prompt text, including any pinned system prompt and ending ready for the model to reply.</summary>
    public required string Prompt { get; init; } = string.Empty;

    /// <summary>Gets the prompt's length in tokens under the tokenizer that was in use.</summary>
    public required int TokenCount { get; init; }

    /// <summary>Gets the strings that end the reply.</summary>
    public required IReadOnlyList<string> Stop { get; init; } = [];

    /// <summary>Gets the template that was applied, so a caller can show it rather than guess.</summary>
    public required ChatTemplate Template { get; init; }

    /// <summary>Gets the kind of tokenizer the prompt was formatted with.</summary>
    public required string TokenizerKind { get; init; } = string.Empty;

    /// <summary>Gets a one-line description of the prompt, for the panel.</summary>
    [JsonIgnore]
    public string Summary => $"{TokenCount:N0} tokens, {StopSummary}";

    /// <summary>Gets the stop strings as they should appear in a sentence, quoted and with newlines escaped.</summary>
    [JsonIgnore]
    public string StopSummary => "stopping at " + string.Join(" or ", Stop.Select(Quote));

    /// <summary>Quotes a stop string, with newlines shown as <c>\n</c>.</summary>
    private static string Quote(string value) => "\"" + value.Replace("\n", "\\n") + "\"";
}
