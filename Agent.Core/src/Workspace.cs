namespace Agent.Core;

/// <summary>A project workspace: the config folder (settings and memory.json) and the output folder the agent writes to.</summary>
public record Workspace(string ConfigFolder, string OutputFolder);
