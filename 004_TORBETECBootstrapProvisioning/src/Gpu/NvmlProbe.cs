/*
 * Loads NVML by name on first use and turns its exported functions into a table of unmanaged
 * function pointers. Probe lists the driver version and every device; ReadTelemetry reads one
 * device's live memory, load and temperature. Every call runs under one lock, brackets its work
 * between Init and a Shutdown in a finally, and reports missing figures as fallbacks or nulls. The
 * library is looked up once per process; after that the cached result, present or absent, is
 * reused. Callers get results rather than exceptions, since both entry points catch everything.
 */
using System.Runtime.InteropServices;
using System.Text;
using TORBETEC.Core.Hardware;

namespace TORBETEC.Bootstrap.Gpu;

/// <summary>
/// Asks the NVIDIA driver, through NVML, what CUDA devices there are and how busy they are. NVML
/// ships with the driver (nvml.dll on Windows, libnvidia-ml.so.1 on Linux); without it there is no
/// driver and the probe says so. Nothing here throws: failures become "no GPU" or an error text.
/// </summary>
public static unsafe class NvmlProbe
{
    /// <summary>
    /// This is NVML's success return code. Every native call is compared against it, and anything
    /// else counts as failure.
    /// </summary>
    private const int Success = 0;
    /// <summary>
    /// Byte size of the one stack buffer reused for driver version, name and UUID reads. It is also
    /// passed to NVML as the length limit.
    /// </summary>
    private const int NameLength = 96;
    /// <summary>
    /// Serialises Load and every Init/Shutdown pair, so the one-time load and the cached table are
    /// never raced.
    /// </summary>
    private static readonly Lock Gate = new();
    /// <summary>
    /// Stays null when the library or any export is missing. Load fills it while holding Gate.
    /// </summary>
    private static Api? _api;
    /// <summary>
    /// Set before the load is attempted, so a failed load is not retried. Later calls return the
    /// cached null.
    /// </summary>
    private static bool _loaded;

    /// <summary>The driver version and every device it enumerates, or <see cref="GpuProbe.None"/>.</summary>
    public static GpuProbe Probe()
    {
        try
        {
            lock (Gate)
            {
                // No library means no driver, so the empty probe is returned rather than an error.
                if (Load() is not { } api) return GpuProbe.None;
                var init = api.Init();
                // The library loaded but would not initialise, so only an error text is reported.
                if (init != Success) return new GpuProbe { Error = $"NVML could not start (code {init})." };
                try
                {
                    var text = stackalloc byte[NameLength];
                    // When the version call fails, null is passed. Whatever TryParse leaves in
                    // driver is then reported.
                    DriverVersion.TryParse(api.DriverVersion(text, NameLength) == Success ? Text(text) : null, out var driver);
                    uint count;
                    // If the count fails, the loop is skipped, but the driver is still reported as
                    // present.
                    if (api.Count(&count) != Success) count = 0;
                    var devices = new List<GpuInfo>();
                    for (uint index = 0; index < count; index++)
                    {
                        nint device;
                        // A handle that cannot be obtained skips that slot. Index stays the NVML
                        // index, so the list may have gaps, e.g. devices 0 and 2.
                        if (api.ByIndex(index, &device) != Success) continue;
                        Memory memory;
                        int major, minor;
                        // Compute capability falls back to 0.0 when NVML cannot report it.
                        if (api.Compute(device, &major, &minor) != Success) major = minor = 0;
                        // A failed name read falls back to "NVIDIA GPU", and failed memory reads
                        // to 0 bytes.
                        devices.Add(new GpuInfo
                        {
                            Index = (int)index,
                            Name = api.Name(device, text, NameLength) == Success ? Text(text) : "NVIDIA GPU",
                            TotalMemoryBytes = api.MemoryInfo(device, &memory) == Success ? (long)memory.Total : 0,
                            ComputeMajor = major,
                            ComputeMinor = minor,
                        });
                    }
                    // DriverPresent is true whenever Init succeeded, even with zero devices.
                    return new GpuProbe { DriverPresent = true, DriverVersion = driver, Devices = devices };
                }
                finally { api.Shutdown(); }
            }
        }
        catch (Exception exception)
        {
            // Any exception becomes a probe carrying only its message.
            return new GpuProbe { Error = exception.Message };
        }
    }

