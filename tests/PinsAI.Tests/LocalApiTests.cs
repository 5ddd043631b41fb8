/*
 * Exercises the plug-in's local OpenAI-style HTTP API on the shared rig: status, plain and
 * streamed chat completions, the server-sent event feed, reloading the configuration file, key
 * checks and message validation. The expected answer is the reply the stub engine gives, naming
 * the topics and repeating the user's message. The last test builds its own LlamaRuntime with a
 * replaced model digest to show how a failed load is reported.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pins.AI.Tests;

[Collection("rig")]
public sealed class LocalApiTests(Rig rig)
{
    const string Question = """{"messages":[{"role":"user","content":"Which filter for M42?"}]}""";
    const string Answer = "Topics: astronomy, astrophotography. You said: Which filter for M42?";

    [Fact]
    public async Task Status_reports_the_loaded_engine()
    {
        var status = await Rig.JsonAsync(await rig.Api.GetAsync("v1/status"));
        Assert.Equal("""{"loaded":"pins-ai","active":true,"busy":false,"enabled":true}""", status.ToJsonString());
    }

    [Fact]
    public async Task Chat_completion_answers_from_the_engine()
    {
        var reply = await Rig.JsonAsync(await rig.Api.PostAsync("v1/chat/completions", Rig.Body(Question)));
        Assert.Equal("chat.completion", reply["object"]!.GetValue<string>());
        Assert.Equal(Answer, reply["choices"]![0]!["message"]!["content"]!.GetValue<string>());
    }

    [Fact]
    public async Task Streamed_chat_completion_sends_role_tokens_stop_and_done()
    {
        // Inserting "stream":true before "messages" turns the same question into a streamed
        // request.
        var data = await Rig.DataAsync(await rig.Api.PostAsync("v1/chat/completions", Rig.Body(Question.Replace("{\"messages\"", "{\"stream\":true,\"messages\""))));
        // The last data line is the [DONE] marker, which is not JSON, so it is dropped before
        // parsing.
        var chunks = data[..^1].Select(d => JsonNode.Parse(d)!["choices"]![0]!).ToArray();
        Assert.Equal("assistant", chunks[0]["delta"]!["role"]!.GetValue<string>());
        // The chunks between the role chunk and the stop chunk carry the content; joined, they
        // must equal the plain answer.
        Assert.Equal(Answer, string.Concat(chunks[1..^1].Select(c => c["delta"]!["content"]!.GetValue<string>())));
        // More than one non-empty delta shows the answer really arrived in pieces rather than in a
        // single chunk.
        Assert.True(chunks[1..^1].Count(c => c["delta"]!["content"]!.GetValue<string>().Length > 0) > 1);
        Assert.Equal("stop", chunks[^1]["finish_reason"]!.GetValue<string>());
        Assert.Equal("[DONE]", data[^1]);
    }

    [Fact]
    public async Task Events_stream_status_then_recent_then_live_events()
    {
        // ResponseHeadersRead returns once the headers arrive, so the open-ended event stream can
        // be read line by line.
        using var response = await rig.Api.GetAsync("v1/events", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        // Bounds every read, so a stream that never sends the expected event fails after 30 s
        // instead of hanging.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Skips lines until the named event header, failing if the stream ends first. It then
        // returns the next line without its six-character "data: " prefix.
        async Task<string> NextAsync(string name) { string? line; while ((line = await reader.ReadLineAsync(deadline.Token)) != "event: " + name) Assert.NotNull(line); return (await reader.ReadLineAsync(deadline.Token))![6..]; }
        Assert.Contains("\"loaded\":\"pins-ai\"", await NextAsync("status"));
        // The oldest recent event is the preload's; reloading the unchanged file then records live ones.
        Assert.Equal("Engine ready: pins-ai.", JsonNode.Parse(await NextAsync("log"))!["message"]!.GetValue<string>());
        // Events stamped at or after this instant can only come from the reload below.
        var reloaded = DateTimeOffset.UtcNow;
        Assert.Equal(HttpStatusCode.OK, (await rig.Api.PostAsync("v1/load", null)).StatusCode);
        // Reads log events until one is no older than the reload; if none arrives, the deadline
        // fails the test.
        while (JsonNode.Parse(await NextAsync("log"))!["time"]!.GetValue<DateTimeOffset>() < reloaded) { }
    }

    [Fact]
    public async Task Load_applies_the_edited_file_and_a_bad_file_changes_nothing()
    {
        var original = File.ReadAllText(rig.ConfigPath);
        try
        {
            // Disables the language model and adds spaces around a value. The later "threads":4
            // check can then show the file was rewritten in normalized form.
            File.WriteAllText(rig.ConfigPath, original.Replace("\"languageModel\":{\"enabled\":true", "\"languageModel\":{\"enabled\":false").Replace("\"threads\":4", "\"threads\" : 4"));
            var loaded = await rig.Api.PostAsync("v1/load", null);
            Assert.Equal("Language model preference updated immediately.", (await Rig.JsonAsync(loaded))["message"]!.GetValue<string>());
            // The rewritten file is readable and writable by the owner only (0600).
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(rig.ConfigPath));
            var saved = File.ReadAllText(rig.ConfigPath);
            Assert.Contains("\"threads\":4", saved);
            Assert.False(JsonSerializer.Deserialize<AiConfiguration>(saved, AiConfiguration.Json)!.LanguageModel.Enabled);
            Assert.False((await Rig.JsonAsync(await rig.Api.GetAsync("v1/status")))["enabled"]!.GetValue<bool>());
            // With the language model disabled, chat completions answer 503.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await rig.Api.PostAsync("v1/chat/completions", Rig.Body(Question))).StatusCode);
            // One file is truncated JSON and the other sets the API port to 0; both loads must be
            // refused.
            foreach (var bad in new[] { "{\"apiPort\":", saved.Replace($"\"apiPort\":{rig.Configuration.ApiPort}", "\"apiPort\":0") })
            {
                File.WriteAllText(rig.ConfigPath, bad);
                Assert.Equal(HttpStatusCode.BadRequest, (await rig.Api.PostAsync("v1/load", null)).StatusCode);
                // A refused load leaves the bad file as written and the running settings, still
                // disabled, unchanged.
                Assert.Equal(bad, File.ReadAllText(rig.ConfigPath));
                Assert.False((await Rig.JsonAsync(await rig.Api.GetAsync("v1/status")))["enabled"]!.GetValue<bool>());
            }
        }
        finally
        {
            // Restores and reloads the original file, so later tests in the collection see the
            // language model enabled again.
            File.WriteAllText(rig.ConfigPath, original);
            Assert.Equal(HttpStatusCode.OK, (await rig.Api.PostAsync("v1/load", null)).StatusCode);
        }
    }

    [Fact]
    public async Task Requests_without_the_key_or_with_bad_messages_are_refused()
    {
        // This client's token is not the one read from the key file.
        using var stranger = Rig.Client(rig.Configuration.ApiPort, new string('0', 64));
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync("v1/status")).StatusCode);
        var user = """{"role":"user","content":"Hi"}""";
        // The refused message lists are: empty, nine user messages, empty content, a system
        // message only, and a list that ends with an assistant message.
        foreach (var messages in new[] { "[]", "[" + string.Join(",", Enumerable.Repeat(user, 9)) + "]", """[{"role":"user","content":""}]""", """[{"role":"system","content":"Hi"}]""", """[{"role":"user","content":"Hi"},{"role":"assistant","content":"Hi"}]""" })
            Assert.Equal(HttpStatusCode.BadRequest, (await rig.Api.PostAsync("v1/chat/completions", Rig.Body($$"""{"messages":{{messages}}}"""))).StatusCode);
    }

    [Fact]
    public async Task A_wrong_model_sha256_fails_the_load_and_is_reported()
    {
        // A separate runtime in its own subdirectory, so the rig's engine is not touched.
        var configuration = Rig.Engine(Path.Combine(rig.Directory, "wrong"));
        configuration.ModelSha256 = new string('0', 64);
        await using var runtime = new LlamaRuntime(configuration, Path.Combine(rig.Directory, "wrong"));
        // The failure leaves no process id and no loaded model, and it is logged as the newest
        // event.
        var failure = await Assert.ThrowsAsync<AiUnavailableException>(() => runtime.LoadAsync());
        Assert.Equal("Model SHA256 verification failed.", failure.Message);
        Assert.Equal(("failed", failure.Message, null), (runtime.Status.State, runtime.Status.Error, runtime.Status.ProcessId));
        Assert.Null(runtime.LoadedModel);
        Assert.Equal("Engine load failed: Model SHA256 verification failed.", runtime.Events.Recent(1)[0].Message);
    }
}
