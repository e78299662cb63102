/*
 * Keeps running processes on chosen CPU cores and priorities, and shows a live usage card for each
 * logical core. The constructor subscribes to the shared scheduling service singleton's events,
 * and each handler posts its work onto the UI dispatcher, refreshing lists only once the first
 * load has set the initialized flag. On the first load the page clears leftover network priority
 * for saved process names, builds the core check boxes, starts a one-second per-core usage
 * monitor, reapplies saved masks to running processes and starts watchdogs, then fills the game
 * picker from online presets. Visibility changes pause and resume the timers and the watchdog, and
 * unloading stops and discards the timers and detaches the service handlers. Editing a scheduled
 * process binds every running instance of that name and saves its mask and priority indexes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelsaNex.Client.Services;
using PelsaNex.Client.Infrastructure;
using PelsaNex.Client.ViewModels;

namespace PelsaNex.Client.Views
{
    public partial class CoreSchedulingPage : UserControl
    {
        private string _ccdSelectedExe = "";
        private readonly ObservableCollection<SchedGameItem> _schedGames = new();
        private readonly ObservableCollection<ManualGameItem> _manualGames = new();
        private readonly ObservableCollection<ManualProcItem> _manualProcs = new();
        private readonly ObservableCollection<PresetItem> _presetRecommends = new();
        private List<GlobalGamePresetDto> _globalPresets = new();
        private readonly HashSet<string> _autoBoundProcs = new();
        private Dictionary<int, (TimeSpan total, DateTime time)> _lastProcCpuSample = new();
        /// <summary>
        /// Parallel to _coreBoxBits: the check box at index i stands for the thread bit at the same
        /// index, and GetSelectedMask relies on both lists being filled in step.
        /// </summary>
        private readonly List<CheckBox> _coreBoxes = new();
        private readonly List<int> _coreBoxBits = new();
        private readonly Dictionary<int, Border> _coreCards = new();
        /// <summary>
        /// Holds a default topology until Loaded replaces it with CpuTopologyService.Current, so
        /// masks computed before the first load use the default instance.
        /// </summary>
        private CpuTopology _topo = new CpuTopology();
        /// <summary>
        /// Overwritten from the saved mode in RestoreBoundProcesses, so the Auto default only holds
        /// until the first load.
        /// </summary>
        private SchedulerMode _currentMode = SchedulerMode.Auto;

        /// <summary>
        /// Service handlers are attached on every Loaded (AttachServiceHandlers) and detached in
        /// the Unloaded handler, because MainWindow reuses one page instance.
        /// </summary>
        public CoreSchedulingPage()
        {
            InitializeComponent();
            Loaded += CoreSchedulingPage_Loaded;
            IsVisibleChanged += CoreSchedulingPage_IsVisibleChanged;
        }

        /// <summary>Detaches first, so a repeated Loaded never attaches a handler twice.</summary>
        private void AttachServiceHandlers()
        {
            DetachServiceHandlers();
            var service = CoreSchedulingService.Instance;
            service.BoundPidsChanged += OnBoundPidsChanged;
            service.WatchdogMasksChanged += OnWatchdogMasksChanged;
            service.PresetsChanged += OnPresetsChanged;
            service.WatchdogLogUpdated += OnWatchdogLogUpdated;
            service.AutoLogUpdated += OnAutoLogUpdated;
            service.SchedListDirty += OnSchedListDirty;
        }

        // 编辑已调度进程：核心掩码 + CPU/内存/网络优先级
        private async void EditSchedItem_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the process name, and a missing or empty name ends the edit
            // silently.
            if (sender is not Button button || button.Tag is not string procName || string.IsNullOrEmpty(procName))
                return;

            try
            {
                // The starting mask comes from a running instance's affinity first, then from the
                // saved mask for the name, then from all cores; a zero result also falls back to
                // all cores so the editor never opens with no core selected.
                ulong currentMask;
                var runningProcs = Process.GetProcessesByName(procName);
                var running = runningProcs.FirstOrDefault();
                if (running != null)
                {
                    // ProcessorAffinity is an IntPtr bit mask, so it is widened through Int64 to
                    // the ulong mask form used everywhere on this page. Every instance found is
                    // disposed, also when the read throws.
                    try { currentMask = (ulong)running.ProcessorAffinity.ToInt64(); }
                    finally { foreach (var p in runningProcs) p.Dispose(); }
                }
                else
                {
                    currentMask = SchedulerService.ProcessMasks.TryGetValue(procName, out var savedMask)
                        ? savedMask
                        : _topo.AllCoreMask;
                }
                if (currentMask == 0)
                    currentMask = _topo.AllCoreMask;

                // The dialog is owned by the host window so it stays on top of it while modal, and
                // any result other than true cancels without changing anything.
                var editor = new EditProcessWindow(procName, currentMask) { Owner = Window.GetWindow(this) };
                if (editor.ShowDialog() != true)
                    return;

                ulong newMask = editor.SelectedMask;
                ProcessPriorityClass newPriority = editor.SelectedPriority;
                int newMemPriority = editor.SelectedMemPriority;
                int newNetPriority = editor.SelectedNetPriority;

                var service = CoreSchedulingService.Instance;
                // A session is begun before binding, and every bind call shares the service's
                // BindingCts.
                service.BeginSession();

                int applied = 0;
                // Every running instance with this name is bound in turn, awaiting each one, so
                // the mask and CPU priority apply to all of them rather than only the first.
                foreach (var proc in Process.GetProcessesByName(procName))
                {
                    try
                    {
                        var result = await service.BindingService.BindProcessAsync(proc, newMask, newPriority, service.BindingCts);
                        // Only a terminal success counts toward the applied total, and a PID is
                        // added only if the service does not already hold it, so repeat edits do
                        // not duplicate entries.
                        if (result.IsTerminalSuccess)
                        {
                            if (!service.ContainsBoundPid(proc.Id))
                                service.AddBoundPid(proc.Id);
                            applied++;
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Each process handle is disposed whether the bind succeeded, failed or
                        // threw.
                        proc.Dispose();
                    }
                }

                // Memory and network priorities are converted to their text form and stored for
                // the name, separately from the per-process CPU binding above.
                string memText = CoreSchedulingService.MemPriorityToString(newMemPriority);
                string netText = CoreSchedulingService.NetPriorityToString(newNetPriority);
                service.SetPrioritySettings(procName, memText, netText);

                // The mask is saved under the process name, and RestoreBoundProcesses later reads
                // that entry to rebind new instances after a restart.
                SchedulerService.ProcessMasks[procName] = newMask;
                SchedulerService.Save();

                // The watchdog mask is replaced only when a watchdog already exists for this name,
                // so an edit never starts watching a name that was not watched before.
                if (service.TryGetWatchdogMask(procName, out _))
                    service.AddWatchdogMask(procName, newMask);

                // Maps the priority class to an index from 0 for RealTime to 5 for Idle, with any
                // other value falling back to 1, the same index RestoreBoundProcesses stores
                // alongside High priority.
                int cpuIndex = newPriority switch
                {
                    ProcessPriorityClass.RealTime => 0,
                    ProcessPriorityClass.High => 1,
                    ProcessPriorityClass.AboveNormal => 2,
                    ProcessPriorityClass.Normal => 3,
                    ProcessPriorityClass.BelowNormal => 4,
                    ProcessPriorityClass.Idle => 5,
                    _ => 1
                };
                service.SetPriorityIndexes(procName, cpuIndex, newMemPriority, newNetPriority);

                // Names are compared with ".exe" removed and case ignored, so an item with ExeName
                // "Game.exe" matches procName "game".
                var item = _schedGames.FirstOrDefault(g =>
                    g.ExeName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase)
                        .Equals(procName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase));
                if (item != null)
                    item.Mask = newMask;

                // Counts the set bits of the 64-bit mask for the log line; for example 0xF0 has
                // bits 4 to 7 set, which gives 4.
                int coreCount = 0;
                for (int bit = 0; bit < 64; bit++)
                {
                    if ((newMask & (1UL << bit)) != 0)
                        coreCount++;
                }

                AddAutoLog($"✏️ 已更新 {procName}: {applied} 个进程, {coreCount} 核");
                UpdateSchedProcessList();
                UpdateSchedGameList();
            }
            catch (Exception ex)
            {
                AddAutoLog($"✏️ 更新 {procName} 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds the recommended presets: P-core and E-core entries appear only when the
        /// topology reports a non-zero mask for them, and the all-cores entry is always added.
        /// </summary>
        private void InitPresetRecommends()
        {
            _presetRecommends.Clear();
            var topo = CpuTopologyService.Current;

            if (topo.PCoreMask != 0)
                _presetRecommends.Add(new PresetItem { Name = "全部大核", Mask = topo.PCoreMask, CoreText = "P-Core" });
            if (topo.ECoreMask != 0)
                _presetRecommends.Add(new PresetItem { Name = "全部小核", Mask = topo.ECoreMask, CoreText = "E-Core" });
            _presetRecommends.Add(new PresetItem { Name = "全部核心", Mask = topo.AllCoreMask, CoreText = "All" });

            // 前 4 个大核线程
            ulong firstPCores = 0;
            int picked = 0;
            foreach (int bit in CoreMaskMapper.AllThreadBits(topo))
            {
                if (CoreMaskMapper.IsPCoreThread(topo, bit) && picked < 4)
                {
                    firstPCores |= 1UL << bit;
                    picked++;
                }
            }
            if (firstPCores != 0)
                _presetRecommends.Add(new PresetItem { Name = "前 4 大核", Mask = firstPCores, CoreText = "P x4" });

            PresetRecList.ItemsSource = _presetRecommends;
            // Saved presets are loaded from file after the built-in recommendations are in place.
            CoreSchedulingService.Instance.LoadPresetsFromFile();
        }

        /// <summary>
        /// Hiding the page stops all timers and pauses the watchdog even before initialization,
        /// while showing it resumes work only after the first load has completed.
        /// </summary>
        private void CoreSchedulingPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var service = CoreSchedulingService.Instance;
            if (!(bool)e.NewValue)
            {
                _cpuUsageTimer?.Stop();
                service.PauseWatchdog();
                _autoDetectTimer?.Stop();
                _procRefreshTimer?.Stop();
                return;
            }

            if (!_initialized)
                return;

            // A timer is restarted only if it exists and is stopped, so repeated visibility
            // changes never start it twice.
            if (_cpuUsageTimer != null && !_cpuUsageTimer.IsEnabled)
                _cpuUsageTimer.Start();
            service.ResumeWatchdog();
            if (_autoDetectTimer != null && !_autoDetectTimer.IsEnabled)
                _autoDetectTimer.Start();
            if (_procRefreshTimer != null && !_procRefreshTimer.IsEnabled)
                _procRefreshTimer.Start();

            // Dead PIDs are removed before the status and process list refresh, so the list does
            // not show processes that exited while the page was hidden.
            CleanupDeadPids();
            UpdateStatus();
            UpdateCpuStatus();
            UpdateSchedProcessList();
        }

        /// <summary>XAML 中页面的 Unloaded 事件。</summary>
        private void Host_Unloaded(object sender, RoutedEventArgs e) => CoreSchedulingPage_Unloaded(sender, e);

        /// <summary>
        /// The timers are only stopped, so the visibility and load handlers start them again when
        /// the page comes back.
        /// </summary>
        private void CoreSchedulingPage_Unloaded(object sender, RoutedEventArgs e)
        {
            _cpuUsageTimer?.Stop();
            _autoDetectTimer?.Stop();
            _procRefreshTimer?.Stop();
            // Clears the cached process icons when the page leaves the tree.
            ProcIconCache.Clear();
            DetachServiceHandlers();
        }

        private void DetachServiceHandlers()
        {
            var service = CoreSchedulingService.Instance;
            service.BoundPidsChanged -= OnBoundPidsChanged;
            service.WatchdogMasksChanged -= OnWatchdogMasksChanged;
            service.PresetsChanged -= OnPresetsChanged;
            service.WatchdogLogUpdated -= OnWatchdogLogUpdated;
            service.AutoLogUpdated -= OnAutoLogUpdated;
            service.SchedListDirty -= OnSchedListDirty;
        }

        /// <summary>
        /// Service events are posted onto the UI thread, and any that arrive before initialization
        /// are ignored.
        /// </summary>
        private void OnBoundPidsChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_initialized)
                    UpdateSchedProcessList();
            }));
        }

        private void OnWatchdogMasksChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_initialized)
                    UpdateSchedGameList();
            }));
        }

        private void OnPresetsChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => MyPresetList.ItemsSource = CoreSchedulingService.Instance.MyPresets.ToList()));
        }

        private void OnWatchdogLogUpdated(object? sender, string message) => OnAutoLogUpdated(sender, message);

        /// <summary>
        /// The timestamp is taken when the posted action runs on the UI thread, not when the
        /// service raised the event.
        /// </summary>
        private void OnAutoLogUpdated(object? sender, string msg)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string time = DateTime.Now.ToString("HH:mm:ss");

                // A fresh TextBlock is built for each panel because a WPF element can have only
                // one parent, so the same line cannot be added to both logs.
                TextBlock CreateLine() => new TextBlock
                {
                    Text = "[" + time + "] " + msg,
                    Foreground = new SolidColorBrush(Color.FromRgb(106, 106, 138)),
                    FontSize = 11,
                    FontFamily = new FontFamily("Consolas"),
                    Margin = new Thickness(0, 0, 0, 2)
                };

                AutoLogPanel.Children.Add(CreateLine());
                AutoLogScroll.ScrollToEnd();

                SharedLogPanel.Children.Add(CreateLine());
                SharedLogScroll.ScrollToEnd();
            }));
        }

        private void OnSchedListDirty(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_initialized)
                    UpdateSchedGameList();
            }));
        }

        /// <summary>
        /// The topology is refreshed on every load, but full setup runs only until _initialized is
        /// set; later loads only clean up PIDs, refresh and restart the usage timer.
        /// </summary>
        private void CoreSchedulingPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                AttachServiceHandlers();
                _topo = CpuTopologyService.Current;

                if (!_initialized)
                {
                    // 清理上次残留的网络优先级
                    try
                    {
                        // Each saved name is cleared in its own try, so one failure does not stop
                        // the remaining names from being processed.
                        var boundNames = SchedulerService.BoundProcessNames;
                        if (boundNames != null)
                        {
                            foreach (string name in boundNames)
                            {
                                try { CoreSchedulingUtils.RemoveNetworkPriority(name); }
                                catch { }
                            }
                        }
                    }
                    catch { }

                    LoadGameList();
                    BuildCoreChecks();
                    UpdateCpuStatus();
                    UpdateStatus();
                    StartCpuUsageMonitor();
                    RestoreBoundProcesses();

                    // With no E cores reported, the small-core button is disabled and dimmed.
                    if (_topo.ECoreMask == 0)
                    {
                        SmallCoreBtn.IsEnabled = false;
                        SmallCoreBtn.Opacity = 0.3;
                    }

                    // The flag is set only after the setup steps above succeed; if one throws, the
                    // flag stays false and the next Loaded runs the full setup again.
                    _initialized = true;
                    LoadGlobalPresetsAsync();
                    StartAutoDetect();
                }
                else
                {
                    CleanupDeadPids();
                    UpdateStatus();
                    UpdateCpuStatus();
                    UpdateSchedProcessList();
                    if (_cpuUsageTimer != null && !_cpuUsageTimer.IsEnabled)
                        _cpuUsageTimer.Start();
                }
            }
            catch (Exception)
            {
                MessageBox.Show("核心调度页面加载失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Applies the saved scheduler mode to the panels, then in every mode except Auto rebinds
        /// running processes that match saved names.
        /// </summary>
        private void RestoreBoundProcesses()
        {
            _currentMode = (SchedulerMode)SchedulerService.CurrentMode;

            AutoModePanel.Visibility = _currentMode == SchedulerMode.Auto ? Visibility.Visible : Visibility.Collapsed;
            ManualModePanel.Visibility = _currentMode == SchedulerMode.Manual ? Visibility.Visible : Visibility.Collapsed;
            CcdModePanel.Visibility = _currentMode == SchedulerMode.Ccd ? Visibility.Visible : Visibility.Collapsed;
            UpdateModeNavButtons();

            bool isAuto = _currentMode == SchedulerMode.Auto;
            bool isManual = _currentMode == SchedulerMode.Manual;
            // hideLeft is true for Auto, Manual and Ccd, so the left panel is shown only for some
            // other mode value.
            bool hideLeft = _currentMode == SchedulerMode.Auto || _currentMode == SchedulerMode.Manual || _currentMode == SchedulerMode.Ccd;

            SharedGamePanel.Visibility = isAuto ? Visibility.Collapsed : Visibility.Visible;
            LeftPanel.Visibility = hideLeft ? Visibility.Collapsed : Visibility.Visible;
            // The first column is collapsed to zero width and the right panel spans both columns,
            // so the right side fills the freed space.
            MainGridCol0.Width = hideLeft ? new GridLength(0) : new GridLength(230);
            Grid.SetColumnSpan(RightPanel, hideLeft ? 2 : 1);
            SharedProcessList.Visibility = isAuto || isManual ? Visibility.Collapsed : Visibility.Visible;
            if (ManualSchedPanel != null)
                ManualSchedPanel.Visibility = isManual ? Visibility.Visible : Visibility.Collapsed;

            if (_currentMode == SchedulerMode.Ccd)
                InitCcdMode();

            if (_currentMode != SchedulerMode.Auto)
            {
                foreach (string name in SchedulerService.BoundProcessNames)
                {
                    try
                    {
                        var procs = Process.GetProcessesByName(name);
                        foreach (var proc in procs)
                        {
                            // PIDs already bound are skipped, so a repeated call does not reapply
                            // masks or reset priorities.
                            if (CoreSchedulingService.Instance.ContainsBoundPid(proc.Id))
                                continue;

                            // Falls back to all cores when the name has no saved mask, then forces
                            // High priority and stores the default indexes 1, 2 and 0 only when
                            // none exist yet. The PID counts as bound only once both are applied;
                            // an instance that refuses them leaves the others of the name to try.
                            try
                            {
                                ulong mask = SchedulerService.ProcessMasks.TryGetValue(name, out var saved) ? saved : _topo.AllCoreMask;
                                proc.ProcessorAffinity = new IntPtr((long)mask);
                                proc.PriorityClass = ProcessPriorityClass.High;
                                CoreSchedulingService.Instance.AddBoundPid(proc.Id);
                                if (!CoreSchedulingService.Instance.ContainsPriorityIndexes(name))
                                    CoreSchedulingService.Instance.SetPriorityIndexes(name, 1, 2, 0);
                            }
                            catch { }
                        }
                        foreach (var proc in procs) proc.Dispose();
                    }
                    catch { }
                }
            }

            // Watchdogs start for every saved mask whenever any PID is bound, which includes Auto
            // mode if PIDs were bound elsewhere.
            if (CoreSchedulingService.Instance.BoundPids.Count > 0)
            {
                UpdateSchedProcessList();
                foreach (var pair in SchedulerService.ProcessMasks)
                    StartWatchdog(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// ORs together the bits of the checked boxes; with the boxes for bits 0 and 2 checked the
        /// result is 0b101, which is 5, and with none checked it is 0.
        /// </summary>
        private ulong GetSelectedMask()
        {
            ulong mask = 0;
            for (int i = 0; i < _coreBoxes.Count; i++)
            {
                if (_coreBoxes[i].IsChecked == true)
                    mask |= 1UL << _coreBoxBits[i];
            }
            return mask;
        }

        /// <summary>
        /// Counters are created on a worker thread, and the first NextValue call primes each one
        /// because a performance counter's first read returns 0; a counter that fails leaves a null
        /// slot.
        /// </summary>
        private async void StartCpuUsageMonitor()
        {
            _cpuCounters = await Task.Run(() =>
            {
                var counters = new PerformanceCounter[_topo.LogicalCores];
                for (int i = 0; i < _topo.LogicalCores; i++)
                {
                    try
                    {
                        counters[i] = new PerformanceCounter("Processor", "% Processor Time", i.ToString());
                        counters[i].NextValue();
                    }
                    catch { }
                }
                return counters;
            });

            // The one-second timer is created only after the counters are ready, and callers
            // continue past the await without waiting for it.
            _cpuUsageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _cpuUsageTimer.Tick += (s, e) => UpdateCpuUsage();
            _cpuUsageTimer.Start();
        }

        /// <summary>
        /// Rebuilds every core card from scratch on each tick instead of updating the existing
        /// ones.
        /// </summary>
        private void UpdateCpuUsage()
        {
            if (_cpuCounters == null)
                return;

            try
            {
                CpuUsagePanel?.Children.Clear();

                // Stops at whichever is smaller, the logical core count or the counter array, and
                // a null counter reads as 0 percent.
                for (int i = 0; i < _topo.LogicalCores && i < _cpuCounters.Length; i++)
                {
                    double usage = _cpuCounters[i]?.NextValue() ?? 0f;
                    // A core is highlighted when its bit is set in _highlightMask, which gives it
                    // a green background and a thicker border.
                    bool highlighted = (_highlightMask & (1UL << i)) != 0;

                    if (CpuUsagePanel == null)
                        continue;

                    var card = new Border
                    {
                        Background = highlighted
                            ? new SolidColorBrush(Color.FromRgb(16, 77, 46))
                            : new SolidColorBrush(Color.FromRgb(18, 16, 31)),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(8, 6, 8, 6),
                        Margin = new Thickness(4),
                        BorderBrush = highlighted
                            ? new SolidColorBrush(Color.FromRgb(34, 197, 94))
                            : new SolidColorBrush(Color.FromRgb(46, 43, 74)),
                        BorderThickness = highlighted ? new Thickness(2) : new Thickness(1)
                    };

                    // The label shows the kind, the physical id and the thread index, for example
                    // "P3#6" over "42%", and the text turns orange-red above 80 percent.
                    string kind = CoreMaskMapper.IsPCoreThread(_topo, i) ? "P" : "E";
                    card.Child = new TextBlock
                    {
                        Text = $"{kind}{CoreMaskMapper.PhysIdOfThreadBit(_topo, i)}#{i}\n{usage:F0}%",
                        Foreground = usage > 80 ? Brushes.OrangeRed : new SolidColorBrush(Color.FromRgb(165, 180, 252)),
                        FontSize = 11,
                        TextAlignment = TextAlignment.Center
                    };

                    CpuUsagePanel.Children.Add(card);
                }
            }
            catch { }
        }

        /// <summary>
        /// Both tabs swap highlight colours and reload the selector with their own list.
        /// </summary>
        private void SelectTabGame_Click(object sender, MouseButtonEventArgs e)
        {
            SelectTabGame.Background = new SolidColorBrush(Color.FromRgb(124, 58, 237));
            SelectTabProcess.Background = new SolidColorBrush(Color.FromRgb(46, 43, 74));
            LoadGameList();
        }

        private void SelectTabProcess_Click(object sender, MouseButtonEventArgs e)
        {
            SelectTabProcess.Background = new SolidColorBrush(Color.FromRgb(124, 58, 237));
            SelectTabGame.Background = new SolidColorBrush(Color.FromRgb(46, 43, 74));
            LoadProcessList();
        }

        /// <summary>
        /// A placeholder is shown at once, and the online fetch runs without being awaited and
        /// replaces the items when it completes.
        /// </summary>
        private void LoadGameList()
        {
            ProcessSelect.Items.Clear();
            ProcessSelect.Items.Add("-- 选择游戏 --");
            ProcessSelect.SelectedIndex = 0;
            _ = LoadOnlineGamePresetsAsync();
        }

        private async Task LoadOnlineGamePresetsAsync()
        {
            try
            {
                var (ok, list, _) = await ApiService.Instance.GetGlobalGamePresetsAsync();
                // A failed call, a null list or an empty list all show the failure placeholder
                // instead of a list.
                if (!ok || list == null || list.Count == 0)
                {
                    await Dispatcher.InvokeAsync(ShowGameListUnavailable);
                    return;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    // Each entry reads "exe | name", falling back to the exe name when the game
                    // name is blank, and duplicates are removed before sorting.
                    var entries = list
                        .Where(g => !string.IsNullOrWhiteSpace(g.ExeName))
                        .Select(g => g.ExeName.Trim() + " | " + (string.IsNullOrWhiteSpace(g.GameName) ? g.ExeName : g.GameName.Trim()))
                        .Distinct()
                        .OrderBy(x => x);

                    ProcessSelect.Items.Clear();
                    ProcessSelect.Items.Add("-- 选择游戏 --");
                    foreach (string entry in entries)
                        ProcessSelect.Items.Add(entry);
                    ProcessSelect.SelectedIndex = 0;
                });
            }
            catch
            {
                // Exceptions also show the placeholder, and the dispatcher call is wrapped in its
                // own try so that an exception in the handler never escapes.
                try
                {
                    await Dispatcher.InvokeAsync(ShowGameListUnavailable);
                }
                catch { }
            }
        }

        /// <summary>
        /// Replaces all items with a single failure entry and selects it.
        /// </summary>
        private void ShowGameListUnavailable()
        {
            ProcessSelect.Items.Clear();
            ProcessSelect.Items.Add("-- 游戏列表加载失败 --");
            ProcessSelect.SelectedIndex = 0;
        }
    }
}
