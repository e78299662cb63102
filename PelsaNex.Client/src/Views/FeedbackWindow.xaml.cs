/*
 * Collects a user's feedback report and sends it to the server together with a snapshot of the
 * machine and app state. Constructing the window always runs the parameterless constructor first,
 * which selects the default type and builds the system-info snapshot; the crash and optimize
 * constructors then override the type and prefill the text. The snapshot is serialized once into
 * the window's Tag and read back on submit. Submission goes through
 * ApiService.Instance.SubmitFeedbackAsync, guarded by a flag so overlapping clicks cannot start a
 * second upload.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelsaNex.Client.Services;
using PelsaNex.Services;

namespace PelsaNex.Client.Views
{
    /// <summary>
    /// 用户反馈窗口。
    /// 用户在这里反馈 BUG、闪退、优化、支付等问题，
    /// 并收集系统信息（CPU、内存、显卡）一起发送到服务器，方便作者复现和改进。
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        // 反馈提交进行中标志，防止用户频繁点击发送按钮重复提交
        private bool _submitting;
        // 崩溃信息（如果有的话）
        private readonly string _crashInfo;

        // 优化上下文（优化异常时附带，可能为 null）
        private readonly string _optimizeContext;

        // 当前选中的反馈类型，默认为 "bug"（BUG/闪退），
        // 其他可选值："crash"（崩溃）, "optimize"（优化）, "pay"（支付）, "feature"（功能建议）, "other"（其他）
        private string _selectedType = "bug";

        // 类型按钮的正常和激活样式颜色
        private static readonly Brush CrashNormal = new SolidColorBrush(Color.FromArgb(0x1A, 0xEF, 0x44, 0x44)); // 崩溃-红色
        /// <summary>
        /// Each Normal/Active pair shares one RGB colour and differs only in alpha, so the selected
        /// button is the same hue with a stronger tint.
        /// </summary>
        private static readonly Brush CrashActive = new SolidColorBrush(Color.FromArgb(0x3D, 0xEF, 0x44, 0x44));
        private static readonly Brush BugNormal = new SolidColorBrush(Color.FromArgb(0x1A, 0xF5, 0x9E, 0x0B)); // BUG-黄色
        private static readonly Brush BugActive = new SolidColorBrush(Color.FromArgb(0x3D, 0xF5, 0x9E, 0x0B));
        private static readonly Brush OptimizeNormal = new SolidColorBrush(Color.FromArgb(0x1A, 0x3B, 0x82, 0xF6)); // 优化-蓝色
        private static readonly Brush OptimizeActive = new SolidColorBrush(Color.FromArgb(0x3D, 0x3B, 0x82, 0xF6));
        private static readonly Brush PayNormal = new SolidColorBrush(Color.FromArgb(0x1A, 0x8B, 0x5C, 0xF6)); // 支付-紫色
        private static readonly Brush PayActive = new SolidColorBrush(Color.FromArgb(0x3D, 0x8B, 0x5C, 0xF6));
        private static readonly Brush FeatureNormal = new SolidColorBrush(Color.FromArgb(0x1A, 0x10, 0xB9, 0x81)); // 功能-绿色
        private static readonly Brush FeatureActive = new SolidColorBrush(Color.FromArgb(0x3D, 0x10, 0xB9, 0x81));
        private static readonly Brush OtherNormal = new SolidColorBrush(Color.FromArgb(0x1A, 0x64, 0x74, 0x8B)); // 其他-灰色
        private static readonly Brush OtherActive = new SolidColorBrush(Color.FromArgb(0x3D, 0x64, 0x74, 0x8B));

        /// <summary>
        /// 无上下文构造函数 —— 用户主动打开反馈窗口时使用
        /// </summary>
        public FeedbackWindow()
        {
            // InitializeComponent must run first because the calls below write to named controls
            // that it creates.
            InitializeComponent();
            // 打开时默认选中 BUG/闪退 类型，避免用户不点类型按钮就提交时服务器收到 null 类型
            TypeSelect_Click(TypeBug, null);
            LoadSystemInfo();
        }

        /// <summary>
        /// 崩溃上下文构造函数 —— 闪退后引导用户反馈崩溃信息
        /// </summary>
        /// <param name="crashInfo">崩溃详情文本（错误类型、调用堆栈等）</param>
        public FeedbackWindow(string crashInfo) : this()
        {
            // The chained parameterless constructor has already selected "bug" and loaded system
            // info, so this body only overrides the type and content.
            _crashInfo = crashInfo;
            _selectedType = "crash";
            TypeSelect_Click(TypeCrash, null);
            // 把崩溃详情自动填入反馈内容框，方便用户发送
            ContentBox.Text = $"[闪退报告]\n{crashInfo}";
        }

        /// <summary>
        /// 优化上下文构造函数 —— 检测到优化异常时弹出反馈窗口时使用。
        /// 自动把优化上下文填入反馈内容，用户只需补充描述即可。
        /// </summary>
        /// <param name="optimizeContext">优化上下文详情</param>
        /// <param name="isOptimizeFailure">标记为优化问题反馈（默认类型 = "optimize"）</param>
        public FeedbackWindow(string optimizeContext, bool isOptimizeFailure) : this()
        {
            _optimizeContext = optimizeContext;
            _selectedType = "optimize";
            // As with the crash constructor, the highlight and _selectedType come from
            // TypeOptimize's Tag, so that Tag must read "optimize" for the submitted type to
            // match.
            TypeSelect_Click(TypeOptimize, null);
            ContentBox.Text = $"[优化异常反馈]\n{optimizeContext}";
        }

        /// <summary>
        /// 加载系统信息并在窗口底部显示，同时缓存 JSON 字符串供提交时使用
        /// </summary>
        private void LoadSystemInfo()
        {
            try
            {
                string appVersion = GetAppVersion();
                string os = $"{SystemInfoService.OsName} {SystemInfoService.OsVersion}";
                string cpu = $"{SystemInfoService.CpuName} ({SystemInfoService.CpuCores}核/{SystemInfoService.CpuThreads}线程)";
                // Memory and GPU sizes are divided by 1024 to show gigabytes; for example 16384 MB
                // is shown as 16 GB.
                string memory = $"{SystemInfoService.TotalMemoryMB / 1024} GB {SystemInfoService.MemoryType} {SystemInfoService.MemorySpeed}";
                string gpu = $"{SystemInfoService.GpuName} {SystemInfoService.GpuMemoryMB / 1024}GB 驱动 {SystemInfoService.GpuDriverVersion}";
                string currentTier = GetCurrentTier();
                string lastOptimize = GetLastOptimizeTime();
                // A null fingerprint is replaced with the placeholder so the JSON field is always
                // a string.
                string fingerprint = HardwareFingerprintHelper.GetFingerprint() ?? "未知";

                // The anonymous type's property names become the JSON keys, so renaming a property
                // changes what the server receives.
                var sysInfo = new
                {
                    app_version = appVersion,
                    os,
                    cpu,
                    memory,
                    gpu,
                    current_tier = currentTier,
                    last_optimize_time = lastOptimize,
                    hardware_fingerprint = fingerprint
                };

                // The compact JSON is stored in the window's Tag below, and SubmitBtn_Click reads
                // it back from there.
                string json = JsonSerializer.Serialize(sysInfo, new JsonSerializerOptions { WriteIndented = false });

                // 显示在窗口底部
                SystemInfoText.Text = $"应用: {sysInfo.app_version}\n系统: {sysInfo.os}\nCPU: {sysInfo.cpu}\n内存: {sysInfo.memory}\nGPU: {sysInfo.gpu}\n优化档位: {sysInfo.current_tier} | 上次优化: {sysInfo.last_optimize_time}";

                // 缓存 JSON 供提交时使用
                this.Tag = json;
            }
            catch (Exception ex)
            {
                // On any failure the Tag holds a plain placeholder instead of JSON, so the server
                // must accept non-JSON system info.
                SystemInfoText.Text = $"系统信息获取失败: {ex.Message}";
                this.Tag = "未知";
            }
        }

        /// <summary>获取应用版本号，返回如 "0.0.1" 的字符串</summary>
        private string GetAppVersion()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "未知";
        }

        /// <summary>从本地配置文件读取当前档位</summary>
        private string GetCurrentTier()
        {
            // Any failure, including a missing folder, malformed JSON or a non-string CurrentTier
            // that makes GetString throw, falls through to the placeholder.
            try
            {
                string configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppConstants.AppDataFolder);
                string configPath = Path.Combine(configDir, AppConstants.ConfigFileName);
                if (File.Exists(configPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                    if (doc.RootElement.TryGetProperty("CurrentTier", out var tier))
                        return tier.GetString() ?? "未知";
                }
            }
            catch { }
            return "未知";
        }

        /// <summary>从本地配置文件读取上次优化时间</summary>
        private string GetLastOptimizeTime()
        {
            // This reads the same config file separately from GetCurrentTier, and it likewise
            // returns the fallback on any exception or missing property.
            try
            {
                string configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppConstants.AppDataFolder);
                string configPath = Path.Combine(configDir, AppConstants.ConfigFileName);
                if (File.Exists(configPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                    if (doc.RootElement.TryGetProperty("LastOptimizeTime", out var time))
                        return time.GetString() ?? "从未优化";
                }
            }
            catch { }
            return "从未优化";
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove may only be called while the left button is held; the check keeps it from
            // running otherwise.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Marking the tunnelling press as handled means the bubbling mouse-down arrives already
        /// handled, so ordinary handlers on enclosing elements such as the title bar skip it.
        /// </summary>
        private void CloseBtn_PreviewMouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Tells a ShowDialog caller that the window closed without a successful submission.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// 反馈类型选择点击事件 —— 由 XAML 中的 MouseLeftButtonUp 事件触发。
        /// 点击后：
        ///   1. 更新 _selectedType 为点击的类型（从 Border 的 Tag 属性读取）
        ///   2. 重置所有类型按钮为默认浅色背景
        ///   3. 仅高亮选中的按钮，提供视觉反馈
        /// </summary>
        private void TypeSelect_Click(object sender, RoutedEventArgs e)
        {
            // The type string comes from the Border's Tag; if the sender is not a Border or its
            // Tag is not a string, nothing changes and the previous selection stays.
            if (sender is not Border border || border.Tag is not string type)
                return;

            // The type is stored before the highlight switch runs, so an unrecognised Tag value is
            // still submitted even though no button lights up.
            _selectedType = type;

            // 重置所有类型按钮背景到正常状态
            TypeCrash.Background = CrashNormal;
            // Every button is reset before one is highlighted, so exactly one stays active after a
            // known type is chosen.
            TypeBug.Background = BugNormal;
            TypeOptimize.Background = OptimizeNormal;
            TypePay.Background = PayNormal;
            TypeFeature.Background = FeatureNormal;
            TypeOther.Background = OtherNormal;

            // 高亮当前选中的类型
            switch (type)
            {
                case "crash": TypeCrash.Background = CrashActive; break;
                case "bug": TypeBug.Background = BugActive; break;
                case "optimize": TypeOptimize.Background = OptimizeActive; break;
                case "pay": TypePay.Background = PayActive; break;
                case "feature": TypeFeature.Background = FeatureActive; break;
                case "other": TypeOther.Background = OtherActive; break;
            }
        }

        /// <summary>
        /// 提交反馈按钮点击事件（async void 是 WPF 事件处理的标准写法）。
        /// 流程：防重复点击 → 获取系统信息 JSON → 调用 ApiService 上传反馈 →
        /// 根据结果展示成功/失败状态 → 成功后延迟 1.5 秒自动关闭窗口。
        /// 如果传入了 _crashInfo（崩溃上下文），会一并上传，方便作者定位闪退原因。
        /// </summary>
        private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            // This flag blocks a second click while the upload is being awaited; the button itself
            // stays enabled during that time.
            if (_submitting) return;
            // Length is checked after trimming, so "  666  " becomes "666" with length 3 and is
            // rejected.
            string content = ContentBox.Text?.Trim() ?? "";

            // 验证：反馈正文至少 5 个字符，太短（如只输入了"666"）难以理解具体问题
            if (content.Length < 5)
            {
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                StatusText.Text = "反馈内容太短了，请详细描述（至少5个字符）";
                return;
            }

            // The flag is set only after validation passes, so a rejected short entry never locks
            // the button.
            _submitting = true;
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            StatusText.Text = "正在发送...";

            // The placeholder covers a Tag that somehow holds no string.
            string systemInfoJson = (this.Tag as string) ?? "未知"; // 从 Tag 取出在构造函数中加载好的系统信息 JSON

            // The optional fields are trimmed but may be null; the crash and optimize contexts are
            // null unless the matching constructor supplied them.
            var (success, msg) = await ApiService.Instance.SubmitFeedbackAsync(
                _selectedType,
                content,
                ReproduceBox.Text?.Trim(),  // 复现步骤
                ExpectedBox.Text?.Trim(),   // 期望结果
                ActualBox.Text?.Trim(),     // 实际结果
                ContactBox.Text?.Trim(),    // 联系方式
                systemInfoJson,             // 系统硬件信息 + 应用版本
                _crashInfo,                 // 崩溃信息（可能为 null）
                _optimizeContext            // 优化上下文（可能为 null）
            );

            // The flag is cleared before the result is shown, so after a failure the user can
            // retry at once.
            _submitting = false;

            if (success)
            {
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                StatusText.Text = "反馈已发送！感谢您的意见，我们会尽快改进。";
                // On success the button is hidden and every input is disabled, so no second report
                // can be sent during the closing delay.
                BtnSubmit.Visibility = Visibility.Collapsed;
                ContentBox.IsEnabled = false;
                ReproduceBox.IsEnabled = false;
                ExpectedBox.IsEnabled = false;
                ActualBox.IsEnabled = false;
                ContactBox.IsEnabled = false;

                // 成功后延迟 1.5 秒自动关闭窗口，足够用户看清成功提示
                _ = Task.Delay(1500).ContinueWith(_ =>
                {
                    // The Task.Delay continuation runs off the UI thread, so DialogResult and
                    // Close are marshalled back through the Dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        DialogResult = true;
                        Close();
                    });
                });
            }
            else
            {
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                // The server's message is shown when one is returned; otherwise a generic retry
                // hint is shown.
                StatusText.Text = msg ?? "发送失败，请稍后重试";
            }
        }
    }
}
