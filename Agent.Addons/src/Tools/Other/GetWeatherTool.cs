/*
 * Registers a demo "get_weather" tool that reads a "city" from JSON arguments and answers with
 * made-up weather derived from the city's hash. Register hands Invoke and the schema object to the
 * registry, and ParseCity turns any unusable input into an empty string.
 */
using System.Text.Json;
using Agent.Core.ToolCalling;

namespace Agent.Addons.Tools.Other;

public static class GetWeatherTool
{
    public const string Name = "get_weather";

    public static void Register(ToolRegistry registry)
    {
        registry.Register(new AgentTool(
            Name,
            "Returns example weather for a city (demo addon; not a live forecast API).",
            Invoke,
            ParametersSchema));
    }

    /// <summary>
    /// Anonymous object in JSON-schema shape declaring one required string property, "city".
    /// </summary>
    private static object ParametersSchema => new
    {
        type = "object",
        properties = new
        {
            city = new { type = "string", description = "City or place name to describe weather for." }
        },
        required = new[] { "city" },
    };

    private static string Invoke(string argumentsJson)
    {
        var city = ParseCity(argumentsJson);
        if (string.IsNullOrWhiteSpace(city))
            return "Error: Provide a city name (JSON property \"city\").";

        // Case-insensitive hashing gives "Paris" and "PARIS" the same answer; .NET randomizes
        // string hashes per process, so results are stable only within one run.
        var hash = city.GetHashCode(StringComparison.OrdinalIgnoreCase);
        var descriptors = new[] { "Sunny", "Partly cloudy", "Light rain", "Clear", "Overcast" };
        // Example: hash 47 picks index 47 % 5 = 2, "Light rain", and temperature 10 + 47 % 20 =
        // 17; temperatures span 10 to 29.
        var sky = descriptors[Math.Abs(hash) % descriptors.Length];
        var temp = 10 + Math.Abs(hash) % 20;
        return $"Example weather for {city}: {sky}, about {temp}°C (demo data from Agent-Addons).";
    }

    private static string ParseCity(string argumentsJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            // A missing or non-string "city", or malformed JSON, yields "", which Invoke reports
            // as the missing-city error.
            return doc.RootElement.TryGetProperty("city", out var el) ? el.GetString()?.Trim() ?? "" : "";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return "";
        }
    }
}
