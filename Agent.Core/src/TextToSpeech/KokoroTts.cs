using System.Diagnostics;
using System.Text.Json;
using Agent.Core.Logging;
using Agent.Core.Ollama;

namespace Agent.Core.TextToSpeech;

/// <summary>Settings for <see cref="KokoroTts"/>.</summary>
public class KokoroTtsOptions
{
    /// <summary>When true, <see cref="KokoroTts.SpeakAsync"/> returns once playback ends, not once it starts.</summary>
    public bool WaitForTts { get; init; }
}

/// <summary>
/// Speaks through a local Kokoro speech server (the API of Kokoro-FastAPI at <c>KOKORO_URL</c>, else
/// <c>http://localhost:8880</c>) and plays the WAV it returns with the platform's player.
/// </summary>
public class KokoroTts
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly KokoroTtsOptions _options;
    private readonly IReadOnlyList<string> _voices;
    private string _voice = "af_heart";

    private KokoroTts(HttpClient http, string baseUrl, KokoroTtsOptions options, IReadOnlyList<string> voices)
    {
        _http = http;
        _baseUrl = baseUrl;
        _options = options;
        _voices = voices;
    }

    /// <summary>Reads the server's voices; throws when the server does not answer.</summary>
    public static async Task<KokoroTts> CreateAsync(Logger logger, KokoroTtsOptions options, CancellationToken ct)
    {
        var baseUrl = (Environment.GetEnvironmentVariable("KOKORO_URL") ?? "http://localhost:8880").TrimEnd('/');
        var http = new HttpClient();
        using var doc = JsonDocument.Parse(await http.GetStringAsync($"{baseUrl}/v1/audio/voices", ct).ConfigureAwait(false));
        var voices = doc.RootElement.GetProperty("voices").EnumerateArray().Select(v => v.GetString() ?? "").ToList();
        var tts = new KokoroTts(http, baseUrl, options, voices);
        logger.WriteLine("TTS", $"Speech ready at {baseUrl} with voice {tts._voice}.", "#808080");
        return tts;
    }

    /// <summary>Switches to <paramref name="voice"/>; throws for a voice the server does not have.</summary>
    public void SetVoice(string voice)
    {
        if (!_voices.Contains(voice))
            throw new ArgumentException($"Unknown voice '{voice}'. Available: {string.Join(", ", _voices)}.");
        _voice = voice;
    }

    /// <summary>Fetches <paramref name="text"/> as speech and plays it.</summary>
    public async Task SpeakAsync(string text, CancellationToken ct)
    {
        using var response = await _http.SendAsync(
            HttpExtensions.JsonRequest($"{_baseUrl}/v1/audio/speech", new { model = "kokoro", input = text, voice = _voice, response_format = "wav" }),
            ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var file = Path.Combine(Path.GetTempPath(), $"kokoro-{Guid.NewGuid():N}.wav");
        await File.WriteAllBytesAsync(file, await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);

        var player = Process.Start(PlayerFor(file)) ?? throw new InvalidOperationException("Could not start the audio player.");
        // The file is removed once playback ends, whether or not the caller waits for it.
        var playback = player.WaitForExitAsync(CancellationToken.None).ContinueWith(_ =>
        {
            player.Dispose();
            File.Delete(file);
        }, TaskScheduler.Default);
        if (_options.WaitForTts)
            await playback.WaitAsync(ct).ConfigureAwait(false);
    }

    private static ProcessStartInfo PlayerFor(string file)
    {
        if (OperatingSystem.IsWindows())
            return new ProcessStartInfo("powershell", ["-NoProfile", "-Command", $"(New-Object Media.SoundPlayer '{file}').PlaySync()"]);
        if (OperatingSystem.IsMacOS())
            return new ProcessStartInfo("afplay", [file]);
        return new ProcessStartInfo("aplay", ["-q", file]);
    }
}
