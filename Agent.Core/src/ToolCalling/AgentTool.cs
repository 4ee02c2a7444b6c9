namespace Agent.Core.ToolCalling;

/// <summary>A tool the language model may call: its name, what it does, its JSON schema and its handler.</summary>
public class AgentTool
{
    /// <summary>Creates a tool; <paramref name="invoke"/> takes the call's arguments as JSON text and returns the result text.</summary>
    public AgentTool(string name, string description, Func<string, string> invoke, object? parametersSchema)
    {
        Name = name;
        Description = description;
        Invoke = invoke;
        ParametersSchema = parametersSchema;
    }

    /// <summary>Tool id exposed to the language model.</summary>
    public string Name { get; }

    /// <summary>Shown to the model when deciding to call the tool.</summary>
    public string Description { get; }

    /// <summary>Runs the tool on its JSON arguments.</summary>
    public Func<string, string> Invoke { get; }

    /// <summary>JSON schema of the arguments; null for a tool that takes none.</summary>
    public object? ParametersSchema { get; }
}
