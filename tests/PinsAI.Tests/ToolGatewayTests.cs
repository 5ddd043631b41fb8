/*
 * Integration tests that run ToolGateway against a live rig's MCP endpoint and check its approval,
 * argument validation, tool exposure and result normalizing. Operator plays the caller: it
 * re-reads rig state through McpRigStateReader, and it answers approval requests by copying the
 * preview held in Reviewed. Each test must therefore set Reviewed from a preview before the
 * gateway asks for approval. The first test takes previews through execution, reuse, denial and a
 * chat mismatch. The second covers construction rejects, validation and per-context exposure, and
 * the third feeds hand-built results to the static Normalize.
 */
using System.Text.Json.Nodes;

namespace Pins.AI.Tests;

/// <summary>The caller's side of the gateway: it re-observes the rig and answers approvals.</summary>
sealed class Operator(McpClient client, ToolGateway reader) : IOperatorAuthority
{
    /// <summary>
    /// Returned in every approval; the first test sets it to Denied to reach the refusal path, then
    /// back to Approved.
    /// </summary>
    public OperatorDecision Decision = OperatorDecision.Approved;
    /// <summary>
    /// Its rig, chat, tool and arguments are copied into the approval, and GetApprovalAsync
    /// dereferences it with !, so it must be assigned before any approval is requested.
    /// </summary>
    public ToolPreview? Reviewed;

    /// <summary>
    /// Builds a context observed at the current time, with revision-1 and fixed mount and switch
    /// ids; tests derive stale, running or revision-less variants from it with `with`.
    /// </summary>
    public static RigContext Identity(string rigId, string chatId) =>
        new(rigId, chatId, false, DateTimeOffset.UtcNow, new Dictionary<int, (double, double)>(), null, "revision-1", new Dictionary<string, string> { ["mount"] = "mount-1", ["switch"] = "switch-1" });

    /// <summary>
    /// Passes the identity context and the gateway that has no authority to McpRigStateReader, so
    /// callers get a context refreshed from the rig.
    /// </summary>
    public Task<RigContext> RefreshAsync(string rigId, string chatId, CancellationToken ct) => McpRigStateReader.RefreshAsync(client, reader, Identity(rigId, chatId), ct: ct);

    /// <summary>
    /// Echoes requestId and mirrors Reviewed exactly, with an expiry one minute ahead.
    /// </summary>
    public Task<OperatorApproval> GetApprovalAsync(string requestId, CancellationToken ct) =>
        Task.FromResult(new OperatorApproval(Decision, requestId, "operator-1", Reviewed!.RigId, Reviewed.ChatId, Reviewed.Tool, Reviewed.Arguments, DateTimeOffset.UtcNow.AddMinutes(1)));
}

/// <summary>
/// Tests in the xUnit "rig" collection share the Rig fixture and do not run in parallel with each
/// other.
/// </summary>
[Collection("rig")]
public sealed class ToolGatewayTests(Rig rig)
{
    /// <summary>
    /// The ! assumes well-formed JSON; AsObject throws if the text is not a JSON object.
    /// </summary>
    static JsonObject Args(string json) => JsonNode.Parse(json)!.AsObject();

    async Task<(McpClient Client, JsonObject Tools)> ConnectAsync()
    {
        // Loopback URL built from the fixture's port, authenticated with the fixture's token; the
        // caller owns disposal.
        var client = new McpClient(new($"http://127.0.0.1:{rig.McpPort}/mcp"), rig.Token);
        // The discovered tool list is the published contract every ToolGateway here is built from.
        return (client, await client.DiscoverAsync());
    }

