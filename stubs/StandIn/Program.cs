// Stand-in for the Ollama server and the Kokoro speech server, for runs and tests on a machine with
// neither. It is no language model: every answer is computed from the request by fixed rules.
// Listens on http://127.0.0.1:11434 (Ollama) and http://127.0.0.1:8880 (Kokoro) unless --urls says
// otherwise; every address answers both APIs.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:11434", "http://127.0.0.1:8880");
var app = builder.Build();

var contextLength = int.TryParse(Environment.GetEnvironmentVariable("STANDIN_CONTEXT_LENGTH"), out var configured) ? configured : 8192;
string[] voices = ["af_heart", "af_bella", "af_sarah", "af_nicole", "af_sky", "am_adam", "am_michael", "bf_emma", "bf_isabella", "bm_george", "bm_lewis"];
var callPattern = new Regex(@"\bcall\s+(\w+)");

app.MapGet("/", () => "Ollama is running");

app.MapPost("/api/show", () => Results.Json(new Dictionary<string, object>
{
    ["model_info"] = new Dictionary<string, int> { ["standin.context_length"] = contextLength },
}));

app.MapPost("/api/embed", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var input = body?["input"];
    var texts = input is JsonArray many ? many.Select(t => (string?)t ?? "").ToList() : [(string?)input ?? ""];
    return Results.Json(new { model = (string?)body?["model"], embeddings = texts.Select(Embed) });
});

app.MapPost("/api/chat", async (HttpRequest request, HttpResponse response) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!;
    var model = (string?)body["model"] ?? "";
    var messages = body["messages"]!.AsArray().Select(m => m!).ToList();
    var tools = body["tools"]?.AsArray().Select(t => (string?)t?["function"]?["name"]).ToHashSet() ?? [];

    var reply = "";
    var calls = new JsonArray();
    if ((string?)messages[^1]["role"] == "tool")
    {
        // The results of this turn's calls, a line each.
        var results = messages.AsEnumerable().Reverse().TakeWhile(m => (string?)m["role"] == "tool").Reverse();
        reply = string.Join("\n", results.Select(m => $"{m["tool_name"]}: {m["content"]}"));
    }
    else
    {
        var said = (string?)messages.LastOrDefault(m => (string?)m["role"] == "user")?["content"] ?? "";
        calls = FindCalls(said, tools);
        if (calls.Count == 0)
            reply = $"You said: {said}";
    }

    response.ContentType = "application/x-ndjson";
    async Task Send(object line)
    {
        await response.WriteAsync(JsonSerializer.Serialize(line) + "\n");
        await response.Body.FlushAsync();
    }

    foreach (var word in Regex.Split(reply, @"(?<=\s)").Where(w => w.Length > 0))
        await Send(new { model, message = new { role = "assistant", content = word }, done = false });
    if (calls.Count > 0)
        await Send(new { model, message = new { role = "assistant", content = "", tool_calls = calls }, done = false });
    await Send(new
    {
        model,
        message = new { role = "assistant", content = "" },
        done = true,
        prompt_eval_count = messages.Sum(m => ((string?)m["content"] ?? "").Length) / 4,
        eval_count = reply.Length / 4,
    });
});

app.MapGet("/v1/audio/voices", () => Results.Json(new { voices }));

app.MapPost("/v1/audio/speech", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var voice = (string?)body?["voice"] ?? "";
    if (!voices.Contains(voice))
        return Results.BadRequest(new { detail = $"Unknown voice '{voice}'." });

    // af_heart speaks as espeak-ng's en-us with a female variant, bm_george as en-gb with a male one.
    var espeakVoice = $"{(voice[0] == 'b' ? "en-gb" : "en-us")}+{(voice[1] == 'f' ? "f3" : "m3")}";
    var start = new ProcessStartInfo("espeak-ng") { RedirectStandardOutput = true };
    foreach (var argument in new[] { "--stdout", "-v", espeakVoice, (string?)body?["input"] ?? "" })
        start.ArgumentList.Add(argument);
    using var espeak = Process.Start(start)!;
    using var wav = new MemoryStream();
    await espeak.StandardOutput.BaseStream.CopyToAsync(wav);
    await espeak.WaitForExitAsync();
    return Results.File(wav.ToArray(), "audio/wav");
});

app.Run();

// Word counts hashed into a unit vector, so texts that share words are near, in this run and the next.
static float[] Embed(string text)
{
    var vector = new float[256];
    foreach (Match word in Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+"))
    {
        var hash = 2166136261u;
        foreach (var b in Encoding.UTF8.GetBytes(word.Value))
            hash = (hash ^ b) * 16777619u;
        vector[hash % vector.Length]++;
    }

    var norm = MathF.Sqrt(vector.Sum(v => v * v));
    return norm == 0 ? vector : vector.Select(v => v / norm).ToArray();
}

// Every "call <tool>" naming one of the request's tools, with the JSON object that follows it as its
// arguments. The object is read whole, so a "call" inside its strings is left to whoever gets the string.
JsonArray FindCalls(string text, HashSet<string?> tools)
{
    var calls = new JsonArray();
    var at = 0;
    for (Match match; (match = callPattern.Match(text, at)).Success;)
    {
        at = match.Index + match.Length;
        var name = match.Groups[1].Value;
        if (!tools.Contains(name))
            continue;

        JsonNode arguments = new JsonObject();
        if (text[at..].TrimStart().StartsWith('{'))
        {
            var bytes = Encoding.UTF8.GetBytes(text[at..]);
            var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { AllowMultipleValues = true });
            try
            {
                arguments = JsonNode.Parse(ref reader)!;
                at += Encoding.UTF8.GetCharCount(bytes, 0, (int)reader.BytesConsumed);
            }
            catch (JsonException)
            {
                // Broken arguments count as none.
            }
        }

        calls.Add(new JsonObject { ["function"] = new JsonObject { ["name"] = name, ["arguments"] = arguments } });
    }

    return calls;
}
