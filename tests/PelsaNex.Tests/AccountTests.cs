using System.Reflection;
using System.Text.Json;
using PelsaNex.Client.Services;
using Xunit;

namespace PelsaNex.Tests;

/// <summary>What sign-in and the server config rest on without WPF.</summary>
public class AccountTests
{
    [Fact]
    public void ConfigCacheDecryptsOnThisMachineAndRefusesATamperedCopy()
    {
        const string config = """{"items":[{"id":"1","type":"cmd","cmd":"ipconfig /flushdns"}]}""";
        var cipher = ConfigSecurity.EncryptCache(config);

        var bytes = Convert.FromBase64String(cipher);
        // The last byte of the block before the last one flips the padding byte of the plain text.
        bytes[^17] ^= 0x80;

        Assert.Equal(config, ConfigSecurity.DecryptCache(cipher));
        Assert.Null(ConfigSecurity.DecryptCache(Convert.ToBase64String(bytes)));
    }

    [Fact]
    public void ConfigSignatureCheckRefusesEmptyAndForeignSignatures()
    {
        Assert.False(ConfigSecurity.VerifyRsaSignature("{}", ""));
        Assert.False(ConfigSecurity.VerifyRsaSignature("{}", "not base64"));
        Assert.False(ConfigSecurity.VerifyRsaSignature("{}", Convert.ToBase64String(new byte[256])));
    }

    [Fact]
    public void ConfigItemsKeepToTheRegistryPathRulesAlsoInRegCommands()
    {
        const string items = """
            [
              {"id":"1","type":"reg","regPath":"HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile"},
              {"id":"2","type":"reg","regPath":"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"},
              {"id":"3","type":"cmd","cmd":"reg add HKCU\\Software\\Game /v Fps /t REG_DWORD /d 1 /f"},
              {"id":"4","type":"cmd","cmd":"reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\X\" /v Start /t REG_DWORD /d 4 /f"},
              {"id":"5","type":"cmd","cmd":"reg import tweaks.reg"}
            ]
            """;

        var refused = ConfigSecurity.ValidateConfigItems(JsonDocument.Parse(items).RootElement);

        // An allowed HKLM subkey passes; other HKLM software keys, system keys and imports do not.
        Assert.Equal(new[] { "2", "4", "5" }, refused.Select(r => r.Id));
    }

    [Fact]
    public void RememberedTokenIsReadFromAPlainConfigBesideTheProgram()
    {
        // A plain (older) config beside the program is read when the class loads its file.
        var path = Path.Combine(AppContext.BaseDirectory, "mjlconfig");
        File.WriteAllText(path, JsonSerializer.Serialize(new { Username = "alice", Token = "tok-9", RememberMe = true, AutoLogin = true }));
        try
        {
            // The class loads once per process, on first use; loading again here keeps the test
            // independent of which test used the class first.
            typeof(AuthConfigService).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

            Assert.Equal("tok-9", AuthConfigService.SavedToken);
            Assert.Equal("alice", AuthConfigService.SavedUsername);
            Assert.True(AuthConfigService.AutoLogin);
        }
        finally { AuthConfigService.Clear(); }
    }
}
