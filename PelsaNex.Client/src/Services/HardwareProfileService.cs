/*
 * Sends the machine's hardware profile to the server after an optimization, in the background:
 * the same facts SystemInfoService shows, the CPU topology's CCD layout and the device
 * fingerprint. Nothing is reported back to the caller and every failure is dropped.
 */
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

namespace PelsaNex.Client.Services;

public static class HardwareProfileService
{
    /// <summary>
    /// The caller returns at once and never learns whether the upload succeeded.
    /// </summary>
    public static void TrySubmitSilently()
    {
        // BuildPayload runs inside the task and its try, so its exceptions are dropped along with
        // upload failures.
        _ = Task.Run(async () =>
        {
            try
            {
                await ApiService.Instance.SubmitHardwareProfileAsync(BuildPayload());
            }
            catch { }
        });
    }

    internal static HardwareProfilePayload BuildPayload()
    {
        // Both loads run before any SystemInfoService property is read below.
        SystemInfoService.LoadStaticInfo();
        SystemInfoService.RefreshDynamic();
        var topo = CpuTopologyService.Current;
        // For example, CcdCount 2 on an X3D part with VCacheCcdMask 1 gives "2 CCD, V-Cache 0x1"
        // in uppercase hex. A CcdCount of 0 sends null.
        string? ccdInfo = topo.CcdCount > 0
            ? $"{topo.CcdCount} CCD" + (topo.IsAmdX3D ? ", V-Cache 0x" + topo.VCacheCcdMask.ToString("X") : "")
            : null;

        string? bios = null;
        try
        {
            // The break keeps only the first Win32_BIOS row. bios stays null if there are no rows
            // or WMI throws.
            using var searcher = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion FROM Win32_BIOS");
            foreach (var obj in searcher.Get())
                using (obj) { bios = obj["SMBIOSBIOSVersion"]?.ToString(); break; }
        }
        catch { }

        double? diskTotalGb = null;
        // This is the total size of the drive holding the system directory, in GiB (2^30 bytes)
        // rounded to one decimal. For example, 512110190592 bytes gives 476.9.
        try { diskTotalGb = Math.Round(new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!).TotalSize / 1073741824.0, 1); }
        catch { }

        // The list holds zero or one GPU, and GpuMainModel is that entry's name or null.
        var gpus = string.IsNullOrEmpty(SystemInfoService.GpuName)
            ? new List<GpuInfoPayload>()
            : new List<GpuInfoPayload> { new(SystemInfoService.GpuName, SystemInfoService.GpuMemoryMB, SystemInfoService.GpuDriverVersion) };

        // CpuArch and OsArch both come from OSArchitecture and are always equal. OsBuild is the
        // build number of Environment.OSVersion.
        return new HardwareProfilePayload(
            FingerprintHash: ConfigSecurity.GetDeviceFingerprint(),
            CpuModel: SystemInfoService.CpuName,
            CpuArch: RuntimeInformation.OSArchitecture.ToString(),
            CpuCores: SystemInfoService.CpuCores,
            CpuThreads: SystemInfoService.CpuThreads,
            CpuBaseFreqMHz: SystemInfoService.CpuBaseFreqMHz,
            CpuCacheMB: SystemInfoService.CpuCacheMB,
            CcdInfo: ccdInfo,
            Gpus: gpus,
            GpuMainModel: gpus.FirstOrDefault()?.Name,
            MemoryTotalMb: SystemInfoService.TotalMemoryMB,
            MemorySpeed: SystemInfoService.MemorySpeed,
            MemoryType: SystemInfoService.MemoryType,
            MemoryChannels: SystemInfoService.MemoryChannel,
            BoardManufacturer: SystemInfoService.BoardManufacturer,
            BoardModel: SystemInfoService.BoardName,
            BiosVersion: bios,
            DiskType: SystemInfoService.DiskType,
            DiskTotalGb: diskTotalGb,
            DiskCount: SystemInfoService.DiskCount,
            OsName: SystemInfoService.OsName,
            OsVersion: SystemInfoService.OsVersion,
            OsBuild: Environment.OSVersion.Version.Build.ToString(),
            OsArch: RuntimeInformation.OSArchitecture.ToString());
    }
}
