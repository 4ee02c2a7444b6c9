namespace Agent.Core.ToolCalling;

/// <summary>The tools one agent offers to its model, looked up and invoked by name.</summary>
public class ToolRegistry
{
    private readonly Dictionary<string, AgentTool> _tools = new(StringComparer.Ordinal);

    /// <summary>Raised when a tool asks the host to switch the text-to-speech voice.</summary>
    public event Action<string>? OnVoiceChanged;

    /// <summary>The registered tools, in the order they were first registered.</summary>
    public IReadOnlyCollection<AgentTool> Tools => _tools.Values;

    /// <summary>A registry holding the clock tools <c>get_time</c> and <c>get_date</c>.</summary>
    public static ToolRegistry CreateDefault()
    {
        var registry = new ToolRegistry();
        registry.Register(new AgentTool("get_time", "Returns the current local time.", _ => DateTime.Now.ToString("HH:mm:ss"), null));
        registry.Register(new AgentTool("get_date", "Returns the current local date.", _ => DateTime.Now.ToString("dddd, yyyy-MM-dd"), null));
        return registry;
    }

    /// <summary>Adds a tool; a tool of the same name is replaced.</summary>
    public void Register(AgentTool tool) => _tools[tool.Name] = tool;

    /// <summary>Tells the host that the voice changed.</summary>
    public void InvokeVoiceChanged(string voice) => OnVoiceChanged?.Invoke(voice);

    /// <summary>
    /// Runs the tool named <paramref name="name"/>. The result goes back to the model, so an unknown
    /// tool or a throwing one gives an error text instead of ending the chat.
    /// </summary>
    public string Invoke(string name, string argumentsJson)
    {
        if (!_tools.TryGetValue(name, out var tool))
            return $"Error: Unknown tool '{name}'.";

        try
        {
            return tool.Invoke(argumentsJson);
        }
        catch (Exception ex)
        {
            return $"Error: Tool '{name}' failed: {ex.Message}";
        }
    }
}
