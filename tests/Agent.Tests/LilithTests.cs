/*
 * Drives the Lilith agent class directly, as a host would: boot, chat, slash commands, memory,
 * workspace files, worker mode and context warnings. Log entries collect in _log. NewWorkspace
 * gives every agent its own config and output folders unless one is shared on purpose. Plain input
 * is echoed as "You said: ...", while "call tool {json}" becomes a tool call, and ChatAsync
 * returns the results as "tool: result" lines. Memory lives in memory.json in the config folder,
 * which is how a second agent on the same workspace finds what the first stored.
 */
using Agent.Core;
using Agent.Core.Logging;
using Agent.Core.Memory;
using Agent.Core.Ollama;
using Lilith.Agent;

namespace Agent.Tests;

/// <summary>Lilith as the example host joins it, against the stand-in.</summary>
public class LilithTests
{
    private readonly List<LogEntry> _log = new();

    /// <summary>
    /// The saved-chat folder is reset before each agent. Passing a workspace lets two agents share
    /// memory and files.
    /// </summary>
    private Lilith.Agent.Lilith NewLilith(Workspace? workspace = null)
    {
        TestHost.UseFreshHistory();
        return new Lilith.Agent.Lilith(_log.Add) { Workspace = workspace ?? NewWorkspace() };
    }

    private static Workspace NewWorkspace()
    {
        var folder = TestHost.TempFolder();
        // The config folder holds memory.json and readable files such as settings. The output
        // folder is the only place write_workspace_file may create files.
        return new Workspace(Path.Combine(folder, "config"), Path.Combine(folder, "output"));
    }

    [Fact]
    public async Task Chat_StreamsTheReplyAndLogsTheTokens()
    {
        var lilith = NewLilith();
        // BootAsync sends the greeting prompt, so its reply echoes "Greet the user."
        Assert.StartsWith("You said: Greet the user.", await lilith.BootAsync());

        var (keepGoing, reply) = await lilith.HandleInputAsync("How are you?");

        Assert.True(keepGoing);
        Assert.Equal("You said: How are you?", reply);
        Assert.Contains("Lilith: You said: How are you?\n", _log.Text());
        // The log ends with the token usage line. Only the completion count is fixed, at 5.
        Assert.Matches(@"prompt: \d+  completion: 5  total: \d+\n$", _log.Text());
    }

    [Fact]
    public async Task Memory_StoredInOneRun_IsKnownAndFoundInTheNext()
    {
        var workspace = NewWorkspace();
        var first = NewLilith(workspace);
        await first.BootAsync();
        Assert.Equal("store_memory: Success: Stored memory under path 'user/name'.",
            await first.ChatAsync("""call store_memory {"path":"user/name","content":"Ada"}"""));
        Assert.True(File.Exists(Path.Combine(workspace.ConfigFolder, "memory.json")));

        var second = NewLilith(workspace);
        await second.BootAsync();
        var reply = await second.ChatAsync("""call get_memory_at_path {"path":"user/name"} call retrieve_memory {"query":"name"}""");

        // The second agent's system prompt gains a "Known memory" section that lists each leaf as
        // "- path: content".
        Assert.Contains("Known memory", second.History[0].Content);
        Assert.Contains("- user/name: Ada", second.History[0].Content);
        // An exact path lookup returns the content alone, while retrieve_memory returns "path:
        // content".
        Assert.Equal("get_memory_at_path: Ada\nretrieve_memory: user/name: Ada", reply);
    }

    [Fact]
    public async Task Memory_RetrievesTheNearestLeafFirst_FromTheFileOfAnEarlierRun()
    {
        var file = Path.Combine(TestHost.TempFolder(), "memory.json");
        using var http = new HttpClient();
        // Both instances share one HttpClient and take their vectors from TestHost.StandIn.
        var memory = new HierarchicalVectorMemory(file, http, TestHost.StandIn);
        await memory.StoreAsync("user/name", "Ada");
        await memory.StoreAsync("user/pets/dog", "a beagle called Rex");
        await memory.StoreAsync("user/job", "engineer at the harbour");
        // Storing to an existing path replaces its content, so four stores leave three leaves.
        await memory.StoreAsync("user/name", "Ada Lovelace");

        // The new instance loads the leaves that the first one saved to the file.
        var reopened = new HierarchicalVectorMemory(file, http, TestHost.StandIn);

        Assert.Equal(3, reopened.Leaves.Count);
        Assert.Equal("Ada Lovelace", reopened.QueryPath("user/name"));
        // A path that was never stored gives null, not its nearest neighbour.
        Assert.Null(reopened.QueryPath("user/cat"));
        // Results are ranked by similarity to the query and capped by the count, so the dog leaf
        // comes ahead of the job leaf.
        Assert.Equal(["user/pets/dog", "user/job"], (await reopened.RetrieveAsync("my dog Rex", 2)).Select(l => l.Path));
        Assert.Equal("user/job", (await reopened.RetrieveAsync("which job", 1)).Single().Path);
    }

