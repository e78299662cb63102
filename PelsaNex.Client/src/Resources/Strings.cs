/*
 * Texts of the interrupt isolation page. A category is the same value as the service's
 * AppConstants category, so the page and the service compare equal.
 */
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Resources;

public static class Strings
{
    /// <summary>
    /// These return the AppConstants.Cat* values, which are also what IrqHelper.CategoryOf assigns
    /// to devices. That lets page, service and device lists compare categories as plain strings.
    /// </summary>
    public static string CategoryNic() => AppConstants.CatNic;
    public static string CategoryGpu() => AppConstants.CatGpu;
    public static string CategoryUsb() => AppConstants.CatUsb;
    public static string CategoryStorage() => AppConstants.CatStorage;

    public static string NicTitle() => AppConstants.LabelNic;
    public static string GpuTitle() => AppConstants.LabelGpu;
    /// <summary>
    /// USB is the only category with two titles: this longer one and UsbShortTitle, which is
    /// AppConstants.LabelUsb.
    /// </summary>
    public static string UsbTitle() => "USB 控制器";
    public static string UsbShortTitle() => AppConstants.LabelUsb;
    public static string StorageTitle() => AppConstants.LabelStorage;
    public static string NicTypeName() => "网络适配器";
    public static string GpuTypeName() => "显示适配器";
    public static string UsbTypeName() => "USB 主控制器";
    public static string StorageTypeName() => "存储控制器";

    public static string Unknown() => "未知";
    public static string UnknownCpu() => "未知 CPU";
    public static string UnknownDevice() => "未知设备";
    public static string NotSet() => "未设置";
    public static string NoticeTitle() => "提示";

    /// <summary>
    /// These are fragments to be joined around numbers and core names. The badge prefixes end in
    /// "×", so a count follows them, and ThreadSuffix starts with a space so it follows a thread
    /// count.
    /// </summary>
    public static string CoreLabel() => "核心: ";
    public static string PCorePrefix() => "P";
    public static string ECorePrefix() => "E";
    public static string PCoreBadgePrefix() => "P 核 ×";
    public static string ECoreBadgePrefix() => "E 核 ×";
    public static string CoreCountSuffix() => "";
    public static string ThreadSuffix() => " 线程";
    public static string CoreThreadSeparator() => " 核 / ";
    public static string PhysCoreTipPrefix() => "物理核心 ";
    public static string PCoreTipPrefix() => "P 核 ";
    public static string ECoreTipPrefix() => "E 核 ";
    public static string ThreadTipSeparator() => " · 线程 ";
    public static string ListSeparator() => ", ";
    public static string CoreNameSeparator() => "、";
    public static string PartSeparator() => " · ";

    /// <summary>
    /// The three levels correspond to the values 1, 2 and 3 that IrqHelper.GetDevicePriority
    /// reports.
    /// </summary>
    public static string PriorityLabel() => "优先级 ";
    public static string PriorityLow() => "低";
    public static string PriorityNormal() => "正常";
    public static string PriorityHigh() => "高";

    /// <summary>
    /// The prefix and suffix wrap a category title to form the message for a category with no core
    /// chosen.
    /// </summary>
    public static string NoCoreSelectedPrefix() => "请先为";
    public static string NoCoreSelectedSuffix() => "选择至少一个核心";
    public static string ConflictTitle() => "核心冲突";
    /// <summary>
    /// ConflictPrefix starts with a space so it follows a device or category name, and
    /// ConflictSuffix begins a new line before the question.
    /// </summary>
    public static string ConflictPrefix() => " 的中断将绑定到游戏正在使用的核心: ";
    public static string ConflictSuffix() => "\n仍要继续吗？";
    /// <summary>
    /// Spaces on both sides let this sit between a name and an error text.
    /// </summary>
    public static string ApplyFailed() => " 绑定失败: ";

    /// <summary>
    /// StatsPrefix and StatsSuffix wrap a detail into the form apply(...) reported under this event
    /// name.
    /// </summary>
    public static string StatsEvent() => "interrupt_isolation";
    public static string StatsPrefix() => "apply(";
    public static string StatsSuffix() => ")";
}
