/*
 * Wraps one LibreHardwareMonitor Computer, opened once behind a lazily created shared instance,
 * and copies selected sensor readings into float properties. Each Update walks every hardware node
 * and its sub-hardware recursively. It refreshes each node and matches sensors by hardware type,
 * sensor type and sensor name. Readings that a pass does not find keep their previous value,
 * except DiskActivity, which is cleared at the start of every pass. Callers read the properties
 * after Update, or use GetCpuTemp, which refreshes first.
 */
using System;
using System.Linq;

using LibreHardwareMonitor.Hardware;

namespace PelsaNex.Client.Services;

/// <summary>
/// LibreHardwareMonitor 封装：CPU/GPU/存储/内存/主板温度 + GPU 负载 + CPU/GPU 频率 + GPU VRAM 监控。
/// 必须【管理员权限】运行才能访问 WinRing0/MSR（AMD CPU/GPU 等传感器）。
/// 所有 optimizer 共享单例，统一启动一份 Computer 实例以降低资源占用（避免重复加载 WinRing0 驱动）。
/// GetCpuTemp() + CpuPackageTemp 属性提供 CPU 温度监控。
/// </summary>
public class LibreHardwareMonitorHelper : IDisposable
{
    private static readonly object _lock = new();
    /// <summary>
    /// Created on first access to Instance and never replaced, so after Dispose every caller gets
    /// the closed instance, whose Update returns at once.
    /// </summary>
    private static LibreHardwareMonitorHelper? _instance;
    private readonly Computer _computer;
    private bool _disposed;

    /// <summary>CPU 封装温度（°C）| CPU Package Temperature</summary>
    public float CpuPackageTemp { get; private set; } = 0;
    /// <summary>CPU 平均核心温度（°C）| CPU Average Core Temperature</summary>
    public float CpuAvgTemp { get; private set; } = 0;
    /// <summary>CPU 核心频率（MHz）| CPU Core Clock Speed</summary>
    public float CpuClock { get; private set; } = 0;
    /// <summary>GPU 核心温度（°C）| GPU Core Temperature</summary>
    public float GpuTemp { get; private set; } = 0;
    /// <summary>GPU 核心负载（%）| GPU Core Load</summary>
    public float GpuLoad { get; private set; } = 0;
    /// <summary>GPU 核心频率（MHz）| GPU Core Clock Speed</summary>
    public float GpuClock { get; private set; } = 0;
    /// <summary>GPU 视频内存总量（MB）| GPU Memory Total</summary>
    public float GpuMemoryTotal { get; private set; } = 0;
    /// <summary>GPU 视频内存已用（MB）| GPU Memory Used</summary>
    public float GpuMemoryUsed { get; private set; } = 0;
    public string GpuName { get; private set; } = "";
    /// <summary>磁盘温度（°C）| Disk Temperature</summary>
    public float DiskTemp { get; private set; } = 0;
    /// <summary>磁盘活动 % | Disk Activity %</summary>
    public float DiskActivity { get; private set; } = 0;
    /// <summary>内存温度（°C）| Memory Temperature</summary>
    public float MemoryTemp { get; private set; } = 0;
    /// <summary>主板温度（°C）| Motherboard Temperature</summary>
    public float MotherboardTemp { get; private set; } = 0;

