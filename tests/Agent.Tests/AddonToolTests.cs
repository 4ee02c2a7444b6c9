/*
 * Builds a ToolRegistry the way a host would, with the default clock tools plus the Agent.Addons
 * tools, and invokes tools by name with raw JSON argument text, checking the exact strings the
 * model would read back. Every failure comes back as text rather than an exception: missing or
 * malformed arguments, unknown tool names, and exceptions thrown inside a tool all become "Error:
 * ..." strings. The launcher test rewrites the process-wide PATH and restores it in finally.
 */
using Agent.Addons;
using Agent.Core.ToolCalling;

namespace Agent.Tests;

/// <summary>The Agent.Addons tools and the default clock tools, invoked through a registry as the model would.</summary>
public class AddonToolTests
{
    /// <summary>
    /// Each test gets a new registry, so the OnVoiceChanged handler and the throwing "fail" tool
    /// added below never reach another test.
    /// </summary>
    private static ToolRegistry Registry()
    {
        var registry = ToolRegistry.CreateDefault();
        AddonTools.Register(registry);
        return registry;
    }

    [Fact]
    public void GetWeather_AnswersForACity_AndAsksForAMissingOne()
    {
        var registry = Registry();

        // Only the shape of the forecast is pinned: a condition made of letters and a whole-number
        // temperature after the city name.
        Assert.Matches(@"^Example weather for Paris: [A-Za-z ]+, about \d+°C", registry.Invoke("get_weather", """{"city":"Paris"}"""));
        Assert.Equal("Error: Provide a city name (JSON property \"city\").", registry.Invoke("get_weather", "{}"));
    }

    [Fact]
    public void ChangeVoice_TellsTheHost_AndAsksForAMissingVoice()
    {
        var registry = Registry();
        var voices = new List<string>();
        // The list records every voice the registry passes on to the host, so the asserts can
        // count how many reports were sent.
        registry.OnVoiceChanged += voices.Add;

        // The voice argument is trimmed before use, so " bf_emma " is both reported and passed on
        // as "bf_emma".
        Assert.Equal("Success: TTS voice changed to 'bf_emma'.", registry.Invoke("change_voice", """{"voice":" bf_emma "}"""));
        // Text that is not JSON gets the same missing-voice error as an absent property, so only
        // the first call reaches the host and the list ends with one entry.
        Assert.Equal("Error: Provide a voice ID (JSON property \"voice\").", registry.Invoke("change_voice", "not json"));
        Assert.Equal(["bf_emma"], voices);
    }

    [Fact]
    public void CreateCSharpConsole_MakesAProject_AndReportsBadArguments()
    {
        var registry = Registry();
        var output = Path.Combine(TestHost.TempFolder(), "Demo");

        var result = registry.Invoke("create_csharp_console", $$"""{"name":"Demo","output":"{{output}}"}""");

        // Only the prefix is checked, so the tool may append more text after the location.
        Assert.StartsWith($"Created Console App 'Demo' at '{output}'.", result);
        // The project file on disk shows the project was actually written, not just reported.
        Assert.True(File.Exists(Path.Combine(output, "Demo.csproj")));
        // A name made only of spaces counts as missing.
        Assert.Equal("Error: Provide a project name (JSON property \"name\").", registry.Invoke("create_csharp_classlib", """{"name":"  "}"""));
        // Unlike change_voice, the project tools report unparseable JSON as its own error.
        Assert.StartsWith("Error: Invalid JSON arguments", registry.Invoke("create_csharp_xunit", "{name"));
    }

    [Fact]
    public void OpenApplications_StartTheLauncher_OrSayWhyNot()
    {
        var registry = Registry();
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // A folder under TestHost.Root is put ahead of the existing PATH, so the launchers are
            // looked up there first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestHost.Root, "stubs", "bin") + Path.PathSeparator + path);
            Assert.Equal("Opened Google Chrome.", registry.Invoke("open_chrome", "{}"));
            Assert.Equal("Opened Notepad.", registry.Invoke("open_notepad", "{}"));

            // With PATH holding only a temp folder, the launcher cannot be found, and the tool
            // reports the failure as text instead of throwing.
            Environment.SetEnvironmentVariable("PATH", TestHost.TempFolder());
            Assert.StartsWith("Failed to open Google Chrome:", registry.Invoke("open_chrome", "{}"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void ClockTools_AnswerFromTheLocalClock_AndUnknownOrThrowingToolsGiveAnError()
    {
        var registry = Registry();

        Assert.Matches(@"^\d\d:\d\d:\d\d$", registry.Invoke("get_time", "{}"));
        // Only the date part is matched, so get_date may add more text around it, such as the
        // weekday.
        Assert.Contains(DateTime.Now.ToString("yyyy-MM-dd"), registry.Invoke("get_date", "{}"));
        Assert.Equal("Error: Unknown tool 'fly'.", registry.Invoke("fly", "{}"));
        // The handler always throws, which shows that Invoke catches the exception and puts its
        // message into the error text.
        registry.Register(new AgentTool("fail", "Always throws.", _ => throw new IOException("disk full"), null));
        Assert.Equal("Error: Tool 'fail' failed: disk full", registry.Invoke("fail", "{}"));
    }
}
