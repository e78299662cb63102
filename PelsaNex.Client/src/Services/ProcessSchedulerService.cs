/*
 * Changes process affinity and priority through Win32 calls and remembers each process's state
 * from before its first change, so Restore and RestoreAll can put it back. Apply records that
 * state once per pid under _lock and then sets the mask, plus the priority if one is given.
 * BindByName and the watchdog both go through Apply. StartWatchdog runs a loop every two seconds
 * that binds new game instances, restores them once none are running, and moves other non-critical
 * processes to a background mask. All of this bookkeeping is static and shared.
 */
using System.Diagnostics;

namespace PelsaNex.Client.Services;

/// <summary>
/// PriorityClass holds an index from 0 to 5 produced by MapPriority, not a Win32 value.
/// PriorityModified tells Restore whether to write the priority back.
/// </summary>
public sealed class ProcessOriginalState
{
    public int Pid { get; set; }
    public ulong AffinityMask { get; set; }
    public int PriorityClass { get; set; }
    public bool PriorityModified { get; set; }
}

public static class ProcessSchedulerService
{
    /// <summary>
    /// Pid to the state captured on its first Apply; Restore removes the entry whether or not
    /// restoring worked.
    /// </summary>
    private static readonly Dictionary<int, ProcessOriginalState> _originalStates = new();
    /// <summary>
    /// Pids whose affinity Apply set successfully; BoundCount and IsBound read it.
    /// </summary>
    private static readonly HashSet<int> _boundPids = new();
    private static readonly object _lock = new();

