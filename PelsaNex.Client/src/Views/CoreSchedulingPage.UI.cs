/*
 * Drives the visual side of the core-scheduling page: it restyles core cards for selected and
 * unselected states, and lists the processes under management in two list views. It also draws a
 * grid of physical-core cells, turns affinity masks into grouped core strings, and loads global
 * game presets. Most methods read shared state from CoreSchedulingService.Instance (BoundPids,
 * priority settings), SchedulerService (BoundProcessNames, ProcessMasks) and the page fields
 * _topo, _highlightMask, _coreBoxes and _coreBoxBits. Selecting a row or a process writes
 * _highlightMask and the core checkboxes through UpdateCoreCheckBoxesFromMask. Auto-detect runs a
 * two-second DispatcherTimer that StartAutoDetect creates once and StopAutoDetect discards.
 */
using PelsaNex.Client.Services;
using PelsaNex.Client.Infrastructure;
using PelsaNex.Client.Views;
using HandyControl.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = HandyControl.Controls.MessageBox;
using Application = System.Windows.Application;

namespace PelsaNex.Client.Views
{
    public partial class CoreSchedulingPage
    {
        #region UI logic: core card styling and status display

        /// <summary>
        /// Restyles one core card in place for its selected or unselected state, using the blue
        /// palette for P-cores and the cyan palette for E-cores (isE). Every brush and effect is
        /// newly assigned on each call, so calling it repeatedly with the same state is harmless.
        /// </summary>
        private void UpdateCoreCardStyle(Border card, bool selected, bool isE)
        {
            // P-Core = 蓝 (#3B82F6) / E-Core = 青 (#06B6D4)
            Color accent = isE ? Color.FromRgb(0x06, 0xB6, 0xD4) : Color.FromRgb(0x3B, 0x82, 0xF6);
            // In the selected state, glow colours the badge halo and the icon strokes, and
            // hoverColor becomes the border. In the unselected state, normalBorder is the border.
            Color glow   = isE ? Color.FromRgb(0x67, 0xE8, 0xF9) : Color.FromRgb(0x93, 0xC5, 0xFD);
            Color normalBorder = isE ? Color.FromRgb(0x15, 0x5E, 0x75) : Color.FromRgb(0x1E, 0x3A, 0x5F);
            Color hoverColor   = isE ? Color.FromRgb(0x0E, 0x74, 0x90) : Color.FromRgb(0x25, 0x63, 0xEB);

            Border badge = null;
            System.Windows.Controls.TextBlock numberLabel = null;
            Canvas graphicCanvas = null;

            // Finds the child elements by Tag in a fixed tree shape: a Grid root holds the badge
            // Border and a StackPanel, and that StackPanel holds the number TextBlock and an inner
            // Grid with the icon Canvas. If the card is built differently, the unmatched pieces
            // stay null and their styling is skipped.
            if (card.Child is Grid g)
            {
                foreach (var child in g.Children)
                {
                    if (child is Border border && border.Tag?.ToString() == b.hu.bcz())
                        badge = border;

                    if (child is System.Windows.Controls.StackPanel sp)
                    {
                        foreach (var inner in sp.Children)
                        {
                            if (inner is System.Windows.Controls.TextBlock tb && tb.Tag?.ToString() == b.hu.bdb())
                                numberLabel = tb;

                            if (inner is Grid gg)
                            {
                                foreach (var ggChild in gg.Children)
                                {
                                    if (ggChild is Canvas cv && cv.Tag?.ToString() == b.hu.bdc())
                                        graphicCanvas = cv;
                                }
                            }
                        }
                    }
                }
            }

            if (selected)
            {
                card.BorderBrush = new SolidColorBrush(hoverColor);
                // Vertical gradient (angle 90) of the accent colour, fading from alpha 0x21 at the
                // top to 0x0A at the bottom.
                card.Background = new LinearGradientBrush(
                    Color.FromArgb(0x21, accent.R, accent.G, accent.B),
                    Color.FromArgb(0x0A, accent.R, accent.G, accent.B), 90);

                // A card restyled while already selected still pulses its old effect, so that
                // animation is cleared before the effect is replaced.
                if (card.Effect is DropShadowEffect oldEffect)
                    oldEffect.BeginAnimation(DropShadowEffect.OpacityProperty, null);
                card.Effect = new DropShadowEffect
                {
                    Color = accent,
                    Opacity = 0.25,
                    BlurRadius = 20,
                    ShadowDepth = 0
                };

                if (badge != null)
                {
                    // The halo runs horizontally from transparent through glow at the midpoint
                    // back to transparent, so the badge glows in its centre.
                    var halo = new GradientStopCollection();
                    halo.Add(new GradientStop(Color.FromArgb(0, glow.R, glow.G, glow.B), 0));
                    halo.Add(new GradientStop(glow, 0.5));
                    halo.Add(new GradientStop(Color.FromArgb(0, glow.R, glow.G, glow.B), 1));
                    badge.Background = new LinearGradientBrush(halo, 0);
                }

                if (graphicCanvas != null)
                {
                    foreach (var child in graphicCanvas.Children)
                    {
                        if (child is Rectangle r) r.Stroke = new SolidColorBrush(glow);
                        if (child is Line l) l.Stroke = new SolidColorBrush(glow);
                        if (child is Ellipse ee) ee.Fill = new SolidColorBrush(glow);
                    }
                }

                if (numberLabel != null)
                    numberLabel.Foreground = Brushes.White;

                // Pulses the shadow opacity between 0.25 and 0.4, with 1.25 s each way and no end,
                // until the unselected branch or the next selected restyle clears it.
                var dblAnim = new DoubleAnimation
                {
                    From = 0.25,
                    To = 0.4,
                    Duration = TimeSpan.FromSeconds(1.25),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                // This always matches, because card.Effect was just set to a new DropShadowEffect
                // above.
                if (card.Effect is DropShadowEffect dse)
                    dse.BeginAnimation(DropShadowEffect.OpacityProperty, dblAnim);
            }
            else
            {
                card.BorderBrush = new SolidColorBrush(normalBorder);
                card.Background = new LinearGradientBrush(
                    Color.FromRgb(0x17, 0x17, 0x1F), Color.FromRgb(0x0B, 0x0B, 0x13), 90);

                // Clears the running opacity animation before the effect is dropped, so the
                // forever animation does not keep running on the detached effect.
                if (card.Effect is DropShadowEffect dse)
                    dse.BeginAnimation(DropShadowEffect.OpacityProperty, null);
                card.Effect = null;

                if (badge != null)
                    badge.Background = Brushes.Transparent;

                if (graphicCanvas != null)
                {
                    var iconColor = isE ? Color.FromRgb(0x0E, 0x74, 0x90) : Color.FromRgb(0x4B, 0x7B, 0xBF);
                    foreach (var child in graphicCanvas.Children)
                    {
                        if (child is Rectangle r) r.Stroke = new SolidColorBrush(iconColor);
                        if (child is Line l) l.Stroke = new SolidColorBrush(iconColor);
                        if (child is Ellipse ee) ee.Fill = new SolidColorBrush(iconColor);
                    }
                }

                if (numberLabel != null)
                    numberLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
            }
        }

        /// <summary>
        /// Refreshes the two header counters: the number of bound PIDs, and how many distinct
        /// logical cores those processes use together.
        /// </summary>
        private void UpdateStatus()
        {
            if (ProcessCountText != null)
                ProcessCountText.Text = $"{CoreSchedulingService.Instance.BoundPids.Count}{b.hu.bdd()}";

            if (CoreStatText != null)
            {
                if (CoreSchedulingService.Instance.BoundPids.Count > 0)
                {
                    // OR the actual per-pid masks so E-core selections are counted too.
                    ulong orMask = 0;
                    // Example: one pid with mask 0x3 and another with 0xC give orMask 0xF, so
                    // PopCount reports 4 cores. Overlapping masks are counted once.
                    foreach (int pid in CoreSchedulingService.Instance.BoundPids.ToList())
                    {
                        // PIDs that have exited or cannot be read are skipped, so they add no bits
                        // to the count.
                        try { using var bp = Process.GetProcessById(pid); orMask |= (ulong)bp.ProcessorAffinity.ToInt64(); } catch { }
                    }
                    int activeCores = BitOperations.PopCount(orMask);
                    CoreStatText.Text = activeCores > 0 ? $"{activeCores}{b.hu.bde()}" : b.hu.bbc();
                }
                else
                    CoreStatText.Text = b.hu.bbc();
            }
        }

        /// <summary>
        /// Thin pass-through that keeps the page's call sites independent of the service.
        /// </summary>
        private void CleanupDeadPids() => CoreSchedulingService.Instance.CleanupDeadPids();

        /// <summary>
        /// Refresh the "processes under management" lists: live pinned processes
        /// (CoreSchedulingService.BoundPids) first, then globally scheduled process
        /// names that have no pinned instance. Both lists show the same rows.
        /// </summary>
        private void UpdateSchedProcessList()
        {
            // Both lists are rebuilt from scratch on every call, so they always hold the same rows
            // in the same order.
            SchedProcessList.Items.Clear();
            ManualSchedList?.Items.Clear();

            // Collects the names already shown by live pins, compared case-insensitively, so that
            // the second pass does not add a duplicate row for them.
            var displayed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) per-process pins (BoundPids)
            var groups = new Dictionary<string, List<(int pid, string cores, string priority)>>(StringComparer.OrdinalIgnoreCase);
            // Iterates a ToList snapshot because the catch below calls RemoveBoundPid, which
            // changes BoundPids while the loop is still running.
            foreach (int pid in CoreSchedulingService.Instance.BoundPids.ToList())
            {
                try
                {
                    using Process p = Process.GetProcessById(pid);
                    string procName = p.ProcessName;
                    displayed.Add(procName);
                    IntPtr affinity = p.ProcessorAffinity;
                    // The core text comes from MaskToCoreList, with its b.hu.azm() separator
                    // replaced by b.hu.bdf() for this list.
                    string coreStr = MaskToCoreList((ulong)affinity.ToInt64())
                        .Replace(b.hu.azm(), b.hu.bdf());
                    string priStr = p.PriorityClass switch
                    {
                        ProcessPriorityClass.RealTime     => b.hu.bdg(),
                        ProcessPriorityClass.High         => b.hu.bdh(),
                        ProcessPriorityClass.AboveNormal  => b.hu.bdi(),
                        ProcessPriorityClass.Normal       => b.hu.bdj(),
                        ProcessPriorityClass.BelowNormal  => b.hu.bdk(),
                        ProcessPriorityClass.Idle         => b.hu.bdl(),
                        _                                 => b.hu.bdj()
                    };
                    // Instances that share a process name (case-insensitive) are grouped into one
                    // row.
                    if (!groups.ContainsKey(procName))
                    {
                        groups[procName] = new List<(int pid, string cores, string priority)>();
                    }
                    groups[procName].Add((pid, coreStr, priStr));
                }
                catch
                {
                    // A PID that can no longer be opened or read is dropped from BoundPids, so
                    // later refreshes stop trying it.
                    CoreSchedulingService.Instance.RemoveBoundPid(pid);
                }
            }

            foreach (var kv in groups)
            {
                var list = kv.Value;
                // The row lists every PID of the group, but its cores, priority class and exe path
                // come from the first instance only.
                string pidsStr = string.Join(b.hu.bdm(), list.Select(p => p.pid));
                string coresStr = list[0].cores;
                string priorityStr = list[0].priority;
                string name = kv.Key;
                // When no path is found, b.hu.azv() is passed to ProcIconCache.Get instead of
                // null.
                string exePath = CoreSchedulingUtils.GetProcessExePath(list[0].pid) ?? b.hu.azv();
                var icon = ProcIconCache.Get(exePath);

                CoreSchedulingService.Instance.TryGetPrioritySettings(name, out var prioSettings);

                // Show PROCESS memory priority (the real response-priority dial), read
                // live from the first instance.
                string priorityMemory = prioSettings.Item1 ?? b.hu.bdn();
                string priorityNet = prioSettings.Item2 ?? b.hu.bdo();
                try
                {
                    using var prio = Process.GetProcessById(list[0].pid);
                    priorityMemory = CoreSchedulingUtils.GetProcessMemoryPriority(prio);
                }
                catch
                {
                }
                string instances = $"{b.hu.bdp()}{list.Count}{b.hu.bdq()}";
                string imageNameValue = name;
                string affinityValue = coresStr;
                string priorityClassValue = priorityStr;
                string priorityMemoryValue = priorityMemory;

                // FirstChar is the upper-cased first letter of the name, or b.hu.bav() for an
                // empty name.
                string idx = name.Length > 0 ? name[0].ToString().ToUpper() : b.hu.bav();

                // The same anonymous-type object is added to both lists.
                // SchedProcessList_SelectionChanged later reads its properties by reflection.
                var item = new
                {
                    Pid = pidsStr,
                    Name = imageNameValue,
                    Mask = affinityValue,
                    Priority = priorityClassValue,
                    MemPriority = priorityMemoryValue,
                    NetPriority = priorityNet,
                    State = instances,
                    Icon = icon,
                    FirstChar = idx
                };

                SchedProcessList.Items.Add(item);
                ManualSchedList?.Items.Add(item);
            }

            // 2) globally scheduled process names without a pinned instance
            foreach (string schedName in SchedulerService.BoundProcessNames)
            {
                // Skips names that already have a live pinned row from the first pass.
                if (displayed.Contains(schedName))
                    continue;

                // If the scheduler has no stored mask for the name, the row shows all cores
                // (_topo.AllCoreMask).
                ulong mask = SchedulerService.ProcessMasks.TryGetValue(schedName, out ulong storedMask) ? storedMask : _topo.AllCoreMask;
                string coreStr = MaskToCoreList(mask).Replace(b.hu.azm(), b.hu.bdf());

                string exePath = null;
                try
                {
                    // The running instances are looked up only to find an exe path for the icon.
                    // Every returned Process is disposed, and a failed lookup leaves exePath null.
                    var procs = Process.GetProcessesByName(schedName);
                    if (procs.Length > 0)
                    {
                        exePath = CoreSchedulingUtils.GetProcessExePath(procs[0].Id);
                        foreach (var proc in procs)
                            proc.Dispose();
                    }
                }
                catch
                {
                }
                var icon = ProcIconCache.Get(exePath ?? b.hu.azv());

                CoreSchedulingService.Instance.TryGetPrioritySettings(schedName, out var schedSettings);

                string idx = schedName.Length > 0 ? schedName[0].ToString().ToUpper() : b.hu.bav();

                var item = new
                {
                    Pid = b.hu.bdr(),
                    Name = schedName,
                    Mask = coreStr,
                    Priority = b.hu.bdh(),
                    MemPriority = schedSettings.Item1 ?? b.hu.bdn(),
                    NetPriority = schedSettings.Item2 ?? b.hu.bdo(),
                    State = b.hu.bds(),
                    Icon = icon,
                    FirstChar = idx
                };

                SchedProcessList.Items.Add(item);
                ManualSchedList?.Items.Add(item);
            }

            if (SchedCountText != null)
                SchedCountText.Text = $"{SchedProcessList.Items.Count}{b.hu.bdd()}";

            // Setting each column width to 0 and then to NaN (auto) makes the GridView measure
            // again and fit the new content. Setting NaN alone on a column that is already auto
            // would not resize it.
            if (SchedProcessList.View is GridView gridView)
            {
                foreach (var column in gridView.Columns)
                {
                    double original = column.Width;
                    column.Width = 0;
                    column.Width = double.NaN;
                }
            }

            if (ManualSchedList is not null)
                if (ManualSchedList.View is GridView manualGridView)
                {
                    foreach (var column in manualGridView.Columns)
                    {
                        double original = column.Width;
                        column.Width = 0;
                        column.Width = double.NaN;
                    }
                }
        }

