using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelsaNex.Client.Services;
using PelsaNex.Services;

namespace PelsaNex.Client.Views
{
    public partial class OptimizePage : UserControl
    {
        // 备份条数最小完整性比例（备份文件必须 ≥ 优化项的此比例才视为安全）
        private const double BackupIntegrityRatio = 0.99;
        // 档位 → 服务器分类映射
        private static readonly Dictionary<string, string> TierToServerMap = new(StringComparer.OrdinalIgnoreCase)
        {
            {Sk.aza, Sk.bmw},
            {Sk.azb, Sk.bmx},
            {Sk.azc, Sk.bmy},
            {Sk.bmw, Sk.bmw},
            {Sk.bmx, Sk.bmx},
            {Sk.bmy, Sk.bmy},
        };
        private enum BackupPrepResult { FirstBackup = 0, Existing = 1, Failed = -1 }
        private readonly ApiService _api;
        private int _backupCount = 0;
        private List<BackupEntry> _backupList = new();
        private Button? _pendingActionBtn;
        private CancellationTokenSource? _optCts;
        private int _verifyRegOk;
        private int _verifyRegFail;
        private int _verifySvcOk;
        private int _verifySvcFail;
        private int _verifyCmdOk;
        private int _verifyCmdFail;
        private int _verifyCmdSkip;
        private int _verifyHardcodeOk;
        private int _verifyHardcodeFail;
        private string _selectedTier = Sk.azc;  // 极限级
        private string _pendingAction = Sk.azv;

        public OptimizePage()
        {
            InitializeComponent();
            _api = ApiService.Instance;
            Loaded += async (s, e) => await LoadOptStatusAsync();
            Unloaded += OptimizePage_Unloaded;
        }

