/*
 * Starts the plug-in through the example host in a fresh XDG data directory with no prior
 * configuration. It checks the first-run files, the local API answering with the generated key,
 * and that teardown closes the API port.
 */
using System.Text.Json;
using NINA.Plugin.Interfaces;

namespace Pins.AI.Tests;

public sealed class PluginTests
{
    [Fact]
    public async Task Initialize_writes_defaults_and_key_serves_the_local_api_and_teardown_stops_it()
    {
        var home = Path.Combine(Path.GetTempPath(), "pins-ai-" + Guid.NewGuid().ToString("N"));
        // The plug-in derives its data folder, pins-ai under this directory, from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        var data = Path.Combine(home, "pins-ai");
        using var container = ExampleHost.Compose(ExampleHost.Profiles());
        var plugin = container.GetExportedValue<IPluginManifest>()!;
        await plugin.Initialize();
        try
        {
            // The data folder is 0700 and the key file is 0600.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(data));
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(data, "api.key")));
            // The written config.json must match the default configuration serialized with the
            // same options, character for character.
            Assert.Equal(JsonSerializer.Serialize(new AiConfiguration(), AiConfiguration.Json), File.ReadAllText(Path.Combine(data, "config.json")));
            using var api = Rig.Client(new AiConfiguration().ApiPort, File.ReadAllText(Path.Combine(data, "api.key")));
            var status = await Rig.JsonAsync(await api.GetAsync("v1/status"));
            // On defaults no model is loaded yet, but the language model counts as enabled.
            Assert.Null(status["loaded"]);
            Assert.False(status["active"]!.GetValue<bool>());
            Assert.True(status["enabled"]!.GetValue<bool>());
        }
        finally { await plugin.Teardown(); }
        // After teardown the port refuses connections, so the request throws instead of returning
        // an HTTP status.
        using var after = Rig.Client(new AiConfiguration().ApiPort, "");
        await Assert.ThrowsAsync<HttpRequestException>(() => after.GetAsync("v1/status"));
        Directory.Delete(home, true);
    }
}
