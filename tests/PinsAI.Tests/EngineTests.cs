/*
 * Runs the llama runtime against the stub server binary, started through the launcher, and counts
 * live LlamaServer processes around each step to show that nothing is left running. The first test
 * takes one runtime through several steps: load; a lazy reconfigure that stops the engine; a
 * rejected temperature that leaves the configuration unchanged; a reload; and a memory limit that
 * makes the monitor fail the engine. The second test starts the launcher directly with an owner
 * process. It checks that the child server dies when the owner exits or when the launcher receives
 * SIGTERM.
 */
using System.Diagnostics;

namespace Pins.AI.Tests;

public sealed class EngineTests
{
    static int Engines() => Rig.Engines().Length;

    static async Task<int> EnginesAsync(int expected)
    {
        // Polls up to 50 times at 100 ms, about five seconds, because a stopped engine leaves the
        // process list only after it is reaped. The last count is returned even when it never
        // matched, so the assertion shows the real number.
        for (int i = 0; i < 50 && Engines() != expected; i++) await Task.Delay(100);
        return Engines();
    }

    [Fact]
    public async Task Engine_loads_through_the_launcher_reconfigures_and_stops_without_leftovers()
    {
        var directory = Path.Combine(Path.GetTempPath(), "pins-ai-" + Guid.NewGuid().ToString("N"));
        var configuration = Rig.Engine(directory);
        // Counts are compared against this baseline rather than assumed to start at zero.
        var before = Engines();
        await using (var runtime = new LlamaRuntime(configuration, directory))
        {
            await runtime.LoadAsync();
            Assert.Equal(("ready", "pins-ai", true, false), (runtime.Status.State, runtime.LoadedModel, runtime.Active, runtime.Busy));
            Assert.Equal(before + 1, Engines());
            Assert.Contains(runtime.Diagnostics, line => line.StartsWith("Stand-in llama-server listening"));
            // Reconfiguring the same model with LazyLoad true stops the engine, so the state
            // becomes unloaded and the count falls back to the baseline.
            await runtime.ReconfigureAsync(new AiConfiguration { ModelPath = configuration.ModelPath, ModelSha256 = configuration.ModelSha256, RuntimePath = configuration.RuntimePath, LazyLoad = true });
            Assert.Equal(("unloaded", null, false, before), (runtime.Status.State, runtime.LoadedModel, runtime.Active, await EnginesAsync(before)));
            Assert.Equal(["Engine ready: pins-ai.", "Engine stopped."], runtime.Events.Recent(2).Select(e => e.Message));
            // Temperature 3 is outside 0–2. The next line shows that the rejected configuration
            // did not replace the current one.
            Assert.Equal("Temperature must be within 0–2.", (await Assert.ThrowsAsync<ArgumentException>(() => runtime.ReconfigureAsync(new AiConfiguration { Temperature = 3 }))).Message);
            Assert.Equal(configuration.ModelPath, runtime.Configuration.ModelPath);
            await runtime.LoadAsync();
            // Past the resident-memory limit the monitor stops the engine, during or after startup.
            await runtime.ReconfigureAsync(new AiConfiguration { ModelPath = configuration.ModelPath, ModelSha256 = configuration.ModelSha256, RuntimePath = configuration.RuntimePath, LazyLoad = true, MaxResidentMemoryMiB = 10 });
            // The limit may trip during startup, making LoadAsync throw, or after it, once the
            // engine is running. Either way the loop below waits for the failed state.
            try { await runtime.LoadAsync(); } catch (AiUnavailableException) { }
            for (int i = 0; i < 50 && runtime.Status.State != "failed"; i++) await Task.Delay(100);
            Assert.Equal(("failed", "AI stopped: physical RAM, resident-memory, or process-swap safeguard exceeded.", before), (runtime.Status.State, runtime.Status.Error, await EnginesAsync(before)));
        }
        // After disposal, no engine started by the runtime may remain.
        Assert.Equal(before, await EnginesAsync(before));
        Directory.Delete(directory, true);
    }

    [Fact]
    public async Task Launcher_ends_the_server_when_its_owner_exits_or_it_is_stopped()
    {
        // The default configuration supplies the shipped launcher's path.
        var launcher = new AiConfiguration().LauncherPath;
        foreach (var ownerExits in new[] { true, false })
        {
            // A sleeping process acts as the owner whose pid the launcher watches.
            using var owner = Process.Start("sleep", "30");
            var pidFile = Path.GetTempFileName();
            // The launcher takes the owner pid and then the command. Bash writes its own pid to
            // the file and execs sleep, so that pid is the server the launcher must end.
            using var started = Process.Start(launcher, [owner.Id.ToString(), "bash", "-c", $"echo $$ > {pidFile}; exec sleep 30"]);
            while (new FileInfo(pidFile).Length == 0) await Task.Delay(50);
            var server = int.Parse(File.ReadAllText(pidFile));
            // Each pass ends differently: one kills the owner, the other sends SIGTERM to the
            // launcher itself. Both must take the server down too.
            if (ownerExits) owner.Kill(); else Process.Start("kill", ["-TERM", started.Id.ToString()]).WaitForExit();
            // The ten-second cancellation stops a launcher that never exits from hanging the test.
            await started.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
            await Task.Delay(200);
            // A missing /proc entry means the server pid no longer exists.
            Assert.False(Directory.Exists($"/proc/{server}"));
            if (!ownerExits) owner.Kill();
            File.Delete(pidFile);
        }
    }
}
