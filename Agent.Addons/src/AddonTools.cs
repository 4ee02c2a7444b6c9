/*
 * Fills a caller-supplied tool registry with the addon tools in a fixed order: a weather demo, a
 * voice switcher, two application launchers and the full set of dotnet project scaffolding tools.
 */
using Agent.Addons.Tools;
using Agent.Addons.Tools.Applications;
using Agent.Addons.Tools.CSharpProjects;
using Agent.Core.ToolCalling;

namespace Agent.Addons;

/// <summary>
/// Registers built-in and optional addon tools on a <see cref="ToolRegistry"/> shared with <c>Agent-Core</c>.
/// </summary>
public static class AddonTools
{
    /// <summary>
    /// Adds editable demo tools (replace or remove in <c>Agent-Addons/Tools/</c>) and application launchers
    /// such as <see cref="OpenChromeTool"/>.
    /// </summary>
    public static void Register(ToolRegistry registry)
    {
        // Fails on null before any tool is added.
        ArgumentNullException.ThrowIfNull(registry);

        GetWeatherTool.Register(registry);
        ChangeVoiceTool.Register(registry);
        OpenChromeTool.Register(registry);
        OpenNotepadTool.Register(registry);
        CSharpProjectTool.RegisterAll(registry);
    }
}
