/*
 * Runs Eve in two ways. The EveConsole program runs as a child process fed through standard input,
 * and the Eve class is used directly for delegation, history commands and speech. Plain input is
 * echoed back as "You said: ...", while lines of the form "call tool {json}" become tool calls
 * whose results come back as "tool: result" lines. Each test starts from a fresh saved-chat
 * folder.
 */
using System.Diagnostics;
using Agent.Core.Logging;
using Agent.Core.Ollama;
using Agent.Core.TextToSpeech;

namespace Agent.Tests;

/// <summary>Eve and the console program as it joins her, against the stand-in.</summary>
public class EveTests
{
    /// <summary>
    /// Eve's log entries collect here, and the asserts read them back through Text().
    /// </summary>
    private readonly List<LogEntry> _log = new();

    [Fact]
    public async Task Console_GreetsChatsListsAndSaves_WithSpeechDisabled()
    {
        // The seeded chat gives /history one entry to list, "Plan a picnic".
        var history = TestHost.UseFreshHistory();
        new ChatHistoryStore(history).SaveSession("earlier", "gemma4", [new ChatMessage("user", "Plan a picnic", null, null, null, null)]);
        // KOKORO_URL points at a closed address, so speech setup fails and the console prints
        // "Speech disabled:" and carries on without audio.
        var start = new ProcessStartInfo("dotnet", [TestHost.Program("EveConsole", "EveConsole")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["KOKORO_URL"] = TestHost.ClosedAddress() },
        };

        using var console = Process.Start(start)!;
        // All input is written at once: one chat line, the history command, then exit.
        console.StandardInput.Write("hello\n/history\nexit\n");
        // Output is read asynchronously before the wait, so a full output pipe cannot stall the
        // child while WaitForExit blocks.
        var output = console.StandardOutput.ReadToEndAsync();
        Assert.True(console.WaitForExit(60_000));

        Assert.Contains("Speech disabled:", await output);
        Assert.Contains("=== Eve Management Chat (gemma4 via Ollama) ===", output.Result);
        // The boot greeting prompt is echoed before any user input.
        Assert.Contains("Eve: You said: Please greet the user.", output.Result);
        Assert.Contains("Eve: You said: hello", output.Result);
        Assert.Contains("1. Plan a picnic (", output.Result);
        Assert.EndsWith("Goodbye.\n", output.Result);
        // There are two files: the seeded chat and the session saved at exit.
        Assert.Equal(2, Directory.GetFiles(history, "*.xml").Length);

        // Input that ends without "exit" ends the chat and still saves it.
        using var closed = Process.Start(start)!;
        closed.StandardInput.Close();
        var closedOutput = closed.StandardOutput.ReadToEndAsync();
        Assert.True(closed.WaitForExit(60_000));
        Assert.EndsWith("Goodbye.\n", await closedOutput);
        // The third file shows that the run with closed input also saved its session.
        Assert.Equal(3, Directory.GetFiles(history, "*.xml").Length);
    }

    [Fact]
    public async Task Delegation_SpawnsAWorker_AndHandsItTheTask()
    {
        TestHost.UseFreshHistory();
        var eve = new Eve.Agent.Eve(_log.Add);

        // Each call line makes one management tool call, and the results come back joined by
        // newlines in order. The worker receives "call get_time" as its message, so its answer is
        // the time tool's result.
        var reply = await eve.RunManagementTaskAsync("""
            call spawn_lilith {"agent_id":"time-worker","role":"Time specialist"}
            call talk_to_lilith {"agent_id":"time-worker","message":"call get_time"}
            call list_lilith_subagents
            """);
        // Mistakes come back as tool results, not exceptions. A second spawn with an existing id
        // reports the original role "Time specialist" rather than "Clock".
        var mistakes = await eve.RunManagementTaskAsync("""
            call talk_to_lilith {"agent_id":"ghost","message":"hi"}
            call spawn_lilith {"agent_id":"time-worker","role":"Clock"}
            call spawn_lilith {"agent_id":"date-worker"}
            """);

        // The list entry continues after the role, so only its start is matched.
        Assert.Matches(@"^spawn_lilith: Spawned Lilith worker 'time-worker' \(role: Time specialist\)\.\ntalk_to_lilith: get_time: \d\d:\d\d:\d\d\nlist_lilith_subagents: Lilith workers:\n- time-worker: Time specialist ", reply);
        Assert.Equal(
            "talk_to_lilith: Error: No Lilith worker 'ghost'. Use spawn_lilith first or list_lilith_subagents.\n"
            + "spawn_lilith: Lilith worker 'time-worker' already exists (role: Time specialist).\n"
            + "spawn_lilith: Error: role is required.",
            mistakes);
        Assert.Contains("Delegating to Lilith 'time-worker'…", _log.Text());
    }

    [Fact]
    public async Task HistoryCommands_ThroughEve()
    {
        TestHost.UseFreshHistory();
        var eve = new Eve.Agent.Eve(_log.Add);
        await eve.BootAsync(startServerIfNotRunning: false);

        await eve.HandleInputAsync("Find me a recipe");
        // /new returns keepGoing true with no reply.
        Assert.Equal((true, null), await eve.HandleInputAsync("/new"));
        await eve.HandleInputAsync("/history");
        await eve.HandleInputAsync("/history 1");

        // The chat from boot plus the recipe message is listed with 5 messages.
        Assert.Matches(@"1\. Find me a recipe \(.+, 5 messages\)\n", _log.Text());
        Assert.Contains("Loaded saved chat #1.", _log.Text());
        // Loading #1 replaces the current history with the 5 saved messages.
        Assert.Equal(5, eve.History.Count);
        Assert.Equal((false, null), await eve.HandleInputAsync("exit"));
    }

    [Fact]
    public async Task Speech_PlaysReplies_AndRefusesUnknownVoicesAndMissingServers()
    {
        TestHost.UseFreshHistory();
        var tts = await KokoroTts.CreateAsync(new Logger(_log.Add), new KokoroTtsOptions { WaitForTts = true }, CancellationToken.None);

        tts.SetVoice("bf_emma");
        await tts.SpeakAsync("Hello from Eve.", CancellationToken.None);
        // Unknown voice IDs throw ArgumentException, unlike the change_voice tool, which answers
        // with text.
        Assert.Throws<ArgumentException>(() => tts.SetVoice("nobody"));

        // With a closed address, creation itself throws HttpRequestException.
        Environment.SetEnvironmentVariable("KOKORO_URL", TestHost.ClosedAddress());
        await Assert.ThrowsAsync<HttpRequestException>(() => KokoroTts.CreateAsync(new Logger(_log.Add), new KokoroTtsOptions(), CancellationToken.None));
    }
}