    /// <summary>
    /// Memory, load and temperature of the device with this UUID, or of the first device when none
    /// is named; null without NVML or without that device.
    /// </summary>
    public static GpuTelemetry? ReadTelemetry(string? uuid = null)
    {
        try
        {
            lock (Gate)
            {
                // Init failing is treated like a missing library, and null is returned. Shutdown
                // only runs after a successful Init.
                if (Load() is not { } api || api.Init() != Success) return null;
                try
                {
                    nint device;
                    // With no UUID, the device at index 0 is read. Otherwise the handle is looked
                    // up by UUID string.
                    var found = uuid is null
                        ? api.ByIndex(0, &device)
                        : ByUuid(api, uuid, &device);
                    if (found != Success) return null;
                    var text = stackalloc byte[NameLength];
                    var name = api.Name(device, text, NameLength) == Success ? Text(text) : "NVIDIA GPU";
                    // Text copies into a managed string, so the buffer is free to reuse here. If
                    // the UUID read fails, the caller's uuid is kept, which is null for device 0.
                    var id = api.Uuid(device, text, NameLength) == Success ? Text(text) : uuid;
                    Memory memory;
                    // One flag gates both total and used memory, so they are either both present
                    // or both null.
                    var hasMemory = api.MemoryInfo(device, &memory) == Success;
                    Utilization load;
                    uint temperature;
                    return new GpuTelemetry(
                        name,
                        hasMemory ? (long)memory.Total : null,
                        hasMemory ? (long)memory.Used : null,
                        api.Utilization(device, &load) == Success ? load.Gpu : null,
                        // Sensor 0 is the GPU die.
                        api.Temperature(device, 0, &temperature) == Success ? temperature : null,
                        id);
                }
                finally { api.Shutdown(); }
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Encodes the UUID as a NUL-terminated UTF-8 C string. It pins the bytes only for the duration
    /// of the native lookup.
    /// </summary>
    private static int ByUuid(Api api, string uuid, nint* device)
    {
        var bytes = Encoding.UTF8.GetBytes(uuid + "\0");
        fixed (byte* text = bytes) return api.ByUuid(text, device);
    }

    /// <summary>
    /// Reads the buffer up to its first NUL byte as UTF-8.
    /// </summary>
    private static string Text(byte* text) => Marshal.PtrToStringUTF8((nint)text) ?? string.Empty;

    /// <summary>Loads NVML once; null when the library or one of its functions is absent.</summary>
    private static Api? Load()
    {
        if (_loaded) return _api;
        _loaded = true;
        var library = OperatingSystem.IsWindows() ? "nvml.dll" : "libnvidia-ml.so.1";
        // A missing library leaves _api null, and because _loaded is already set, it is never
        // tried again.
        if (!NativeLibrary.TryLoad(library, out var handle)) return null;
        // GetExport throws EntryPointNotFoundException for an absent symbol; the catch below
        // handles it.
        nint F(string name) => NativeLibrary.GetExport(handle, name);
        try
        {
            _api = new Api
            {
                Init = (delegate* unmanaged<int>)F("nvmlInit_v2"),
                Shutdown = (delegate* unmanaged<int>)F("nvmlShutdown"),
                DriverVersion = (delegate* unmanaged<byte*, uint, int>)F("nvmlSystemGetDriverVersion"),
                Count = (delegate* unmanaged<uint*, int>)F("nvmlDeviceGetCount_v2"),
                ByIndex = (delegate* unmanaged<uint, nint*, int>)F("nvmlDeviceGetHandleByIndex_v2"),
                ByUuid = (delegate* unmanaged<byte*, nint*, int>)F("nvmlDeviceGetHandleByUUID"),
                Name = (delegate* unmanaged<nint, byte*, uint, int>)F("nvmlDeviceGetName"),
                Uuid = (delegate* unmanaged<nint, byte*, uint, int>)F("nvmlDeviceGetUUID"),
                MemoryInfo = (delegate* unmanaged<nint, Memory*, int>)F("nvmlDeviceGetMemoryInfo"),
                Compute = (delegate* unmanaged<nint, int*, int*, int>)F("nvmlDeviceGetCudaComputeCapability"),
                Utilization = (delegate* unmanaged<nint, Utilization*, int>)F("nvmlDeviceGetUtilizationRates"),
                Temperature = (delegate* unmanaged<nint, int, uint*, int>)F("nvmlDeviceGetTemperature"),
            };
        }
        catch (EntryPointNotFoundException)
        {
            // If any one export is missing, the whole table is dropped, so a partial library
            // counts as no NVML.
            _api = null;
        }
        return _api;
    }

    /// <summary>
    /// Unmanaged function pointers to the NVML exports. The calls are not checked, so each
    /// signature must match its C prototype exactly.
    /// </summary>
    private sealed class Api
    {
        public delegate* unmanaged<int> Init;
        public delegate* unmanaged<int> Shutdown;
        public delegate* unmanaged<byte*, uint, int> DriverVersion;
        public delegate* unmanaged<uint*, int> Count;
        public delegate* unmanaged<uint, nint*, int> ByIndex;
        public delegate* unmanaged<byte*, nint*, int> ByUuid;
        public delegate* unmanaged<nint, byte*, uint, int> Name;
        public delegate* unmanaged<nint, byte*, uint, int> Uuid;
        public delegate* unmanaged<nint, Memory*, int> MemoryInfo;
        public delegate* unmanaged<nint, int*, int*, int> Compute;
        public delegate* unmanaged<nint, Utilization*, int> Utilization;
        public delegate* unmanaged<nint, int, uint*, int> Temperature;
    }

    /// <summary>
    /// Matches NVML's memory info struct in order: total, free, then used bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Memory
    {
        public ulong Total;
        public ulong Free;
        public ulong Used;
    }

    /// <summary>
    /// Matches NVML's utilization struct: GPU percentage first, then memory percentage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Utilization
    {
        public uint Gpu;
        public uint MemoryLoad;
    }
}