    [Fact]
    public async Task Approved_operations_run_once_and_are_polled_to_completion()
    {
        var (client, tools) = await ConnectAsync();
        await using var _ = client;
        // The authority gets its own gateway without an authority, used only for reading state.
        var authority = new Operator(client, new ToolGateway(tools));
        var gateway = new ToolGateway(tools, authority: authority);
        var slew = Args("""{"ra":5.5881,"dec":-5.3911}""");
        var context = await authority.RefreshAsync("rig-1", "chat-1", default);
        const string Unconfirmed = "Exact, unexpired operator confirmation is required.";
        // With no request id, the invocation is refused with the same message reused later for the
        // chat mismatch.
        Assert.Equal(Unconfirmed, (await Assert.ThrowsAsync<ArgumentException>(() => gateway.InvokeAsync(client, "slew_mount", slew, context))).Message);
        // A gateway built without an authority refuses mutation even when given a request id.
        Assert.Equal("Trusted application authority is unavailable; mutation disabled.", (await Assert.ThrowsAsync<ArgumentException>(() => new ToolGateway(tools).InvokeAsync(client, "slew_mount", slew, context, "any"))).Message);

        // Uses the async preview, which takes only rig and chat ids; storing it in Reviewed lets
        // the approval match it.
        authority.Reviewed = await gateway.PreviewAsync("slew_mount", slew, "rig-1", "chat-1");
        // Runs with a freshly refreshed context and the preview's id, then polls until the result
        // says completion is confirmed.
        var done = await gateway.InvokeAndPollAsync(client, "slew_mount", slew, await authority.RefreshAsync("rig-1", "chat-1", default), authority.Reviewed.RequestId);
        Assert.True(done["completionConfirmed"]!.GetValue<bool>());
        Assert.False(done["isError"]!.GetValue<bool>());
        // An approval is single-use.
        Assert.Equal("Unknown or consumed preview.", (await Assert.ThrowsAsync<ArgumentException>(() => gateway.ExecuteApprovedAsync(client, authority.Reviewed.RequestId))).Message);

        // The synchronous preview takes a context; empty arguments are what stop_all accepts.
        authority.Reviewed = gateway.Preview("stop_all", [], await authority.RefreshAsync("rig-1", "chat-1", default));
        var stopped = await gateway.ExecuteApprovedAsync(client, authority.Reviewed.RequestId);
        // A stop reports that it was requested without confirming completion.
        Assert.Equal((true, false, false), (stopped["stopRequested"]!.GetValue<bool>(), stopped["isError"]!.GetValue<bool>(), stopped["completionConfirmed"]!.GetValue<bool>()));

        authority.Decision = OperatorDecision.Denied;
        authority.Reviewed = gateway.Preview("stop_all", [], await authority.RefreshAsync("rig-1", "chat-1", default));
        // The original context is re-stamped as observed now, so the refusal comes from the Denied
        // decision rather than from stale state.
        var denied = await Assert.ThrowsAsync<ArgumentException>(() => gateway.EmergencyStopAsync(client, context with { ObservedAt = DateTimeOffset.UtcNow }, authority.Reviewed.RequestId));
        Assert.Equal("Authenticated explicit approval for this exact operation is required.", denied.Message);
        // Another chat's context cannot use this chat's preview.
        authority.Decision = OperatorDecision.Approved;
        // A fresh chat-1 preview, while the stop is attempted with a chat-2 context.
        authority.Reviewed = gateway.Preview("stop_all", [], await authority.RefreshAsync("rig-1", "chat-1", default));
        var otherChat = await authority.RefreshAsync("rig-1", "chat-2", default);
        Assert.Equal(Unconfirmed, (await Assert.ThrowsAsync<ArgumentException>(() => gateway.EmergencyStopAsync(client, otherChat, authority.Reviewed.RequestId))).Message);
    }

