/*
 * Wraps an Ollama chat client in an assistant that keeps persistent memory and uses tools.
 * BootAsync or PrepareWorkerAsync creates the client, points its memory at a memory.json file and
 * builds its tool registry. BootAsync then adds a snapshot of stored facts to the system prompt
 * and runs a greeting. HandleInputAsync routes each user line to exit, /new, /history or
 * ChatAsync. The workspace file tools send any user/ path to memory instead of disk. Members that
 * use `_client!` assume one of the two init methods has already run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Agent.Addons;
using Agent.Core;
using Agent.Core.Logging;
using Agent.Core.Memory;
using Agent.Core.Ollama;
using Agent.Core.ToolCalling;

namespace Lilith.Agent;

public class Lilith
{
    /// <summary>
    /// Being const lets it serve as a default parameter value, both in the constructor fallback and
    /// in the LilithCredentials record.
    /// </summary>
    public const string DefaultSystemPrompt = """
        You are Lilith, a helpful AI assistant with hierarchical vector memory.

        Memory (persistent facts about the user — preferences, job, pets, name, etc.):
        - Store facts with `store_memory` (path + content). Use hierarchical paths like `user/name`, `user/preferences/color`, `user/job`, `user/pets/dog`.
        - Recall facts with `retrieve_memory` (semantic search) or `get_memory_at_path` (exact path).
        - On greeting, call `retrieve_memory` for "user name" (or `get_memory_at_path` for `user/name`) before speaking. If no name is stored, ask and save with `store_memory` at `user/name`.
        - When the user says "store", "remember", or "memory", always use memory tools — never workspace file tools.

        Workspace files (documents, scripts, creative output only):
        - Use `write_workspace_file`, `read_workspace_file`, and `list_workspace_files` only for project files (e.g. hello.txt, notes.md) — not for user facts.
        - Never store user profile facts under workspace paths like `user/...`; those belong in memory.
        """;

    private readonly LilithCredentials _credentials;
    /// <summary>
    /// Read by GetMemoryFilePath and BuildToolRegistry, so a value set before init decides where
    /// memory lives and whether workspace tools are registered.
    /// </summary>
    private Workspace? _workspace;
    /// <summary>
    /// Stays null until InitializeOllamaAsync runs, and the `_client!` members throw
    /// NullReferenceException before then.
    /// </summary>
    private OllamaClient? _client;

    /// <summary>Whether <see cref="BootAsync"/> completed successfully and the agent is ready for chat.</summary>
    public bool IsBooted { get; private set; }

    /// <summary>
    /// Initializes the client, syncs memory, writes the banner, and runs an initial greeting stream.
    /// Chat is not considered listenable until this completes.
    /// </summary>
    public async Task<string> BootAsync(bool startServerIfNotRunning = true)
    {
        // Cleared first so that if any later step throws, the flag stays false and callers do not
        // chat with a half-initialized agent.
        IsBooted = false;

        // Order matters: the memory injection reads `_client.Memory` and History, and both exist
        // only after the client is created.
        await InitializeOllamaAsync(startServerIfNotRunning);
        await InjectMemoryContextIntoSystemPromptAsync();

        Logger.WriteLine("System", $"=== Lilith AI Chat ({Credentials.Model} via Ollama) ===", "#00FFFF");
        Logger.WriteLine("System", "Type your message and press Enter. Type 'exit' to quit.\n", "#00FFFF");

        // The greeting goes through ChatAsync, so it is streamed, logged and token-counted like
        // any other turn.
        var greeting = await GreetAsync();
        // Runs after the greeting, so a missing client, system prompt or context size throws here
        // and leaves IsBooted false.
        EnsureChatReadiness();

        Logger.WriteLine("System", "", "#FFFFFF");
        IsBooted = true;

        return greeting;
    }

    /// <summary>Readies the client and tools for work handed in by a manager, without banner or greeting.</summary>
    public async Task PrepareWorkerAsync(bool startServerIfNotRunning = false)
    {
        // An already booted agent is left alone, so its client, history and injected memory
        // snapshot are not replaced by a bare worker init.
        if (IsBooted)
            return;

        // Unlike BootAsync, this skips the memory snapshot, the banner, the greeting and the
        // readiness checks.
        await InitializeOllamaAsync(startServerIfNotRunning);
        IsBooted = true;
    }

    /// <summary>Runs one task from a manager and returns the worker's reply.</summary>
    public async Task<string> RunTaskAsync(string message)
    {
        // Lazy init uses PrepareWorkerAsync's default, which does not start the Ollama server.
        if (!IsBooted)
            await PrepareWorkerAsync();

        return await ChatAsync(message);
    }

    /// <summary>Sends a greeting prompt so the model decides what to say via tools/prompt.</summary>
    public Task<string> GreetAsync()
    {
        return ChatAsync(
            "Greet the user. First use retrieve_memory or get_memory_at_path to check for their name at user/name. If you find a name, greet them by name. If not, ask for their name and offer to remember it with store_memory.");
    }

    private void EnsureChatReadiness()
    {
        if (_client == null)
            throw new InvalidOperationException("Ollama client was not initialized.");

        // The first history entry must carry the role "system" (case-insensitive) with non-blank
        // content, because InjectMemoryContextIntoSystemPromptAsync edits History[0] on that
        // assumption.
        if (History.Count == 0 ||
            !string.Equals(History[0].Role, "system", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Chat history was not seeded with a system prompt.");
        }

        if (string.IsNullOrWhiteSpace(History[0].Content))
            throw new InvalidOperationException("System prompt content is missing.");

        if (ContextMax <= 0)
            throw new InvalidOperationException("Model context window was not initialized.");
    }

    public async Task<string> ChatAsync(string input, List<string>? images = null)
    {
        // The name prefix is written without a line break, and the empty WriteLine after the reply
        // closes the line.
        Logger.Write(Name, $"{Name}: ", "#FFFF00");
        var response = await _client!.StreamReply(input, images);
        Logger.WriteLine(Name, "", "#FFFF00");
        LogTokenCounts();
        return response;
    }

    /// <summary>Persists the current chat and starts a fresh conversation.</summary>
    public void NewConversation()
    {
        // Saving comes before the new session and the history clear, so the messages being
        // discarded are persisted first.
        _client!.SaveCurrentConversation();
        _client.StartNewSession();
        _client.ClearHistory();
        Logger.WriteLine("System", "New conversation started.", "#00FFFF");
    }

    /// <summary>Manually saves the current conversation.</summary>
    public void SaveConversation() => _client!.SaveCurrentConversation();

    /// <summary>Lists saved chats.</summary>
    public IReadOnlyList<ChatSessionSummary> ListConversations() => _client!.ListSavedConversations();

    /// <summary>Loads a saved chat by its display number.</summary>
    public bool LoadConversation(int displayIndex) => _client!.LoadSavedConversation(displayIndex);

    /// <summary>Loads a saved chat by its file id.</summary>
    public bool LoadConversation(string id) => _client!.LoadSavedConversation(id);

    /// <summary>Handles the /history command (no args lists saved chats, /history N loads chat #N).</summary>
    public void HandleHistoryCommand(string input)
    {
        // Splits into at most two trimmed, non-empty parts: "/history" and "/history " give one
        // part and list the chats, "/history 3" gives ["/history", "3"], and "/history x y" gives
        // "x y", which fails the parse.
        var parts = input.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 1)
        {
            var conversations = ListConversations();
            if (conversations.Count == 0)
            {
                Logger.WriteLine("History", "No saved chats found.", "#808080");
                return;
            }

            Logger.WriteLine("History", "Saved chats:", "#00FFFF");
            for (var i = 0; i < conversations.Count; i++)
            {
                var conversation = conversations[i];
                // Numbers are shown 1-based, and the number the user types back is passed to
                // LoadConversation(int) unchanged.
                Logger.WriteLine("History", $"{i + 1}. {conversation.Title} ({conversation.UpdatedAt.LocalDateTime:g}, {conversation.MessageCount} messages)", "#808080");
            }
            Logger.WriteLine("History", "Use /history <number> to load a chat.", "#808080");
            return;
        }

        if (!int.TryParse(parts[1], out var number))
        {
            Logger.WriteLine("History", "Usage: /history or /history <number>", "#FF8800");
            return;
        }

        if (LoadConversation(number))
            Logger.WriteLine("History", $"Loaded saved chat #{number}.", "#00FFFF");
        else
            Logger.WriteLine("History", $"Saved chat #{number} was not found.", "#FF8800");
    }

    public void LogTokenCounts()
    {
        // Assumes the last two history entries are the prompt and its completion. A missing count
        // is treated as 0, so prompt 120 and completion 45 print a total of 165, and nothing
        // prints when both counts are null.
        if (History.Count < 2) return;
        var prompt = History[^2];
        var completion = History[^1];
        if (prompt.Tokens.HasValue || completion.Tokens.HasValue)
        {
            Logger.WriteLine("Tokens",
                $"prompt: {prompt.Tokens ?? 0}  completion: {completion.Tokens ?? 0}  total: {(prompt.Tokens ?? 0) + (completion.Tokens ?? 0)}",
                "#808080");
        }
    }

    public async Task<(bool keepGoing, string? response)> HandleInputAsync(string input)
    {
        // Checked before the lowercase switch because /history takes an argument. The match
        // ignores case, so "/HISTORY 2" is routed here too.
        if (input.Equals("/history", StringComparison.OrdinalIgnoreCase) ||
            input.StartsWith("/history ", StringComparison.OrdinalIgnoreCase))
        {
            TryCatchExtensions.TryCatchCustomMessage(
                new CatchLog("History", "History command failed.", Logger),
                () => HandleHistoryCommand(input));

            // A failed command is only logged; the chat goes on.
            return (true, null);
        }

        // Input is lowercased before matching, so "Exit" and "EXIT" also end the loop. The `||
        // true` makes keepGoing true whatever ReturnTrueTryCatch returns.
        return input.ToLowerInvariant() switch
        {
            "exit" => (false, null),
            // A failed /new is only logged; the chat goes on.
            "/new" => (TryCatchExtensions.ReturnTrueTryCatch(
                () => NewConversation(),
                new CatchLog("System", "Failed to start new conversation.", Logger)) || true, null),
            _ => await HandleChatInputAsync(input)
        };
    }

    /// <summary>
    /// Catches every exception from the chat turn, logs it with its type name and returns (true,
    /// null). A caller can tell a failed turn only by the null response.
    /// </summary>
    private async Task<(bool keepGoing, string? response)> HandleChatInputAsync(string input)
    {
        try
        {
            var reply = await ChatAsync(input);
            return (true, reply);
        }
        catch (Exception ex)
        {
            Logger.WriteLine(Name, $"Chat failed: [{ex.GetType().Name}] {ex.Message}", "#FF4444");
            return (true, null);
        }
    }

    public Lilith(Action<LogEntry> onLog, LilithCredentials? credentials = null)
    {
        // With no credentials given, the agent uses model "gemma4" and DefaultSystemPrompt.
        _credentials=credentials??new LilithCredentials("gemma4",DefaultSystemPrompt);
        Logger = new Logger(onLog);
    }

    public LilithCredentials Credentials => _credentials;
    public Logger Logger { get; }

    /// <summary>Active project workspace. When set, memory uses its config folder.</summary>
    public Workspace? Workspace
    {
        get => _workspace;
        set
        {
            // Once a client exists, memory is re-pointed to the new workspace right away. The tool
            // registry is not rebuilt, so workspace tools still depend on BuildToolRegistry or an
            // explicit RegisterWorkspaceTools call.
            _workspace = value;
            if (_client != null)
                _client.InitMemory(GetMemoryFilePath());
        }
    }

    private string GetMemoryFilePath()
    {
        // Uses <ConfigFolder>/memory.json when a workspace with a non-blank config folder is set,
        // and otherwise memory.json in the application base directory.
        if (_workspace != null && !string.IsNullOrWhiteSpace(_workspace.ConfigFolder))
            return System.IO.Path.Combine(_workspace.ConfigFolder, "memory.json");

        return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "memory.json");
    }
    /// <summary>
    /// Falls back to "Lilith" before a client exists, so log prefixes still have a name.
    /// </summary>
    public string Name => _client?.AgentName ?? "Lilith";

    /// <summary>Fired when the model changes the voice so the host can switch TTS voices.</summary>
    public Action<string>? OnVoiceChanged { get; set; }
    /// <summary>
    /// These three forward to the client and throw before initialization.
    /// </summary>
    public ChatHistory History => _client!.History;
    public int ContextMax => _client!.ContextMax;
    public int CurrentContextTokens => _client!.CurrentContextTokens;


    private async Task InitializeOllamaAsync(bool startServerIfNotRunning)
    {
        _client = await OllamaClient.CreateClient(Credentials.Model,
            Credentials.SystemPrompt, Logger, startServerIfNotRunning);
        // The path is computed from the workspace set at this moment.
        _client.InitMemory(GetMemoryFilePath());
        // BuildToolRegistry checks Workspace now, so workspace tools exist only if Workspace was
        // set before this call.
        _client.ToolRegistry = BuildToolRegistry();
        // The handler is attached to each newly created client and reports the percentage the
        // client passes in.
        _client.OnContextHighUsage += pct =>
            Logger.WriteLine("System", $"⚠ Context window is {pct}% full — history is getting long.", "#FF8800");
    }

    /// <summary>Adds a short list of stored facts so the model can answer without blind retrieves.</summary>
    private async Task InjectMemoryContextIntoSystemPromptAsync()
    {
        // Does nothing when there is no memory store or no history slot to hold the system prompt.
        if (_client!.Memory == null || History.Count == 0)
            return;

        var leaves = _client.Memory.Leaves;
        if (leaves.Count == 0)
            return;

        var lines = new List<string>
        {
            "",
            "Known memory (use retrieve_memory / get_memory_at_path; do not read these from workspace):"
        };
        // Sorted by path ignoring case and capped at 24 leaves, so a large store cannot swell the
        // prompt. Each fact becomes a line such as "- user/job: teacher".
        foreach (var leaf in leaves.OrderBy(l => l.Path, StringComparer.OrdinalIgnoreCase).Take(24))
            lines.Add($"- {leaf.Path}: {leaf.Value}");

        var snapshot = string.Join("\n", lines);

        var system = History[0];
        // The "Known memory" check stops a second snapshot being appended when the prompt already
        // has one. Because `with` builds a new record, the entry must be written back into
        // History[0].
        if (!system.Content.Contains("Known memory", StringComparison.Ordinal))
            History[0] = system with { Content = system.Content.TrimEnd() + snapshot };

        // The body has no real awaits, so the method completes synchronously.
        await Task.CompletedTask;
    }

    private ToolRegistry BuildToolRegistry()
    {
        var registry = ToolRegistry.CreateDefault();
        // The lambda reads OnVoiceChanged each time the event fires, so a host can set or swap the
        // handler after boot.
        registry.OnVoiceChanged += voice => OnVoiceChanged?.Invoke(voice);
        AddonTools.Register(registry);
        
        if (Workspace != null)
        {
            RegisterWorkspaceTools(registry);
        }
        
        return registry;
    }

    public void RegisterWorkspaceTools(ToolRegistry registry)
    {
        // Each tool gets a name, a description for the model, a handler that receives the raw
        // arguments JSON string, and an anonymous object shaped as a JSON-schema parameter
        // description.
        registry.Register(new AgentTool(
            "write_workspace_file",
            "Writes a project/document file to the workspace output folder. Do NOT use for user facts — use store_memory with paths like user/name instead.",
            args => WriteWorkspaceFile(args),
            new
            {
                type = "object",
                properties = new
                {
                    path = new { type = "string", description = "Relative path/filename of the file to write in the output folder." },
                    content = new { type = "string", description = "The text content to write into the file." }
                },
                required = new[] { "path", "content" }
            }));

        registry.Register(new AgentTool(
            "read_workspace_file",
            "Reads a project/document file from the workspace (output, then config). Do NOT use for user facts — use retrieve_memory or get_memory_at_path.",
            args => ReadWorkspaceFile(args),
            new
            {
                type = "object",
                properties = new
                {
                    path = new { type = "string", description = "Relative path of the file to read." }
                },
                required = new[] { "path" }
            }));

        registry.Register(new AgentTool(
            "list_workspace_files",
            "Lists all files and subdirectories located inside both the config and output workspace folders.",
            _ => ListWorkspaceFiles(),
            null));
    }

    private string WriteWorkspaceFile(string argumentsJson)
    {
        // Checked at call time because Workspace can be set to null after the tools were
        // registered.
        if (Workspace == null)
            return "Error: Workspace is not initialized.";

        try
        {
            // Malformed JSON, or a non-string path or content (GetString throws), ends up in the
            // catch below and is returned as error text rather than thrown to the model loop.
            using var doc = JsonDocument.Parse(argumentsJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("path", out var pathProp) ||
                !root.TryGetProperty("content", out var contentProp))
            {
                return "Error: Missing path or content properties.";
            }

            var path = pathProp.GetString() ?? "";
            var content = contentProp.GetString() ?? "";

            if (string.IsNullOrWhiteSpace(path))
                return "Error: Path cannot be empty.";

            // Paths under user/ are stored in memory instead of on disk, which enforces the
            // prompt's rule that user facts never become workspace files.
            if (IsMemoryNamespacePath(path))
                return StoreViaMemory(path, content);

            // A null result means the path resolved outside the output folder, for example "../x"
            // or an absolute path elsewhere.
            var targetPath = GetSafePath(Workspace.OutputFolder, path);
            if (targetPath == null)
                return "Error: Access denied. Path is outside of output workspace directory.";

            var dir = System.IO.Path.GetDirectoryName(targetPath);
            // Missing parent folders are created, so "notes/drafts/a.md" works in an empty output
            // folder.
            if (dir != null && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);

            System.IO.File.WriteAllText(targetPath, content, System.Text.Encoding.UTF8);
            // The count is content.Length, which counts UTF-16 chars and not the UTF-8 bytes
            // written.
            return $"Success: Successfully wrote {content.Length} characters to file '{path}'.";
        }
        catch (Exception ex)
        {
            return "Error writing file: " + ex.Message;
        }
    }

    private string ReadWorkspaceFile(string argumentsJson)
    {
        if (Workspace == null)
            return "Error: Workspace is not initialized.";

        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("path", out var pathProp))
                return "Error: Missing path property.";

            var path = pathProp.GetString() ?? "";
            if (string.IsNullOrWhiteSpace(path))
                return "Error: Path cannot be empty.";

            if (IsMemoryNamespacePath(path))
                return ReadViaMemory(path);

            // The output folder is tried first, so a file with the same relative path in both
            // folders is read from output.
            var targetPath = GetSafePath(Workspace.OutputFolder, path);
            if (targetPath != null && System.IO.File.Exists(targetPath))
            {
                return System.IO.File.ReadAllText(targetPath, System.Text.Encoding.UTF8);
            }

            // Config is only a fallback for reads, while writes go only to output.
            var configTargetPath = GetSafePath(Workspace.ConfigFolder, path);
            if (configTargetPath != null && System.IO.File.Exists(configTargetPath))
            {
                return System.IO.File.ReadAllText(configTargetPath, System.Text.Encoding.UTF8);
            }

            return $"Error: File '{path}' not found in output or config folders.";
        }
        catch (Exception ex)
        {
            return "Error reading file: " + ex.Message;
        }
    }

    /// <summary>
    /// Lists both folders recursively with forward-slash relative paths and sizes. It has no
    /// try/catch, so file-system exceptions reach the tool caller.
    /// </summary>
    private string ListWorkspaceFiles()
    {
        if (Workspace == null)
            return "Error: Workspace is not initialized.";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Workspace Files & Directories:");
        sb.AppendLine();

        sb.AppendLine("1. Setup & Configuration Folder (Config):");
        if (System.IO.Directory.Exists(Workspace.ConfigFolder))
        {
            var configFiles = System.IO.Directory.GetFiles(Workspace.ConfigFolder, "*", System.IO.SearchOption.AllDirectories);
            if (configFiles.Length == 0)
                sb.AppendLine("   (Empty)");
            
            foreach (var file in configFiles)
            {
                var rel = System.IO.Path.GetRelativePath(Workspace.ConfigFolder, file).Replace('\\', '/');
                var size = new System.IO.FileInfo(file).Length;
                sb.AppendLine($"   - {rel} ({FormatSize(size)})");
            }
        }
        else
        {
            sb.AppendLine("   (Directory does not exist)");
        }

        sb.AppendLine();
        sb.AppendLine("2. Output & Creative Sandbox Folder (Output):");
        if (System.IO.Directory.Exists(Workspace.OutputFolder))
        {
            var outputFiles = System.IO.Directory.GetFiles(Workspace.OutputFolder, "*", System.IO.SearchOption.AllDirectories);
            if (outputFiles.Length == 0)
                sb.AppendLine("   (Empty)");

            foreach (var file in outputFiles)
            {
                var rel = System.IO.Path.GetRelativePath(Workspace.OutputFolder, file).Replace('\\', '/');
                var size = new System.IO.FileInfo(file).Length;
                sb.AppendLine($"   - {rel} ({FormatSize(size)})");
            }
        }
        else
        {
            sb.AppendLine("   (Directory does not exist)");
        }

        return sb.ToString();
    }

    private string StoreViaMemory(string path, string content)
    {
        if (_client?.Memory is null)
            return "Error: Memory system is not initialized.";

        try
        {
            Logger.WriteLine("Memory", $"Storing to memory path '{path}' (redirected from write_workspace_file)...", "#00FFFF");
            // Blocks on the async store because tool handlers here return strings synchronously.
            _client.Memory.StoreAsync(path, content).GetAwaiter().GetResult();
            return $"Success: Stored memory under path '{path}'.";
        }
        catch (Exception ex)
        {
            return "Error: " + ex.Message;
        }
    }

    private string ReadViaMemory(string path)
    {
        if (_client?.Memory is null)
            return "Error: Memory system is not initialized.";

        // An exact path match comes first, and only if it is null does the code fall back to a
        // semantic search limited to the single best hit.
        var exact = _client.Memory.QueryPath(path);
        if (exact != null)
            return exact;

        try
        {
            var hits = _client.Memory.RetrieveAsync(path, 1).GetAwaiter().GetResult();
            if (hits.Count > 0)
                return hits[0].Value;
        }
        catch (Exception ex)
        {
            return "Error: " + ex.Message;
        }

        return $"No memory found at path '{path}'.";
    }

    private static bool IsMemoryNamespacePath(string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        return normalized.StartsWith("user/", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("user", StringComparison.OrdinalIgnoreCase);
    }

    private static string? GetSafePath(string baseFolder, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(baseFolder))
            return null;

        // Both paths are made absolute so that ".." segments are resolved before the containment
        // test. With base /ws/out, "../cfg/x" becomes /ws/cfg/x and is rejected, and an absolute
        // relativePath replaces the base in Path.Combine and is rejected unless it lies under the
        // base.
        var fullBase = System.IO.Path.GetFullPath(baseFolder);
        var fullTarget = System.IO.Path.GetFullPath(System.IO.Path.Combine(fullBase, relativePath));
        // The trailing separator stops the sibling folder /ws/out2 from passing as inside /ws/out.
        // The comparison ignores case, and the base folder itself never matches.
        var basePrefix = System.IO.Path.EndsInDirectorySeparator(fullBase)
            ? fullBase
            : fullBase + System.IO.Path.DirectorySeparatorChar;

        if (fullTarget.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            return fullTarget;

        return null;
    }

    /// <summary>
    /// Uses binary units: 1536 gives "1.50 KB", 1048576 gives "1.00 MB", and 1023 gives "1023
    /// bytes". The F2 format follows the current culture's decimal separator.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1048576)
            return $"{(bytes / 1024.0 / 1024.0):F2} MB";
        if (bytes >= 1024)
            return $"{(bytes / 1024.0):F2} KB";
        return $"{bytes} bytes";
    }
}
