/*
 * Serves a token-protected HTTP API on the loopback address for runtime status, switching the
 * preferred language model, OpenAI-style chat completions and a server-sent log stream. Start
 * opens the listener and runs an accept loop that admits up to eight requests at once, tracks each
 * handler task by a sequence id and frees its slot when the task ends; requests beyond that get
 * 429. Each handler authorizes, routes by path, maps argument errors to 400 and other failures to
 * 500 unless a stream has begun, and closes the response in every case. DisposeAsync cancels the
 * shared shutdown token, waits for the loop, stops the runtime and drains the handlers.
 */
using System.Collections.Concurrent; using System.Net; using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace Pins.AI.Runtime;
// Asynchronous, token-authenticated local control surface. The OpenAI-compatible surface lets
// third-party applications use the isolated engine instead of a user-managed ollama.
public sealed class LocalApi : IAsyncDisposable
{
    private readonly HttpListener listener = new();
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Handler tasks still running, keyed by sequence id, so DisposeAsync can wait for them.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> requests = new();
    /// <summary>
    /// Eight concurrent request slots, taken without waiting in the accept loop and given back by
    /// each handler's continuation.
    /// </summary>
    private readonly SemaphoreSlim slots = new(initialCount: 8, maxCount: 8);
    private readonly LlamaRuntime runtime; private readonly string configPath; private readonly byte[] token;
    private Task? acceptLoop; private long sequence;
    /// <summary>
    /// Tokens under 32 characters are rejected. The full expected header value "Bearer
    /// &lt;token&gt;" is kept as bytes so Authorized can compare raw bytes. Turning
    /// IgnoreWriteExceptions off makes writes to a vanished client throw, which ends streaming
    /// loops instead of generating into nothing.
    /// </summary>
    public LocalApi(LlamaRuntime runtime,string configPath,string apiToken){this.runtime=runtime;this.configPath=configPath;if(apiToken.Length<32)throw new ArgumentException("API token is too short.");token=Encoding.UTF8.GetBytes("Bearer "+apiToken);listener.Prefixes.Add($"http://127.0.0.1:{runtime.Configuration.ApiPort}/");listener.IgnoreWriteExceptions=false;}
    public void Start(){listener.Start();acceptLoop=AcceptAsync();}
    /// <summary>
    /// TryWait with zero timeout never queues: a ninth concurrent request gets 429 at once. The
    /// task is stored before the continuation is attached, so the TryRemove in the continuation
    /// always runs after the insert even if the handler has already finished. Cancellation and
    /// listener errors that come from shutdown end the loop quietly.
    /// </summary>
    private async Task AcceptAsync(){try{while(!shutdown.IsCancellationRequested){HttpListenerContext context=await listener.GetContextAsync().WaitAsync(shutdown.Token);if(!await slots.WaitAsync(0,shutdown.Token)){context.Response.StatusCode=429;context.Response.Close();continue;}long id=Interlocked.Increment(ref sequence);Task task=HandleAsync(context);requests[id]=task;_=task.ContinueWith(_=>{requests.TryRemove(id,out _);slots.Release();},CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);}}catch(OperationCanceledException){}catch(HttpListenerException)when(shutdown.IsCancellationRequested){}catch(ObjectDisposedException)when(shutdown.IsCancellationRequested){}}
    /// <summary>
    /// Both checks must pass: the peer must be a loopback address and the Authorization header must
    /// equal the stored bytes. A missing header becomes an empty array and fails the length test.
    /// </summary>
    private bool Authorized(HttpListenerRequest request){var remote=request.RemoteEndPoint;if(remote is null||!IPAddress.IsLoopback(remote.Address))return false;var supplied=Encoding.UTF8.GetBytes(request.Headers["Authorization"]??"");return supplied.Length==token.Length&&CryptographicOperations.FixedTimeEquals(supplied,token);}
    /// <summary>
    /// A 401 returns before routing; the finally block still closes the response, so the client
    /// gets an empty 401.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context){try{if(!Authorized(context.Request)){context.Response.StatusCode=401;return;}switch(context.Request.Url?.AbsolutePath){
        case "/v1/status":await JsonAsync(context,200,new{loaded=runtime.LoadedModel,active=runtime.Active,busy=runtime.Busy,enabled=runtime.Configuration.LanguageModel.Enabled});break;
        // Only POST is accepted. The current file text goes to the runtime, which returns the new
        // configuration, and only that returned configuration is written back to configPath. An
        // ArgumentException from either step becomes a 400.
        case "/v1/load": if(context.Request.HttpMethod!=HttpMethod.Post.Method){context.Response.StatusCode=405;break;} AiConfiguration candidate=await runtime.SwitchPreferenceAsync(await File.ReadAllTextAsync(configPath),shutdown.Token);await AiConfiguration.SaveAsync(configPath,candidate);await JsonAsync(context,200,new{message="Language model preference updated immediately."});break;
        case "/v1/chat/completions":
            if(context.Request.HttpMethod!=HttpMethod.Post.Method){context.Response.StatusCode=405;break;}
            // Requires Enabled plus either AllowApplications or PreferOpenAiCompatibleEndpoint;
            // for example Enabled true, AllowApplications false, Prefer true is allowed, and
            // Enabled false is refused with 503 whatever the other two flags are.
            if(!runtime.Configuration.LanguageModel.Enabled||!(runtime.Configuration.LanguageModel.AllowApplications||runtime.Configuration.LanguageModel.PreferOpenAiCompatibleEndpoint)){
                await JsonAsync(context,503,new{error=new{message="Open local inference endpoint is disabled."}});
                break;
            }
            ChatRequest request=await ReadChatAsync(context.Request,shutdown.Token);

