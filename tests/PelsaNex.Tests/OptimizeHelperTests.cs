using Microsoft.Win32;
using PelsaNex.Client.Services;
using Xunit;

namespace PelsaNex.Tests;

/// <summary>The rules of the optimization page's registry and power plan helpers that need no Windows.</summary>
public class OptimizeHelperTests
{
    [Theory]
    [InlineData(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\X", "HKEY_LOCAL_MACHINE", @"SOFTWARE\Policies\X")]
    [InlineData(@"HKCU\Control Panel\Mouse\", "HKCU", @"Control Panel\Mouse")]
    [InlineData(@"\HKLM/SYSTEM/CurrentControlSet", "HKLM", @"SYSTEM\CurrentControlSet")]
    [InlineData("HKCU", "HKCU", "")]
    public void RegistryPathSplitsIntoRootAndSubPath(string path, string root, string sub)
    {
        Assert.Equal((root, sub), RegistryHelper.SplitRootPath(path));
    }

    [Theory]
    [InlineData("38", true, 38u)]
    [InlineData(" 0x26 ", true, 0x26u)]
    [InlineData("4294967295", true, uint.MaxValue)]
    [InlineData("-1", true, uint.MaxValue)]
    [InlineData("0xZZ", false, 0u)]
    [InlineData("4294967296", false, 0u)]
    [InlineData("", false, 0u)]
    public void DwordTextIsDecimalOrHex(string text, bool ok, uint value)
    {
        Assert.Equal(ok, RegistryHelper.TryParseDword(text, out var parsed));
        Assert.Equal(value, parsed);
    }

    [Fact]
    public void ValuesReadBackAsTheTextTheyWereWrittenFrom()
    {
        Assert.Equal("4294967295", RegistryHelper.FormatValue(-1, RegistryValueKind.DWord));
        Assert.Equal("18446744073709551615", RegistryHelper.FormatValue(-1L, RegistryValueKind.QWord));
        Assert.Equal("0A0B", RegistryHelper.FormatValue(new byte[] { 10, 11 }, RegistryValueKind.Binary));
        Assert.Equal("a\nb", RegistryHelper.FormatValue(new[] { "a", "b" }, RegistryValueKind.MultiString));
    }

    [Fact]
    public void PowerPlanGuidIsTakenFromPowercfgOutput()
    {
        const string output = "Power Scheme GUID: 381B4222-F694-41F0-9685-FF5BB260DF2E  (Balanced) *";
        Assert.Equal("381b4222-f694-41f0-9685-ff5bb260df2e", PowerPlanHelper.FindGuid(output));
        Assert.Null(PowerPlanHelper.FindGuid("The specified file was not found."));
    }
}
