/*
 * Supplies the launch target for Notepad: notepad.exe on Windows and the bare name notepad on
 * every other system, both left for the shell to resolve.
 */
using Agent.Core.ToolCalling;

namespace Agent.Addons.Tools.Applications;

/// <summary>Opens Notepad (<c>notepad.exe</c> on Windows, <c>notepad</c> elsewhere).</summary>
public sealed class OpenNotepadTool : ApplicationOpenTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "open_notepad";

    /// <summary>Registers this tool on <paramref name="registry"/>.</summary>
    public static void Register(ToolRegistry registry) =>
        Register<OpenNotepadTool>(registry);

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string ApplicationName => "Notepad";

    /// <inheritdoc />
    protected override string GetExecutable()
    {
        if (OperatingSystem.IsWindows())
        {
            return "notepad.exe";
        }

        // If no notepad program is found, Process.Start throws and the base Open returns a failure
        // message.
        if (OperatingSystem.IsMacOS())
        {
            return "notepad";
        }

        return "notepad";
    }
}