            // The JSON content type is set before generation, so Streaming stays false and a
            // failure in CompleteAsync can still produce a JSON error.
            context.Response.ContentType="application/json; charset=utf-8";

            if(!request.Stream){
                string text=await runtime.CompleteAsync(request.Messages,runtime.Configuration.LanguageModel.AllowedTopics,shutdown.Token);

                await JsonAsync(context,200,new{
                    id=$"chatcmpl-{Guid.NewGuid():N}",
                    @object="chat.completion",
                    model=request.Model??"pins-ai",
                    choices=new[]{
                        new{
                            index=0,
                            message=new{role="assistant",content=text},
                            finish_reason="stop"
                        }
                    }
                });

                break;
            }

            // Switching to text/event-stream marks the response as streaming, so from here the
            // catch blocks no longer try to write a JSON error.
            context.Response.StatusCode=200;
            context.Response.ContentType="text/event-stream; charset=utf-8";
            context.Response.Headers["Cache-Control"]="no-cache";

            // The same id is used for every chunk of one stream.
            string responseId=$"chatcmpl-{Guid.NewGuid():N}";
            // The opening chunk carries only the assistant role, with finish_reason null.
            string firstJson=JsonSerializer.Serialize(
                new{id=responseId,@object="chat.completion.chunk",model=request.Model??"pins-ai",choices=new[]{new{index=0,delta=new{role="assistant"},finish_reason=(string?)null }}},
                AiConfiguration.Json);

            await context.Response.OutputStream.WriteAsync(
                Encoding.UTF8.GetBytes($"data: {firstJson}\n\n"),
                shutdown.Token);

            // The enumerator is driven by hand so await using disposes it even when a write
            // throws, ending generation on client disconnect or shutdown.
            IAsyncEnumerator<TokenChunk> iterator=runtime
                .GenerateAsync(request.Messages,runtime.Configuration.LanguageModel.AllowedTopics,shutdown.Token)
                .GetAsyncEnumerator(shutdown.Token);

            await using(iterator as IAsyncDisposable)
            {
                while(await iterator.MoveNextAsync())
                {
                    string deltaJson=JsonSerializer.Serialize(
                        new{id=responseId,@object="chat.completion.chunk",model=request.Model??"pins-ai",choices=new[]{new{index=0,delta=new{content=iterator.Current.Text},finish_reason=(string?)null }}},
                        AiConfiguration.Json);

                    await context.Response.OutputStream.WriteAsync(
                        Encoding.UTF8.GetBytes($"data: {deltaJson}\n\n"),
                        shutdown.Token);

                    // Flushing after each token pushes it to the client immediately instead of
                    // leaving it in the output buffer.
                    await context.Response.OutputStream.FlushAsync(shutdown.Token);
                }
            }

            // The closing chunk has an empty delta and finish_reason "stop"; the [DONE] line after
            // it ends the stream, and the final Close in the finally block sends it.
            string doneJson=JsonSerializer.Serialize(
                new{id=responseId,@object="chat.completion.chunk",model=request.Model??"pins-ai",choices=new[]{new{index=0,delta=new{ },finish_reason="stop"}}},
                AiConfiguration.Json);

            await context.Response.OutputStream.WriteAsync(
                Encoding.UTF8.GetBytes($"data: {doneJson}\n\n"),
                shutdown.Token);

            await context.Response.OutputStream.WriteAsync(
                Encoding.UTF8.GetBytes("data: [DONE]\n\n"),
                shutdown.Token);

            break;
        // Only GET is accepted. The handler sends one status event, replays up to 128 recent log
        // events, then follows live events until shutdown, so it holds one of the eight slots for
        // as long as the client stays.
        case "/v1/events":
            if(context.Request.HttpMethod!=HttpMethod.Get.Method){
                context.Response.StatusCode=405;
                break;
            }