        private void UpdateCpuStatus()
        {
            CpuCoresGrid.Children.Clear();
            // One cell per physical core; falls back to the logical CPU count.
            int physCount = _topo.PhysicalCoreCount > 0 ? _topo.PhysicalCoreCount : Environment.ProcessorCount;
            for (int i = 0; i < physCount; i++)
            {
                bool isHit;
                // With a highlight mask set, a cell lights only if that mask touches the physical
                // core. Without one, every cell lights when any PID is bound, and no cell lights
                // otherwise.
                if (_highlightMask != 0)
                {
                    isHit = CoreMaskMapper.MaskHitsPhysId(_topo, _highlightMask, i);
                }
                else
                {
                    isHit = CoreSchedulingService.Instance.BoundPids.Count > 0;
                }

                var border = new Border
                {
                    Background = isHit
                        ? new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81))
                        : new SolidColorBrush(Color.FromRgb(0x37, 0x41, 0x51)),
                    Margin = new Thickness(2),
                    Height = 24,
                    CornerRadius = new CornerRadius(4)
                };

                // The cell label is the P-core or E-core prefix followed by the physical index i.
                string coreType = CoreMaskMapper.IsPCore(_topo, i) ? b.hu.bbd() + i : b.hu.bcu() + i;
                var text = new System.Windows.Controls.TextBlock
                {
                    Text = coreType,
                    FontSize = 10,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                border.Child = text;
                CpuCoresGrid.Children.Add(border);
            }
        }

