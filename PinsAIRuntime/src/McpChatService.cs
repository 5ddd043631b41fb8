using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pins.AI.Runtime;

/// <summary>The settings that /v1/config reads and patches.</summary>
public sealed record McpChatSettings(string[] Topics, int ResponseCharacterLimit, int SessionTtlSeconds);

/// <summary>
/// Session-keyed chat whose model reads the rig through the MCP equipment server. No operator
/// authority is handed to the gateway, so proposals stay off and only reads are exposed.
/// </summary>
public sealed class McpChatService : IAsyncDisposable
{
    /// <summary>
    /// Version counts completed turns, so a session that has never finished a turn is at 0.
    /// </summary>
    private sealed class Session { public long Version; public readonly JsonArray History = []; public DateTimeOffset LastUsed; }
    private readonly LlamaRuntime runtime;
    private readonly Func<string, RigContext> identity;
    private readonly McpClient client;
    private readonly Dictionary<string, Session> sessions = [];
    /// <summary>
    /// Replaced as a whole record under the sessions lock; never modified in place.
    /// </summary>
    private McpChatSettings settings = new(["general"], 2000, 1800);
    private ToolGateway? gateway;

    public McpChatService(LlamaRuntime runtime, string token, Func<string, RigContext> identity)
    {
        client = new McpClient(new Uri(runtime.Configuration.McpEndpoint), token);
        this.runtime = runtime; this.identity = identity;
        runtime.McpChat = this;
    }

    public McpChatSettings Configuration() { lock (sessions) return settings; }

    /// <summary>
    /// update holds the raw JSON of topics, responseCharacterLimit and sessionTtlSeconds, each or
    /// "no change". Every value is checked before any is applied.
    /// </summary>
    public Task<McpChatSettings> ConfigureAsync(string[] update, CancellationToken ct = default)
    {
        // Values are only parsed and checked until the assignment below, so one bad field leaves
        // every setting as it was.
        lock (sessions)
        {
            var topics = settings.Topics;
            if (update[0] != "no change")
            {
                // A non-array gives [] and a non-string entry gives "", and the next check rejects
                // both; ["a", 1] becomes ["a", ""].
                topics = Raw(update[0]) is JsonArray list ? list.Select(t => t is JsonValue v && v.TryGetValue(out string? topic) ? topic : "").ToArray() : [];
                // Distinct compares ordinally, so "Planning" and "planning" count as two topics.
                if (topics.Length is < 1 or > 16 || topics.Any(t => string.IsNullOrWhiteSpace(t) || t.Length > 64) || topics.Distinct().Count() != topics.Length)
                    throw new ArgumentException("topics must be 1–16 distinct, non-blank names of at most 64 characters.");
            }
            int limit = update[1] == "no change" ? settings.ResponseCharacterLimit : Whole(update[1], 16384, "responseCharacterLimit");
            int ttl = update[2] == "no change" ? settings.SessionTtlSeconds : Whole(update[2], 86400, "sessionTtlSeconds");
            settings = new(topics, limit, ttl);
            return Task.FromResult(settings);
        }
    }

    private static JsonNode? Raw(string text)
    {
        // Malformed JSON is reported as an ArgumentException, like any other invalid setting.
        try { return JsonNode.Parse(text); } catch (JsonException) { throw new ArgumentException("Settings must be JSON values."); }
    }

    /// <summary>
    /// Only JSON integers pass. 1.5 and "60" are refused, and so are 0 and anything above maximum.
    /// </summary>
    private static int Whole(string text, int maximum, string name) =>
        Raw(text) is JsonValue v && v.TryGetValue(out int n) && n >= 1 && n <= maximum ? n : throw new ArgumentException($"{name} must be a whole number within 1–{maximum}.");

