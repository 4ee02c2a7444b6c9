using Agent.Core.Logging;
using Agent.Core.TextToSpeech;
using Eve.Agent;

namespace EveConsole;

/// <summary>Interactive terminal chat with Eve.</summary>
internal class Program
{
    private static async Task Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var model = Environment.GetEnvironmentVariable("EVE_MODEL")
                    ?? Environment.GetEnvironmentVariable("LILITH_MODEL")
                    ?? "gemma4";
        Console.Title = $"Eve — {model} Chat";
        var credentials = new EveCredentials(model,
            "You are Eve, a management agent. You NEVER perform tasks yourself and you do NOT have get_time or get_date. Lilith workers are your subagents — they alone run worker tools. For every user request that needs facts or actions: (1) list_lilith_subagents to see existing workers, (2) spawn_lilith if no suitable worker exists, (3) talk_to_lilith to delegate the task, (4) summarize the worker reply for the user. Example: for 'what time is it?' spawn a time-worker if needed, then talk_to_lilith asking for the current local time. Greet the user warmly when the conversation begins.");
        var speaker = new Action<LogEntry>(entry =>
        {
            entry.Type.Handle(
                StreamStart: () => Console.Write(entry.Description),
                StreamEnd: () => Console.WriteLine(entry.Description),
                WriteLine: () =>
                {
                    // The width floor of 40 keeps the status line usable when the console reports
                    // a very narrow or zero-width window.
                    var maxLen = Math.Max(Console.WindowWidth - 1, 40);
                    // The line is cut or padded to exactly the width, so the carriage return that
                    // follows overwrites the whole previous status line with no leftover
                    // characters.
                    var line = entry.Description.Length >= maxLen
                        ? entry.Description[..maxLen]
                        : entry.Description.PadRight(maxLen);
                    Console.Write("\r" + line);
                });
        });

        var eve = new Eve.Agent.Eve(speaker, credentials);
        KokoroTts? tts = null;
        try
        {
            // Either variable set to exactly "1" makes speech wait; any other value, including
            // "true", leaves it off.
            var waitForTts = Environment.GetEnvironmentVariable("EVE_WAIT_FOR_TTS") == "1"
                             || Environment.GetEnvironmentVariable("LILITH_WAIT_FOR_TTS") == "1";
            // If creating the speech engine fails, the chat still runs with tts left null, and
            // every speech call below then does nothing.
            tts = await KokoroTts.CreateAsync(eve.Logger, new KokoroTtsOptions { WaitForTts = waitForTts }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            eve.Logger.WriteLine("TTS", $"Speech disabled: {ex.Message}", "#FF8800");
        }

        var bootText = await eve.BootAsync(true);
        await ConsoleTts.SpeakReplyAsync(tts, eve.Logger, bootText);

        var running = true;
        while (running)
        {
            eve.Logger.Write("Input", $"You: ", "#00FF00");
            var input = Console.ReadLine()?.Trim();
            // End of input, where ReadLine returns null, ends the chat as "exit" does, so the
            // conversation is still saved. Blank input just prompts again and never reaches the
            // agent.
            if (input == null)
            {
                break;
            }

            if (input.Length == 0)
            {
                continue;
            }

            if (input.StartsWith("/voice ", StringComparison.OrdinalIgnoreCase))
            {
                // Seven is the length of "/voice ", so only the voice name remains; a bare
                // "/voice" with no trailing space goes to the agent as a normal request.
                var voice = input.Substring(7).Trim();
                if (tts != null)
                {
                    try
                    {
                        tts.SetVoice(voice);
                        eve.Logger.WriteLine("System", $"Voice changed to: {voice}", "#00FFFF");
                    }
                    catch (Exception ex)
                    {
                        eve.Logger.WriteLine("System", $"Failed to change voice: {ex.Message}", "#FF8800");
                    }
                }
                else
                {
                    eve.Logger.WriteLine("System", "TTS is not enabled.", "#FF8800");
                }
                continue;
            }

            var (continueRunning, reply) = await eve.HandleInputAsync(input);
            await ConsoleTts.SpeakReplyAsync(tts, eve.Logger, reply);
            // The agent decides when the chat ends; its reply is still spoken before the loop
            // exits and the conversation is saved.
            running = continueRunning;
        }

        eve.SaveConversation();
        eve.Logger.WriteLine("System", "Goodbye.", "#00FFFF");
    }
}

internal static class ConsoleTts
{
    /// <summary>
    /// Speech errors are logged rather than thrown, so a failed reply never ends the chat loop.
    /// </summary>
    internal static async Task SpeakReplyAsync(KokoroTts? tts, Logger logger, string reply)
    {
        if (tts == null || string.IsNullOrWhiteSpace(reply))
        {
            return;
        }

        try
        {
            await tts.SpeakAsync(reply, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.WriteLine("TTS", $"Speech failed: {ex.Message}", "#FF8800");
        }
    }
}