    [Fact]
    public async Task WorkspaceFiles_StayInsideTheOutputFolder_AndUserPathsGoToMemory()
    {
        var workspace = NewWorkspace();
        Directory.CreateDirectory(workspace.ConfigFolder);
        // A file placed directly in the config folder is readable and listed, even though writes
        // go only to the output folder.
        File.WriteAllText(Path.Combine(workspace.ConfigFolder, "settings.txt"), "theme=dark");
        var lilith = NewLilith(workspace);
        await lilith.BootAsync();

        var reply = await lilith.ChatAsync("""
            call write_workspace_file {"path":"notes/hello.txt","content":"Hello there"}
            call read_workspace_file {"path":"notes/hello.txt"}
            call list_workspace_files
            call write_workspace_file {"path":"../escape.txt","content":"out"}
            call write_workspace_file {"path":"user/pets/dog","content":"Rex"}
            call read_workspace_file {"path":"settings.txt"}
            """);

        // Only the read and write lines are compared, in call order. The escaping path is refused,
        // and a path under user/ is stored as memory instead of as a file.
        Assert.Equal(
            [
                "write_workspace_file: Success: Successfully wrote 11 characters to file 'notes/hello.txt'.",
                "read_workspace_file: Hello there",
                "write_workspace_file: Error: Access denied. Path is outside of output workspace directory.",
                "write_workspace_file: Success: Stored memory under path 'user/pets/dog'.",
                "read_workspace_file: theme=dark",
            ],
            reply.Split('\n').Where(l => l.StartsWith("write_") || l.StartsWith("read_")));
        // Listed sizes are bytes on disk, which need not match the character count the write
        // reports.
        Assert.Contains("   - notes/hello.txt (14 bytes)", reply);
        Assert.Contains("   - settings.txt (10 bytes)", reply);
        // Neither the memory path nor the escaping path left a file behind.
        Assert.False(File.Exists(Path.Combine(workspace.OutputFolder, "user", "pets", "dog")));
        Assert.False(File.Exists(Path.Combine(workspace.OutputFolder, "..", "escape.txt")));
    }

    [Fact]
    public async Task Tools_OfferedToTheModel_RunThroughTheChat()
    {
        var lilith = NewLilith();
        await lilith.BootAsync();

        // open_door is not a registered tool, so no result line appears for it.
        var reply = await lilith.ChatAsync("""call get_time call get_date call get_weather {"city":"Paris"} call open_door""");

        Assert.Matches(@"^get_time: \d\d:\d\d:\d\d\nget_date: .+\nget_weather: Example weather for Paris: ", reply);
        Assert.DoesNotContain("open_door", reply);
    }

    [Fact]
    public async Task HistoryCommands_ListLoadAndStartChats()
    {
        var lilith = NewLilith();
        await lilith.BootAsync();
        // Before any chat is saved, /history reports that none exist.
        await lilith.HandleInputAsync("/history");
        await lilith.HandleInputAsync("Tell me about owls");
        await lilith.HandleInputAsync("/new");
        // /new leaves only the system message in the history.
        Assert.Single(lilith.History);
        await lilith.HandleInputAsync("/history");
        await lilith.HandleInputAsync("/history 1");
        // An out-of-range number and a non-numeric argument give different messages.
        await lilith.HandleInputAsync("/history 9");
        await lilith.HandleInputAsync("/history x");

        Assert.Contains("No saved chats found.\n", _log.Text());
        Assert.Matches(@"1\. Tell me about owls \(.+, 5 messages\)\n", _log.Text());
        Assert.Contains("Loaded saved chat #1.\nSaved chat #9 was not found.\nUsage: /history or /history <number>\n", _log.Text());
        // The loaded chat ends with the echoed reply to the owl message.
        Assert.Equal("You said: Tell me about owls", lilith.History[^1].Content);
        // Exit is matched case-insensitively and returns keepGoing false.
        Assert.Equal((false, null), await lilith.HandleInputAsync("EXIT"));
    }

    [Fact]
    public async Task Worker_RunsATaskWithoutAGreeting()
    {
        TestHost.UseFreshHistory();
        var worker = new Lilith.Agent.Lilith(_log.Add, new LilithCredentials("gemma4", "You are Lilith, a worker agent."));

        // PrepareWorkerAsync replaces BootAsync: there is no greeting exchange and no "===" banner
        // in the log.
        await worker.PrepareWorkerAsync();
        var reply = await worker.RunTaskAsync("call get_date");

        // get_date answers as weekday, then date, from the local clock.
        Assert.Equal($"get_date: {DateTime.Now:dddd, yyyy-MM-dd}", reply);
        Assert.Equal(5, worker.History.Count);
        Assert.DoesNotContain("===", _log.Text());
    }

    [Fact]
    public async Task ContextWarning_IsLoggedWhenTheWindowFillsUp()
    {
        var lilith = NewLilith();
        // OLLAMA_HOST is set after construction but before boot, pointing at a server that reports
        // a context length of 200, so the boot exchange alone fills most of the window.
        Environment.SetEnvironmentVariable("OLLAMA_HOST", TestHost.StartStandIn(contextLength: "200"));

        await lilith.BootAsync();

        Assert.Matches(@"⚠ Context window is \d+% full — history is getting long\.", _log.Text());
    }

    [Fact]
    public async Task CreateClient_WithoutAServer_NamesTheAddress()
    {
        // With nothing listening and server start turned off, CreateClient throws
        // InvalidOperationException whose message names the address.
        var address = TestHost.ClosedAddress();
        Environment.SetEnvironmentVariable("OLLAMA_HOST", address);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            OllamaClient.CreateClient("gemma4", "You are Lilith.", new Logger(_log.Add), startServerIfNotRunning: false));

        Assert.Contains(address, error.Message);
    }
}
