/*
 * The client's settings: the server's address, read from appsettings.json beside the program, and
 * the run switches from the command line. This half of App holds no WPF, so the services that read
 * it build without WPF too.
 */
using System.IO;
using System.Text.Json;

namespace PelsaNex.Client
{
    public partial class App
    {
        /// <summary>服务器地址（appsettings.json 的 ApiBaseUrl）</summary>
        public static string ApiBaseUrl { get; internal set; } = ReadApiBaseUrl();

        /// <summary>--auto-optimize：自动优化模式</summary>
        public static bool AutoOptimizeMode { get; private set; }
        /// <summary>--auto-nav：自动导航模式</summary>
        public static bool AutoNavMode { get; private set; }
        /// <summary>--auto-ui-test：自动 UI 测试模式</summary>
        public static bool AutoUiTestMode { get; private set; }
        /// <summary>--auto-update：静默更新模式，检查并应用更新后退出</summary>
        public static bool AutoUpdateMode { get; private set; }
        /// <summary>--auto-timer-verify：计时器校验模式</summary>
        public static bool AutoTimerVerifyMode { get; private set; }
        /// <summary>--auto-screenshot：自动截屏模式</summary>
        public static bool AutoScreenshotMode { get; private set; }
        /// <summary>--skip-update：跳过启动时的更新检查</summary>
        public static bool SkipUpdateMode { get; private set; }

        /// <summary>增量更新的说明，登录后由主窗口展示一次</summary>
        public static string? PendingUpdateNotes { get; set; }

        private static string ReadApiBaseUrl()
        {
            using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            return settings.RootElement.GetProperty("ApiBaseUrl").GetString() ?? "";
        }

        private static void ReadSwitches(string[] commandLine)
        {
            var args = new HashSet<string>(commandLine, StringComparer.OrdinalIgnoreCase);
            AutoOptimizeMode = args.Contains("--auto-optimize");
            AutoNavMode = args.Contains("--auto-nav");
            AutoUiTestMode = args.Contains("--auto-ui-test");
            AutoUpdateMode = args.Contains("--auto-update");
            AutoTimerVerifyMode = args.Contains("--auto-timer-verify");
            AutoScreenshotMode = args.Contains("--auto-screenshot");
            SkipUpdateMode = args.Contains("--skip-update");
        }
    }
}