    /// <summary>
    /// Runs under the runtime's operation gate, so turns never overlap. complete sends a
    /// chat-completions body to the engine and returns its JSON reply.
    /// </summary>
    internal async Task<JsonObject> TurnAsync(string sessionId, long version, string message, string topic, Func<JsonObject, Task<JsonObject>> complete, CancellationToken ct)
    {
        // One snapshot serves the whole turn, so a patch made meanwhile applies from the next
        // turn.
        var current = Configuration();
        if (!current.Topics.Contains(topic)) throw new ArgumentException("Unknown topic.");
        if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128) throw new ArgumentException("Invalid session.");
        ChatPolicy.Validate(new ChatRequest([new("user", message)]));
        Session session;
        lock (sessions)
        {
            var now = DateTimeOffset.UtcNow;
            // Expiry runs only at the start of a turn and uses the current TTL; an expired session
            // restarts at version 0.
            foreach (var idle in sessions.Where(s => now - s.Value.LastUsed > TimeSpan.FromSeconds(current.SessionTtlSeconds)).Select(s => s.Key).ToArray()) { sessions.Remove(idle); gateway?.Clear(idle); }
            // A new session is stored only after the turn succeeds, so a failed turn leaves no
            // history and no version bump.
            session = sessions.GetValueOrDefault(sessionId) ?? new();
            // The caller must send the version it last saw; an old version is refused instead of
            // forking the history.
            if (session.Version != version) throw new ArgumentException($"Session version is {session.Version}; reload the session.");
        }
        // tools/list is audited once; a later contract change is caught before any mutation.
        gateway ??= new ToolGateway(await client.DiscoverAsync(ct));
        var context = await McpRigStateReader.RefreshAsync(client, gateway, identity(sessionId), ct: ct);
        var tools = new JsonArray(gateway.ExposedTools(context)["tools"]!.AsArray().Select(t => (JsonNode?)new JsonObject
        {
            ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = t!["name"]!.DeepClone(), ["description"] = t["description"]?.DeepClone(), ["parameters"] = ToolPromptSchema.Compact(t["inputSchema"]!) },
        }).ToArray());
        var turn = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = message } };
        string reply;
        // At most three rounds of tool calls; the fourth request offers no tools and must answer.
        for (int round = 0; ; round++)
        {
            // Messages are rebuilt each round from the history plus this turn. The clones are
            // needed because a JsonNode can have only one parent.
            var messages = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = ChatPolicy.McpSystemPrompt(null) + LlamaRuntime.TopicScope([topic]) } };
            foreach (var item in session.History.Concat(turn)) messages.Add(item!.DeepClone());
            var body = new JsonObject { ["messages"] = messages, ["stream"] = false, ["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = false } };
            if (round < 3) body["tools"] = tools.DeepClone();
            var answer = (await complete(body))["choices"]?[0]?["message"] as JsonObject ?? throw new AiUnavailableException("Inference returned no message.");
            if (round >= 3 || answer["tool_calls"] is not JsonArray { Count: > 0 } calls) { reply = answer["content"]?.GetValue<string>() ?? ""; break; }
            turn.Add(new JsonObject { ["role"] = "assistant", ["content"] = answer["content"]?.DeepClone(), ["tool_calls"] = calls.DeepClone() });
            foreach (var call in calls)
            {
                var name = call?["function"]?["name"]?.GetValue<string>() ?? "";
                JsonObject result;
                // A refused call goes back to the model as an error result; nothing was run.
                try
                {
                    // Missing arguments count as an empty object.
                    var arguments = JsonNode.Parse(call!["function"]!["arguments"]?.GetValue<string>() ?? "{}") as JsonObject ?? throw new ArgumentException("Tool arguments must be a JSON object.");
                    gateway.Validate(name, arguments);
                    CoordinateEvidence.Validate(name, arguments, messages);
                    result = await gateway.InvokeAsync(client, name, arguments, context, ct: ct);
                }
                catch (Exception refused) when (refused is ArgumentException or JsonException) { result = new() { ["isError"] = true, ["message"] = refused.Message }; }
                turn.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = call?["id"]?.DeepClone(), ["name"] = name, ["content"] = result.ToJsonString() });
            }
        }
        // With a limit of 7, "Topics: general. ..." becomes "Topics:".
        if (reply.Length > current.ResponseCharacterLimit) reply = reply[..current.ResponseCharacterLimit];
        turn.Add(new JsonObject { ["role"] = "assistant", ["content"] = reply });
        lock (sessions)
        {
            // The clones keep the saved history apart from the turn's nodes.
            foreach (var item in turn) session.History.Add(item!.DeepClone());
            session.Version++; session.LastUsed = DateTimeOffset.UtcNow; sessions[sessionId] = session;
            return new JsonObject { ["session"] = sessionId, ["version"] = session.Version, ["reply"] = reply };
        }
    }

    /// <summary>
    /// Unregisters from the runtime before closing the MCP client.
    /// </summary>
    public async ValueTask DisposeAsync() { runtime.McpChat = null; await client.DisposeAsync(); }
}
