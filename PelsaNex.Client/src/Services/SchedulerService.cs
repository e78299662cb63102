/*
 * The process names that core scheduling keeps bound, each with its core mask, and the page's
 * scheduling mode, saved as JSON under roaming AppData so that a restart binds the same processes
 * again. AddProcess, RemoveProcess and ClearAll save at once; a caller that changes ProcessMasks
 * or CurrentMode directly calls Save. RestoreAll gives every running instance of a bound name all
 * cores and normal priority back, and leaves the list itself to ClearAll.
 */
using System.IO;
using System.Text.Json;

namespace PelsaNex.Client.Services;

public static class SchedulerService
{
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppConstants.AppDataFolder, "scheduler.json");

    /// <summary>进程名（不含 .exe）→ 核心掩码，名称不区分大小写</summary>
    public static Dictionary<string, ulong> ProcessMasks { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>已绑定（含等待启动）的进程名</summary>
    public static IReadOnlyCollection<string> BoundProcessNames => ProcessMasks.Keys;

    /// <summary>核心调度页的模式（页面 SchedulerMode 的数值，默认 4 = 自动）</summary>
    public static int CurrentMode { get; set; } = 4;

    static SchedulerService() => Load();

    public static void AddProcess(string processName, ulong mask)
    {
        ProcessMasks[processName] = mask;
        Save();
    }

    public static void RemoveProcess(string processName)
    {
        if (ProcessMasks.Remove(processName))
            Save();
    }

    public static void ClearAll()
    {
        ProcessMasks.Clear();
        Save();
    }

    /// <summary>将所有已绑定名称的运行中进程恢复为全部核心、正常优先级，返回恢复的进程数。</summary>
    public static int RestoreAll()
    {
        using var binder = new ProcessBindingService();
        int restored = 0;
        foreach (var name in ProcessMasks.Keys.ToList())
            restored += binder.UnbindProcessesByNameAsync(name).GetAwaiter().GetResult().Count(r => r.IsTerminalSuccess);
        return restored;
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new SavedState { Mode = CurrentMode, Processes = ProcessMasks }));
        }
        catch { }
    }

    /// <summary>读取保存的名单与模式；文件不存在或无法解析时保持当前值。</summary>
    internal static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var state = JsonSerializer.Deserialize<SavedState>(File.ReadAllText(FilePath));
            if (state == null) return;
            CurrentMode = state.Mode;
            ProcessMasks = new Dictionary<string, ulong>(state.Processes ?? new(), StringComparer.OrdinalIgnoreCase);
        }
        catch { }
    }

    private sealed class SavedState
    {
        public int Mode { get; set; }
        public Dictionary<string, ulong>? Processes { get; set; }
    }
}