        /// <summary>把 64-bit 掩码渲染为按 P/E 核心分组的核心列表</summary>
        private string MaskToCoreList(ulong mask)
        {
            // Splits the mask into P-core and E-core index lists according to _topo, and formats
            // each list separately.
            var (pCores, eCores) = CoreMaskMapper.CoresFromMask(_topo, mask);

            // 将连续的核心编号合并为区间
            string FormatCores(List<int> cores, string prefix)
            {
                if (cores.Count == 0) return b.hu.azv();
                var groups = new List<string>();
                int start = cores[0];
                int end = cores[0];
                // The loop runs one step past the end so that the last run is closed. For cores
                // 0,1,2,5 it extends end from 0 up to 2, breaks at 5 to emit prefix+0, b.hu.bem(),
                // 2, and then emits prefix+5 when i reaches Count.
                for (int i = 1; i <= cores.Count; i++)
                {
                    if (i == cores.Count || cores[i] != end + 1)
                    {
                        groups.Add(start == end ? $"{prefix}{start}" : $"{prefix}{start}{b.hu.bem()}{end}");
                        if (i < cores.Count) start = cores[i];
                    }
                    if (i < cores.Count) end = cores[i];
                }
                return string.Join(b.hu.bcw(), groups);
            }

            string pStr = FormatCores(pCores, b.hu.bbd());
            string eStr = FormatCores(eCores, b.hu.bcu());

            // The E-core part and the b.hu.azm() separator are added only when the mask has
            // E-cores. Otherwise only the P-core string is returned.
            if (!string.IsNullOrEmpty(eStr))
                return $"{pStr}{b.hu.azm()}{eStr}";
            return pStr;
        }