        private void OptimizePage_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _optCts?.Cancel();
                _optCts?.Dispose();
                _optCts = null;
            }
            catch { }
        }

        private async Task LoadOptStatusAsync()
        {
            try
            {
                var (ok, stat, _) = await _api.GetOptStatusAsync();
                if (!ok || stat == null) return;

                DateTime? latestTime = null;
                string? latestType = null;
                void Upd(string type, DateTime? t)
                {
                    if (t.HasValue && (!latestTime.HasValue || t.Value > latestTime.Value))
                    {
                        latestTime = t.Value;
                        latestType = type;
                    }
                }

                Upd(Sk.aza, stat.NormalLastOpt);
                Upd(Sk.azb, stat.AdvancedLastOpt);
                Upd(Sk.azc, stat.ExtremeLastOpt);

                // Reset all
                NormalStatusText.Text = Sk.azv;
                AdvancedStatusText.Text = Sk.azv;
                ExtremeStatusText.Text = Sk.azv;
                NormalStatusText.FontWeight = FontWeights.Normal;
                AdvancedStatusText.FontWeight = FontWeights.Normal;
                ExtremeStatusText.FontWeight = FontWeights.Normal;

                if (latestType != null && latestTime.HasValue)
                {
                    string text = $"{Sk.dgm}{latestTime.Value.ToString(Sk.dgn)}";
                    if (latestType == Sk.aza) { NormalStatusText.Text = text; NormalStatusText.FontWeight = FontWeights.Bold; }
                    else if (latestType == Sk.azb) { AdvancedStatusText.Text = text; AdvancedStatusText.FontWeight = FontWeights.Bold; }
                    else if (latestType == Sk.azc) { ExtremeStatusText.Text = text; ExtremeStatusText.FontWeight = FontWeights.Bold; }
                }
            }
            catch { }
        }

        private void NormalCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) { SelectTier(Sk.aza); }
        private void AdvancedCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) { SelectTier(Sk.azb); }
        private void ExtremeCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) { SelectTier(Sk.azc); }

        private void SelectTier(string tier)
        {
            _selectedTier = tier;
            NormalCard.Background = FindResource(Sk.bmo) as System.Windows.Media.Brush;
            AdvancedCard.Background = FindResource(Sk.bmo) as System.Windows.Media.Brush;
            ExtremeCard.Background = FindResource(Sk.bmo) as System.Windows.Media.Brush;

            if (tier == Sk.aza) NormalCard.Background = FindResource(Sk.bmp) as System.Windows.Media.Brush;
            else if (tier == Sk.azb) AdvancedCard.Background = FindResource(Sk.bmq) as System.Windows.Media.Brush;
            else if (tier == Sk.azc) ExtremeCard.Background = FindResource(Sk.bmr) as System.Windows.Media.Brush;
        }

        private void SetOptBtnText(Button? btn, string text)
        {
            if (btn == null) return;
            string? tag = btn.Tag?.ToString();
            if (tag == Sk.aza) NormalBtnText.Text = text;
            else if (tag == Sk.azb) AdvancedBtnText.Text = text;
            else if (tag == Sk.azc) ExtremeBtnText.Text = text;
        }

        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            _pendingActionBtn = sender as Button;
            if (_pendingActionBtn?.Tag is string tier && !string.IsNullOrEmpty(tier))
                SelectTier(tier);
            _pendingAction = Sk.bht;
            ConfirmTitle.Text = Sk.bms;
            ConfirmContent1.Text = Sk.bmt;
            ConfirmContent2.Text = Sk.bmu;
            ConfirmDialog.Visibility = Visibility.Visible;
        }

        private async void ConfirmOkBtn_Click(object sender, RoutedEventArgs e)
        {
            ConfirmDialog.Visibility = Visibility.Collapsed;
            try
            {
                if (_pendingAction == Sk.bht)
                {
                    // === 普通会员：验证购买记录 ===
                    if (!TierToServerMap.TryGetValue(_selectedTier, out var serverTier))
                    {
                        MessageBox.Show($"{Sk.dbv}{_selectedTier}", Sk.dbw, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    var myTierCheck = HardwareFingerprintHelper.GetFingerprint() ?? string.Empty;
                    var (apiOk, hasPrivilege, _, price, tierName, _, privErr) = await ApiService.Instance.CheckPrivilegeAsync(serverTier, myTierCheck);

                    if (!apiOk)
                    {
                        MessageBox.Show(Sk.dbx + privErr, Sk.dbw, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    else if (!hasPrivilege)
                    {
                        // 检查是否有暂存的礼品卡可激活
                        var (cardOk, cards, _) = await ApiService.Instance.GetMyGiftCardsAsync();
                        var pendingCards = (cardOk && cards != null)
                            ? cards.Where(c => c.Status == Sk.cvf || c.Status == Sk.cvg).ToList()
                            : new List<GiftCardDto>();

                        if (pendingCards.Count > 0)
                        {
                            // 有暂存卡，引导用户去卡包页激活
                            var pendingInfo = string.Join(Sk.azm,
                                    pendingCards.Take(3).Select(c => $"{Sk.cvh}{c.TierName}{Sk.cvi}{c.DurationHours}{Sk.cvj}"));
                            var dialRes = MessageBox.Show(
                                $"{Sk.dby}{pendingCards.Count}{Sk.dbz}{pendingInfo}{Sk.dca}",
                                Sk.dcb,
                                MessageBoxButton.YesNo, MessageBoxImage.Information);
                            if (dialRes == MessageBoxResult.Yes)
                            {
                                var mainWin = Window.GetWindow(this) as MainWindow;
                                mainWin?.OpenProfileWindow();
                            }
                            return;
                        }

                        // 没有暂存卡 → 跳转支付页
                        var payWin = new PayWindow(
                            serverTier,
                            tierName,
                            price,
                            myTierCheck)
                        {
                            Owner = Window.GetWindow(this)
                        };
                        var payRes = payWin.ShowDialog();
                        _pendingAction = Sk.azv;
                        // 支付成功时保留按钮引用：ExecuteOptimizeAsync 要禁用它并显示进度
                        if (payRes != true || !payWin.PaymentSuccess) { _pendingActionBtn = null; return; }
                    }

                    ExecuteOptimizeAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Sk.dcc + ex.Message, Sk.bai, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ConfirmCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            ConfirmDialog.Visibility = Visibility.Collapsed;
            _pendingAction = Sk.azv;
            _pendingActionBtn = null;
        }

        // ----------------------------------------------------------------
        //  优化前备份（上传到服务器）
        // ----------------------------------------------------------------
        private async Task<BackupPrepResult> EnsureBackupAsync(string fingerprint)
        {
            try
            {
                // 1. 先从服务器下载已有备份进行校验
                var (bDlOk, bDlData, bDlErr) = await _api.DownloadBackupAsync(fingerprint);

                if (!bDlOk || string.IsNullOrEmpty(bDlData))
                {
                    WriteLine(Sk.dcd + bDlErr);
                    WriteFileLog(Sk.dce + bDlErr);
                    return BackupPrepResult.Failed;
                }

                // 已有备份，判断是否完整
                BackupResponse? resp = null;
                try
                {
                    resp = JsonSerializer.Deserialize<BackupResponse>(bDlData, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch { }

                if (resp?.Ok == true && !string.IsNullOrEmpty(resp.Data))
                {
                    List<BackupEntry>? entries = null;
                    try { entries = JsonSerializer.Deserialize<List<BackupEntry>>(resp.Data, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
                    catch { }
                    _backupCount = entries?.Count ?? 0;

                    if (_backupCount >= 100)
                    {
                        // 足够大 → 跳过
                        WriteLine($"{Sk.dcf}{_backupCount}{Sk.dcg}");
                        WriteFileLog($"{Sk.dch}{_backupCount}{Sk.dci}");
                        return BackupPrepResult.Existing;
                    }
                    WriteLine($"{Sk.dcj}{_backupCount}{Sk.dck}");
                    WriteFileLog($"{Sk.dcl}{_backupCount}{Sk.dcm}");
                }

                // 2. 先获取优化配置，计算预期项数
                WriteLine(Sk.dcn);
                WriteFileLog(Sk.dco);

                var (cfgOk, configJson, cfgErr) = await _api.GetOptConfigAsync(Sk.bmy);
                if (!cfgOk || string.IsNullOrEmpty(configJson))
                {
                    WriteLine(Sk.dcp + cfgErr);
                    WriteFileLog(Sk.dcq + cfgErr);
                    return BackupPrepResult.Failed;
                }
                var config = JsonSerializer.Deserialize<OptConfigResponse>(configJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (config?.Items == null || config.Items.Count == 0)
                {
                    WriteLine(Sk.dcr);
                    WriteFileLog(Sk.dcs);
                    return BackupPrepResult.Failed;
                }

                int expectedCount = config.Items.Count(i =>
                    (i.ActionType == Sk.bna || i.ActionType == Sk.cvk || i.ActionType == Sk.buq) &&
                    !string.IsNullOrEmpty(i.RegPath) && !string.IsNullOrEmpty(i.RegName));

                // 3. 按优化项逐项读取注册表原始值
                var backupList = new List<BackupEntry>();
                foreach (var itm in config.Items)
                {
                    if (itm.ActionType != Sk.bna && itm.ActionType != Sk.cvk && itm.ActionType != Sk.buq) continue;
                    if (string.IsNullOrEmpty(itm.RegPath) || string.IsNullOrEmpty(itm.RegName)) continue;

                    try
                    {
                        var (backupRootKey, backupSubPath) = RegistryHelper.SplitRootPath(itm.RegPath);
                        var (originalType, originalValue) = RegistryHelper.ReadOriginal(backupRootKey, backupSubPath, itm.RegName);
                        string storedValue, storedType;
                        if (originalType == null)
                        {
                            storedValue = Sk.azv;
                            storedType = itm.RegType == Sk.ckn ? Sk.ckn : Sk.bmz;
                        }
                        else
                        {
                            storedValue = originalValue;
                            storedType = originalType;
                        }
                        backupList.Add(new BackupEntry
                        {
                            FullKey = itm.RegPath + Sk.cco + itm.RegName,
                            Value = storedValue ?? Sk.azv,
                            Type = storedType
                        });
                    }
                    catch { }
                }

                // 4. 完整性检查：实收条数必须 ≥ 期望条数 × 阈值
                int minExpected = (int)Math.Floor(expectedCount * BackupIntegrityRatio);
                if (backupList.Count < minExpected)
                {
                    WriteLine($"{Sk.dct}{backupList.Count}{Sk.cwo}{expectedCount}{Sk.dcu}{minExpected}{Sk.dcv}");
                    WriteFileLog($"{Sk.dcw}{backupList.Count}{Sk.cwo}{expectedCount}{Sk.dcx}{minExpected}{Sk.dcy}");
                    return BackupPrepResult.Failed;
                }

                // 5. 额外采集附加备份项（优化前原始值）
                try
                {
                    var powercfgItems = config.Items.Where(i => i.ActionType == Sk.bur && !string.IsNullOrEmpty(i.Cmd) && i.Cmd.Contains(Sk.bsp) && i.Cmd.Contains(Sk.cvl)).ToList();
                    int powercfgCount = 0;
                    foreach (var pcfg in powercfgItems)
                    {
                        try
                        {
                            var match = System.Text.RegularExpressions.Regex.Match(pcfg.Cmd, Sk.czy);
                            if (match.Success)
                            {
                                var setGuid = match.Groups[1].Value;
                                var checkCmd = Sk.czz + setGuid + Sk.daa;
                                var pInfo = new ProcessStartInfo { FileName = Sk.cid, Arguments = checkCmd, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                                using var p = System.Diagnostics.Process.Start(pInfo);
                                if (p != null) { p.WaitForExit(10000); var o = p.StandardOutput.ReadToEnd(); string origVal = Sk.dcz; if (o.Contains(Sk.dab) || o.Contains(Sk.dac)) origVal = Sk.dab; else if (o.Contains(Sk.dda) || o.Contains(Sk.ddb)) origVal = Sk.dda; else if (o.Contains(Sk.ddc) || o.Contains(Sk.ddd)) origVal = Sk.ddc; backupList.Add(new BackupEntry { FullKey = Sk.dde + setGuid, Value = origVal, Type = Sk.bmz, Category = Sk.bsp }); powercfgCount++; }
                            }
                        }
                        catch { }
                    }
                    WriteFileLog($"{Sk.ddf}{powercfgCount}{Sk.ddg}");
                }
                catch (Exception ex) { WriteFileLog(Sk.ddh + ex.Message); }

                try
                {
                    var revInfo = new ProcessStartInfo { FileName = Sk.ddi, Arguments = Sk.ddj, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                    using var rp = System.Diagnostics.Process.Start(revInfo);
                    if (rp != null) { rp.WaitForExit(10000); var ro = rp.StandardOutput.ReadToEnd(); string offVal = ro.Contains(Sk.ddk) ? Sk.ddk : Sk.ddl; backupList.Add(new BackupEntry { FullKey = Sk.ddm, Value = offVal, Type = Sk.bmz, Category = Sk.ddn }); WriteFileLog(Sk.ddo + offVal); }
                }
                catch (Exception ex2) { WriteFileLog(Sk.ddp + ex2.Message); }

                try
                {
                    var queryItems = config.Items.Where(i => i.ActionType == Sk.bur && !string.IsNullOrEmpty(i.Cmd) && i.Cmd.Contains(Sk.cvm)).ToList();
                    int queryCount = 0;
                    foreach (var qItem in queryItems)
                    {
                        try
                        {
                            var qMatch = System.Text.RegularExpressions.Regex.Match(qItem.Cmd, Sk.ddq);
                            if (qMatch.Success)
                            {
                                var target = qMatch.Groups[1].Value;
                                var qInfo = new ProcessStartInfo { FileName = Sk.bsf, Arguments = Sk.ddr + target + Sk.dds, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                                using var qp = System.Diagnostics.Process.Start(qInfo);
                                if (qp != null) { qp.WaitForExit(15000); var qOut = qp.StandardOutput.ReadToEnd().Trim(); backupList.Add(new BackupEntry { FullKey = Sk.ddt + target, Value = qOut, Type = Sk.bmz, Category = Sk.ddu }); queryCount++; }
                            }
                        }
                        catch { }
                    }
                    WriteFileLog($"{Sk.ddv}{queryCount}{Sk.ddg}");
                }
                catch (Exception ex3) { WriteFileLog(Sk.ddw + ex3.Message); }

                // 6. 上传备份到服务器
                var backupJson = JsonSerializer.Serialize(backupList);
                var (uploadOk, uploadErr) = await _api.UploadBackupAsync(Sk.ddx, backupJson, fingerprint);

                if (uploadOk)
                {
                    _backupList = backupList;
                    _backupCount = backupList.Count;
                    WriteLine($"{Sk.ddy}{backupList.Count}{Sk.ddz}");
                    WriteFileLog($"{Sk.dea}{backupList.Count}{Sk.ddg}");
                    return BackupPrepResult.FirstBackup;
                }
                else
                {
                    WriteLine($"{Sk.deb}{uploadErr}");
                    WriteFileLog($"{Sk.dec}{uploadErr}");
                    return BackupPrepResult.Failed;
                }
            }
            catch (Exception ex)
            {
                WriteFileLog(Sk.ded + ex.Message);
                WriteLine($"{Sk.dee}{ex.Message}");
                return BackupPrepResult.Failed;
            }

        }

        // ----------------------------------------------------------------
        //  异常强制退出：锁屏显示 + 报告 + 解锁
        // ----------------------------------------------------------------
        private async Task AbortOnLockScreenAsync(LockScreenWindow lockScreen, Button? btn, string reason)
        {
            WriteLine($"{Sk.dbu}{reason}");
            await Dispatcher.InvokeAsync(() => lockScreen.ShowAbort(reason));
            await Task.Delay(4000);
            Dispatcher.Invoke(() =>
            {
                lockScreen.ForceClose();
                if (btn != null) { SetOptBtnText(btn, Sk.dbt); btn.IsEnabled = true; }
            });
        }

        private void WriteLine(string msg)
        {
            // 当前步骤显示在进度区；优化主体在后台线程，经 Dispatcher 回到界面线程
            Dispatcher.BeginInvoke(() =>
            {
                ProgressSection.Visibility = Visibility.Visible;
                CurrentStepText.Text = msg;
            });
        }

        private static bool TryParseDwordValue(string? text, out uint value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();
            if (text.StartsWith(Sk.bmk, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    value = Convert.ToUInt32(text, 16);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return uint.TryParse(text, out value);
        }

        private static readonly object _fileLogLock = new();

        private void WriteFileLog(string msg)
        {
            try
            {
                var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppConstants.AppDataFolder);
                lock (_fileLogLock)
                {
                    Directory.CreateDirectory(logDir);
                    File.AppendAllText(Path.Combine(logDir, "optimize.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
                }
            }
            catch { }
        }


        private static void KillProcessTree(int pid)
        {
            try
            {
                var pInfo = new ProcessStartInfo { FileName = Sk.bml };
                pInfo.Arguments = $"{Sk.bmm}{pid}{Sk.bmn}";
                pInfo.UseShellExecute = false;
                pInfo.CreateNoWindow = true;
                pInfo.RedirectStandardOutput = true;
                pInfo.RedirectStandardError = true;
                using var p = Process.Start(pInfo);
                p?.WaitForExit(5000);
            }
            catch
            {
                // 启动失败时直接 Kill
                try { Process.GetProcessById(pid).Kill(); } catch { }
            }
        }

        private static string? EscapeCmdArgs(string? cmd)
        {
            // 原样传递，不做额外转义
            return cmd;
        }

        private async void ExecuteOptimizeAsync()
        {
            var btn = _pendingActionBtn;
            // 声明在 try 之外，异常时 catch 仍能解除锁屏
            LockScreenWindow? lockScreen = null;
            WriteFileLog($"{Sk.def}{btn?.Name ?? Sk.bxz}{Sk.deg}{_selectedTier}{Sk.deh}{(_api.Token == null ? Sk.bxz : _api.Token.Length > 0 ? Sk.dej : Sk.dei)}");
            try
            {
                _optCts?.Dispose();
                _optCts = new CancellationTokenSource();
                _ = _api.ReportOptimizeStartAsync();

                if (btn != null) btn.IsEnabled = false;
                if (btn != null) SetOptBtnText(btn, Sk.dek);

                // 优化需要先登录
                if (string.IsNullOrEmpty(_api.Token))
                {
                    MessageBox.Show(Sk.del, Sk.dbw, MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (btn != null) { SetOptBtnText(btn, Sk.dbt); btn.IsEnabled = true; }
                    return;
                }

                var confirm = MessageBox.Show(
                    Sk.dem,
                    Sk.den,
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question);

                if (confirm == MessageBoxResult.Cancel)
                {
                    WriteFileLog(Sk.deo);
                    if (btn != null) { SetOptBtnText(btn, Sk.dbt); btn.IsEnabled = true; }
                    return;
                }

                var (configOk, config, configErr) = await _api.GetOptConfigAsync(ToServerTier(_selectedTier));

                if (!configOk)
                {
                    MessageBox.Show(Sk.dep + (configErr ?? Sk.cii) + Sk.deq, Sk.dbw, MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (btn != null) SetOptBtnText(btn, Sk.dbt);
                    if (btn != null) btn.IsEnabled = true;
                    return;
                }

                // 显示锁屏遮罩覆盖全屏（前置：授权成功，进入优化流程）
                lockScreen = new LockScreenWindow();
                lockScreen.Show();

                // 修改按钮文字后延迟 5 秒
                if (btn != null) SetOptBtnText(btn, Sk.der);
                await System.Threading.Tasks.Task.Delay(5000);

                // 2. 解析配置
                WriteLine(Sk.des);
                var optConfig = JsonSerializer.Deserialize<OptConfigResponse>(config!, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (optConfig?.Items == null || optConfig.Items.Count == 0)
                {
                    WriteLine(Sk.det);
                    await AbortOnLockScreenAsync(lockScreen, btn, Sk.deu);
                    return;
                }

                var optItems = optConfig.Items;
                int successCount = 0;
                int failCount = 0;
                int warnCount = 0;
                var itemResults = new System.Collections.Generic.List<object>();
                _verifyRegOk = _verifyRegFail = 0; _verifySvcOk = _verifySvcFail = 0; _verifyCmdOk = _verifyCmdFail = _verifyCmdSkip = 0; _verifyHardcodeOk = _verifyHardcodeFail = 0;

                // --- 优化前删除本地缓存目录 ---
                try
                {
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Sk.azg, Sk.bqf);
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                        WriteLine(Sk.dev);
                    }
                }
                catch { }

                // --- 优化前防护：检测竞品/安全软件进程，存在则警告用户关闭 ---
                var competitorProcs = new[] {
                    Sk.dew, Sk.dex, Sk.dey, Sk.dez, Sk.dfa, Sk.dfb,
                    Sk.dfc, Sk.dfd, Sk.dfe, Sk.dff, Sk.dfg, Sk.dfh,
                    Sk.dfi, Sk.dfj, Sk.dfk
                };
                var detectedCompetitors = new System.Collections.Generic.List<string>();
                try
                {
                    var runningProcs = System.Diagnostics.Process.GetProcesses();
                    foreach (var proc in runningProcs)
                    {
                        var nameLower = proc.ProcessName.ToLower();
                        proc.Dispose();
                        if (competitorProcs.Contains(nameLower))
                            detectedCompetitors.Add(nameLower);
                    }
                }
                catch { }
                if (detectedCompetitors.Count > 0)
                {
                    var procList = string.Join(Sk.bdm, detectedCompetitors);
                    WriteLine(Sk.dfl + procList);
                    WriteFileLog(Sk.dfm + procList);
                    var competitorRes = MessageBox.Show(
                        Sk.dfn + procList + Sk.dfo,
                        Sk.dfp,
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning);

                    // 报告竞品冲突统计
                    try
                    {
                        var compStatsJson = JsonSerializer.Serialize(new { username = AuthConfigService.SavedUsername, computer_name = Environment.MachineName, detected_tools = detectedCompetitors, timestamp = DateTime.Now.ToString(Sk.azp) });
                        _ = ApiService.Instance.ReportStatsAsync(Sk.dfq, compStatsJson);
                    }
                    catch { }

                    // 用户选择取消：不继续优化
                    if (competitorRes == MessageBoxResult.Cancel)
                    {
                        WriteFileLog(Sk.deo);
                        await AbortOnLockScreenAsync(lockScreen, btn, Sk.deo);
                        return;
                    }
                }

                // --- 获取硬件指纹（在 EnsureBackupAsync 之前检查） ---
                string fingerprint;
                try
                {
                    fingerprint = HardwareFingerprintHelper.GetFingerprint() ?? string.Empty;
                }
                catch (Exception ex)
                {
                    fingerprint = string.Empty;
                    WriteFileLog(Sk.dfr + ex.Message);
                }

                if (string.IsNullOrEmpty(fingerprint))
                {
                    WriteLine(Sk.dfs);
                    WriteFileLog(Sk.dft);
                    await AbortOnLockScreenAsync(lockScreen, btn, Sk.dfu);
                    return;
                }

                // ------------------------------------------------
                //  优化前：备份检查
                // ------------------------------------------------
                var backupResult = await EnsureBackupAsync(fingerprint);
                if (backupResult == BackupPrepResult.Failed)
                {
                    WriteLine(Sk.dfv);
                    await AbortOnLockScreenAsync(lockScreen, btn, Sk.dfw);
                    return;
                }

                // ---- Execute optimization in background thread ----
                await Task.Run(() => ExecuteOptimizationBody());

                // Build result summary for report
                var resultSummary = JsonSerializer.Serialize(new
                {
                    total = optItems.Count,
                    success = successCount,
                    fail = failCount,
                    warn = warnCount,
                    items = itemResults
                }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

                await _api.SubmitReportAsync(ToServerTier(_selectedTier), optItems.Count, successCount, failCount, resultSummary);

                // 优化后静默提交硬件配置
                HardwareProfileService.TrySubmitSilently();

                // 完整优化成功后记录权益使用（仅限 normal/advanced/extreme）
                try
                {
                    var tierMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            { Sk.aza, Sk.bmw }, { Sk.azb, Sk.bmx }, { Sk.azc, Sk.bmy },
                            { Sk.bmw, Sk.bmw }, { Sk.bmx, Sk.bmx }, { Sk.bmy, Sk.bmy },
                        };
                    if (tierMap.TryGetValue(_selectedTier, out var myTier))
                    {
                        var myFp = HardwareFingerprintHelper.GetFingerprint() ?? string.Empty;
                        await ApiService.Instance.UsePrivilegeAsync(myTier, myFp);
                    }
                }
                catch { /* 接口失败完全静默，不影响优化主流程 */ }

                // 上报验证结果
                var verifyDetailJson = JsonSerializer.Serialize(new
                {
                    level = _selectedTier,
                    total = optItems.Count,
                    ok = successCount,
                    fail = failCount,
                    verify = new
                    {
                        regOk = _verifyRegOk, regFail = _verifyRegFail,
                        svcOk = _verifySvcOk, svcFail = _verifySvcFail,
                        cmdOk = _verifyCmdOk, cmdFail = _verifyCmdFail, cmdSkip = _verifyCmdSkip,
                        hardcodeOk = _verifyHardcodeOk, hardcodeFail = _verifyHardcodeFail
                    }
                });
                _ = PelsaNex.Client.Services.ApiService.Instance.ReportStatsAsync(Sk.dfx, verifyDetailJson);

                // --- Collect failed and warning item details for report ---
                var failedResults = itemResults.Where(r => r.GetType().GetProperty(Sk.cvn)?.GetValue(r)?.ToString() == Sk.cip || r.GetType().GetProperty(Sk.cvn)?.GetValue(r)?.ToString() == Sk.cvo || r.GetType().GetProperty(Sk.cvn)?.GetValue(r)?.ToString() == Sk.cvp).ToList();
                var warnResults = itemResults.Where(r => r.GetType().GetProperty(Sk.cvn)?.GetValue(r)?.ToString() == Sk.cvq).ToList();
                if (failedResults.Count > 0 || warnResults.Count > 0)
                {
                    if (failedResults.Count > 0)
                    {
                        WriteLine($"{Sk.dfy}{failedResults.Count}{Sk.dfz}");
                        foreach (var fr in failedResults.Take(20))
                        {
                            var frName = fr.GetType().GetProperty(Sk.dga)?.GetValue(fr)?.ToString() ?? Sk.bio;
                            var frStatus = fr.GetType().GetProperty(Sk.cvn)?.GetValue(fr)?.ToString() ?? Sk.bio;
                            WriteLine(Sk.dgb + frName + Sk.azs + frStatus);
                        }
                        if (failedResults.Count > 20) WriteLine($"{Sk.dgc}{failedResults.Count - 20}{Sk.dgd}");
                    }
                    if (warnResults.Count > 0)
                    {
                        WriteLine($"{Sk.dge}{warnResults.Count}{Sk.dgf}");
                        foreach (var wr in warnResults.Take(10))
                        {
                            var wrName = wr.GetType().GetProperty(Sk.dga)?.GetValue(wr)?.ToString() ?? Sk.bio;
                            var wrMsg = wr.GetType().GetProperty(Sk.dgg)?.GetValue(wr)?.ToString() ?? Sk.azv;
                            WriteLine(Sk.dgb + wrName + Sk.azs + wrMsg);
                        }
                        if (warnResults.Count > 10) WriteLine($"{Sk.dgc}{warnResults.Count - 10}{Sk.dgh}");
                    }
                }

                // Show 100% completion for 1 second
                await System.Threading.Tasks.Task.Delay(1000);

                // 解除锁屏
                lockScreen.ShowComplete(Sk.dgi);

                optItems.Clear();
                itemResults.Clear();
                _backupList.Clear();
                SetOptBtnText(btn, Sk.dbt);
                if (btn != null) btn.IsEnabled = true;

                void ExecuteOptimizationBody()
                {
                    ApplyRegistryStage(optItems);
                    ExecuteCmdVerifyStage(optItems);
                    ApplyPersonalizationStage();
                }
                void ApplyRegistryStage(List<OptItemDto> items)
                {
                    WriteFileLog(Sk.cvr);
                    WriteFileLog(Sk.cvs);
                    PowerPlanHelper.GetActiveGuid();
                    var planDir = Path.Combine(AppContext.BaseDirectory, Sk.bzc, Sk.cvt);
                    var plansToImport = new[] { (Sk.cvu, Sk.cvv), (Sk.cvw, Sk.cvx) };
                    string extremePlanGuid = Sk.azv;
                    string apcPlanGuid = Sk.azv;
                    foreach (var (planFile, planName) in plansToImport)
                    {
                        var (planOk, planOut) = PowerPlanHelper.ImportPlan(Path.Combine(planDir, planFile), planName);
                        if (planOk != null)
                        {
                            WriteLine(Sk.cvy + planName);
                            WriteFileLog(Sk.cvy + planName);
                            if (planName == Sk.cvv) extremePlanGuid = planOk;
                            if (planName == Sk.cvx) apcPlanGuid = planOk;
                        }
                        else
                        {
                            WriteLine(Sk.cvz + planName);
                            WriteFileLog(Sk.cvz + planName);
                        }
                    }
                    var hasECore = CpuTopologyService.Current.ECoreMask != 0;
                    var targetPlan = hasECore ? apcPlanGuid : extremePlanGuid;
                    var targetPlanName = hasECore ? Sk.cwb : Sk.cwa;
                    if (!string.IsNullOrEmpty(targetPlan))
                    {
                        PowerPlanHelper.SetActive(targetPlan);
                        WriteLine($"{Sk.cwc}{targetPlanName}{Sk.cvi}{(hasECore ? Sk.cwe : Sk.cwd)}{Sk.cai}");
                        WriteFileLog($"{Sk.cwc}{targetPlanName}{Sk.cvi}{(hasECore ? Sk.cwe : Sk.cwd)}{Sk.cai}");
                    }
                    int totalCount = items.Count;
                    WriteLine(Sk.cwf);
                    WriteFileLog(Sk.cwg);
                    int regDone = 0;
                    int regSuccess = 0;
                    int regFail = 0;

                    foreach (var itm in items)
                    {
                        regDone++;
                        if (itm.ActionType != Sk.bna && itm.ActionType != Sk.cvk && itm.ActionType != Sk.buq) continue;

                        if (string.IsNullOrEmpty(itm.RegPath) || string.IsNullOrEmpty(itm.RegName))
                        {
                            continue;
                        }
                        if (itm.RegName == Sk.cwh && itm.RegPath.Contains(Sk.cwi))
                        {
                            warnCount++;
                            itemResults.Add(new { n = itm.Name ?? itm.RegName, s = Sk.cvq, msg = Sk.cwj });
                            WriteFileLog(Sk.cwk + itm.RegPath + Sk.cco + itm.RegName + Sk.cwl);
                            continue;
                        }
                        bool? result = null;
                        bool? verifyResult = null;
                        string? actualValue = null;

                        var task = new Thread(() =>
                        {
                            try
                            {
                                var (rootKey, subPath) = RegistryHelper.SplitRootPath(itm.RegPath);

                                if (itm.ActionType == Sk.buq)
                                {
                                    result = RegistryHelper.DeleteValue(rootKey, subPath, itm.RegName);
                                }
                                else if (itm.RegType == Sk.ckn)
                                {
                                    result = RegistryHelper.WriteDwordFromString(rootKey, subPath, itm.RegName, itm.RegValue);
                                }
                                else
                                {
                                    result = RegistryHelper.WriteString(rootKey, subPath, itm.RegName, itm.RegValue ?? Sk.azv);
                                }

                                // 写入成功 → 验证写入结果
                                if (result == true)
                                {
                                    if (itm.ActionType == Sk.buq)
                                    {
                                        Thread.Sleep(20);
                                        var (_, checkVal) = RegistryHelper.ReadOriginal(rootKey, subPath, itm.RegName);
                                        verifyResult = checkVal == null;
                                        actualValue = checkVal;
                                    }
                                    else
                                    {
                                        // 最多重试 3 次，每次间隔 20ms
                                        for (int retry = 0; retry < 3; retry++)
                                        {
                                            Thread.Sleep(20);
                                            var (_, checkVal) = RegistryHelper.ReadOriginal(rootKey, subPath, itm.RegName);
                                            actualValue = checkVal;
                                            if (itm.RegType == Sk.ckn)
                                            {
                                                if (TryParseDwordValue(itm.RegValue, out var expected) && uint.TryParse(checkVal, out var actual))
                                                {
                                                    verifyResult = expected == actual;
                                                }
                                                else
                                                {
                                                    verifyResult = checkVal == itm.RegValue;
                                                }
                                            }
                                            else
                                            {
                                                verifyResult = checkVal == itm.RegValue;
                                            }
                                            if (verifyResult == true) break;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                result = false;
                                try { WriteFileLog(Sk.dbr + itm.RegName + Sk.cww + itm.RegPath + Sk.cwx + itm.RegValue + Sk.cwy + itm.RegType + Sk.dbs + ex.Message); } catch { }
                            }
                        })
                        { IsBackground = true };
                        task.Start();

                        // Timeout 10秒
                        bool finished = task.Join(TimeSpan.FromSeconds(10));

                        if (finished && result == true && verifyResult == true)
                        {
                            successCount++;
                            regSuccess++;
                            itemResults.Add(new { n = itm.RegName, s = Sk.cwm });
                        }
                        else if (finished && result == true)
                        {
                            failCount++;
                            regFail++;
                            itemResults.Add(new { n = itm.RegName, s = Sk.cvo });
                            WriteFileLog(Sk.cwn + regDone + Sk.cwo + totalCount + Sk.azr + itm.RegName + Sk.cwp + itm.RegValue + Sk.cwq + actualValue);
                        }
                        else if (finished)
                        {
                            var lastErr = RegistryHelper.LastError ?? Sk.azv;
                            if (lastErr.Contains(Sk.cwr, StringComparison.OrdinalIgnoreCase) ||
                                lastErr.Contains(Sk.cws, StringComparison.OrdinalIgnoreCase))
                            {
                                warnCount++;
                                itemResults.Add(new { n = itm.RegName, s = Sk.cvq });
                                WriteFileLog(Sk.cwt + regDone + Sk.cwo + totalCount + Sk.azr + itm.RegName + Sk.cwu + itm.RegPath + Sk.bhy);
                            }
                            else
                            {
                                failCount++;
                                itemResults.Add(new { n = itm.RegName, s = Sk.cip });
                                WriteFileLog(Sk.cwv + regDone + Sk.cwo + totalCount + Sk.azr + itm.RegName + Sk.cww + itm.RegPath + Sk.cwx + itm.RegValue + Sk.cwy + itm.RegType + Sk.cwz + lastErr);
                            }
                        }
                        else
                        {

                            failCount++;
                            itemResults.Add(new { n = itm.RegName, s = Sk.cvp });
                            WriteFileLog(Sk.cxa + regDone + Sk.cwo + totalCount + Sk.azr + itm.RegName + Sk.cxb);
                        }

                        // Log progress every 50 items (file only)
                        if (regDone % 50 == 0)
                        {
                            WriteFileLog($"{Sk.cxc}{regDone}{Sk.cwo}{totalCount}{Sk.cxd}{successCount}{Sk.cxe}{failCount}{Sk.cxf}{regSuccess}{Sk.cxg}{regFail}");
                        }
                    }

                    WriteFileLog($"{Sk.cxh}{successCount}{Sk.cxe}{failCount}{Sk.cxi}{regSuccess}{Sk.cxg}{regFail}");
                    _verifyRegOk = regSuccess; _verifyRegFail = regFail;
                }
                void ExecuteCmdVerifyStage(List<OptItemDto> items)
                {
                    int cmdTotal = items.Count(i => i.ActionType == Sk.bur && !string.IsNullOrEmpty(i.Cmd));
                    int cmdIndex = 0;
                    int cmdSuccess = 0;
                    int cmdFail = 0;
                    int cmdWarn = 0;

                    if (cmdTotal > 0)
                    {
                        WriteLine($"{Sk.cxj}{cmdTotal}{Sk.cxk}");
                        WriteFileLog($"{Sk.cxj}{cmdTotal}{Sk.cxl}");

                        // 确保相关服务处于运行状态
                        if (items.Any(i => i.ActionType == Sk.bur && !string.IsNullOrEmpty(i.Cmd) && i.Cmd.ToLower().Contains(Sk.bsp)))
                        {
                            try
                            {
                                using (var esControlsvc = new ServiceController(Sk.cxm))
                                {
                                    if (esControlsvc.Status != ServiceControllerStatus.Running)
                                    {
                                        WriteFileLog(Sk.cxn);
                                        try { Registry.SetValue(Sk.cxo, Sk.cwh, 2, RegistryValueKind.DWord); } catch { }
                                        try { esControlsvc.Start(); } catch (Exception sx) { WriteFileLog(Sk.cxp + sx.Message); }
                                        for (int i = 0; i < 10; i++)
                                        {
                                            Thread.Sleep(1000);
                                            esControlsvc.Refresh();
                                            if (esControlsvc.Status == ServiceControllerStatus.Running) break;
                                        }
                                        WriteFileLog($"{Sk.cxq}{esControlsvc.Status}");
                                    }
                                }
                            }
                            catch (Exception ex) { WriteFileLog(Sk.cxr + ex.Message); }
                        }

                        foreach (var itm in items)
                        {
                            if (itm.ActionType != Sk.bur || string.IsNullOrEmpty(itm.Cmd)) continue;

                            cmdIndex++;
                            var cmdLower = itm.Cmd.ToLower().TrimStart();
                            var safePrefixes = new[] { Sk.bsp, Sk.bsq, Sk.bsr, Sk.bss, Sk.cxs, Sk.cxt, Sk.bsg, Sk.bsv, Sk.cxu, Sk.cxv, Sk.cxw };
                            bool isSafe = false;
                            foreach (var safe in safePrefixes)
                            {
                                if (cmdLower.StartsWith(safe)) { isSafe = true; break; }
                            }
                            if (!isSafe)
                            {
                                cmdFail++;
                                itemResults.Add(new { n = itm.Name, s = Sk.cxx });
                                WriteFileLog(Sk.cxy + cmdIndex + Sk.cwo + cmdTotal + Sk.azr + itm.Name + Sk.cxz + itm.Cmd.Substring(0, Math.Min(80, itm.Cmd.Length)));
                                continue;
                            }

                            var dangerousPatterns = new[] { Sk.cya, Sk.cyb, Sk.cyc, Sk.cyd, Sk.cye, Sk.cyf, Sk.cyg, Sk.cyh, Sk.cyi };
                            bool hasDanger = false;
                            foreach (var dp in dangerousPatterns)
                            {
                                if (Regex.IsMatch(itm.Cmd, dp, RegexOptions.IgnoreCase))
                                {
                                    hasDanger = true;
                                    break;
                                }
                            }
                            if (hasDanger)
                            {
                                cmdFail++;
                                itemResults.Add(new { n = itm.Name, s = Sk.cyj });
                                WriteFileLog(Sk.cyk + cmdIndex + Sk.cwo + cmdTotal + Sk.azr + itm.Name + Sk.cyl + itm.Cmd.Substring(0, Math.Min(80, itm.Cmd.Length)));
                                continue;
                            }

                            var fixedCmd = itm.Cmd;
                            if (fixedCmd.Contains(Sk.cym))
                            {
                                var noNamespaceMatch = Regex.Match(fixedCmd, Sk.cyn);
                                if (noNamespaceMatch.Success)
                                {
                                    var schemeGuid = noNamespaceMatch.Groups[1].Value;
                                    fixedCmd = fixedCmd.Replace(noNamespaceMatch.Value, Sk.cyo + schemeGuid + Sk.cyp);
                                    WriteFileLog(Sk.cyq + itm.Name + Sk.cyr);
                                }
                            }

                            try
                            {
                                var pInfo = new ProcessStartInfo
                                {
                                    FileName = Sk.bse,
                                    Arguments = Sk.cil + fixedCmd,
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true
                                };

                                using var p = Process.Start(pInfo);
                                if (p != null)
                                {
                                    // 先开始读取输出再等待，输出多时管道写满也不会让进程卡住
                                    var stdOutTask = p.StandardOutput.ReadToEndAsync();
                                    var errOutTask = p.StandardError.ReadToEndAsync();
                                    p.WaitForExit(30000);

                                    if (!p.HasExited)
                                    {
                                        KillProcessTree(p.Id);
                                        cmdFail++;
                                        itemResults.Add(new { n = itm.Name, s = Sk.cvp });
                                        WriteFileLog(Sk.cys + cmdIndex + Sk.cwo + cmdTotal + Sk.azr + itm.Name + Sk.cyt);
                                    }
                                    else if (p.ExitCode == 0)
                                    {
                                        cmdSuccess++;
                                        itemResults.Add(new { n = itm.Name, s = Sk.cwm });
                                    }
                                    else
                                    {
                                        string errOut = Sk.azv;
                                        string stdOut = Sk.azv;
                                        try { errOut = errOutTask.Result; } catch { }
                                        try { stdOut = stdOutTask.Result; } catch { }

                                        string combinedOut = (stdOut + Sk.bdf + errOut).ToLower();

                                        bool isWarn = false;
                                        string warnReason = Sk.azv;

                                        if (itm.Cmd.ToLower().Contains(Sk.bsp) &&
                                            (combinedOut.Contains(Sk.cyu) || combinedOut.Contains(Sk.cyv) ||
                                             combinedOut.Contains(Sk.cyw) || combinedOut.Contains(Sk.cyx) ||
                                             combinedOut.Contains(Sk.cyy) || combinedOut.Contains(Sk.cyz) ||
                                             combinedOut.Contains(Sk.cza)))
                                        {
                                            isWarn = true;
                                            warnReason = Sk.czb;
                                        }
                                        else if (itm.Cmd.ToLower().Contains(Sk.bsp) &&
                                            (combinedOut.Contains(Sk.czc) || combinedOut.Contains(Sk.czd) ||
                                             combinedOut.Contains(Sk.cze) || combinedOut.Contains(Sk.czf) ||
                                             combinedOut.Contains(Sk.czg) || combinedOut.Contains(Sk.czh) ||
                                             combinedOut.Contains(Sk.czi)))
                                        {
                                            isWarn = true;
                                            warnReason = Sk.czj;
                                        }
                                        else if (itm.Cmd.ToLower().Contains(Sk.bsw) || itm.Cmd.ToLower().Contains(Sk.czk))
                                        {
                                            if (combinedOut.Contains(Sk.cyu) || combinedOut.Contains(Sk.czl) || combinedOut.Contains(Sk.cyw))
                                            {
                                                isWarn = true;
                                                warnReason = Sk.czm;
                                            }
                                        }
                                        else if (itm.Cmd.ToLower().Contains(Sk.czn))
                                        {
                                            isWarn = true;
                                            warnReason = Sk.czo;
                                        }

                                        if (isWarn)
                                        {
                                            cmdWarn++;
                                            warnCount++;
                                            itemResults.Add(new { n = itm.Name, s = Sk.cvq, msg = warnReason });
                                            WriteFileLog(Sk.czp + cmdIndex + Sk.cwo + cmdTotal + Sk.azr + itm.Name + Sk.czq + warnReason + Sk.czr + p.ExitCode + Sk.bhy);
                                        }
                                        else
                                        {
                                            cmdFail++;
                                            itemResults.Add(new { n = itm.Name, s = Sk.cip });
                                            WriteFileLog(Sk.czs + cmdIndex + Sk.cwo + cmdTotal + Sk.azr + itm.Name + Sk.czt + p.ExitCode + Sk.czu + errOut.Trim().Substring(0, Math.Min(200, errOut.Trim().Length)));
                                        }
                                    }

                                }
                                else
                                {
                                    cmdFail++;
                                    itemResults.Add(new { n = itm.Name, s = Sk.cip });
                                }
                            }
                            catch (Exception ex)
                            {
                                cmdFail++;
                                itemResults.Add(new { n = itm.Name, s = Sk.cip });
                                WriteFileLog(Sk.czs + cmdIndex + Sk.cwo + cmdTotal + Sk.azr + itm.Name + Sk.azs + ex.Message);
                            }

                            if (cmdIndex % 20 == 0)
                            {
                                WriteFileLog($"{Sk.czv}{cmdIndex}{Sk.cwo}{cmdTotal}{Sk.cxd}{cmdSuccess}{Sk.cxe}{cmdFail}");
                            }
                        }

                        WriteLine($"{Sk.czw}{cmdSuccess}{Sk.cxe}{cmdFail}{Sk.czx}{cmdWarn}");
                        WriteFileLog($"{Sk.czw}{cmdSuccess}{Sk.cxe}{cmdFail}{Sk.czx}{cmdWarn}");
                        successCount += cmdSuccess;
                        failCount += cmdFail;

                        // 验证阶段：抽查前 30 条命令的执行结果
                        int verifyOk = 0;
                        int verifyFail = 0;
                        int verifySkip = 0;
                        foreach (var itm in items.Where(i => i.ActionType == Sk.bur && !string.IsNullOrEmpty(i.Cmd)).Take(30))
                        {
                            try
                            {
                                var cmd = itm.Cmd;
                                if (cmd.Contains(Sk.bsp) && cmd.Contains(Sk.cvl))
                                {
                                    var match = Regex.Match(cmd, Sk.czy);
                                    if (match.Success)
                                    {
                                        var schemeGuid = match.Groups[1].Value;
                                        var checkCmd = Sk.czz + schemeGuid + Sk.daa;
                                        var pInfo = new ProcessStartInfo
                                        {
                                            FileName = Sk.cid,
                                            Arguments = checkCmd,
                                            UseShellExecute = false,
                                            CreateNoWindow = true,
                                            RedirectStandardOutput = true
                                        };
                                        using var p = Process.Start(pInfo);
                                        if (p != null)
                                        {
                                            p.WaitForExit(10000);
                                            var output = p.StandardOutput.ReadToEnd();
                                            if (output.Contains(Sk.dab) || output.Contains(Sk.dac))
                                                verifyOk++;
                                            else
                                                verifyFail++;
                                        }
                                    }
                                    else
                                    {
                                        verifySkip++;
                                    }
                                }
                                else if (cmd.Contains(Sk.bss))
                                {
                                    verifySkip++;
                                }
                                else if (cmd.Contains(Sk.dad))
                                {
                                    verifySkip++;
                                }
                                else
                                {
                                    verifySkip++;
                                }
                            }
                            catch
                            {
                                verifySkip++;
                            }
                        }

                        WriteFileLog($"{Sk.dae}{verifyOk}{Sk.cxe}{verifyFail}{Sk.daf}{verifySkip}");
                        _verifyCmdOk = verifyOk; _verifyCmdFail = verifyFail; _verifyCmdSkip = verifySkip;
                    }
                }
                void ApplyPersonalizationStage()
                {
                    try
                    {
                        var imgPath = Path.Combine(AppContext.BaseDirectory, Sk.bzc, Sk.dag);
                        WriteFileLog(Sk.dah + imgPath);
                        WriteFileLog(Sk.dai + AppContext.BaseDirectory);
                        WriteFileLog(Sk.daj + File.Exists(imgPath));
                        if (File.Exists(imgPath))
                        {
                            bool ok = SystemPersonalizationService.SetWallpaper(imgPath);
                            WriteFileLog($"{Sk.dak}{ok}");
                            if (ok) { WriteLine(Sk.dal); WriteFileLog(Sk.dal); }
                            else { WriteFileLog(Sk.dam); }
                        }
                        else
                        {
                            WriteFileLog(Sk.dan);
                        }

                        if (File.Exists(imgPath))
                        {
                            bool ok = SystemPersonalizationService.SetLockScreenWallpaper(imgPath);
                            WriteFileLog($"{Sk.dao}{ok}");
                            if (ok) { WriteLine(Sk.dap); WriteFileLog(Sk.dap); }
                            else { WriteFileLog(Sk.daq); }
                        }

                        if (File.Exists(imgPath))
                        {
                            bool ok = SystemPersonalizationService.SetUserAvatar(imgPath);
                            WriteFileLog($"{Sk.dar}{ok}");
                            if (ok) { WriteLine(Sk.das); WriteFileLog(Sk.das); }
                            else { WriteFileLog(Sk.dat); }
                        }

                        var nicCount = SystemPersonalizationService.DisableNetworkCardPowerSave();
                        SystemPersonalizationService.DisableNetworkCardPowerSaveWmi();
                        WriteLine($"{Sk.dau}{nicCount}{Sk.dav}");
                        WriteFileLog($"{Sk.dau}{nicCount}{Sk.daw}");

                        SystemPersonalizationService.DisableUsbDevicePowerSaveWmi();
                        WriteLine(Sk.dax);
                        WriteFileLog(Sk.day);

                        var darkMode = SystemPersonalizationService.EnableDarkMode();
                        if (darkMode) { WriteLine(Sk.daz); WriteFileLog(Sk.dba); }
                        else { WriteFileLog(Sk.dbb); }

                        SystemPersonalizationService.DisableHpetOnAmd();
                        WriteFileLog(Sk.dbc);

                        SystemPersonalizationService.DisableLegacyDevices();
                        WriteFileLog(Sk.dbd);

                        SystemPersonalizationService.RefreshSystemSettings();
                        WriteFileLog(Sk.dbe);
                        // HPET 禁用验证
                        int hpetOk = 0, hpetFail = 0;
                        try
                        {
                            var hpetP = new ProcessStartInfo { FileName = Sk.dbf, Arguments = Sk.ciu, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                            using var hp = Process.Start(hpetP);
                            if (hp != null) { hp.WaitForExit(10000); var hpetOut = hp.StandardOutput.ReadToEnd(); if (hpetOut.Contains(Sk.dbg)) { hpetOk++; WriteFileLog(Sk.dbh); } else { hpetFail++; WriteFileLog(Sk.dbi); } }
                            var (rt, rpVal) = RegistryHelper.ReadOriginal(Sk.dbj, Sk.dbk, Sk.dbl);
                            if (!string.IsNullOrEmpty(rpVal) && rpVal.Contains(Sk.dbg)) { hpetOk++; WriteFileLog(Sk.dbm); } else { hpetFail++; WriteFileLog(Sk.dbn); }
                        }
                        catch (Exception hex) { hpetFail++; WriteFileLog($"{Sk.dbo}{hex.Message}"); }
                        WriteFileLog($"{Sk.dbp}{hpetOk}{Sk.cxe}{hpetFail}");
                    }
                    catch (Exception imgEx)
                    {
                        WriteFileLog(Sk.dbq + imgEx.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                lockScreen?.ForceClose();
                MessageBox.Show(Sk.dgj + ex.Message, Sk.dgk, MessageBoxButton.OK, MessageBoxImage.Error);
                WriteLine($"{Sk.dgl}{ex}");
                if (btn != null) { SetOptBtnText(btn, Sk.dbt); btn.IsEnabled = true; }
            }
            finally
            {
                try
                {
                    if (_optCts != null)
                    {
                        _optCts.Cancel();
                        _optCts.Dispose();
                        _optCts = null;
                    }
                }
                catch { }

                _ = _api.ReportOptimizeEndAsync();
            }
        }

        private static string ToServerTier(string tier)
        {
            return TierToServerMap.TryGetValue(tier, out var st) ? st : tier;
        }
    }
}
