/*
 * Fills a program picker with running process names, switches the page between auto, manual and
 * CCD modes, and keeps core checkboxes, their cards and a count line in step. A mode switch is
 * saved through SchedulerService first, then reshapes panel visibility and the grid, and refreshes
 * the process list. Every core-selection handler changes _coreBoxes, restyles the matching card in
 * _coreCards, and ends by recounting. _coreBoxes and _coreBoxBits are read by the same index, so
 * the two lists must stay aligned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelsaNex.Client.Models;
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Views
{
    public partial class CoreSchedulingPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// One client shared by every page instance; any request through it fails after 8 seconds.
        /// </summary>
        private static readonly HttpClient _iconHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// Lets at most 5 holders in at once; each Wait must be paired with a Release or the slots
        /// run out.
        /// </summary>
        private static readonly SemaphoreSlim _iconSemaphore = new SemaphoreSlim(5, 5);
        /// <summary>
        /// Resolves to an IconCache folder under the user's roaming AppData, inside an PelsaNex
        /// folder.
        /// </summary>
        private static readonly string _iconCacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelsaNex", "IconCache");
        /// <summary>
        /// Concurrent because it is static and may be filled from several threads at once.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapSource> _iconCache = new ConcurrentDictionary<string, BitmapSource>();

        /// <summary>
        /// Process names without the .exe suffix, matched case-insensitively.
        /// </summary>
        private static readonly HashSet<string> HotGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "cs2","valorant","VALORANT-Win64-Shipping","League of Legends","r5apex",
            "FortniteClient-Win64-Shipping","GTA5","RainbowSix","Overwatch","TslGame",
            "dota2","eldenring","Cyberpunk2077","javaw","RocketLeague"
        };

        // ==================== 进程列表加载 ====================

        private void LoadProcessList()
        {
            // Names are compared case-insensitively and without .exe, because Process.ProcessName
            // has no extension.
            var critical = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "System","Idle","svchost","csrss","wininit","services","lsass","smss",
                "dwm","explorer","taskmgr","fontdrvhost","conhost","dllhost","msdtc",
                "spoolsv","SearchIndexer","audiodg","MsMpEng","SecurityHealthService",
                "TabTip","TextInputHost","ctfmon","RuntimeBroker","sihost"
            };

            // Several instances of one program collapse to one entry, and ".exe" is added for
            // display, so "chrome" running 12 times gives a single "chrome.exe".
            var processes = Process.GetProcesses()
                .Where(p => !string.IsNullOrEmpty(p.ProcessName) && !critical.Contains(p.ProcessName))
                .GroupBy(p => p.ProcessName)
                .Select(g => g.First())
                .Select(p => p.ProcessName + ".exe")
                .Distinct()
                .OrderBy(x => x)
                .ToList();

            // The prompt string always sits at index 0, so real process names start at index 1.
            ProcessSelect.Items.Clear();
            ProcessSelect.Items.Add(AppStrings.CoreSched_SelectTarget);
            foreach (var p in processes)
                ProcessSelect.Items.Add(p);
            ProcessSelect.SelectedIndex = 0;
        }

        private void RefreshProcessAndCpuStatus()
        {
            // Each refresh has its own try, so a failing process update still lets the CPU status
            // update run; all exceptions are dropped silently.
            try
            {
                UpdateSchedProcessList();
            }
            catch
            {
            }
            try
            {
                UpdateCpuStatus();
            }
            catch
            {
            }
        }

        // ==================== 模式切换 ====================

        private void ModeAutoBtn_Click(object sender, RoutedEventArgs e) => SwitchMode(SchedulerMode.Auto);

        private void ModeManualBtn_Click(object sender, RoutedEventArgs e) => SwitchMode(SchedulerMode.Manual);

        private void ModeCcdBtn_Click(object sender, RoutedEventArgs e) => SwitchMode(SchedulerMode.Ccd);

        /// <summary>分段选择：第一项为 CCD 调度，第二项为手动调度。</summary>
        private void SchedulerModeControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_initialized) return;
            SwitchMode(SchedulerModeControl.SelectedIndex == 0 ? SchedulerMode.Ccd : SchedulerMode.Manual);
        }

        private void SwitchMode(SchedulerMode mode)
        {
            _currentMode = mode;
            // The mode is saved before the UI changes, so it is stored even if a later step
            // throws.
            SchedulerService.CurrentMode = (int)mode;
            SchedulerService.Save();
            UpdateModeNavButtons();

            AutoModePanel.Visibility = _currentMode == SchedulerMode.Auto ? Visibility.Visible : Visibility.Collapsed;
            ManualModePanel.Visibility = _currentMode == SchedulerMode.Manual ? Visibility.Visible : Visibility.Collapsed;
            CcdModePanel.Visibility = _currentMode == SchedulerMode.Ccd ? Visibility.Visible : Visibility.Collapsed;

            bool isAuto = _currentMode == SchedulerMode.Auto;
            bool isManual = _currentMode == SchedulerMode.Manual;
            // All three modes make this true, so the left panel is always hidden, column 0 shrinks
            // to 0 and RightPanel spans both columns.
            bool isFullWidth = _currentMode == SchedulerMode.Auto || _currentMode == SchedulerMode.Manual || _currentMode == SchedulerMode.Ccd;

            SharedGamePanel.Visibility = isAuto ? Visibility.Collapsed : Visibility.Visible;

            LeftPanel.Visibility = isFullWidth ? Visibility.Collapsed : Visibility.Visible;
            MainGridCol0.Width = isFullWidth ? new GridLength(0) : new GridLength(230);
            Grid.SetColumnSpan(RightPanel, isFullWidth ? 2 : 1);

            // Only CCD mode shows the shared process list; manual mode uses ManualSchedPanel
            // instead.
            SharedProcessList.Visibility = (isAuto || isManual) ? Visibility.Collapsed : Visibility.Visible;
            if (ManualSchedPanel != null)
                ManualSchedPanel.Visibility = isManual ? Visibility.Visible : Visibility.Collapsed;

            // Auto mode skips the process refresh; CCD mode refreshes the list before InitCcdMode
            // runs.
            if (!isAuto) UpdateSchedProcessList();
            if (_currentMode == SchedulerMode.Ccd) InitCcdMode();
        }

        private void UpdateModeNavButtons()
        {
            // New brushes are built on every call; the gradient runs at a 45-degree angle.
            var activeBg = new LinearGradientBrush(Color.FromRgb(124, 58, 237), Color.FromRgb(139, 92, 246), 45);
            var activeFg = Brushes.White;
            var inactiveBg = Brushes.Transparent;
            var inactiveFg = new SolidColorBrush(Color.FromRgb(148, 163, 184));

            ModeAutoBtn.Background = _currentMode == SchedulerMode.Auto ? activeBg : inactiveBg;
            ModeAutoBtn.Foreground = _currentMode == SchedulerMode.Auto ? activeFg : inactiveFg;
            ModeManualBtn.Background = _currentMode == SchedulerMode.Manual ? activeBg : inactiveBg;
            ModeManualBtn.Foreground = _currentMode == SchedulerMode.Manual ? activeFg : inactiveFg;
            ModeCcdBtn.Background = _currentMode == SchedulerMode.Ccd ? activeBg : inactiveBg;
            ModeCcdBtn.Foreground = _currentMode == SchedulerMode.Ccd ? activeFg : inactiveFg;

            // A mode outside these three cases leaves the previous title and description text in
            // place.
            switch (_currentMode)
            {
                case SchedulerMode.Auto:
                    ModeTitleText.Text = AppStrings.CoreSched_AutoMode;
                    ModeDescText.Text = AppStrings.CoreSched_AutoDesc;
                    break;
                case SchedulerMode.Manual:
                    ModeTitleText.Text = AppStrings.CoreSched_ManualMode;
                    ModeDescText.Text = AppStrings.CoreSched_ManualDesc;
                    break;
                case SchedulerMode.Ccd:
                    ModeTitleText.Text = AppStrings.CoreSched_CcdMode;
                    ModeDescText.Text = AppStrings.CoreSched_CcdDesc;
                    break;
            }
        }

        // ==================== 核心选择 ====================

        private void SelectAllBtn_Click(object sender, RoutedEventArgs e) => SetAllCores(true);

        private void SelectBigBtn_Click(object sender, RoutedEventArgs e) => SelectByType(true, false);

        private void SelectSmallBtn_Click(object sender, RoutedEventArgs e) => SelectByType(false, true);

        private void InvertCoresBtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _coreBoxes)
            {
                // IsChecked is bool?, so an indeterminate (null) box stays null when inverted.
                cb.IsChecked = !cb.IsChecked;
                UpdateCardByCheckBox(cb);
            }
            UpdateSelectedCoreInfo();
        }

        private void SetAllCores(bool check)
        {
            foreach (var cb in _coreBoxes)
            {
                cb.IsChecked = check;
                UpdateCardByCheckBox(cb);
            }
            UpdateSelectedCoreInfo();
        }

        private void SelectByType(bool big, bool small)
        {
            for (int i = 0; i < _coreBoxes.Count; i++)
            {
                // Reads the core bit from _coreBoxBits at the box's index. Big selects boxes where
                // IsPCoreThread returns true, small those where it returns false, and passing true
                // for both checks every box.
                bool isPCore = !CoreMaskMapper.IsPCoreThread(_topo, _coreBoxBits[i]);
                _coreBoxes[i].IsChecked = (big && !isPCore) || (small && isPCore);
                UpdateCardByCheckBox(_coreBoxes[i]);
            }
            UpdateSelectedCoreInfo();
        }

        private void UpdateSelectedCoreInfo()
        {
            if (SelectedCoreInfo == null) return;
            // Only boxes that are strictly true are counted; null counts as unchecked.
            int count = _coreBoxes.Count(cb => cb.IsChecked == true);
            int total = _coreBoxes.Count;
            // With 16 boxes, 16 checked shows the all-threads text, 0 shows the none text, and 5
            // shows the count text. No boxes at all also gives the none text, because the first
            // branch needs total > 0.
            if (count == total && total > 0)
                SelectedCoreInfo.Text = $"{AppStrings.CoreSched_SelectedCores}{count}{AppStrings.CoreSched_AllThreads}";
            else if (count == 0)
                SelectedCoreInfo.Text = AppStrings.CoreSched_SelectNone;
            else
                SelectedCoreInfo.Text = $"{AppStrings.CoreSched_SelectedCores}{count}{AppStrings.CoreSched_SelectThreads}";
        }

        private void UpdateCardByCheckBox(CheckBox cb)
        {
            // Tag must hold a boxed int core index that is also a key in _coreCards; otherwise the
            // card is left unstyled.
            if (cb.Tag is int coreIdx && _coreCards.TryGetValue(coreIdx, out var card))
            {
                // A thread that is not a P-core thread gets the E-core style.
                bool isE = !CoreMaskMapper.IsPCoreThread(_topo, coreIdx);
                UpdateCoreCardStyle(card, cb.IsChecked == true, isE);
            }
        }

        // ==================== CCD 模式 ====================

        private void CcdCard0_Click(object sender, RoutedEventArgs e) => SelectCcd(0);
    }
}