        private void SchedProcessList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing the selection clears the highlight but leaves the checkboxes as they are.
            if (SchedProcessList.SelectedItem == null)
            {
                _highlightMask = 0;
                return;
            }

            try
            {
                // Handle both rows carrying a numeric PID and rows looked up by process name
                var item = SchedProcessList.SelectedItem;
                // Rows are anonymous objects, so their Pid and Name values are read through
                // reflection by property name.
                var pidProp = item.GetType().GetProperty(b.hu.bdt());
                var nameProp = item.GetType().GetProperty(b.hu.bdu());

                if (pidProp != null)
                {
                    var pidValue = pidProp.GetValue(item);
                    // A pinned row's Pid lists its PIDs as text; the first one leads to a live
                    // affinity read. A Pid that does not start with a number falls through to the
                    // name lookup below.
                    if (int.TryParse(pidValue?.ToString()?.Split(b.hu.bdm())[0], out int pid))
                    {
                        using Process p = Process.GetProcessById(pid);
                        ulong mask = (ulong)p.ProcessorAffinity.ToInt64();
                        _highlightMask = mask;
                        UpdateCoreCheckBoxesFromMask(mask);
                        return;
                    }
                }

                // A name that has no entry in SchedulerService.ProcessMasks leaves _highlightMask
                // and the checkboxes unchanged.
                if (nameProp != null)
                {
                    var name = nameProp.GetValue(item)?.ToString();
                    if (!string.IsNullOrEmpty(name) && SchedulerService.ProcessMasks.TryGetValue(name, out ulong mask))
                    {
                        _highlightMask = mask;
                        UpdateCoreCheckBoxesFromMask(mask);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void UpdateCoreCheckBoxesFromMask(ulong mask)
        {
            // _coreBoxBits[i] is the affinity bit for checkbox i. For example, bit 3 is checked
            // when mask is 0x8 or 0xF, and unchecked when mask is 0x7.
            for (int i = 0; i < _coreBoxes.Count; i++)
            {
                bool check = ((long)mask & (1L << _coreBoxBits[i])) != 0;
                _coreBoxes[i].IsChecked = check;
                // Restyles the matching card so that it follows the new checked state.
                UpdateCardByCheckBox(_coreBoxes[i]);
            }
        }

        private void ProcessSelect_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ProcessSelect.SelectedItem == null) return;

            string selected = ProcessSelect.SelectedItem.ToString();
            // Placeholder entries and empty text are ignored, so the checkboxes keep their current
            // state.
            if (selected == b.hu.bdv() || selected == b.hu.bdw() || string.IsNullOrEmpty(selected))
                return;

            // Text from b.hu.bdx() onward is cut off only when the marker appears after position
            // 0. Every occurrence of b.hu.bdy() is then removed to get the bare process name.
            int idx = selected.IndexOf(b.hu.bdx());
            string processName = selected;
            if (idx > 0)
            {
                processName = selected.Substring(0, idx);
            }
            processName = processName.Replace(b.hu.bdy(), b.hu.azv());

            // Only the first running instance with that name is read. If no instance is running,
            // the checkboxes are left as they are.
            var procs = Process.GetProcessesByName(processName);
            if (procs.Length > 0)
            {
                try
                {
                    // Show the process' real affinity (P and E bits).
                    ulong mask = (ulong)procs[0].ProcessorAffinity.ToInt64();
                    UpdateCoreCheckBoxesFromMask(mask);
                }
                catch { }
            }
            foreach (var proc in procs) proc.Dispose();
        }
        #endregion

        #region Preset loading and auto-detection

        /// <summary>
        /// Fetches the global game presets from ApiService. On success it stores them in
        /// _globalPresets and then rebuilds the manual game list and the recommendations. A missing
        /// service, a failed call or an exception leaves the previous presets and UI unchanged.
        /// </summary>
        private async Task LoadGlobalPresetsAsync()
        {
            try
            {
                PelsaNex.Client.Services.ApiService api = PelsaNex.Client.Services.ApiService.Instance;
                if (api == null) return;

                var (ok, presets, _) = await api.GetGlobalGamePresetsAsync();
                if (ok && presets != null)
                {
                    _globalPresets = presets;
                    // Invoke runs the rebuild on the page's UI thread, whichever thread the await
                    // resumed on.
                    Dispatcher.Invoke(() =>
                    {
                        InitManualGames();
                        InitPresetRecommends();
                    });
                }
            }
            catch
            {
            }
        }

        private void AutoDetectToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Toggle events are ignored until _initialized is set, so setting the initial
            // IsChecked while the page loads does not start or stop detection.
            if (!_initialized) return;
            StartAutoDetect();
        }

        private void AutoDetectToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            StopAutoDetect();
        }

        private void StartAutoDetect()
        {
            // A timer that is already running makes this a no-op, so BeginSession runs only once
            // per start.
            if (_autoDetectTimer != null)
                return;

            CoreSchedulingService.Instance.BeginSession();
            // Ticks fire on the UI thread every two seconds and call AutoDetectTick.
            _autoDetectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _autoDetectTimer.Tick += AutoDetectTick;
            _autoDetectTimer.Start();
        }

        private void StopAutoDetect()
        {
            // The field is set back to null so that a later StartAutoDetect builds a new timer and
            // begins a new session.
            _autoDetectTimer?.Stop();
            _autoDetectTimer = null;
        }
        #endregion
    }
}
