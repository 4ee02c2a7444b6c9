/*
 * Keeps named Lilith worker agents in memory, keyed by id without regard to case. SpawnAsync
 * builds a worker prompt, creates and prepares a Lilith, and stores it with its role and creation
 * time. TalkAsync forwards a task to an existing worker and returns its reply, and List renders
 * the workers as text. Bad input and missing workers come back as "Error:" strings rather than
 * exceptions, so they can be returned to the model as tool results.
 */
using Agent.Core.Logging;
using Eve.Agent.Tools;
using Lilith.Agent;

namespace Eve.Agent.Subagents;

/// <summary>
/// In-process Lilith worker subagents spawned by Eve.
/// </summary>
public sealed class LilithSubagentRegistry
{
    private readonly Action<LogEntry> _onLog;
    private readonly string _model;
    /// <summary>
    /// Case-insensitive, so "Time-Worker" and "time-worker" name the same worker.
    /// </summary>
    private readonly Dictionary<string, LilithSubagentEntry> _agents = new(StringComparer.OrdinalIgnoreCase);

    public LilithSubagentRegistry(Action<LogEntry> onLog, string model)
    {
        _onLog = onLog;
        _model = model;
    }

    public IReadOnlyDictionary<string, LilithSubagentEntry> Agents => _agents;

    /// <summary>
    /// The id is trimmed before lookup, and an existing id returns a message without replacing the
    /// worker. Workers are prepared with startServerIfNotRunning false, and Created is recorded in
    /// UTC.
    /// </summary>
    public async Task<string> SpawnAsync(string agentId, string role, string? instructions)
    {
        if (string.IsNullOrWhiteSpace(agentId))
            return "Error: agent_id is required.";

        var id = agentId.Trim();
        if (_agents.ContainsKey(id))
            return $"Lilith worker '{id}' already exists (role: {_agents[id].Role}).";

        var workerPrompt = BuildWorkerPrompt(role, instructions);
        var lilith = new Lilith.Agent.Lilith(_onLog, new LilithCredentials(_model, workerPrompt));
        await lilith.PrepareWorkerAsync(startServerIfNotRunning: false);

        _agents[id] = new LilithSubagentEntry(lilith, role.Trim(), DateTimeOffset.UtcNow);
        return $"Spawned Lilith worker '{id}' (role: {role}).";
    }

    /// <summary>
    /// Both arguments must be non-blank; lookup uses the trimmed id and the worker receives the
    /// trimmed message.
    /// </summary>
    public async Task<string> TalkAsync(string agentId, string message)
    {
        if (string.IsNullOrWhiteSpace(agentId))
            return "Error: agent_id is required.";
        if (string.IsNullOrWhiteSpace(message))
            return "Error: message is required.";

        if (!_agents.TryGetValue(agentId.Trim(), out var entry))
            return $"Error: No Lilith worker '{agentId}'. Use {EveSubagentTools.SpawnLilithName} first or {EveSubagentTools.ListLilithName}.";

        return await entry.Agent.RunTaskAsync(message.Trim());
    }

    /// <summary>
    /// One line per worker in dictionary enumeration order, with the creation time shown in local
    /// "g" format.
    /// </summary>
    public string List()
    {
        if (_agents.Count == 0)
            return "No Lilith workers spawned yet.";

        var lines = _agents.Select(kv =>
            $"- {kv.Key}: {kv.Value.Role} (since {kv.Value.Created.LocalDateTime:g})");
        return "Lilith workers:\n" + string.Join("\n", lines);
    }

    /// <summary>
    /// Appends the trimmed role and then the trimmed instructions to the fixed text, e.g. role "
    /// Time specialist " adds " Your role: Time specialist."; blank values add nothing.
    /// </summary>
    private static string BuildWorkerPrompt(string role, string? instructions)
    {
        var prompt = "You are Lilith, a worker agent. You execute tasks directly using get_time and get_date only. "
            + "You do not delegate, spawn other agents, or refuse tool use when the task needs the clock or calendar. "
            + "Reply with the factual result.";

        if (!string.IsNullOrWhiteSpace(role))
            prompt += $" Your role: {role.Trim()}.";

        if (!string.IsNullOrWhiteSpace(instructions))
            prompt += $" {instructions.Trim()}";

        return prompt;
    }
}

/// <summary>
/// Immutable record of a worker with its trimmed role and UTC creation time.
/// </summary>
public sealed class LilithSubagentEntry
{
    public LilithSubagentEntry(Lilith.Agent.Lilith agent, string role, DateTimeOffset created)
    {
        Agent = agent;
        Role = role;
        Created = created;
    }

    public Lilith.Agent.Lilith Agent { get; }
    public string Role { get; }
    public DateTimeOffset Created { get; }
}
