/*
 * The machine's hardware and live usage as static properties. LoadStaticInfo reads what does not
 * change from WMI (system, board, processor, video controller, memory modules, disks); it runs once
 * per process, and a later call waits until that first load has finished. RefreshDynamic reads
 * usage from MonitorService, temperatures and the CPU clock from LibreHardwareMonitorHelper, and
 * the system drive's space.
 * Each source sits in its own try, so a missing one leaves its values at their defaults: empty
 * text, 0, or -1 for a usage or temperature that could not be read.
 */
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace PelsaNex.Client.Services;

public static class SystemInfoService
{
    private static bool _staticLoaded;
    private static readonly object _lock = new();

    public static string OsName { get; private set; } = "";
    public static string OsVersion { get; private set; } = "";
    public static string ComputerName { get; private set; } = Environment.MachineName;
    public static string BoardName { get; private set; } = "";
    public static string BoardManufacturer { get; private set; } = "";

    public static string CpuName { get; private set; } = "";
    public static int CpuCores { get; private set; }
    public static int CpuThreads { get; private set; } = Environment.ProcessorCount;
    public static int CpuBaseFreqMHz { get; private set; }
    public static int CpuCacheMB { get; private set; }

    public static string GpuName { get; private set; } = "";
    public static long GpuMemoryMB { get; private set; }
    public static string GpuDriverVersion { get; private set; } = "";

    public static long TotalMemoryMB { get; private set; }
    public static string MemorySpeed { get; private set; } = "";
    public static string MemoryType { get; private set; } = "";
    public static string MemoryChannel { get; private set; } = "";

    public static int DiskCount { get; private set; }
    public static string DiskType { get; private set; } = "";

    public static float CpuUsage { get; private set; } = -1;
    public static float CpuTemp { get; private set; } = -1;
    public static float CpuFreqMHz { get; private set; }
    public static float GpuUsage { get; private set; } = -1;
    public static float GpuTemp { get; private set; } = -1;
    public static float MemoryUsage { get; private set; } = -1;
    public static string DiskInfo { get; private set; } = "";
    public static long DiskFreeBytes { get; private set; }
    public static string Uptime { get; private set; } = "";

    /// <summary>读取静态硬件信息（每个进程只读一次）</summary>
    public static void LoadStaticInfo()
    {
        lock (_lock)
        {
            if (!_staticLoaded) ReadStaticInfo();
            _staticLoaded = true;
        }
    }

    private static void ReadStaticInfo()
    {
        OsName = Environment.OSVersion.VersionString;
        OsVersion = Environment.OSVersion.Version.ToString();
        ForEach("SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem", o =>
        {
            OsName = Text(o, "Caption");
            OsVersion = $"{Text(o, "Version")} (Build {Text(o, "BuildNumber")})";
            return false;
        });

        ForEach("SELECT Product, Manufacturer FROM Win32_BaseBoard", o =>
        {
            BoardName = Text(o, "Product");
            BoardManufacturer = Text(o, "Manufacturer");
            return false;
        });

        int cores = 0, threads = 0;
        ForEach("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, L3CacheSize FROM Win32_Processor", o =>
        {
            if (CpuName.Length == 0) CpuName = Text(o, "Name");
            cores += (int)Number(o, "NumberOfCores");
            threads += (int)Number(o, "NumberOfLogicalProcessors");
            CpuBaseFreqMHz = Math.Max(CpuBaseFreqMHz, (int)Number(o, "MaxClockSpeed"));
            CpuCacheMB += (int)(Number(o, "L3CacheSize") / 1024);
            return true;
        });
        if (cores > 0) CpuCores = cores;
        if (threads > 0) CpuThreads = threads;

        // 多显卡时取显存最大的一块作为主显卡
        ForEach("SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController", o =>
        {
            long memBytes = VideoMemoryFromRegistry(Text(o, "Name"));
            long memMb = (memBytes > 0 ? memBytes : Number(o, "AdapterRAM")) / (1024 * 1024);
            if (GpuName.Length == 0 || memMb > GpuMemoryMB)
            {
                GpuName = Text(o, "Name");
                GpuMemoryMB = memMb;
                GpuDriverVersion = Text(o, "DriverVersion");
            }
            return true;
        });

        long totalBytes = 0;
        int modules = 0;
        ForEach("SELECT Capacity, ConfiguredClockSpeed, Speed, SMBIOSMemoryType FROM Win32_PhysicalMemory", o =>
        {
            modules++;
            totalBytes += Number(o, "Capacity");
            long speed = Number(o, "ConfiguredClockSpeed");
            if (speed <= 0) speed = Number(o, "Speed");
            if (speed > 0) MemorySpeed = $"{speed} MHz";
            MemoryType = Number(o, "SMBIOSMemoryType") switch
            {
                18 => "DDR",
                19 => "DDR2",
                24 => "DDR3",
                26 => "DDR4",
                30 => "LPDDR4",
                34 => "DDR5",
                35 => "LPDDR5",
                _ => MemoryType,
            };
            return true;
        });
        if (totalBytes > 0) TotalMemoryMB = totalBytes / (1024 * 1024);
        if (modules > 0) MemoryChannel = modules >= 2 ? "双通道" : "单通道";

        int disks = 0;
        ForEach("SELECT Index FROM Win32_DiskDrive", _ => { disks++; return true; });
        DiskCount = disks;

        // MediaType: 3 = HDD, 4 = SSD
        bool ssd = false, hdd = false;
        ForEach(@"root\Microsoft\Windows\Storage", "SELECT MediaType FROM MSFT_PhysicalDisk", o =>
        {
            long media = Number(o, "MediaType");
            ssd |= media == 4;
            hdd |= media == 3;
            return true;
        });
        DiskType = ssd && hdd ? "SSD + HDD" : ssd ? "SSD" : hdd ? "HDD" : "";
    }

