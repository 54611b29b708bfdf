/*
 * Holds one preference-training row: a shared context of messages plus a chosen and a rejected
 * answer, alongside the original JSON object so that unrecognised fields survive edits. Parse is
 * the single entry point. It rejects duplicate keys, then accepts either one
 * prompt/messages/question field beside the answers, or two full conversations whose final
 * assistant turns are the answers and whose earlier turns must match. Create, Edit and Swap each
 * build a new JSON object and pass it back through Parse, so every instance meets the same
 * validation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace TORBETEC.Core.Dpo;

/// <summary>An immutable DPO example editable without losing unknown trainer fields.</summary>
public sealed class DpoExample
{
    private readonly JsonObject _source;
    /// <summary>
    /// This is the name of the context field that was present, or null when the context came from
    /// the chosen and rejected conversations. Edit uses it to decide where new context text goes.
    /// </summary>
    private readonly string? _contextKey;

    public IReadOnlyList<DpoMessage> Context { get; }
    public string Chosen { get; }
    public string Rejected { get; }
    /// <summary>
    /// Example: a system message "Be brief" and a user message "Hi\nthere" give "Be brief · Hi
    /// there".
    /// </summary>
    public string Summary => string.Join(" · ", Context.Select(m => m.Content)).Replace('\n', ' ');
    public string Json => _source.ToJsonString();

    private DpoExample(JsonObject source, string? contextKey, IReadOnlyList<DpoMessage> context, string chosen, string rejected)
        => (_source, _contextKey, Context, Chosen, Rejected) = (source, contextKey, context, chosen, rejected);

    public static DpoExample Create(string prompt, string chosen, string rejected, string? system = null)
    {
        // A blank system prompt yields a plain string prompt. Otherwise the prompt becomes a
        // two-message array with the system message first.
        var root = new JsonObject { ["prompt"] = string.IsNullOrWhiteSpace(system) ? prompt : new JsonArray(new JsonObject { ["role"] = "system", ["content"] = system }, new JsonObject { ["role"] = "user", ["content"] = prompt }), ["chosen"] = chosen, ["rejected"] = rejected };
        return Parse(root.ToJsonString());
    }

    /// <summary>Parses HuggingFace, llama.cpp and explicit prompt/chosen/rejected rows without guessing.</summary>
    public static DpoExample Parse(string json)
    {
        // The text is parsed twice: once as a read-only document for the duplicate-key scan, and
        // again as a mutable node tree that is kept as the source.
        using var document = JsonDocument.Parse(json);
        RejectDuplicateJsonKeys(document.RootElement);
        var root = JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("Expected a JSON object.");
        var contextKeys = new[] { "prompt", "messages", "question" }.Where(root.ContainsKey).ToArray();
        if (contextKeys.Length > 1)
            throw new InvalidDataException("Use one common prompt/messages/question field, not ambiguous aliases.");

        List<DpoMessage> context;
        string chosen, rejected;
        if (contextKeys.Length == 0)
        {
            // A missing chosen or rejected field reaches Conversation as null and fails its array
            // check.
            var winner = Conversation(root["chosen"]!); var loser = Conversation(root["rejected"]!);
            if (winner.Count < 2 || loser.Count < 2 || winner[^1].Role != "assistant" || loser[^1].Role != "assistant")
                throw new InvalidDataException("Both conversations must end with an assistant answer.");
            // Example: chosen [user "Q", assistant "A"] and rejected [user "Q", assistant "B"]
            // give the answers "A" and "B" and leave [user "Q"] on both sides for comparison.
            chosen = winner[^1].Content; rejected = loser[^1].Content; winner.RemoveAt(winner.Count - 1); loser.RemoveAt(loser.Count - 1);
            if (!winner.SequenceEqual(loser)) throw new InvalidDataException("Both answers must have exactly the same context.");
            context = winner;
        }
        else
        {
            var raw = root[contextKeys[0]]!;
            // A plain string context becomes a single user message.
            context = raw is JsonArray ? Conversation(raw) : [new DpoMessage("user", Text(raw))];
            chosen = Answer(root["chosen"]!); rejected = Answer(root["rejected"]!);
        }

        ValidateContext(context);
        // The comparison ignores surrounding whitespace, so "Yes" and " Yes\n" count as the same
        // answer.
        if (chosen.Trim() == rejected.Trim()) throw new InvalidDataException("The preferred and rejected answers must differ.");
        // contextKeys has at most one entry here, and SingleOrDefault gives null when it is empty.
        return new DpoExample(root, contextKeys.SingleOrDefault(), context.AsReadOnly(), chosen, rejected);
    }

    private static string Text(JsonNode node)
    {
        // Non-string values such as numbers are rejected, and so are whitespace-only strings.
        if (node is not JsonValue value || !value.TryGetValue<string>(out var text) || string.IsNullOrWhiteSpace(text))
            throw new InvalidDataException("Context and answers must contain non-empty text.");
        return text;
    }
    private static string Answer(JsonNode node)
    {
        if (node is JsonObject answer)
        {
            // An object answer may omit its role, but a role that is present must be exactly
            // "assistant".
            if (answer.ContainsKey("role") && Text(answer["role"]!) != "assistant") throw new InvalidDataException("Answer role must be assistant.");
            return Text(answer["content"]!);
        }
        return Text(node);
    }
    private static List<DpoMessage> Conversation(JsonNode node)
    {
        if (node is not JsonArray array || array.Count == 0) throw new InvalidDataException("Expected a non-empty conversation.");
        return array.Select(item => item as JsonObject ?? throw new InvalidDataException("Messages must be objects with role and content.")).Select(item => new DpoMessage(Text(item["role"]!), Text(item["content"]!))).ToList();
    }

    private static void ValidateContext(IReadOnlyList<DpoMessage> context)
    {
        if (context.Count > 128) throw new InvalidDataException("The editor supports up to 128 shared context messages.");
        // Example: [system, user, assistant, user] passes. Start is 1, the offsets 0, 1 and 2 need
        // user, assistant and user, and the last message is the user's.
        var start = context.Count > 0 && context[0].Role == "system" ? 1 : 0;
        if (start == context.Count) throw new InvalidDataException("Context must include a user question.");
        for (var i = start; i < context.Count; i++) if (context[i].Role != ((i - start) % 2 == 0 ? "user" : "assistant")) throw new InvalidDataException("Context must alternate user/assistant after an optional system message.");
        if (context[^1].Role != "user") throw new InvalidDataException("Shared context must end with the user, before either answer.");
    }

    public DpoExample Edit(IReadOnlyList<string> context, string chosen, string rejected)
    {
        // Edit replaces text only. The message count must stay the same, and roles are never
        // changed.
        if (context.Count != Context.Count) throw new InvalidDataException("Keep the shared conversation structure.");
        var root = (JsonObject)_source.DeepClone();
        void UpdateContext(JsonArray array)
        {
            // Context entries are written by position. In the conversation form the shared turns
            // come first in each array, so the same indexes apply.
            for (var i = 0; i < context.Count; i++) array[i]!["content"] = context[i];
        }
        void UpdateAnswer(string key, string content)
        {
            if (root[key] is JsonArray conversation)
            {
                UpdateContext(conversation);
                // The last entry in a conversation-form answer is the assistant turn that Parse
                // split off as the answer.
                conversation[^1]!["content"] = content;
            }
            else if (root[key] is JsonObject answer) answer["content"] = content;
            else root[key] = content;
        }
        if (_contextKey is { } key)
        {
            if (root[key] is JsonArray conversation) UpdateContext(conversation);
            else root[key] = context[0];
        }
        UpdateAnswer("chosen", chosen); UpdateAnswer("rejected", rejected);
        // Reparsing revalidates the result, so an edit that blanks a text or makes both answers
        // equal throws.
        return Parse(root.ToJsonString());
    }

    public DpoExample Swap()
    {
        var root = (JsonObject)_source.DeepClone();
        var chosen = root["chosen"]!.DeepClone(); var rejected = root["rejected"]!.DeepClone();
        // Whole nodes are exchanged, so each answer keeps its form: string, object or
        // conversation.
        root["chosen"] = rejected; root["rejected"] = chosen;
        return Parse(root.ToJsonString());
    }

    /// <summary>JsonNode deliberately retains the last duplicate member. A training example must not silently choose one value.</summary>
    internal static void RejectDuplicateJsonKeys(JsonElement value)
    {
        // Scalars need no check. Only objects and arrays are searched, recursively.
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    if (!names.Add(property.Name)) throw new InvalidDataException($"Duplicate JSON key: {property.Name}");
                    RejectDuplicateJsonKeys(property.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray()) RejectDuplicateJsonKeys(item);
                break;
        }
    }
}
