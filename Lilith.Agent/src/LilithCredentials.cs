/*
 * Holds the model name and system prompt that Lilith boots with.
 */
namespace Lilith.Agent;

public record LilithCredentials(string Model = "gemma4",string SystemPrompt=Lilith.DefaultSystemPrompt);
