/*
 * Keeps remembered login details in static properties and persists them as JSON encrypted with
 * Windows DPAPI (current-user scope, fixed entropy) to a file named mjlconfig beside the
 * executable. The static constructor sets the path and loads once, on first use of the class;
 * after that callers change the properties and call Save to persist them, or Clear to wipe both
 * memory and file. Every file and crypto error is swallowed, so a failed load just leaves the
 * properties at their defaults and a failed save is silent.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;

namespace PelsaNex.Client.Services;

/// <summary>
/// DORDAVIO 船长登录 — 记住用户名/密码（DPAPI 保护）
/// 存储路径：exe 目录下的 mjlconfig
/// </summary>
public static class AuthConfigService
{
    /// <summary>
    /// Assigned in the static constructor before Load runs, because Load and Save both read it.
    /// </summary>
    private static readonly string ConfigPath;

    static AuthConfigService()
    {
        // 存储在 exe 同目录下的 mjlconfig
        ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mjlconfig");
        // Runs once per process; later changes to the file are not re-read unless the class is
        // reloaded.
        Load();
    }

    private class AuthConfig
    {
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? Token { get; set; }
        public bool RememberMe { get; set; }
        public bool AutoLogin { get; set; }
    }

    /// <summary>
    /// Setting these does nothing on disk by itself; Save must be called to persist them.
    /// </summary>
    public static string? SavedUsername { get; set; }
    public static string? SavedPassword { get; set; }
    public static string? SavedToken { get; set; }
    public static bool RememberMe { get; set; }
    public static bool AutoLogin { get; set; }

    /// <summary>
    /// Protect and Unprotect must use the same bytes, so changing this string makes existing files
    /// fail to decrypt, and Load would then leave everything at its defaults.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("dordavio-toolbox-auth-v1");

    private static void Load()
    {
        try
        {
            // 旧版明文配置：读取后迁移为 DPAPI 格式
            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            var newConfig = Path.Combine(exeDir, "mjlconfig");
            if (File.Exists(newConfig))
            {
                var json = File.ReadAllText(newConfig);
                // 明文文件与 DPAPI 文件同名：不是 JSON 时就是已加密的配置，交给下面的 DPAPI 读取
                AuthConfig? cfg = null;
                try { cfg = JsonSerializer.Deserialize<AuthConfig>(json); } catch (JsonException) { }
                if (cfg != null)
                {
                    SavedUsername = cfg.Username;
                    SavedPassword = cfg.Password;
                    SavedToken = cfg.Token;
                    RememberMe = cfg.RememberMe;
                    AutoLogin = cfg.AutoLogin;
                    // Save 以 DPAPI 格式覆盖同一个文件，明文即被替换
                    Save();
                    return;
                }
            }
            // 读取 DPAPI 加密的配置
            if (File.Exists(ConfigPath))
            {
                // Unprotect succeeds only for the same Windows user that wrote the file; another
                // user's or a copied file throws and is swallowed by the outer catch.
                var data = ProtectedData.Unprotect(File.ReadAllBytes(ConfigPath), Entropy, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(data);
                var cfg = JsonSerializer.Deserialize<AuthConfig>(json);
                if (cfg != null)
                {
                    SavedUsername = cfg.Username;
                    SavedPassword = cfg.Password;
                    SavedToken = cfg.Token;
                    RememberMe = cfg.RememberMe;
                    AutoLogin = cfg.AutoLogin;
                }
            }
        }
        catch { }
    }

    public static void Save()
    {
        try
        {
            // With RememberMe false, username, password and token are written as null, but the
            // RememberMe and AutoLogin flags are still stored.
            var cfg = new AuthConfig
            {
                Username = RememberMe ? SavedUsername : null,
                Password = RememberMe ? SavedPassword : null,
                Token = RememberMe ? SavedToken : null,
                RememberMe = RememberMe,
                AutoLogin = AutoLogin
            };
            var json = JsonSerializer.Serialize(cfg);
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
            // Overwrites any previous file entirely; there is no merging with earlier contents.
            File.WriteAllBytes(ConfigPath, data);
        }
        catch { }
    }

    /// <summary>
    /// Resets memory and deletes the file without calling Save, so no empty file is written back.
    /// </summary>
    public static void Clear()
    {
        SavedUsername = null;
        SavedPassword = null;
        SavedToken = null;
        RememberMe = false;
        AutoLogin = false;
        try { File.Delete(ConfigPath); } catch { }
        try
        {
            var newConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mjlconfig");
            File.Delete(newConfig);
        }
        catch { }
    }
}
