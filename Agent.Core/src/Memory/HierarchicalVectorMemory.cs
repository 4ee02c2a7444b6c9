using System.Text.Json;
using Agent.Core.Ollama;

namespace Agent.Core.Memory;

/// <summary>One stored fact: its slash path, its text and the embedding it is found by.</summary>
public record MemoryLeaf(string Path, string Value, float[] Embedding);

/// <summary>
/// Facts about the user under slash paths (<c>user/name</c>, <c>user/pets/dog</c>), kept in a JSON file
/// and found again by the cosine similarity of Ollama embeddings.
/// </summary>
public class HierarchicalVectorMemory
{
    private const string EmbeddingModel = "nomic-embed-text";
    private readonly string _filePath;
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly List<MemoryLeaf> _leaves;

    /// <summary>Opens the memory kept in <paramref name="filePath"/>, loading the leaves it already holds.</summary>
    public HierarchicalVectorMemory(string filePath, HttpClient http, string baseUrl)
    {
        _filePath = filePath;
        _http = http;
        _baseUrl = baseUrl;
        _leaves = File.Exists(filePath) ? File.ReadAllText(filePath).Deserialize<List<MemoryLeaf>>() ?? new() : new();
    }

    /// <summary>Every stored fact.</summary>
    public IReadOnlyList<MemoryLeaf> Leaves => _leaves;

    /// <summary>Stores <paramref name="content"/> at <paramref name="path"/>, replacing what was there, and saves the file.</summary>
    public async Task StoreAsync(string path, string content)
    {
        // The path is embedded with the value, so "name" finds user/name even when the value is just "Ada".
        var embedding = await EmbedAsync($"{path}: {content}").ConfigureAwait(false);
        _leaves.RemoveAll(l => l.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        _leaves.Add(new MemoryLeaf(path, content, embedding));

        var folder = Path.GetDirectoryName(Path.GetFullPath(_filePath));
        if (folder != null)
            Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(_leaves)).ConfigureAwait(false);
    }

    /// <summary>The value stored at exactly <paramref name="path"/>, or null.</summary>
    public string? QueryPath(string path) =>
        _leaves.FirstOrDefault(l => l.Path.Equals(path.Trim(), StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>The <paramref name="topK"/> leaves nearest to <paramref name="query"/>, nearest first.</summary>
    public async Task<IReadOnlyList<MemoryLeaf>> RetrieveAsync(string query, int topK)
    {
        if (_leaves.Count == 0)
            return Array.Empty<MemoryLeaf>();

        var target = await EmbedAsync(query).ConfigureAwait(false);
        return _leaves.OrderByDescending(l => Cosine(target, l.Embedding)).Take(topK).ToList();
    }

    private async Task<float[]> EmbedAsync(string text)
    {
        using var response = await _http.SendAsync(HttpExtensions.JsonRequest($"{_baseUrl}/api/embed", new { model = EmbeddingModel, input = text })).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        return doc.RootElement.GetProperty("embeddings")[0].EnumerateArray().Select(v => v.GetSingle()).ToArray();
    }

    private static double Cosine(float[] a, float[] b)
    {
        double dot = 0, normA = 0, normB = 0;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }

        // A zero vector (text with no words) is near nothing.
        return normA == 0 || normB == 0 ? 0 : dot / Math.Sqrt(normA * normB);
    }
}
