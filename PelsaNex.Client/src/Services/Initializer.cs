/*
 * The splash window's basic startup checks.
 */
using System.IO;
using System.Security.Principal;

namespace PelsaNex.Client.Services;

public static class Initializer
{
    /// <summary>当前进程是否以管理员身份运行（注册表、服务、电源计划等优化都需要）。</summary>
    public static bool IsAdmin()
    {
        // The check uses the current process token. Under UAC, an administrator account whose
        // process was not started elevated gets false.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>本机是否已有程序数据目录（首次运行时还没有）。</summary>
    public static bool IsInitialized()
        => Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppConstants.AppDataFolder));
}
