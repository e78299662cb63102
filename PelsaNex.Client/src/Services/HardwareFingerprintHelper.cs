using PelsaNex.Client.Services;

namespace PelsaNex.Services;

/// <summary>
/// 机器指纹：与配置缓存加密绑定的同一个设备指纹（CPU ID + BIOS SN + 主板 SN）。
/// </summary>
public static class HardwareFingerprintHelper
{
    public static string? GetFingerprint() => ConfigSecurity.GetDeviceFingerprint();
}
