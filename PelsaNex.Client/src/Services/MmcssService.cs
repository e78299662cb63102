/*
 * Reads, overrides and restores two DWORD values under the HKLM SystemProfile key. The first Apply
 * stores the current values in a static snapshot before writing its own. Restore writes that
 * snapshot back, or fixed defaults when there is none, and then clears it.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace PelsaNex.Client.Services;

/// <summary>
/// MMCSS（多媒体级线程调度）服务：通过 HKLM 注册表 Multimedia\SystemProfile 设置，
/// 让 Windows 多媒体线程调度策略偏向游戏（NetworkThrottlingIndex / SystemResponsiveness）。
/// 需管理员权限 + 重启生效。提供应用/回滚/状态读取接口。
/// </summary>
public static class MmcssService
{
    private const string KeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    private static List<(string name, int val)>? _snapshot;   // 回滚用快照

    public static List<(string name, int val)> ReadSnapshot()
    {
        var list = new List<(string, int)>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
            // A missing key or a non-DWORD value reads as the defaults 20 and 10. An exception
            // leaves the list empty or partial, and that list is what Apply stores.
            list.Add(("NetworkThrottlingIndex", key?.GetValue("NetworkThrottlingIndex") is int throttling ? throttling : 20));
            list.Add(("SystemResponsiveness", key?.GetValue("SystemResponsiveness") is int responsiveness ? responsiveness : 10));
        }
        catch { }
        return list;
    }

    public static bool IsApplied => _snapshot != null;

    /// <summary>应用 MMCSS 优化（先快照原始值以支持回滚）。需重启生效。</summary>
    public static bool Apply()
    {
        try
        {
            // The snapshot is taken before writing, so IsApplied is true even if the write then
            // fails; a second Apply keeps the first snapshot, so Restore still gets the originals.
            _snapshot ??= ReadSnapshot();
            using var key = Registry.LocalMachine.CreateSubKey(KeyPath, true);
            // The unchecked cast turns the uint literal into the int with the same 32 bits so it
            // can be written as a DWORD: 0xFFFFFFFF turns network throttling off.
            key!.SetValue("NetworkThrottlingIndex", unchecked((int)0xFFFFFFFFu), RegistryValueKind.DWord);
            key.SetValue("SystemResponsiveness", 0, RegistryValueKind.DWord);
            return true;
        }
        catch { return false; }
    }

    /// <summary>回滚到应用前的快照值。</summary>
    public static bool Restore()
    {
        try
        {
            var snap = _snapshot ?? new() { ("NetworkThrottlingIndex", 20), ("SystemResponsiveness", 10) };
            // Cleared before writing, so IsApplied turns false even if the writes below fail.
            _snapshot = null;
            using var key = Registry.LocalMachine.CreateSubKey(KeyPath, true);
            foreach (var (name, val) in snap)
                key!.SetValue(name, val, RegistryValueKind.DWord);
            return true;
        }
        catch { return false; }
    }
}
