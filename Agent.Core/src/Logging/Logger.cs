namespace Agent.Core.Logging;

/// <summary>How a host shows a log entry.</summary>
public enum LogType
{
    /// <summary>Text with no line end; more of the same line follows (a streamed reply).</summary>
    StreamStart,

    /// <summary>Text, then a line end.</summary>
    StreamEnd,

    /// <summary>A one-line status that the host overwrites in place.</summary>
    WriteLine,
}

/// <summary>One piece of output: who sends it, the text, its colour as <c>#RRGGBB</c> and how to show it.</summary>
public record LogEntry(string Sender, string Description, string Color, LogType Type);

/// <summary>Lets a host pick the action that fits a <see cref="LogType"/>.</summary>
public static class LogTypeExtensions
{
    /// <summary>Runs the one action that fits <paramref name="type"/>.</summary>
    public static void Handle(this LogType type, Action StreamStart, Action StreamEnd, Action WriteLine)
    {
        switch (type)
        {
            case LogType.StreamStart: StreamStart(); break;
            case LogType.StreamEnd: StreamEnd(); break;
            case LogType.WriteLine: WriteLine(); break;
        }
    }
}

/// <summary>Hands every write to the host's callback as one <see cref="LogEntry"/>, so agents never touch the console.</summary>
public sealed class Logger
{
    private readonly Action<LogEntry> _onLog;

    /// <summary>Creates a logger that hands each entry to <paramref name="onLog"/>.</summary>
    public Logger(Action<LogEntry> onLog) => _onLog = onLog;

    /// <summary>Writes text with no line end.</summary>
    public void Write(string sender, string text, string color) =>
        _onLog(new LogEntry(sender, text, color, LogType.StreamStart));

    /// <summary>Writes text, then a line end.</summary>
    public void WriteLine(string sender, string text, string color) =>
        _onLog(new LogEntry(sender, text, color, LogType.StreamEnd));
}
