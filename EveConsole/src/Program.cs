/*
 * Runs an interactive console chat with the Eve agent, choosing the model from environment
 * variables and rendering agent log entries through a callback. Speech output is set up if
 * possible, and the boot text is spoken. Each non-blank input line goes to the agent, whose reply
 * is then spoken, while "/voice" commands are handled locally. The loop runs until the agent
 * signals stop or input ends, and then the conversation is saved. Speech setup and playback
 * failures are logged and do not end the chat.
 */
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
        // EVE_MODEL takes precedence over LILITH_MODEL, and "gemma4" is used when neither is set.
        var model = Environment.GetEnvironmentVariable("EVE_MODEL")
                    ?? Environment.GetEnvironmentVariable("LILITH_MODEL")
                    ?? "gemma4";
        Console.Title = $"Eve — {model} Chat";
        var credentials = new EveCredentials(model, Eve.Agent.Eve.DefaultSystemPrompt);
        var onLog = new Action<LogEntry>(entry =>
        {
            entry.Type.Handle(
                StreamStart: () => Console.Write(entry.Description),
                StreamEnd: () => Console.WriteLine(entry.Description),
                WriteLine: () =>
                {
                    // Status lines overwrite the current line with a carriage return, so they are
                    // padded to clear leftovers from a longer previous line and truncated so they
                    // don't wrap. With a 30-column window, maxLen is 40 because of the floor.
                    var maxLen = Math.Max(Console.WindowWidth - 1, 40);
                    var line = entry.Description.Length >= maxLen
                        ? entry.Description[..maxLen]
                        : entry.Description.PadRight(maxLen);
                    Console.Write("\r" + line);
                });
        });

        var eve = new Eve.Agent.Eve(onLog, credentials);
        // If creation throws, tts stays null, and every later use checks for that so the chat
        // continues without speech.
        KokoroTts? tts = null;
        try
        {
            // Only the exact value "1" in either variable turns waiting on.
            var waitForTts = Environment.GetEnvironmentVariable("EVE_WAIT_FOR_TTS") == "1"
                             || Environment.GetEnvironmentVariable("LILITH_WAIT_FOR_TTS") == "1";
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

            // Input is already trimmed, so a bare "/voice" with no name fails this match and goes
            // to the agent. Substring(7) drops the seven-character prefix.
            if (input.StartsWith("/voice ", StringComparison.OrdinalIgnoreCase))
            {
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
            // A false continueRunning ends the loop only after the reply has been spoken.
            running = continueRunning;
        }

        // Reached both when input ends and when the agent stops the chat.
        eve.SaveConversation();
        eve.Logger.WriteLine("System", "Goodbye.", "#00FFFF");
    }
}

internal static class ConsoleTts
{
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
