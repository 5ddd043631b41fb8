// Example host: does NINA's part in starting the plug-in and no more. It composes the built
// plug-in assembly through MEF with a profile service that holds one profile, awaits
// Initialize(), runs until Ctrl+C, SIGTERM or the end of standard input, then awaits Teardown().
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Runtime.InteropServices;
using NINA.Plugin.Interfaces;
using NINA.Profile.Interfaces;

using var container = ExampleHost.Compose(ExampleHost.Profiles());
var plugin = container.GetExportedValue<IPluginManifest>()!;
// A stop asked for while Initialize runs is held until it returns, then Teardown runs as usual.
var stop = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stop.TrySetResult(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.TrySetResult(); });
_ = Task.Run(() => { while (Console.In.ReadLine() is not null) { } stop.TrySetResult(); });
await plugin.Initialize();
await stop.Task;
await plugin.Teardown();

public static class ExampleHost
{
    /// <summary>The plug-in assembly beside this host, composed with the host's profile service.</summary>
    public static CompositionContainer Compose(IProfileService profiles)
    {
        var container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "PinsAIPlugin.dll"));
        container.ComposeExportedValue(profiles);
        return container;
    }

    /// <summary>One profile with a camera, a mount and a switch hub; the other devices are unset.</summary>
    public static IProfileService Profiles() => new ProfileService(new Profile
    {
        CameraSettings = { Id = "ASCOM.Simulator.Camera" },
        TelescopeSettings = { Id = "ASCOM.Simulator.Telescope" },
        SwitchSettings = { Id = "ASCOM.Simulator.Switch" },
    });
}
