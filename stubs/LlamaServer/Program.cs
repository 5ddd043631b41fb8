// Stand-in for llama.cpp's llama-server, which is not in Debian 12 (and no model weights can be
// fetched). It takes the arguments LlamaRuntime passes (--host, --port, --api-key-file, --model;
// the rest are accepted and ignored), answers 401 to any request without the key in
// --api-key-file, 200 to GET /health, and POST /v1/chat/completions by one plain rule:
// - when the last message is a tool result, it answers "<tool name>: <result text>";
// - when the request offers tools and the last user message starts with one of their names,
//   optionally followed by a JSON object, it calls that tool with that object (or {});
// - otherwise it answers "Topics: <the topics its system message allows>. You said: <the last
//   user message>".
// Streamed requests get that answer word by word, then a chunk with usage, then [DONE].
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i++) if (args[i].StartsWith("--")) options[args[i]] = args[i + 1];
if (!File.Exists(options.GetValueOrDefault("--model"))) { Console.Error.WriteLine("Model file not found."); return 1; }
var key = "Bearer " + File.ReadAllText(options["--api-key-file"]).Trim();
using var listener = new HttpListener();
listener.Prefixes.Add($"http://{options.GetValueOrDefault("--host", "127.0.0.1")}:{options["--port"]}/");
listener.Start();
Console.WriteLine("Stand-in llama-server listening on " + listener.Prefixes.First());
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => HandleAsync(context));
}

async Task HandleAsync(HttpListenerContext context)
{
    var response = context.Response;
    try
    {
        if (context.Request.Headers["Authorization"] != key) { response.StatusCode = 401; return; }
        if (context.Request.Url!.AbsolutePath == "/health") { await WriteAsync("{\"status\":\"ok\"}"); return; }
        if (context.Request.Url.AbsolutePath != "/v1/chat/completions" || context.Request.HttpMethod != "POST") { response.StatusCode = 404; return; }
        var request = JsonNode.Parse(context.Request.InputStream)!.AsObject();
        var messages = request["messages"]!.AsArray();
        var last = messages[^1]!;
        string Text(JsonNode? message) => message?["content"]?.GetValue<string>() ?? "";
        var said = Text(messages.LastOrDefault(m => m!["role"]!.GetValue<string>() == "user"));
        var system = Text(messages.FirstOrDefault(m => m!["role"]!.GetValue<string>() == "system"));
        var tools = (request["tools"] as JsonArray ?? []).Select(t => t!["function"]!["name"]!.GetValue<string>());
        var called = last["role"]!.GetValue<string>() == "user" ? tools.OrderByDescending(t => t.Length).FirstOrDefault(t => said == t || said.StartsWith(t + " ") || said.StartsWith(t + "{")) : null;
        string? answer = last["role"]!.GetValue<string>() == "tool" ? $"{last["name"]?.GetValue<string>()}: {Text(last)}"
            : called is null ? $"Topics: {(Regex.Match(system, @"Allowed topics: (.*?)\. ") is { Success: true } m ? m.Groups[1].Value : "none")}. You said: {said}" : null;
        var usage = new JsonObject { ["prompt_tokens"] = messages.Sum(m => Text(m).Split(' ').Length), ["completion_tokens"] = (answer ?? "").Split(' ').Length };
        if (request["stream"]?.GetValue<bool>() == true)
        {
            response.ContentType = "text/event-stream";
            foreach (var word in Regex.Split(answer ?? "", "(?<= )"))
                await WriteAsync("data: " + new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = new JsonObject { ["content"] = word } }) }.ToJsonString() + "\n\n");
            await WriteAsync("data: " + new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = new JsonObject(), ["finish_reason"] = "stop" }) }.ToJsonString() + "\n\n");
            await WriteAsync("data: " + new JsonObject { ["choices"] = new JsonArray(), ["usage"] = usage }.ToJsonString() + "\n\ndata: [DONE]\n\n");
            return;
        }
        var message = new JsonObject { ["role"] = "assistant", ["content"] = answer };
        if (called is not null) message["tool_calls"] = new JsonArray(new JsonObject
        {
            ["id"] = "call_" + Guid.NewGuid().ToString("N")[..12],
            ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = called, ["arguments"] = said[called.Length..].Trim() is { Length: > 0 } json ? json : "{}" },
        });
        await WriteAsync(new JsonObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            ["object"] = "chat.completion",
            ["model"] = request["model"]?.DeepClone(),
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = called is null ? "stop" : "tool_calls" }),
            ["usage"] = usage,
        }.ToJsonString());
    }
    catch (Exception ex) { Console.Error.WriteLine(ex.Message); response.StatusCode = 500; }
    finally { response.Close(); }

    async Task WriteAsync(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await response.OutputStream.WriteAsync(bytes);
        await response.OutputStream.FlushAsync();
    }
}
