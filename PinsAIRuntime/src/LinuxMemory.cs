/*
 * Samples Linux memory and SoC temperature from procfs and sysfs text files, turning I/O and
 * permission failures into null or zero. Read returns available machine memory plus, given a pid,
 * that process's resident and swap sizes in MiB; WithinBudget checks such a sample against
 * configured limits.
 */
using System.Globalization;

namespace Pins.AI.Runtime;

/// <summary>Reads Linux memory and thermal state.</summary>
public static class LinuxMemory
{
    /// <summary>Gets SoC temperature Celsius.</summary>
    public static double? TemperatureC
    {
        get
        {
            // The file holds millidegrees, so 45000 becomes 45.0.
            try { return double.Parse(File.ReadAllText("/sys/class/thermal/thermal_zone0/temp"), CultureInfo.InvariantCulture) / 1000.0; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }

    /// <summary>Samples machine and optional process memory.</summary>
    public static MemorySample Read(int? pid = null)
    {
        static long ReadKiB(string path, string name)
        {
            try
            {
                string? line = File.ReadLines(path).FirstOrDefault(x => x.StartsWith(name + ":", StringComparison.Ordinal));
                // A line like "VmRSS:   2048 kB" splits into tokens whose second is the KiB count;
                // a missing field yields 0.
                return line is null ? 0 : long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1], CultureInfo.InvariantCulture);
            }
            catch (IOException) { return 0; }
            catch (UnauthorizedAccessException) { return 0; }
        }

        // Off Linux every field is zero.
        if (!OperatingSystem.IsLinux())
        {
            return new MemorySample(0, 0, 0);
        }

        // Integer division floors, so 2047 KiB becomes 1 MiB.
        long available = ReadKiB("/proc/meminfo", "MemAvailable") / 1024;
        return pid is null
            ? new MemorySample(available, 0, 0)
            : new MemorySample(available, ReadKiB($"/proc/{pid}/status", "VmRSS") / 1024, ReadKiB($"/proc/{pid}/status", "VmSwap") / 1024);
    }

    /// <summary>Whether a sample satisfies configured memory limits.</summary>
    public static bool WithinBudget(AiConfiguration config, MemorySample sample)
    {
        // All three limits must hold, and both bounds are inclusive.
        return sample.AvailableMiB >= config.MinAvailableMemoryMiB
            && sample.ResidentMiB <= config.MaxResidentMemoryMiB
            && sample.SwapMiB <= config.MaxProcessSwapMiB;
    }
}
