using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Agent.Core.Logging;
using Agent.Core.Memory;
using Agent.Core.ToolCalling;

namespace Agent.Core.Ollama;

/// <summary>
/// Chat with one model on a local Ollama server: streams replies to the logger, runs the tool calls
/// the model makes, and keeps, saves and loads the history.
/// </summary>
public class OllamaClient
{
    private const string ReplyColor = "#FFFFFF";
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly ChatHistoryStore _store = new();
    private readonly string _baseUrl;
    private readonly string _model;
    private readonly Logger _logger;
    private ToolRegistry _toolRegistry = new();

    private OllamaClient(string model, string systemPrompt, Logger logger, string baseUrl)
    {
        _model = model;
        _logger = logger;
        _baseUrl = baseUrl;
        History.Add("system", systemPrompt);
        var name = Regex.Match(systemPrompt, @"^\s*You are (\w+)");
        AgentName = name.Success ? name.Groups[1].Value : model;
    }

    /// <summary>Name the system prompt gives the agent ("You are Eve, …"), else the model name.</summary>
    public string AgentName { get; }

    /// <summary>The conversation, with the system prompt at index 0.</summary>
    public ChatHistory History { get; } = new();

    /// <summary>The model's context window in tokens.</summary>
    public int ContextMax { get; private set; }

    /// <summary>Prompt plus reply tokens of the last answer.</summary>
    public int CurrentContextTokens { get; private set; }

    /// <summary>Raised with the percentage used when an answer fills 80 % of the context window or more.</summary>
    public event Action<int>? OnContextHighUsage;

    /// <summary>The agent's memory, once <see cref="InitMemory"/> has run.</summary>
    public HierarchicalVectorMemory? Memory { get; private set; }

    /// <summary>Tools offered to the model; setting it while memory exists adds the memory tools.</summary>
    public ToolRegistry ToolRegistry
    {
        get => _toolRegistry;
        set
        {
            _toolRegistry = value;
            if (Memory != null)
                RegisterMemoryTools(value);
        }
    }

    /// <summary>
    /// Connects to the server at <c>OLLAMA_HOST</c> (else <c>http://localhost:11434</c>), starting
    /// <c>ollama serve</c> when asked to, and reads the model's context size.
    /// </summary>
    public static async Task<OllamaClient> CreateClient(string model, string systemPrompt, Logger logger, bool startServerIfNotRunning)
    {
        var host = Environment.GetEnvironmentVariable("OLLAMA_HOST")?.Trim().TrimEnd('/');
        var baseUrl = string.IsNullOrEmpty(host) ? "http://localhost:11434" : host.Contains("://") ? host : "http://" + host;
        var client = new OllamaClient(model, systemPrompt, logger, baseUrl);
        await client.EnsureServerAsync(startServerIfNotRunning).ConfigureAwait(false);
        client.ContextMax = await client.ReadContextLengthAsync().ConfigureAwait(false);
        return client;
    }

    /// <summary>Opens the memory kept in <paramref name="filePath"/>; the memory tools act on it from now on.</summary>
    public void InitMemory(string filePath) => Memory = new HierarchicalVectorMemory(filePath, _http, _baseUrl);

    /// <summary>
    /// Sends <paramref name="input"/>, streams the answer to the logger and runs the model's tool calls
    /// until it answers without any; returns the final answer.
    /// </summary>
    public async Task<string> StreamReply(string input, List<string>? images)
    {
        History.Add(new ChatMessage("user", input, images, null, null, null));
        while (true)
        {
            var answer = await PostChatAsync().ConfigureAwait(false);
            History.Add(new ChatMessage("assistant", answer.Content, null, answer.ToolCalls.Count > 0 ? answer.ToolCalls : null, null, null));
            if (answer.ToolCalls.Count == 0)
            {
                History[^2] = History[^2] with { Tokens = answer.PromptTokens };
                History[^1] = History[^1] with { Tokens = answer.ReplyTokens };
                CurrentContextTokens = answer.PromptTokens + answer.ReplyTokens;
                var percent = ContextMax > 0 ? CurrentContextTokens * 100 / ContextMax : 0;
                if (percent >= 80)
                    OnContextHighUsage?.Invoke(percent);
                return answer.Content;
            }

            foreach (var call in answer.ToolCalls)
            {
                _logger.WriteLine("Tools", $"→ {call.Function.Name} {call.Function.Arguments}", "#808080");
                var result = ToolRegistry.Invoke(call.Function.Name, call.Function.Arguments);
                History.Add(new ChatMessage("tool", result, null, null, call.Function.Name, null));
            }
        }
    }