    private LibreHardwareMonitorHelper()
    {
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsStorageEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
        };
        _computer.Open();
        // The constructor reads once right away, so the properties already hold values when
        // Instance first returns.
        Update();
    }

    /// <summary>线程安全懒加载单例</summary>
    public static LibreHardwareMonitorHelper Instance
    {
        // The lock makes concurrent first calls build only one Computer.
        get { lock (_lock) { _instance ??= new LibreHardwareMonitorHelper(); return _instance; } }
    }

    public void Update()
    {
        if (_disposed) return;
        try
        {
            // Cleared so that a pass without a storage Total load sensor leaves 0 instead of the
            // old reading; no other property is reset.
            DiskActivity = 0;
            // An exception from any node ends the pass early and keeps the values set so far.
            foreach (var hw in _computer.Hardware) Traverse(hw);
        }
        catch { /* WinRing0/驱动缺失时静默 */ }
    }

    void Traverse(IHardware hw)
    {
        hw.Update();
        string hwType = hw.HardwareType.ToString();

        // With several GPUs, GpuName and the GPU readings come from the last matching node
        // traversed.
        if (hwType == "GpuNvidia" || hwType == "GpuAmd")
        {
            GpuName = hw.Name;
        }

        foreach (var sensor in hw.Sensors)
        {
            // A sensor with no value is skipped, so its property keeps the last reading.
            if (!sensor.Value.HasValue) continue;

            string sType = sensor.SensorType.ToString();
            string sName = sensor.Name;
            float sVal = sensor.Value.Value;

            // 温度 (Temperature)
            if (sType == "Temperature" && sVal > 0 && sVal <= 100)
            {
                // Temperatures outside (0, 100] were already filtered out before this hardware
                // match.
                if (hwType == "Cpu")
                {
                    // A name containing Package goes to CpuPackageTemp; any other Average or Core
                    // sensor overwrites CpuAvgTemp, so the last one in sensor order wins.
                    if (sName.Contains("Package")) CpuPackageTemp = sVal;
                    else if (sName.Contains("Average") || sName.Contains("Core")) CpuAvgTemp = sVal;
                }
                else if (hwType == "Storage")
                {
                    // The first disk temperature is kept until a sensor named exactly Temperature
                    // overwrites it; DiskTemp is never reset, so later passes change it only
                    // through such a sensor.
                    if (DiskTemp == 0 || sName == "Temperature") DiskTemp = sVal;
                }
                else if (hwType == "Memory")
                {
                    MemoryTemp = sVal;
                }
                else if (hwType == "Motherboard")
                {
                    if (sName == "Motherboard") MotherboardTemp = sVal;
                }
                else if (hwType == "GpuNvidia" || hwType == "GpuAmd")
                {
                    if (sName.Contains("GPU Core") || sName.Contains("GPU Temperature"))
                        GpuTemp = sVal;
                }
            }
            // 负载 (Load)
            else if (sType == "Load")
            {
                if (hwType == "GpuNvidia" || hwType == "GpuAmd")
                {
                    // GPU Total always wins. GPU Core is used only on a GPU that has no GPU Total
                    // load sensor, so every pass reports that GPU's current core load.
                    if (sName == "GPU Total")
                        GpuLoad = sVal;
                    else if (sName == "GPU Core" && !hw.Sensors.Any(s => s.SensorType.ToString() == "Load" && s.Name == "GPU Total"))
                        GpuLoad = sVal;
                }
                else if (hwType == "Storage")
                {
                    if (sName == "Total")
                        DiskActivity = sVal;
                }
            }
            // 频率 (Clock)——CPU 核心频率/GPU 核心频率采集
            else if (sType == "Clock")
            {
                if (hwType == "GpuNvidia" || hwType == "GpuAmd")
                {
                    if (sName == "GPU Core")
                        GpuClock = sVal;
                }
                else if (hwType == "Cpu" && sName.StartsWith("CPU Core #") && sVal > 0)
                {
                    // CPU 核心频率（逐核遍历，保留最后一个有效读数）
                    CpuClock = sVal;
                }
            }
            // 存储 (Data)——GPU VRAM 采集
            else if (sType == "Data")
            {
                if (hwType == "GpuNvidia" || hwType == "GpuAmd")
                {
                    if (sName == "GPU Memory Total") GpuMemoryTotal = sVal;
                    else if (sName == "GPU Memory Used") GpuMemoryUsed = sVal;
                }
            }
        }

        // Children are walked after the parent's own sensors, so a child's matching sensor
        // overwrites the parent's value.
        foreach (var sub in hw.SubHardware) Traverse(sub);
    }

    public float? GetCpuTemp()
    {
        Update();
        // Refreshes all sensors first and returns null until a package temperature above 0 has
        // been read.
        return CpuPackageTemp > 0 ? CpuPackageTemp : null;
    }

    public void Dispose()
    {
        // Only the first call closes the Computer; the flag also makes every later Update return
        // without reading.
        if (!_disposed) { _computer.Close(); _disposed = true; }
    }
}
