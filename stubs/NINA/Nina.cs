// Stand-in for the NINA host program's types that AiPlugin uses (NINA itself is a Windows/WPF
// program whose packages are not served here). Only the members the plug-in calls, plus a plain
// profile service that holds one profile.
namespace NINA.Core.Utility
{
    public static class Logger
    {
        public static void Info(string message) => Write("INFO", message);
        public static void Warning(string message) => Write("WARNING", message);
        public static void Error(string message, Exception ex) => Write("ERROR", message + " " + ex);
        /// <summary>
        /// NINA's own Logger writes to its log files; this stub writes to the console instead.
        /// </summary>
        private static void Write(string level, string message) => Console.WriteLine($"{DateTimeOffset.Now:O} {level} {message}");
    }
}

namespace NINA.Plugin.Interfaces
{
    public interface IPluginManifest
    {
        Task Initialize();
        Task Teardown();
    }
}

namespace NINA.Plugin
{
    public abstract class PluginBase : Interfaces.IPluginManifest
    {
        public virtual Task Initialize() => Task.CompletedTask;
        public virtual Task Teardown() => Task.CompletedTask;
    }
}

namespace NINA.Profile.Interfaces
{
    public interface IProfileService
    {
        Profile ActiveProfile { get; }
    }

    public sealed class ProfileService(Profile profile) : IProfileService
    {
        public Profile ActiveProfile { get; } = profile;
    }

    public sealed class Profile
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public DeviceSettings CameraSettings { get; init; } = new();
        public DeviceSettings TelescopeSettings { get; init; } = new();
        public DeviceSettings FocuserSettings { get; init; } = new();
        public DeviceSettings FilterWheelSettings { get; init; } = new();
        public GuiderSettings GuiderSettings { get; init; } = new();
        public DeviceSettings RotatorSettings { get; init; } = new();
        public DeviceSettings FlatDeviceSettings { get; init; } = new();
        public DeviceSettings DomeSettings { get; init; } = new();
        public DeviceSettings SwitchSettings { get; init; } = new();
        public DeviceSettings WeatherDataSettings { get; init; } = new();
        public DeviceSettings SafetyMonitorSettings { get; init; } = new();
        public AlpacaSettings AlpacaSettings { get; init; } = new();
    }

    public sealed class DeviceSettings { public string? Id { get; set; } }
    public sealed class GuiderSettings { public string? GuiderName { get; set; } }
    public sealed class AlpacaSettings { }
}
