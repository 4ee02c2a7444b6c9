/*
 * Picks a Chrome launch target for each operating system for the shell-based launcher base class.
 * On Windows it probes known install folders and falls back to the bare name chrome. On macOS it
 * targets the binary inside the app bundle, and elsewhere it relies on google-chrome being found
 * on the search path.
 */
using Agent.Core.ToolCalling;

namespace Agent.Addons.Tools.Applications;

/// <summary>Opens the default Chrome install (Windows: common paths; macOS: app bundle; Linux: <c>google-chrome</c>).</summary>
public sealed class OpenChromeTool : ApplicationOpenTool
{
    /// <summary>Tool id exposed to the language model.</summary>
    public const string Name = "open_chrome";

    /// <summary>Registers this tool on <paramref name="registry"/>.</summary>
    public static void Register(ToolRegistry registry) =>
        Register<OpenChromeTool>(registry);

    /// <inheritdoc />
    public override string ToolName => Name;

    /// <inheritdoc />
    protected override string ApplicationName => "Google Chrome";

    /// <inheritdoc />
    protected override string GetExecutable()
    {
        if (OperatingSystem.IsWindows())
        {
            // A null probe result means no known install folder holds chrome.exe, so the shell is
            // left to resolve chrome.
            return ResolveWindowsChromePath() ?? "chrome";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "/Applications/Google Chrome.app/Contents/MacOS/Google Chrome";
        }

        return "google-chrome";
    }

    private static string? ResolveWindowsChromePath()
    {
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        // The folders are checked in this order: the per-user install first, then the machine-wide
        // 64-bit and 32-bit program folders. The first existing file wins.
        var candidates = new[]
        {
            Path.Combine(localApp, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe"),
        };

        return candidates.FirstOrDefault(File.Exists);
    }
}
