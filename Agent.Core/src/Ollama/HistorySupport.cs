/*
 * Persists chat sessions as one XML file per session under a root directory chosen once at
 * construction, and reads them back either as summaries for a list or as full sessions with
 * messages. ChatHistoryStore keeps a current session id that StartNewSession, UseSession,
 * SaveSession and LoadSession all update, so the parameterless SaveSession writes to whichever
 * session was last started, chosen, saved or loaded. Ids pass through SanitizeId before becoming
 * file names. ChatHistory is a message list with a shorthand Add, and ToolCallArgumentsConverter
 * accepts tool call arguments as either a JSON string or raw JSON and keeps them as text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace Agent.Core.Ollama
{
    public class ChatHistoryStore
    {
        /// <summary>Directory where chat history is saved. Override with
        /// AGENT_CORE_CHAT_HISTORY_ROOT or pass an explicit root in the
        /// constructor. Useful for tests so writes don't touch the
        /// user’s real LocalApplicationData.</summary>
        public string RootDirectory { get; }

        /// <summary>Default constructor — resolves the history directory
        /// from the environment. Existing callers don't need changes.</summary>
        public ChatHistoryStore() : this(rootDirectoryOverride: null) { }

        /// <summary>
        /// Every instance starts with a fresh timestamp id, so a save before any StartNewSession or
        /// UseSession call still gets its own file.
        /// </summary>
        public string CurrentSessionId { get; private set; } = NewSessionId();

        /// <summary>Constructor with explicit root — when non-null, takes
        /// precedence over env vars and the LocalApplicationData default.
        /// Used by tests to avoid touching the user’s real history.</summary>
        public ChatHistoryStore(string rootDirectoryOverride)
        {
            // Precedence is explicit argument, then the environment variable, then
            // ApplicationData, LocalApplicationData and the app base directory; the first two are
            // used as given, without the AgentCore, version and ChatHistory subfolders.
            if (!string.IsNullOrWhiteSpace(rootDirectoryOverride))
            {
                RootDirectory = rootDirectoryOverride;
                return;
            }

            var overrideRoot = Environment.GetEnvironmentVariable("AGENT_CORE_CHAT_HISTORY_ROOT");
            if (!string.IsNullOrWhiteSpace(overrideRoot))
            {
                RootDirectory = overrideRoot;
                return;
            }

            var baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(baseFolder))
                baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(baseFolder))
                baseFolder = AppContext.BaseDirectory;

            // The directory is not created here; SaveSession creates it on first write. For
            // example, with an ApplicationData folder and a base directory containing "Version 3",
            // the root becomes that folder plus AgentCore/Version 3/ChatHistory.
            RootDirectory = Path.Combine(baseFolder, "AgentCore", DetectVersionLabel(), "ChatHistory");
        }


        public void StartNewSession()
        {
            CurrentSessionId = NewSessionId();
        }

        /// <summary>
        /// Blank ids are ignored and leave the current id as is. An id made only of stripped
        /// characters, such as "!!", sanitizes to empty, and the next parameterless save then
        /// generates a new id.
        /// </summary>
        public void UseSession(string id)
        {
            if (!string.IsNullOrWhiteSpace(id))
                CurrentSessionId = SanitizeId(id);
        }

        public string SaveSession(string model, IEnumerable<ChatMessage> history)
        {
            return SaveSession(CurrentSessionId, model, history);
        }

        public string SaveSession(string sessionId, string model, IEnumerable<ChatMessage> history)
        {
            Directory.CreateDirectory(RootDirectory);

            // A blank id gets a fresh timestamp id, so a save never writes to a file named only
            // ".xml".
            var id = string.IsNullOrWhiteSpace(sessionId) ? NewSessionId() : SanitizeId(sessionId);
            var path = SessionPath(id);
            // Null content is stored as empty text, and empty image lists become null so that no
            // empty images element is written.
            var messages = history
                .Select(m => new SavedChatMessage
                {
                    Role = m.Role,
                    Content = m.Content ?? string.Empty,
                    Tokens = m.Tokens,
                    Images = m.Images is { Count: > 0 } ? m.Images.ToList() : null,
                })
                .ToList();

            var now = DateTimeOffset.Now;
            // The existing file is read before it is overwritten so its original createdAt
            // survives resaves; a missing or unreadable file falls back to now.
            var createdAt = ReadCreatedAt(path) ?? now;
            // LINQ to XML skips null content items, so the tokens attribute and images element
            // appear only when present. Dates use the round-trip "O" format, which ParseDate reads
            // back with its offset.
            var doc = new XDocument(
                new XElement("chatSession",
                    new XAttribute("id", id),
                    new XAttribute("title", MakeTitle(messages)),
                    new XAttribute("model", model),
                    new XAttribute("createdAt", createdAt.ToString("O")),
                    new XAttribute("updatedAt", now.ToString("O")),
                    new XElement("messages",
                        messages.Select(m => new XElement("message",
                            new XAttribute("role", m.Role),
                            m.Tokens is null ? null : new XAttribute("tokens", m.Tokens.Value),
                            new XElement("content", m.Content),
                            m.Images is { Count: > 0 } ? new XElement("images", m.Images.Select(i => new XElement("image", i))) : null)))));

            doc.Save(path);
            // The saved id becomes current, so later parameterless saves go to the same file,
            // including when a fresh id was generated above.
            CurrentSessionId = id;
            return id;
        }

        public IReadOnlyList<ChatSessionSummary> ListSessions()
        {
            if (!Directory.Exists(RootDirectory))
                return Array.Empty<ChatSessionSummary>();

            // Files that fail to load give a null summary and are dropped, so one damaged file
            // does not hide the rest; the newest updatedAt comes first.
            return Directory.EnumerateFiles(RootDirectory, "*.xml")
                .Select(ReadSummary)
                .Where(s => s != null)
                .Select(s => s!)
                .OrderByDescending(s => s.UpdatedAt)
                .ToList();
        }

        public SavedChatSession? LoadSession(string id)
        {
            // The id is sanitized, so "../x" maps to x.xml inside the root. A missing file returns
            // null and leaves the current id unchanged, but a malformed file throws from
            // XDocument.Load here.
            var path = SessionPath(SanitizeId(id));
            if (!File.Exists(path))
                return null;

            // A document without a root element falls back to an empty element, so every field
            // below takes its default.
            var root = XDocument.Load(path).Root ?? new XElement("chatSession");
            var session = new SavedChatSession
            {
                Id = (string?)root.Attribute("id") ?? id,
                Title = (string?)root.Attribute("title") ?? "New chat",
                Model = (string?)root.Attribute("model") ?? string.Empty,
                CreatedAt = ParseDate((string?)root.Attribute("createdAt")) ?? DateTimeOffset.Now,
                UpdatedAt = ParseDate((string?)root.Attribute("updatedAt")) ?? DateTimeOffset.Now,
                Messages = root.Element("messages")?.Elements("message").Select(ReadMessage).ToList()
                    ?? new List<SavedChatMessage>(),
            };

            // The current id comes from the file's id attribute, not from the argument, so it can
            // differ from the id passed in.
            CurrentSessionId = session.Id;
            return session;
        }

        private string SessionPath(string id) => Path.Combine(RootDirectory, SanitizeId(id) + ".xml");

        private static SavedChatMessage ReadMessage(XElement element)
        {
            // A missing or non-integer tokens attribute gives null. Blank image entries are
            // dropped, and an empty list becomes null, as in SaveSession.
            int? tokens = int.TryParse((string?)element.Attribute("tokens"), out var parsedTokens) ? parsedTokens : null;
            var images = element.Element("images")?.Elements("image").Select(i => i.Value).Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
            return new SavedChatMessage
            {
                Role = (string?)element.Attribute("role") ?? string.Empty,
                Content = element.Element("content")?.Value ?? string.Empty,
                Tokens = tokens,
                Images = images is { Count: > 0 } ? images : null,
            };
        }

        /// <summary>
        /// Only the attributes and the message count are used. Missing dates fall back to the
        /// file's creation and last write times.
        /// </summary>
        private static ChatSessionSummary? ReadSummary(string path)
        {
            try
            {
                var root = XDocument.Load(path).Root ?? new XElement("chatSession");
                var id = (string?)root.Attribute("id") ?? Path.GetFileNameWithoutExtension(path);
                var count = root.Element("messages")?.Elements("message").Count() ?? 0;
                return new ChatSessionSummary(
                    id,
                    (string?)root.Attribute("title") ?? "New chat",
                    ParseDate((string?)root.Attribute("createdAt")) ?? new DateTimeOffset(File.GetCreationTime(path)),
                    ParseDate((string?)root.Attribute("updatedAt")) ?? new DateTimeOffset(File.GetLastWriteTime(path)),
                    count,
                    (string?)root.Attribute("model") ?? string.Empty);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Used only by SaveSession; any load or parse failure yields null so the caller uses the
        /// current time instead.
        /// </summary>
        private static DateTimeOffset? ReadCreatedAt(string path)
        {
            if (!File.Exists(path))
                return null;
            try
            {
                return ParseDate((string?)XDocument.Load(path).Root?.Attribute("createdAt"));
            }
            catch
            {
                return null;
            }
        }

        private static DateTimeOffset? ParseDate(string? value)
        {
            // Null or unparseable text gives null, and each caller supplies its own fallback.
            return DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
        }

        /// <summary>
        /// The title is the first non-blank user message that is not a greeting prompt or a bare
        /// "hello". Failing that, it is the first non-blank message of any role, and otherwise "New
        /// chat".
        /// </summary>
        private static string MakeTitle(IReadOnlyList<SavedChatMessage> messages)
        {
            var firstUser = messages
                .Where(m => m.Role.Equals("user", StringComparison.OrdinalIgnoreCase))
                .Select(m => m.Content.Trim())
                .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m)
                    && !m.StartsWith("Please greet", StringComparison.OrdinalIgnoreCase)
                    && !m.StartsWith("Greet the user", StringComparison.OrdinalIgnoreCase)
                    && !m.Equals("hello", StringComparison.OrdinalIgnoreCase));

            var title = firstUser ?? messages.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Content))?.Content.Trim();
            if (string.IsNullOrWhiteSpace(title))
                return "New chat";

            // Whitespace runs collapse to single spaces. A 75-character title is cut to 57
            // characters plus "...", giving 60.
            title = System.Text.RegularExpressions.Regex.Replace(title, @"\s+", " ");
            return title.Length <= 60 ? title : title[..57] + "...";
        }

        /// <summary>
        /// The base directory is checked before the current directory, and the first match wins.
        /// For example, a path containing "version   12" yields "version 12", keeping the matched
        /// case.
        /// </summary>
        private static string DetectVersionLabel()
        {
            foreach (var root in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
            {
                var match = System.Text.RegularExpressions.Regex.Match(
                    root,
                    @"Version\s+\d+",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (match.Success)
                    return System.Text.RegularExpressions.Regex.Replace(match.Value, @"\s+", " ");
            }

            return "Default";
        }

        /// <summary>
        /// The UTC time down to milliseconds gives a 17-digit id that sorts in creation order.
        /// </summary>
        private static string NewSessionId() => DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff");

        private static string SanitizeId(string id)
        {
            // Only letters, digits, '-' and '_' are kept, so "a b/c.d" becomes "abcd".
            // IsLetterOrDigit is Unicode-aware, so non-ASCII letters are kept.
            return new string(id.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        }
    }

    /// <summary>In-memory representation of a chat message history for passing to
    /// Ollama's chat endpoint.</summary>
    public class ChatHistory : List<ChatMessage>
    {
        /// <summary>Convenience method that adds a message from its role,
        /// content and optional token count.</summary>
        public void Add(string role, string content, int? tokens = null) =>
            Add(new ChatMessage(role, content, null, null, null, tokens));
    }

    // -- Tool call arguments JSON converter --
    // Ollama sometimes sends `function.arguments` as an already-decoded JSON
    // object instead of a JSON-encoded string.
    // Reading directly into a plain `string` property blows up with
    // "Cannot get the value of a token type 'StartObject' as a string",
    // which is what hides the actual error from Ollama.
    internal sealed class ToolCallArgumentsConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A string token is returned as its decoded text, so the encoded "{\"a\":1}" yields
            // {"a":1}.
            if (reader.TokenType == JsonTokenType.String)
                return reader.GetString() ?? "{}";

            // Anything else (object, array, number, bool, null) — capture
            // the raw JSON text.
            using var doc = JsonDocument.ParseValue(ref reader);
            // ParseValue moves the reader past the whole value, as a converter must. An object
            // {"a":1} yields the same text as its encoded string form.
            return doc.RootElement.GetRawText();
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            // Emit the value as JSON if it parses, otherwise
            // fall back to a plain string. Round-tripping a captured object
            // shouldn't mangle an object into a quoted string.
            try
            {
                // Text that parses, such as {"a":1}, is written as raw JSON rather than quoted.
                // Plain text such as hello fails to parse and is written as a JSON string, but
                // "42" would be written as the number 42.
                using var doc = JsonDocument.Parse(value);
                doc.RootElement.WriteTo(writer);
            }
            catch
            {
                writer.WriteStringValue(value);
            }
        }
    }
}