    /// <summary>刷新实时占用、温度、频率与系统盘空间</summary>
    public static void RefreshDynamic()
    {
        try { CpuUsage = MonitorService.GetCpuUsage(); } catch { }
        try { MemoryUsage = MonitorService.GetMemoryUsage(); } catch { }
        try
        {
            var gpu = MonitorService.GetGpuStatus();
            if (gpu.HasValue)
            {
                GpuUsage = gpu.Value.usage;
                GpuTemp = gpu.Value.temp;
                if (!string.IsNullOrEmpty(gpu.Value.driver)) GpuDriverVersion = gpu.Value.driver;
            }
        }
        catch { }

        try
        {
            var sensors = LibreHardwareMonitorHelper.Instance;
            CpuTemp = sensors.GetCpuTemp() ?? -1;
            if (sensors.CpuClock > 0) CpuFreqMHz = sensors.CpuClock;
            if (GpuTemp < 0 && sensors.GpuTemp > 0) GpuTemp = sensors.GpuTemp;
        }
        catch { }

        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) is { Length: > 0 } root ? root : "/");
            DiskFreeBytes = drive.AvailableFreeSpace;
            double totalGb = drive.TotalSize / 1073741824.0;
            DiskInfo = $"{drive.Name} {totalGb - drive.TotalFreeSpace / 1073741824.0:0.#} / {totalGb:0.#} GB";
        }
        catch { }

        var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
        Uptime = $"已运行 {(int)up.TotalDays} 天 {up.Hours} 小时 {up.Minutes} 分";
    }

    /// <summary>
    /// AdapterRAM is 32-bit and caps near 4 GB; the display class key holds the full size per
    /// adapter. 0 when no adapter of that name has it.
    /// </summary>
    private static long VideoMemoryFromRegistry(string name)
    {
        try
        {
            using var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var sub in cls?.GetSubKeyNames().Where(n => n.All(char.IsDigit)) ?? [])
            {
                using var key = cls!.OpenSubKey(sub);
                if (key?.GetValue("DriverDesc") as string == name && key.GetValue("HardwareInformation.qwMemorySize") is long size)
                    return size;
            }
        }
        catch { }
        return 0;
    }

    private static void ForEach(string query, Func<ManagementBaseObject, bool> each)
        => ForEach(@"root\cimv2", query, each);

    /// <summary>逐个读取 WMI 结果，each 返回 false 时停止；WMI 不可用时什么也不做。</summary>
    private static void ForEach(string scope, string query, Func<ManagementBaseObject, bool> each)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            foreach (var obj in searcher.Get())
            {
                using (obj)
                    if (!each(obj)) break;
            }
        }
        catch { }
    }

    private static string Text(ManagementBaseObject o, string name) => o[name]?.ToString()?.Trim() ?? "";

    private static long Number(ManagementBaseObject o, string name)
    {
        try { return Convert.ToInt64(o[name] ?? 0L); }
        catch { return 0; }
    }
}
