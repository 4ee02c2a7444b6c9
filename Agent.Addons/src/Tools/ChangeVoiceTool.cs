/*
 * Registers a change_voice tool whose handler reads a voice ID from the JSON arguments and passes
 * it to the same registry's voice-changed hook. Register captures the registry in the handler so
 * that Invoke can reach it. Any parse problem yields an empty ID and an error reply, and an
 * exception from the hook becomes an error string.
 */
using System.Text.Json;
using Agent.Core.ToolCalling;

namespace Agent.Addons.Tools;

/// <summary>Example tool that switches the text-to-speech voice.</summary>
public static class ChangeVoiceTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "change_voice";

    /// <summary>
    /// Registers the tool on <paramref name="registry"/>.
    /// </summary>
    public static void Register(ToolRegistry registry)
    {
        registry.Register(new AgentTool(
            Name,
            "Changes the text-to-speech (TTS) voice. Available voices include: af_heart, af_bella, af_sarah, af_nicole, af_sky, am_adam, am_michael, bf_emma, bf_isabella, bm_george, bm_lewis.",
            args => Invoke(registry, args),
            ParametersSchema));
    }

    private static object ParametersSchema => new
    {
        type = "object",
        properties = new
        {
            voice = new
            {
                type = "string",
                description = "The voice ID to switch to, e.g., 'af_bella' or 'bf_emma'."
            }
        },
        required = new[] { "voice" }
    };

    private static string Invoke(ToolRegistry registry, string argumentsJson)
    {
        // The voice names listed in the description are not checked here, so any non-blank trimmed
        // string is passed on.
        var voice = ParseVoice(argumentsJson);
        if (string.IsNullOrWhiteSpace(voice))
        {
            return "Error: Provide a voice ID (JSON property \"voice\").";
        }

        try
        {
            // Success is reported only when the hook returns without throwing.
            registry.InvokeVoiceChanged(voice);
            return $"Success: TTS voice changed to '{voice}'.";
        }
        catch (Exception ex)
        {
            return $"Error changing voice: {ex.Message}";
        }
    }

    private static string ParseVoice(string argumentsJson)
    {
        // Malformed JSON, a non-object root or a non-string voice all end as an empty ID, which
        // gives the same reply as a missing property.
        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            if (doc.RootElement.TryGetProperty("voice", out var prop))
            {
                return prop.GetString()?.Trim() ?? "";
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // fall through
        }

        return "";
    }
}
