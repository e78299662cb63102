/*
 * Shows the machine's hardware and live usage, plus a server-side report about it. When the page
 * loads, static details are gathered once on a worker thread and written to the text blocks
 * through the dispatcher. Meanwhile a one-second UI timer keeps collecting usage figures off the
 * UI thread and posting them back the same way. A single asynchronous request fills the report,
 * statistics, fingerprint and peer sections. All values come from static members of
 * SystemInfoService, and every control write happens on the UI thread. The timer starts on load
 * and stops on unload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Views;

public partial class SystemOverviewPage : UserControl
{
    /// <summary>
    /// Ticks on the UI thread, and each tick only starts a background refresh, so the tick itself
    /// stays short.
    /// </summary>
    private readonly DispatcherTimer _timer;

    public SystemOverviewPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        _timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => RefreshDynamic();
    }

    /// <summary>
    /// Loaded can fire again after Unloaded, so each load restarts the timer and reloads both the
    /// static info and the report. The first dynamic refresh starts at once and does not wait for
    /// the static load to finish.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        System.Threading.Tasks.Task.Run(() =>
        {
            SystemInfoService.LoadStaticInfo();
            // UpdateStatic sets controls, so it has to run on the UI thread; Invoke blocks the
            // worker until it is done.
            Dispatcher.Invoke(UpdateStatic);
        });
        RefreshDynamic();
        _timer.Start();
        LoadQuantReport();
    }

    /// <summary>
    /// An exception escaping an async void method would reach the dispatcher, so the whole body is
    /// wrapped. After the await the code is back on the UI thread and sets controls directly.
    /// </summary>
    private async void LoadQuantReport()
    {
        try
        {
            var (r, _) = await ApiService.Instance.GetQuantReportAsync();
            // A null result sets only the tier text; the other sections keep what they showed
            // before.
            if (r == null) { QuantLastTierText.Text = "新机型"; return; }

            if (r.LastReport != null)
            {
                QuantLastTierText.Text = TierName(r.LastReport.Tier);
                QuantLastRateText.Text = $"{r.LastReport.SuccessRate:0.#}%";
                QuantLastCountText.Text = $"成功 {r.LastReport.SuccessItems} / 警告 {r.LastReport.WarnItems} / 失败 {r.LastReport.FailedItems} / 共 {r.LastReport.TotalItems}";
                QuantLastTimeText.Text = r.LastReport.CreatedAt.ToString("MM-dd HH:mm");
            }
            else
            {
                QuantLastTierText.Text = "暂无";
                QuantLastRateText.Text = "—";
                QuantLastCountText.Text = "—";
                QuantLastTimeText.Text = "—";
            }

            if (r.MyStats != null)
            {
                QuantTotalText.Text = $"{r.MyStats.TotalReports} 次";
                QuantWeekText.Text = $"{r.MyStats.WeekCount} 次";
                QuantAvgRateText.Text = $"{r.MyStats.AvgSuccessRate:0.#}%";
                var tiers = new System.Collections.Generic.List<string>();
                if (r.MyStats.Tiers != null)
                    foreach (var (t, c) in r.MyStats.Tiers) tiers.Add($"{TierName(t)}×{c}");
                QuantTiersText.Text = tiers.Count > 0 ? string.Join(" / ", tiers) : "暂无记录";
            }

            // 硬件指纹（取所见）
            if (r.HwProfile != null && r.PeerCompare != null)
            {
                // This section and the peer section below are filled only when both HwProfile and
                // PeerCompare are present.
                QuantCpuModelText.Text = r.HwProfile.CpuModel ?? "—";
                QuantGpuModelText.Text = r.HwProfile.GpuMainModel ?? "—";
                // Shown only when a GPU model exists; a missing size then appears as 0GB.
                QuantGpuMemText.Text = r.HwProfile.GpuMainModel != null
                    ? $"{r.HwProfile.GpuMemoryTotalGb ?? 0}GB"
                    : "—";
                QuantGpuMemTypeText.Text = string.IsNullOrEmpty(r.HwProfile.GpuMemoryType)
                    ? "—" : r.HwProfile.GpuMemoryType;
                // A null, zero or negative clock shows a dash; 1800 shows "1800MHz".
                QuantGpuClockText.Text = (r.HwProfile.GpuCoreClockMHz is null or <= 0)
                    ? "—" : $"{r.HwProfile.GpuCoreClockMHz}MHz";
                QuantGpuVbiosText.Text = string.IsNullOrEmpty(r.HwProfile.GpuVbiosVersion)
                    ? "—" : r.HwProfile.GpuVbiosVersion;
                QuantGpuDriverDateText.Text = string.IsNullOrEmpty(r.HwProfile.GpuDriverDate)
                    ? "—" : r.HwProfile.GpuDriverDate;
                QuantMemText.Text = (r.HwProfile.MemoryTotalGb is > 0)
                    ? $"{r.HwProfile.MemoryTotalGb}GB"
                    : "—";
                QuantBoardText.Text = r.HwProfile.BoardModel ?? "—";
                QuantOsText.Text = r.HwProfile.OsName ?? "—";
                QuantFingerprintText.Text = "机器指纹 " + r.HwProfile.FingerprintShort;

                // 同类对比
                var p = r.PeerCompare;
                PeerTotalText.Text = $"{p.TotalMachines} 台";
                PeerTodayText.Text = $"{p.TodayNew} 台";
                PeerCpuSameText.Text = $"{p.SameCpuCount} 台";
                PeerGpuSameText.Text = $"{p.SameGpuCount} 台";
                PeerMemSameText.Text = $"{p.SameMemoryCount} 台";
                // A rank of zero or below means there is no rank, so a dash is shown.
                PeerCpuRankText.Text = p.CpuRank > 0 ? $"CPU 全国排第 {p.CpuRank} 位" : "—";
            }
            else
            {
                // Only the CPU model text reports the failure; the rest of both sections is left
                // as it was.
                QuantCpuModelText.Text = "服务器不通";
            }
        }
        catch (System.Exception)
        {
            // Catches failures anywhere in the method, so any text set before the throw stays on
            // screen.
            QuantLastTierText.Text = "服务器不通";
        }
    }

    /// <summary>
    /// Maps server tier codes to display labels; an unknown non-empty code is shown as received,
    /// and null or empty becomes a dash.
    /// </summary>
    private static string TierName(string? tier) => tier switch
    {
        "main" => "服务器主推",
        "secondary" => "服务器次推",
        "implicit" => "服务器备选",
        "reference" => "同类参考",
        "low_priority" => "低优先级",
        "filtered" => "已过滤",
        _ => string.IsNullOrEmpty(tier) ? "—" : tier!
    };

    /// <summary>
    /// Stops further ticks; a refresh already started on a worker still finishes and writes its
    /// values.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e) => _timer.Stop();

    private void UpdateStatic()
    {
        // "Microsoft Windows 11 Pro" becomes "Windows 11"; names containing neither version are
        // shown as given.
        OsNameText.Text = SystemInfoService.OsName.Contains("Windows 11") ? "Windows 11" :
                          SystemInfoService.OsName.Contains("Windows 10") ? "Windows 10" :
                          SystemInfoService.OsName;
        OsDetailText.Text = SystemInfoService.OsVersion;
        ComputerNameText.Text = SystemInfoService.ComputerName;
        BoardNameText.Text = SystemInfoService.BoardName;
        BoardDetailText.Text = SystemInfoService.BoardManufacturer;
        CpuCoreThreadText.Text = $"{SystemInfoService.CpuCores}核 {SystemInfoService.CpuThreads}线程";
        // A zero value leaves the field unchanged, so it stays empty on the first load; 3600 MHz
        // shows as "3.6 GHz".
        if (SystemInfoService.CpuBaseFreqMHz > 0) CpuBaseFreqText.Text = $"{(double)SystemInfoService.CpuBaseFreqMHz / 1000:0.#} GHz";
        if (SystemInfoService.CpuCacheMB > 0) CpuCacheText.Text = $"{SystemInfoService.CpuCacheMB} MB";
        // Integer division, so 8192 MB gives 8 GB and 6000 MB gives 5 GB.
        if (SystemInfoService.GpuMemoryMB > 0) GpuMemoryText.Text = $"{SystemInfoService.GpuMemoryMB / 1024} GB";
        if (SystemInfoService.TotalMemoryMB > 0) MemoryTotalText.Text = $"{SystemInfoService.TotalMemoryMB / 1024} GB";
        if (!string.IsNullOrEmpty(SystemInfoService.MemorySpeed)) MemoryFreqText.Text = SystemInfoService.MemorySpeed;
    }

    /// <summary>
    /// Called from OnLoaded and from every tick. Values are collected on a worker and displayed on
    /// the UI thread. Negative usage or temperature values mean unavailable, so they show "--" or
    /// are left out.
    /// </summary>
    private void RefreshDynamic()
    {
        System.Threading.Tasks.Task.Run(() =>
        {
            SystemInfoService.RefreshDynamic();
            Dispatcher.Invoke(() =>
            {
                // CPU
                CpuPercentText.Text = SystemInfoService.CpuUsage >= 0 ? $"{SystemInfoService.CpuUsage:0.#}%" : "--";
                var cpuHardware = SystemInfoService.CpuName;
                if (SystemInfoService.CpuTemp >= 0) cpuHardware += $" · 温度 {SystemInfoService.CpuTemp:0.#}°C";
                if (SystemInfoService.CpuFreqMHz > 0) cpuHardware += $" · 频率 {SystemInfoService.CpuFreqMHz / 1000.0:0.#} GHz";
                CpuNameText.Text = cpuHardware;

                // GPU
                var gpuUsage = SystemInfoService.GpuUsage;
                GpuPercentText.Text = gpuUsage >= 0 ? $"{gpuUsage:0.#}%" : "--";
                string gpuMem = SystemInfoService.GpuMemoryMB > 0
                    ? $" · 显存 {SystemInfoService.GpuMemoryMB / 1024}GB"
                    : "";
                // Trim removes the space left at the ends, e.g. when GpuName is empty.
                string gpuHardware = (SystemInfoService.GpuName + gpuMem).Trim();
                if (SystemInfoService.GpuTemp >= 0)
                    gpuHardware += $" · 温度 {SystemInfoService.GpuTemp:0.#}°C";
                GpuNameText.Text = gpuHardware;
                if (!string.IsNullOrEmpty(SystemInfoService.GpuDriverVersion))
                    GpuDriverText.Text = SystemInfoService.GpuDriverVersion;

                // 内存
                var mem = SystemInfoService.MemoryUsage;
                // Used memory is worked out from the percentage, not read directly: 16384 MB at
                // 50% shows "8 / 16 GB".
                var totalGb = SystemInfoService.TotalMemoryMB / 1024.0;
                var usedGb = totalGb * mem / 100.0;
                MemoryPercentText.Text = mem >= 0 ? $"{mem:0.#}%" : "--";
                // An unavailable (negative) usage shows a dash for the used part.
                var memText = totalGb > 0 ? $"{(mem >= 0 ? usedGb.ToString("0.#") : "--")} / {totalGb:0.#} GB" : "-- / -- GB";
                if (!string.IsNullOrEmpty(SystemInfoService.MemorySpeed))
                    memText += $" · {SystemInfoService.MemorySpeed}";
                MemoryValueText.Text = memText;

                if (!string.IsNullOrEmpty(SystemInfoService.MemoryType))
                    MemoryTypeText.Text = SystemInfoService.MemoryType;
                if (!string.IsNullOrEmpty(SystemInfoService.MemoryChannel))
                    MemoryChannelText.Text = SystemInfoService.MemoryChannel;

                // 硬盘
                DiskValueText.Text = SystemInfoService.DiskInfo;
                // 1073741824 is 2^30, so bytes become GiB: 536870912000 bytes shows "500 GB".
                var freeGb = SystemInfoService.DiskFreeBytes / 1073741824.0;
                DiskFreeText.Text = $"{freeGb:0.#} GB";
                DiskTypeText.Text = SystemInfoService.DiskType;
                DiskCountText.Text = $"{SystemInfoService.DiskCount} 块";

                // 设备信息
                SysInfoModelText.Text = SystemInfoService.OsName + " · " + SystemInfoService.Uptime;
            });
        });
    }
}
