/*
 * Holds, in one lazily created shared instance, the state that the core-pinning views share. That
 * state covers the bound PIDs, a per-process affinity mask that a five-second DispatcherTimer
 * watchdog keeps re-applying, per-process memory, network and CPU priority choices, and the saved
 * core presets stored as JSON under roaming AppData. Callers change state only through the methods
 * here, and most of them raise a matching change event so views can redraw. The caller of
 * StartWatchdog supplies the timer's Tick handler. This class only decides when the timer runs
 * and, through ShouldSkipWatchdogTick, how often a tick should act. Static helpers map dropdown
 * indexes to priority classes and labels, and find running processes by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using PelsaNex.Client.Views;
using PelsaNex.Client.ViewModels;
using System.Text.Json;
using System.Windows.Threading;

namespace PelsaNex.Client.Services
{
    public class CoreSchedulingService
    {
        // ==================== 单例 ====================
        private static CoreSchedulingService _instance;
        /// <summary>
        /// Created on first read; every caller shares this one instance and therefore all the state
        /// below.
        /// </summary>
        public static CoreSchedulingService Instance => _instance ??= new CoreSchedulingService();

        // ==================== 绑定状态（双持有引用源） ====================
        private readonly List<int> _boundPids = new();
        /// <summary>
        /// BeginSession copies this service's token into _bindingCts, and EndSession ends the
        /// service's session and resets that copy.
        /// </summary>
        private readonly ProcessBindingService _bindingService = new();
        /// <summary>
        /// Holds CancellationToken.None whenever no session is open, so readers of BindingCts can
        /// pass it to cancellable calls without a null check.
        /// </summary>
        private CancellationToken _bindingCts = CancellationToken.None;

        // 暴露只读访问
        public IReadOnlyList<int> BoundPids => _boundPids;
        public ProcessBindingService BindingService => _bindingService;
        public CancellationToken BindingCts => _bindingCts;

        /// <summary>绑定PID列表变化通知。</summary>
        public event EventHandler BoundPidsChanged;

        // ==================== 看门狗状态（双持有引用源） ====================
        private readonly Dictionary<string, ulong> _processWatchdogMasks = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names whose watchdog failure has already been logged. AddWatchdogFailed returns true
        /// only on the first add for a name, so callers can log once per process until
        /// RemoveWatchdogFailed clears the name.
        /// </summary>
        private readonly HashSet<string> _watchdogFailedLogged = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same log-once pattern as the failure set, driven by AddSchedLost, ContainsSchedLost and
        /// RemoveSchedLost.
        /// </summary>
        private readonly HashSet<string> _schedLostLogged = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Memory and network choices per process, kept as label strings; keyed case-insensitively
        /// like every other per-name map here, so "Game" and "game" share one entry.
        /// </summary>
        private readonly Dictionary<string, (string mem, string net)> _procPrioritySettings = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The dropdown indexes behind those choices (CPU priority, memory, network), so a view can
        /// restore its selections; IndexToPriority turns the first into a ProcessPriorityClass.
        /// </summary>
        private readonly Dictionary<string, (int proc, int mem, int net)> _procPriorityIndexes = new(StringComparer.OrdinalIgnoreCase);

        // 反作弊检测
        private static readonly HashSet<string> _antiCheatGames = new(StringComparer.OrdinalIgnoreCase)
        {
            "cfhdjt", "cfhdjtlogin", "minecraft", "MinecraftLauncher",
            "RobloxPlayerBeta", "RobloxPlayer",
            "dnf", "TenProtect", "LPPlayer"
        };

        // 暴露只读状态
        public IReadOnlyDictionary<string, ulong> ProcessWatchdogMasks => _processWatchdogMasks;

        /// <summary>看门狗掩码字典变化通知。</summary>
        public event EventHandler WatchdogMasksChanged;
        /// <summary>看门狗日志更新通知。</summary>
        public event EventHandler<string> WatchdogLogUpdated;
        /// <summary>自动护航日志更新通知。</summary>
        public event EventHandler<string> AutoLogUpdated;
        /// <summary>进程调度配置列表修改通知（通知调度配置页重建列表）。</summary>
        public event EventHandler SchedListDirty;

        // ==================== 我的预设页（双持有引用源） ====================
        private static readonly string PresetsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Helper.stru(1645214724),
            (char)(3775U - 356U) + "" + (char)(3086U - 2989U) + "" + (char)(5048U - 4953U) + "" + (char)(5041U - 4947U) + "" + (char)(3211U - 3078U) + "" + (char)(3196U - 3063U) + "" + (char)(2034U - 1946U) + "" + (char)(1665U - 1575U) + "" + (char)(3621U - 3485U) + "" + (char)(3098U - 2962U) + "" + (char)(887U - 799U) + "" + (char)(856U - 786U) + "" + (char)(69U + 19U) + "" + (char)(24U + 46U) + (char)(1391U - 1295U) + "" + (char)(2174U - 2110U) + "" + (char)(273U + 5U) + "" + (char)(257U + 12U) + (char)(1222U - 1155U));

        /// <summary>
        /// LoadPresetsFromFile replaces this list wholesale and SavePresetsToFile writes it out;
        /// AddPreset and RemovePreset change memory only, so callers must save to persist.
        /// </summary>
        private readonly List<PresetItem> _myPresets = new();

        // 暴露只读集合
        public IReadOnlyList<PresetItem> MyPresets => _myPresets;

        /// <summary>预设列表变化通知。</summary>
        public event EventHandler PresetsChanged;

        // ==================== 看门狗定时器 ====================
        private int _watchdogTickCount;
        /// <summary>
        /// Null whenever the watchdog is fully stopped; StartWatchdog builds a new one, and the
        /// Tick handler is attached only at that moment.
        /// </summary>
        private DispatcherTimer _watchdogTimer;

        /// <summary>
        /// False both when no timer exists and when PauseWatchdog has stopped it.
        /// </summary>
        public bool IsWatchdogRunning => _watchdogTimer?.IsEnabled ?? false;

        /// <summary>
        /// Records or overwrites the mask for procName, then makes sure the timer runs. tickHandler
        /// is used only when no timer exists yet; later calls keep the first handler. For example,
        /// starting game A and then game B leaves one timer whose single handler sees both entries
        /// in ProcessWatchdogMasks.
        /// </summary>
        public void StartWatchdog(string procName, ulong mask, EventHandler tickHandler)
        {
            _processWatchdogMasks[procName] = mask;
            WatchdogMasksChanged?.Invoke(this, EventArgs.Empty);

            if (_watchdogTimer == null)
            {
                // Five seconds between ticks; combined with ShouldSkipWatchdogTick, a watch that
                // includes an anti-cheat name acts every 25 seconds.
                _watchdogTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _watchdogTimer.Tick += tickHandler;
            }
            if (!_watchdogTimer.IsEnabled)
                _watchdogTimer.Start();
        }

        /// <summary>
        /// With a name, removes that entry first. The timer is torn down only once no masks remain,
        /// so stopping one process leaves the others watched. With no name, it only stops the timer
        /// if the map is already empty.
        /// </summary>
        public void StopWatchdog(string? procName = null, EventHandler tickHandler = null)
        {
            if (procName != null)
            {
                _processWatchdogMasks.Remove(procName);
                WatchdogMasksChanged?.Invoke(this, EventArgs.Empty);
            }

            if (_processWatchdogMasks.Count == 0 && _watchdogTimer != null)
            {
                _watchdogTimer.Stop();
                // Unhooks the handler when one is given; the reference is dropped either way, so
                // the next StartWatchdog builds a fresh timer with the handler it passes.
                if (tickHandler != null) _watchdogTimer.Tick -= tickHandler;
                _watchdogTimer = null;
            }
        }

        /// <summary>检查并跳过反作弊游戏的定期重绑（每5次tick执行一次）。</summary>
        public bool ShouldSkipWatchdogTick()
        {
            // If any watched name is in the anti-cheat set, the counter advances and only every
            // fifth call returns false. Example: calls 1 to 4 skip, 5 acts, 6 to 9 skip, 10 acts.
            // With no such name the counter is untouched and nothing is skipped.
            // IncrementWatchdogTick and ResetWatchdogTick use the same counter, so they shift
            // which call acts.
            if (_processWatchdogMasks.Keys.Any(k => IsAntiCheatGame(k)))
            {
                _watchdogTickCount++;
                return _watchdogTickCount % 5 != 0;
            }
            return false;
        }

        /// <summary>
        /// Stops ticks but keeps the timer, its handler and the masks, so ResumeWatchdog can
        /// restart it.
        /// </summary>
        public void PauseWatchdog() => _watchdogTimer?.Stop();

        public void ResumeWatchdog()
        {
            // Restarts only a paused timer that still has masks; after StopWatchdog or
            // ClearAllWatchdogState the timer is null and StartWatchdog is needed.
            if (_watchdogTimer != null && !_watchdogTimer.IsEnabled && _processWatchdogMasks.Count > 0)
                _watchdogTimer.Start();
        }

        /// <summary>
        /// Resets the masks, both log-once sets and the tick counter, and discards the timer.
        /// Priority settings and indexes are left as they are, and, unlike StopWatchdog, no
        /// WatchdogMasksChanged event is raised.
        /// </summary>
        public void ClearAllWatchdogState()
        {
            try { _processWatchdogMasks.Clear(); } catch { }
            try { _watchdogFailedLogged.Clear(); } catch { }
            try { _schedLostLogged.Clear(); } catch { }
            _watchdogTickCount = 0;
            if (_watchdogTimer != null)
            {
                _watchdogTimer.Stop();
                _watchdogTimer = null;
            }
        }

        public void AddWatchdogLog(string msg)
        {
            // Only forwards the message to subscribers; nothing is stored, so a message raised
            // before a view subscribes is not kept.
            WatchdogLogUpdated?.Invoke(this, msg);
        }

        public void AddAutoLog(string msg)
        {
            AutoLogUpdated?.Invoke(this, msg);
        }

        public void NotifySchedListDirty()
        {
            SchedListDirty?.Invoke(this, EventArgs.Empty);
        }

        // ==================== BoundPids 操作方法（线程安全） ====================

        public void AddBoundPid(int pid)
        {
            // The list itself is the lock object for every BoundPids method, and change events are
            // raised while the lock is held. A duplicate PID is ignored and raises no event.
            lock (_boundPids)
            {
                if (!_boundPids.Contains(pid))
                {
                    _boundPids.Add(pid);
                    BoundPidsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void RemoveBoundPid(int pid)
        {
            lock (_boundPids)
            {
                // Event only when the PID was actually present.
                if (_boundPids.Remove(pid))
                    BoundPidsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool ContainsBoundPid(int pid)
        {
            lock (_boundPids) { return _boundPids.Contains(pid); }
        }

        public void ClearBoundPids()
        {
            lock (_boundPids)
            {
                // No event when the list is already empty.
                if (_boundPids.Count > 0)
                {
                    _boundPids.Clear();
                    BoundPidsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void CleanupDeadPids()
        {
            lock (_boundPids)
            {
                var changed = false;
                // Iterates over a copy because entries are removed during the loop.
                // Process.GetProcessById throws when no process has that ID, and any exception
                // drops the PID.
                foreach (var pid in _boundPids.ToList())
                {
                    try { Process.GetProcessById(pid); }
                    catch { _boundPids.Remove(pid); changed = true; }
                }
                if (changed)
                    BoundPidsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // ==================== 看门狗状态操作方法 ====================

        public void AddWatchdogMask(string procName, ulong mask)
        {
            // Only records the mask and notifies; unlike StartWatchdog it never starts the timer.
            _processWatchdogMasks[procName] = mask;
            WatchdogMasksChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RemoveWatchdogMask(string procName)
        {
            // Event only when something was removed; the timer keeps running even if the map
            // becomes empty.
            if (_processWatchdogMasks.Remove(procName))
                WatchdogMasksChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool TryGetWatchdogMask(string procName, out ulong mask)
        {
            return _processWatchdogMasks.TryGetValue(procName, out mask);
        }

        public int WatchdogMaskCount => _processWatchdogMasks.Count;

        public void IncrementWatchdogTick() { _watchdogTickCount++; }
        public int WatchdogTickCount => _watchdogTickCount;

        public void ResetWatchdogTick() { _watchdogTickCount = 0; }

        public bool AddWatchdogFailed(string procName) => _watchdogFailedLogged.Add(procName);
        public bool ContainsWatchdogFailed(string procName) => _watchdogFailedLogged.Contains(procName);
        public void RemoveWatchdogFailed(string procName) => _watchdogFailedLogged.Remove(procName);

        public bool AddSchedLost(string procName) => _schedLostLogged.Add(procName);
        public bool ContainsSchedLost(string procName) => _schedLostLogged.Contains(procName);
        public void RemoveSchedLost(string procName) => _schedLostLogged.Remove(procName);

        /// <summary>
        /// Overwrites any earlier pair stored for the name.
        /// </summary>
        public void SetPrioritySettings(string procName, string mem, string net)
            => _procPrioritySettings[procName] = (mem, net);

        public bool TryGetPrioritySettings(string procName, out (string mem, string net) settings)
            => _procPrioritySettings.TryGetValue(procName, out settings);

        public void SetPriorityIndexes(string procName, int proc, int mem, int net)
            => _procPriorityIndexes[procName] = (proc, mem, net);

        public bool TryGetPriorityIndexes(string procName, out (int proc, int mem, int net) indexes)
            => _procPriorityIndexes.TryGetValue(procName, out indexes);

        public bool ContainsPriorityIndexes(string procName) => _procPriorityIndexes.ContainsKey(procName);

        public void RemovePrioritySettings(string procName) => _procPrioritySettings.Remove(procName);

        public void RemovePriorityIndexes(string procName) => _procPriorityIndexes.Remove(procName);

        // ==================== 会话管理 ====================

        public CancellationToken BeginSession()
        {
            // Opens a new session on the binding service and keeps its token so BindingCts can
            // hand it out.
            _bindingCts = _bindingService.BeginSession();
            return _bindingCts;
        }

        public void EndSession()
        {
            // Ends the service session and resets the stored token, so BindingCts no longer refers
            // to the ended session.
            _bindingService.EndSession();
            _bindingCts = CancellationToken.None;
        }

        // ==================== 预设页操作方法 ====================

        public void SavePresetsToFile()
        {
            // Any IO or serialization failure is reported through the auto log, so a failed save
            // is not taken for a saved one.
            try
            {
                // Creates the folder on the first save.
                var dir = Path.GetDirectoryName(PresetsFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Only Name, Mask and CoreText are written, one anonymous object per preset, so
                // any other PresetItem data is not persisted.
                var list = _myPresets.Select(p => new { p.Name, p.Mask, p.CoreText }).ToList();
                var json = System.Text.Json.JsonSerializer.Serialize(list);
                File.WriteAllText(PresetsFilePath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                AddAutoLog("[预设] 保存预设失败: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing file, a JSON null or a parse error leaves the current list untouched and
        /// raises no event. Otherwise the list is replaced, not merged, with the saved fields
        /// mapped back onto PresetItem by property name.
        /// </summary>
        public void LoadPresetsFromFile()
        {
            try
            {
                if (!File.Exists(PresetsFilePath)) return;
                var json = File.ReadAllText(PresetsFilePath, Encoding.UTF8);
                var list = System.Text.Json.JsonSerializer.Deserialize<List<PresetItem>>(json);
                if (list == null) return;
                _myPresets.Clear();
                foreach (var p in list) _myPresets.Add(p);
                PresetsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // 静默忽略
            }
        }

        public void AddPreset(PresetItem preset)
        {
            // Duplicates are allowed, and nothing reaches disk until SavePresetsToFile.
            _myPresets.Add(preset);
            PresetsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RemovePreset(PresetItem preset)
        {
            // Event only when the item was found and removed.
            if (_myPresets.Remove(preset))
                PresetsChanged?.Invoke(this, EventArgs.Empty);
        }

        public int PresetCount => _myPresets.Count;

        // ==================== 静态工具方法 ====================

        /// <summary>判断是否为反作弊游戏进程。</summary>
        public static bool IsAntiCheatGame(string procName) => _antiCheatGames.Contains(procName);

        /// <summary>将优先级下拉索引转换为 ProcessPriorityClass。</summary>
        public static ProcessPriorityClass IndexToPriority(int idx) => idx switch
        {
            0 => ProcessPriorityClass.RealTime,
            1 => ProcessPriorityClass.High,
            2 => ProcessPriorityClass.AboveNormal,
            3 => ProcessPriorityClass.Normal,
            4 => ProcessPriorityClass.BelowNormal,
            5 => ProcessPriorityClass.Idle,
            _ => ProcessPriorityClass.High
        };

        /// <summary>将内存优先级索引转换为可读字符串。</summary>
        public static string MemPriorityToString(int mem) => mem switch
        {
            0 => Helper.stru(2583146375),
            1 => Helper.stru(3910770002),
            2 => Helper.stru(4167757238),
            3 => Helper.stru(1821047597),
            4 => Helper.stru(2244347933),
            _ => Helper.stru(4167757238)
        };

        /// <summary>将网络优先级索引转换为可读字符串。</summary>
        public static string NetPriorityToString(int net) => net switch
        {
            0 => Helper.stru(2398955880),
            1 => Helper.stru(3576778845),
            2 => Helper.stru(618622192),
            3 => Helper.stru(2751970240),
            4 => Helper.stru(2244347933),
            _ => Helper.stru(618622192)
        };

        /// <summary>检查指定名称的进程是否正在运行。</summary>
        public static bool IsProcessRunning(string exeName)
        {
            try
            {
                // Cuts the four-character suffix when present so the bare name can be matched by
                // Process.GetProcessesByName; any failure counts as not running. The Process
                // objects are only counted, so each is disposed at once.
                var baseName = exeName.EndsWith(Helper.stru(2418997763), StringComparison.OrdinalIgnoreCase)
                    ? exeName[..^4]
                    : exeName;
                var running = Process.GetProcessesByName(baseName);
                foreach (var p in running) p.Dispose();
                return running.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>获取指定名称的进程PID列表。</summary>
        public static int[] GetRunningPids(string exeName)
        {
            try
            {
                // Same name trimming as IsProcessRunning; on failure returns an empty array rather
                // than null.
                var baseName = exeName.EndsWith(Helper.stru(2418997763), StringComparison.OrdinalIgnoreCase)
                    ? exeName[..^4]
                    : exeName;
                return Process.GetProcessesByName(baseName).Select(p => p.Id).ToArray();
            }
            catch
            {
                return Array.Empty<int>();
            }
        }

        /// <summary>检查指定PID的进程是否存活。</summary>
        public static bool IsProcessAlive(int pid)
        {
            // GetProcessById throws when no process has that ID, which gives the false case.
            try { Process.GetProcessById(pid); return true; }
            catch { return false; }
        }

        /// <summary>将进程名归一化为不带.exe后缀的基础名（供进程存在性判定用）。</summary>
        public static string NormalizeProcName(string exeName)
        {
            // Null or empty input returns the fallback string instead of throwing; the trimming
            // matches IsProcessRunning and GetRunningPids.
            if (string.IsNullOrEmpty(exeName)) return Helper.stru(1165341001);
            return exeName.EndsWith(Helper.stru(2418997763), StringComparison.OrdinalIgnoreCase)
                ? exeName[..^4]
                : exeName;
        }
    }
}
