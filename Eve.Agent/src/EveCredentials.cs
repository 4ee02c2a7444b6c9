namespace Eve.Agent;

/// <summary>
/// Defaults match the fallback Eve's constructor applies when credentials are null.
/// </summary>
public record EveCredentials(string Model = "gemma4", string SystemPrompt = Eve.DefaultSystemPrompt);
