/*
 * Shared fixture for the "rig" collection. It points XDG_DATA_HOME and PINS_MCP_TOKEN at a
 * temporary directory and a random token. It writes a config.json that runs the engine stub
 * through the launcher with MCP chat enabled, starts the MCP stub on a free port, then composes
 * and initializes the plug-in as the example host does. Api uses the generated api.key and Chat
 * uses the token. DisposeAsync tears everything down in reverse order. Its static helpers are also
 * used by tests outside the collection.
 */
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using NINA.Plugin.Interfaces;

// The plug-in reads XDG_DATA_HOME and PINS_MCP_TOKEN from the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pins.AI.Tests;

/// <summary>
/// The plug-in started as the example host starts it, in a temporary data directory, with the
/// engine stand-in behind the launcher and the MCP stand-in.
/// </summary>
public sealed class Rig : IAsyncLifetime
{
    static readonly DirectoryInfo Output = new(AppContext.BaseDirectory);
    /// <summary>
    /// Climbs five levels from the test output directory to the folder that holds stubs.
    /// </summary>
    static readonly string Root = Output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
    public readonly string Directory = Path.Combine(Path.GetTempPath(), "pins-ai-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// 24 random bytes give a 48-character hex token.
    /// </summary>
    public readonly string Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    public readonly int McpPort = FreePort();
    public string ConfigPath => Path.Combine(Directory, "data", "pins-ai", "config.json");
    public AiConfiguration Configuration = null!;
    public HttpClient Api = null!, Chat = null!;
    CompositionContainer container = null!;
    IPluginManifest plugin = null!;
    Process mcp = null!;

    /// <summary>
    /// Reuses the last two folder names of the test output directory, so the stub is taken from the
    /// matching build folder.
    /// </summary>
    public static string Stub(string name) => Path.Combine(Root, "stubs", name, "bin", Output.Parent!.Name, Output.Name, name);

    /// <summary>Running engine stand-ins; a killed one that is not reaped yet is a zombie and does not count.</summary>
    public static int[] Engines() => Process.GetProcessesByName("LlamaServer").Where(p => { try { return !File.ReadAllText($"/proc/{p.Id}/stat").Contains(") Z "); } catch (IOException) { return false; } }).Select(p => p.Id).ToArray();

    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port, which is read back and then
    /// released.
    /// </summary>
    public static int FreePort() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }

    /// <summary>A configuration that loads the engine stand-in through the shipped launcher.</summary>
    public static AiConfiguration Engine(string directory)
    {
        // Fully qualified because the Directory field hides the System.IO type inside this class.
        System.IO.Directory.CreateDirectory(directory);
        var model = Path.Combine(directory, "model.gguf");
        File.WriteAllText(model, "stand-in model");
        // The digest is computed from the file just written, so verification passes. LazyLoad
        // false loads at startup, and each port is picked fresh.
        return new() { ModelPath = model, ModelSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(model))), RuntimePath = Stub("LlamaServer"), LazyLoad = false, ApiPort = FreePort(), McpChatPort = FreePort() };
    }

    /// <summary>
    /// Every request carries the token as a Bearer header.
    /// </summary>
    public static HttpClient Client(int port, string token) => new() { BaseAddress = new($"http://127.0.0.1:{port}/"), DefaultRequestHeaders = { Authorization = new("Bearer", token) } };

    public static StringContent Body(string json) => new(json, Encoding.UTF8, "application/json");

    public static async Task<JsonNode> JsonAsync(HttpResponseMessage response) => JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

    /// <summary>The data lines of a finished SSE response.</summary>
    public static async Task<string[]> DataAsync(HttpResponseMessage response) =>
        (await response.Content.ReadAsStringAsync()).Split('\n').Where(l => l.StartsWith("data: ")).Select(l => l[6..]).ToArray();

    public async Task InitializeAsync()
    {
        // These must be set before the plug-in is composed, because it reads them from the
        // environment.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Directory, "data"));
        Environment.SetEnvironmentVariable("PINS_MCP_TOKEN", Token);
        Configuration = Engine(Directory);
        Configuration.McpChatEnabled = true;
        Configuration.McpEndpoint = $"http://127.0.0.1:{McpPort}/mcp";
        // The config goes where the plug-in looks for it: pins-ai under the XDG data directory.
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        await AiConfiguration.SaveAsync(ConfigPath, Configuration);
        mcp = Process.Start(new ProcessStartInfo(Stub("McpServer"), ["--port", McpPort.ToString()]) { RedirectStandardOutput = true })!;
        // Waits for the MCP stub's first line of output before the plug-in is started.
        await mcp.StandardOutput.ReadLineAsync();
        container = ExampleHost.Compose(ExampleHost.Profiles());
        plugin = container.GetExportedValue<IPluginManifest>()!;
        await plugin.Initialize();
        // The key file is read only after Initialize, which writes it on first run.
        Api = Client(Configuration.ApiPort, File.ReadAllText(Path.Combine(Directory, "data", "pins-ai", "api.key")));
        Chat = Client(Configuration.McpChatPort, Token);
    }

    public async Task DisposeAsync()
    {
        await plugin.Teardown();
        container.Dispose();
        // The stub is waited on before the directory is deleted.
        mcp.Kill(); await mcp.WaitForExitAsync();
        System.IO.Directory.Delete(Directory, true);
    }
}

/// <summary>
/// Tests marked Collection("rig") share one Rig instance for the whole collection.
/// </summary>
[CollectionDefinition("rig")]
public sealed class RigCollection : ICollectionFixture<Rig>;
