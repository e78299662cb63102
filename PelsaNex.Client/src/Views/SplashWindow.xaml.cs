/*
 * Shows the splash, runs startup checks and any update, then fades into the login window. Loaded
 * starts either a short auto-skip or RunDetectionAsync. RunDetectionAsync runs the basic checks,
 * advances the progress beam in steps and awaits CheckAndApplyUpdateAsync. That method tries the
 * incremental update first and falls back to the full software update; it may shut the application
 * down once an updater is launched. Every path ends in FinishToLogin, which the _finished flag
 * limits to a single run. SetStatus and AdvanceBeam can be called from any thread because they
 * marshal themselves to the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Views
{
    /// <summary>闪屏：光带从左向右推进 → 渐褪切换登录窗。</summary>
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Matches the 420-wide track Border in the XAML, so a percentage maps to pixels: 35% gives
        /// 147 and 45% gives 189.
        /// </summary>
        private const double BeamTrackWidth = 420d;
        /// <summary>
        /// Guards FinishToLogin so the fade and the new LoginWindow happen once, even if the
        /// auto-skip and error paths both reach it.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Stretches delays eightfold in slow mode: 300 ms becomes 2400 ms, 400 ms becomes 3200 ms.
        /// </summary>
        private int Slow(int ms) => _slow ? ms * 8 : ms;
        /// <summary>
        /// Set once, when the field initializer runs before the constructor body, so the
        /// constructor's diagnostic branch can already read it.
        /// </summary>
        private readonly bool _slow = System.Environment.GetEnvironmentVariable(b.hu.bnk()) == b.hu.bnl();

        public SplashWindow()
        {
            InitializeComponent();
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // The null-conditional accesses leave the number parts blank instead of throwing if
            // the assembly has no version.
            VerText.Text = $"{b.hu.bnm()}{ver?.Major}{b.hu.baq()}{ver?.Minor}{b.hu.baq()}{ver?.Build}{b.hu.bnn()}";

            // 启动时序诊断日志
            if (_slow)
            {
                try
                {
                    // Diagnostic timing lines are appended to a file in the temp folder; any I/O
                    // error is swallowed so logging never stops startup.
                    string lf = Path.Combine(Path.GetTempPath(), b.hu.bno());
                    File.AppendAllText(lf, $"{b.hu.azj()}{DateTime.Now.ToString(b.hu.bnp())}{b.hu.bnq()}");
                }
                catch { /* ignore */ }
            }

            // The work is deferred to Loaded so the named elements exist and the window is shown
            // before the beam animates.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_slow)
            {
                try
                {
                    string lf = Path.Combine(Path.GetTempPath(), b.hu.bno());
                    File.AppendAllText(lf, $"{b.hu.azj()}{DateTime.Now.ToString(b.hu.bnp())}{b.hu.bnr()}");
                }
                catch { /* ignore */ }
            }
            // 自动 UI 测试 / 截屏 / 导航 / 优化模式：跳过更新检测，直开登录窗
            if (App.AutoUiTestMode || App.AutoScreenshotMode || App.AutoNavMode || App.AutoOptimizeMode)
            {
                // Not awaited on purpose; AutoSkipAsync cannot fault in a way the handler could
                // use, and Loaded must return promptly.
                _ = AutoSkipAsync();
                return;
            }
            // Not awaited; RunDetectionAsync catches its own exceptions and always ends in
            // FinishToLogin.
            _ = RunDetectionAsync();
        }

        private async Task AutoSkipAsync()
        {
            await Task.Delay(Slow(300));
            FinishToLogin();
        }

        /// <summary>
        /// 启动检测流程：① 跑基础检测(Initializer) ② 光带推进 ③ 联网检查更新(软件更新 + 增量特征码更新)
        /// 无论成功失败都清晰展示结果后再切登录窗。
        /// </summary>
        private async Task RunDetectionAsync()
        {
            try
            {
                // ① 基础检测
                await Task.Run(() =>
                {
                    // The results are discarded and each call has its own try, so one failing
                    // check cannot skip the other. Task.Run keeps them off the UI thread.
                    try { Initializer.IsAdmin(); } catch { }
                    try { Initializer.IsInitialized(); } catch { }
                });
                // After the await, WPF resumes on the UI thread, so the beam and status updates
                // that follow run there.
                AdvanceBeam(35);

                await Task.Delay(Slow(200));

                var localVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string localVerStr = $"{b.hu.bap()}{localVer?.Major}{b.hu.baq()}{localVer?.Minor}{b.hu.baq()}{localVer?.Build}";
                SetStatus($"{b.hu.djz()}{localVerStr}{b.hu.dka()}");

                // ② 联网检查更新(软件更新 + 增量特征码更新)
                AdvanceBeam(45);
                // CheckAndApplyUpdateAsync catches everything itself, so the outer catch mainly
                // covers the other steps.
                await CheckAndApplyUpdateAsync();

                SetStatus($"{b.hu.djz()}{localVerStr}{b.hu.dkb()}");
                AdvanceBeam(100);

                // 检测完成，停留展示
                await Task.Delay(Slow(400));
                FinishToLogin();
            }
            catch
            {
                // On any failure the beam jumps to full and login still opens, so a broken check
                // never blocks the user.
                AdvanceBeam(100);
                await Task.Delay(Slow(300));
                FinishToLogin();
            }
        }

        /// <summary>
        /// Order is skip check, incremental update, then the full software update only if the
        /// incremental path failed, errored or could not hand off critical files.
        /// </summary>
        private async Task CheckAndApplyUpdateAsync()
        {
            // 闪屏更新详细日志
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), b.hu.azg(), b.hu.azh());
            // If the directory cannot be created, later writes to logFile simply fail inside Log
            // and are ignored.
            try { Directory.CreateDirectory(logDir); } catch { }
            string logFile = Path.Combine(logDir, b.hu.dig());
            // Writes only in AutoUpdateMode; in normal runs every Log call returns without
            // touching the disk.
            void Log(string msg) { if (!App.AutoUpdateMode) return; try { File.AppendAllText(logFile, $"{b.hu.azj()}{DateTime.Now.ToString(b.hu.azp())}{b.hu.azr()}{msg}{b.hu.azm()}"); } catch { } }

            try
            {
                // Returns before any network request.
                if (App.SkipUpdateMode)
                {
                    Log(b.hu.dih());
                    return;
                }
                Log(b.hu.dii());

                // 优先尝试增量特征码更新
                var incResult = await UpdateService.CheckIncrementalUpdateAsync();
                if (incResult.HasUpdate)
                {
                    // The size is divided by 1024 twice, so 5,242,880 shows as 5.
                    Log($"{b.hu.dij()}{incResult.NeedUpdateFiles.Count}{b.hu.dik()}{(incResult.TotalDownloadSize / 1024 / 1024).ToString(b.hu.bnc())}{b.hu.dil()}");
                    Log($"{b.hu.dim()}{incResult.Manifest?.UpdateNotes}");

                    // 保存更新说明供登录窗显示
                    App.PendingUpdateNotes = incResult.Manifest?.UpdateNotes;

                    var (ok, stagingDir, err) = await UpdateService.DownloadUpdatesAsync(
                        incResult.NeedUpdateFiles,
                        (completed, total, downloaded, totalSize) => Dispatcher.Invoke(() =>
                        {
                            SetStatus($"{b.hu.did()}{completed}{b.hu.cwo()}{total}{b.hu.die()}{downloaded / 1024 / 1024:F1}{b.hu.cwo()}{totalSize / 1024 / 1024:F1}{b.hu.dif()}");
                        }));

                    // No return here, so execution falls through to the full software update
                    // below.
                    if (!ok || stagingDir == null)
                    {
                        Log($"{b.hu.din()}{err}{b.hu.dio()}");
                        // 增量下载失败，回退到软件更新
                    }
                    else
                    {
                        Log(b.hu.dip());
                        SetStatus(b.hu.diq());

                        // 应用非关键文件
                        var applied = UpdateService.ApplyNonCriticalUpdates(stagingDir, incResult.CriticalFiles);
                        Log($"{b.hu.dir()}{applied}{b.hu.bja()}");

                        // Critical files go to the external updater. If it cannot be launched,
                        // control leaves this block and reaches the software update below.
                        if (incResult.CriticalFiles.Count > 0)
                        {
                            Log($"{b.hu.dis()}{incResult.CriticalFiles.Count}{b.hu.dit()}");
                            SetStatus(b.hu.diu());

                            // 启动外部更新器替换关键文件，然后重启
                            File.WriteAllText(Path.Combine(stagingDir, "update_manifest.json"), System.Text.Json.JsonSerializer.Serialize(incResult.Manifest));
                            if (UpdateService.LaunchUpdaterAndRestart(stagingDir))
                            {
                                Log(b.hu.div());
                                Application.Current.Shutdown();
                                return;
                            }
                            else
                            {
                                Log(b.hu.diw());
                            }
                        }
                        else
                        {
                            // 只有非关键文件，已即时应用
                            Log(b.hu.dix());
                            // Non-critical files only, so startup continues without a restart.
                            SetStatus(b.hu.diy());
                            // 继续正常启动，不需要重启
                            return;
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(incResult.Error))
                {
                    Log($"{b.hu.djc()}{incResult.Error}{b.hu.djd()}");
                    // 增量更新出错，回退到软件更新
                }
                else
                {
                    // No update and no error: the full software check is skipped entirely.
                    Log(b.hu.diz());
                    Log(b.hu.dja());
                    // 没有增量更新：静默更新模式下直接退出
                    if (App.AutoUpdateMode)
                    {
                        // In silent update mode there is nothing left to do, so the application
                        // exits.
                        Application.Current.Shutdown();
                        return;
                    }
                    SetStatus(b.hu.djb());
                    return;
                }

                // ===== 软件更新（增量更新失败时执行）=====
                var info = await UpdateService.CheckAsync(ApiService.Instance);
                // A missing version or URL is treated as having no update available.
                if (info == null || string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.Url))
                {
                    Log(b.hu.dje());
                    if (App.AutoUpdateMode)
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                    SetStatus(b.hu.djb());
                    return;
                }

                if (!UpdateService.NeedUpdate(info))
                {
                    Log($"{b.hu.djf()}{UpdateService.CurrentVersion()}{b.hu.djg()}{info.Version}{b.hu.djh()}");
                    if (App.AutoUpdateMode)
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                    SetStatus(b.hu.djb());
                    return;
                }

                Log($"{b.hu.dji()}{info.Version}{b.hu.djj()}{UpdateService.CurrentVersion()}{b.hu.djk()}{info.Url}");
                SetStatus($"{b.hu.djl()}{info.Version}{b.hu.djm()}");

                // A null progress callback leaves the "downloading version" status unchanged
                // during the download.
                var (dlOk, newExePath, missionCritical, isHealer, dlErr) = await UpdateService.DownloadAsync(
                    info.Url, info.Md5,
                    null);
                if (!dlOk || newExePath == null)
                {
                    Log($"{b.hu.djn()}{dlErr}");
                    // 静默模式：直接退出，不弹窗
                    if (App.AutoUpdateMode)
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                    // Offers the download URL to the shell's default handler, through
                    // UseShellExecute, as a manual fallback.
                    var res = MessageBox.Show(
                        $"{dlErr}{b.hu.djo()}",
                        b.hu.djp(),
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning);
                    if (res == System.Windows.MessageBoxResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = info.Url,
                            UseShellExecute = true
                        });
                    }
                    // Returns whatever the user chose, so RunDetectionAsync goes on to the login
                    // window.
                    return;
                }

                Log($"{b.hu.djq()}{info.Md5}{b.hu.djr()}{(isHealer ? b.hu.dju() : missionCritical ? b.hu.djt() : b.hu.djs())}");
                // The MD5 is saved before applying, so it stays recorded even if ApplyAndRestart
                // then fails.
                UpdateService.SaveLastUpdateMd5(info.Md5);

                if (UpdateService.ApplyAndRestart(newExePath, missionCritical, isHealer))
                {
                    Log(b.hu.djv());
                    // Exit leaves room for the restarted copy.
                    Application.Current.Shutdown();
                }
                else
                {
                    Log(b.hu.djw());
                    if (!App.AutoUpdateMode)
                    {
                        MessageBox.Show(
                            b.hu.djx(),
                            b.hu.djp(),
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged (only in AutoUpdateMode) and swallowed, so the splash
                // always proceeds.
                Log($"{b.hu.djy()}{ex.Message}");
            }
        }

        private void SetStatus(string text)
        {
            // Called from a background thread, it re-invokes itself synchronously on the UI thread
            // and returns.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetStatus(text)); return; }
            VerText.Text = text;
        }

        /// <summary>光带推进到指定百分比位置（0-100）并完成（缓动动画，让用户看到完整流程）</summary>
        private void AdvanceBeam(double pct)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => AdvanceBeam(pct)); return; }
            // Only a target value is given, so each call animates from the beam's current width.
            // Steps 35 to 45 to 100 continue smoothly over 550 ms each.
            var anim = new DoubleAnimation(BeamTrackWidth * pct / 100.0, TimeSpan.FromMilliseconds(550))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            BeamFill.BeginAnimation(WidthProperty, anim);
        }

        private void FinishToLogin()
        {
            // A second call returns at once, so only one login window is ever created.
            if (_finished) return;
            _finished = true;
            if (_slow)
            {
                try
                {
                    string lf = Path.Combine(System.IO.Path.GetTempPath(), b.hu.bno());
                    File.AppendAllText(lf, $"{b.hu.azj()}{DateTime.Now.ToString(b.hu.bnp())}{b.hu.bns()}");
                }
                catch { }
            }
            // 闪屏结束 → 渐褪切换登录

            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(BeamTrackWidth)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            // The login window is shown before the splash closes, so a window stays open
            // throughout the switch.
            fadeOut.Completed += (s, e) => { new LoginWindow().Show(); Close(); };
            // Fades the window's opacity to 0 over BeamTrackWidth milliseconds, that is 420 ms.
            BeginAnimation(OpacityProperty, fadeOut);
        }
    }
}
