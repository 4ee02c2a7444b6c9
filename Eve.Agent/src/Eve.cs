/*
 * Eve is a manager chat agent: it wraps an Ollama chat client whose only tools spawn, list and
 * talk to Lilith worker subagents. BootAsync (interactive, with banner and greeting) or
 * PrepareManagerAsync (quiet) must run first, because both create the client through
 * InitializeOllamaAsync, and every member that uses `_client!` fails until then. HandleInputAsync
 * routes a console line to the /history handler, exit, /new or ChatAsync. ChatAsync streams the
 * reply and then logs token counts from the last two history entries. The worker registry is built
 * once in the constructor and shared with every tool registry built later.
 */
using Agent.Core.Logging;
using Agent.Core.Ollama;
using Agent.Core.ToolCalling;
using Eve.Agent.Subagents;
using Eve.Agent.Tools;

namespace Eve.Agent;

public class Eve
{
    /// <summary>
    /// Used as the system prompt when the constructor gets no credentials; the tool names it
    /// mentions are the ones EveSubagentTools registers.
    /// </summary>
    public const string DefaultSystemPrompt =
        "You are Eve, a management agent. You NEVER perform tasks yourself and you do NOT have get_time or get_date. "
        + "Lilith workers are your subagents — they alone run worker tools. "
        + "For every user request that needs facts or actions: "
        + "(1) list_lilith_subagents to see existing workers, "
        + "(2) spawn_lilith if no suitable worker exists, "
        + "(3) talk_to_lilith to delegate the task, "
        + "(4) summarize the worker reply for the user. "
        + "Example: for 'what time is it?' spawn a time-worker if needed, then talk_to_lilith asking for the current local time. "
        + "Greet the user warmly when the conversation begins.";

    private readonly EveCredentials _credentials;
    private readonly LilithSubagentRegistry _lilithSubagents;
    /// <summary>
    /// Null until InitializeOllamaAsync runs; History, ContextMax, ChatAsync and the conversation
    /// methods dereference it with `!` and throw before boot.
    /// </summary>
    private OllamaClient? _client;

    public bool IsBooted { get; private set; }

    /// <summary>
    /// IsBooted is cleared first and set again only at the end, so an exception in init, greeting
    /// or the readiness check leaves it false. The greeting is the first chat turn, and the
    /// readiness check runs after it.
    /// </summary>
    public async Task<string?> BootAsync(bool startServerIfNotRunning = true)
    {
        IsBooted = false;
        await InitializeOllamaAsync(startServerIfNotRunning);

        Logger.WriteLine("System", $"=== Eve Management Chat ({Credentials.Model} via Ollama) ===", color: "#00FFFF");
        Logger.WriteLine("System", "Eve delegates work to Lilith worker subagents. Type 'exit' to quit.\n", color: "#00FFFF");

        var greeting = await GreetAsync();
        EnsureChatReadiness();
        Logger.WriteLine("System", "", color: "#FFFFFF");

        IsBooted = true;
        return greeting;
    }

    /// <summary>
    /// A quiet start with no banner or greeting that does nothing when already booted; unlike
    /// BootAsync it does not start the server by default.
    /// </summary>
    public async Task PrepareManagerAsync(bool startServerIfNotRunning = false)
    {
        if (IsBooted)
            return;

        await InitializeOllamaAsync(startServerIfNotRunning);
        IsBooted = true;
    }

    /// <summary>
    /// Lazily prepares the manager on first use, and turns a null reply into "(no response)" so
    /// callers always get text.
    /// </summary>
    public async Task<string> RunManagementTaskAsync(string message)
    {
        if (!IsBooted)
            await PrepareManagerAsync();

        return await ChatAsync(message) ?? "(no response)";
    }

    public Task<string?> GreetAsync() => ChatAsync("Please greet the user.");

