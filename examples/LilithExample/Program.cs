/*
 * Runs a terminal chat with Lilith, using the model named in LILITH_MODEL or "gemma4". It builds
 * the agent with a console log handler and a workspace from the first two arguments, boots it,
 * then passes each trimmed input line to the agent until input ends or the agent stops, and saves
 * the conversation.
 */
using Agent.Core;
using Agent.Core.Logging;

namespace LilithExample;

/// <summary>Chat with Lilith in the terminal: <c>LilithExample [config folder] [output folder]</c>.</summary>
internal class Program
{
    private static async Task Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var model = Environment.GetEnvironmentVariable("LILITH_MODEL") ?? "gemma4";
        // Status lines start with a carriage return, so each one is written over the previous one
        // in place.
        var console = new Action<LogEntry>(entry =>
            entry.Type.Handle(
                StreamStart: () => Console.Write(entry.Description),
                StreamEnd: () => Console.WriteLine(entry.Description),
                WriteLine: () => Console.Write("\r" + entry.Description)));

        // With no arguments, the workspace uses workspace/config and workspace/output under the
        // current directory.
        var lilith = new Lilith.Agent.Lilith(console, new Lilith.Agent.LilithCredentials(model))
        {
            Workspace = new Workspace(
                args.Length > 0 ? args[0] : Path.Combine("workspace", "config"),
                args.Length > 1 ? args[1] : Path.Combine("workspace", "output")),
            OnVoiceChanged = voice => Console.WriteLine($"[voice changed to {voice}]"),
        };

        await lilith.BootAsync(true);
        while (true)
        {
            Console.Write("You: ");
            var input = Console.ReadLine()?.Trim();
            // When input ends, ReadLine returns null and the loop exits just as a stop reply does,
            // so the conversation is still saved. Blank lines never reach the agent.
            if (input == null)
                break;
            if (input.Length == 0)
                continue;

            // Only the flag is used here; the reply text is dropped.
            var (keepGoing, _) = await lilith.HandleInputAsync(input);
            if (!keepGoing)
                break;
        }

        lilith.SaveConversation();
    }
}
