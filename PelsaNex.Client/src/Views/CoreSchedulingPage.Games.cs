/*
 * Backs a page that pins chosen games to CPU cores and lists busy processes by CPU load. Game
 * icons come from memory first, then from a disk copy younger than seven days, then from an HTTP
 * download that the shared semaphore lets through one caller at a time. Background icon tasks hand
 * their bitmaps back to the UI thread through the Dispatcher. Adding or removing a game changes
 * _schedGames, redraws the lists and restarts detection. Removal stops auto-detect and the
 * watchdog first, unbinds matching PIDs through CoreSchedulingService and ends the session, then
 * opens a new one if games remain. Clicks in the shared panel store the selection in the manual
 * fields or the CCD field, depending on _currentMode.
 */
using PelsaNex.Client.Services;
using PelsaNex.Client.Infrastructure;
using PelsaNex.Client.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PelsaNex.Client.Views
{
    public partial class CoreSchedulingPage : UserControl
    {
        internal static async Task<BitmapSource> LoadGameIconAsync(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            if (_iconCache.TryGetValue(url, out var cached)) return cached;

            var cachePath = GetIconCachePath(url);
            if (System.IO.File.Exists(cachePath))
            {
                try
                {
                    // A disk copy older than seven days, or one that decodes to null, falls
                    // through to the delete so the download below replaces it. For example, an
                    // eight-day-old file is deleted and fetched again. Disk errors here are
                    // swallowed and the download path still runs.
                    if (DateTime.Now - System.IO.File.GetLastWriteTime(cachePath) < TimeSpan.FromDays(7))
                    {
                        var icon = BytesToBitmap(await System.IO.File.ReadAllBytesAsync(cachePath));
                        if (icon != null) { _iconCache[url] = icon; return icon; }
                    }
                    System.IO.File.Delete(cachePath);
                }
                catch { }
            }

            // The cache check inside the semaphore catches a URL that another waiter fetched while
            // this call was queued, so the same icon is not downloaded twice.
            await _iconSemaphore.WaitAsync();
            try
            {
                if (_iconCache.TryGetValue(url, out cached)) return cached;
                var bytes = await _iconHttpClient.GetByteArrayAsync(url);
                // A failed disk write is ignored; the bitmap is still decoded from the bytes in
                // memory and returned.
                try { Directory.CreateDirectory(_iconCacheDir); await System.IO.File.WriteAllBytesAsync(cachePath, bytes); } catch { }
                var iconResult = BytesToBitmap(bytes);
                _iconCache[url] = iconResult;
                return iconResult;
            }
            catch
            {
                // Caching null marks this URL as failed for as long as the cache lives, so every
                // later request for it returns null at once.
                _iconCache[url] = null;
                return null;
            }
            finally { _iconSemaphore.Release(); }
        }
        /// <summary>
        /// Marking the preview press as handled stops the button's own Click from following, so the
        /// dialog opens once. AddGameBtn_Click never reads its event args, so passing null is fine.
        /// </summary>
        private void AddGameBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            AddGameBtn_Click(sender, null);
        }
        private void AddGameBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var wnd = new GameSelectWindow();
                wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                var res = wnd.ShowDialog();
                // Nothing changes unless the dialog returns true with at least one preset
                // selected.
                if (res == true && wnd.SelectedPresets.Count > 0)
                {
                    var topo = PelsaNex.Client.Services.CpuTopologyService.Current;
                    // The default mask is the P-core mask when the topology reports one, otherwise
                    // all cores. If PCoreMask is 0, AllCoreMask is used.
                    ulong defaultMask = topo.PCoreMask != 0 ? topo.PCoreMask : topo.AllCoreMask;
                    int added = 0;
                    foreach (var item in wnd.SelectedPresets)
                    {
                        var preset = item.Preset;
                        // The duplicate check compares ExeName exactly and with case, so a game
                        // already in the list is skipped and keeps its current mask.
                        if (!_schedGames.Any(g => g.ExeName == preset.ExeName))
                        {
                            ulong maskVal = 0;
                            // CoreMask is read as bare hex, so "FF" gives 255, which is cores 0–7.
                            // An empty or unparsable string leaves 0, and 0 falls back to the
                            // default mask.
                            if (!string.IsNullOrEmpty(preset.CoreMask))
                                ulong.TryParse(preset.CoreMask, System.Globalization.NumberStyles.HexNumber, null, out maskVal);
                            if (maskVal == 0) maskVal = defaultMask;
                            var gameItem = new SchedGameItem
                            {
                                GameName = preset.GameName,
                                ExeName = preset.ExeName,
                                IconUrl = preset.IconUrl,
                                Mask = maskVal
                            };
                            _schedGames.Add(gameItem);
                            added++;
                            // 后台异步加载图片
                            _ = Task.Run(async () =>
                            {
                                // Each loop iteration declares its own gameItem, so every task
                                // updates its own card. The Icon is set through Dispatcher.Invoke
                                // because the item is bound to the UI; a null bitmap leaves the
                                // icon unset.
                                var bmp = await LoadGameIconAsync(gameItem.IconUrl);
                                if (bmp != null) Dispatcher.Invoke(() => gameItem.Icon = bmp);
                            });
                        }
                    }
                    // After the lists are redrawn, the detection tick handler runs once straight
                    // away instead of waiting for its timer.
                    UpdateSchedGameList();
                    UpdateSchedProcessList();
                    AutoDetectTick(null, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("添加游戏失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void RemoveGameBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement btn)) return;
            if (!(btn.Tag is SchedGameItem item)) return;

            // Auto-detect and the watchdog are stopped before unbinding so neither runs while
            // processes are released. They are restarted at the end only if games remain.
            StopAutoDetect();
            StopWatchdog(null);

            // Process.ProcessName has no extension, so ".exe" is stripped from both sides without
            // regard to case. For example, "Game.EXE" becomes "Game" and matches a process named
            // "game".
            var targetName = item.ExeName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);

            var pidsToRemove = new List<int>();
            // The loop works on a snapshot of BoundPids, and the matched PIDs are removed only
            // after it ends, so the set is not changed while it is being read. PIDs whose process
            // can't be opened throw and are skipped.
            foreach (var pid in CoreSchedulingService.Instance.BoundPids.ToList())
            {
                try
                {
                    // Disposed when the try block ends, also when the unbind below throws.
                    using var proc = Process.GetProcessById(pid);
                    if (proc.ProcessName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase)
                        .Equals(targetName, StringComparison.OrdinalIgnoreCase))
                    {
                        CoreSchedulingUtils.ClearThreadAffinity(proc);
                        await CoreSchedulingService.Instance.BindingService.UnbindProcessAsync(proc, CancellationToken.None);
                        pidsToRemove.Add(pid);
                    }
                }
                catch { }
            }

            foreach (var pid in pidsToRemove)
                CoreSchedulingService.Instance.RemoveBoundPid(pid);

            // The binding session ends for every game. If games remain, a new session begins and
            // each remaining game gets its watchdog back with its own mask.
            CoreSchedulingService.Instance.BindingService.EndSession();

            var gameItem = _schedGames.FirstOrDefault(g => g.ExeName == item.ExeName);
            if (gameItem != null) _schedGames.Remove(gameItem);

            // Dropping the exe from _autoBoundProcs and SchedulerService keeps the removed game
            // from counting as bound anywhere else on the page.
            _autoBoundProcs.Remove(item.ExeName);
            SchedulerService.RemoveProcess(item.ExeName);

            AddAutoLog("[移除] " + item.GameName + " 已解绑并移除");

            if (_schedGames.Count > 0)
            {
                CoreSchedulingService.Instance.BeginSession();
                foreach (var sg in _schedGames)
                    StartWatchdog(sg.ExeName, sg.Mask);
                StartAutoDetect();
            }

            UpdateSchedGameList();
            UpdateSchedProcessList();
            UpdateStatus();
        }

        private void RebindBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement btn)) return;
            if (!(btn.Tag is SchedGameItem item)) return;
            // Every process returned for the name gets the game's mask and High priority. A
            // process that refuses the change is skipped without notice. ProcessName has no
            // extension, so ".exe" is stripped from the stored name, as the remove handler does.
            var procs = Process.GetProcessesByName(item.ExeName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase));
            foreach (var proc in procs)
            {
                try
                {
                    // Each mask bit is one logical processor. For example, a Mask of 0x0F allows
                    // cores 0–3.
                    proc.ProcessorAffinity = (IntPtr)(long)item.Mask;
                    proc.PriorityClass = ProcessPriorityClass.High;
                    if (!CoreSchedulingService.Instance.ContainsBoundPid(proc.Id))
                        CoreSchedulingService.Instance.AddBoundPid(proc.Id);
                    // The watchdog mask is registered once for each matched process, and only
                    // after the affinity and priority calls succeed.
                    CoreSchedulingService.Instance.AddWatchdogMask(item.ExeName, item.Mask);
                }
                catch { }
                finally { proc.Dispose(); }
            }
            UpdateSchedGameList();
        }

        private void SchedGameCard_Click(object sender, MouseButtonEventArgs e)
        {
            // 点击游戏卡片展开或收起其详情
            var detail = FindDetailPanel((DependencyObject)sender);
            if (detail != null)
                detail.Visibility = detail.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Searches the visual tree depth-first and returns the first Border named
        /// "SchedGameDetailPanel". It tests each child before going into that child's subtree, and
        /// returns null if no such Border exists.
        /// </summary>
        private Border FindDetailPanel(DependencyObject obj)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is Border b && b.Name == "SchedGameDetailPanel") return b;
                var found = FindDetailPanel(child);
                if (found != null) return found;
            }
            return null;
        }

        private void LogHeader_Click(object sender, MouseButtonEventArgs e)
        {
            // The toggle text names the next action: "展开" while the log is collapsed, "收起" while
            // it is shown.
            _autoLogCollapsed = !_autoLogCollapsed;
            AutoLogScroll.Visibility = _autoLogCollapsed ? Visibility.Collapsed : Visibility.Visible;
            LogToggleText.Text = _autoLogCollapsed ? "▼ 展开" : "▲ 收起";
        }

        private void ClearLogBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only the two on-screen panels are cleared and given a placeholder; nothing is sent
            // to CoreSchedulingService.
            AutoLogPanel.Children.Clear();
            AutoLogPanel.Children.Add(new TextBlock
            {
                Text = "日志已清空",
                Foreground = new SolidColorBrush(Color.FromRgb(68, 68, 68)),
                FontSize = 11
            });
            SharedLogPanel.Children.Clear();
            SharedLogPanel.Children.Add(new TextBlock
            {
                Text = "日志已清空",
                Foreground = new SolidColorBrush(Color.FromRgb(68, 68, 68)),
                FontSize = 9
            });
        }

        private void AddAutoLog(string msg)
        {
            // Log entries go through the shared service rather than being written to the panels
            // here.
            CoreSchedulingService.Instance.AddAutoLog(msg);
        }

        private void UpdateSchedGameList()
        {
            // Running games come first. OrderByDescending is a stable sort, so games keep their
            // added order within each group. ItemsSource gets a new list, so changes to
            // _schedGames only show after this is called.
            var sorted = _schedGames.OrderByDescending(g => g.IsRunning).ToList();
            SchedGameList.ItemsSource = sorted;
            GameCountText.Text = _schedGames.Count + " 个游戏";
            EmptyStatePanel.Visibility = _schedGames.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void InitManualGames()
        {
            // Rebuilds the shared game list from _globalPresets. Icons arrive later through
            // InvokeAsync, which does not block the background task.
            _manualGames.Clear();
            foreach (var preset in _globalPresets)
            {
                var item = new ManualGameItem
                {
                    GameName = preset.GameName,
                    ExeName = preset.ExeName,
                    IconUrl = preset.IconUrl
                };
                _manualGames.Add(item);
                // 后台异步加载图片
                if (!string.IsNullOrEmpty(item.IconUrl))
                {
                    _ = Task.Run(async () =>
                    {
                        var bmp = await LoadGameIconAsync(item.IconUrl);
                        if (bmp != null) Dispatcher.InvokeAsync(() => item.Icon = bmp);
                    });
                }
            }
            SharedGameList.ItemsSource = _manualGames;
        }

        private void RefreshManualProcs()
        {
            // Despite the name, savedPid holds the selected process name, and the selection is
            // restored by name after the rebuild.
            var savedPid = _manualProcs.FirstOrDefault(p => p.IsSelected)?.Name;
            _manualProcs.Clear();

            var now = DateTime.Now;
            var cpuCount = Environment.ProcessorCount;
            var procs = Process.GetProcesses();
            int selfSession = Process.GetCurrentProcess().SessionId;
            int selfPid = Process.GetCurrentProcess().Id;
            var newSample = new Dictionary<int, (TimeSpan, DateTime)>();
            var processGroups = new Dictionary<string, List<(int pid, double cpuPercent, TimeSpan totalTime, string exePath)>>();

            foreach (var p in procs)
            {
                // Only processes in this app's session are listed, and this app itself is left
                // out.
                if (p.SessionId != selfSession) continue;
                if (p.Id == selfPid) continue;
                try
                {
                    double cpuPercent = 0;
                    var total = p.TotalProcessorTime;
                    newSample[p.Id] = (total, now);
                    // CPU percent is CPU time used divided by wall time, divided by logical cores,
                    // times 100. For example, 500 ms of CPU over 1000 ms on 8 cores gives 6.25,
                    // which rounds to 6. A PID seen for the first time has no earlier sample, so
                    // it shows 0.
                    if (_lastProcCpuSample.TryGetValue(p.Id, out var last))
                    {
                        double deltaTime = (now - last.time).TotalMilliseconds;
                        double deltaCpu = (total - last.total).TotalMilliseconds;
                        // Intervals of 10 ms or less keep 0 so a near-zero divisor cannot inflate
                        // the figure.
                        if (deltaTime > 10)
                            cpuPercent = System.Math.Round(deltaCpu / deltaTime / cpuCount * 100, 0);
                    }

                    var exePath = CoreSchedulingUtils.GetProcessExePath(p.Id) ?? "";
                    if (string.IsNullOrEmpty(exePath))
                    {
                        // MainModule is the fallback when the utility returns no path. If it
                        // throws as well, the path stays empty and that empty path goes to
                        // ProcIconCache.
                        try { exePath = p.MainModule?.FileName ?? ""; } catch { }
                    }
                    if (!processGroups.ContainsKey(p.ProcessName))
                        processGroups[p.ProcessName] = new List<(int, double, TimeSpan, string)>();
                    processGroups[p.ProcessName].Add((p.Id, cpuPercent, total, exePath));
                }
                catch { }
            }

            foreach (var p in procs) p.Dispose();

            // Replacing the whole dictionary drops samples for processes that have exited.
            _lastProcCpuSample = newSample;

            // 构建聚合项
            var aggregatedItems = new List<ManualProcItem>();
            foreach (var group in processGroups)
            {
                // Processes are grouped by name. The group's CPU is the sum of its members, and
                // the member with the highest CPU supplies the PID and icon. For example, three
                // processes at 4, 2 and 1 show 7%, the PID of the 4% member, and "(+2 个子进程)".
                double totalCpu = System.Math.Round(group.Value.Sum(x => x.cpuPercent), 0);
                var representative = group.Value.OrderByDescending(x => x.cpuPercent).First();
                int count = group.Value.Count;

                var item = new ManualProcItem
                {
                    Name = group.Key,
                    Pid = representative.pid,
                    PidText = count > 1 ? $"PID: {representative.pid} (+{count - 1} 个子进程)" : $"PID: {representative.pid}",
                    CpuText = totalCpu > 0 ? totalCpu + "%" : "—",
                    CpuPercent = totalCpu,
                    ProcessCount = count,
                    FirstChar = group.Key.Length > 0 ? group.Key[0].ToString().ToUpper() : "?",
                    Icon = ProcIconCache.Get(representative.exePath)
                };
                aggregatedItems.Add(item);
            }

            // Only the 30 groups with the highest total CPU are shown.
            foreach (var item in aggregatedItems.OrderByDescending(p => p.CpuPercent).Take(30))
            {
                if (savedPid != null && item.Name == savedPid) item.IsSelected = true;
                _manualProcs.Add(item);
            }

            SharedProcList.ItemsSource = _manualProcs;
        }

        private void ManualGameCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border card)) return;
            if (!(card.Tag is ManualGameItem item)) return;
            // Only one card is selected at a time. The core checkboxes change only when the preset
            // has a parsable hex mask; otherwise they keep their current state.
            foreach (var g in _manualGames) g.IsSelected = false;
            item.IsSelected = true;
            _manualSelectedExe = item.ExeName;
            _manualSelectedName = item.GameName;
            var preset = _globalPresets.FirstOrDefault(p => p.ExeName == item.ExeName);
            if (preset != null && !string.IsNullOrEmpty(preset.CoreMask))
            {
                ulong mask = 0;
                if (ulong.TryParse(preset.CoreMask, System.Globalization.NumberStyles.HexNumber, null, out mask))
                    UpdateCoreCheckBoxesFromMask(mask);
            }
        }

        private void ManualProcItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border item)) return;
            if (!(item.Tag is ManualProcItem proc)) return;
            foreach (var p in _manualProcs) p.IsSelected = false;
            proc.IsSelected = true;
            // A process has no separate display name, so its process name serves as both the exe
            // and the display name.
            _manualSelectedExe = proc.Name;
            _manualSelectedName = proc.Name;
        }

        // ══════════════════════════════════════════════
        //  共享面板标签切换 & 卡片点击
        // ══════════════════════════════════════════════

        private void SharedGameTab_Click(object sender, RoutedEventArgs e)
        {
            SharedGameScroll.Visibility = Visibility.Visible;
            SharedProcScroll.Visibility = Visibility.Collapsed;
            SharedGameTab.Background = new SolidColorBrush(Color.FromRgb(30, 27, 58));
            SharedGameTabText.Foreground = new SolidColorBrush(Color.FromRgb(196, 181, 253));
            SharedProcTab.Background = new SolidColorBrush(Color.FromRgb(21, 19, 31));
            SharedProcTabText.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            // Leaving the process tab stops the one-second refresh, so processes are sampled only
            // while that tab is shown.
            _procRefreshTimer?.Stop();
        }

        private void SharedProcTab_Click(object sender, RoutedEventArgs e)
        {
            SharedGameScroll.Visibility = Visibility.Collapsed;
            SharedProcScroll.Visibility = Visibility.Visible;
            SharedProcTab.Background = new SolidColorBrush(Color.FromRgb(30, 27, 58));
            SharedProcTabText.Foreground = new SolidColorBrush(Color.FromRgb(196, 181, 253));
            SharedGameTab.Background = new SolidColorBrush(Color.FromRgb(21, 19, 31));
            SharedGameTabText.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            // The list refreshes at once. The timer is created on first use and its handler is
            // attached only then, so switching tabs again does not stack handlers.
            RefreshManualProcs();
            if (_procRefreshTimer == null)
            {
                _procRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _procRefreshTimer.Tick += (s, ev) => RefreshManualProcs();
            }
            _procRefreshTimer.Start();
        }

        private void SharedGameCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border card)) return;
            if (!(card.Tag is ManualGameItem item)) return;

            foreach (var g in _manualGames) g.IsSelected = false;
            item.IsSelected = true;

            // The highlight always moves. In Manual mode the selection also fills the manual
            // fields and loads the preset mask; in Ccd mode it sets _ccdSelectedExe. Other modes
            // only change the highlight.
            if (_currentMode == SchedulerMode.Manual)
            {
                _manualSelectedExe = item.ExeName;
                _manualSelectedName = item.GameName;
                var preset = _globalPresets.FirstOrDefault(p => p.ExeName == item.ExeName);
                if (preset != null && !string.IsNullOrEmpty(preset.CoreMask))
                {
                    ulong mask = 0;
                    if (ulong.TryParse(preset.CoreMask, System.Globalization.NumberStyles.HexNumber, null, out mask))
                        UpdateCoreCheckBoxesFromMask(mask);
                }
            }
            else if (_currentMode == SchedulerMode.Ccd)
            {
                _ccdSelectedExe = item.ExeName;
            }
        }

        private void SharedProcItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border item)) return;
            if (!(item.Tag is ManualProcItem proc)) return;

            foreach (var p in _manualProcs) p.IsSelected = false;
            proc.IsSelected = true;

            if (_currentMode == SchedulerMode.Manual)
            {
                _manualSelectedExe = proc.Name;
                _manualSelectedName = proc.Name;
            }
            else if (_currentMode == SchedulerMode.Ccd)
            {
                // The CCD selection takes the process name as its exe, as in Manual mode.
                _ccdSelectedExe = proc.Name;
            }
        }

        private void PresetRecItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border item)) return;
            if (!(item.Tag is PresetItem preset)) return;
            // This only loads the preset's mask into the core checkboxes; nothing is bound.
            UpdateCoreCheckBoxesFromMask(preset.Mask);
        }

        private void MyPresetItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border item)) return;
            if (!(item.Tag is PresetItem preset)) return;
            // Behaves the same as the recommended-preset click: the mask only fills the
            // checkboxes.
            UpdateCoreCheckBoxesFromMask(preset.Mask);
        }

        private void DeletePreset_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is TextBlock tb)) return;
            if (!(tb.Tag is PresetItem preset)) return;
            // The preset is deleted and the file saved at once. The event is marked handled so it
            // stops bubbling to parent elements.
            CoreSchedulingService.Instance.RemovePreset(preset);
            CoreSchedulingService.Instance.SavePresetsToFile();
            e.Handled = true;
        }

        private void SavePresetBtn_Click(object sender, RoutedEventArgs e)
        {
            ulong mask = GetSelectedMask();
            if (mask == 0)
            {
                MessageBox.Show("请先选择至少一个核心", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The name comes from the current count plus one, so with 2 presets the new one is "预设
            // 3". After a deletion, names can repeat.
            string name = "预设 " + (CoreSchedulingService.Instance.PresetCount + 1);
            // The core list text swaps "核" for "C" to make the preset label shorter.
            CoreSchedulingService.Instance.AddPreset(new PresetItem { Name = name, Mask = mask, CoreText = MaskToCoreList(mask).Replace("核", "C") });
            CoreSchedulingService.Instance.SavePresetsToFile();
            AddAutoLog("[预设] 保存预设: " + name);
        }

        private void ClearAllGamesBtn_Click(object sender, RoutedEventArgs e)
        {
            // This clears only the shared game list; _schedGames, presets and bindings stay as
            // they are.
            _manualGames.Clear();
        }

        private async void UnbindAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when neither service has anything bound, and nothing happens without
            // a Yes from the user.
            if (CoreSchedulingService.Instance.BoundPids.Count == 0 && SchedulerService.BoundProcessNames.Count == 0)
                return;
            var result = MessageBox.Show("解绑所有进程？", "确认", MessageBoxButton.YesNo);
            if (result != MessageBoxResult.Yes)
                return;
            StopWatchdog(null);
            // A failed unbind is skipped. Both bound sets are still cleared and the session ended,
            // even for processes that could not be reached.
            foreach (var pid in CoreSchedulingService.Instance.BoundPids.ToList())
            {
                try
                {
                    using var proc = Process.GetProcessById(pid);
                    CoreSchedulingUtils.ClearThreadAffinity(proc);
                    await CoreSchedulingService.Instance.BindingService.UnbindProcessAsync(proc, CancellationToken.None);
                }
                catch { }
            }
            CoreSchedulingService.Instance.ClearBoundPids();
            SchedulerService.ClearAll();
            CoreSchedulingService.Instance.BindingService.EndSession();
            UpdateSchedProcessList();
            AddAutoLog("[解绑] 已解绑所有进程并释放会话");
        }
    }
}
