/*
 * Reads and writes the interrupt settings Windows keeps for each device under
 * HKLM\SYSTEM\CurrentControlSet\Enum\<instance id>\Device Parameters\Interrupt Management:
 * the affinity policy (DevicePolicy 4 with an AssignmentSetOverride mask, and DevicePriority) and
 * MessageSignaledInterruptProperties\MSISupported. Devices are the PCI devices WMI lists, sorted
 * into the isolation categories by their device class. A change takes effect when the device
 * restarts, which pnputil does. Reads that fail give the "not set" value and writes report false.
 */
using System.Management;
using Microsoft.Win32;

namespace PelsaNex.Client.Services;

/// <summary>
/// Every method reaches HKLM directly, so writes need a process allowed to change the Enum keys.
/// Any other failure is swallowed as described in each method.
/// </summary>
public static class IrqHelper
{
    /// <summary>
    /// The instance id sits between EnumRoot's trailing backslash and the subpath's leading one.
    /// The backslashes inside the id itself become nested subkeys.
    /// </summary>
    private const string EnumRoot = @"SYSTEM\CurrentControlSet\Enum\";
    private const string AffinityPolicy = @"\Device Parameters\Interrupt Management\Affinity Policy";
    private const string MsiProperties = @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";
    /// <summary>
    /// In the Windows interrupt affinity policy, DevicePolicy 4 means "specified processors", the
    /// mode in which AssignmentSetOverride is used.
    /// </summary>
    private const int IrqPolicySpecifiedProcessors = 4;

    /// <summary>一个 PCI 设备：实例 ID、名称与隔离类别（AppConstants.Cat*，其他设备为空）。</summary>
    public sealed class PciDevice
    {
        public string InstanceId { get; init; } = "";
        public string Name { get; init; } = "";
        /// <summary>
        /// Devices outside NET, DISPLAY, USB, SCSIADAPTER and HDC keep AppConstants.Empty.
        /// </summary>
        public string Category { get; init; } = "";
    }

    /// <summary>设备类（PNPClass）对应的隔离类别。</summary>
    public static string CategoryOf(string? pnpClass) => pnpClass?.ToUpperInvariant() switch
    {
        "NET" => AppConstants.CatNic,
        "DISPLAY" => AppConstants.CatGpu,
        "USB" => AppConstants.CatUsb,
        "SCSIADAPTER" or "HDC" => AppConstants.CatStorage,
        _ => AppConstants.Empty,
    };

    public static List<PciDevice> ListPciDevices()
    {
        var list = new List<PciDevice>();
        try
        {
            // The C# literal puts PCI\\% in the WQL text, the escaped form of one backslash. Only
            // ids starting with PCI\ match.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID, PNPClass FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'PCI\\\\%'");
            foreach (var obj in searcher.Get())
            {
                // Each ManagementObject is disposed after its three properties are read.
                using (obj)
                {
                    var id = obj["PNPDeviceID"]?.ToString();
                    // Rows without an id are skipped. A missing Name falls back to the id.
                    if (string.IsNullOrEmpty(id)) continue;
                    list.Add(new PciDevice
                    {
                        InstanceId = id,
                        Name = obj["Name"]?.ToString() ?? id,
                        Category = CategoryOf(obj["PNPClass"]?.ToString()),
                    });
                }
            }
        }
        catch { }
        // If the WMI query throws, the devices gathered so far are returned, possibly none.
        return list;
    }

    public static List<(string Id, string Name)> ListUsbControllers() => ListByCategory(AppConstants.CatUsb);

    public static List<(string Id, string Name)> ListStorageControllers() => ListByCategory(AppConstants.CatStorage);

    /// <summary>
    /// Each call runs a new WMI query, so asking for USB and storage lists queries twice.
    /// </summary>
    private static List<(string Id, string Name)> ListByCategory(string category)
        => ListPciDevices().Where(d => d.Category == category).Select(d => (d.InstanceId, d.Name)).ToList();

    // ==================== 中断亲和性 ====================

