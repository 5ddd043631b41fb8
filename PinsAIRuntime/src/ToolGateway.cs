/*
 * Checks and runs MCP tool calls for an AI session. The constructor audits the server's tool list
 * into a catalog of allowed tools. Read tools validated against that catalog go straight to the
 * MCP client, and replies are reshaped by Normalize. Any other tool needs a one-minute preview in
 * the shared pending table first. InvokeAsync then consumes that preview and checks, in order, the
 * published contract, refreshed rig state, and the operator approval from the injected authority,
 * each against the hashes stored at preview time, before calling MCP.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;


namespace Pins.AI.Runtime;

/// <summary>MCP-only gateway. Reads pass through; side effects require a one-minute in-memory preview and authenticated operator approval.</summary>
public sealed class ToolGateway
{
    /// <summary>
    /// Tools in this set skip the preview and approval path and the freshness checks in
    /// ValidateContext. The constructor requires each of them to carry readOnlyHint true.
    /// </summary>
    static readonly HashSet<string> Reads = new()
    {
        "get_status","get_recent_images","get_sequence","list_saved_sequences",
        "list_target_templates","get_job","list_jobs","get_guider_report",
        "get_guiding_coach_report","list_guide_incidents","get_guide_incident","read_log","find_targets",
        "plan_targets","get_session_summary","get_system_health","get_events"
    };
    /// <summary>
    /// Reads plus every side-effecting tool the gateway will carry. Any name outside this set is
    /// dropped at construction, so Validate later rejects it as unknown.
    /// </summary>
    static readonly HashSet<string> Allowed = [.. Reads,
        "stop_all","cancel_job","stop_sequence","stop_guiding","connect_device","disconnect_device",
        "slew_mount","park_mount","unpark_mount","home_mount","set_tracking","capture_image","cool_camera","warm_camera",
        "move_focuser","run_autofocus","change_filter","start_guiding","set_switch",
        "load_sequence","add_target","clear_targets","save_sequence","start_sequence",
        "reset_sequence","secure_observatory","plate_solve","center_target","move_rotator","control_flat_device","control_dome"];
    /// <summary>
    /// Deep clones of the audited tool definitions, keyed by name. Both schema validation and the
    /// contract check before execution compare against these.
    /// </summary>
    readonly Dictionary<string, JsonObject> catalog;
    /// <summary>
    /// Keyed by preview RequestId. It holds the preview together with the SHA-256 digests of its
    /// effective arguments and of the rig state seen at preview time. Access is guarded by locking
    /// the dictionary itself.
    /// </summary>
    readonly Dictionary<string, (ToolPreview Preview, string ArgumentsHash, string StateHash)> pending = [];
    readonly IOperatorAuthority? authority;
    readonly TimeProvider clock;
    /// <summary>
    /// Has a single slot, so only one InvokeAsync runs at a time. Other callers are refused rather
    /// than queued.
    /// </summary>
    readonly SemaphoreSlim calls = new(1, 1);

    /// <summary>tools/list must be audited before AI can connect; missing annotations fail closed.</summary>
    public ToolGateway(JsonObject toolsList, TimeProvider? clock = null, IOperatorAuthority? authority = null)
    {
        this.clock = clock ?? TimeProvider.System; this.authority = authority;
        catalog = [];
        // A tool list without a "tools" array is rejected outright, not treated as empty.
        var tools = toolsList["tools"]?.AsArray() ?? throw new ArgumentException("Missing tools/list");
        foreach (var n in tools)
        {
            var t = n!.AsObject(); var name = t["name"]!.GetValue<string>();
            // Only tools in Reads are checked for an annotation. A missing or false readOnlyHint
            // on one of them aborts construction, which blocks any connection.
            if (Reads.Contains(name) && t["annotations"]?["readOnlyHint"]?.GetValue<bool>() != true)
                throw new ArgumentException("Known query changed its read-only contract; re-audit before connecting.");
            // Tools outside Allowed are skipped without error. Cloning means later changes to the
            // caller's toolsList do not reach the catalog.
            if (Allowed.Contains(name)) catalog.Add(name, (JsonObject)t.DeepClone());
        }
    }

    public void Validate(string name, JsonObject arguments)
    {
        // Checks run on a freshly parsed copy, so the caller's object is not touched.
        arguments = JsonNode.Parse(arguments.ToJsonString())!.AsObject();
        if (!catalog.TryGetValue(name, out var d)) throw new ArgumentException("Unknown or unexposed tool.");
        Schema(arguments, d["inputSchema"]!.AsObject());
        // Any override flag set to true is refused, even where the schema allows it. ExposedTools
        // also strips these properties from what the AI sees.
        foreach (var f in new[] { "force", "skip_validation", "overwrite", "abandon", "close_dome_without_mount" })
            if (arguments[f]?.GetValue<bool>() == true) throw new ArgumentException("Safety overrides are disabled.");
        // This is a cap on top of the schema. For example, 5 passes and 5.5 throws.
        if (arguments["wait_seconds"]?.GetValue<double>() is > 5) throw new ArgumentException("AI tool wait is limited to five seconds.");
        // The check fails when both selectors are present or both are absent, so exactly one of
        // name or position must be given.
        if (name == "change_filter" && (arguments.ContainsKey("name") == arguments.ContainsKey("position")))
            throw new ArgumentException("Choose exactly one filter selector.");
        if (name == "add_target")
        {
            if (arguments["dither_every"]?.GetValue<double>() is > 32) throw new ArgumentException("NINA exposure-plan adapter limits dither_every to 32.");
            // A target is either template-based or exposure-based, never both or neither.
            if (arguments.ContainsKey("template") == arguments.ContainsKey("exposures")) throw new ArgumentException("Choose exactly one target plan.");
            if (arguments.ContainsKey("template") && new[] { "slew_and_center", "start_guiding", "autofocus_at_start", "dither_every", "meridian_flip" }.Any(arguments.ContainsKey))
                throw new ArgumentException("Template forbids exposure-plan options.");
        }
        // Wherever ra or dec appears as a scalar, it must read as a double. A string value fails
        // TryGetValue and is refused.
        foreach (var numericCoordinate in new[] { "ra", "dec" })
            if (arguments[numericCoordinate] is JsonValue value && !value.TryGetValue(out double coordinate))
                throw new ArgumentException("AI requires verified numeric J2000 coordinates.");
        if (name == "find_targets")
        {
            if (!new[] { "name", "types", "constellation", "max_magnitude", "min_size_arcmin", "max_size_arcmin" }.Any(arguments.ContainsKey))
                throw new ArgumentException("A catalog selector is required.");
            // Missing limits default to 0 and 10000. So min 20 with no max passes, and min 20 with
            // max 10 throws.
            if ((arguments["min_size_arcmin"]?.GetValue<double>() ?? 0) > (arguments["max_size_arcmin"]?.GetValue<double>() ?? 10000))
                throw new ArgumentException("Conflicting catalog size limits.");
        }
        // A get_events wait needs since_id. A zero or absent wait does not.
        if (name == "get_events" && (arguments["wait_seconds"]?.GetValue<double>() ?? 0) > 0 && !arguments.ContainsKey("since_id"))
            throw new ArgumentException("Event waiting requires an observed cursor.");
        // The check is a biconditional: azimuth must be present exactly when the action is
        // slew_to_azimuth.
        if (name == "control_dome" && arguments.ContainsKey("azimuth") != (arguments["action"]!.GetValue<string>() == "slew_to_azimuth"))
            throw new ArgumentException("Azimuth is required only for dome slew.");
        if (name == "control_flat_device" && arguments.ContainsKey("brightness") != (arguments["action"]!.GetValue<string>() == "set_brightness"))
            throw new ArgumentException("Brightness is required only for set_brightness.");
        if (name == "plan_targets")
        {
            // The date must match yyyy-MM-dd exactly under the invariant culture. For example,
            // 2024-2-3 is refused.
            if (arguments["date"] is { } date && !DateOnly.TryParseExact(date.GetValue<string>(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) throw new ArgumentException("Invalid planning calendar date.");
            // Each planning target must carry ra and dec as numbers. Unlike the top-level check, a
            // missing coordinate also fails here.
            foreach (var target in arguments["targets"]!.AsArray()!)
                foreach (var c in new[] { "ra", "dec" })
                    if (target?[c] is not JsonValue v || !v.TryGetValue(out double _)) throw new ArgumentException("Planning requires observed numeric J2000 coordinates.");
        }
        if (name == "save_sequence")
        {
            var sequenceName = arguments["name"]!.GetValue<string>().Trim();
            // A trailing .json is ignored case-insensitively before the name is checked. For
            // example, "M31 .JSON" becomes "M31".
            if (sequenceName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) sequenceName = sequenceName[..^5].TrimEnd();
            // After trimming, the name needs 1 to 100 characters. It may not start or end with a
            // dot, and may only contain letters, digits, space, hyphen, underscore and dot.
            if (sequenceName.Length is < 1 or > 100 || sequenceName.StartsWith('.') || sequenceName.EndsWith('.') || sequenceName.Any(c => !char.IsLetterOrDigit(c) && !" -_.".Contains(c)))
                throw new ArgumentException("Unsafe sequence filename.");
            // This is checked after the .json suffix is removed, so "x.template.json" is refused
            // as well.
            if (sequenceName.EndsWith(".template", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Sequence names ending in .template are reserved.");
        }
    }

    /// <summary>
    /// A name counts as read-only only if the constructor kept it in the catalog and it belongs to
    /// Reads.
    /// </summary>
    public bool IsReadOnly(string name) => catalog.ContainsKey(name) && Reads.Contains(name);

    public ToolPreview Preview(string name, JsonObject arguments, RigContext context)
    {
        // Filling in the default wait_seconds here matches InvokeAsync. That way, the argument
        // hash stored below equals the one computed at execution.
        arguments = EffectiveArguments(name, arguments);
        Validate(name, arguments); ValidateContext(name, arguments, context);
        // The RequestId is 24 random bytes written as 48 hex characters. The preview expires one
        // minute after creation.
        var p = new ToolPreview(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), name, (JsonObject)arguments.DeepClone(), context.RigId, context.ChatId, clock.GetUtcNow().AddMinutes(1));
        // Expired entries are purged before the cap of 32 is checked, so only live previews count.
        // The stored preview holds its own argument clone, so the returned preview can be changed
        // without affecting the stored one.
        lock (pending) { foreach (var old in pending.Where(p => p.Value.Preview.Expires <= clock.GetUtcNow()).Select(p => p.Key).ToArray()) pending.Remove(old); if (pending.Count >= 32) throw new ArgumentException("Too many pending confirmations."); pending.Add(p.RequestId, (p with { Arguments = (JsonObject)p.Arguments.DeepClone() }, Digest(arguments), StateDigest(context))); }
        return p;
    }

    /// <summary>Supplied IDs are unauthenticated input. Only an injected trusted authority can approve exact side effects.</summary>
    public void Confirm(string requestId, string rigId, string chatId) => throw new ArgumentException("Confirmation requires the trusted application authority, not supplied strings.");

    /// <summary>Bind a caller-supplied preview to currently re-observed context; identifiers never authenticate.</summary>
    public async Task<ToolPreview> PreviewAsync(string name, JsonObject arguments, string rigId, string chatId, CancellationToken ct = default)
    {
        // Without an authority there is no way to refresh context, so no preview can be bound
        // here.
        if (authority is null) throw new ArgumentException("Trusted application authority is unavailable.");
        var context = await authority.RefreshAsync(rigId, chatId, ct);
        // The refreshed context must report the same rig and chat it was asked for. Otherwise the
        // preview would bind to another session.
        if (context.RigId != rigId || context.ChatId != chatId) throw new ArgumentException("Application context identity changed.");
        return Preview(name, arguments, context);
    }

    /// <summary>Narrow fixed-status hook; normal tool calls remain MCP-only.</summary>
    internal async Task<JsonObject> QueryStateAsync(McpClient client, string name, JsonObject arguments, CancellationToken ct)
    {
        // This path bypasses the call semaphore and any approval. It is limited to these two state
        // queries.
        if (name is not ("get_status" or "get_sequence")) throw new ArgumentException("Only state queries are allowed here.");
        Validate(name, arguments);
        return Normalize(await client.CallAsync(name, (JsonObject)arguments.DeepClone(), ct));
    }

    /// <summary>Trusted path: authenticated operator requestId plus current observation, revalidated against stored preview.</summary>
    public async Task<JsonObject> ExecuteApprovedAsync(McpClient client, string requestId, CancellationToken ct = default)
    {
        // Lookup alone does not consume the preview. InvokeAsync removes it from pending.
        if (authority is null) throw new ArgumentException("Trusted application authority is unavailable.");
        ToolPreview preview;
        // A cloned copy is taken under the lock, so the stored arguments stay untouched while the
        // call awaits.
        lock (pending) { if (!pending.TryGetValue(requestId, out var v)) throw new ArgumentException("Unknown or consumed preview."); preview = v.Preview with { Arguments = (JsonObject)v.Preview.Arguments.DeepClone() }; }
        // Context is re-observed for the rig and chat stored in the preview, not for identifiers
        // supplied by the caller.
        var context = await authority.RefreshAsync(preview.RigId, preview.ChatId, ct);
        return await InvokeAsync(client, preview.Tool, preview.Arguments, context, requestId, ct);
    }

    public JsonObject ExposedTools(RigContext context, bool proposals = false)
    {
        var tools = new JsonArray();
        // ObservedAt must lie within the last ten seconds for mutation tools to be offered. A
        // future timestamp gives a negative age and also fails.
        var age = clock.GetUtcNow() - context.ObservedAt;
        var currentProposals = proposals && authority is not null && age >= TimeSpan.Zero && age <= TimeSpan.FromSeconds(10);
        // If the state cannot be digested, for example with no revision or a blank device id,
        // mutations are hidden. The same state would later fail at preview.
        try { StateDigest(context); } catch (ArgumentException) { currentProposals = false; }
        foreach (var (name, t) in catalog)
        {
            // Read tools are always listed. A mutation tool is hidden when proposals are not
            // current, or while a sequence runs unless it is one of the four stop tools, or when
            // it is set_switch and no writable channel is known.
            if (!Reads.Contains(name) && (!currentProposals || context.SequenceRunning && name is not ("stop_all" or "stop_sequence" or "cancel_job" or "secure_observatory") || name == "set_switch" && context.SwitchCapabilities?.Values.Any(c => c.Writable) != true)) continue;
            var exposed = t.DeepClone();
            var schema = exposed["inputSchema"]!.AsObject();
            foreach (var f in new[] { "force", "skip_validation", "overwrite", "abandon", "close_dome_without_mount" })
                schema["properties"]!.AsObject().Remove(f);
            // The advertised schema carries the same five-second cap that Validate enforces, with
            // a default of zero.
            if (schema["properties"]?["wait_seconds"] is JsonObject wait) { wait["maximum"] = 5; wait["default"] = 0; }
            // Where a coordinate accepts several forms, only the numeric variant is advertised.
            // This matches the numeric-only check in Validate.
            foreach (var coordinate in new[] { "ra", "dec" })
                if (schema["properties"]?[coordinate] is JsonObject scalar && scalar["anyOf"] is JsonArray variants)
                    schema["properties"]![coordinate] = variants.First(v => v?["type"]?.GetValue<string>() == "number")!.DeepClone();
            if (name == "plan_targets" && schema["properties"]?["targets"]?["items"]?["properties"] is JsonObject items)
                foreach (var coordinate in new[] { "ra", "dec" })
                    if (items[coordinate]?["anyOf"] is JsonArray variants) items[coordinate] = variants.First(v => v?["type"]?.GetValue<string>() == "number")!.DeepClone();
            tools.Add(exposed);
        }
        return new JsonObject { ["tools"] = tools };
    }

    /// <summary>
    /// Drops every pending preview for the chat, whatever its expiry, so those request ids can no
    /// longer be executed.
    /// </summary>
    public void Clear(string chatId)
    {
        lock (pending) foreach (var key in pending.Where(p => p.Value.Preview.ChatId == chatId).Select(p => p.Key).ToArray()) pending.Remove(key);
    }

    static string StateDigest(RigContext context)
    {
        // The state digest is only meaningful with a revision and at least one non-blank device
        // id, so anything less throws.
        if (string.IsNullOrWhiteSpace(context.StateRevision) || context.DeviceIds is null || context.DeviceIds.Count == 0 || context.DeviceIds.Any(d => string.IsNullOrWhiteSpace(d.Value)))
            throw new ArgumentException("Trusted state revision and device identities are required.");
        // The digest covers revision, rig, chat, running flag, device ids and switch capabilities.
        // A change to any of them invalidates a stored preview.
        return Digest(new JsonObject { ["revision"] = context.StateRevision, ["rig"] = context.RigId, ["chat"] = context.ChatId, ["running"] = context.SequenceRunning, ["devices"] = JsonSerializer.SerializeToNode(context.DeviceIds), ["switches"] = JsonSerializer.SerializeToNode(context.SwitchCapabilities) });
    }
    JsonObject EffectiveArguments(string name, JsonObject arguments)
    {
        var result = JsonNode.Parse(arguments.ToJsonString())!.AsObject();
        // wait_seconds defaults to 0 only when the caller omitted it and the tool's schema
        // declares it. Other tools are left unchanged.
        if (!result.ContainsKey("wait_seconds") && catalog.TryGetValue(name, out var t) && t["inputSchema"]?["properties"]?["wait_seconds"] is JsonObject)
            result["wait_seconds"] = 0;
        return result;
    }
    public static JsonObject Normalize(JsonObject envelope)
    {
        // An MCP error envelope becomes a fixed message, and its content is not passed through.
        if (envelope["isError"]?.GetValue<bool>() == true) return new() { ["isError"] = true, ["message"] = "MCP reported an error; no success confirmed." };
        var structured = envelope["structuredContent"] as JsonObject;
        // Without structuredContent, the first text item is parsed as JSON. Unparseable or
        // non-object text leaves the result empty and falls into the error return below.
        if (structured is null && envelope["content"] is JsonArray contentArray)
        {
            var text = contentArray.FirstOrDefault(x => x?["type"]?.GetValue<string>() == "text")?["text"]?.GetValue<string>();
            if (text is not null) try { structured = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
        }
        if (structured is null) return new() { ["isError"] = true, ["message"] = "No structured equipment result; completion unknown." };
        var result = (JsonObject)structured.DeepClone();
        // Server-supplied "next" hints are dropped. The completion and polling flags start false,
        // and are set true only by the job and stop branches below.
        result.Remove("next"); result["completionConfirmed"] = false; result["requiresPolling"] = false; result["resultTrust"] = "untrusted-equipment-data";
        // An explicit success false is treated the same as isError true.
        var errorFlagged = result["isError"]?.GetValue<bool>() == true || result["success"] is JsonValue success && success.TryGetValue(out bool ok) && !ok;
        if (errorFlagged) result["isError"] = true;
        if (result["job"] is JsonObject job)
        {
            var state = job["state"]?.GetValue<string>();
            // Completion is confirmed only for state "succeeded" with outcome success true and no
            // error flag. Example: state "running" gives requiresPolling true and
            // completionConfirmed false.
            result["completionConfirmed"] = !errorFlagged && state == "succeeded" && job["outcome"]?["success"]?.GetValue<bool>() == true;
            result["requiresPolling"] = state is "running" or "queued" or "cancelling";
            // A "succeeded" job whose outcome is not success true is still marked as an error.
            result["isError"] = errorFlagged || (state is "failed" or "cancelled" or "abandoned" || state == "succeeded" && job["outcome"]?["success"]?.GetValue<bool>() != true);
        }
        // Stop-style replies only report that a stop was requested. Completion is never confirmed,
        // and status must be checked separately.
        if (result.ContainsKey("stopped") || result.ContainsKey("steps"))
        {
            result.Remove("stopped"); result["stopRequested"] = true; result["requiresStatusVerification"] = true;
            // A stop reply is an error unless steps is an array whose every entry has success
            // true. A missing steps array counts as an error.
            result["isError"] = result["isError"]?.GetValue<bool>() == true || result["steps"] is not JsonArray steps || steps.Any(s => s?["success"]?.GetValue<bool>() != true);
            result["completionConfirmed"] = false;
        }
        return result;
    }
    /// <summary>
    /// Hashes the canonical form, so two objects that differ only in key order produce the same hex
    /// digest.
    /// </summary>
    static string Digest(JsonNode value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Canonical(value).ToJsonString())));

    static void Schema(JsonNode? d, JsonObject s)
    {
        // Exact: every advertised key is known, present when required, and within its declared limits.
        if (s["anyOf"] is JsonArray variants)
        {
            // anyOf accepts the first variant that validates without throwing. If none does, the
            // call fails.
            foreach (var v in variants) try { Schema(d, v!.AsObject()); return; } catch (ArgumentException) { }
            throw new ArgumentException("Tool argument matches no allowed schema variant.");
        }
        // type may be a single string or an array of allowed types.
        var types = s["type"] is JsonArray union ? union.Select(v => v!.GetValue<string>()).ToArray() : [s["type"]!.GetValue<string>()];
        // Numbers must be finite. An integer must equal its own truncation, so 3.0 passes and 2.5
        // is rejected.
        if (!types.Any(type => type switch { "object" => d is JsonObject, "array" => d is JsonArray, "string" => d is JsonValue v && v.TryGetValue(out string _), "boolean" => d is JsonValue v && v.TryGetValue(out bool _), "number" => d is JsonValue v && v.TryGetValue(out double n) && double.IsFinite(n), "integer" => d is JsonValue v && v.TryGetValue(out double i) && double.IsFinite(i) && Math.Truncate(i) == i, _ => false }))
            throw new ArgumentException("Tool argument has wrong type.");
        if (d is JsonObject o)
        {
            var properties = s["properties"]!.AsObject();
            // Every supplied key must be declared in properties, and each value is then checked
            // recursively against its own schema.
            if (o.Any(p => !properties.ContainsKey(p.Key))) throw new ArgumentException("Unexpected tool argument.");
            foreach (var r in s["required"] as JsonArray ?? []) if (!o.ContainsKey(r!.GetValue<string>())) throw new ArgumentException("Required tool argument missing.");
            foreach (var p in o) Schema(p.Value, properties[p.Key]!.AsObject());
        }
        if (d is JsonArray list)
        {
            // minItems and maxItems are inclusive bounds on the array length.
            if (s["minItems"] is JsonNode minimum && list.Count < minimum.GetValue<int>()) throw new ArgumentException("Tool array size out of range.");
            if (s["maxItems"] is JsonNode maximum && list.Count > maximum.GetValue<int>()) throw new ArgumentException("Tool array size out of range.");
            foreach (var x in list) Schema(x, s["items"]!.AsObject());
        }
        // minimum and maximum are inclusive. exclusiveMaximum rejects the bound itself, so with a
        // value of 5, 5 is refused.
        if (d is JsonValue number && number.TryGetValue(out double n))
        {
            if (s["minimum"] is JsonNode minimum && n < minimum.GetValue<double>()) throw new ArgumentException("Tool argument out of range.");
            if (s["maximum"] is JsonNode maximum && n > maximum.GetValue<double>()) throw new ArgumentException("Tool argument out of range.");
            if (s["exclusiveMaximum"] is JsonNode exclusiveMaximum && n >= exclusiveMaximum.GetValue<double>()) throw new ArgumentException("Tool argument out of range.");
        }
        if (d is JsonValue text && text.TryGetValue(out string? str))
        {
            if (s["minLength"] is JsonNode minimum && str.Length < minimum.GetValue<int>()) throw new ArgumentException("Tool string size out of range.");
            if (s["maxLength"] is JsonNode maximum && str.Length > maximum.GetValue<int>()) throw new ArgumentException("Tool string size out of range.");
            // Pattern matching is culture-invariant and given a 50-millisecond timeout.
            if (s["pattern"] is JsonNode pattern && !System.Text.RegularExpressions.Regex.IsMatch(str, pattern.GetValue<string>(), System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))) throw new ArgumentException("Tool string pattern mismatch.");
            // enum is compared by exact, case-sensitive string equality.
            if (s["enum"] is JsonArray enumValues && !enumValues.Any(c => c!.GetValue<string>() == str)) throw new ArgumentException("Invalid tool enum.");
        }
    }
    /// <summary>
    /// Sorts object keys ordinally at every level while keeping array order, which gives Digest a
    /// stable input.
    /// </summary>
    internal static JsonNode? Canonical(JsonNode? node) => node is JsonObject o ? new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => KeyValuePair.Create(p.Key, Canonical(p.Value)))) : node is JsonArray a ? new JsonArray(a.Select(Canonical).ToArray()) : node?.DeepClone();

    /// <summary>Invoke discovery + validation + MCP in one operation.</summary>
    public async Task<JsonObject> InvokeAsync(McpClient client, string name, JsonObject arguments, RigContext context, string? approvalId = null, CancellationToken ct = default)
    {
        // The same defaulting as in Preview, so the hash compared below matches the one stored at
        // preview time.
        arguments = EffectiveArguments(name, arguments);
        // A zero timeout means a concurrent call fails immediately with AiBusyException instead of
        // waiting.
        if (!await calls.WaitAsync(0, ct)) throw new AiBusyException();
        try
        {
            Validate(name, arguments); ValidateContext(name, arguments, context);
            if (!Reads.Contains(name))
            {
                if (authority is null) throw new ArgumentException("Trusted application authority is unavailable; mutation disabled.");
                (ToolPreview Preview, string ArgumentsHash, string StateHash) oldPreview;
                // The preview is removed before the other checks, so an approval id is single-use.
                // It is consumed even if this or any later check fails.
                lock (pending) if (approvalId is null || !pending.Remove(approvalId, out oldPreview) || oldPreview.Preview.Expires <= clock.GetUtcNow() || oldPreview.Preview.Tool != name || oldPreview.Preview.RigId != context.RigId || oldPreview.Preview.ChatId != context.ChatId || oldPreview.ArgumentsHash != Digest(arguments)) throw new ArgumentException("Exact, unexpired operator confirmation is required.");
                var preview = oldPreview.Preview;
                var discovered = await client.DiscoverAsync(ct);
                var contract = discovered["tools"]?.AsArray().FirstOrDefault(t => t?["name"]?.GetValue<string>() == name);
                // The live contract must hash to the audited catalog entry, so any schema or
                // annotation change on the server stops execution.
                if (contract is null || Digest(contract) != Digest(catalog[name])) throw new ArgumentException("Published tool contract changed; re-audit before execution.");
                // Rig state is re-observed after discovery, and must still digest to the state
                // stored with the preview.
                context = await authority.RefreshAsync(context.RigId, context.ChatId, ct);
                ValidateContext(name, arguments, context);
                if (context.RigId != preview.RigId || context.ChatId != preview.ChatId || oldPreview.StateHash != StateDigest(context) || preview.Expires <= clock.GetUtcNow()) throw new ArgumentException("Device, session or state changed; obtain a new preview and approval.");
                var approval = await authority.GetApprovalAsync(approvalId, ct);
                // The approval must name this request, tool, rig and chat, come from a non-blank
                // operator, and be unexpired. Its reviewed arguments, after defaulting, must hash
                // to the previewed arguments.
                if (approval is null || approval.Decision != OperatorDecision.Approved || string.IsNullOrWhiteSpace(approval.OperatorId) || approval.RequestId != approvalId || approval.Expires <= clock.GetUtcNow() || approval.RigId != context.RigId || approval.ChatId != context.ChatId || approval.Tool != name || Digest(EffectiveArguments(name, approval.ReviewedArguments)) != oldPreview.ArgumentsHash || preview.Expires <= clock.GetUtcNow()) throw new ArgumentException("Authenticated explicit approval for this exact operation is required.");
                // Validation runs again after the awaits above, and then the state hash is
                // rechecked, just before the MCP call.
                Validate(name, arguments); ValidateContext(name, arguments, context);
                if (oldPreview.StateHash != StateDigest(context)) throw new ArgumentException("State changed during approval verification.");
            }
            return Normalize(await client.CallAsync(name, (JsonObject)arguments.DeepClone(), ct));
        }
        finally { calls.Release(); }
    }

    /// <summary>Immediately invokes MCP stop_all under a dedicated fixed approval; the AI turn never confirms it.</summary>
    public Task<JsonObject> EmergencyStopAsync(McpClient client, RigContext context, string approvalId, CancellationToken ct = default)
        => InvokeAsync(client, "stop_all", [], context, approvalId, ct);

    /// <summary>Start work, then poll the server-owned job within a 30-second deadline.</summary>
    public async Task<JsonObject> InvokeAndPollAsync(McpClient client, string name, JsonObject arguments, RigContext context, string? approvalId = null, CancellationToken ct = default)
    {
        // One 30-second deadline covers both the initial call and all of its polls.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(30));
        var result = await InvokeAsync(client, name, arguments, context, approvalId, deadline.Token);
        var jobId = result["job"]?["id"]?.GetValue<string>();
        // Polls at most 8 times, 250 ms apart, and only while Normalize reports requiresPolling.
        for (var poll = 0; poll < 8 && result["requiresPolling"]?.GetValue<bool>() == true; poll++)
        {
            if (jobId is null) throw new AiUnavailableException("Running job omitted its identifier.");
            await Task.Delay(250, deadline.Token);
            // get_job is a read tool, so polling needs no approval. Each poll still passes through
            // the call semaphore.
            result = await InvokeAsync(client, "get_job", new() { ["job_id"] = jobId, ["wait_seconds"] = 0 }, context, null, deadline.Token);
            if (result["job"]?["id"]?.GetValue<string>() != jobId) throw new AiUnavailableException("MCP polling changed job identity.");
        }
        return result;
    }
    void ValidateContext(string name, JsonObject arguments, RigContext context)
    {
        // Rig and chat ids are required even for read tools.
        if (string.IsNullOrWhiteSpace(context.RigId) || string.IsNullOrWhiteSpace(context.ChatId)) throw new ArgumentException("Rig/chat identity is required.");
        if (Reads.Contains(name)) return;
        var age = clock.GetUtcNow() - context.ObservedAt;
        // Mutations need rig state observed no more than ten seconds ago and not in the future.
        if (age < TimeSpan.Zero || age > TimeSpan.FromSeconds(10)) throw new ArgumentException("Fresh verified rig state is required.");
        if (context.SequenceRunning && name is not ("stop_all" or "stop_sequence" or "cancel_job" or "secure_observatory"))
            throw new ArgumentException("Sequence is running; AI mutation refused.");
        if (name == "set_switch")
        {
            var index = arguments["index"]!.GetValue<int>();
            var requestedValue = arguments["value"]!.GetValue<double>();
            // A channel needs a writable capability with a device id. Its minimum, maximum and
            // step must also equal the separately reported live range and step. A missing step
            // reads as NaN, which never equals anything.
            if (context.SwitchCapabilities is null || !context.SwitchCapabilities.TryGetValue(index, out var c) || !c.Writable ||
                string.IsNullOrWhiteSpace(c.DeviceId) || c.Minimum > c.Maximum ||
                c.Minimum != context.SwitchRanges.GetValueOrDefault(index).Minimum || c.Maximum != context.SwitchRanges.GetValueOrDefault(index).Maximum ||
                context.SwitchSteps?.GetValueOrDefault(index, double.NaN) != c.Step)
                throw new ArgumentException("A verified writable channel and device identity are required.");
            // The requested value must lie inclusively within the finite live range.
            if (!context.SwitchRanges.TryGetValue(index, out var range) || !double.IsFinite(range.Minimum) || !double.IsFinite(range.Maximum) || requestedValue < range.Minimum || requestedValue > range.Maximum) throw new ArgumentException("Switch range is unknown or value is outside live limits.");
            // A step of 0 means any value within range is allowed. A negative or non-finite step
            // is refused.
            if (context.SwitchSteps is null || !context.SwitchSteps.TryGetValue(index, out var step) || !double.IsFinite(step) || step < 0) throw new ArgumentException("Verified writable-switch step size is required.");
            if (step > 0)
            {
                // The value must be a whole number of steps from the minimum. For example, with
                // minimum 0 and step 0.5, 1.5 gives an offset of 3 and passes, while 1.2 gives 2.4
                // and fails.
                var offset = (requestedValue - range.Minimum) / step;
                if (!double.IsFinite(offset) || Math.Abs(offset - Math.Round(offset)) > 1e-6) throw new ArgumentException("Switch value does not match its live step size.");
            }
        }
    }
}
