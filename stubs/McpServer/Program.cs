// Stand-in for the MCP equipment server, which commands other machines: Streamable-HTTP JSON-RPC
// on http://127.0.0.1:<--port>/mcp with the bearer token in PINS_MCP_TOKEN, over a small
// in-memory rig (a camera, a mount whose slews run as jobs, a switch hub and four catalog
// objects). Nothing here reaches real equipment.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

int port = int.Parse(args[Array.IndexOf(args, "--port") + 1]);
var key = "Bearer " + Environment.GetEnvironmentVariable("PINS_MCP_TOKEN");
var sessions = new ConcurrentDictionary<string, bool>();
var jobs = new ConcurrentDictionary<string, (DateTimeOffset Done, double Ra, double Dec)>();
var mount = (Ra: 0.0, Dec: 90.0);
(string Name, string Constellation, double Ra, double Dec, double Magnitude)[] catalog =
    [("M42", "Ori", 5.5881, -5.3911, 4.0), ("M31", "And", 0.7123, 41.2689, 3.4), ("M45", "Tau", 3.7836, 24.1167, 1.6), ("M13", "Her", 16.6949, 36.4613, 5.8)];
const string Empty = """{"type":"object","properties":{}}""";
var tools = new (string Name, bool ReadOnly, string Description, string Schema)[]
{
    ("get_status", true, "Rig status: time, sequence and devices.", Empty),
    ("get_sequence", true, "The loaded sequence.", """{"type":"object","properties":{"max_depth":{"type":"integer","minimum":0,"maximum":5}}}"""),
    ("find_targets", true, "Catalog objects by name, constellation or magnitude.", """{"type":"object","properties":{"name":{"type":"string","maxLength":64},"constellation":{"type":"string","maxLength":3},"max_magnitude":{"type":"number"}}}"""),
    ("get_job", true, "A job's state.", """{"type":"object","properties":{"job_id":{"type":"string"},"wait_seconds":{"type":"number","minimum":0}},"required":["job_id"]}"""),
    ("slew_mount", false, "Slew the mount to J2000 ra hours and dec degrees.", """{"type":"object","properties":{"ra":{"type":"number","minimum":0,"exclusiveMaximum":24},"dec":{"type":"number","minimum":-90,"maximum":90},"wait_seconds":{"type":"number","minimum":0}},"required":["ra","dec"]}"""),
    ("stop_all", false, "Stop the sequence, guiding and the mount.", Empty),
};
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Stand-in MCP server listening on http://127.0.0.1:{port}/mcp");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => HandleAsync(context));
}

async Task HandleAsync(HttpListenerContext context)
{
    var (request, response) = (context.Request, context.Response);
    try
    {
        var session = request.Headers["Mcp-Session-Id"];
        if (request.Headers["Authorization"] != key) { response.StatusCode = 401; return; }
        if (request.Url!.AbsolutePath != "/mcp") { response.StatusCode = 404; return; }
        if (request.HttpMethod == "DELETE") { response.StatusCode = sessions.TryRemove(session ?? "", out _) ? 200 : 404; return; }
        var call = JsonNode.Parse(request.InputStream)!.AsObject();
        var method = call["method"]!.GetValue<string>();
        if (method != "initialize" && !sessions.ContainsKey(session ?? "")) { response.StatusCode = session is null ? 400 : 404; return; }
        if (method.StartsWith("notifications/")) { response.StatusCode = 202; return; }
        JsonNode result;
        if (method == "initialize")
        {
            session = Guid.NewGuid().ToString("N");
            sessions[session] = true;
            response.Headers["Mcp-Session-Id"] = session;
            var asked = call["params"]?["protocolVersion"]?.GetValue<string>();
            result = new JsonObject
            {
                ["protocolVersion"] = asked is "2025-11-25" or "2025-06-18" or "2025-03-26" ? asked : "2025-06-18",
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                ["serverInfo"] = new JsonObject { ["name"] = "stand-in-equipment", ["version"] = "0.1.0" },
            };
        }
        else if (method == "tools/list")
            result = new JsonObject { ["tools"] = new JsonArray(tools.Select(t => (JsonNode?)new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["inputSchema"] = JsonNode.Parse(t.Schema), ["annotations"] = new JsonObject { ["readOnlyHint"] = t.ReadOnly } }).ToArray()) };
        else if (method == "tools/call")
        {
            var structured = Call(call["params"]!["name"]!.GetValue<string>(), call["params"]!["arguments"] as JsonObject ?? []);
            result = new JsonObject
            {
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = structured.ToJsonString() }),
                ["structuredContent"] = structured,
                ["isError"] = structured.ContainsKey("error"),
            };
        }
        else
        {
            await WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = call["id"]?.DeepClone(), ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found." } });
            return;
        }
        await WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = call["id"]?.DeepClone(), ["result"] = result });
    }
    catch (Exception ex) { Console.Error.WriteLine(ex.Message); response.StatusCode = 500; }
    finally { response.Close(); }

    async Task WriteAsync(JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(bytes);
    }
}

