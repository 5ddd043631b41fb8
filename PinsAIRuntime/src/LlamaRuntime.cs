/*
 * Supervises a local inference engine that runs as a child process on Linux. Before each start it
 * checks the model and adapter hashes, picks a free loopback port, writes a fresh random bearer
 * key to a private file and polls the health route; it then streams chat completions back as token
 * chunks. The operation semaphore admits one load, generation or chat turn at a time and rejects a
 * second caller instead of queueing it. The management semaphore orders stop and reconfigure,
 * which cancel the shared stop token and then wait for the operation gate. A background monitor
 * kills the engine when memory or temperature limits are crossed and records the reason in the
 * error field, and every teardown runs through CleanupProcessAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pins.AI.Runtime;

/// <summary>
/// Owns at most one engine process at a time. The process, monitor, endpoint and key file fields
/// describe that engine and are reset together by CleanupProcessAsync.
/// </summary>
public sealed class LlamaRuntime : IAsyncDisposable
{
    /// <summary>
    /// Public paths take operation with a zero timeout, so a concurrent caller gets
    /// AiBusyException. Only StopCoreAsync waits on it without a limit.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1, 1), management = new(1, 1);
    /// <summary>
    /// The proxy is bypassed so loopback requests reach the child directly. There is no client
    /// timeout, because the linked startup and inference cancellation tokens bound every request
    /// instead.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
    private readonly string dataDirectory;
    private readonly ConcurrentQueue<string> logs = new();
    /// <summary>
    /// StopCoreAsync cancels this source to abort every load or generation linked to it, then
    /// replaces it, because a cancelled source cannot be reset.
    /// </summary>
    private CancellationTokenSource stop = new();
    private CancellationTokenSource? monitorStop;
    private Task? monitor;
    private Process? process;
    private Uri? endpoint;
    private string? runtimeKeyFile;
    /// <summary>
    /// The state is held as an int so Volatile reads and writes can be shared between callers and
    /// the monitor task.
    /// </summary>
    private int state = (int)ModelState.Unloaded;
    /// <summary>
    /// Load failures and the monitor set this. A non-null value makes the end of a generation or
    /// chat turn report Failed. Only a new load or a stop clears it.
    /// </summary>
    private string? error;
    private bool disposed;
    public AiConfiguration Configuration { get; private set; }
    public OperationalEvents Events { get; } = new();
    /// <summary>Set by the MCP chat service once it is constructed; LocalChatAsync runs through it.</summary>
    internal McpChatService? McpChat { get; set; }

    public LlamaRuntime(AiConfiguration configuration, string dataDirectory)
    {
        // Validation runs before any field is assigned, so an invalid configuration throws before
        // the data directory is created.
        configuration.Validate();
        Configuration = configuration;
        this.dataDirectory = dataDirectory;
        Directory.CreateDirectory(dataDirectory);
        // Off Linux the state starts as Unavailable, and EnsureLoadedAsync refuses to load.
        if (!OperatingSystem.IsLinux()) state = (int)ModelState.Unavailable;
    }

    private int? Pid
    {
        get
        {
            // HasExited and Id throw InvalidOperationException when the Process object has no
            // associated process, and that case reads as no pid.
            try { return process is { HasExited: false } p ? p.Id : null; } catch (InvalidOperationException) { return null; }
        }
    }

    /// <summary>
    /// The state name is lowercased, so Ready reports as "ready". Memory is read for the live pid,
    /// or with null when no engine is running.
    /// </summary>
    public AiStatus Status => new(((ModelState)Volatile.Read(ref state)).ToString().ToLowerInvariant(),
        Configuration.Enabled, Configuration.ModelId, Pid, error, LinuxMemory.Read(Pid), false, false,
        "informational-text-only", "0.1.0");
    public string[] Diagnostics => logs.ToArray();
    /// <summary>The model id while the engine is up, else null.</summary>
    public string? LoadedModel => Pid is not null && (ModelState)Volatile.Read(ref state) is ModelState.Ready or ModelState.Busy ? Configuration.ModelId : null;
    public bool Active => Pid is not null;
    /// <summary>Whether a load or generation holds the operation gate.</summary>
    public bool Busy => operation.CurrentCount == 0;
    private void SetState(ModelState value) => Volatile.Write(ref state, (int)value);

    /// <summary>
    /// Only eager configurations load here. With LazyLoad set, the first generation loads through
    /// EnsureLoadedAsync.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    { if (Configuration.Enabled && !Configuration.LazyLoad) await LoadAsync(ct); }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // The zero timeout makes a second concurrent load throw instead of waiting.
        if (!await operation.WaitAsync(0, ct)) throw new AiBusyException();
        // Linking the caller's token with the stop token lets StopAsync abort a load that is in
        // progress.
        try { using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, stop.Token); await EnsureLoadedAsync(lifetime.Token); }
        finally { operation.Release(); }
    }

    /// <summary>
    /// The caller must hold the operation gate. It returns early only for a live pid in Ready; any
    /// other state, Busy included, tears the engine down and starts it again.
    /// </summary>
    private async Task EnsureLoadedAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!Configuration.Enabled) throw new AiUnavailableException("AI is disabled.");
        if (!OperatingSystem.IsLinux()) throw new AiUnavailableException("This runtime requires Linux.");
        if (Pid is not null && state == (int)ModelState.Ready) return;
        // Any previous process, key file and endpoint are cleared first, so a Failed or exited
        // engine is replaced rather than reused.
        await CleanupProcessAsync();
        error = null; SetState(ModelState.Loading);
        try
        {
            foreach (var file in new[] { Configuration.ModelPath, Configuration.RuntimePath, Configuration.LauncherPath })
                if (!File.Exists(file)) throw new FileNotFoundException("Configured model/runtime/launcher is missing.", file);
            // This memory check runs without a pid, against the whole system, before anything is
            // started.
            if (!LinuxMemory.WithinBudget(Configuration, LinuxMemory.Read())) throw new AiUnavailableException("Insufficient available physical RAM.");
            if (LinuxMemory.TemperatureC is { } hot && hot >= Configuration.MaxTemperatureC) throw new AiUnavailableException("Pi is above the configured temperature cutoff; let it cool before inference.");
            // The hex digest is compared ignoring case. The whole file is hashed, which takes time
            // in proportion to the model size, and the token can cancel it.
            await using (var artifact = File.OpenRead(Configuration.ModelPath))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(artifact, ct)).Equals(Configuration.ModelSha256, StringComparison.OrdinalIgnoreCase)) throw new AiUnavailableException("Model SHA256 verification failed.");
            // The adapter is hashed only when LoraPath is set, and it is compared with LoraSha256.
            if (!string.IsNullOrEmpty(Configuration.LoraPath)) await using (var artifact = File.OpenRead(Configuration.LoraPath))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(artifact, ct)).Equals(Configuration.LoraSha256, StringComparison.OrdinalIgnoreCase)) throw new AiUnavailableException("LoRA SHA256 verification failed.");
            // Binding to port 0 asks the OS for a free loopback port. The listener is stopped at
            // once so the child can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            endpoint = new($"http://127.0.0.1:{port}/");
            // 32 random bytes give a 64-character hex key, and a new key is made for every load.
            string apiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // The key file name is unique per load, and CleanupProcessAsync deletes the file.
            runtimeKeyFile = Path.Combine(dataDirectory, "runtime-" + Guid.NewGuid().ToString("N") + ".key");
            WritePrivateFile(runtimeKeyFile, apiKey + "\n");
            // A default header applies to every later request on this client, including the health
            // polls.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            var psi = new ProcessStartInfo(Configuration.LauncherPath)
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true, WorkingDirectory = dataDirectory };
            // The launcher gets this process's id first, then the runtime path and the server
            // flags. Invariant culture keeps the numbers free of locale separators. Debug and
            // Information map to verbosity 3, Warning to 2, and any other level to 1.
            foreach (var argument in new[] { Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture), Configuration.RuntimePath, "--model", Configuration.ModelPath,
                "--host","127.0.0.1","--port",port.ToString(System.Globalization.CultureInfo.InvariantCulture),"--api-key-file",runtimeKeyFile,
                "--ctx-size",Configuration.ContextTokens.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "--threads",Configuration.Threads.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "--threads-batch",Configuration.Threads.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "--parallel","1","--n-gpu-layers","0","--batch-size","128","--ubatch-size","64","--jinja",
                "--chat-template-kwargs","{\"enable_thinking\":false}","--reasoning","off",
                "--no-webui","--log-verbosity",Configuration.LogLevel switch { "Debug"=>"3","Information"=>"3","Warning"=>"2",_=>"1"} })
                psi.ArgumentList.Add(argument);
            if (!string.IsNullOrEmpty(Configuration.LoraPath)) { psi.ArgumentList.Add("--lora"); psi.ArgumentList.Add(Configuration.LoraPath); }
            // Inherited variables starting with LLAMA_ are removed, so only the explicit arguments
            // configure the child.
            foreach (var key in psi.Environment.Keys.Where(k => k.StartsWith("LLAMA_", StringComparison.Ordinal)).ToArray()) psi.Environment.Remove(key);
            psi.Environment["OMP_NUM_THREADS"] = Configuration.Threads.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine start
            // delivering lines.
            process = new Process { StartInfo = psi }; process.OutputDataReceived += CaptureLog; process.ErrorDataReceived += CaptureLog;
            if (!process.Start()) throw new AiUnavailableException("Could not start llama.cpp.");
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // The monitor starts before health polling, so the memory and temperature limits also
            // apply during startup.
            monitorStop = new(); monitor = MonitorAsync(process, monitorStop.Token);
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(ct, stop.Token);
            // Timeouts surface as OperationCanceledException, which the catch below turns into a
            // timed-out message.
            startup.CancelAfter(TimeSpan.FromSeconds(Configuration.StartupTimeoutSeconds));
            while (true)
            {
                startup.Token.ThrowIfCancellationRequested();
                // Checking for exit on each pass avoids waiting out the full startup timeout for a
                // child that has crashed.
                if (process.HasExited) throw new AiUnavailableException("llama.cpp exited during startup; inspect bounded diagnostics.");
                // A refused connection while the server binds throws HttpRequestException and is
                // ignored. A non-success status is also retried after 200 ms, so a 30 s timeout
                // allows about 150 polls.
                try { using var response = await http.GetAsync(new Uri(endpoint, "health"), startup.Token); if (response.IsSuccessStatusCode) break; }
                catch (HttpRequestException) { }
                await Task.Delay(200, startup.Token);
            }
            SetState(ModelState.Ready);
            Events.Record(LogLevel.Information, $"Engine ready: {Configuration.ModelId}.");
        }
        catch (Exception failure)
        {
            // The ??= keeps an error the monitor already recorded, such as the temperature cutoff,
            // instead of replacing it with the child-exit message.
            error ??= failure is OperationCanceledException ? "Model load was cancelled or timed out." : failure.Message;
            Events.Record(LogLevel.Error, "Engine load failed: " + error);
            // The process is cleaned up before Failed is set, and the original exception is
            // rethrown to the caller.
            await CleanupProcessAsync(); SetState(ModelState.Failed); throw;
        }
    }

    private void CaptureLog(object sender, DataReceivedEventArgs args)
    {
        // A null Data value marks the end of the stream.
        if (args.Data is not { } line) return;
        // Lines that mention an api key or Authorization, in any case, are dropped and never kept
        // in the diagnostics.
        if (line.Contains("api key", StringComparison.OrdinalIgnoreCase) || line.Contains("Authorization", StringComparison.OrdinalIgnoreCase)) return;
        // Each line is cut to 400 characters, and only the newest 40 lines are kept.
        logs.Enqueue(line.Length > 400
            ? line[..400] : line);
        while (logs.Count > 40) logs.TryDequeue(out _);
    }

    /// <summary>
    /// Polls every 500 ms until it is cancelled or the child exits. When a limit is exceeded it
    /// records the reason, sets Failed, kills the process tree and returns.
    /// </summary>
    private async Task MonitorAsync(Process owned, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !owned.HasExited)
            {
                if (!LinuxMemory.WithinBudget(Configuration, LinuxMemory.Read(owned.Id)))
                { error = "AI stopped: physical RAM, resident-memory, or process-swap safeguard exceeded."; SetState(ModelState.Failed); Kill(owned); return; }
                if (LinuxMemory.TemperatureC is { } hot && hot >= Configuration.MaxTemperatureC)
                { error = "AI stopped: configured temperature cutoff reached. Let the Pi cool before loading again."; SetState(ModelState.Failed); Kill(owned); return; }
                try { await Task.Delay(500, ct); } catch (OperationCanceledException) { return; }
            }
            // Leaving the loop without cancellation means the child exited by itself. The state
            // becomes Failed, and the next EnsureLoadedAsync sees no pid and starts a fresh
            // engine.
            if (!ct.IsCancellationRequested)
            { error = "llama.cpp exited unexpectedly. Explicit load or configuration reload is required."; SetState(ModelState.Failed); }
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>The allowed topics scope the answer in the system prompt.</summary>
    public IAsyncEnumerable<TokenChunk> GenerateAsync(ChatMessage[] messages, string[] topics, CancellationToken ct = default) =>
        GenerateAsync(new ChatRequest(messages), ct, TopicScope(topics));

    /// <summary>
    /// All chunk texts are joined in order. The empty final and timing chunks add nothing.
    /// </summary>
    public async Task<string> CompleteAsync(ChatMessage[] messages, string[] topics, CancellationToken ct = default)
    {
        var text = new StringBuilder();
        await foreach (var chunk in GenerateAsync(messages, topics, ct)) text.Append(chunk.Text);
        return text.ToString();
    }

    /// <summary>
    /// Null, empty or blank entries throw at call time, before enumeration begins. For example,
    /// ["weather","news"] gives " Allowed topics: weather, news. Decline anything else." The
    /// leading space lets it be appended to the system prompt.
    /// </summary>
    internal static string TopicScope(string[] topics) =>
        topics is { Length: > 0 } && !topics.Any(string.IsNullOrWhiteSpace) ? " Allowed topics: " + string.Join(", ", topics) + ". Decline anything else." : throw new ArgumentException("Allow at least one topic.");

    /// <summary>
    /// The iterator body runs on the first MoveNextAsync, not at call time, so validation, the gate
    /// and loading all happen then.
    /// </summary>
    public async IAsyncEnumerable<TokenChunk> GenerateAsync(ChatRequest request,
        [EnumeratorCancellation] CancellationToken ct = default, string? scope = null)
    {
        // The request is validated before the gate is taken, so an invalid request never blocks
        // other callers.
        ChatPolicy.Validate(request);
        if (!await operation.WaitAsync(0, ct)) throw new AiBusyException();
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, stop.Token);
        // The deadline covers loading as well as streaming, because EnsureLoadedAsync receives the
        // same token.
        lifetime.CancelAfter(TimeSpan.FromSeconds(Configuration.InferenceTimeoutSeconds));
        // This becomes true only when [DONE] arrives, and the finally block uses it to choose the
        // outcome.
        bool completed = false;
        try
        {
            await EnsureLoadedAsync(lifetime.Token);
            SetState(ModelState.Busy);
            string system = ChatPolicy.SystemPrompt;
            if (!string.IsNullOrWhiteSpace(request.Locale)) system += " Caller locale: " + request.Locale;
            system += scope;
            // The system message always comes first, followed by the caller's messages in order.
            var messages = new List<ChatMessage> { new("system", system) };
            messages.AddRange(request.Messages);
            // Information-only generation never invokes the MCP/tool path, so a
            // model cannot leak tool definitions or credentials produced there.
            var body = new { model = Configuration.ModelId, messages, stream = true, stream_options = new { include_usage = true },
                max_tokens = Configuration.MaxOutputTokens, temperature = Configuration.Temperature,
                seed = 42, timings_per_second = false, chat_template_kwargs = new { enable_thinking = false } };
            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint!, "v1/chat/completions"))
            { Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, AiConfiguration.Json)) };
            requestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is read while
            // it streams instead of being buffered.
            using var response = await http.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, lifetime.Token);
            if (!response.IsSuccessStatusCode) throw new AiUnavailableException($"Inference rejected request (HTTP {(int)response.StatusCode}); shorten the history or inspect runtime diagnostics.");
            await using var responseStream = await response.Content.ReadAsStreamAsync(lifetime.Token);
            using var reader = new StreamReader(responseStream, Encoding.UTF8);
            int charactersStreamed = 0;
            while (true)
            {
                // Each SSE line is capped at 65536 characters. Null means the stream ended, and
                // without [DONE] that throws after the loop.
                string? line = await ReadBoundedLineAsync(reader, 65536, lifetime.Token);
                if (line is null) break;
                // Blank separators, SSE comments and other fields that lack the "data: " prefix
                // are skipped.
                if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;
                string data = line[6..];
                if (data == "[DONE]") { completed = true; yield return new TokenChunk(string.Empty, true); break; }
                // Each line's document is disposed when the iteration ends, so timings and usage
                // are cloned before they are yielded.
                using var document = JsonDocument.Parse(data);
                var root = document.RootElement;
                if (root.TryGetProperty("error", out _)) throw new AiUnavailableException("Runtime reported an inference error.");
                if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0 &&
                    choices[0].TryGetProperty("delta", out var delta) && delta.TryGetProperty("content", out var text) && text.ValueKind == JsonValueKind.String)
                {
                    string content = text.GetString()!;
                    // The budget counts characters across all deltas. Once the total passes 16384
                    // it throws mid-stream, after earlier chunks have already been yielded.
                    charactersStreamed += content.Length;
                    if (charactersStreamed > 16384) throw new AiUnavailableException("Inference output exceeded the character budget.");
                    if (content.Length > 0) yield return new TokenChunk(content);
                }
                // When a line carries both timings and usage, only the timings are forwarded.
                if (root.TryGetProperty("timings", out var timings)) yield return new TokenChunk(string.Empty, Timings: timings.Clone());
                else if (root.TryGetProperty("usage", out var usage)) yield return new TokenChunk(string.Empty, Timings: usage.Clone());
            }
            if (!completed) throw new AiUnavailableException("Incomplete inference stream.");
        }
        finally
        {
            // Any exit other than [DONE] kills the engine. That includes an exception, a timeout,
            // or a consumer that leaves await foreach early, which disposes the enumerator. The
            // next call then starts a new process with a new key.
            if (!completed) await CleanupProcessAsync();
            // An error gives Failed. A completed stream with a live pid gives Ready, and anything
            // else gives Unloaded.
            if (error is not null) SetState(ModelState.Failed);
            else SetState(completed && Pid is not null ? ModelState.Ready : ModelState.Unloaded);
            // The gate is released only after the state is updated, so the next caller sees the
            // final state.
            operation.Release();
        }
    }

    /// <summary>
    /// One turn of a session-keyed MCP chat; the engine is loaded as GenerateAsync loads it, once
    /// the turn's request has been checked.
    /// </summary>
    public async Task<JsonObject> LocalChatAsync(string session, long version, string message, string topic, CancellationToken ct = default)
    {
        // A missing chat service is reported before the gate is taken, so that call never contends
        // for it.
        var chat = McpChat ?? throw new AiUnavailableException("MCP chat is not enabled.");
        if (!await operation.WaitAsync(0, ct)) throw new AiBusyException();
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, stop.Token);
        lifetime.CancelAfter(TimeSpan.FromSeconds(Configuration.InferenceTimeoutSeconds));
        bool loaded = false;
        try
        {
            // TurnAsync calls this callback for each completion it needs. Each call posts the body
            // without streaming and returns the parsed reply.
            return await chat.TurnAsync(session, version, message, topic, async body =>
            {
                // Loaded once per turn: a second EnsureLoadedAsync would find Busy and restart the engine.
                if (!loaded) { await EnsureLoadedAsync(lifetime.Token); SetState(ModelState.Busy); loaded = true; }
                // Any model, max_tokens or temperature already in the body is overwritten, so the
                // configuration applies to every completion.
                body["model"] = Configuration.ModelId; body["max_tokens"] = Configuration.MaxOutputTokens; body["temperature"] = Configuration.Temperature;
                return await RuntimeJsonAsync("v1/chat/completions", body, lifetime.Token);
            }, lifetime.Token);
        }
        finally
        {
            // Unlike GenerateAsync, a failed turn leaves a running engine in place. With a live
            // pid and no recorded error it returns to Ready.
            if (error is not null) SetState(ModelState.Failed);
            else SetState(Pid is not null ? ModelState.Ready : ModelState.Unloaded);
            operation.Release();
        }
    }

    /// <summary>
    /// Applies the text of config.json at once. Malformed JSON or invalid values are an
    /// ArgumentException and change nothing.
    /// </summary>
    public async Task<AiConfiguration> SwitchPreferenceAsync(string json, CancellationToken ct = default)
    {
        AiConfiguration candidate;
        // A JSON null literal yields null and becomes an ArgumentException. The values are
        // validated in ReconfigureAsync before anything is stopped.
        try { candidate = JsonSerializer.Deserialize<AiConfiguration>(json, AiConfiguration.Json) ?? throw new ArgumentException("Configuration is empty."); }
        catch (JsonException invalid) { throw new ArgumentException("Configuration is not valid JSON: " + invalid.Message, invalid); }
        await ReconfigureAsync(candidate, ct);
        return candidate;
    }

    private async Task<JsonObject> RuntimeJsonAsync(string route, JsonObject body, CancellationToken ct)
    {
        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint!, route))
        { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        using var response = await http.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new AiUnavailableException($"Inference returned HTTP {(int)response.StatusCode}.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[4096]; int count;
        while ((count = await stream.ReadAsync(buffer, ct)) != 0)
        {
            // The size is checked before each write, so the body is held to 131072 bytes: once 32
            // full 4096-byte reads are buffered, any further byte throws.
            if (memory.Length + count > 131072) throw new AiUnavailableException("Inference response exceeds budget.");
            memory.Write(buffer, 0, count);
        }
        // A body that parses to JSON null throws AiUnavailableException.
        return JsonNode.Parse(memory.ToArray())?.AsObject() ?? throw new AiUnavailableException("Invalid runtime response.");
    }

    /// <summary>Reads one complete SSE line without buffering an unbounded
    /// amount of untrusted llama.cpp output waiting for a newline.</summary>
    public static async Task<string?> ReadBoundedLineAsync(StreamReader reader, int limit, CancellationToken ct)
    {
        // It reads one character at a time, so it never takes more than the line. The reader's own
        // buffering lets the next call resume at the next line.
        var result = new StringBuilder(); var one = new char[1];
        while (await reader.ReadAsync(one.AsMemory(), ct) != 0)
        {
            // The trailing CR is trimmed, so CRLF and LF lines compare the same. A line of exactly
            // limit characters is accepted, and one more character throws.
            if (one[0] == '\n') return result.ToString().TrimEnd('\r');
            if (result.Length >= limit) throw new AiUnavailableException("SSE line exceeded the response budget.");
            result.Append(one[0]);
        }
        // At end of stream, an empty remainder returns null, and an unterminated last line is
        // returned with any CR left in place.
        return result.Length == 0 ? null : result.ToString();
    }

    /// <summary>Cancellation closes a streaming response; stopping kills the
    /// child. A fresh process and bearer key are required afterward.</summary>
    public Task CancelAsync() => StopAsync();

    public async Task StopAsync()
    {
        // Never cross an in-flight control request.  Stop also holds the local
        // operation gate if generation is running; then it waits for the model.
        await management.WaitAsync();
        try
        {
            await StopCoreAsync();
        }
        finally { management.Release(); }
    }

    private async Task StopCoreAsync()
    {
        // The stop token is cancelled first, so the load, generation or chat turn holding the gate
        // aborts and releases it. Then this waits for the gate without a limit.
        await stop.CancelAsync(); await operation.WaitAsync();
        if (process is not null) Events.Record(LogLevel.Information, "Engine stopped.");
        // A new stop source is needed because a cancelled one cannot be reused. Clearing the error
        // keeps a later status from showing the old failure.
        try { await CleanupProcessAsync(); stop.Dispose(); stop = new(); error = null; SetState(OperatingSystem.IsLinux() ? ModelState.Unloaded : ModelState.Unavailable); }
        finally { operation.Release(); }
    }

    public async Task ReconfigureAsync(AiConfiguration configuration, CancellationToken ct = default)
    {
        // Validation runs before the lock and the stop, so an invalid configuration throws and the
        // running engine is left alone.
        configuration.Validate();
        await management.WaitAsync(ct);
        try
        {
            // StopCoreAsync is called directly because management is already held, and a second
            // WaitAsync on this non-reentrant semaphore would never return.
            await StopCoreAsync();
            Configuration = configuration;
            // InitializeAsync loads only an enabled, eager configuration. A load failure
            // propagates after Configuration has already been replaced.
            await InitializeAsync(ct);
        }
        finally { management.Release(); }
    }

    private async Task CleanupProcessAsync()
    {
        // The monitor is cancelled and awaited before the kill. It then sees cancellation and does
        // not report a deliberate kill as an unexpected exit.
        if (monitorStop is not null) { await monitorStop.CancelAsync(); if (monitor is not null) await monitor; monitorStop.Dispose(); monitorStop = null; monitor = null; }
        var owned = process;
        if (owned is not null)
        {
            // Kill(true) ends the whole process tree, the launcher and its child alike. The wait
            // is limited to 5 s, and cleanup goes on either way.
            Kill(owned);
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await owned.WaitForExitAsync(deadline.Token); } catch (OperationCanceledException) { }
            owned.Dispose(); process = null;
        }
        // The key file is deleted and the endpoint cleared, so no later request can reach this
        // engine.
        if (runtimeKeyFile is not null) { File.Delete(runtimeKeyFile); runtimeKeyFile = null; }
        endpoint = null;
    }

    /// <summary>
    /// An exited or unassociated process is skipped. InvalidOperationException from a race with
    /// exit is ignored.
    /// </summary>
    private static void Kill(Process owned) { try { if (!owned.HasExited) owned.Kill(true); } catch (InvalidOperationException) { } }

    public static void WritePrivateFile(string path, string content)
    {
        // No pre-existing file or follow-able final symlink is overwritten; the
        // descriptor is opened as 0600 when created.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        // CreateNew fails on an existing path, and UnixCreateMode sets owner read/write only when
        // the file is created. Off Linux the default permissions apply.
        if (OperatingSystem.IsLinux()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var stream = new FileStream(path, options);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(content);
    }

    /// <summary>
    /// The flag is set first, so a second call returns at once and EnsureLoadedAsync refuses new
    /// loads. The engine is stopped before the HttpClient is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    { if (disposed) return; disposed = true; await StopAsync(); http.Dispose(); }
}
