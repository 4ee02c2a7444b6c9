/*
 * Exercises three Agent.Core pieces without any model. These are: saving, listing and reloading
 * chat sessions in a folder; reading tool-call arguments that arrive either as a JSON object or as
 * a JSON string; and the try-catch helpers that log one fixed entry and return false when the
 * action throws. Each store works in its own temp folder.
 */
using System.Text.Json;
using Agent.Core.Logging;
using Agent.Core.Ollama;

namespace Agent.Tests;

/// <summary>Agent.Core's chat history store, tool-call JSON and error logging.</summary>
public class CoreTests
{
    /// <summary>
    /// Only role, content and an optional token count are set, and the other three fields stay
    /// null.
    /// </summary>
    private static ChatMessage Message(string role, string content, int? tokens = null) => new(role, content, null, null, null, tokens);

    [Fact]
    public void ChatHistoryStore_SavesListsAndLoadsSessions()
    {
        var store = new ChatHistoryStore(TestHost.TempFolder());
        var request = "Plan   my\ntrip to Rome with stops in Florence, Siena, Pisa and Lucca please";
        // The expected title comes from the last, longest message, not from the system prompt, the
        // two instruction prompts or "Hello". Its runs of spaces and its newline collapse to
        // single spaces, and it is cut off with "...".
        var history = new[] { Message("system", "You are Lilith."), Message("user", "Please greet the user."), Message("user", "Greet the user. First check memory."), Message("user", "Hello"), Message("user", request, 12) };

        // The id "../my chat" is reduced to "mychat", with dots, slash and space dropped, so the
        // file sits directly in RootDirectory as mychat.xml.
        var id = store.SaveSession("../my chat", "gemma4", history);
        var created = store.ListSessions().Single().CreatedAt;
        // The pause makes the second save's UpdatedAt measurably later than the first save's
        // CreatedAt.
        Thread.Sleep(20);
        // The id-less save rewrites the session just saved instead of adding one: there is still a
        // single summary, and it keeps the first CreatedAt.
        store.SaveSession("gemma4", history);

        Assert.Equal("mychat", id);
        Assert.True(File.Exists(Path.Combine(store.RootDirectory, "mychat.xml")));
        var summary = Assert.Single(store.ListSessions());
        Assert.Equal("Plan my trip to Rome with stops in Florence, Siena, Pisa ...", summary.Title);
        Assert.Equal(created, summary.CreatedAt);
        Assert.True(summary.UpdatedAt > created);
        Assert.Equal(5, summary.MessageCount);
        // A new store over the same folder reads from disk, and the raw id is reduced the same way
        // on load.
        var loaded = new ChatHistoryStore(store.RootDirectory).LoadSession("../my chat")!;
        Assert.Equal(12, loaded.Messages[4].Tokens);
        Assert.Equal(request, loaded.Messages[4].Content);
    }

    [Fact]
    public void ToolCallArguments_ReadAsJsonText_AndWriteBackAsAnObject()
    {
        var asObject = JsonSerializer.Deserialize<ToolCall>("""{"function":{"name":"get_weather","arguments":{"city":"Oslo"}}}""")!;
        var asString = JsonSerializer.Deserialize<ToolCall>("""{"function":{"name":"get_weather","arguments":"{\"city\":\"Oslo\"}"}}""")!;

        // Object-form arguments are held as compact JSON text, so both forms compare equal.
        Assert.Equal("""{"city":"Oslo"}""", asObject.Function.Arguments);
        Assert.Equal(asObject, asString);
        // Serialising always writes the object form, even for a call that was read from a string.
        Assert.Equal("""{"function":{"name":"get_weather","arguments":{"city":"Oslo"}}}""", JsonSerializer.Serialize(asString));
    }

    [Fact]
    public async Task TryCatch_LogsTheCatchLogInRed_AndReportsFalse()
    {
        var log = new List<LogEntry>();
        var catchLog = new CatchLog("History", "History command failed.", new Logger(log.Add));

        Assert.False(TryCatchExtensions.ReturnTrueTryCatch(() => throw new IOException(), catchLog));
        Assert.False(await TryCatchExtensions.ReturnTrueTryCatchAsync(() => Task.FromException(new IOException()), catchLog));
        // A successful action returns true and logs nothing, so three calls leave only two
        // entries.
        Assert.True(TryCatchExtensions.ReturnTrueTryCatch(() => { }, catchLog));

        Assert.Equal(2, log.Count);
        // Every entry is the CatchLog's source and message in red with type StreamEnd, and the
        // exception itself does not appear.
        Assert.All(log, e => Assert.Equal(new LogEntry("History", "History command failed.", "#FF4444", LogType.StreamEnd), e));
    }
}
