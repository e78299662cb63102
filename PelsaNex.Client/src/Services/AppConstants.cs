/*
 * Named constants of the interrupt isolation service and the feedback window: device categories,
 * file and folder names, preset keys, log and error texts. They are const so that the categories
 * can be case labels.
 */
namespace PelsaNex.Client.Services;

public static class AppConstants
{
    // ===== 目录与文件 =====
    public const string AppDataFolder = "PelsaNex";
    /// <summary>
    /// DataDirName holds the same text as AppDataFolder; Initializer.IsInitialized looks for
    /// AppDataFolder under the roaming ApplicationData folder.
    /// </summary>
    public const string DataDirName = "PelsaNex";
    public const string ConfigFileName = "config.json";
    public const string FileIrqProfile = "irq_profile.json";
    public const string FileIrqLastTarget = "irq_last_target.txt";
    /// <summary>
    /// In .NET custom format strings, HH is the 24-hour hour, MM the month and mm the minute.
    /// </summary>
    public const string DateFmtTimestamp = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// IrqHelper.CategoryOf gives this category to devices outside the four classes.
    /// </summary>
    public const string Empty = "";

    // ===== 设备类别 =====
    public const string CatNic = "NIC";
    public const string CatGpu = "GPU";
    public const string CatUsb = "USB";
    /// <summary>
    /// IrqHelper maps both the SCSIADAPTER and HDC device classes to this category.
    /// </summary>
    public const string CatStorage = "Storage";

    // ===== 预设文件键名（与 SavePresets 写出的属性名一致）=====
    public const string JsonKeyNicMask = "NicMask";
    /// <summary>
    /// The keys come in three sets of four, mask, priority and MSI, one key for each category.
    /// </summary>
    public const string JsonKeyGpuMask = "GpuMask";
    public const string JsonKeyUsbMask = "UsbMask";
    public const string JsonKeyStorageMask = "StorageMask";
    public const string JsonKeyNicPriority = "NicPriority";
    public const string JsonKeyGpuPriority = "GpuPriority";
    public const string JsonKeyUsbPriority = "UsbPriority";
    public const string JsonKeyStoragePriority = "StoragePriority";
    public const string JsonKeyNicMsi = "NicMsi";
    public const string JsonKeyGpuMsi = "GpuMsi";
    public const string JsonKeyUsbMsi = "UsbMsi";
    public const string JsonKeyStorageMsi = "StorageMsi";

    // ===== 显示标签 =====
    public const string LabelNic = "网卡";
    public const string LabelGpu = "显卡";
    public const string LabelUsb = "USB";
    public const string LabelStorage = "存储";
    public const string LabelDevice = "设备";
    /// <summary>
    /// The arrow text has spaces on both sides, so it sits between a device label and a core list.
    /// </summary>
    public const string LabelCoreSuffix = " → 核心 ";
    public const string LabelRunningPrefix = "运行中: ";
    public const string StatusNone = "未启用";
    /// <summary>
    /// UiCommaSep has no trailing space, unlike Strings.ListSeparator.
    /// </summary>
    public const string UiCommaSep = ",";
    public const string UiSpaceSep = " ";

    // ===== 错误 =====
    public const string ErrIrqNoMasks = "未为任何设备类别选择核心";
    /// <summary>
    /// This differs from ErrIrqNoMasks: USB has cores chosen but no USB controller was found.
    /// </summary>
    public const string ErrIrqNoUsb = "已为 USB 选择核心，但未找到 USB 控制器";
    public const string ErrIrqNoneAvailable = "没有可绑定的设备";
    public const string ErrIrqCategoryNoMask = "该类别未选择核心";
    public const string ErrIrqCategoryNoUsb = "未找到 USB 控制器";
    public const string ErrIrqCategoryNoStorage = "未找到存储控制器";
    public const string ErrIrqCategoryNoDevice = "未找到该类别的设备";

