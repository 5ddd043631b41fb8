/*
 * Runs a bearer-token-protected HTTP API on every host name for the configured MCP chat port:
 * reading and patching chat settings, session-based chat and OpenAI-style completions with
 * optional streaming. Start opens the listener and runs an accept loop that admits up to eight
 * concurrent handlers, answers others with 429, and tracks each task until its continuation
 * removes it and frees the slot. Handlers parse bounded JSON bodies through BodyAsync, pass
 * settings requests to the McpChatService and chat requests to the LlamaRuntime, and write replies
 * with JsonAsync. DisposeAsync stops accepting, cancels the runtime, waits for handlers, then
 * disposes the service.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pins.AI.Runtime;

// Bounded user-facing MCP chat transport.
public sealed class McpChatApi : IAsyncDisposable
{
    private readonly HttpListener listener=new();
    private readonly CancellationTokenSource stop=new();
    /// <summary>
    /// In-flight handler tasks by sequence id; DisposeAsync waits on them before disposing the
    /// service they may still use.
    /// </summary>
    private readonly ConcurrentDictionary<long,Task> requests=new();
    /// <summary>
    /// Eight request slots shared between the accept loop, which takes one, and each handler's
    /// continuation, which returns it.
    /// </summary>
    private readonly SemaphoreSlim slots=new(8,8);
    private readonly McpChatService service;
    private readonly LlamaRuntime runtime;
    private readonly byte[] credential;
    private Task? loop;
    private long sequence;

    public McpChatApi(LlamaRuntime runtime,string token,Func<string,RigContext> identity)
    {
        // Tokens shorter than 32 characters are rejected before any other setup.
        if(token.Length<32)throw new ArgumentException("MCP chat requires a private MCP bearer token of at least 32 characters.");
        this.runtime=runtime;
        // The whole expected header value is stored as bytes so HandleAsync can compare it in
        // fixed time.
        credential=Encoding.UTF8.GetBytes("Bearer "+token);

        // The service receives the raw token and the identity callback; the API itself uses only
        // the header bytes.
        service=new(runtime,token,identity);

        // The "+" prefix binds every host name on McpChatPort, and HandleAsync checks no peer
        // address, so access depends on the bearer token alone.
        listener.Prefixes.Add($"http://+:{runtime.Configuration.McpChatPort}/");
    }

    public void Start()
    {
        listener.Start();
        loop=AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while(!stop.IsCancellationRequested)
            {
                HttpListenerContext context=await listener.GetContextAsync().WaitAsync(stop.Token);

                // A zero timeout means a full set of eight slots gives an immediate 429 instead of
                // queuing.
                if(!await slots.WaitAsync(0,stop.Token))
                {
                    context.Response.StatusCode=429;
                    context.Response.Close();
                    continue;
                }

                long id=Interlocked.Increment(ref sequence);
                Task task=HandleAsync(context);

                // The task is stored before its continuation is attached, so removal always
                // follows insertion even if the handler has already finished.
                requests[id]=task;

                _=task.ContinueWith(_=>{requests.TryRemove(id,out _);slots.Release();},CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
            }
        }
        catch(OperationCanceledException){}
        catch(HttpListenerException)when(stop.IsCancellationRequested){}
        catch(ObjectDisposedException)when(stop.IsCancellationRequested){}
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            byte[] headerCandidate=Encoding.UTF8.GetBytes(context.Request.Headers["Authorization"]??"");

            // The length test comes first; a missing header becomes empty bytes and fails it.
            bool authorized=headerCandidate.Length==credential.Length
                &&CryptographicOperations.FixedTimeEquals(headerCandidate,credential);

            string path=context.Request.Url?.AbsolutePath??"";

            if(!authorized)
            {
                // The finally block closes this response, so the client receives an empty 401.
                context.Response.StatusCode=401;
                return;
            }

            switch(path)
            {
                // GET returns the service configuration, PATCH sends an update, and other methods
                // get 405.
                case "/v1/config":

                    if(context.Request.HttpMethod==HttpMethod.Get.Method)
                    {
                        await JsonAsync(context,200,service.Configuration());
                    }
                    else if(context.Request.HttpMethod==HttpMethod.Patch.Method)
                    {
                        JsonObject request=await BodyAsync(context.Request,stop.Token);

                        // Three fixed slots in order topics, responseCharacterLimit and
                        // sessionTtlSeconds, each holding the field's raw JSON text or "no
                        // change". Example: {"sessionTtlSeconds":600} yields ["no change","no
                        // change","600"], and a field set to JSON null also yields "no change".
                        string[] update=
                        [
                            request["topics"]?.ToJsonString()??"no change",
                            request["responseCharacterLimit"]?.ToJsonString()??"no change",
                            request["sessionTtlSeconds"]?.ToJsonString()??"no change"
                        ];

                        await JsonAsync(context,200,await service.ConfigureAsync(update,stop.Token));
                    }
                    else
                    {
                        context.Response.StatusCode=405;
                    }

                    break;
                case "/v1/chat":

                    if(context.Request.HttpMethod==HttpMethod.Post.Method)
                    {
                        JsonObject request=await BodyAsync(context.Request,stop.Token);

                        // session, message and topic are required; a missing one throws
                        // ArgumentException, which becomes a 400.
                        string session=request["session"]?.GetValue<string>()
                            ?? throw new ArgumentException("Missing session.");

                        string message=request["message"]?.GetValue<string>()
                            ?? throw new ArgumentException("Missing message.");

                        string topic=request["topic"]?.GetValue<string>()
                            ?? throw new ArgumentException("Missing topic.");

                        // An absent version is passed to the runtime as 0.
                        long version=request["version"]?.GetValue<long>()??0;

                        await JsonAsync(context,200,await runtime.LocalChatAsync(session,version,message,topic,stop.Token));
                    }
                    else
                    {
                        context.Response.StatusCode=405;
                    }

                    break;
                case "/v1/chat/completions":

                    if(context.Request.HttpMethod!=HttpMethod.Post.Method)
                    {
                        context.Response.StatusCode=405;
                        break;
                    }

                    JsonObject requestBody=await BodyAsync(context.Request,stop.Token);

                    // A messages value that is missing or not an array gets a 400 here rather than
                    // through the exception path.
                    JsonArray? jsonMessages=requestBody["messages"] as JsonArray;

                    if(jsonMessages is null)
                    {
                        await JsonAsync(context,400,new{error=new{message="Missing messages array."}});
                        break;
                    }

                    // Each element is read as an object with role and content.
                    ChatMessage[] messages=jsonMessages
                        .Select(m=>new ChatMessage(
                            (string)m!["role"]!,
                            (string)m["content"]!))
                        .ToArray();

                    bool stream= requestBody["stream"]?.GetValue<bool>()??false;

                    // The model name defaults to "lisa" and is only echoed back in the reply.
                    string model=requestBody["model"]?.GetValue<string>()
                         ?? "lisa";

                    if(!stream)
                    {
                        // Completions here always use the single topic "general".
                        string completion=await runtime.CompleteAsync(messages,["general"],stop.Token);

                        await JsonAsync(context,200,new{
                            id=$"chatcmpl-{Guid.NewGuid():N}",
                            @object="chat.completion",
                            model,
                            choices=new[]{
                                new{
                                    index=0,
                                    finish_reason="stop",
                                    message=new{
                                        role="assistant",
                                        content=completion
                                    }
                                }
                            }
                        });

                        break;
                    }

                    // Setting the event-stream type marks the response as streaming, so later
                    // errors are not written as JSON. The status stays at its default 200.
                    context.Response.ContentType="text/event-stream; charset=utf-8";
                    context.Response.Headers["Cache-Control"]="no-cache";

                    string streamId=$"chatcmpl-{Guid.NewGuid():N}";

                    // Serialized with default options; the opening delta has only the role and no
                    // finish_reason field.
                    byte[] open=Encoding.UTF8.GetBytes(
                        $"data: {JsonSerializer.Serialize(new{
                            id=streamId,
                            @object="chat.completion.chunk",
                            model,
                            choices=new[]{
                                new{
                                    index=0,
                                    delta=new{ role="assistant" }
                                }
                            }
                        })}\n\n");

                    await context.Response.OutputStream.WriteAsync(open,stop.Token);

                    await foreach(TokenChunk chunk in runtime.GenerateAsync(
                        messages,
                        new[]{"general"},
                        stop.Token))
                    {
                        // Empty chunks are skipped, so no frame has an empty content delta.
                        if(string.IsNullOrEmpty(chunk.Text))
                            continue;

                        byte[] bytes=Encoding.UTF8.GetBytes(
                            $"data: {JsonSerializer.Serialize(new{
                                id=streamId,
                                @object="chat.completion.chunk",
                                model,
                                choices=new[]{
                                    new{
                                        index=0,
                                        delta=new{ content=chunk.Text }
                                    }
                                }
                            })}\n\n");

                        await context.Response.OutputStream.WriteAsync(bytes,stop.Token);
                        await context.Response.OutputStream.FlushAsync(stop.Token);
                    }

                    // The final chunk ends with finish_reason "stop", and the [DONE] line after it
                    // ends the stream.
                    byte[] done=Encoding.UTF8.GetBytes(
                        $"data: {JsonSerializer.Serialize(new{
                            id=streamId,
                            @object="chat.completion.chunk",
                            model,
                            choices=new[]{
                                new{
                                    index=0,
                                    delta=new{ },
                                    finish_reason="stop"
                                }
                            }
                        })}\n\n");

                    await context.Response.OutputStream.WriteAsync(done,stop.Token);

                    byte[] sentinel=Encoding.UTF8.GetBytes("data: [DONE]\n\n");

                    await context.Response.OutputStream.WriteAsync(sentinel,stop.Token);

                    break;
                default:
                    context.Response.StatusCode=404;
                    break;
            }
        }
        catch(OperationCanceledException){}
        catch(ArgumentException ex)
        {
            // The error body here is {"error": "<message>"}, a plain string instead of a nested
            // object.
            if(!LocalApi.Streaming(context.Response))await JsonAsync(context,400,new{error=ex.Message});
        }
        catch(Exception ex)
        {
            runtime.Events.Record(LogLevel.Error,"MCP chat request failed: "+ex.Message);
            if(!LocalApi.Streaming(context.Response))await JsonAsync(context,500,new{error="MCP chat request failed."});
        }
        finally
        {
            context.Response.Close();
        }
    }

    private static async Task<JsonObject> BodyAsync(HttpListenerRequest request,CancellationToken ct)
    {
        // Requires a JSON content type and a declared length of at most 32 KiB (32,768 bytes); a
        // chunked body declares -1 and passes here, so the read loop checks again.
        if(request.ContentType?.StartsWith("application/json",StringComparison.OrdinalIgnoreCase)!=true||request.ContentLength64>32*1024)
            throw new ArgumentException("Supply bounded application/json.");
        using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The whole body must arrive within 10 seconds; the linked token also stops the read on
        // shutdown.
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        using MemoryStream memory=new();
        byte[] buffer=new byte[4096];
        int read;
        try
        {
            while((read=await request.InputStream.ReadAsync(buffer,deadline.Token))!=0)
            {
                // Counts the bytes actually read, so a 40,000-byte chunked body fails once the
                // total passes 32,768.
                if(memory.Length+read>32*1024)throw new ArgumentException("Request exceeds 32 KiB.");
                memory.Write(buffer,0,read);
            }
        }
        catch(OperationCanceledException)when(!ct.IsCancellationRequested)
        {
            // Only a timeout becomes this 400; cancellation from stop is rethrown and ends the
            // handler quietly.
            throw new ArgumentException("Request body did not arrive within 10 seconds.");
        }

        // Nesting deeper than 24 levels and malformed JSON are rejected. A body that is the JSON
        // literal null or not an object becomes "Expected JSON object."
        try
        {
            return JsonNode.Parse(memory.ToArray(),documentOptions:new JsonDocumentOptions{MaxDepth=24}) as JsonObject
                ?? throw new ArgumentException("Expected JSON object.");
        }
        catch(JsonException ex)
        {
            throw new ArgumentException("Malformed JSON.",ex);
        }
    }

    /// <summary>
    /// Sets ContentLength64 so the reply is not chunked, and must run before any body write. The
    /// 5-second deadline is not linked to stop, so a reply already being written is not cut off
    /// when shutdown starts.
    /// </summary>
    private static async Task JsonAsync(HttpListenerContext context,int status,object body)
    {
        byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(body,AiConfiguration.Json);
        context.Response.StatusCode=status;
        context.Response.ContentType="application/json; charset=utf-8";
        context.Response.ContentLength64=bytes.Length;
        using CancellationTokenSource deadline=new(TimeSpan.FromSeconds(5));
        await context.Response.OutputStream.WriteAsync(bytes,deadline.Token);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the accept wait and every handler read or write that uses stop.
        await stop.CancelAsync();
        listener.Close();
        if(loop is not null)await loop;
        // The runtime is cancelled before handlers are drained so running generations end, and the
        // service is disposed only after all handlers have finished.
        await runtime.CancelAsync();
        await Task.WhenAll(requests.Values);
        await service.DisposeAsync();
        stop.Dispose();
    }
}