    /// <summary>Saves the conversation under the current session id.</summary>
    public void SaveCurrentConversation() => _store.SaveSession(_model, History);

    /// <summary>Makes the next save go to a new session file.</summary>
    public void StartNewSession() => _store.StartNewSession();

    /// <summary>Drops every message but the system prompt.</summary>
    public void ClearHistory()
    {
        // History[0] is kept rather than rebuilt, so a memory snapshot added to the prompt survives.
        if (History.Count > 1)
            History.RemoveRange(1, History.Count - 1);
    }

    /// <summary>The saved chats, newest first.</summary>
    public IReadOnlyList<ChatSessionSummary> ListSavedConversations() => _store.ListSessions();

    /// <summary>Loads the saved chat numbered <paramref name="displayIndex"/> (1-based) in <see cref="ListSavedConversations"/>.</summary>
    public bool LoadSavedConversation(int displayIndex)
    {
        var sessions = ListSavedConversations();
        return displayIndex >= 1 && displayIndex <= sessions.Count && LoadSavedConversation(sessions[displayIndex - 1].Id);
    }

    /// <summary>Replaces the history with the saved chat <paramref name="id"/>; false when there is none.</summary>
    public bool LoadSavedConversation(string id)
    {
        var session = _store.LoadSession(id);
        if (session == null)
            return false;

        History.Clear();
        History.AddRange(session.Messages.Select(m => new ChatMessage(m.Role, m.Content, m.Images, null, null, m.Tokens)));
        return true;
    }

    private async Task EnsureServerAsync(bool startServerIfNotRunning)
    {
        if (await _http.IsReachableAsync(_baseUrl + "/").ConfigureAwait(false))
            return;

        if (startServerIfNotRunning && TryStartServer())
        {
            for (var attempt = 0; attempt < 60; attempt++)
            {
                await Task.Delay(500).ConfigureAwait(false);
                if (await _http.IsReachableAsync(_baseUrl + "/").ConfigureAwait(false))
                    return;
            }
        }

        throw new InvalidOperationException($"Ollama server is not reachable at {_baseUrl}.");
    }

