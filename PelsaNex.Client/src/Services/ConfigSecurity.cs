/*
 * Checks signed tuning configurations and protects a local cache. VerifyRsaSignature tests a
 * payload against the embedded public key, and ValidateConfigItems sends each config item by its
 * type to either the command check or the registry-path check and collects the failures.
 * EncryptCache and DecryptCache run Encrypt and Decrypt with a key derived from the device
 * fingerprint, so cached text decrypts only on a machine that yields the same fingerprint; without
 * a key argument the fixed AesKey is used. The fingerprint is computed from WMI queries once per
 * process and cached, and every check reports failure through a return value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;


namespace PelsaNex.Client.Services;

/// <summary>
/// DORDAVIO 船长配置安全模块
/// - RSA 签名验证：公钥内嵌，私钥保留在后端
/// - CMD 白名单校验：只允许特定安全命令
/// - 敏感注册表路径黑名单校验
/// - AES-256 本地缓存加密（设备指纹绑定）
/// - 设备指纹生成（CPU ID + BIOS SN + 主板 SN）
/// </summary>
public static class ConfigSecurity
{
    // ========== RSA 公钥（用于验签配置，私钥保留在服务端）===========
    public const string ConfigPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAx34VEYI9E2iPxqg2XIdM
        zbhamYww0XjJayFd0flk8wprRf1gDYK6LX5XTszENjGnZYtQQknk5OkNhYFxzDut
        vSTIM3ow2KCCIujBN5prNkWoD7HuAwWEk06AhAKXiwY2f1IrLx5mCZxdMQgGxiws
        rLbsy7LDmivm0O6Xy+ruSCmzEnqTcZq3ylDaLKpIJvaUiSb4FybcLk6dMDX6F4dJ
        yiPysLIqRyHOXPkCJPhXVNIBx7uKhiS8ZJvSiTTEDTyUdPTGDnPWUjRuvGI1+b14
        m2hNeKkhk1oZMMW8HkHVkziObibqo8s0ArtUpjPsNCmE5Cxlm0a4n/Y8xIkpb+Lh
        EwIDAQAB
        -----END PUBLIC KEY-----
        """;

    // ========== 设备指纹 ==========

    private static string? _deviceFingerprint;

    /// <summary>
    /// 用公钥验证后端返回的 RSA 签名
    /// </summary>
    public static bool VerifyRsaSignature(string payload, string signatureBase64)
    {
        // An empty payload or blank signature counts as invalid and never reaches the crypto call.
        if (string.IsNullOrEmpty(payload) || string.IsNullOrWhiteSpace(signatureBase64))
            return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(ConfigPublicKeyPem);
            // Trim drops surrounding whitespace or newlines around the Base64 text; malformed
            // Base64 throws and ends up as false.
            var sig = Convert.FromBase64String(signatureBase64.Trim());
            var data = Encoding.UTF8.GetBytes(payload);
            // The payload is hashed as UTF-8 exactly as given, so any change to whitespace or key
            // order in the signed text makes verification fail.
            return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            // Any failure, including a key import or decode error, is reported as an invalid
            // signature.
            return false;
        }
    }

    /// <summary>
    /// 校验 CMD 命令是否在白名单内（严格白名单：只允许合法的安全命令）
    /// </summary>
    public static bool ValidateCmdCommand(string cmd)
    {
        // Rejection runs first: any forbidden substring fails the command even if it starts with a
        // whitelisted verb. For example, "ipconfig & del x" fails on '&' before the whitelist is
        // consulted.
        if (string.IsNullOrWhiteSpace(cmd)) return false;
        var trimmed = cmd.Trim();
        if (trimmed.Length == 0) return false;

        // 1. 先检查后门特征 — 必须在白名单之前！
        if (trimmed.Contains("||", StringComparison.Ordinal)) return false;
        // Checking for CR and LF rejects multi-line input that would chain a second command after
        // an approved first line.
        if (trimmed.IndexOfAny(new[] { '&', '\r', '\n' }) >= 0) return false;

        string[] backdoorPatterns = { "cmd.exe", "powershell.exe", "powershell -c", "|", "rundll32", "reg.exe", "regsvr32", "mshta.exe ", "wscript.exe" };
        foreach (var pat in backdoorPatterns)
            if (trimmed.Contains(pat, StringComparison.Ordinal)) return false;

        string[] downloadTools = { "certutil", "bitsadmin", "wget", "curl.exe", "Invoke-WebRequest", "Invoke-RestMethod" };
        foreach (var pat in downloadTools)
            if (trimmed.Contains(pat, StringComparison.OrdinalIgnoreCase)) return false;

        string[] scriptPatterns = { "vbscript", "jscript", "Microsoft.VBScript", "WScript.Shell", "ActiveXObject" };
        foreach (var pat in scriptPatterns)
            if (trimmed.Contains(pat, StringComparison.OrdinalIgnoreCase)) return false;

        // 2. 再检查白名单
        var whitelist = new[]
        {
            "chcp", "bcdedit", "ipconfig", "netsh", "reg add", "reg delete", "reg import",
            "sc config", "sc start",
        };

        foreach (var ok in whitelist)
        {
            // A match is the exact verb or the verb followed by a space, case-insensitive. "netsh
            // int tcp show global" passes on "netsh ", while "netshx" matches neither form and
            // falls through to false.
            if (trimmed.StartsWith(ok + " ", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals(ok, StringComparison.OrdinalIgnoreCase))
                // reg add/delete 的键路径同样走注册表路径规则；reg import 的文件内容在此无法校验，不放行
                return !ok.StartsWith("reg ", StringComparison.Ordinal)
                    || (ok != "reg import" && IsSafeRegPath(trimmed[ok.Length..].TrimStart(' ', '"')));
        }

        // Anything not matched by the whitelist is rejected, so an unknown command is refused by
        // default.
        return false;
    }

    /// <summary>
    /// 生成设备指纹（CPU ID + BIOS SN + 主板 SN）
    /// </summary>
    public static string GetDeviceFingerprint()
    {
        // Cached after the first call, so repeated calls do not run WMI queries again.
        if (_deviceFingerprint != null) return _deviceFingerprint;

        try
        {
            string cpuId = "";
            string biosSn = "";
            string mac = "";

            // CPU ID
            using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
            {
                foreach (var obj in searcher.Get())
                {
                    // Only the first processor's id is used; the loop breaks after one object.
                    cpuId = obj["ProcessorId"]?.ToString() ?? "";
                    break;
                }
            }

            // BIOS Serial
            using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
            {
                foreach (var obj in searcher.Get())
                {
                    biosSn = obj["SerialNumber"]?.ToString() ?? "";
                    break;
                }
            }

            // Motherboard Serial
            using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
            {
                foreach (var obj in searcher.Get())
                {
                    mac = obj["SerialNumber"]?.ToString() ?? "";
                    // Unlike the CPU and BIOS loops, this one keeps scanning until it finds a
                    // non-empty serial, and keeps the last value if all are empty.
                    if (!string.IsNullOrEmpty(mac)) break;
                }
            }

            // Missing values become empty strings, so the separator keeps positions distinct:
            // "A||C" and "A|C|" hash differently.
            var raw = $"{cpuId}|{biosSn}|{mac}";
            // 32 hex characters are the first 16 bytes of the SHA-256 digest, in uppercase hex.
            _deviceFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 32);
        }
        catch
        {
            // If WMI throws, the fingerprint falls back to a hash of the machine name, which is
            // also cached, so the result stays stable within the process.
            _deviceFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).Substring(0, 32);
        }

        return _deviceFingerprint;
    }

    /// <summary>
    /// 缓存加密密钥（设备指纹绑定）
    /// </summary>
    static byte[] GetCacheKey()
    {
        // 用设备指纹 + 固定盐派生 AES 密钥
        var fingerprint = GetDeviceFingerprint();
        // SHA-256 always yields 32 bytes, which is the AES-256 key length; the same fingerprint
        // always gives the same key.
        return SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint + "DORDAVIO_TOOLBOX_CACHE_SALT_V1"));
    }

    /// <summary>
    /// 加密字符串（AES-256-CBC）
    /// </summary>
    public static string Encrypt(string plainText, byte[]? key = null)
    {
        // When no key is passed, the class-wide AesKey is used, which does not depend on the
        // device.
        key ??= AesKey;
        using var aes = Aes.Create();
        aes.Key = key;
        // A fresh random IV per call makes the same plaintext encrypt differently each time;
        // Decrypt reads it back from the first 16 bytes.
        aes.GenerateIV();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var encryptor = aes.CreateEncryptor();
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        // PKCS7 padding rounds the ciphertext up to whole 16-byte blocks, so 20 plaintext bytes
        // give 32 ciphertext bytes and 48 bytes with the IV.
        var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        // 拼接 IV + 密文
        var result = new byte[aes.IV.Length + cipherBytes.Length];
        Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
        Buffer.BlockCopy(cipherBytes, 0, result, aes.IV.Length, cipherBytes.Length);
        return Convert.ToBase64String(result);
    }

    /// <summary>
    /// 解密字符串（AES-256-CBC）
    /// </summary>
    public static string? Decrypt(string cipherText, byte[]? key = null)
    {
        try
        {
            key ??= AesKey;
            var cipherBytes = Convert.FromBase64String(cipherText);
            // Shorter input cannot hold the IV. Exactly 16 bytes leaves no ciphertext, and the
            // decrypt then fails into the catch.
            if (cipherBytes.Length < 16) return null;

            using var aes = Aes.Create();
            aes.Key = key;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            // IV 是前 16 字节
            var iv = new byte[16];
            Buffer.BlockCopy(cipherBytes, 0, iv, 0, 16);
            aes.IV = iv;

            var encryptedData = new byte[cipherBytes.Length - 16];
            Buffer.BlockCopy(cipherBytes, 16, encryptedData, 0, encryptedData.Length);

            using var decryptor = aes.CreateDecryptor();
            // A wrong key or corrupted data usually fails the padding check and throws here, which
            // becomes null.
            var plainBytes = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            // Null covers bad Base64, a key mismatch and corruption alike; callers cannot tell
            // these apart.
            return null;
        }
    }

    /// <summary>
    /// 使用设备指纹加密缓存
    /// </summary>
    public static string EncryptCache(string plainText) => Encrypt(plainText, GetCacheKey());

    /// <summary>
    /// 使用设备指纹解密缓存
    /// </summary>
    public static string? DecryptCache(string cipherText) => Decrypt(cipherText, GetCacheKey());

    /// <summary>
    /// 校验注册表路径是否在黑名单范围内（不允许修改 HKLM 各操作系统核心目录）
    /// </summary>
    public static bool IsSafeRegPath(string regPath)
    {
        // Checks are plain substring and prefix matches on the trimmed text, case-insensitive,
        // with no further parsing of the path.
        if (string.IsNullOrWhiteSpace(regPath)) return false;
        var normalized = regPath.Trim();

        // 绝对危险的路径
        string[] alwaysBanned = {
            "HKLM\\SYSTEM", "HKLM\\SOFTWARE", "HKLM\\SAM", "HKLM\\SECURITY",
            "HKLM\\HARDWARE", "HKLM\\DEFAULT", "HKCR\\", "HKEY_CLASSES_ROOT",
        };

        // 允许的安全前缀
        string[] allowed = {
            "HKEY_CURRENT_USER", "HKCU", "HKEY_USERS\\",
            // HKLM 允许子键
            "HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
            "HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia",
            "HKLM\\SOFTWARE\\Microsoft\\Windows\\Segob",
            "HKLM\\SOFTWARE\\Microsoft\\Shared Source",
            "HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\FlightingPolicy",
            "HKLM\\SOFTWARE\\Microsoft\\DirectX",
            "HKLM\\SOFTWARE\\Policies",
            "HKLM\\SOFTWARE\\NVIDIA Corporation\\Global",
            "HKLM\\SOFTWARE\\Microsoft\\Shared",
            "HKLM\\CLSID", "HKLM\\TYPELIB", "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\App Paths",
            "HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows NT",
        };

        // The ban list is checked anywhere in the string, so a banned fragment rejects the path
        // even if it starts with an allowed prefix; only the allowed HKLM subkeys are exceptions
        // to the HKLM bans.
        foreach (var ban in alwaysBanned)
        {
            if (normalized.Contains(ban, StringComparison.OrdinalIgnoreCase)
                && !allowed.Any(a => a.StartsWith("HKLM\\", StringComparison.Ordinal) && normalized.StartsWith(a, StringComparison.OrdinalIgnoreCase)))
                return false;
        }

        // For example, "HKCU\Software\X" contains no banned fragment and starts with "HKCU", so it
        // is accepted.
        foreach (var a in allowed)
        {
            if (normalized.StartsWith(a, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // A path matching no allowed prefix, such as one starting with the long HKEY_LOCAL_MACHINE
        // form, is rejected.
        return false;
    }

    /// <summary>
    /// 验证配置 items 数组中每一项的安全性（cmd + 注册表）
    /// </summary>
    public static List<(string Id, string Reason)> ValidateConfigItems(JsonElement items)
    {
        var unsafe_ = new List<(string Id, string Reason)>();
        // A non-array input gives an empty list, which is indistinguishable from an array with
        // nothing flagged.
        if (items.ValueKind != JsonValueKind.Array) return unsafe_;

        foreach (var item in items.EnumerateArray())
        {
            // Missing or null ids are reported as "?", so several such failures share the same id.
            string id = item.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "?" : "?";
            string regPath = item.TryGetProperty("regPath", out var p) ? p.GetString() ?? "" : "";
            string type = item.TryGetProperty("type", out var typeProp) ? typeProp.GetString() ?? "" : "";

            // Only "cmd" items are checked as commands; any other type, including a missing one,
            // falls to the registry check, and "info" items are skipped.
            switch (type)
            {
                case "info":
                    break;
                case "cmd":
                {
                    var cmd = item.TryGetProperty("cmd", out var c) ? c.GetString() ?? "" : "";
                    if (!ValidateCmdCommand(cmd))
                        unsafe_.Add((id, cmd));
                    break;
                }
                default:
                {
                    if (!IsSafeRegPath(regPath))
                        unsafe_.Add((id, regPath));
                    break;
                }
            }
        }

        return unsafe_;
    }

    /// <summary>
    /// The default key for Encrypt and Decrypt is the SHA-256 of a fixed seed string, giving 32
    /// bytes; it is the same on every machine.
    /// </summary>
    private static readonly byte[] AesKey = SHA256.HashData(Encoding.UTF8.GetBytes("<AES_KEY_SEED>"));
}