    // --- Win32 P/Invoke ---
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint h);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessAffinityMask(nint h, nuint mask);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessAffinityMask(nint h, out nuint processMask, out nuint systemMask);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetPriorityClass(nint h, int priorityClass);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern int GetPriorityClass(nint h);

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint PROCESS_SET_INFORMATION = 0x0200;
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;

    private const int PRIORITY_IDLE = 0x00000040;
    private const int PRIORITY_BELOW_NORMAL = 0x00004000;
    private const int PRIORITY_NORMAL = 0x00000020;
    private const int PRIORITY_ABOVE_NORMAL = 0x00008000;
    private const int PRIORITY_HIGH = 0x00000080;
    private const int PRIORITY_REALTIME = 0x00000100;

    // --- 查询 ---
    public static ProcessOriginalState? QueryState(int pid)
    {
        // Returns null if the process can't be opened or its mask can't be read. A failed
        // GetPriorityClass returns 0, which MapPriority turns into 2 (Normal). Nothing is
        // recorded.
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_QUERY_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            if (!GetProcessAffinityMask(h, out var processMask, out _))
                return null;
            int prio = GetPriorityClass(h);
            return new ProcessOriginalState
            {
                Pid = pid,
                AffinityMask = processMask,
                PriorityClass = MapPriority(prio)
            };
        }
        finally { CloseHandle(h); }
    }

    public static bool WatchdogActive => _watchdogActive;
    public static string WatchdogGame => _watchdogGame;
    public static int BoundCount { get { lock (_lock) return _boundPids.Count; } }

    public static bool IsBound(int pid) { lock (_lock) return _boundPids.Contains(pid); }

    // --- 单进程绑核 ---
    public static bool Apply(int pid, ulong mask, ProcessPriorityClass? priority = null)
    {
        // A zero mask names no processor and is refused before a handle is opened.
        if (mask == 0) return false;
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_SET_INFORMATION | PROCESS_QUERY_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return false;
        try
        {
            lock (_lock)
            {
                // Only the first Apply for a pid records state, so after several Apply calls
                // Restore still goes back to the values from before the first one.
                if (!_originalStates.ContainsKey(pid))
                {
                    // This fallback mask, all processors, is kept if GetProcessAffinityMask fails.
                    ulong orig = CoreSchedulingUtils.FullCoreMask;
                    int origPrio = PRIORITY_NORMAL;
                    try
                    {
                        if (GetProcessAffinityMask(h, out var pm, out _))
                            orig = pm;
                        origPrio = GetPriorityClass(h);
                    }
                    catch { }
                    _originalStates[pid] = new ProcessOriginalState
                    {
                        Pid = pid,
                        AffinityMask = orig,
                        PriorityClass = MapPriority(origPrio)
                    };
                }
            }

            // On failure the original state stays recorded, but the pid is not added to
            // _boundPids.
            if (!SetProcessAffinityMask(h, (nuint)mask)) return false;

            int? prioWin32 = null;
            // Priority is changed only when one is passed. Background moves pass none, so Restore
            // leaves those processes' priority alone.
            if (priority.HasValue)
            {
                prioWin32 = MapPriorityClass(priority.Value);
                if (!SetPriorityClass(h, prioWin32.Value)) return false;
                // Set only after SetPriorityClass succeeds; this flag is what makes Restore write
                // the saved priority back.
                lock (_lock)
                {
                    if (_originalStates.TryGetValue(pid, out var os))
                        os.PriorityModified = true;
                }
            }

            lock (_lock) { _boundPids.Add(pid); }
            return true;
        }
        finally { CloseHandle(h); }
    }

    // --- 恢复单进程 ---
    public static bool Restore(int pid)
    {
        ProcessOriginalState? orig;
        lock (_lock)
        {
            if (!_originalStates.TryGetValue(pid, out orig))
                return false;
        }

        var h = OpenProcess(PROCESS_SET_INFORMATION, false, pid);
        // If the process can no longer be opened, for example because it exited, its records are
        // dropped and false is returned.
        if (h == IntPtr.Zero)
        {
            lock (_lock) { _originalStates.Remove(pid); _boundPids.Remove(pid); }
            return false;
        }

        try
        {
            // Priority is written back only if Apply changed it and the affinity step worked.
            // Records are removed even on failure, so a failed restore is not retried.
            bool ok = SetProcessAffinityMask(h, (nuint)orig.AffinityMask);
            if (ok && orig.PriorityModified)
                ok = SetPriorityClass(h, UnmapPriority(orig.PriorityClass));
            lock (_lock) { _originalStates.Remove(pid); _boundPids.Remove(pid); }
            return ok;
        }
        finally { CloseHandle(h); }
    }

    // --- 恢复全部 ---
    public static int RestoreAll()
    {
        List<int> pids;
        // The pids are copied under the lock because Restore removes entries from the same
        // dictionary.
        lock (_lock) { pids = _originalStates.Keys.ToList(); }
        int count = 0;
        foreach (var pid in pids)
            if (Restore(pid)) count++;
        // Also clears pids whose Restore failed, so the returned count can be smaller than the
        // number that were tracked.
        lock (_lock) { _originalStates.Clear(); _boundPids.Clear(); }
        return count;
    }

    // --- 按进程名绑核 ---
    public static (int success, int failed) BindByName(
        string exeName, ulong mask, ProcessPriorityClass? priority = null)
    {
        // Trims the name and drops a trailing .exe in any case, since ProcessName has no
        // extension; for example " Game.EXE " becomes "Game". An empty name binds nothing.
        var name = exeName.Trim();
        if (string.IsNullOrEmpty(name)) return (0, 0);
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        int success = 0, failed = 0;
        var procs = System.Diagnostics.Process.GetProcesses();
        foreach (var p in procs)
        {
            string pn;
            try
            {
                pn = p.ProcessName;
            }
            catch { continue; }
            if (string.Equals(pn, name, StringComparison.OrdinalIgnoreCase))
            {
                // A matching name that is in _criticalProcesses counts as failed and the process
                // is left untouched.
                if (_criticalProcesses.Contains(pn))
                {
                    failed++;
                    continue;
                }
                if (Apply(p.Id, mask, priority))
                    success++;
                else
                    failed++;
            }
        }
        return (success, failed);
    }

    // === 后台自动绑核 ===

    private static CancellationTokenSource? _watchdogCts;
    private static Task? _watchdogTask;
    private static string _watchdogGame = string.Empty;
    /// <summary>
    /// Read by the loop on every pass; a zero background mask turns background moving off.
    /// </summary>
    private static ulong _watchdogGameMask, _watchdogBgMask;
    private static int _watchdogPriority = PRIORITY_HIGH;
    private static ProcessPriorityClass? _watchdogPrio;
    private static bool _watchdogActive;

    /// <summary>
    /// Names the watchdog never moves and BindByName refuses to bind; compared case-insensitively
    /// with ProcessName.
    /// </summary>
    private static readonly HashSet<string> _criticalProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System Idle Process", "System", "svchost", "lsass", "csrss", "smss",
        "winlogon", "wininit", "services", "fontdrvhost", "spoolsv", "sihost",
        "taskhostw", "dwm", "explorer", "SearchIndexer", "WmiPrvSE",
        "ApplicationFrameHost", "SystemSettings", "RuntimeBroker", "StartMenuExperienceHost",
        "playerspawn", "gtalauncher", "voiceintegration", "conhost",
    };

    public static void StartWatchdog(string gameExeName, ulong gameMask, ulong backgroundMask,
        ProcessPriorityClass? priority = null)
    {
        // Cancels any previous loop before starting a new one; an empty name returns after that
        // stop.
        StopWatchdog();

        var name = gameExeName.Trim();
        if (string.IsNullOrEmpty(name)) return;
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];

        _watchdogGame = name;
        _watchdogGameMask = gameMask;
        _watchdogBgMask = backgroundMask;
        _watchdogPriority = priority.HasValue ? MapPriorityClass(priority.Value) : PRIORITY_HIGH;
        _watchdogPrio = priority ?? ProcessPriorityClass.High;
        _watchdogActive = true;

        _watchdogCts = new CancellationTokenSource();
        var token = _watchdogCts.Token;
        _watchdogTask = Task.Run(() => WatchdogLoop(name, token));
    }

    public static void StopWatchdog()
    {
        // Only cancels the loop; processes it bound keep their settings until Restore or
        // RestoreAll runs.
        _watchdogActive = false;
        _watchdogGame = string.Empty;
        if (_watchdogCts != null)
        {
            try { _watchdogCts.Cancel(); } catch { }
            _watchdogCts.Dispose();
            _watchdogCts = null;
        }
        _watchdogTask = null;
    }

    private static async Task WatchdogLoop(string game, CancellationToken token)
    {
        // Local to this loop. Pids here are not bound again and are left out of background moves.
        var boundPids = new HashSet<int>();

        try
        {
            while (!token.IsCancellationRequested)
            {
                var gameProcs = FindByName(game);
                if (gameProcs.Count > 0)
                {
                    foreach (var pid in gameProcs)
                    {
                        if (token.IsCancellationRequested) break;
                        // The pid is recorded whether Apply succeeds or not, so each game instance
                        // is tried once while it keeps running.
                        if (!boundPids.Contains(pid))
                        {
                            if (Apply(pid, _watchdogGameMask, _watchdogPrio))
                                boundPids.Add(pid);
                            else
                                boundPids.Add(pid);
                        }
                    }
                }
                else
                {
                    // Once no game instance is found, every tracked pid is restored and forgotten,
                    // so a restarted game is bound afresh.
                    foreach (var pid in boundPids) Restore(pid);
                    boundPids.Clear();
                }

                // Runs on every pass whether or not the game is running; for example, mask 0x3
                // moves other processes to cores 0 and 1.
                if (_watchdogBgMask != 0)
                    MoveBackground(_watchdogBgMask, boundPids, token);

                // Cancelling the token ends the delay with OperationCanceledException, which the
                // catch absorbs; any other exception also ends the loop quietly.
                await Task.Delay(2000, token);
            }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>
    /// Calls Apply without a priority, so each moved process has its original state recorded and
    /// only its affinity changed, which RestoreAll can undo.
    /// </summary>
    private static void MoveBackground(ulong bgMask, HashSet<int> excludePids, CancellationToken token)
    {
        var procs = System.Diagnostics.Process.GetProcesses();
        foreach (var p in procs)
        {
            if (token.IsCancellationRequested) return;
            int pid;
            string pn;
            try
            {
                pid = p.Id;
                pn = p.ProcessName;
            }
            catch { continue; }

            if (excludePids.Contains(pid) || pid == Environment.ProcessId) continue;
            if (_criticalProcesses.Contains(pn)) continue;

            try
            {
                // Reopens the process by pid to read its mask and writes only where the mask
                // differs; processes that exited or can't be read throw and are skipped.
                using var proc = System.Diagnostics.Process.GetProcessById(pid);
                if (proc.ProcessorAffinity != (IntPtr)(long)bgMask)
                    Apply(pid, bgMask);
            }
            catch { }
        }
    }

    /// <summary>
    /// Exact case-insensitive match on ProcessName, so the name must already have no .exe suffix.
    /// </summary>
    private static List<int> FindByName(string processName)
    {
        var procs = System.Diagnostics.Process.GetProcesses();
        var result = new List<int>();
        foreach (var p in procs)
        {
            string pn;
            try
            {
                pn = p.ProcessName;
            }
            catch { continue; }
            if (string.Equals(pn, processName, StringComparison.OrdinalIgnoreCase))
                result.Add(p.Id);
        }
        return result;
    }

    /// <summary>
    /// Removes ".exe" anywhere in the trimmed name before the lookup, so "dwm.exe" matches "dwm".
    /// </summary>
    public static bool IsCritical(string processName)
        => _criticalProcesses.Contains(processName.Trim().Replace(".exe", "", StringComparison.OrdinalIgnoreCase));

    private static int MapPriorityClass(ProcessPriorityClass pc) => pc switch
    {
        ProcessPriorityClass.Idle => PRIORITY_IDLE,
        ProcessPriorityClass.BelowNormal => PRIORITY_BELOW_NORMAL,
        ProcessPriorityClass.AboveNormal => PRIORITY_ABOVE_NORMAL,
        ProcessPriorityClass.High => PRIORITY_HIGH,
        ProcessPriorityClass.RealTime => PRIORITY_REALTIME,
        _ => PRIORITY_NORMAL,
    };

    /// <summary>
    /// Index from Idle = 0 to RealTime = 5; any unknown value, including the 0 from a failed
    /// GetPriorityClass, becomes 2 (Normal).
    /// </summary>
    private static int MapPriority(int win32Prio) => win32Prio switch
    {
        PRIORITY_IDLE => 0,
        PRIORITY_BELOW_NORMAL => 1,
        PRIORITY_NORMAL => 2,
        PRIORITY_ABOVE_NORMAL => 3,
        PRIORITY_HIGH => 4,
        PRIORITY_REALTIME => 5,
        _ => 2,
    };

    /// <summary>
    /// Inverse of MapPriority, used by Restore; an out-of-range index gives the normal class.
    /// </summary>
    private static int UnmapPriority(int priority) => priority switch
    {
        0 => PRIORITY_IDLE,
        1 => PRIORITY_BELOW_NORMAL,
        2 => PRIORITY_NORMAL,
        3 => PRIORITY_ABOVE_NORMAL,
        4 => PRIORITY_HIGH,
        5 => PRIORITY_REALTIME,
        _ => PRIORITY_NORMAL,
    };
}
