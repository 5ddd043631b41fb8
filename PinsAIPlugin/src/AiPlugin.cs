/*
 * Runs a local AI inference runtime inside NINA as an exported plugin, starting it on initialize
 * and releasing it on teardown. Initialize prepares a data directory, seeds a config file and a
 * random API key when they are missing, builds the runtime, and starts a local API over it. When
 * enabled in the config, it also starts an MCP chat API. That chat API gets CaptureIdentity as a
 * callback, which reads the active profile into a rig context. Any startup failure leads to
 * Teardown, which disposes whatever was created.
 */
using System.ComponentModel.Composition;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NINA.Core.Utility;
using NINA.Plugin;
using NINA.Plugin.Interfaces;
using NINA.Profile.Interfaces;
using Pins.AI.Runtime;

namespace Pins.AI.Plugin;

[Export(typeof(IPluginManifest))]
public sealed class AiPlugin : PluginBase
{
    /// <summary>
    /// Created in Initialize and set back to null by Teardown, so null means that part never
    /// started or was already released.
    /// </summary>
    private LlamaRuntime? runtime;
    private LocalApi? api;
    private McpChatApi? chatApi;
    private readonly IProfileService profileService;
    // Instance identity is RAM-only: never persisted, logged, or exported.
    private readonly string instance = Guid.NewGuid().ToString("N");

    [ImportingConstructor]
    public AiPlugin(IProfileService profileService) => this.profileService = profileService;

    /// <summary>
    /// Builds the rig context for a chat id from the active profile, with each device id falling
    /// back to "No_Device" when the profile holds null.
    /// </summary>
    private RigContext CaptureIdentity(string chatId)
    {
        var profile = profileService.ActiveProfile;
        var ids = new Dictionary<string, string>
        {
            ["camera"] = profile.CameraSettings.Id ?? "No_Device",
            ["mount"] = profile.TelescopeSettings.Id ?? "No_Device",
            ["focuser"] = profile.FocuserSettings.Id ?? "No_Device",
            ["filter_wheel"] = profile.FilterWheelSettings.Id ?? "No_Device",
            ["guider"] = profile.GuiderSettings.GuiderName ?? "No_Device",
            ["rotator"] = profile.RotatorSettings.Id ?? "No_Device",
            ["flat_device"] = profile.FlatDeviceSettings.Id ?? "No_Device",
            ["dome"] = profile.DomeSettings.Id ?? "No_Device",
            ["switch"] = profile.SwitchSettings.Id ?? "No_Device",
            ["weather"] = profile.WeatherDataSettings.Id ?? "No_Device",
            ["safety_monitor"] = profile.SafetyMonitorSettings.Id ?? "No_Device",
        };
        // Fingerprint: hashed, includes the configured driver/protocol settings.
        var material = instance + profile.Id.ToString();
        // For each settings object, its type name and qualifying properties are appended, so
        // changing any simple setting changes the hash. Sorting by name keeps the string stable,
        // because reflection does not guarantee property order.
        foreach (var settings in new object?[]
        {
            profile.CameraSettings, profile.TelescopeSettings, profile.FocuserSettings,
            profile.FilterWheelSettings, profile.GuiderSettings, profile.RotatorSettings,
            profile.FlatDeviceSettings, profile.DomeSettings, profile.SwitchSettings,
            profile.WeatherDataSettings, profile.SafetyMonitorSettings, profile.AlpacaSettings,
        })
        {
            material += settings!.GetType().FullName;
            // Only readable, non-indexed simple-valued properties, in name order.
            foreach (var p in settings.GetType().GetProperties()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .OrderBy(p => p.Name))
            {
                var v = p.GetValue(settings);
                // Nested objects and collections are skipped. A null value is still written, so a
                // property named Gain holding null adds "Gain=;" while holding 10 adds "Gain=10;".
                if (v is null || v is string || v.GetType().IsPrimitive || v is Enum || v is Guid)
                {
                    // Invariant culture writes 1.5 the same way on every machine, so the locale
                    // cannot change the fingerprint.
                    material += p.Name + "=" + Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) + ";";
                }
            }
        }
        // Produces 64 uppercase hex characters. The material begins with the per-process instance
        // value, so the same profile gives a different fingerprint after a restart.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        return new RigContext(profile.Id.ToString(), chatId, false, DateTimeOffset.UtcNow,
            new Dictionary<int, (double, double)>(), null, fingerprint, ids, null);
    }

    public override async Task Initialize()
    {
        try
        {
            var data = AiConfiguration.DefaultDataDirectory;
            Directory.CreateDirectory(data);
            if (OperatingSystem.IsLinux())
            {
                // Owned data dir gets 0700.
                File.SetUnixFileMode(data, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            var configPath = Path.Combine(data, "config.json");
            // An existing config is never overwritten. A missing one is seeded from the system
            // default file if present, otherwise from a serialized default configuration.
            if (!File.Exists(configPath))
            {
                var seedPath = "/usr/share/pins-ai/default-config.json";
                var state = File.Exists(seedPath) ? await File.ReadAllTextAsync(seedPath) : JsonSerializer.Serialize(new AiConfiguration(), AiConfiguration.Json);
                LlamaRuntime.WritePrivateFile(configPath, state);
            }
            var config = await AiConfiguration.ReadAsync(configPath);
            var keyPath = Path.Combine(data, "api.key");
            // The key is 32 random bytes written as 64 hex characters, created once. On Linux its
            // mode is reset each start, even for an existing file.
            if (!File.Exists(keyPath)) LlamaRuntime.WritePrivateFile(
                keyPath, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            if (OperatingSystem.IsLinux()) File.SetUnixFileMode(
                keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            runtime = new LlamaRuntime(config, data);
            // Trimming keeps a trailing newline in an edited key file out of the key.
            api = new LocalApi(runtime, configPath, (await File.ReadAllTextAsync(keyPath)).Trim());
            api.Start();
            // MCP chat is opt-in and uses its own token, separate from the local API key.
            if (config.McpChatEnabled)
            {
                // The chat token comes only from the environment, never from the config file.
                var chatToken = Environment.GetEnvironmentVariable("PINS_MCP_TOKEN") ?? "";
                chatApi = new McpChatApi(runtime, chatToken, CaptureIdentity);
                chatApi.Start();
            }
            Logger.Info($"PINS AI initialized: loopback port {config.ApiPort}, enabled={config.Enabled}; MCP chat enabled={config.McpChatEnabled}.");
            // A preload failure is only a warning; both APIs keep running.
            try { await runtime.InitializeAsync(); }
            catch (Exception preload) { Logger.Warning("PINS AI preload failed: " + preload.Message); }
        }
        catch (Exception ex)
        {
            Logger.Error("PINS AI initialization failed; imaging remains independent.", ex);
            // Releases anything started before the failure.
            await Teardown();
        }
    }

    public override async Task Teardown()
    {
        // Both APIs are disposed before the runtime they use.
        if (chatApi is not null) { await chatApi.DisposeAsync(); chatApi = null; }
        if (api is not null) { await api.DisposeAsync(); api = null; }
        if (runtime is not null) { await runtime.DisposeAsync(); runtime = null; }
        Logger.Info("PINS AI stopped; owned inference process released.");
    }
}
