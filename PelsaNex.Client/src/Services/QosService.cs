/*
 * Turns the per-user Psched policy value NonBestEffortLimit on and off and reports its state;
 * IsActive treats it as on only when it is the integer 46.
 */
using Microsoft.Win32;

namespace PelsaNex.Client.Services;

public static class QosService
{
    private const string PschedPath = @"Software\Policies\Microsoft\Windows\Psched";

    public static bool IsActive()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PschedPath);
            object? val = key?.GetValue("NonBestEffortLimit");
            return val is int v && v == 46;
        }
        catch { return false; }
    }

    public static bool Apply()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(PschedPath);
            key.SetValue("NonBestEffortLimit", 46, RegistryValueKind.DWord);
            return IsActive();
        }
        catch { return false; }
    }

    public static bool Restore()
    {
        try
        {
            // Deletes the whole Psched key, not just the value, and a missing key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(PschedPath, false);
            return !IsActive();
        }
        catch { return false; }
    }
}