    // ===== 日志 =====
    public const string LogAbnormalExitDetected = "检测到上次未正常关闭中断隔离，正在重置所有设备...";
    /// <summary>
    /// A device name goes between LogResetPrefix and LogResetSuffix.
    /// </summary>
    public const string LogResetPrefix = "重置 ";
    public const string LogResetSuffix = " 完成";
    /// <summary>
    /// LogResetDone, LogUsbFoundFmt and LogStorageFoundFmt are composite formats with one {0}
    /// placeholder for a count. LogUsbTargetFmt takes two values, {0} and {1}.
    /// </summary>
    public const string LogResetDone = "已重置 {0} 个设备";
    public const string LogResetErrorPrefix = "重置失败: ";
    public const string LogSyncRegistryOk = "已从注册表同步中断设置";
    public const string LogSyncRegistryError = "从注册表同步失败: ";
    public const string LogRegPrefix = "[注册表] ";
    /// <summary>
    /// LogRegSetFmt contains no placeholder, so it is joined with other text rather than passed to
    /// string.Format.
    /// </summary>
    public const string LogRegSetFmt = " 已绑定核心 ";
    public const string LogRegFailed = " 写入失败: ";
    public const string LogExternalResetSuffix = " 存在外部中断绑定（该类别未配置）";
    public const string LogDetectErrorPrefix = "检测现有绑定失败: ";
    public const string LogUsbFoundFmt = "找到 {0} 个 USB 控制器";
    public const string LogStorageFoundFmt = "找到 {0} 个存储控制器";
    public const string LogUsbTargetFmt = "  目标: {0} ({1})";
    /// <summary>
    /// The fail separators pair up: LogSetFailSep goes between a device and its error, and
    /// LogFailListSep goes between entries.
    /// </summary>
    public const string LogSetFailSep = ": ";
    public const string LogFailPreRestart = "（未重启）";
    public const string LogFailListSep = "；";
    /// <summary>
    /// Each of these opening texts ends in a full-width parenthesis that LogApplyFailSuffix or
    /// LogApplyFailNRestartSuffix closes. LogApplyFailNRestart starts with a space so it follows a
    /// count.
    /// </summary>
    public const string LogApplyFailAll = "所有设备绑定失败（";
    public const string LogApplyFailSuffix = "）";
    public const string LogApplyFailNRestart = " 个设备绑定失败，已全部回滚（";
    public const string LogApplyFailNRestartSuffix = "）";
    public const string LogApplyCategoryFailAll = "该类别设备绑定失败（";
    public const string LogApplyCategoryFailNRestart = " 个设备绑定失败，已回滚";
    public const string LogRestartIdPrefix = "[设备] ";
    public const string LogRestartIdOkSuffix = " 已重启";
    /// <summary>
    /// LogRestartId starts with a space and ends with a colon, so it sits between a device id and
    /// the error. LogRestartIdManualSuffix can follow it.
    /// </summary>
    public const string LogRestartId = " 重启失败: ";
    public const string LogRestartIdManualSuffix = "，请手动重启设备或电脑";
    public const string LogRestartRestoredSuffix = " 已恢复默认并重启";
    public const string LogIrqBindingPrefix = "中断绑定完成: ";
    public const string LogIrqDisabled = "中断隔离已关闭";
    public const string LogIrqDisableRuntime = "中断隔离未启用，已清理运行状态";
    public const string LogIrqDisableExceptionPrefix = "关闭中断隔离出错: ";
    public const string LogCategoryBoundSuffix = " 已绑定到核心 ";
    public const string LogCategoryUnbound = " 已解除绑定";
    public const string LogCategoryDisableErrorPrefix = "解除绑定出错: ";

    // ===== 统计上报事件 =====
    public const string StatEnableInterrupt = "interrupt_enable";
    /// <summary>
    /// StatEnableInterrupt and StatDisableInterrupt are separate from Strings.StatsEvent, which is
    /// used for per-apply reports.
    /// </summary>
    public const string StatDisableInterrupt = "interrupt_disable";
}
