/*
 * Unit tests for the rules behind the runtime and chat: configuration validation, memory budgets,
 * bounded line reads, rig-state parsing, coordinate evidence, exact operator arguments, localized
 * result text and schema compaction. Each rule gets accepted cases and a list of refused variants,
 * most changing a single thing. At is a frozen TimeProvider, so the rig-state freshness checks are
 * deterministic.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Pins.AI.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// A clock frozen at the given instant.
    /// </summary>
    sealed class At(DateTimeOffset now) : TimeProvider { public override DateTimeOffset GetUtcNow() => now; }

    static JsonObject Json(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public void Configuration_refuses_values_the_runtime_cannot_run_with()
    {
        new AiConfiguration().Validate();
        // A LoRA path passes when a digest accompanies it; the bad list shows that a path alone
        // fails.
        new AiConfiguration { LoraPath = "lora.gguf", LoraSha256 = "ab" }.Validate();
        // Each action breaks one field: port 0, port 65536, or two equal ports; zero or negative
        // counts and timeouts; a temperature outside 0–2; blank paths or ids; or a LoRA path
        // without a digest.
        foreach (var bad in new Action<AiConfiguration>[]
        {
            c => c.ApiPort = 0, c => c.McpChatPort = 65536, c => c.McpChatPort = c.ApiPort, c => c.Threads = 0, c => c.ContextTokens = 0, c => c.MaxOutputTokens = 0,
            c => c.StartupTimeoutSeconds = 0, c => c.InferenceTimeoutSeconds = -1, c => c.Temperature = 2.1, c => c.Temperature = -0.1, c => c.ModelPath = " ",
            c => c.RuntimePath = "", c => c.LauncherPath = "", c => c.ModelId = "", c => c.LoraPath = "lora.gguf",
        })
        {
            // A fresh default per case, so only the one change can cause the failure.
            var configuration = new AiConfiguration();
            bad(configuration);
            Assert.Throws<ArgumentException>(configuration.Validate);
        }
    }

    [Fact]
    public async Task Engine_limits_hold_for_memory_and_stream_lines()
    {
        var limits = new AiConfiguration { MinAvailableMemoryMiB = 512, MaxResidentMemoryMiB = 1024, MaxProcessSwapMiB = 0 };
        // The limits are inclusive: exactly 512 MiB free and 1024 MiB resident pass. 511 free or
        // 1025 resident fail, and with zero swap allowed, 1 MiB of swap fails.
        Assert.True(LinuxMemory.WithinBudget(limits, new(512, 1024, 0)));
        Assert.False(LinuxMemory.WithinBudget(limits, new(511, 0, 0)));
        Assert.False(LinuxMemory.WithinBudget(limits, new(4096, 1025, 0)));
        Assert.False(LinuxMemory.WithinBudget(limits, new(4096, 0, 1)));
        // CRLF and LF both end a line, and the last line needs no terminator. The fourth read
        // returns null at end of stream.
        using var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("data: a\r\n\nlast")));
        var lines = new List<string?>();
        for (int i = 0; i < 4; i++) lines.Add(await LlamaRuntime.ReadBoundedLineAsync(reader, 8, default));
        Assert.Equal(new List<string?> { "data: a", "", "last", null }, lines);
        // Nine characters before the newline exceed the cap of 8, which throws rather than
        // truncating.
        using var endless = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("123456789\n")));
        await Assert.ThrowsAsync<AiUnavailableException>(() => LlamaRuntime.ReadBoundedLineAsync(endless, 8, default));
    }

    [Fact]
    public void Rig_state_is_parsed_only_when_fresh_consistent_and_error_free()
    {
        var now = DateTimeOffset.UtcNow;
        // The identity passed as host to every Parse below unless a case replaces it.
        var identity = Operator.Identity("rig-1", "chat-1");
        // A valid status: a camera and a switch hub with one writable channel and one read-only
        // channel whose min exceeds its max. TIME is replaced by a timestamp age seconds before
        // now.
        const string Status = """{"time":"TIME","sequence":{"running":false},"devices":[{"device":"camera","connected":true,"properties":{}},{"device":"switch","connected":true,"properties":{"switches":[{"index":0,"name":"Heater","writable":true,"min":0,"max":10,"step":0.5},{"index":1,"writable":false,"min":5,"max":1,"step":1}]}}]}""";
        RigContext Parse(string status, string sequence = """{"initialized":true,"running":false}""", RigContext? host = null, int age = 5) =>
            McpRigStateReader.Parse(Json(status.Replace("TIME", now.AddSeconds(-age).ToString("O"))), Json(sequence), host ?? identity, new At(now));

        var rig = Parse(Status);
        Assert.Equal((0.0, 10.0), rig.SwitchRanges[0]);
        Assert.Equal(0.5, rig.SwitchSteps![0]);
        // The capability id "switch-1/channel-0" names the switch device and channel 0.
        Assert.Equal(new SwitchCapability("switch-1/channel-0", true, 0, 10, 0.5, "Heater"), rig.SwitchCapabilities![0]);
        // Only the writable channel is kept, and ObservedAt is the clock's now, not the status
        // time five seconds earlier.
        Assert.Equal((1, now, false), (rig.SwitchRanges.Count, rig.ObservedAt, rig.SequenceRunning));
        // Refused cases: a status 11 s old or 2 s in the future, an error flag, an uninitialized
        // or running sequence, and a device reporting an error. Also refused: a writable range
        // with min above max, two writable channels at index 0, a missing time, no devices, a
        // blank state revision, and device ids without the switch.
        foreach (var refused in new Func<RigContext>[]
        {
            () => Parse(Status, age: 11), () => Parse(Status, age: -2), () => Parse(Status.Replace("{\"time\"", "{\"isError\":true,\"time\"")),
            () => Parse(Status, """{"initialized":false,"running":false}"""), () => Parse(Status, """{"initialized":true,"running":true}"""),
            () => Parse(Status.Replace("\"properties\":{}", "\"properties\":{\"error\":\"offline\"}")), () => Parse(Status.Replace("\"min\":0,\"max\":10", "\"min\":11,\"max\":10")),
            () => Parse(Status.Replace("\"index\":1,\"writable\":false", "\"index\":0,\"writable\":true")), () => Parse(Status.Replace("\"time\":\"TIME\",", "")),
            () => Parse("""{"time":"TIME","sequence":{"running":false},"devices":[]}"""), () => Parse(Status, host: identity with { StateRevision = " " }),
            () => Parse(Status, host: identity with { DeviceIds = new Dictionary<string, string> { ["mount"] = "mount-1" } }),
        })
            Assert.Throws<ArgumentException>(refused);
    }

    [Fact]
    public void Coordinates_must_come_from_the_user_or_one_catalog_match()
    {
        // Builds a chat history from role, content and an optional tool name.
        JsonArray History(params (string Role, string Content, string? Name)[] messages) => new(messages.Select(m => (JsonNode?)new JsonObject { ["role"] = m.Role, ["content"] = m.Content, ["name"] = m.Name }).ToArray());
        void Slew(JsonArray history, double ra, double dec) => CoordinateEvidence.Validate("slew_mount", new() { ["ra"] = ra, ["dec"] = dec }, history);
        Slew(History(("user", "Slew to RA 5.5 h, Dec -5.25", null)), 5.5, -5.25);
        // 82,5 degrees with a decimal comma equals 5.5 hours (82.5 / 15), while Dec 10 needs no
        // unit.
        Slew(History(("user", "RA: 82,5 degrees Dec 10", null)), 5.5, 10);
        // A single catalog match from find_targets counts as evidence.
        Slew(History(("tool", """{"objects":[{"raHours":5.5881,"decDegrees":-5.3911}]}""", "find_targets")), 5.5881, -5.3911);
        // A tool without coordinate arguments needs no evidence.
        CoordinateEvidence.Validate("get_status", [], History());
        // Every target in a plan needs support; both pairs appear in the user's text.
        CoordinateEvidence.Validate("plan_targets", Json("""{"targets":[{"ra":1,"dec":2},{"ra":3,"dec":4}]}"""), History(("user", "RA 1h Dec 2 and RA 3h Dec 4", null)));
        // Refused cases: a Dec that differs from the text (-5.2 vs -5.25), an RA without a unit,
        // and coordinates that only the assistant gave. Also refused: a result with two matches,
        // an error result, and a result from a tool other than find_targets.
        foreach (var (history, ra, dec) in new[]
        {
            (History(("user", "Slew to RA 5.5 h, Dec -5.25", null)), 5.5, -5.2),
            (History(("user", "Slew to RA 5.5, Dec -5.25", null)), 5.5, -5.25),
            (History(("assistant", "RA 5.5 h, Dec -5.25", null)), 5.5, -5.25),
            (History(("tool", """{"objects":[{"raHours":1,"decDegrees":2},{"raHours":3,"decDegrees":4}]}""", "find_targets")), 1, 2),
            (History(("tool", """{"isError":true,"objects":[{"raHours":1,"decDegrees":2}]}""", "find_targets")), 1, 2),
            (History(("tool", """{"objects":[{"raHours":1,"decDegrees":2}]}""", "get_status")), 1, 2),
        })
            Assert.Throws<ArgumentException>(() => Slew(history, ra, dec));
        // One unsupported target, Dec 5 instead of 4, refuses the whole plan.
        Assert.Throws<ArgumentException>(() => CoordinateEvidence.Validate("plan_targets", Json("""{"targets":[{"ra":1,"dec":2},{"ra":3,"dec":5}]}"""), History(("user", "RA 1h Dec 2 and RA 3h Dec 4", null))));
    }

    [Fact]
    public void Operator_arguments_are_exact()
    {
        // Channels 1 and 2 share the name Power, and channel 3 is read-only.
        var channels = new Dictionary<int, SwitchCapability> { [0] = new("hub/0", true, 0, 10, 1, "Heater"), [1] = new("hub/1", true, 0, 1, 1, "Power"), [2] = new("hub/2", true, 0, 1, 1, "Power"), [3] = new("hub/3", false, 0, 1, 1, "Sensor") };
        Assert.Equal(0, OperatorArguments.NamedSwitch("Heater", channels));
        // Names must match exactly, once, on a writable channel. A duplicate, a read-only channel,
        // a wrong case and an empty name are refused.
        foreach (var name in new[] { "Power", "Sensor", "heater", "" }) Assert.Throws<ArgumentException>(() => OperatorArguments.NamedSwitch(name, channels));
        // Comma or point decimals and an explicit sign are accepted.
        Assert.Equal([1.5, -2, 3.25], new[] { "1,5", "-2", "+3.25" }.Select(OperatorArguments.Decimal));
        // Exponents, a dangling point or comma, units and thousands separators are refused.
        foreach (var text in new[] { "1e3", "1.", ",5", "5 V", "1.000,5" }) Assert.Throws<ArgumentException>(() => OperatorArguments.Decimal(text));
        // Key order does not matter, and a proposed wait_seconds of 0 is accepted although the
        // request left it out.
        OperatorArguments.MatchIntent("slew_mount", Json("""{"ra":1,"dec":2,"wait_seconds":0}"""), "slew_mount", Json("""{"dec":2,"ra":1}"""));
        // Refused cases: wait_seconds written as 0.0, a different tool, and a changed value.
        foreach (var (proposedTool, proposed, requestedTool, requested) in new[]
        {
            ("slew_mount", """{"ra":1,"dec":2,"wait_seconds":0.0}""", "slew_mount", """{"ra":1,"dec":2}"""),
            ("slew_mount", """{"ra":1,"dec":2}""", "center_target", """{"ra":1,"dec":2}"""),
            ("slew_mount", """{"ra":1,"dec":2.5}""", "slew_mount", """{"ra":1,"dec":2}"""),
        })
            Assert.Throws<ArgumentException>(() => OperatorArguments.MatchIntent(proposedTool, Json(proposed), requestedTool, Json(requested)));
        // start_sequence is refused when only drafts are allowed.
        Assert.Throws<ArgumentException>(() => OperatorArguments.MatchIntent("start_sequence", [], "start_sequence", [], draftOnly: true));
    }

    [Fact]
    public void Result_text_picks_language_and_the_strongest_flag()
    {
        // isError outranks requiresPolling, and pt-BR selects Portuguese.
        Assert.Equal("A operação falhou ou foi cancelada; verifica o estado do equipamento.", ToolResultText.Describe(Json("""{"isError":true,"requiresPolling":true}"""), "pt-BR"));
        // stopRequested also outranks requiresPolling.
        Assert.Equal("Stopp angefordert; Gerätestatus prüfen.", ToolResultText.Describe(Json("""{"stopRequested":true,"requiresPolling":true}"""), "de"));
        // requiresPolling outranks completionConfirmed. On the following lines, zh_CN selects
        // Chinese, and a null flag with upper-case EN gives the English fallback.
        Assert.Equal("L’opération est encore en cours.", ToolResultText.Describe(Json("""{"requiresPolling":true,"completionConfirmed":true}"""), "fr"));
        Assert.Equal("任务已成功完成。", ToolResultText.Describe(Json("""{"completionConfirmed":true}"""), "zh_CN"));
        Assert.Equal("Completion is not confirmed.", ToolResultText.Describe(Json("""{"isError":null}"""), "EN"));
    }

    [Fact]
    public void Compact_drops_annotations_but_not_properties_named_like_them()
    {
        // Annotation keys are removed at every depth: title, description, examples and $comment. A
        // property named description and the enum value "description" stay.
        var schema = Json("""{"type":"object","title":"T","description":"d","properties":{"description":{"type":"string","description":"x"},"ra":{"anyOf":[{"type":"number","examples":[1]},{"type":"string","$comment":"c"}]}},"items":{"title":"i","type":"string"},"enum":["description"]}""");
        var original = schema.ToJsonString();
        Assert.Equal("""{"type":"object","properties":{"description":{"type":"string"},"ra":{"anyOf":[{"type":"number"},{"type":"string"}]}},"items":{"type":"string"},"enum":["description"]}""", ToolPromptSchema.Compact(schema).ToJsonString());
        // Compact builds a new tree and leaves its input unchanged.
        Assert.Equal(original, schema.ToJsonString());
        // A bare array comes back with its objects unchanged.
        Assert.Equal("""[{"description":"x"}]""", ToolPromptSchema.Compact(JsonNode.Parse("""[{"description":"x"}]""")!).ToJsonString());
    }
}
