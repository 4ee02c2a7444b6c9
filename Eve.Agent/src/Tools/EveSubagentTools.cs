/*
 * Registers Eve's three management tools on a ToolRegistry. Each handler receives the model's
 * arguments as a JSON string and returns text for the model. Spawn and talk first parse and
 * validate their arguments and return an "Error:" string without touching the registry when that
 * fails. Otherwise they block on the async registry call with GetAwaiter().GetResult(), because
 * the handlers return plain strings. The name constants are also used in the registry's error
 * text, and the schema objects describe each tool's arguments to the model.
 */
using System.Text.Json;
using Agent.Core.Logging;
using Agent.Core.ToolCalling;
using Eve.Agent.Subagents;

namespace Eve.Agent.Tools;

/// <summary>
/// Management tools for Eve only: spawn Lilith workers, delegate tasks to them.
/// </summary>
public static class EveSubagentTools
{
    /// <summary>
    /// These names must stay in step with the tool names written into Eve's system prompt and the
    /// registry's error messages.
    /// </summary>
    public const string SpawnLilithName = "spawn_lilith";
    public const string TalkToLilithName = "talk_to_lilith";
    public const string ListLilithName = "list_lilith_subagents";

    /// <summary>
    /// Each handler captures the shared worker registry; the list handler ignores its arguments.
    /// </summary>
    public static void Register(ToolRegistry registry, LilithSubagentRegistry subagents, Logger logger)
    {
        registry.Register(new AgentTool(
            SpawnLilithName,
            "Create a Lilith worker subagent. Use before assigning work. Workers have get_time and get_date; you do not.",
            args => SpawnInvoke(subagents, args),
            SpawnSchema));

        registry.Register(new AgentTool(
            TalkToLilithName,
            "Send a task message to a Lilith worker by agent_id. The worker runs tools and returns the result.",
            args => TalkInvoke(subagents, logger, args),
            TalkSchema));

        registry.Register(new AgentTool(
            ListLilithName,
            "List Lilith worker subagents you have spawned.",
            _ => subagents.List(),
            ListSchema));
    }

    /// <summary>
    /// A new anonymous object on each access; only agent_id and role are required, and instructions
    /// stay optional.
    /// </summary>
    private static object SpawnSchema => new
    {
        type = "object",
        properties = new
        {
            agent_id = new { type = "string", description = "Unique id, e.g. time-worker" },
            role = new { type = "string", description = "Short role label, e.g. Time specialist" },
            instructions = new { type = "string", description = "Optional extra worker instructions" }
        },
        required = new[] { "agent_id", "role" }
    };

    private static object TalkSchema => new
    {
        type = "object",
        properties = new
        {
            agent_id = new { type = "string", description = "Id of an existing Lilith worker" },
            message = new { type = "string", description = "Task or question for the worker" }
        },
        required = new[] { "agent_id", "message" }
    };

    /// <summary>
    /// An object with no properties, since listing takes no arguments.
    /// </summary>
    private static object ListSchema => new { type = "object", properties = new { } };

    /// <summary>
    /// A parse failure is returned as the tool result, and SpawnAsync is never called.
    /// </summary>
    private static string SpawnInvoke(LilithSubagentRegistry subagents, string argumentsJson)
    {
        if (!TryParseSpawn(argumentsJson, out var agentId, out var role, out var instructions, out var error))
            return error;

        return subagents.SpawnAsync(agentId, role, instructions).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The delegation notice is logged before the blocking call, so it shows before the worker's
    /// own output.
    /// </summary>
    private static string TalkInvoke(LilithSubagentRegistry subagents, Logger logger, string argumentsJson)
    {
        if (!TryParseTalk(argumentsJson, out var agentId, out var message, out var error))
            return error;

        logger.WriteLine(nameof(Eve), $"Delegating to Lilith '{agentId}'…", color: "#00FFFF");
        return subagents.TalkAsync(agentId, message).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Every out value is set first, so each return path leaves them defined. agent_id and role are
    /// trimmed here; instructions are trimmed later by BuildWorkerPrompt. GetString throws
    /// InvalidOperationException for a non-string such as {"agent_id": 5}, and so does
    /// TryGetProperty when the root is not an object; both are reported as invalid JSON.
    /// </summary>
    private static bool TryParseSpawn(
        string argumentsJson,
        out string agentId,
        out string role,
        out string? instructions,
        out string error)
    {
        agentId = "";
        role = "";
        instructions = null;
        error = "";
        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            var root = doc.RootElement;
            agentId = root.TryGetProperty("agent_id", out var idElem) ? idElem.GetString()?.Trim() ?? "" : "";
            role = root.TryGetProperty("role", out var roleElem) ? roleElem.GetString()?.Trim() ?? "" : "";
            instructions = root.TryGetProperty("instructions", out var instElem) ? instElem.GetString() : null;

            if (string.IsNullOrEmpty(agentId))
            {
                error = "Error: agent_id is required.";
                return false;
            }

            if (string.IsNullOrEmpty(role))
            {
                error = "Error: role is required.";
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            error = $"Error: invalid JSON — {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Same parsing rules as TryParseSpawn, but a missing agent_id or message gives one combined
    /// error.
    /// </summary>
    private static bool TryParseTalk(
        string argumentsJson,
        out string agentId,
        out string message,
        out string error)
    {
        agentId = "";
        message = "";
        error = "";
        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            var root = doc.RootElement;
            agentId = root.TryGetProperty("agent_id", out var idElem) ? idElem.GetString()?.Trim() ?? "" : "";
            message = root.TryGetProperty("message", out var msgElem) ? msgElem.GetString()?.Trim() ?? "" : "";

            if (string.IsNullOrEmpty(agentId) || string.IsNullOrEmpty(message))
            {
                error = "Error: agent_id and message are required.";
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            error = $"Error: invalid JSON — {ex.Message}";
            return false;
        }
    }
}
