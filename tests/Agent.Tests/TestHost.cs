using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Agent.Core.Logging;

// The tests share process-wide settings (OLLAMA_HOST, PATH, the history root), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Tests;

/// <summary>Starts the stand-in servers and points the program's settings at them.</summary>
internal static class TestHost
{
    private static readonly Lazy<string> Shared = new(() => StartStandIn(null));

    /// <summary>The repository root, found from the test binaries.</summary>
    public static string Root { get; } = FindRoot();

    /// <summary>Build configuration of this run (Debug or Release), so sibling programs are found.</summary>
    public static string Configuration { get; } = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    /// <summary>The shared stand-in's address, set as OLLAMA_HOST and KOKORO_URL.</summary>
    public static string StandIn => Shared.Value;

    /// <summary>Points OLLAMA_HOST, KOKORO_URL and the chat history root at fresh test places.</summary>
    public static string UseFreshHistory()
    {
        Environment.SetEnvironmentVariable("OLLAMA_HOST", StandIn);
        Environment.SetEnvironmentVariable("KOKORO_URL", StandIn);
        var history = TempFolder();
        Environment.SetEnvironmentVariable("AGENT_CORE_CHAT_HISTORY_ROOT", history);
        return history;
    }

    /// <summary>Starts a stand-in on a free loopback port and waits until it answers.</summary>
    public static string StartStandIn(string? contextLength)
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        var start = new ProcessStartInfo("dotnet", [Program("stubs/StandIn", "StandIn"), "--urls", url]) { RedirectStandardOutput = true };
        if (contextLength != null)
            start.Environment["STANDIN_CONTEXT_LENGTH"] = contextLength;
        var process = Process.Start(start)!;
        process.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill();

        using var http = new HttpClient();
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                if (http.GetAsync(url).Result.IsSuccessStatusCode)
                    return url;
            }
            catch (AggregateException)
            {
                Thread.Sleep(200);
            }
        }

        throw new InvalidOperationException("The stand-in did not start.");
    }

    /// <summary>A loopback address that nothing listens on.</summary>
    public static string ClosedAddress() => $"http://127.0.0.1:{FreePort()}";

    /// <summary>The built dll of a program in this repository.</summary>
    public static string Program(string folder, string name) =>
        Path.Combine(Root, folder, "bin", Configuration, "net10.0", name + ".dll");

    /// <summary>A new empty folder.</summary>
    public static string TempFolder() => Directory.CreateTempSubdirectory("agent-tests-").FullName;

    /// <summary>Everything logged, as a console would show it.</summary>
    public static string Text(this List<LogEntry> log) =>
        string.Concat(log.Select(e => e.Type == LogType.StreamEnd ? e.Description + "\n" : e.Description));

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "Agent.slnx")))
            folder = folder.Parent!;
        return folder.FullName;
    }
}
