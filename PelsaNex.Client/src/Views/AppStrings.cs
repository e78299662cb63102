/*
 * Texts and element tags of the core scheduling page and EditProcessWindow. A tag only has to be
 * the same where an element is built and where it is looked up again.
 */
namespace PelsaNex.Client.Views
{
    /// <summary>
    /// Texts come in two forms: const fields, whose values are copied into reading code at compile
    /// time, and methods that return a literal on each call.
    /// </summary>
    public static class AppStrings
    {
        // ===== 核心调度页 =====
        public const string CoreSched_SelectTarget = "请先选择要绑定的进程";
        public const string CoreSched_AutoMode = "自动模式";
        public const string CoreSched_AutoDesc = "添加游戏后自动检测启动并绑定到推荐核心";
        public const string CoreSched_ManualMode = "手动模式";
        public const string CoreSched_ManualDesc = "选择游戏或进程，再选择要绑定的核心";
        public const string CoreSched_CcdMode = "CCD 模式";
        public const string CoreSched_CcdDesc = "将游戏绑定到指定 CCD（AMD 多 CCD 处理器）";
        /// <summary>
        /// The space after 已选 and the one before 个线程 belong to the values, so prefix, count and
        /// suffix join as "已选 8 个线程".
        /// </summary>
        public const string CoreSched_SelectedCores = "已选 ";
        public const string CoreSched_AllThreads = " 个线程（全部）";
        public const string CoreSched_SelectThreads = " 个线程";
        public const string CoreSched_SelectNone = "未选择核心";

        // ===== 进程编辑窗口 =====
        public static string ProcessNamePrefix() => "进程: ";
        /// <summary>
        /// Category and counter names of the Windows per-processor CPU time performance counter,
        /// which must match exactly to be found.
        /// </summary>
        public static string CpuCounterCategory() => "Processor";
        public static string CpuCounterName() => "% Processor Time";
        /// <summary>
        /// F0 is the standard numeric format with no decimals, so 37.6 formats as "38".
        /// </summary>
        public static string UsageFormat() => "F0";
        public static string PercentSuffix() => "%";
        public static string PCoreHeaderPrefix() => "性能核 P-Core  ";
        public static string ECoreHeaderPrefix() => "能效核 E-Core  ";
        /// <summary>
        /// Goes between two counts, so 8 cores and 16 threads read "8 核 / 16" before
        /// ThreadCountSuffix.
        /// </summary>
        public static string CoreCountSeparator() => " 核 / ";
        public static string ThreadCountSuffix() => " 线程";
        public static string PhysCoreTooltipPrefix() => "物理核心 ";
        public static string PCoreLabel() => "P";
        public static string ECoreLabel() => "E";
        public static string ThreadListPrefix() => " · 线程 ";
        public static string ThreadListSeparator() => ", ";
        public static string ThreadTextPrefix() => "T";
        public static string CpuTextInitial() => "0%";
        public static string SelectedInfoPrefix() => "已选 ";
        public static string SelectedInfoSuffix() => " 个线程";
        public static string NoCoreSelectedMessage() => "请至少选择一个核心";
        public static string WarningTitle() => "提示";

        // ===== 元素标记 =====
        public static string UsageBarTag() => "UsageBar";
        public static string IndicatorTag() => "Indicator";
        public static string ThreadTextTag() => "ThreadText";
        public static string CpuTextTag() => "CpuText";
        public static string ChipCanvasTag() => "ChipCanvas";
    }
}
