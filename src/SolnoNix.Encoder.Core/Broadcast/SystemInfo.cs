/*
 * Reads power source, CPU counters and memory through per-platform branches. Each method wraps its
 * branches in a try/catch that returns null on any exception, and returns null on a platform with
 * no branch: CpuTimes and Memory have none for macOS. CpuTimes returns cumulative counters, so a
 * usage figure needs two samples and their difference. RunCapture is the process helper the macOS
 * power branch uses.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>
/// The machine's own figures: power source, aggregate CPU counters and memory. Windows through
/// kernel32, macOS through pmset, Linux through /proc and /sys. Null when the platform gives nothing.
/// </summary>
public static class SystemInfo
{
    public static PowerInfo? Power()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // ACLineStatus values other than 0 or 1 are unknown, and a battery percent above
                // 100 is treated as not reported.
                if (!GetSystemPowerStatus(out var s)) return null;
                return new PowerInfo(
                    s.ACLineStatus switch { 0 => false, 1 => true, _ => null },
                    s.BatteryLifePercent <= 100 ? s.BatteryLifePercent : null,
                    s.SystemStatusFlag == 1);
            }
            if (OperatingSystem.IsMacOS())
            {
                // The first number followed by "%" is the battery level. "AC Power" or "Battery
                // Power" in the text picks the source, and neither gives null. A failed second
                // pmset call only leaves saver false.
                if (RunCapture("pmset", "-g batt", 3000) is not { } batt) return null;
                var percent = Regex.Match(batt, @"(\d+)%");
                bool saver = RunCapture("pmset", "-g", 3000) is { } all && Regex.IsMatch(all, @"lowpowermode\s+1");
                return new PowerInfo(batt.Contains("AC Power") ? true : batt.Contains("Battery Power") ? false : null,
                    percent.Success ? int.Parse(percent.Groups[1].Value) : null, saver);
            }
            if (OperatingSystem.IsLinux())
            {
                const string root = "/sys/class/power_supply";
                if (!Directory.Exists(root)) return null;
                bool? mains = null;
                int? battery = null;
                // With several supplies, the last Mains "online" value and the last Battery
                // capacity read win; a Battery directory without a readable capacity is skipped.
                foreach (var dir in Directory.GetDirectories(root))
                {
                    string type = ReadText(Path.Combine(dir, "type")) ?? "";
                    if (type == "Mains" && ReadText(Path.Combine(dir, "online")) is { } online)
                        mains = online == "1";
                    else if (type == "Battery" && int.TryParse(ReadText(Path.Combine(dir, "capacity")), out int c))
                        battery = c;
                }
                // A machine with no battery at all runs on mains.
                if (mains is null && battery is null) mains = true;
                // A missing profile file reads as "" and so reports no saver.
                string profile = ReadText("/sys/firmware/acpi/platform_profile") ?? "";
                return new PowerInfo(mains, battery, profile == "low-power");
            }
        }
        catch
        {
            // Best-effort.
        }
        return null;
    }

    /// <summary>Runs a tool and returns its standard output, or null on failure or timeout.</summary>
    public static string? RunCapture(string file, string args, int timeoutMs)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            // Process.Start can return null without throwing.
            if (p is null) return null;
            // Stdout is read before waiting, so a full pipe cannot stall the child until the
            // timeout; stderr is redirected but never read.
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                // On timeout the whole process tree is killed and any partial output is discarded.
                p.Kill(true);
                return null;
            }
            return output.Result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Idle and total CPU time of the whole machine, in the platform's units.</summary>
    public static (ulong Idle, ulong Total)? CpuTimes()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Kernel time includes idle time.
                if (!GetSystemTimes(out long idle, out long kernel, out long user)) return null;
                return ((ulong)idle, (ulong)(kernel + user));
            }
            if (OperatingSystem.IsLinux())
            {
                // "cpu  user nice system idle iowait irq softirq steal ..."
                string? first = File.ReadLines("/proc/stat").FirstOrDefault();
                // The trailing space selects the machine-wide "cpu" line, not a per-core line such
                // as "cpu0".
                if (first is null || !first.StartsWith("cpu ")) return null;
                // Takes up to eight counters: user, nice, system, idle, iowait, irq, softirq,
                // steal. Idle is idle plus iowait and total is their sum. Fewer than four fields
                // or a non-numeric value throws, and the catch returns null.
                ulong[] v = first.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(ulong.Parse).ToArray();
                return (v[3] + (v.Length > 4 ? v[4] : 0), v.Aggregate(0UL, (a, b) => a + b));
            }
        }
        catch
        {
            // Best-effort.
        }
        return null;
    }

    /// <summary>Total and available physical memory in bytes.</summary>
    public static (ulong Total, ulong Free)? Memory()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Length must hold the struct size before the call.
                var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                return GlobalMemoryStatusEx(ref m) ? (m.TotalPhys, m.AvailPhys) : null;
            }
            if (OperatingSystem.IsLinux())
            {
                ulong? total = null, free = null;
                // Values are in kB and are scaled by 1024. Without both MemTotal and MemAvailable
                // lines the result is null.
                foreach (var line in File.ReadLines("/proc/meminfo"))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2 || !ulong.TryParse(parts[1], out ulong kb)) continue;
                    if (parts[0] == "MemTotal:") total = kb * 1024;
                    else if (parts[0] == "MemAvailable:") free = kb * 1024;
                }
                return total is { } t && free is { } f ? (t, f) : null;
            }
        }
        catch
        {
            // Best-effort.
        }
        return null;
    }

    /// <summary>
    /// Trimmed so the trailing newline in sysfs files doesn't break comparisons such as "Mains" or
    /// "1".
    /// </summary>
    private static string? ReadText(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : null;

    /// <summary>
    /// Sequential layout keeps field order and sizes matching the native structure the call fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public uint BatteryLifeTime;
        public uint BatteryFullLifeTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
}