    /// <summary>设备的中断亲和性掩码，未设置时为 0。</summary>
    public static ulong GetIrqAffinityMask(string instanceId)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(EnumRoot + instanceId + AffinityPolicy);
            // Only a non-empty REG_BINARY value is read. A DWORD or any other kind gives 0.
            if (key?.GetValue("AssignmentSetOverride") is byte[] bytes && bytes.Length > 0)
            {
                // Short values are zero-padded at the high end and longer ones cut to 8 bytes. On
                // little-endian Windows, {0x00, 0x01} reads as 0x100.
                var padded = new byte[8];
                Array.Copy(bytes, padded, Math.Min(bytes.Length, 8));
                return BitConverter.ToUInt64(padded, 0);
            }
        }
        catch { }
        return 0;
    }

    public static bool HasAffinityOverride(string instanceId)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(EnumRoot + instanceId + AffinityPolicy);
            // Any value kind counts, including an empty binary. This can return true while
            // GetIrqAffinityMask returns 0.
            return key?.GetValue("AssignmentSetOverride") != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// The two values are written in turn inside one Write. An exception after DevicePolicy is set
    /// returns false with that first value already stored.
    /// </summary>
    public static bool SetIrqAffinity(string instanceId, ulong mask, out string? error)
        => Write(EnumRoot + instanceId + AffinityPolicy, out error, key =>
        {
            key.SetValue("DevicePolicy", IrqPolicySpecifiedProcessors, RegistryValueKind.DWord);
            // GetBytes yields 8 little-endian bytes; mask 0x3 is stored as 03 00 00 00 00 00 00
            // 00, the layout GetIrqAffinityMask reads back.
            key.SetValue("AssignmentSetOverride", BitConverter.GetBytes(mask), RegistryValueKind.Binary);
        });

    public static void ClearIrqAffinity(string instanceId)
    {
        // Only these two values go. The key and its DevicePriority value stay.
        DeleteValues(EnumRoot + instanceId + AffinityPolicy, "DevicePolicy", "AssignmentSetOverride");
    }

    // ==================== 中断优先级 ====================

    /// <summary>设备中断优先级：0 未设置，1 低，2 正常，3 高。</summary>
    public static int GetDevicePriority(string instanceId)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(EnumRoot + instanceId + AffinityPolicy);
            // Only a REG_DWORD, which reads as int, counts. A missing key or any other kind gives
            // 0.
            return key?.GetValue("DevicePriority") is int priority ? priority : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// The value is written as given, with no check against the 1–3 range.
    /// </summary>
    public static bool SetDevicePriority(string instanceId, int priority, out string? error)
        => Write(EnumRoot + instanceId + AffinityPolicy, out error,
            key => key.SetValue("DevicePriority", priority, RegistryValueKind.DWord));

    public static void ClearDevicePriority(string instanceId)
    {
        DeleteValues(EnumRoot + instanceId + AffinityPolicy, "DevicePriority");
    }

    // ==================== MSI 模式 ====================

    /// <summary>MSI 是否开启；设备未写入该设置时为 null。</summary>
    public static bool? GetMsiSupported(string instanceId)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(EnumRoot + instanceId + MsiProperties);
            // Any non-zero DWORD counts as on. A missing key or value gives null, so callers can
            // tell unset from off.
            return key?.GetValue("MSISupported") is int msi ? msi != 0 : null;
        }
        catch { return null; }
    }

    public static bool SetMsiMode(string instanceId, bool enabled, out string? error)
        => Write(EnumRoot + instanceId + MsiProperties, out error,
            key => key.SetValue("MSISupported", enabled ? 1 : 0, RegistryValueKind.DWord));

    public static void ClearMsiMode(string instanceId)
    {
        // Only MSISupported is removed and the key stays.
        DeleteValues(EnumRoot + instanceId + MsiProperties, "MSISupported");
    }

    // ==================== 重启设备 ====================

    /// <summary>用 pnputil 重启设备，使中断设置生效。</summary>
    public static bool RestartDevice(string instanceId, out string? error)
    {
        // Exit code 0 is success. Otherwise error carries pnputil's trimmed output, or
        // CommandRunner's reason when the run itself failed or timed out.
        var (exitCode, output) = CommandRunner.Run("pnputil.exe", "/restart-device", instanceId);
        error = exitCode == 0 ? null : output.Trim();
        return exitCode == 0;
    }

    private static bool Write(string path, out string? error, Action<RegistryKey> write)
    {
        try
        {
            // CreateSubKey opens or creates every missing key along the path and returns it
            // writable. Without rights it throws, and the message becomes error.
            using var key = Registry.LocalMachine.CreateSubKey(path);
            write(key);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static void DeleteValues(string path, params string[] names)
    {
        try
        {
            // Nothing is created here: a missing key means there is nothing to delete. Missing
            // values are ignored and other failures are swallowed, so the Clear methods never
            // report.
            using var key = Registry.LocalMachine.OpenSubKey(path, writable: true);
            if (key == null) return;
            foreach (var name in names)
                key.DeleteValue(name, throwOnMissingValue: false);
        }
        catch { }
    }
}
