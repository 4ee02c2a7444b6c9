using System.Text.Json.Serialization;
using Agent.Core.Logging;

namespace Agent.Core.Ollama;

/// <summary>One chat message as Ollama's <c>/api/chat</c> takes and returns it; <see cref="Tokens"/> stays local.</summary>
public record ChatMessage(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("images")] List<string>? Images,
    [property: JsonPropertyName("tool_calls")] List<ToolCall>? ToolCalls,
    [property: JsonPropertyName("tool_name")] string? ToolName,
    [property: JsonIgnore] int? Tokens);

/// <summary>A tool call the model asked for.</summary>
public record ToolCall([property: JsonPropertyName("function")] ToolCallFunction Function);

/// <summary>The called tool's name and its arguments as JSON text.</summary>
public record ToolCallFunction(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("arguments"), JsonConverter(typeof(ToolCallArgumentsConverter))] string Arguments);

/// <summary>A message as a saved chat session holds it.</summary>
public class SavedChatMessage
{
    /// <summary>system, user, assistant or tool.</summary>
    public string Role { get; set; } = string.Empty;

    /// <summary>The message text.</summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>Token count, when the model reported one.</summary>
    public int? Tokens { get; set; }

    /// <summary>Base64 images sent with the message.</summary>
    public List<string>? Images { get; set; }
}

/// <summary>A saved chat session read back from <see cref="ChatHistoryStore"/>.</summary>
public class SavedChatSession
{
    /// <summary>File id of the session.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Title made from the first real request.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Model the chat ran on.</summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>When the session was first saved.</summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>When the session was last saved.</summary>
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>The saved messages in order.</summary>
    public List<SavedChatMessage> Messages { get; set; } = new();
}

/// <summary>One line of the saved-chat list.</summary>
public record ChatSessionSummary(string Id, string Title, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, int MessageCount, string Model);

/// <summary>What <see cref="TryCatchExtensions"/> logs, and where, when an action throws.</summary>
public record CatchLog(string Sender, string Message, Logger Logger);
