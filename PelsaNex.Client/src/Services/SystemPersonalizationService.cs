/*
 * The personalization and device power steps of an optimization tier: wallpaper, lock screen and
 * account picture from the tier's image, dark mode, network and USB power saving off, HPET on AMD
 * processors and legacy (non-Plug-and-Play) devices off, then a broadcast so that running programs
 * pick up the new settings. Each step returns or counts what it changed and swallows its failures.
 */
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace PelsaNex.Client.Services;

public static class SystemPersonalizationService
{
    private const int SPI_SETDESKWALLPAPER = 0x0014;
    private const int SPIF_UPDATEINIFILE = 0x01;
    private const int SPIF_SENDCHANGE = 0x02;
    private static readonly IntPtr HWND_BROADCAST = new(0xFFFF);
    private const int WM_SETTINGCHANGE = 0x001A;
    private const int SMTO_ABORTIFHUNG = 0x0002;

    /// <summary>网络适配器的设备类</summary>
    private const string NetClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
    /// <summary>PnPCapabilities = 24：不允许系统为节能关闭此设备</summary>
    private const int PnPCapabilitiesNoPowerOff = 24;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(int uiAction, int uiParam, string pvParam, int fWinIni);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, string? lParam, int flags, int timeout, out IntPtr result);

    public static bool SetWallpaper(string imagePath)
    {
        try { return SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, imagePath, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE); }
        catch { return false; }
    }

    /// <summary>通过 PersonalizationCSP 设置锁屏图片。</summary>
    public static bool SetLockScreenWallpaper(string imagePath)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP");
            key.SetValue("LockScreenImagePath", imagePath, RegistryValueKind.String);
            key.SetValue("LockScreenImageUrl", imagePath, RegistryValueKind.String);
            key.SetValue("LockScreenImageStatus", 1, RegistryValueKind.DWord);
            return true;
        }
        catch { return false; }
    }

    /// <summary>将图片设为当前用户的账户头像（各尺寸都指向同一张图）。</summary>
    public static bool SetUserAvatar(string imagePath)
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            string sid = identity.User!.Value;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "User Account Pictures", sid);
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, "PelsaNex" + Path.GetExtension(imagePath));
            File.Copy(imagePath, target, overwrite: true);

            using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\" + sid);
            foreach (var size in new[] { 32, 40, 48, 64, 96, 192, 208, 240, 424, 448, 1080 })
                key.SetValue("Image" + size, target, RegistryValueKind.String);
            return true;
        }
        catch { return false; }
    }

    /// <summary>关闭所有物理网卡的“允许计算机关闭此设备以节约电源”，返回修改的网卡数。</summary>
    public static int DisableNetworkCardPowerSave()
    {
        int count = 0;
        try
        {
            using var classKey = Registry.LocalMachine.OpenSubKey(NetClassKey);
            if (classKey == null) return 0;
            foreach (var sub in classKey.GetSubKeyNames())
            {
                try
                {
                    using var adapter = classKey.OpenSubKey(sub, writable: true);
                    // 只处理挂在 PCI/USB 上的实体网卡（虚拟适配器没有这些设备实例 ID）
                    var deviceId = adapter?.GetValue("DeviceInstanceID") as string;
                    if (adapter == null || deviceId == null ||
                        !(deviceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) || deviceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    adapter.SetValue("PnPCapabilities", PnPCapabilitiesNoPowerOff, RegistryValueKind.DWord);
                    count++;
                }
                catch { }
            }
        }
        catch { }
        return count;
    }

    /// <summary>通过 WMI 的 MSPower_DeviceEnable 关闭网卡节能，返回修改的设备数。</summary>
    public static int DisableNetworkCardPowerSaveWmi()
    {
        var ids = new List<string>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE");
            foreach (var obj in searcher.Get())
                using (obj)
                    if (obj["PNPDeviceID"] is string id) ids.Add(id);
        }
        catch { }
        return DisablePowerSaveWmi(instance => ids.Any(id => instance.StartsWith(id, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>通过 WMI 的 MSPower_DeviceEnable 关闭所有 USB 设备的节能，返回修改的设备数。</summary>
    public static int DisableUsbDevicePowerSaveWmi()
        => DisablePowerSaveWmi(instance => instance.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase));

    private static int DisablePowerSaveWmi(Func<string, bool> matches)
    {
        int count = 0;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM MSPower_DeviceEnable");
            foreach (ManagementObject obj in searcher.Get())
            {
                using (obj)
                {
                    try
                    {
                        if (obj["InstanceName"] is not string instance || !matches(instance)) continue;
                        if (obj["Enable"] is bool enabled && enabled)
                        {
                            obj["Enable"] = false;
                            obj.Put();
                            count++;
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
        return count;
    }

    /// <summary>应用与系统都使用深色主题。</summary>
    public static bool EnableDarkMode()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            key.SetValue("AppsUseLightTheme", 0, RegistryValueKind.DWord);
            key.SetValue("SystemUsesLightTheme", 0, RegistryValueKind.DWord);
            return true;
        }
        catch { return false; }
    }

    /// <summary>AMD 处理器上停用 HPET 作为平台时钟（bcdedit），其他处理器不做改动。</summary>
    public static bool DisableHpetOnAmd()
    {
        if (!CpuTopologyService.Current.IsAmd) return false;
        return Run("bcdedit.exe", "/set", "useplatformclock", "false") == 0;
    }

    /// <summary>停用旧式（非即插即用）设备，返回停用的设备数。</summary>
    public static int DisableLegacyDevices()
    {
        int count = 0;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'ROOT\\\\LEGACY_%'");
            foreach (var obj in searcher.Get())
                using (obj)
                    if (obj["PNPDeviceID"] is string id && Run("pnputil.exe", "/disable-device", id) == 0)
                        count++;
        }
        catch { }
        return count;
    }

    /// <summary>广播设置已更改，让资源管理器与其他程序立即应用主题等设置。</summary>
    public static void RefreshSystemSettings()
    {
        try
        {
            SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "ImmersiveColorSet", SMTO_ABORTIFHUNG, 1000, out _);
            SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, null, SMTO_ABORTIFHUNG, 1000, out _);
        }
        catch { }
    }

    private static int Run(string file, params string[] args) => CommandRunner.Run(file, args).ExitCode;
}