JsonObject Call(string name, JsonObject arguments)
{
    lock (jobs)
    {
        switch (name)
        {
            case "get_status":
                return new JsonObject
                {
                    ["time"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["sequence"] = new JsonObject { ["running"] = false },
                    ["devices"] = new JsonArray(
                        JsonNode.Parse("""{"device":"camera","connected":true,"properties":{"name":"Stand-in camera","temperature":-10.0,"coolerOn":true}}"""),
                        new JsonObject { ["device"] = "mount", ["connected"] = true, ["properties"] = new JsonObject { ["raHours"] = mount.Ra, ["decDegrees"] = mount.Dec, ["tracking"] = true, ["slewing"] = jobs.Values.Any(j => j.Done > DateTimeOffset.UtcNow) } },
                        JsonNode.Parse("""
                            {"device":"switch","connected":true,"properties":{"switches":[
                              {"index":0,"name":"Dew heater","writable":true,"min":0,"max":100,"step":1,"value":40},
                              {"index":1,"name":"Main power","writable":true,"min":0,"max":1,"step":1,"value":1},
                              {"index":2,"name":"Input voltage","writable":false,"min":0,"max":15,"step":0.1,"value":12.4}]}}
                            """)),
                };
            case "get_sequence":
                return new JsonObject { ["initialized"] = true, ["running"] = false, ["items"] = new JsonArray(new JsonObject { ["name"] = "Targets", ["items"] = new JsonArray() }) };
            case "find_targets":
                return new JsonObject
                {
                    ["objects"] = new JsonArray(catalog
                        .Where(o => arguments["name"] is not { } n || string.Equals(o.Name, n.GetValue<string>(), StringComparison.OrdinalIgnoreCase))
                        .Where(o => arguments["constellation"] is not { } c || string.Equals(o.Constellation, c.GetValue<string>(), StringComparison.OrdinalIgnoreCase))
                        .Where(o => arguments["max_magnitude"] is not { } m || o.Magnitude <= m.GetValue<double>())
                        .Select(o => (JsonNode?)new JsonObject { ["name"] = o.Name, ["constellation"] = o.Constellation, ["raHours"] = o.Ra, ["decDegrees"] = o.Dec, ["magnitude"] = o.Magnitude }).ToArray()),
                };
            case "get_job":
                var id = arguments["job_id"]!.GetValue<string>();
                if (!jobs.TryGetValue(id, out var job)) return new JsonObject { ["error"] = "Unknown job." };
                if (job.Done > DateTimeOffset.UtcNow) return new JsonObject { ["job"] = new JsonObject { ["id"] = id, ["state"] = "running" } };
                mount = (job.Ra, job.Dec);
                return new JsonObject { ["job"] = new JsonObject { ["id"] = id, ["state"] = "succeeded", ["outcome"] = new JsonObject { ["success"] = true } } };
            case "slew_mount":
                var started = "job-" + Guid.NewGuid().ToString("N")[..8];
                jobs[started] = (DateTimeOffset.UtcNow.AddMilliseconds(600), arguments["ra"]!.GetValue<double>(), arguments["dec"]!.GetValue<double>());
                return new JsonObject { ["job"] = new JsonObject { ["id"] = started, ["state"] = "running" } };
            case "stop_all":
                foreach (var running in jobs.Where(j => j.Value.Done > DateTimeOffset.UtcNow).Select(j => j.Key).ToArray()) jobs.TryRemove(running, out _);
                return new JsonObject { ["stopped"] = true, ["steps"] = JsonNode.Parse("""[{"name":"sequence","success":true},{"name":"guiding","success":true},{"name":"mount","success":true}]""") };
            default:
                return new JsonObject { ["error"] = "Unknown tool." };
        }
    }
}
