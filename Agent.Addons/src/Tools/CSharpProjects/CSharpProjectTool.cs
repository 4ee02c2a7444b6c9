/*
 * Turns a model tool call into a dotnet new run for one C# project template. RegisterAll creates
 * one instance per template subclass and registers its private Invoke with a schema that all of
 * them share. Invoke parses the name and optional output from the JSON arguments and hands them to
 * Create. Create starts the dotnet CLI with redirected output, waits for it and maps the exit code
 * and captured text into a user-facing message. No path throws to the model: parse errors, start
 * failures and non-zero exits all come back as text.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Agent.Core.ToolCalling;

namespace Agent.Addons.Tools.CSharpProjects;

/// <summary>
/// Base for LLM tools that scaffold a new .NET project with the <c>dotnet</c> CLI.
/// </summary>
public interface ICSharpProject
{
    /// <summary>Tool id exposed to the language model.</summary>
    string ToolName { get; }

    /// <summary>Short description shown to the model when deciding to call the tool.</summary>
    string ToolDescription { get; }

    /// <summary>Creates the project via the <c>dotnet</c> CLI and returns a user-facing result.</summary>
    string Create(string name, string? outputDirectory = null);
}

/// <summary>
/// Uses the <c>dotnet</c> CLI to instantiate a new C# project.
/// </summary>
public abstract class CSharpProjectTool : ICSharpProject
{
    /// <inheritdoc />
    public abstract string ToolName { get; }

    /// <inheritdoc />
    public virtual string ToolDescription =>
        $"Creates a new {ProjectKindName} C# project (dotnet new {TemplateShortName}). " +
        "Requires JSON: name (project name), optional output (folder path).";

    /// <summary>Template short name for <c>dotnet new &lt;template&gt;</c> (e.g. <c>console</c>).</summary>
    protected abstract string TemplateShortName { get; }

    /// <summary>User-facing project kind (e.g. Console App).</summary>
    protected abstract string ProjectKindName { get; }

    /// <summary>
    /// The schema is built anew on each access, and every template tool advertises the same one,
    /// with only name required.
    /// </summary>
    private static object ParametersSchema => new
    {
        type = "object",
        properties = new
        {
            name = new
            {
                type = "string",
                description = "Project name (also used as the default folder name)."
            },
            output = new
            {
                type = "string",
                description = "Optional output directory. Defaults to a folder named after the project."
            },
        },
        required = new[] { "name" },
    };

    /// <summary>
    /// Registers one tool that calls <see cref="CSharpProjectTool.Create"/>.
    /// </summary>
    public static void Register<TTool>(ToolRegistry registry)
        where TTool : CSharpProjectTool, new()
    {
        // The Invoke method group captures this instance, so every call to the tool uses it.
        CSharpProjectTool tool = new TTool();
        registry.Register(new AgentTool(
            tool.ToolName,
            tool.ToolDescription,
            tool.Invoke,
            ParametersSchema));
    }

    /// <summary>
    /// Registers all project template tools on <paramref name="registry"/>.
    /// </summary>
    public static void RegisterAll(ToolRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        Register<CreateConsoleProjectTool>(registry);
        Register<CreateClassLibraryProjectTool>(registry);
        Register<CreateWebEmptyProjectTool>(registry);

        Register<CreateGrpcProjectTool>(registry);
        Register<CreateWebApiProjectTool>(registry);
        Register<CreateWebApiAotProjectTool>(registry);
        Register<CreateMvcProjectTool>(registry);
        Register<CreateRazorProjectTool>(registry);
        Register<CreateBlazorProjectTool>(registry);
        Register<CreateBlazorWasmProjectTool>(registry);
        Register<CreateRazorClassLibraryProjectTool>(registry);

        Register<CreateWorkerProjectTool>(registry);

        Register<CreateWinFormsProjectTool>(registry);
        Register<CreateWinFormsLibraryProjectTool>(registry);
        Register<CreateWinFormsControlLibraryProjectTool>(registry);

        Register<CreateWpfProjectTool>(registry);
        Register<CreateWpfLibraryProjectTool>(registry);
        Register<CreateWpfCustomControlLibraryProjectTool>(registry);
        Register<CreateWpfUserControlLibraryProjectTool>(registry);

        Register<CreateMstestProjectTool>(registry);
        Register<CreateMstestPlaywrightProjectTool>(registry);
        Register<CreateNunitProjectTool>(registry);
        Register<CreateNunitPlaywrightProjectTool>(registry);
        Register<CreateXunitProjectTool>(registry);
    }

    /// <summary>
    /// Example: {"name":" Demo "} parses to the name Demo with no output, and Create then targets
    /// the folder Demo.
    /// </summary>
    private string Invoke(string argumentsJson)
    {
        if (!TryParseArguments(argumentsJson, out var name, out var output, out var error))
        {
            return error;
        }

        return Create(name, output);
    }

    /// <summary>
    /// Runs <c>dotnet new</c> with <c>--language C#</c> and returns a user-facing result.
    /// </summary>
    public string Create(string name, string? outputDirectory = null)
    {
        // Create repeats the blank-name check because it is public and may be called without going
        // through TryParseArguments.
        var projectName = name.Trim();
        if (string.IsNullOrWhiteSpace(projectName))
        {
            return "Error: Provide a project name (JSON property \"name\").";
        }

        // With no output given, the folder is the project name, relative to the process's current
        // directory. Path.GetFullPath below resolves it against that same directory for the
        // message.
        var outputPath = string.IsNullOrWhiteSpace(outputDirectory)
            ? projectName
            : outputDirectory.Trim();

        try
        {
            using var process = StartDotNetNew(projectName, outputPath);
            // Both streams are read to the end before WaitForExit, after which ExitCode is valid.
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();

            if (process.ExitCode == 0)
            {
                // Example: name Demo, no output and exit code 0 give Created Console App 'Demo' at
                // '<current dir>/Demo'. followed by the CLI's trimmed output on a new line.
                return $"Created {ProjectKindName} '{projectName}' at '{Path.GetFullPath(outputPath)}'.{FormatProcessOutput(stdout)}";
            }

            // On failure, stderr is preferred, then stdout, then a fixed message when both are
            // blank.
            return $"Failed to create {ProjectKindName} '{projectName}': {TrimOrDefault(stderr, stdout, "dotnet new returned a non-zero exit code.")}";
        }
        catch (Exception ex)
        {
            // This catches start failures such as a missing dotnet executable, the exception
            // thrown by StartDotNetNew and path errors from GetFullPath.
            return $"Failed to create {ProjectKindName} '{projectName}': {ex.Message}";
        }
    }

    private Process StartDotNetNew(string projectName, string outputPath)
    {
        // Redirecting output requires UseShellExecute to be false. CreateNoWindow keeps a console
        // window from appearing.
        var startInfo = new ProcessStartInfo
        {
            FileName = "dotnet",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Each ArgumentList entry is one argument, so names and paths with spaces need no manual
        // quoting. For Demo this runs dotnet new console -n Demo -o Demo --language C#.
        startInfo.ArgumentList.Add("new");
        startInfo.ArgumentList.Add(TemplateShortName);
        startInfo.ArgumentList.Add("-n");
        startInfo.ArgumentList.Add(projectName);
        startInfo.ArgumentList.Add("-o");
        startInfo.ArgumentList.Add(outputPath);
        startInfo.ArgumentList.Add("--language");
        startInfo.ArgumentList.Add("C#");

        // A null result is turned into an exception so that Create reports it through its catch.
        return Process.Start(startInfo)
            ?? throw new InvalidOperationException("Could not start dotnet CLI.");
    }

    private static bool TryParseArguments(
        string argumentsJson,
        out string name,
        out string? output,
        out string error)
    {
        // Every out parameter is set up front because each return path must assign them all.
        name = "";
        output = null;
        error = "";

        try
        {
            // A root that is not a JSON object makes TryGetProperty throw
            // InvalidOperationException, which the catch turns into an invalid-arguments error.
            using var doc = JsonDocument.Parse(argumentsJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("name", out var nameProp))
            {
                // A JSON null name becomes empty and fails the check below. A non-string value
                // throws InvalidOperationException.
                name = nameProp.GetString()?.Trim() ?? "";
            }

            if (root.TryGetProperty("output", out var outputProp))
            {
                var outputValue = outputProp.GetString()?.Trim();
                // A blank output stays null, so Create falls back to the project name as the
                // folder.
                if (!string.IsNullOrWhiteSpace(outputValue))
                {
                    output = outputValue;
                }
            }

            // This uses the same message as Create, so a missing name and a blank name read the
            // same.
            if (string.IsNullOrWhiteSpace(name))
            {
                error = "Error: Provide a project name (JSON property \"name\").";
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // InvalidOperationException: "name" or "output" is not a JSON string.
            error = $"Error: Invalid JSON arguments — {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Returns empty for blank output, otherwise the trimmed text prefixed with a newline so that
    /// it starts on its own line.
    /// </summary>
    private static string FormatProcessOutput(string stdout)
    {
        var trimmed = stdout.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? "" : "\n" + trimmed;
    }

    /// <summary>
    /// Example: a primary of "  " and a secondary of "done" yield done, and if both are blank the
    /// fallback is returned.
    /// </summary>
    private static string TrimOrDefault(string primary, string secondary, string fallback)
    {
        var text = primary.Trim();
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        text = secondary.Trim();
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }
}