    [Fact]
    public async Task Audit_validation_and_exposure_follow_the_published_contract()
    {
        var (client, tools) = await ConnectAsync();
        await using var _ = client;
        // Deep clones keep the discovered list unchanged for the gateways built below.
        var unsafeRead = (JsonObject)tools.DeepClone();
        unsafeRead["tools"]![0]!["annotations"]!["readOnlyHint"] = false;
        Assert.Throws<ArgumentException>(() => new ToolGateway(unsafeRead));
        var duplicated = (JsonObject)tools.DeepClone();
        duplicated["tools"]!.AsArray().Add(tools["tools"]![0]!.DeepClone());
        // ThrowsAny because only rejection, not the exception type, is asserted for a duplicated
        // tool.
        Assert.ThrowsAny<Exception>(() => new ToolGateway(duplicated));
        var extra = (JsonObject)tools.DeepClone();
        // A tool outside the contract does not stop construction, but it is never exposed and
        // fails validation.
        extra["tools"]!.AsArray().Add(Args("""{"name":"format_disk","inputSchema":{"type":"object","properties":{}}}"""));

        var gateway = new ToolGateway(extra, authority: new Operator(client, new ToolGateway(tools)));
        gateway.Validate("find_targets", Args("""{"name":"M42"}"""));
        // Five is the largest wait_seconds accepted; six is rejected below.
        gateway.Validate("slew_mount", Args("""{"ra":5,"dec":-5,"wait_seconds":5}"""));
        // Each case fails on one point: unknown tool, missing name, extra property, wrong type,
        // missing job argument, non-integer depth, ra of 24, dec below -90, wait over 5, or any
        // argument to stop_all.
        foreach (var (name, arguments) in new[]
        {
            ("format_disk", "{}"), ("find_targets", "{}"), ("find_targets", """{"name":"M42","size":1}"""), ("find_targets", """{"name":7}"""),
            ("get_job", "{}"), ("get_sequence", """{"max_depth":1.5}"""), ("slew_mount", """{"ra":24,"dec":0}"""), ("slew_mount", """{"ra":1,"dec":-91}"""),
            ("slew_mount", """{"ra":1,"dec":0,"wait_seconds":6}"""), ("stop_all", """{"force":true}"""),
        })
            Assert.Throws<ArgumentException>(() => gateway.Validate(name, Args(arguments)));

        var context = Operator.Identity("rig-1", "chat-1");
        // Names are sorted so the assertions ignore exposure order.
        string[] Names(JsonObject exposed) => exposed["tools"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()).Order().ToArray();
        // Without proposals only the four read tools are exposed.
        Assert.Equal(["find_targets", "get_job", "get_sequence", "get_status"], Names(gateway.ExposedTools(context)));
        Assert.Equal(["find_targets", "get_job", "get_sequence", "get_status", "slew_mount", "stop_all"], Names(gateway.ExposedTools(context, proposals: true)));
        // A running sequence hides slew_mount but keeps stop_all.
        Assert.Equal(["find_targets", "get_job", "get_sequence", "get_status", "stop_all"], Names(gateway.ExposedTools(context with { SequenceRunning = true }, proposals: true)));
        // A context observed 11 seconds ago hides both mutating tools.
        Assert.Equal(["find_targets", "get_job", "get_sequence", "get_status"], Names(gateway.ExposedTools(context with { ObservedAt = DateTimeOffset.UtcNow.AddSeconds(-11) }, proposals: true)));
        var slew = gateway.ExposedTools(context, proposals: true)["tools"]!.AsArray().Single(t => t!["name"]!.GetValue<string>() == "slew_mount")!;
        Assert.Equal("""{"type":"number","minimum":0,"maximum":5,"default":0}""", slew["inputSchema"]!["properties"]!["wait_seconds"]!.ToJsonString());

        // Previews are refused while a sequence runs or when no state revision is known.
        Assert.Throws<ArgumentException>(() => gateway.Preview("slew_mount", Args("""{"ra":1,"dec":0}"""), context with { SequenceRunning = true }));
        Assert.Throws<ArgumentException>(() => gateway.Preview("slew_mount", Args("""{"ra":1,"dec":0}"""), context with { StateRevision = null }));
    }

    [Fact]
    public void Normalize_confirms_only_what_the_result_proves()
    {
        // Wraps the given JSON as structuredContent, the shape the remaining cases use.
        JsonObject Normalize(string structured) => ToolGateway.Normalize(new() { ["structuredContent"] = JsonNode.Parse(structured) });
        // An MCP-level error replaces the payload, so "ok" is dropped.
        Assert.Equal("""{"isError":true,"message":"MCP reported an error; no success confirmed."}""", ToolGateway.Normalize(Args("""{"isError":true,"structuredContent":{"ok":1}}""")).ToJsonString());
        Assert.True(ToolGateway.Normalize(Args("""{"content":[{"type":"text","text":"not json"}]}"""))["isError"]!.GetValue<bool>());
        // JSON inside text content is parsed; "next" is removed and the result is tagged as
        // untrusted equipment data.
        var text = ToolGateway.Normalize(Args("""{"content":[{"type":"text","text":"{\"a\":1,\"next\":2}"}]}"""));
        Assert.Equal((1, false, "untrusted-equipment-data"), (text["a"]!.GetValue<int>(), text.ContainsKey("next"), text["resultTrust"]!.GetValue<string>()));
        // Completion is confirmed only when the job has succeeded and its outcome reports success.
        var succeeded = Normalize("""{"job":{"id":"j","state":"succeeded","outcome":{"success":true}}}""");
        Assert.Equal((true, false, false), (succeeded["completionConfirmed"]!.GetValue<bool>(), succeeded["requiresPolling"]!.GetValue<bool>(), succeeded["isError"]!.GetValue<bool>()));
        // A succeeded state without an outcome counts as an error and is not confirmed.
        var unproven = Normalize("""{"job":{"id":"j","state":"succeeded"}}""");
        Assert.Equal((false, true), (unproven["completionConfirmed"]!.GetValue<bool>(), unproven["isError"]!.GetValue<bool>()));
        Assert.True(Normalize("""{"job":{"id":"j","state":"queued"}}""")["requiresPolling"]!.GetValue<bool>());
        // A false success, a stopped flag, or any failed step marks the result as an error.
        Assert.True(Normalize("""{"success":false}""")["isError"]!.GetValue<bool>());
        Assert.True(Normalize("""{"stopped":true}""")["isError"]!.GetValue<bool>());
        Assert.True(Normalize("""{"steps":[{"success":true},{"success":false}]}""")["isError"]!.GetValue<bool>());
    }
}
