/*
 * Binds game processes to CPU cores and keeps them bound. The user picks a process and a core set,
 * either a CCD or a manual mask, and the start button binds every running instance at High
 * priority through the shared CoreSchedulingService binding service. It also registers the name
 * with SchedulerService and a watchdog, so later launches are bound as well. A periodic
 * auto-detect tick walks _schedGames and binds any instance whose PID is not yet recorded in
 * CoreSchedulingService.Instance, which holds the shared state: bound PIDs, watchdog masks,
 * priority settings, the session and the cancellation token. Unbinding restores affinity and
 * priority per PID, then drops the name from every one of those tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PelsaNex.Client.Services;
using PelsaNex.Client.ViewModels;

namespace PelsaNex.Client.Views
{
    public partial class CoreSchedulingPage : UserControl
    {
        /// <summary>
        /// The getter returns 0 on every call, so callers get no core bits from this property.
        /// </summary>
        public static ulong GameCoreMask
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Async void tick handler, so exceptions must not escape it. That is why the body sits
        /// inside a catch-all, with the reentrancy flag reset in finally.
        /// </summary>
        private async void AutoDetectTick(object sender, EventArgs e)
        {
            // Guards against overlapping runs: each await below hands control back to the caller,
            // so the next tick can arrive while this one is still binding.
            if (_isAutoDetecting) return;
            _isAutoDetecting = true;
            try
            {
                // Iterates a snapshot, because UnbindBtn_Click can remove entries from _schedGames
                // while this method is suspended at an await.
                var allGames = _schedGames.ToList();

                foreach (var game in allGames)
                {
                    // The state is captured before it is updated, so the start and exit messages
                    // are logged only on a transition and not on every tick.
                    bool wasRunning = game.IsRunning;
                    // Returns every live instance, so a game with several processes has each one
                    // bound. Every Process object returned here is disposed in the loop below.
                    // ProcessName has no extension, so ".exe" is stripped from the stored name.
                    var procs = Process.GetProcessesByName(game.ExeName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase));

                    // No instance means the game is not running: its state is reset and the bind,
                    // watchdog and auto-bound steps are skipped for it.
                    if (procs.Length == 0)
                    {
                        // Game closed
                        if (wasRunning)
                        {
                            AddAutoLog($"{game.GameName} (进程退出), 已放行锁频，等待下次启动");
                        }
                        game.IsRunning = false;
                        game.Pids.Clear();
                        continue;
                    }

                    // Game is running — bind it
                    if (!wasRunning)
                    {
                        AddAutoLog($"{game.GameName} 已启动, 监控线程已开启");
                    }

                    // Runs before the ContainsBoundPid checks below, so whatever it purges can no
                    // longer cause a live instance to be skipped.
                    CoreSchedulingService.Instance.CleanupDeadPids();

                    // Read before the loop below disposes each Process, after which Id throws.
                    var pids = procs.Select(p => p.Id).ToList();
                    foreach (var proc in procs)
                    {
                            try
                            {
                                // Only PIDs not yet recorded reach BindProcessAsync, so an
                                // instance bound on an earlier tick is not bound again.
                                if (CoreSchedulingService.Instance.ContainsBoundPid(proc.Id))
                                {
                                    proc.Dispose();
                                    continue;
                                }
                                // Uses the game's own mask, not the page selection, and the shared
                                // BindingCts, so a session cancel can stop an in-flight bind.
                                var bindResult = await CoreSchedulingService.Instance.BindingService.BindProcessAsync(
                                    proc, game.Mask, ProcessPriorityClass.High, CoreSchedulingService.Instance.BindingCts);

                            // Only a terminal success records the PID. Any other result leaves it
                            // unrecorded, so the next tick tries that instance again.
                            if (bindResult.IsTerminalSuccess)
                            {
                                CoreSchedulingService.Instance.AddBoundPid(proc.Id);
                                // Registers the mask under the exe name with both the watchdog and
                                // SchedulerService, so instances started later are held to the
                                // same cores.
                                CoreSchedulingService.Instance.AddWatchdogMask(game.ExeName, game.Mask);
                                SchedulerService.AddProcess(game.ExeName, game.Mask);
                                AddAutoLog($"检测到 {game.GameName} 开始运行, 已进行全线程绑定");
                            }
                            else if (bindResult.Kind == ProcessBindingResultKind.Failed)
                            {
                                AddAutoLog($"检测到 {game.GameName} 开始运行, 绑定失败: {bindResult.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one instance is caught here, so the remaining instances
                            // of the same game are still attempted.
                            AddAutoLog($"检测到 {game.GameName} 开始运行, 绑定失败: {ex.Message}");
                        }
                        finally
                        {
                            proc.Dispose();
                        }
                    }

                    // Set after the loop whatever the bind results were; Pids keeps the IDs of
                    // every instance found on this tick.
                    game.IsRunning = true;
                    game.Pids = pids;
                    
                    // Start Watchdog
                    if (!CoreSchedulingService.Instance.IsWatchdogRunning)
                    {
                        CoreSchedulingService.Instance.StartWatchdog(game.ExeName, game.Mask, Watchdog_Tick);                    }
                    _autoBoundProcs.Add(game.ExeName);
                }

                // Prunes names that no longer have a live process. ToList materialises the result
                // first, so the removals below do not modify a collection being enumerated.
                var stopped = _autoBoundProcs.Where(name => !CoreSchedulingService.IsProcessRunning(name)).ToList();
                foreach (var name in stopped)
                    _autoBoundProcs.Remove(name);

                // The UI is refreshed once per tick, after all games have been processed.
                UpdateStatus();
                UpdateSchedProcessList();
                UpdateSchedGameList();
            }
            catch (Exception ex)
            {
                AddAutoLog($"自动检测出错: {ex.Message}");
            }
            finally
            {
                // Reset in finally so an exception cannot leave auto-detection permanently
                // blocked.
                _isAutoDetecting = false;
            }
        }

        private void CcdCard1_Click(object sender, RoutedEventArgs e)
        {
            SelectCcd(1);
        }

        /// <summary>
        /// Only stores the index and restyles the cards. The CCD mask is read from _selectedCcd
        /// later, when the start button is clicked in CCD mode.
        /// </summary>
        private void SelectCcd(int ccdIndex)
        {
            _selectedCcd = ccdIndex;
            UpdateCcdCardSelection();
        }

        /// <summary>
        /// Selected card gets the purple border and lighter fill, the other the dim pair; these
        /// match the XAML defaults, where card 0 starts selected. Fresh brushes are created on each
        /// call.
        /// </summary>
        private void UpdateCcdCardSelection()
        {
            CcdCard0.BorderBrush = _selectedCcd == 0
                ? new SolidColorBrush(Color.FromRgb(0x7c, 0x3a, 0xed))
                : new SolidColorBrush(Color.FromRgb(0x2a, 0x2a, 0x45));
            CcdCard0.Background = _selectedCcd == 0
                ? new SolidColorBrush(Color.FromRgb(0x24, 0x1E, 0x42))
                : new SolidColorBrush(Color.FromRgb(0x18, 0x16, 0x28));

            CcdCard1.BorderBrush = _selectedCcd == 1
                ? new SolidColorBrush(Color.FromRgb(0x7c, 0x3a, 0xed))
                : new SolidColorBrush(Color.FromRgb(0x2a, 0x2a, 0x45));
            CcdCard1.Background = _selectedCcd == 1
                ? new SolidColorBrush(Color.FromRgb(0x24, 0x1E, 0x42))
                : new SolidColorBrush(Color.FromRgb(0x18, 0x16, 0x28));
        }

        /// <summary>
        /// Both CCD 0 presets lead to the same state: CCD 0 selected and preset style 0.
        /// </summary>
        private void CcdPresetVcache_Click(object sender, RoutedEventArgs e)
        {
            SelectCcd(0);
            UpdateCcdPresetStyle(0);
        }

        private void CcdPresetPerf_Click(object sender, RoutedEventArgs e)
        {
            SelectCcd(0);
            UpdateCcdPresetStyle(0);
        }

        private void CcdPresetBackground_Click(object sender, RoutedEventArgs e)
        {
            SelectCcd(1);
            UpdateCcdPresetStyle(1);
        }

        /// <summary>
        /// Preset 0 highlights both the Vcache and Perf cards, because both compare against 0.
        /// Preset 1 highlights only the Background card.
        /// </summary>
        private void UpdateCcdPresetStyle(int selectedPreset)
        {
            CcdPresetVcache.Background = selectedPreset == 0
                ? new SolidColorBrush(Color.FromRgb(0x1a, 0x15, 0x30))
                : new SolidColorBrush(Color.FromRgb(0x15, 0x13, 0x1f));
            CcdPresetVcache.BorderBrush = selectedPreset == 0
                ? new SolidColorBrush(Color.FromRgb(0x7c, 0x3a, 0xed))
                : new SolidColorBrush(Color.FromRgb(0x2a, 0x2a, 0x45));

            CcdPresetPerf.Background = selectedPreset == 0
                ? new SolidColorBrush(Color.FromRgb(0x1a, 0x15, 0x30))
                : new SolidColorBrush(Color.FromRgb(0x15, 0x13, 0x1f));
            CcdPresetPerf.BorderBrush = selectedPreset == 0
                ? new SolidColorBrush(Color.FromRgb(0x7c, 0x3a, 0xed))
                : new SolidColorBrush(Color.FromRgb(0x2a, 0x2a, 0x45));

            CcdPresetBackground.Background = selectedPreset == 1
                ? new SolidColorBrush(Color.FromRgb(0x1a, 0x15, 0x30))
                : new SolidColorBrush(Color.FromRgb(0x15, 0x13, 0x1f));
            CcdPresetBackground.BorderBrush = selectedPreset == 1
                ? new SolidColorBrush(Color.FromRgb(0x7c, 0x3a, 0xed))
                : new SolidColorBrush(Color.FromRgb(0x2a, 0x2a, 0x45));
        }

        /// <summary>
        /// The Border's Tag is the bound item. Selection is exclusive within _manualGames, and the
        /// exe name becomes the target the start button uses in CCD mode.
        /// </summary>
        private void CcdGameItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Border b && b.Tag is ManualGameItem m)
            {
                _ccdSelectedExe = m.ExeName;
                foreach (var g in _manualGames) g.IsSelected = false;
                m.IsSelected = true;
            }
        }

        /// <summary>
        /// Writes the same _ccdSelectedExe field as CcdGameItem_Click, so the last click in either
        /// list decides the target.
        /// </summary>
        private void CcdProcItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Border b && b.Tag is ManualProcItem i)
            {
                _ccdSelectedExe = i.Name;
                foreach (var p in _manualProcs) p.IsSelected = false;
                i.IsSelected = true;
            }
        }

        private void InitCcdGameList()
        {
            CcdGameList.ItemsSource = _manualGames;
        }

        private void RefreshCcdProcList()
        {
            // Reuse the same manual proc list
            RefreshManualProcs();
            // ItemsSource is reassigned after the refresh, so the shared strip shows the current
            // _manualProcs collection.
            SharedProcList.ItemsSource = _manualProcs;
        }

        /// <summary>
        /// The _ccdInitialized guard runs list setup once; the warning, badge and card updates
        /// below run on every call.
        /// </summary>
        private void InitCcdMode()
        {
            if (!_ccdInitialized)
            {
                InitCcdGameList();
                _ccdInitialized = true;
            }

            // Non-AMD warning
            if (!_topo.IsAmd)
            {
                // The warning occupies the same spot as CcdGameList on the canvas.
                NonAmdWarning.Visibility = Visibility.Visible;
            }
            else
            {
                NonAmdWarning.Visibility = Visibility.Collapsed;
            }

            // Determine V-Cache CCD
            if (_topo.IsAmdX3D && _topo.CcdMasks.Count > 0)
            {
                Ccd0VcacheBadge.Visibility = Visibility.Visible;
                _selectedCcd = 0;
            }
            else
            {
                Ccd0VcacheBadge.Visibility = Visibility.Collapsed;
            }

            // Update CCD cards with dynamic data
            UpdateCcdCardInfo();
            // Restyles after the badge check, because that check may have changed _selectedCcd.
            UpdateCcdCardSelection();
        }

        /// <summary>
        /// Thread count is the number of set bits in a CCD mask, and the core count is half of it;
        /// for example, a mask 0xFFFF gives 16 threads and 8 cores. With two or more masks only the
        /// first two are shown. With no masks nothing changes, and the cards keep their XAML text
        /// of 0.
        /// </summary>
        private void UpdateCcdCardInfo()
        {
            if (_topo.CcdMasks.Count >= 2)
            {
                // CCD 0
                int ccd0Count = System.Numerics.BitOperations.PopCount(_topo.CcdMasks[0]);
                Ccd0ThreadCount.Text = ccd0Count.ToString();
                // Integer division rounds down, so an odd count such as 15 shows 7 cores.
                Ccd0CoreCount.Text = (ccd0Count / 2).ToString(); // SMT2

                // Cache text and bar width are fixed values: X3D shows 96 MB with the full
                // 160-wide bar; otherwise 32 MB with a bar 53 wide.
                if (_topo.IsAmdX3D)
                {
                    Ccd0CacheSize.Text = "96 MB";
                    Ccd0CacheFill.Width = 160; // Full bar
                }
                else
                {
                    Ccd0CacheSize.Text = "32 MB";
                    Ccd0CacheFill.Width = 53; // 1/3 of bar
                }

                // CCD 1
                int ccd1Count = System.Numerics.BitOperations.PopCount(_topo.CcdMasks[1]);
                Ccd1ThreadCount.Text = ccd1Count.ToString();
                Ccd1CoreCount.Text = (ccd1Count / 2).ToString();
                Ccd1CacheSize.Text = "32 MB";
                Ccd1CacheFill.Width = 53; // 1/3 of bar
            }
            else if (_topo.CcdMasks.Count == 1)
            {
                int count = System.Numerics.BitOperations.PopCount(_topo.CcdMasks[0]);
                Ccd0ThreadCount.Text = count.ToString();
                Ccd0CoreCount.Text = (count / 2).ToString();
                Ccd0CacheSize.Text = "32 MB";
                Ccd0CacheFill.Width = 53;

                // Hide CCD1 card
                CcdCard1.Visibility = Visibility.Collapsed;
            }
        }

        private async void StartSchedulerBtn_Click(object sender, RoutedEventArgs e)
        {
            string procName;

            // Manual mode reads _manualSelectedExe and CCD mode reads _ccdSelectedExe. Any other
            // mode parses the ComboBox text.
            if (_currentMode == SchedulerMode.Manual)
            {
                if (string.IsNullOrEmpty(_manualSelectedExe))
                {
                    System.Windows.MessageBox.Show("请先在第三步选择要绑定的进程！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                procName = _manualSelectedExe;
            }
            else if (_currentMode == SchedulerMode.Ccd)
            {
                if (string.IsNullOrEmpty(_ccdSelectedExe))
                {
                    System.Windows.MessageBox.Show("请先选择要绑定的进程！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                procName = _ccdSelectedExe;
            }
            else
            {
                var selected = ProcessSelect.SelectedItem?.ToString() ?? string.Empty;
                // Placeholder entries and an empty selection are rejected before any binding.
                if (selected == "请先选择要绑定的进程" || selected == "当前没有検出到进程" || selected.StartsWith("-- ") || string.IsNullOrEmpty(selected))
                {
                    System.Windows.MessageBox.Show("请先启动游戏或从列表中选择一个进程！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                procName = selected;
                // Strips the display suffixes: "game [当前运行]" becomes "game", and "game.exe (动态监控)"
                // becomes "game". A suffix found at index 0 is not cut, because the check is > 0.
                // A game list entry "game.exe | name" becomes "game".
                int noteIdx = selected.IndexOf(" [当前运行]");
                if (noteIdx > 0) procName = selected.Substring(0, noteIdx);
                procName = procName.Replace(".exe (动态监控)", string.Empty);
                int exeIdx = procName.IndexOf(" | ");
                if (exeIdx > 0) procName = procName.Substring(0, exeIdx).Replace(".exe", string.Empty, StringComparison.OrdinalIgnoreCase);
            }

            // This branch always returns, so manual mode never reaches the shared binding path
            // below.
            if (_currentMode == SchedulerMode.Manual)
            {
                // Manual Mode: Direct Precise Core Binding
                ulong autoMask = GetSelectedMask();
                // An empty mask means no core is selected, and nothing is registered.
                if (autoMask == 0)
                {
                    System.Windows.MessageBox.Show("请先在第二步中选择至少一个 CPU 物理核心进行绑定！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var priority = ProcessPriorityClass.High;
                // Fixed indexes, shown in the confirm window and stored through the switch
                // mappings below.
                int priorityIndex = 1, ioIndex = 4, memIndex = 0;
                // Analyze P-Core and E-Core count for custom message
                int pCoreBits = 0, eCoreBits = 0;
                // Counts each set bit of the 64-bit mask as a P-core or other thread. For mask
                // 0b1011 (bits 0, 1 and 3), with bits 0 and 1 as P-core threads, the result is 2
                // and 1.
                for (int i = 0; i < 64; i++)
                {
                    if (((autoMask >> i) & 1) != 0)
                    {
                        if (CoreMaskMapper.IsPCoreThread(_topo, i))
                            pCoreBits++;
                        else
                            eCoreBits++;
                    }
                }
                
                string targetCores = $"[{pCoreBits} 大核 + {eCoreBits} 小核]";
                var confirmWindow = new StrategyConfirmWindow(procName, targetCores, priorityIndex, ioIndex, memIndex);
                confirmWindow.Owner = Window.GetWindow(this);
                // ShowDialog blocks until the window closes. Nothing is registered unless
                // IsConfirmed is set.
                confirmWindow.ShowDialog();

                if (!confirmWindow.IsConfirmed)
                {
                    return;
                }
                // Registration happens before the running check, so the name is watched even when
                // no instance exists yet.
                SchedulerService.AddProcess(procName, autoMask);
                
                // Also start watchdog for manual mode
                StartWatchdog(procName, autoMask);

                try
                {
                    // The returned task is not awaited, so this catch only sees exceptions thrown
                    // before the call returns.
                    ApiService.Instance.ReportStatsAsync("core_binding", "manual_bind(" + procName + ")");
                }
                catch { }

                // Maps index to label; out-of-range indexes fall back to the last arm.
                string ioName = ioIndex switch { 0 => "默认", 1 => "正常", 2 => "最低", 3 => "后台", 4 => "高优先级", _ => "最低" };
                string memName = memIndex switch { 0 => "默认", 1 => "正常", 2 => "低", 3 => "最低", 4 => "高优先级", _ => "低" };
                CoreSchedulingService.Instance.SetPrioritySettings(procName, ioName, memName);
                CoreSchedulingService.Instance.SetPriorityIndexes(procName, priorityIndex, ioIndex, memIndex);

                var procs = Process.GetProcessesByName(procName);
                if (procs.Length > 0)
                {
                    try
                    {
                        // The session is opened before any bind in this batch.
                        CoreSchedulingService.Instance.BeginSession();
                        int boundCount = 0;
                        foreach (var proc in procs)
                        {
                            try
                            {
                                var bindResult = await CoreSchedulingService.Instance.BindingService.BindProcessAsync(
                                    proc, autoMask, priority, CoreSchedulingService.Instance.BindingCts);
                                // Counts only newly recorded PIDs: with two instances, one of them
                                // already bound, boundCount ends at 1.
                                if (bindResult.IsTerminalSuccess && !CoreSchedulingService.Instance.ContainsBoundPid(proc.Id))
                                {
                                    CoreSchedulingService.Instance.AddBoundPid(proc.Id);
                                    boundCount++;
                                }
                            }
                            finally { proc.Dispose(); }
                        }
                        AddAutoLog($"🎯 {procName} 已启动并锁定至精准物理核心 ({boundCount}进程)");
                    }
                    catch (Exception ex)
                    {
                        AddAutoLog($"🎯 {procName} 绑核时发生异常: {ex.Message}");
                    }
                }
                else
                {
                    // With no instance running, the scheduler and watchdog registration above is
                    // all that happens now.
                    AddAutoLog($"🎯 {procName} 已添加监控名单，待进程启动后自动锁定至指定核心");
                }

                UpdateSchedProcessList();
                UpdateCpuStatus();
                return;
            }

            // The selected CCD's mask when that index exists, otherwise all cores. With one CCD and
            // _selectedCcd 1, AllCoreMask is used.
            ulong ccdMask = _selectedCcd >= 0 && _topo.CcdMasks.Count > _selectedCcd
                ? _topo.CcdMasks[_selectedCcd]
                : _topo.AllCoreMask;

            // Attempt to bind to existing processes
            var existingProcs = Process.GetProcessesByName(procName);
            // With nothing running, binding is deferred: on Yes, the name is registered with the
            // all-core mask and watched.
            if (existingProcs.Length == 0)
            {
                if (System.Windows.MessageBox.Show($"{procName} 尚未启动。\n是否添加到监控名单，待其启动时自动锁定？", "添加到动态监控", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // CCD mode watches the name on the selected CCD's cores, as the bind below does.
                    ulong autoMask = _currentMode == SchedulerMode.Ccd ? ccdMask : _topo.AllCoreMask;
                    SchedulerService.AddProcess(procName, autoMask);
                    StartWatchdog(procName, autoMask);
                    AddAutoLog($"🎯 {procName} 已添加监控名单, 等待启动");
                    UpdateSchedProcessList();
                }
                return;
            }

            if (existingProcs.Length > 0)
            {
                ulong mask;
                if (_currentMode == SchedulerMode.Manual)
                {
                    mask = GetSelectedMask();
                }
                else if (_currentMode == SchedulerMode.Ccd)
                {
                    mask = ccdMask;
                }
                else
                {
                    // Other modes take the game mask from IrqMaskEngine, computed from the current
                    // topology.
                    var irqPlan = IrqMaskEngine.Compute(CpuTopologyService.Current);
                    mask = irqPlan.GameMask;
                }

                var priority = ProcessPriorityClass.High;
                int priorityIndex = 1, ioIndex = 4, memIndex = 0;

                // A zero mask binds nothing and registers nothing; control goes straight to the UI
                // refresh.
                if (mask > 0)
                {
                    try
                    {
                        CoreSchedulingService.Instance.BeginSession();
                        foreach (var proc in existingProcs)
                        {
                            try
                            {
                                var bindResult = await CoreSchedulingService.Instance.BindingService.BindProcessAsync(
                                    proc, mask, priority, CoreSchedulingService.Instance.BindingCts);
                                if (bindResult.IsTerminalSuccess && !CoreSchedulingService.Instance.ContainsBoundPid(proc.Id))
                                {
                                    CoreSchedulingService.Instance.AddBoundPid(proc.Id);
                                }
                            }
                            finally { proc.Dispose(); }
                        }
                        
                        // Priority labels and indexes are stored under the process name after the
                        // bind loop, then the name is registered for the scheduler and the
                        // watchdog.
                        string ioName = ioIndex switch { 0 => "默认", 1 => "正常", 2 => "最低", 3 => "后台", 4 => "高优先级", _ => "最低" };
                        string memName = memIndex switch { 0 => "默认", 1 => "正常", 2 => "低", 3 => "最低", 4 => "高优先级", _ => "低" };
                        CoreSchedulingService.Instance.SetPrioritySettings(procName, ioName, memName);
                        CoreSchedulingService.Instance.SetPriorityIndexes(procName, priorityIndex, ioIndex, memIndex);
                        
                        SchedulerService.AddProcess(procName, mask);
                        StartWatchdog(procName, mask);
                        AddAutoLog($"🎯 {procName} 开始运行, 已进行全线程绑定");
                    }
                    catch (Exception ex)
                    {
                        // Any exception from session start, binding or registration ends up here,
                        // and the remaining steps of the batch are skipped.
                        System.Windows.MessageBox.Show($"绑定过程发生异常: {ex.Message}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }

            UpdateCpuStatus();
            UpdateSchedProcessList();
        }

        private void AddWatchdogLog(string message)
        {
            CoreSchedulingService.Instance.AddWatchdogLog(message);
        }

        /// <summary>
        /// Passes Watchdog_Tick as the callback, so the shared service calls back into this page.
        /// </summary>
        private void StartWatchdog(string procName, ulong mask)
        {
            CoreSchedulingService.Instance.StartWatchdog(procName, mask, Watchdog_Tick);        }
        /// <summary>
        /// Averages the per-thread counter values over the set bits of the mask, returning -1 when
        /// there are no counters or no bit matched. With mask 0b101 and readings of 20 and 40, the
        /// result is 30. The loop stops at whichever is smaller, LogicalCores or the counter array.
        /// </summary>
        private double GetAvgCpuUsageForMask(ulong mask)
        {
            if (_cpuCounters == null) return -1;

            double total = 0;
            int count = 0;
            for (int i = 0; i < _topo.LogicalCores && i < _cpuCounters.Length; i++)
            {
                if ((mask & (1UL << i)) != 0)
                {
                    try
                    {
                        // A null counter contributes 0 but still counts toward the average. A
                        // counter that throws is skipped and does not count.
                        double usage = _cpuCounters[i]?.NextValue() ?? 0f;
                        total += usage;
                        count++;
                    }
                    catch { }
                }
            }
            return count > 0 ? (total / count) : -1;
        }

        /// <summary>
        /// Forwards the name, null by default, and the same callback that StartWatchdog registered.
        /// </summary>
        private void StopWatchdog(string procName = null)
        {
            CoreSchedulingService.Instance.StopWatchdog(procName, Watchdog_Tick);
        }

        /// <summary>
        /// The watchdog and auto-detect are stopped first, so neither can rebind a process while
        /// the loop below unbinds it.
        /// </summary>
        private async void StopSchedulerBtn_Click(object sender, RoutedEventArgs e)
        {
            StopWatchdog();
            StopAutoDetect();

            // Iterates a snapshot of the bound PIDs. An exited PID throws from GetProcessById, and
            // the catch moves on to the next one.
            foreach (var pid in CoreSchedulingService.Instance.BoundPids.ToList())
            {
                try
                {
                    using var proc = Process.GetProcessById(pid);
                    // First clear thread affinity
                    CoreSchedulingUtils.ClearThreadAffinity(proc);
                    await CoreSchedulingService.Instance.BindingService.UnbindProcessAsync(proc, System.Threading.CancellationToken.None);
                }
                catch { }
            }
            // The PID table is cleared and the session ended only after every unbind attempt, and
            // the list view is emptied directly.
            CoreSchedulingService.Instance.ClearBoundPids();
            CoreSchedulingService.Instance.BindingService.EndSession();
            SchedProcessList.Items.Clear();
        }

        /// <summary>
        /// Static, so it can run without a page instance. Each step has its own try, so a failure
        /// in one does not skip the rest. Bound names are read for the network cleanup before
        /// ClearAll runs.
        /// </summary>
        public static void StopAllScheduling()
        {
            var coreSched = CoreSchedulingService.Instance;
            try { coreSched.BindingService.EndSession(); } catch { }
            coreSched.ClearAllWatchdogState();

            // Restore process priorities & clear network priorities
            try
            {
                var boundNames = SchedulerService.BoundProcessNames;
                if (boundNames != null)
                {
                    foreach (var name in boundNames)
                    {
                        try { CoreSchedulingUtils.RemoveNetworkPriority(name); } catch { }
                    }
                }
            }
            catch { }
            try { SchedulerService.RestoreAll(); } catch { }

            // Clear all process mappings
            try { SchedulerService.ClearAll(); } catch { }
        }

        /// <summary>
        /// Resets one process to FullCoreMask and Normal priority, then re-reads the affinity to
        /// verify the change. Refresh is needed because Process caches property values. Any
        /// exception, such as the process having exited, is ignored.
        /// </summary>
        private void UnbindProcess(int pid)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                p.ProcessorAffinity = (IntPtr)CoreSchedulingUtils.FullCoreMask;
                p.PriorityClass = ProcessPriorityClass.Normal;
                p.Refresh();
                if (p.ProcessorAffinity.ToInt64() != (long)CoreSchedulingUtils.FullCoreMask)
                {
                    System.Windows.MessageBox.Show($"警告：无法完全释放对 {p.ProcessName} 的 CPU 核心亲和性限制。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch { }
        }

        /// <summary>
        /// The button's Tag is bound to the row's ProcessName. Live instances are reset and dropped
        /// from the bound PIDs; the same name-level cleanup then runs whether or not any instance
        /// was found.
        /// </summary>
        private void UnbindBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag && !string.IsNullOrEmpty(tag))
            {
                var procs = Process.GetProcessesByName(tag);

                if (procs.Length > 0)
                {
                    int unbound = 0;
                    foreach (var p in procs)
                    {
                        try
                        {
                            var pid = p.Id;
                            UnbindProcess(pid);
                            // The PID is removed even when UnbindProcess could not reset it,
                            // because that method swallows its own errors.
                            CoreSchedulingService.Instance.RemoveBoundPid(pid);
                            unbound++;
                        }
                        catch { }
                        finally { p.Dispose(); }
                    }

                    // Also restore pending static applications for this process
                    try { SchedulerService.RemoveProcess(tag); } catch { }

                    StopWatchdog(tag); // Stop watchdog only for this process
                    CoreSchedulingUtils.RemoveNetworkPriority(tag); // Clear network priorities
                    CoreSchedulingService.Instance.RemovePrioritySettings(tag);
                    CoreSchedulingService.Instance.RemovePriorityIndexes(tag);
                    AddAutoLog($"🛑 {tag} 已解除绑定 ({unbound}进程)");
                }
                else
                {
                    SchedulerService.RemoveProcess(tag); // Remove from pending static list too
                    StopWatchdog(tag);
                    CoreSchedulingUtils.RemoveNetworkPriority(tag); // Clear network priorities
                    CoreSchedulingService.Instance.RemovePrioritySettings(tag);
                    CoreSchedulingService.Instance.RemovePriorityIndexes(tag);
                    AddAutoLog($"🛑 {tag} 已解除绑定");
                }

                // Clean up from _schedGames and UI list (normalize exe names for matching)
                string targetName = tag.Replace(".exe (动态监控)", string.Empty, StringComparison.OrdinalIgnoreCase);
                var gameToRemove = _schedGames.FirstOrDefault(g =>
                    g.ExeName.Replace(".exe (动态监控)", string.Empty, StringComparison.OrdinalIgnoreCase)
                     .Equals(targetName, StringComparison.OrdinalIgnoreCase));
                if (gameToRemove != null)
                {
                    _schedGames.Remove(gameToRemove);
                    // The name is also removed from _autoBoundProcs, so auto-detect stops treating
                    // the game as bound.
                    _autoBoundProcs.Remove(gameToRemove.ExeName);
                    UpdateSchedGameList();
                }

                UpdateSchedProcessList();
                UpdateStatus();
            }
        }

        /// <summary>
        /// Maps a mode number to its label; any other number yields the custom label with the
        /// number, for example 2 gives "自定义(2)".
        /// </summary>
        private static string GetModeName(int mode) => mode switch
        {
            4 => "最优四级节能",
            3 => "一级节能",
            5 => "极速睿频",
            6 => "游戏模式",
            _ => $"自定义({mode})"
        };

        // ============================ Dynamic Logo Helpers ============================
        private static string GetIconCachePath(string url)
        {
            // The file name is the SHA-256 of the URL's UTF-8 bytes as 64 lowercase hex
            // characters, so the same URL always maps to the same file.
            using var sha = SHA256.Create();
            string hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(url)))
                .Replace("-", "").ToLower();
            // The extension comes from the URL path, so any query string is ignored; .png is used
            // when there is none. A relative URL makes the Uri constructor throw.
            string ext = Path.GetExtension(new Uri(url).AbsolutePath);
            if (string.IsNullOrEmpty(ext)) ext = ".png";
            return Path.Combine(_iconCacheDir, hash + ext);
        }

        /// <summary>
        /// OnLoad decodes the bytes fully, so the stream can be disposed before returning. Freezing
        /// lets the image be used from other threads. Undecodable bytes return null.
        /// </summary>
        private static BitmapSource BytesToBitmap(byte[] bytes)
        {
            try
            {
                using var ms = new MemoryStream(bytes);
                var bmp = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                if (!bmp.IsFrozen) bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }
    }
}
