/*
 * Tests the plug-in's MCP-backed chat service: its patchable configuration, versioned session
 * turns, tool calls through the MCP stub, and OpenAI-style completions. EventStreamServer is an
 * in-memory HttpMessageHandler handed to McpClient, so discovery is checked without a network. It
 * answers in server-sent-event format, sends a notification before each reply, and records every
 * method it receives. PatchAsync and TurnAsync wrap the rig's Chat client, which authenticates
 * with the MCP token.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Pins.AI.Tests;

/// <summary>An MCP server that answers in event streams and turns down the first handshake's protocol version.</summary>
sealed class EventStreamServer : HttpMessageHandler
{
    /// <summary>
    /// Methods are kept in arrival order. Their count also decides which protocol version
    /// initialize answers with, and it numbers the session ids.
    /// </summary>
    public readonly List<string> Methods = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Session teardown requests carry no JSON body, so they are answered before any parsing.
        if (request.Method == HttpMethod.Delete) return new(HttpStatusCode.OK);
        var call = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!;
        var method = call["method"]!.GetValue<string>();
        Methods.Add(method);
        // Notifications get 202 with no body, since no reply is expected.
        if (method.StartsWith("notifications/")) return new(HttpStatusCode.Accepted);
        // Only the first call the handler ever records gets the older protocol version. The first
        // handshake is therefore refused, and every later initialize succeeds.
        var result = method == "initialize" ? new JsonObject { ["protocolVersion"] = Methods.Count == 1 ? "2024-11-05" : "2025-06-18" } : new JsonObject { ["tools"] = new JsonArray() };
        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = call["id"]!.DeepClone(), ["result"] = result };
        // Each stream carries an unrelated notification ahead of the reply. Discovery succeeding
        // shows the client skips it and reads the response that follows.
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($"event: message\r\ndata: {{\"jsonrpc\":\"2.0\",\"method\":\"notifications/message\"}}\r\n\r\nevent: message\r\ndata: {reply.ToJsonString()}\r\n\r\n", Encoding.UTF8, "text/event-stream") };
        // Each initialize gets a distinct session id: session-1, then session-2.
        if (method == "initialize") response.Headers.Add("Mcp-Session-Id", "session-" + Methods.Count);
        return response;
    }
}

[Collection("rig")]
public sealed class McpChatTests(Rig rig)
{
    /// <summary>
    /// The chat defaults; tests that patch restore these in finally blocks.
    /// </summary>
    const string Defaults = """{"topics":["general"],"responseCharacterLimit":2000,"sessionTtlSeconds":1800}""";

    Task<HttpResponseMessage> PatchAsync(string json) => rig.Chat.PatchAsync("v1/config", Rig.Body(json));

    /// <summary>
    /// Each turn names a session and the version the caller last saw, and the reply carries the
    /// next version.
    /// </summary>
    Task<HttpResponseMessage> TurnAsync(string session, long version, string message, string topic = "general") =>
        rig.Chat.PostAsync("v1/chat", Rig.Body(new JsonObject { ["session"] = session, ["version"] = version, ["message"] = message, ["topic"] = topic }.ToJsonString()));

    [Fact]
    public async Task Config_is_read_and_patched_all_or_nothing()
    {
        try
        {
            Assert.Equal(Defaults, (await Rig.JsonAsync(await rig.Chat.GetAsync("v1/config"))).ToJsonString());
            // A patch merges: fields it leaves out keep their value, as responseCharacterLimit
            // does here.
            var patched = await Rig.JsonAsync(await PatchAsync("""{"topics":["general","planning"],"sessionTtlSeconds":600}"""));
            Assert.Equal("""{"topics":["general","planning"],"responseCharacterLimit":2000,"sessionTtlSeconds":600}""", patched.ToJsonString());
            // Each bad patch breaks one field: a negative or fractional limit, empty, duplicate or
            // blank topics, or a value of the wrong JSON type.
            foreach (var bad in new[] { """{"responseCharacterLimit":-1}""", """{"topics":["general"],"responseCharacterLimit":1.5}""", """{"topics":[]}""", """{"topics":["a","a"]}""", """{"topics":[" "]}""", """{"topics":"general"}""", """{"sessionTtlSeconds":"60"}""" })
                Assert.Equal(HttpStatusCode.BadRequest, (await PatchAsync(bad)).StatusCode);
            // Because a failed patch applies nothing, the configuration still equals the last good
            // patch.
            Assert.Equal(patched.ToJsonString(), (await Rig.JsonAsync(await rig.Chat.GetAsync("v1/config"))).ToJsonString());
        }
        finally { await PatchAsync(Defaults); }
    }

    [Fact]
    public async Task Chat_turn_reads_the_rig_through_get_status()
    {
        // Single fails unless exactly one engine is running. Its pid is compared again after the
        // tool rounds.
        var engine = Rig.Engines().Single();
        // A message naming a tool makes the stub engine call it. The reply is "get_status: "
        // followed by the tool's JSON.
        var turn = await Rig.JsonAsync(await TurnAsync("status", 0, "get_status"));
        Assert.Equal(1, turn["version"]!.GetValue<long>());
        var reply = turn["reply"]!.GetValue<string>();
        Assert.StartsWith("get_status: {", reply);
        // The third device's first switch must be the dew heater that the MCP stub reports.
        Assert.Equal("Dew heater", JsonNode.Parse(reply["get_status: ".Length..])!["devices"]![2]!["properties"]!["switches"]![0]!["name"]!.GetValue<string>());
        // The next turn sees the history and the catalog tool's result.
        turn = await Rig.JsonAsync(await TurnAsync("status", 1, """find_targets {"name":"M42"}"""));
        // Version 1 is what the first turn returned, and this turn advances it to 2.
        Assert.Equal(2, turn["version"]!.GetValue<long>());
        Assert.Contains("\"raHours\":5.5881", turn["reply"]!.GetValue<string>());
        // Tool rounds run on the engine the turn loaded; none restarts it.
        Assert.Equal(engine, Rig.Engines().Single());
    }

    [Fact]
    public async Task Discovery_reads_event_stream_replies_and_starts_over_after_a_refused_handshake()
    {
        var server = new EventStreamServer();
        // The URL is never contacted; every request goes to the in-memory handler.
        await using var client = new McpClient(new("http://127.0.0.1:9/mcp"), new string('t', 32), server);
        // The first handshake receives the older protocol version and is refused.
        Assert.Equal("MCP initialization did not establish a supported session.", (await Assert.ThrowsAsync<AiUnavailableException>(() => client.DiscoverAsync())).Message);
        // A second discovery starts over with a fresh initialize. Despite the leading notification
        // in each stream, it returns the empty tool list.
        Assert.Empty((await client.DiscoverAsync())["tools"]!.AsArray());
        // Both initialize calls are recorded. Only the second is followed by the initialized
        // notification and the tool listing.
        Assert.Equal(["initialize", "initialize", "notifications/initialized", "tools/list"], server.Methods);
    }

    [Fact]
    public async Task Chat_rules_refuse_stale_versions_unknown_topics_strangers_and_cut_replies()
    {
        // A new session starts at version 0, and its first turn yields 1.
        Assert.Equal(1, (await Rig.JsonAsync(await TurnAsync("rules", 0, "Hello"))).AsObject()["version"]!.GetValue<long>());
        // Sending version 0 again is stale now that the session is at 1.
        Assert.Equal(HttpStatusCode.BadRequest, (await TurnAsync("rules", 0, "Hello")).StatusCode);
        // A topic outside the configured list is refused, and so is an empty message on the next
        // line.
        Assert.Equal(HttpStatusCode.BadRequest, (await TurnAsync("rules", 1, "Hello", "weather")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await TurnAsync("rules", 1, "")).StatusCode);
        // A tool that is not read-only is never offered, so the model cannot call it.
        Assert.Equal("Topics: general. You said: stop_all", (await Rig.JsonAsync(await TurnAsync("rules", 1, "stop_all")))["reply"]!.GetValue<string>());
        using var stranger = Rig.Client(rig.Configuration.McpChatPort, new string('0', 48));
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync("v1/config")).StatusCode);
        try
        {
            // A 7-character limit and a 1-second idle lifetime make both the cut-off and the
            // expiry observable.
            await PatchAsync("""{"responseCharacterLimit":7,"sessionTtlSeconds":1}""");
            // 1.5 s exceeds the 1 s session lifetime.
            await Task.Delay(1500);
            // The idle session has expired, so it starts again at version 0.
            var turn = await Rig.JsonAsync(await TurnAsync("rules", 0, "Hello"));
            // The reply "Topics: general. You said: Hello" cut to 7 characters is "Topics:".
            Assert.Equal((1, "Topics:"), (turn["version"]!.GetValue<long>(), turn["reply"]!.GetValue<string>()));
        }
        finally { await PatchAsync(Defaults); }
    }

    [Fact]
    public async Task Chat_completions_answer_plainly_and_streamed_within_general()
    {
        var body = """{"messages":[{"role":"user","content":"Hello"}]}""";
        var plain = await Rig.JsonAsync(await rig.Chat.PostAsync("v1/chat/completions", Rig.Body(body)));
        // Completions on this port stay within the general topic, which the reply names.
        Assert.Equal("Topics: general. You said: Hello", plain["choices"]![0]!["message"]!["content"]!.GetValue<string>());
        var data = await Rig.DataAsync(await rig.Chat.PostAsync("v1/chat/completions", Rig.Body(body.Replace("{\"messages\"", "{\"stream\":true,\"messages\""))));
        // The data lines are the role chunk, the content chunks, the stop chunk and [DONE].
        // Slicing 1..^2 keeps only the content deltas.
        Assert.Equal("Topics: general. You said: Hello", string.Concat(data[1..^2].Select(d => JsonNode.Parse(d)!["choices"]![0]!["delta"]!["content"]!.GetValue<string>())));
        Assert.Equal("stop", JsonNode.Parse(data[^2])!["choices"]![0]!["finish_reason"]!.GetValue<string>());
        Assert.Equal("[DONE]", data[^1]);
    }
}
