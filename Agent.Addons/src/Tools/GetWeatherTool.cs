/*
 * Gives the model a get_weather tool that invents a sky and temperature from the city name instead
 * of asking a forecast service. Register adds it with a schema requiring a string "city". Invoke
 * reads that value through ParseCity, and when none is usable it answers with an error text, not
 * an exception.
 */
using System.Text.Json;
using Agent.Core.ToolCalling;

namespace Agent.Addons.Tools;

/// <summary>Example tool with mocked data — replace with your integration.</summary>
public static class GetWeatherTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "get_weather";

    /// <summary>
    /// Registers the tool on <paramref name="registry"/>.
    /// </summary>
    public static void Register(ToolRegistry registry)
    {
        registry.Register(new AgentTool(
            Name,
            "Returns example weather for a city (demo addon; not a live forecast API).",
            Invoke,
            ParametersSchema));
    }

    private static object ParametersSchema => new
    {
        type = "object",
        properties = new
        {
            city = new
            {
                type = "string",
                description = "City or place name to describe weather for."
            }
        },
        required = new[] { "city" }
    };

    private static string Invoke(string argumentsJson)
    {
        var city = ParseCity(argumentsJson);
        if (string.IsNullOrWhiteSpace(city))
        {
            return "Error: Provide a city name (JSON property \"city\").";
        }

        // Case is ignored, so "Paris" and "paris" match; .NET randomizes string hashes per
        // process, so a city's weather holds only within one run.
        var seed = city.GetHashCode(StringComparison.OrdinalIgnoreCase);
        var conditions = new[] { "Sunny", "Partly cloudy", "Light rain", "Clear", "Overcast" } ;
        var sky = conditions[Math.Abs(seed) % conditions.Length];
        // Stays within 10 to 29°C; a hash of 47 gives "Light rain" (47 % 5 = 2) and 10 + 7 = 17°C.
        var temp = 10 + (Math.Abs(seed) % 20);
        return $"Example weather for {city}: {sky}, about {temp}°C (demo data from Agent-Addons).";
    }

    private static string ParseCity(string argumentsJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            if (doc.RootElement.TryGetProperty("city", out var prop))
            {
                // A non-string "city" makes GetString throw, which the catch below handles, so it
                // too ends as the empty result.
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
