/*
 * Reads total and available physical memory in bytes. On Windows it calls GlobalMemoryStatusEx;
 * elsewhere it parses /proc/meminfo. I/O, access and native-entry failures give an all-null
 * result. Any figure that cannot be found stays null on its own.
 */
using System.Runtime.InteropServices;

namespace TORBETEC.Bootstrap.Gpu;

/// <summary>Reads the host's physical memory. It never throws; what it cannot read is null.</summary>
public static partial class SystemMemoryProbe
{
    public static SystemMemory Read()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // GlobalMemoryStatusEx requires Length to be set to the struct size before the
                // call.
                var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                return GlobalMemoryStatusEx(ref status)
                    ? new SystemMemory((long)status.TotalPhys, (long)status.AvailPhys)
                    : new SystemMemory(null, null);
            }
            // Linux: /proc/meminfo gives kB figures; MemAvailable is what can be had without swapping.
            long? total = null, available = null;
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Lines without a numeric second field are skipped. For example, "MemTotal:
                // 16384000 kB" splits into "MemTotal:", "16384000", "kB", which gives
                // 16,777,216,000 bytes.
                if (parts.Length < 2 || !long.TryParse(parts[1], out var kilobytes)) continue;
                if (parts[0] == "MemTotal:") total = kilobytes * 1024;
                else if (parts[0] == "MemAvailable:") available = kilobytes * 1024;
            }
            // A key absent from the file leaves its figure null.
            return new SystemMemory(total, available);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException)
        {
            return new SystemMemory(null, null);
        }
    }

    /// <summary>
    /// Field order and widths follow the native MEMORYSTATUSEX, which sequential layout preserves.
    /// </summary>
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

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
