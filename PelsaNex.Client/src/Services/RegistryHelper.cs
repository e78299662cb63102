/*
 * Registry reads and writes for the optimization tiers, addressed as a root key name and a sub
 * path, as the server's config gives them ("HKEY_LOCAL_MACHINE\SOFTWARE\..." or "HKLM\..."). Types
 * are named as RegistryValueKind names them ("DWord", "String"), the same names a backup entry
 * stores. A failed write returns false and leaves its reason in LastError.
 */
using System.Globalization;
using Microsoft.Win32;

namespace PelsaNex.Client.Services;

public static class RegistryHelper
{
    /// <summary>最近一次失败的原因（成功的操作不清除它）。</summary>
    public static string? LastError { get; private set; }

    /// <summary>"HKLM\SOFTWARE\X" → ("HKLM", "SOFTWARE\X")；没有子路径时子路径为空。</summary>
    public static (string RootKey, string SubPath) SplitRootPath(string regPath)
    {
        var path = regPath.Trim().Replace('/', '\\').Trim('\\');
        int slash = path.IndexOf('\\');
        return slash < 0 ? (path, "") : (path[..slash], path[(slash + 1)..]);
    }

    /// <summary>根键名（完整名或缩写，不区分大小写）对应的根键；未知名称为 null。</summary>
    internal static RegistryKey? OpenRoot(string rootKey) => rootKey.ToUpperInvariant() switch
    {
        "HKEY_LOCAL_MACHINE" or "HKLM" => Registry.LocalMachine,
        "HKEY_CURRENT_USER" or "HKCU" => Registry.CurrentUser,
        "HKEY_CLASSES_ROOT" or "HKCR" => Registry.ClassesRoot,
        "HKEY_USERS" or "HKU" => Registry.Users,
        "HKEY_CURRENT_CONFIG" or "HKCC" => Registry.CurrentConfig,
        _ => null,
    };

    /// <summary>DWORD 文本：十进制，或以 0x 开头的十六进制。</summary>
    private static bool TryParseDword(string? text, out uint value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return uint.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        return uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>值的当前内容写成文本：DWORD/QWORD 为十进制，二进制为十六进制，多字符串逐行。</summary>
    private static string FormatValue(object value, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.DWord => unchecked((uint)(int)value).ToString(CultureInfo.InvariantCulture),
        RegistryValueKind.QWord => unchecked((ulong)(long)value).ToString(CultureInfo.InvariantCulture),
        RegistryValueKind.Binary => Convert.ToHexString((byte[])value),
        RegistryValueKind.MultiString => string.Join("\n", (string[])value),
        _ => value.ToString() ?? "",
    };

    /// <summary>读取值的类型与文本；键或值不存在时两者都为 null。</summary>
    public static (string? Type, string? Value) ReadOriginal(string rootKey, string subPath, string name)
    {
        try
        {
            using var key = OpenRoot(rootKey)?.OpenSubKey(subPath);
            var value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (key == null || value == null) return (null, null);
            var kind = key.GetValueKind(name);
            return (kind.ToString(), FormatValue(value, kind));
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return (null, null);
        }
    }

    public static bool WriteDwordFromString(string rootKey, string subPath, string name, string? value)
    {
        if (!TryParseDword(value, out uint dword))
        {
            LastError = $"无效的 DWORD 值: {value}";
            return false;
        }
        return Write(rootKey, subPath, key => key.SetValue(name, unchecked((int)dword), RegistryValueKind.DWord));
    }

    public static bool WriteString(string rootKey, string subPath, string name, string value)
        => Write(rootKey, subPath, key => key.SetValue(name, value, RegistryValueKind.String));

    /// <summary>删除值；值本来就不存在也算成功。</summary>
    public static bool DeleteValue(string rootKey, string subPath, string name)
    {
        try
        {
            using var key = OpenRoot(rootKey)?.OpenSubKey(subPath, writable: true);
            key?.DeleteValue(name, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    private static bool Write(string rootKey, string subPath, Action<RegistryKey> write)
    {
        try
        {
            var root = OpenRoot(rootKey);
            if (root == null)
            {
                LastError = $"未知的注册表根键: {rootKey}";
                return false;
            }
            using var key = root.CreateSubKey(subPath, writable: true);
            write(key);
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }
}