            context.Response.StatusCode=200;
            context.Response.ContentType="text/event-stream; charset=utf-8";
            context.Response.Headers["Cache-Control"]="no-cache";

            await EventAsync(context,"status",new{loaded=runtime.LoadedModel,busy=runtime.Busy});

            foreach(OperationalEvent item in runtime.Events.Recent(128)){
                await EventAsync(context,"log",item);
            }

            await foreach(OperationalEvent item in runtime.Events.ReadAsync(shutdown.Token)){
                await EventAsync(context,"log",item,shutdown.Token);
            }

            break;
        default:context.Response.StatusCode=404;break;
    }}catch(OperationCanceledException){}catch(ArgumentException ex){if(!Streaming(context.Response))await JsonAsync(context,400,new{error=new{message=ex.Message}});}catch(Exception ex){runtime.Events.Record(LogLevel.Error,$"Local API request failed: {ex.Message}");if(!Streaming(context.Response))await JsonAsync(context,500,new{error=new{message="Local inference request failed."}});}finally{context.Response.Close();}}
    /// <summary>
    /// The 16 KiB (16,384-byte) cap is checked against the declared length and again against the
    /// bytes actually read, since a chunked body reports -1. The whole read must finish within 10
    /// seconds. A body that is the JSON literal null, malformed or late becomes a 400.
    /// </summary>
    private static async Task<ChatRequest> ReadChatAsync(HttpListenerRequest request,CancellationToken ct){if(request.ContentLength64>16*1024)throw new ArgumentException("Request is too large.");if(request.ContentType?.StartsWith("application/json",StringComparison.OrdinalIgnoreCase)!=true)throw new ArgumentException("Content-Type must be application/json.");using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(10));using MemoryStream content=new();byte[] buffer=new byte[4096];int count;try{while((count=await request.InputStream.ReadAsync(buffer,deadline.Token))!=0){if(content.Length+count>16*1024)throw new ArgumentException("Request is too large.");await content.WriteAsync(buffer.AsMemory(0,count),deadline.Token);}return JsonSerializer.Deserialize<ChatRequest>(content.ToArray(),AiConfiguration.Json)??throw new ArgumentException("Empty chat request.");}catch(OperationCanceledException)when(!ct.IsCancellationRequested){throw new ArgumentException("Request body did not arrive within 10 seconds.");}catch(JsonException ex){throw new ArgumentException("Malformed chat request.",ex);}}
    /// <summary>
    /// HttpListener sends status and headers with the first body write, so once an event stream has
    /// begun an error can no longer become a JSON reply; the stream just ends without [DONE].
    /// </summary>
    internal static bool Streaming(HttpListenerResponse response)=>response.ContentType?.StartsWith("text/event-stream",StringComparison.Ordinal)==true;
    /// <summary>
    /// Sets ContentLength64 so the reply is sent with a fixed length rather than chunked. It must
    /// run before any body bytes are written, because status and headers go out with the first
    /// write.
    /// </summary>
    private async Task JsonAsync(HttpListenerContext context,int status,object value){byte[] body=JsonSerializer.SerializeToUtf8Bytes(value,AiConfiguration.Json);context.Response.StatusCode=status;context.Response.ContentType="application/json; charset=utf-8";context.Response.ContentLength64=body.Length;await context.Response.OutputStream.WriteAsync(body,shutdown.Token);}
    /// <summary>
    /// Writes one server-sent event frame, "event: name", then "data: json", then a blank line,
    /// using web-default JSON settings rather than AiConfiguration.Json. Each write and flush must
    /// finish within 3 seconds or shutdown, so a stalled reader ends with an
    /// OperationCanceledException that the handler swallows.
    /// </summary>
    private async Task EventAsync(HttpListenerContext context,string name,object value,CancellationToken ct=default){string payload=JsonSerializer.Serialize(value,new JsonSerializerOptions(JsonSerializerDefaults.Web));byte[] bytes=Encoding.UTF8.GetBytes("event: "+name+"\ndata: "+payload+"\n\n");using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(ct,shutdown.Token);timeout.CancelAfter(TimeSpan.FromSeconds(3));await context.Response.OutputStream.WriteAsync(bytes,timeout.Token);await context.Response.OutputStream.FlushAsync(timeout.Token);}
    /// <summary>
    /// The accept loop is awaited before requests.Values is read, so no handler can be added after
    /// the wait set is taken. The runtime is stopped before draining, which ends any running
    /// generation, and the token source is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync(){await shutdown.CancelAsync();listener.Close();if(acceptLoop is not null)await acceptLoop;await runtime.StopAsync();await Task.WhenAll(requests.Values);shutdown.Dispose();}
}