    /// <summary>
    /// Throws InvalidOperationException unless the client exists, the first history entry has the
    /// "system" role (any case) with non-blank content, and the context window is positive.
    /// </summary>
    private void EnsureChatReadiness()
    {
        if (_client is null)
            throw new InvalidOperationException("Ollama client was not initialized.");

        if (History.Count == 0 || !string.Equals(History[0].Role, "system", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Chat history was not seeded with a system prompt.");

        if (string.IsNullOrWhiteSpace(History[0].Content))
            throw new InvalidOperationException("System prompt content is missing.");

        if (ContextMax <= 0)
            throw new InvalidOperationException("Model context window was not initialized.");
    }

    public EveCredentials Credentials => _credentials;

    public Logger Logger { get; }

    public LilithSubagentRegistry LilithWorkers => _lilithSubagents;

    /// <summary>
    /// These pass through to the client and throw before it is created.
    /// </summary>
    public ChatHistory History => _client!.History;
    public int ContextMax => _client!.ContextMax;
    public int CurrentContextTokens => _client!.CurrentContextTokens;

    /// <summary>
    /// Writes the "Eve: " prefix, lets the client stream the reply, ends the line, then logs token
    /// usage; the images list is passed through unchanged.
    /// </summary>
    public async Task<string?> ChatAsync(string input, List<string>? images = null)
    {
        Logger.Write("Eve", "Eve: ", color: "#00FFFF");
        var reply = await _client!.StreamReply(input, images);
        Logger.WriteLine("Eve", "", color: "#00FFFF");
        LogTokenCounts();
        return reply;
    }

    /// <summary>
    /// Saves first so the current chat is persisted before the session is replaced and the history
    /// cleared.
    /// </summary>
    public void NewConversation()
    {
        _client!.SaveCurrentConversation();
        _client.StartNewSession();
        _client.ClearHistory();
        Logger.WriteLine("System", "New conversation started.", color: "#00FFFF");
    }

    public void SaveConversation()
    {
        _client!.SaveCurrentConversation();
    }

    public IReadOnlyList<ChatSessionSummary> ListConversations()
    {
        return _client!.ListSavedConversations();
    }

    public bool LoadConversation(int displayIndex)
    {
        return _client!.LoadSavedConversation(displayIndex);
    }

    public bool LoadConversation(string id)
    {
        return _client!.LoadSavedConversation(id);
    }

    /// <summary>
    /// Splits into at most two trimmed parts, e.g. "/history 3" gives ["/history", "3"] and loads
    /// chat 3, while "/history" alone lists the chats numbered from 1 and "/history abc" prints
    /// usage.
    /// </summary>
    public void HandleHistoryCommand(string input)
    {
        var parts = input.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 1)
        {
            var sessions = ListConversations();
            if (sessions.Count == 0)
            {
                Logger.WriteLine("History", "No saved chats found.", color: "#808080");
                return;
            }

            Logger.WriteLine("History", "Saved chats:", color: "#00FFFF");
            for (var i = 0; i < sessions.Count; i++)
            {
                var session = sessions[i];
                Logger.WriteLine("History", $"{i + 1}. {session.Title} ({session.UpdatedAt.LocalDateTime:g}, {session.MessageCount} messages)", color: "#808080");
            }
            Logger.WriteLine("History", "Use /history <number> to load a chat.", color: "#808080");
            return;
        }

        if (!int.TryParse(parts[1], out var number))
        {
            Logger.WriteLine("History", "Usage: /history or /history <number>", color: "#FF8800");
            return;
        }

        if (LoadConversation(number))
            Logger.WriteLine("History", $"Loaded saved chat #{number}.", color: "#00FFFF");
        else
            Logger.WriteLine("History", $"Saved chat #{number} was not found.", color: "#FF8800");
    }

    /// <summary>
    /// Treats the last two entries as prompt and completion, e.g. 120 and 45 log total 165; it logs
    /// nothing with fewer than two entries or when both counts are null.
    /// </summary>
    public void LogTokenCounts()
    {
        if (History.Count < 2) return;

        var prompt = History[^2].Tokens;
        var completion = History[^1].Tokens;

        if (prompt.HasValue || completion.HasValue)
            Logger.WriteLine("Tokens", $"prompt: {prompt ?? 0}  completion: {completion ?? 0}  total: {(prompt ?? 0) + (completion ?? 0)}", color: "#808080");
    }

    /// <summary>
    /// Without credentials the model is "gemma4"; the worker registry gets the same log sink and
    /// model, so Lilith workers run on Eve's model.
    /// </summary>
    public Eve(Action<LogEntry> onLog, EveCredentials? credentials = null)
    {
        _credentials = credentials ?? new EveCredentials("gemma4", DefaultSystemPrompt);
        Logger = new Logger(onLog);
        _lilithSubagents = new LilithSubagentRegistry(onLog, _credentials.Model);
    }

    /// <summary>
    /// ShouldContinue is false only for "exit" in any case. The /history check comes before the
    /// switch so that "/history n" with an argument is caught; other input is compared lowercased.
    /// </summary>
    public async Task<(bool ShouldContinue, string? Reply)> HandleInputAsync(string input)
    {
        if (input.Equals("/history", StringComparison.OrdinalIgnoreCase)
            || input.StartsWith("/history ", StringComparison.OrdinalIgnoreCase))
        {
            // A failed command is only logged; the chat goes on.
            TryCatchExtensions.TryCatchCustomMessage(new CatchLog("History", "History command failed.", Logger), () => HandleHistoryCommand(input));
            return (true, null);
        }

        return input.ToLowerInvariant() switch
        {
            "exit" => (false, null),
            // A failed /new is only logged; the chat goes on.
            "/new" => (TryCatchExtensions.ReturnTrueTryCatch(NewConversation, new CatchLog("System", "Failed to start new conversation.", Logger)) || true, null),
            _ => await HandleChatInputAsync(input)
        };
    }

    /// <summary>
    /// Any exception is swallowed and logged, and the chat continues with a null reply.
    /// </summary>
    private async Task<(bool ShouldContinue, string? Reply)> HandleChatInputAsync(string input)
    {
        try
        {
            var reply = await ChatAsync(input);
            return (true, reply);
        }
        catch
        {
            Logger.WriteLine(nameof(Eve), "Chat failed.", color: "#FF4444");
            return (true, null);
        }
    }

    /// <summary>
    /// Each call replaces the client and builds a fresh tool registry, and subscribes a warning
    /// that shows the context-usage percentage.
    /// </summary>
    private async Task InitializeOllamaAsync(bool startServerIfNotRunning)
    {
        _client = await OllamaClient.CreateClient(Credentials.Model, Credentials.SystemPrompt, Logger, startServerIfNotRunning);
        _client.ToolRegistry = BuildToolRegistry();
        _client.OnContextHighUsage += pct =>
            Logger.WriteLine("System", $"⚠ Context window is {pct}% full — history is getting long.", color: "#FF8800");
    }

    /// <summary>
    /// Only the three subagent tools are registered, so Eve itself never holds worker tools.
    /// </summary>
    private ToolRegistry BuildToolRegistry()
    {
        var registry = new ToolRegistry();
        EveSubagentTools.Register(registry, _lilithSubagents, Logger);
        return registry;
    }
}
