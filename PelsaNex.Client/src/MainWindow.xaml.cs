/*
 * Hosts the main window: three sidebar lists whose selected item's Tag decides which page goes
 * into ContentFrame, plus an account menu, a shell tray icon and a server heartbeat. The tray icon
 * is driven by raw Win32 calls through a hidden HwndSource. Its hook receives the icon's callbacks
 * and the popup menu's WM_COMMAND, so restore and exit both run through TrayWndProc. On Loaded the
 * window starts loading system info in the background, subscribes to ApiService events, starts the
 * heartbeat and defers the welcome or update notes. Every forced sign-out clears and saves the
 * stored token before exiting or reopening LoginWindow, and closing the window tears down the tray
 * icon and the scheduling services before ending the process (after a sign-out that reopened
 * LoginWindow, the process goes on with it).
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Threading;
using PelsaNex.Client.Services;
using PelsaNex.Client.Views;

namespace PelsaNex.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Zero-sized HwndSource that owns the tray icon and receives its callbacks. Null means no
        /// tray icon exists, which MinimizeBtn_Click checks before hiding the window.
        /// </summary>
        private HwndSource? _trayHelperWindow;
        /// <summary>
        /// Icon handle shown in the tray. RemoveTrayIcon releases it with DestroyIcon and resets it
        /// to IntPtr.Zero.
        /// </summary>
        private IntPtr _trayIconHandle = IntPtr.Zero;
        /// <summary>
        /// Win32 values passed to Shell_NotifyIcon, AppendMenu and TrackPopupMenu. WM_TRAYMESSAGE
        /// is the callback id given to the icon and matched again in TrayWndProc.
        /// </summary>
        private const uint NIM_ADD = 0x00000000;
        private const uint NIM_MODIFY = 0x00000001;
        private const uint NIM_DELETE = 0x00000002;
        private const uint NIF_MESSAGE = 0x00000001;
        private const uint NIF_ICON = 0x00000002;
        private const uint NIF_TIP = 0x00000004;
        private const uint WM_TRAYMESSAGE = 0x0464;
        private const uint WM_LBUTTONDBLCLK = 0x0203;
        private const uint WM_RBUTTONUP = 0x0205;
        private const uint WM_COMMAND = 0x0111;
        private const uint MF_STRING = 0x00000000;
        private const uint MF_SEPARATOR = 0x00000800;
        private const uint TPM_RIGHTBUTTON = 0x0002;
        private const uint TPM_BOTTOMALIGN = 0x0020;

        /// <summary>
        /// Created by StartHeartbeat, and stays null when no token exists at load time.
        /// </summary>
        private DispatcherTimer? _heartbeatTimer;
        /// <summary>
        /// Keeps one CoreSchedulingPage alive across navigation so its state survives. Every other
        /// page is rebuilt on each selection.
        /// </summary>
        private CoreSchedulingPage? _corePageCache;

        /// <summary>
        /// Managed mirror of the shell's icon data. Strings are marshalled as fixed-size Unicode
        /// buffers, and cbSize is filled from Marshal.SizeOf so the shell knows which layout it was
        /// given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public uint uVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public uint dwInfoFlags;
        }

        /// <summary>
        /// Win32 imports used only by the tray icon and its popup menu.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA pnid);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadIcon(IntPtr hInstance, string lpIconName);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool TrackPopupMenu(
            IntPtr hMenu, uint uFlags, int x, int y, int nReserved, IntPtr hWnd, IntPtr lprc);

        [DllImport("user32.dll")]
        private static extern IntPtr CreatePopupMenu();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, uint uIDNewItem, string lpNewItem);

        [DllImport("user32.dll")]
        private static extern bool DestroyMenu(IntPtr hMenu);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr ExtractAssociatedIcon(IntPtr hInst, string lpIconPath, out ushort lpiIcon);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Any failure of the server logout is ignored, so the local sign-out always happens: the
        /// token is cleared and saved, LoginWindow opens and this window closes.
        /// </summary>
        private async void LogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            try { await ApiService.Instance.LogoutAsync(); } catch { }
            AuthConfigService.SavedToken = null;
            AuthConfigService.Save();
            var login = new LoginWindow();
            login.Show();
            this.Close();
        }

        /// <summary>
        /// This handler and LogoutMenuItem_Click both forward to LogoutBtn_Click, so every logout
        /// control shares one path.
        /// </summary>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            LogoutBtn_Click(sender, e);
        }

        private void AccountInfoBorder_Click(object sender, MouseButtonEventArgs e)
        {
            // Marks the click handled and opens the menu on a later dispatcher pass, after the
            // current mouse event has finished routing.
            e.Handled = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AccountContextMenu.PlacementTarget = AccountInfoBorder;
                AccountContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                AccountContextMenu.IsOpen = true;
            }));
        }

        public void OpenProfileWindow()
        {
            // ShowDialog blocks until the profile window closes, and Owner keeps that window tied
            // to this one.
            var win = new ProfileWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void ProfileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenProfileWindow();
        }

        private void LogoutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LogoutBtn_Click(sender, e);
        }

        private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Hides into the tray only when the helper window exists. Without it there is no tray
            // menu or double-click to call RestoreFromTray, so the window is only minimized and
            // stays on the taskbar.
            if (_trayHelperWindow != null)
            {
                this.WindowState = WindowState.Minimized;
                this.Hide();
            }
            else
            {
                this.WindowState = WindowState.Minimized;
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmExitDuringDetect())
                return;
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Returns true unconditionally, so the checks in CloseBtn_Click and OnClosing never block
        /// an exit.
        /// </summary>
        private bool ConfirmExitDuringDetect()
        {
            return true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The base handler runs first, and the exit check can still cancel the close after it.
            base.OnClosing(e);
            if (!ConfirmExitDuringDetect())
            {
                e.Cancel = true;
                return;
            }
            // Each cleanup step sits in its own try, so a failure in one does not skip the others.
            // Unless a sign-out has just opened LoginWindow, Environment.Exit then ends the process
            // at once with code 0; after a sign-out the process goes on with the login window.
            _heartbeatTimer?.Stop();
            RemoveTrayIcon();
            try { InterruptIsolationService.Disable(false, false); } catch { }
            try { CoreSchedulingPage.StopAllScheduling(); } catch { }
            if (!Application.Current.Windows.OfType<LoginWindow>().Any()) Environment.Exit(0);
        }

        private void InitTrayIcon()
        {
            try
            {
                // A zero-sized HwndSource gives the tray icon a window handle. Its hook,
                // TrayWndProc, receives the icon's callback messages and the popup menu's
                // commands.
                var param = new HwndSourceParameters(Project.hu.azx())
                {
                    Width = 0,
                    Height = 0,
                    WindowStyle = 0,
                    ExtendedWindowStyle = 0x80,
                    HwndSourceHook = TrayWndProc
                };
                _trayHelperWindow = new HwndSource(param);

                // The path falls back from ProcessPath to the main module's file name, then to a
                // fixed string. An empty or missing path makes ExtractIconFromExe return
                // IntPtr.Zero, and the stock icon from LoadIcon is used instead.
                string exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? Project.hu.azv();
                _trayIconHandle = ExtractIconFromExe(exePath);
                if (_trayIconHandle == IntPtr.Zero)
                {
                    _trayIconHandle = LoadIcon(IntPtr.Zero, Project.hu.azy());
                }

                // uID 1 together with the helper handle identifies the icon, and RemoveTrayIcon
                // deletes it using the same pair.
                var nid = new NOTIFYICONDATA
                {
                    cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                    hWnd = _trayHelperWindow.Handle,
                    uID = 1,
                    uFlags = NIF_ICON | NIF_MESSAGE | NIF_TIP,
                    uCallbackMessage = WM_TRAYMESSAGE,
                    hIcon = _trayIconHandle,
                    szTip = Project.hu.azz()
                };

                Shell_NotifyIcon(NIM_ADD, ref nid);

                // Once the icon is added, any minimize, including from the taskbar button, hides
                // the window. This handler is attached only when tray setup gets this far.
                this.StateChanged += (s, e) =>
                {
                    if (WindowState == WindowState.Minimized)
                    {
                        Hide();
                    }
                };
            }
            catch (Exception ex)
            {
                // A failure records only a timestamp and the exception type name, in a log file
                // under the roaming AppData folder. A logging failure is swallowed too, so startup
                // continues.
                try
                {
                    string logDir = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        Project.hu.azg(), Project.hu.azh());
                    System.IO.Directory.CreateDirectory(logDir);
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(logDir, Project.hu.baa()),
                        $"{Project.hu.azj()}{DateTime.Now.ToString(Project.hu.azp())}{Project.hu.azr()}{ex.GetType().Name}{Project.hu.azm()}");
                }
                catch { }
            }
        }

        private IntPtr ExtractIconFromExe(string exePath)
        {
            try
            {
                // Returns IntPtr.Zero for a null, empty or missing path, a failed extraction or
                // any exception, so the caller only needs to test for zero.
                if (!string.IsNullOrEmpty(exePath) && System.IO.File.Exists(exePath))
                {
                    IntPtr hIcon = ExtractAssociatedIcon(IntPtr.Zero, exePath, out _);
                    if (hIcon != IntPtr.Zero)
                    {
                        return hIcon;
                    }
                }
            }
            catch { }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Icon callbacks carry the mouse message in lParam: a double-click restores the window and
        /// a right-button release opens the menu. WM_COMMAND carries the menu item id chosen in
        /// ShowTrayContextMenu.
        /// </summary>
        private IntPtr TrayWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_TRAYMESSAGE)
            {
                uint ev = (uint)lParam.ToInt32();
                if (ev == WM_LBUTTONDBLCLK)
                {
                    RestoreFromTray();
                    handled = true;
                }
                else if (ev == WM_RBUTTONUP)
                {
                    ShowTrayContextMenu();
                    handled = true;
                }
            }
            else if (msg == (int)WM_COMMAND)
            {
                uint cmd = (uint)wParam.ToInt32();
                if (cmd == 1001) RestoreFromTray();
                else if (cmd == 1002) ExitFromTray();
                // Every WM_COMMAND is marked handled, including ids other than 1001 and 1002.
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void ShowTrayContextMenu()
        {
            // The menu is rebuilt on each right-click: id 1001 restores, 1002 exits, and a
            // separator sits between them. The chosen id comes back to TrayWndProc as WM_COMMAND.
            IntPtr hMenu = CreatePopupMenu();
            AppendMenu(hMenu, MF_STRING, 1001, Project.hu.bab());
            AppendMenu(hMenu, MF_SEPARATOR, 0, Project.hu.azv());
            AppendMenu(hMenu, MF_STRING, 1002, Project.hu.bac());

            GetCursorPos(out POINT pt);
            // The helper window is brought to the foreground first so the menu closes when the
            // user clicks elsewhere.
            SetForegroundWindow(_trayHelperWindow?.Handle ?? IntPtr.Zero);
            // Without TPM_RETURNCMD the selection is posted to the helper window as WM_COMMAND
            // rather than returned. The call returns once the menu is dismissed, after which the
            // menu is destroyed.
            TrackPopupMenu(
                hMenu,
                TPM_RIGHTBUTTON | TPM_BOTTOMALIGN,
                pt.X, pt.Y, 0,
                _trayHelperWindow?.Handle ?? IntPtr.Zero,
                IntPtr.Zero
            );
            DestroyMenu(hMenu);
        }

        private void RemoveTrayIcon()
        {
            try
            {
                // Deletes the icon while the helper handle that identifies it is still valid, then
                // disposes the window and nulls the field, so a second call skips this block.
                if (_trayHelperWindow != null)
                {
                    var nid = new NOTIFYICONDATA
                    {
                        cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                        hWnd = _trayHelperWindow.Handle,
                        uID = 1
                    };
                    Shell_NotifyIcon(NIM_DELETE, ref nid);
                    _trayHelperWindow.Dispose();
                    _trayHelperWindow = null;
                }
                // The icon handle is released separately, so it is freed even when no helper
                // window was created.
                if (_trayIconHandle != IntPtr.Zero)
                {
                    DestroyIcon(_trayIconHandle);
                    _trayIconHandle = IntPtr.Zero;
                }
            }
            catch { }
        }

        /// <summary>
        /// Show comes first because a hidden window cannot be activated. The minimized state is
        /// then undone and the window brought forward.
        /// </summary>
        private void RestoreFromTray()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Removes the icon before Shutdown so it does not linger in the notification area.
        /// </summary>
        private void ExitFromTray()
        {
            RemoveTrayIcon();
            Application.Current.Shutdown();
        }

        // 返回当前选中的页面标识
        public string GetCurrentPageTag()
        {
            // Lists are checked in order, and the first selected item with a Tag wins.
            // NavMenu_SelectionChanged keeps at most one list selected. With no selection, the
            // fallback string is returned.
            foreach (var nav in new[] { NavMenu, NavMenu2, NavMenu3 })
            {
                if (nav.SelectedItem is ListBoxItem selected && selected.Tag != null)
                    return selected.Tag.ToString() ?? Project.hu.azv();
            }
            return Project.hu.azv();
        }

        // 外部页面导航到指定页面（Tag 匹配）
        public void NavigateTo(string title)
        {
            // Only selects the item; the resulting SelectionChanged does the navigation. The first
            // item whose Tag text matches is used, and with no match nothing changes.
            foreach (var nav in new[] { NavMenu, NavMenu2, NavMenu3 })
            {
                for (int i = 0; i < nav.Items.Count; i++)
                {
                    if (nav.Items[i] is ListBoxItem item && item.Tag?.ToString() == title)
                    {
                        nav.SelectedIndex = i;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Setting -1 on each list raises SelectionChanged with no selected item, so the handler
        /// does not navigate.
        /// </summary>
        private void ClearAllNavSelection()
        {
            NavMenu.SelectedIndex = -1;
            NavMenu2.SelectedIndex = -1;
            NavMenu3.SelectedIndex = -1;
        }

        private static void InvokeClick(object target, string method)
        {
            // Finds a non-public instance method by name through reflection and calls it with two
            // null arguments, matching a sender/event-args handler. If no such method exists, the
            // null-conditional makes the call a no-op.
            target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(target, new object?[] { null, null });
        }

        /// <summary>
        /// 主窗口级滚轮转发：从命中元素向上查找最近的 ScrollViewer，
        /// 若该 ScrollViewer 可滚动则按滚轮方向滚动并吞掉事件。
        /// </summary>
        private void RootGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Hit-tests at the pointer and walks up the visual parents to the nearest
            // ScrollViewer. Only that viewer is considered, even if an outer one could scroll.
            var hit = System.Windows.Media.VisualTreeHelper.HitTest(this, e.GetPosition(this));
            if (hit == null) return;

            var sv = (ScrollViewer?)null;
            for (var source = hit.VisualHit; source != null; source = System.Windows.Media.VisualTreeHelper.GetParent(source))
            {
                if (source is ScrollViewer s)
                {
                    sv = s;
                    break;
                }
            }
            if (sv == null || sv.ScrollableHeight <= 0) return;

            // Each notch moves 48 units, up when Delta is positive, clamped to
            // 0..ScrollableHeight. For example, with ScrollableHeight 100 and offset 80, scrolling
            // down gives 80 + 48 = 128, which is clamped to 100.
            const double step = 48;
            double delta = e.Delta > 0 ? -step : step;
            double newOffset = Math.Max(0, Math.Min(sv.ScrollableHeight, sv.VerticalOffset + delta));
            sv.ScrollToVerticalOffset(newOffset);
            // Marking the event handled stops the inner control's own wheel handling, so each
            // notch scrolls only once.
            e.Handled = true;
        }

        /// <summary>
        /// 深度优先查找第一个垂直滚动条未折叠且可滚动的 ScrollViewer。
        /// </summary>
        private static ScrollViewer? FindFirstScrollViewer(System.Windows.DependencyObject root)
        {
            // A viewer counts only if its vertical bar is not collapsed and it has room to scroll.
            // Otherwise the children are searched depth-first in visual order, returning the first
            // match or null.
            if (root is ScrollViewer scrollViewer
                && scrollViewer.ComputedVerticalScrollBarVisibility != System.Windows.Visibility.Collapsed
                && scrollViewer.ScrollableHeight > 0)
            {
                return scrollViewer;
            }

            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                var found = FindFirstScrollViewer(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// One-shot flag: when set, the next selection change is ignored and the flag is cleared.
        /// </summary>
        private bool _navLockSuppress = false;
        private void NavMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_navLockSuppress)
            {
                _navLockSuppress = false;
                return;
            }

            var lb = sender as ListBox;
            // A change that leaves this list with no selection, such as another list clearing it,
            // falls through without navigating.
            if (lb?.SelectedItem is ListBoxItem selectedItem)
            {
                // 清除其他两个菜单的选中状态
                if (lb != NavMenu) NavMenu.SelectedIndex = -1;
                if (lb != NavMenu2) NavMenu2.SelectedIndex = -1;
                if (lb != NavMenu3) NavMenu3.SelectedIndex = -1;

                // The Tag is compared against fixed strings. A missing Tag becomes the fallback
                // string and ends in the placeholder branch.
                string title = selectedItem.Tag?.ToString() ?? Project.hu.azv();
                if (title == Project.hu.bad())
                {
                    ContentFrame.Navigate(new OptimizePage());
                }
                else if (title == Project.hu.bae())
                {
                    ContentFrame.Navigate(new HomePage());
                }
                else if (title == Project.hu.baf())
                {
                    ContentFrame.Navigate(new SystemOverviewPage());
                }
                else if (title == Project.hu.bag())
                {
                    try
                    {
                        // The core page is built once and then reused. If construction throws, the
                        // message and stack trace are shown and the cache is reset, so the next
                        // selection tries again.
                        if (_corePageCache == null)
                            _corePageCache = new CoreSchedulingPage();
                        ContentFrame.Navigate(_corePageCache);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(Project.hu.bah() + ex.Message + Project.hu.azm() + ex.StackTrace,
                            Project.hu.bai(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        _corePageCache = null;
                    }
                }
                else if (title == Project.hu.baj())
                {
                    ContentFrame.Navigate(new InterruptIsolationPage());
                }
                else if (title == Project.hu.bak())
                {
                    ContentFrame.Navigate(new TextBlock
                    {
                        Text = Project.hu.bal(),
                        Foreground = System.Windows.Media.Brushes.Gray,
                        FontSize = 24,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    });
                }
                else if (title == Project.hu.bam())
                {
                    ContentFrame.Navigate(new SettingsPage());
                }
                else
                {
                    // Unmatched tags get grey placeholder text with the tag placed between two
                    // fixed strings.
                    ContentFrame.Navigate(new TextBlock
                    {
                        Text = Project.hu.ban() + title + Project.hu.bao(),
                        Foreground = System.Windows.Media.Brushes.Gray,
                        FontSize = 24,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    });
                }
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            // Selecting the first item raises SelectionChanged, which loads the initial page.
            NavMenu.SelectedIndex = 0;
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Shows the assembly version as its four parts joined by one separator string. A
            // missing version leaves those parts empty.
            VersionText.Text = $"{Project.hu.bap()}{ver?.Major}{Project.hu.baq()}{ver?.Minor}{Project.hu.baq()}{ver?.Build}{Project.hu.baq()}{ver?.Revision}";

            this.Loaded += async (s, e) =>
            {
                // The tray icon and the welcome dialog are skipped in any of the App auto modes.
                if (!App.AutoOptimizeMode && !App.AutoNavMode && !App.AutoUiTestMode && !App.AutoUpdateMode && !App.AutoTimerVerifyMode)
                {
                    InitTrayIcon();
                }

                // System info loads on a thread-pool thread so the window is not held up, and any
                // error is discarded.
                _ = Task.Run(() =>
                {
                    try
                    {
                        SystemInfoService.LoadStaticInfo();
                        SystemInfoService.RefreshDynamic();
                    }
                    catch { }
                });

                if (!string.IsNullOrEmpty(ApiService.Instance.Token))
                {
                    _ = ApiService.Instance.ReportStatsAsync(Project.hu.csh());
                }

                // 监听服务器踢出/封禁事件
                ApiService.Instance.OnUserBanned += (msg) =>
                {
                    // 账号被封禁，清除登录状态并退出
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // ApiService may raise these events off the UI thread, so the handlers
                        // marshal through Dispatcher.Invoke. The saved token is cleared and
                        // persisted before shutdown.
                        AuthConfigService.SavedToken = null;
                        AuthConfigService.Save();
                        Application.Current.Shutdown();
                    }));
                };
                Action<string> onMaintenance = (msg) =>
                {
                    // 收到维护通知，清除登录状态并返回登录窗口
                    Dispatcher.Invoke(new Action(() =>
                    {
                        HandyControl.Controls.Growl.Warning(msg, Project.hu.azv());
                        AuthConfigService.SavedToken = null;
                        AuthConfigService.Save();
                        var login = new LoginWindow();
                        login.Show();
                        this.Close();
                    }));
                };
                ApiService.Instance.OnMaintenance += onMaintenance;
                Closed += (_, _) => ApiService.Instance.OnMaintenance -= onMaintenance;
                ApiService.Instance.OnMaintenancePending += (msg) =>
                {
                    // 维护预告，仅提示
                    Dispatcher.Invoke(new Action(() =>
                    {
                        HandyControl.Controls.Growl.Info(msg, Project.hu.azv());
                    }));
                };

                // StartHeartbeat returns at once when there is no token.
                StartHeartbeat();
                if (!App.AutoOptimizeMode && !App.AutoNavMode && !App.AutoUiTestMode && !App.AutoUpdateMode && !App.AutoTimerVerifyMode)
                {
                    // BeginInvoke runs the welcome check after the Loaded handler has returned.
                    Dispatcher.BeginInvoke(new Action(() => ShowWelcomeIfNeeded()));
                }
            };
        }

        /// <summary>
        /// 设置侧边栏显示的用户名
        /// </summary>
        public void SetUsername(string username)
        {
            if (!string.IsNullOrEmpty(username))
            {
                UsernameTextBlock.Text = username;
                // The first character, uppercased, becomes the avatar letter: "user" gives "U". It
                // stays until LoadUserAvatarAsync replaces it with an image. A null or empty name
                // changes nothing.
                AvatarText.Text = username.Substring(0, 1).ToUpper();
                _ = LoadUserAvatarAsync();
            }
        }

        private async Task LoadUserAvatarAsync()
        {
            try
            {
                var (ok, profile, _) = await ApiService.Instance.GetUserProfileAsync();
                if (ok && profile != null && !string.IsNullOrEmpty(profile.Avatar))
                {
                    string baseUrl = ApiService.Instance.GetBaseUrl();
                    // Trailing slashes are trimmed from the base, so an avatar path starting with
                    // '/' joins with a single slash.
                    string avatarUrl = baseUrl.TrimEnd('/') + profile.Avatar;
                    // The image is set on the UI thread. A bad URI or image error leaves the
                    // letter avatar in place.
                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            AvatarImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(avatarUrl));
                            AvatarImage.Visibility = Visibility.Visible;
                            AvatarText.Visibility = Visibility.Collapsed;
                        }
                        catch { }
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// 启动心跳定时器（每 1 分钟发一次）
        /// </summary>
        private void StartHeartbeat()
        {
            if (string.IsNullOrEmpty(ApiService.Instance.Token))
                return;

            // Any earlier timer is stopped before being replaced, so repeated calls leave only one
            // timer running.
            _heartbeatTimer?.Stop();
            _heartbeatTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60)
            };
            // Tick fires on the UI thread every 60 seconds. SendHeartbeatAsync catches its own
            // errors, so this async handler does not throw.
            _heartbeatTimer.Tick += async (s, e) =>
            {
                await SendHeartbeatAsync();
            };
            _heartbeatTimer.Start();

            // 启动时立即发报一次
            _ = SendHeartbeatAsync();
        }

        private void ShowWelcomeIfNeeded()
        {
            try
            {
                // Pending update notes take priority over the first-run check. They are cleared
                // before showing, so they appear only once.
                if (!string.IsNullOrEmpty(App.PendingUpdateNotes))
                {
                    string notes = App.PendingUpdateNotes;
                    App.PendingUpdateNotes = null;
                    WelcomeWindow.ShowUpdateNotes(notes);
                    return;
                }

                string liteDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Project.hu.azg(), Project.hu.bar());
                string marker = System.IO.Path.Combine(liteDir, Project.hu.bas());
                // The marker file's existence records that first run has happened; its content is
                // just a timestamp. If writing it fails, the welcome shows now and again on the
                // next launch.
                if (!System.IO.File.Exists(marker))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(liteDir);
                        System.IO.File.WriteAllText(marker, DateTime.Now.ToString(Project.hu.azp()));
                    }
                    catch { }
                    WelcomeWindow.ShowFirstRun();
                }
            }
            catch { }
        }

        /// <summary>
        /// 发送心跳上报到服务端
        /// </summary>
        private async Task SendHeartbeatAsync()
        {
            try
            {
                // Sends the OS version string and gets back a success flag with an optional
                // message.
                var (ok, message) = await ApiService.Instance.HeartbeatAsync(
                    Environment.OSVersion.VersionString);

                // 如果被踢出或封禁，返回 ok=false
                if (!ok && message != null)
                {
                    // 检查是否是封禁/失效错误
                    if (message.Contains(Project.hu.csi()) || message.Contains(Project.hu.csj()))
                    {
                        // If a failure message contains either of two marker strings, the token is
                        // cleared and saved and the app shuts down. The return skips the check
                        // below.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            AuthConfigService.SavedToken = null;
                            AuthConfigService.Save();
                            Application.Current.Shutdown();
                        }));
                        return;
                    }
                }

                // 如果用户未找到（被踢出），弹出登录框
                if (!ok && message != null && message.Contains(Project.hu.csk()))
                {
                    // A third marker string leads back to LoginWindow with a warning instead of
                    // exiting. Any other failure is ignored, and the next tick tries again.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        HandyControl.Controls.Growl.Warning(Project.hu.bau(), Project.hu.azv());
                        AuthConfigService.SavedToken = null;
                        AuthConfigService.Save();
                        var login = new LoginWindow();
                        login.Show();
                        this.Close();
                    }));
                }
            }
            catch { }
        }
    }
}
