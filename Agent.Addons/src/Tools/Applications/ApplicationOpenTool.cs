/*
 * Defines parameterless tools that launch a desktop application through the operating system
 * shell. A subclass supplies the tool name, display name and executable. Register creates one
 * instance of the subclass and wires that instance's Open into the registry, ignoring any argument
 * JSON the model sends. Open turns every outcome, including a failed launch, into a text result,
 * so the tool never throws back to its caller.
 */
using Agent.Core.ToolCalling;

namespace Agent.Addons.Tools.Applications;

/// <summary>
/// Base for LLM tools that launch a local application on this machine.
/// </summary>
public interface IApplicationOpen
{
    /// <summary>Tool id exposed to the language model.</summary>
    string ToolName { get; }

    /// <summary>Short description shown to the model when deciding to call the tool.</summary>
    string ToolDescription { get; }

    /// <summary>Launches the application if possible.</summary>
    string Open();
}

/// <summary>
/// Launches an application through the shell; registered without a parameters schema.
/// </summary>
public abstract class ApplicationOpenTool : IApplicationOpen
{
    /// <inheritdoc />
    public abstract string ToolName { get; }

    /// <inheritdoc />
    public virtual string ToolDescription => $"Opens {ApplicationName} on this machine.";

    /// <summary>User-facing application name (e.g. Firefox).</summary>
    protected abstract string ApplicationName { get; }

    /// <summary>Path or launcher name passed to <see cref="System.Diagnostics.Process.Start(System.Diagnostics.ProcessStartInfo)"/>.</summary>
    protected abstract string GetExecutable();

    /// <summary>Optional command-line arguments passed to the executable.</summary>
    protected virtual string? Arguments => null;

    /// <summary>
    /// Registers one tool that opens a single application; do not call on tool classes that register multiple tools.
    /// </summary>
    public static void Register<TTool>(ToolRegistry registry)
        where TTool : ApplicationOpenTool, new()
    {
        // There is one instance per registration, and the lambda below captures it, so all calls
        // to the tool share it.
        var tool = new TTool();
        registry.Register(new AgentTool(
            tool.ToolName,
            tool.ToolDescription,
            _ => tool.Open(),
            parametersSchema: null));
    }

    /// <summary>
    /// Resolves the executable via <see cref="GetExecutable"/> and starts it detached from <c>Agent-Core</c>.
    /// </summary>
    public string Open()
    {
        var executable = GetExecutable();
        // A blank executable is reported as text and is never passed to Process.Start.
        if (string.IsNullOrWhiteSpace(executable))
        {
            return $"Error: Could not resolve executable for {ToolName}.";
        }

        try
        {
            // UseShellExecute lets the shell resolve bare launcher names such as chrome or notepad
            // as well as full paths. The started process is not awaited.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = executable,
                Arguments = Arguments ?? "",
                UseShellExecute = true,
            });
            return $"Opened {ApplicationName}.";
        }
        catch (Exception ex)
        {
            // Any start failure, such as a program that cannot be found, becomes the tool's result
            // text.
            return $"Failed to open {ApplicationName}: {ex.Message}";
        }
    }
}
