/*
 * Checks ChatService against a trained workspace. PromptAsync previews the prompt a user turn
 * renders to, and SendAsync runs the reply as an engine job through Workspace.RunJobAsync, whose
 * result is read back as a ChatReply. The second test shows that an empty transcript is refused
 * before the engine starts.
 */
using System.Text.Json;
using TORBETEC.App.Services;
using TORBETEC.Core.Chat;
using TORBETEC.Core.Json;
using TORBETEC.Core.Sampling;

namespace TORBETEC.App.Tests;

public class ChatServiceTests
{
    [Fact]
    public async Task AChatTurnRepliesToThePromptThePreviewShows()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var chat = host.Get<ChatService>();
        ChatTurn[] messages = [new() { Role = "user", Content = "What did the robot read?" }];
        var options = new SamplingOptions { MaxNewTokens = 16, Seed = 3 };

        var preview = await chat.PromptAsync(ws.Checkpoint, messages, options);
        // RunJobAsync waits for the job and returns its result element, which the Wire JSON
        // options turn into a ChatReply.
        var reply = (await Workspace.RunJobAsync(host, () => chat.SendAsync(ws.Checkpoint, messages, options, alternatives: 2)))
            .Deserialize<ChatReply>(TorbetecJson.Wire)!;

        var t = chat.Template;
        // The prompt is the user prefix, the text, the end-of-turn marker and the turn separator,
        // then the assistant prefix with nothing after it.
        Assert.Equal($"{t.UserPrefix}What did the robot read?{t.EndOfTurn}{t.TurnSeparator}{t.AssistantPrefix}", preview!.Prompt);
        Assert.Contains(t.EndOfTurn, preview.Stop);
        Assert.Equal(preview.Prompt, reply.Prompt);
        Assert.Equal(preview.TokenCount, reply.PromptTokens);
        Assert.Equal(reply.GeneratedTokens, reply.Tokens.Count);
        Assert.InRange(reply.GeneratedTokens, 1, 16);
        // Reply must be a prefix of Text once Text's leading whitespace is trimmed.
        Assert.StartsWith(reply.Reply, reply.Text.TrimStart());
        Assert.Equal(4, reply.Model!.Step);
    }

    [Fact]
    public async Task AnEmptyTranscriptIsRefusedBeforeTheEngine()
    {
        await using var host = new AppHost();
        var chat = host.Get<ChatService>();

        // The folders and Temperature 9 are never used: the message shows that the empty
        // transcript is checked first.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            chat.SendAsync(new() { Directory = host.Root, TokenizerDir = host.Root }, [], new SamplingOptions { Temperature = 9 }));

        Assert.Equal("There is nothing to reply to.", refused.Message);
        Assert.Equal(EngineStatus.NotStarted, host.Get<EngineService>().Status);
    }
}