    private bool TryStartServer()
    {
        try
        {
            _logger.WriteLine("System", $"Starting Ollama server for {_baseUrl}…", "#808080");
            var server = Process.Start(new ProcessStartInfo("ollama", "serve")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (server == null)
                return false;

            // The server's own log is drained, not shown, so it neither fills the pipe nor the chat.
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task<int> ReadContextLengthAsync()
    {
        using var response = await _http.SendAsync(HttpExtensions.JsonRequest($"{_baseUrl}/api/show", new { model = _model })).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        if (doc.RootElement.TryGetProperty("model_info", out var info))
        {
            foreach (var entry in info.EnumerateObject())
            {
                if (entry.Name.EndsWith(".context_length", StringComparison.Ordinal) && entry.Value.TryGetInt32(out var length))
                    return length;
            }
        }

        return 0;
    }

    private async Task<ChatAnswer> PostChatAsync()
    {
        var tools = ToolRegistry.Tools.Select(t => new
        {
            type = "function",
            function = new { name = t.Name, description = t.Description, parameters = t.ParametersSchema ?? new { type = "object", properties = new { } } },
        });
        var request = HttpExtensions.JsonRequest($"{_baseUrl}/api/chat", new { model = _model, messages = History, stream = true, tools });

        var answer = new ChatAnswer();
        var content = new StringBuilder();
        await foreach (var line in _http.ReadStreamLinesAsync(request).ConfigureAwait(false))
        {
            var chunk = line.Deserialize<ChatChunk>();
            if (chunk?.Message is { } message)
            {
                if (!string.IsNullOrEmpty(message.Content))
                {
                    content.Append(message.Content);
                    _logger.Write(AgentName, message.Content, ReplyColor);
                }

                if (message.ToolCalls != null)
                    answer.ToolCalls.AddRange(message.ToolCalls);
            }

            if (chunk?.Done == true)
            {
                answer.PromptTokens = chunk.PromptEvalCount ?? 0;
                answer.ReplyTokens = chunk.EvalCount ?? 0;
            }
        }

        answer.Content = content.ToString();
        return answer;
    }

    private void RegisterMemoryTools(ToolRegistry registry)
    {
        registry.Register(new AgentTool(
            "store_memory",
            "Stores a fact about the user at a hierarchical path such as user/name or user/pets/dog.",
            args => UseMemory(args, (memory, json) =>
            {
                var path = ReadArgument(json, "path");
                var content = ReadArgument(json, "content");
                if (string.IsNullOrWhiteSpace(path) || content == null)
                    return "Error: Provide path and content.";
                memory.StoreAsync(path, content).GetAwaiter().GetResult();
                return $"Success: Stored memory under path '{path}'.";
            }),
            new
            {
                type = "object",
                properties = new
                {
                    path = new { type = "string", description = "Hierarchical path, e.g. user/name." },
                    content = new { type = "string", description = "The fact to remember." },
                },
                required = new[] { "path", "content" },
            }));

        registry.Register(new AgentTool(
            "retrieve_memory",
            "Finds stored facts about the user by meaning (semantic search).",
            args => UseMemory(args, (memory, json) =>
            {
                var hits = memory.RetrieveAsync(ReadArgument(json, "query") ?? "", 5).GetAwaiter().GetResult();
                return hits.Count == 0 ? "No memories stored yet." : string.Join("\n", hits.Select(h => $"{h.Path}: {h.Value}"));
            }),
            new
            {
                type = "object",
                properties = new { query = new { type = "string", description = "What to look for, e.g. user name." } },
                required = new[] { "query" },
            }));

        registry.Register(new AgentTool(
            "get_memory_at_path",
            "Reads the fact stored at exactly this path, e.g. user/name.",
            args => UseMemory(args, (memory, json) =>
            {
                var path = ReadArgument(json, "path") ?? "";
                return memory.QueryPath(path) ?? $"No memory found at path '{path}'.";
            }),
            new
            {
                type = "object",
                properties = new { path = new { type = "string", description = "Exact hierarchical path." } },
                required = new[] { "path" },
            }));
    }

    /// <summary>Runs a memory tool on <see cref="Memory"/> as it is now, since the host may re-point it after boot.</summary>
    private string UseMemory(string argumentsJson, Func<HierarchicalVectorMemory, string, string> action) =>
        Memory == null ? "Error: Memory system is not initialized." : action(Memory, argumentsJson);

    private static string? ReadArgument(string argumentsJson, string name)
    {
        using var doc = JsonDocument.Parse(argumentsJson);
        return doc.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
    }

    private sealed class ChatAnswer
    {
        public string Content { get; set; } = "";
        public List<ToolCall> ToolCalls { get; } = new();
        public int PromptTokens { get; set; }
        public int ReplyTokens { get; set; }
    }

    private sealed record ChatChunk(
        [property: JsonPropertyName("message")] ChatMessage? Message,
        [property: JsonPropertyName("done")] bool Done,
        [property: JsonPropertyName("prompt_eval_count")] int? PromptEvalCount,
        [property: JsonPropertyName("eval_count")] int? EvalCount);
}
