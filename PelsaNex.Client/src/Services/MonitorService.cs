/*
 * Reports system status through static methods: CPU and memory load, GPU load, temperature and
 * driver version, and timer resolution with a measured 1 ms sleep. CPU load tries a performance
 * counter, then GetSystemTimes deltas, then two WMI queries, and returns -1 when none of them
 * gives a value. GPU status merges WMI, MsiAfterburnerHelper and nvidia-smi; later sources fill
 * only what earlier ones left unset. The counter and the previous GetSystemTimes sample live in
 * static fields, so each CPU reading covers the time since the previous call.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Runtime.InteropServices;

namespace PelsaNex.Client.Services;

/// <summary>系统状态快照（用于计算优化脚本参数）</summary>
public static class MonitorService
{
    private static PerformanceCounter? _cpuCounter;
    private static bool _cpuCounterInited = false;
    private static readonly object _cpuLock = new();

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long lpIdleTime, out long lpKernelTime, out long lpUserTime);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out int MinimumResolution, out int MaximumResolution, out int CurrentResolution);

    private static void EnsureCpuCounter()
    {
        // Double-checked: the flag is also set when creation fails, so a failed counter is never
        // retried and _cpuCounter stays null.
        if (_cpuCounterInited) return;
        lock (_cpuLock)
        {
            if (_cpuCounterInited) return;
            try
            {
                _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // A counter's first NextValue has no earlier sample to compare with. Reading it
                // once here makes later calls return a rate over the interval since the previous
                // call.
                _cpuCounter.NextValue(); // 预热
                _cpuCounterInited = true;
            }
            catch { _cpuCounterInited = true; }
        }
    }

    /// <summary>Win10/11 现代化 CPU 利用率获取（GetSystemTimes 统计闲置时长）</summary>
    private static long _lastIdleTime, _lastKernelTime, _lastUserTime;
    private static bool _systemTimesInited;

    private static float? GetCpuUsageFromSystemTimes()
    {
        try
        {
            if (!GetSystemTimes(out long idleT, out long kernelT, out long userT)) return null;
            // The first call only stores a baseline and returns null, so on that call GetCpuUsage
            // falls through to WMI.
            if (!_systemTimesInited)
            {
                _lastIdleTime = idleT; _lastKernelTime = kernelT; _lastUserTime = userT;
                _systemTimesInited = true;
                return null;
            }

            long idleDiff = idleT - _lastIdleTime;
            long kernelDiff = kernelT - _lastKernelTime;
            long userDiff = userT - _lastUserTime;

            // The baseline moves on every successful read, so each result covers only the interval
            // since the previous call.
            _lastIdleTime = idleT; _lastKernelTime = kernelT; _lastUserTime = userT;

            // KernelTime 已包含 IdleTime，总时长 = Kernel + User，不能再加 idleDiff
            long totalDiff = kernelDiff + userDiff;
            if (totalDiff <= 0) return null;

            // Example: kernel 800, user 200 and idle 600 ticks give a total of 1000 and 100 × (1 −
            // 0.6) = 40%.
            return Math.Clamp((float)(100.0 * (1.0 - (double)idleDiff / totalDiff)), 0f, 100f);
        }
        catch { return null; }
    }

    public static float GetCpuUsage()
    {
        try
        {
            EnsureCpuCounter();
            float? sysVal;
            // 1️⃣ .NET Performance Counter
            if (_cpuCounter != null)
            {
                try
                {
                    float val = _cpuCounter.NextValue();
                    // A value outside 0–100 falls through to the next source and is not clamped.
                    if (val >= 0 && val <= 100) return val;
                }
                catch { }
            }

            // 2️⃣ GetSystemTimes API (IdleTime 方式)
            sysVal = GetCpuUsageFromSystemTimes();
            if (sysVal.HasValue) return sysVal.Value;

            // 3️⃣ WMI Processor LoadPercentage (回退)
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor");
                foreach (ManagementObject obj in searcher.Get())
                {
                    if (obj["LoadPercentage"] != null)
                    {
                        if (float.TryParse(obj["LoadPercentage"]?.ToString(), out float val))
                            return Math.Clamp(val, 0f, 100f);
                    }
                }
            }
            catch { }

            // 4️⃣ WMI PerfOS 处理器时间 (最保底方式)
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");
                foreach (ManagementObject obj in searcher.Get())
                {
                    if (obj["PercentProcessorTime"] != null)
                    {
                        if (float.TryParse(obj["PercentProcessorTime"]?.ToString(), out float val))
                        {
                            return Math.Clamp(val, 0f, 100f);
                        }
                    }
                }
            }
            catch { }

            // -1 means every source failed; the outer catch also returns -1.
            return -1f;
        }
        catch { return -1f; }
    }

    public static float GetMemoryUsage()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT FreePhysicalMemory,TotalVisibleMemorySize FROM Win32_OperatingSystem");
            foreach (ManagementObject obj in searcher.Get())
            {
                // Both values are in kilobytes, so total 16,000,000 and free 4,000,000 give 75%;
                // only the first object with a positive total is used.
                double total = Convert.ToDouble(obj["TotalVisibleMemorySize"]);
                double free = Convert.ToDouble(obj["FreePhysicalMemory"]);
                if (total > 0) return (float)((total - free) / total * 100.0);
            }
            return -1f;
        }
        catch { return -1f; }
    }

    /// <summary>获取 GPU 使用率、温度和驱动版本（WMI / MSI Afterburner / nvidia-smi）</summary>
    public static (float usage, float temp, string driver)? GetGpuStatus()
    {
        try
        {
            // 1. GPU 使用率（WMI）
            var usage = 0f;
            // Any WMI failure leaves usage at 0, so 0 can mean idle or unknown. The GPU engine
            // counters give the 3D engine's load per process; their sum is the GPU's 3D load.
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine");
                foreach (ManagementObject obj in searcher.Get())
                {
                    if (obj["Name"]?.ToString()?.EndsWith("engtype_3D") == true)
                    {
                        if (float.TryParse(obj["UtilizationPercentage"]?.ToString(), out float val))
                        {
                            usage = Math.Clamp(usage + val, 0f, 100f);
                        }
                    }
                }
            }
            catch { }

            // 2. GPU 温度、使用率和驱动版本（MSI Afterburner 优先）
            float temp = -1f;
            string driver = "";
            try
            {
                var afterburnerInfo = MsiAfterburnerHelper.GetGpuInfo();
                // Afterburner values replace the WMI usage and set the temperature when they are
                // present.
                if (afterburnerInfo.HasValue)
                {
                    if (afterburnerInfo.Value.Temp.HasValue)
                        temp = afterburnerInfo.Value.Temp.Value;
                    // 如果 Afterburner 直接给了 GPU 使用率，用它
                    if (afterburnerInfo.Value.Usage.HasValue)
                        usage = afterburnerInfo.Value.Usage.Value;
                    if (!string.IsNullOrEmpty(afterburnerInfo.Value.Driver))
                    {
                        var raw = afterburnerInfo.Value.Driver;
                        // Keeps the text after the first comma, then its last space-separated
                        // word: "abc, def 12.3" gives "12.3". Without a comma, or with the comma
                        // at index 0, the raw string is kept.
                        var dotIndex = raw.IndexOf(',');
                        if (dotIndex > 0)
                        {
                            var afterburnerDriver = raw.Substring(dotIndex + 1).Trim();
                            var lastSpace = afterburnerDriver.LastIndexOf(' ');
                            driver = lastSpace > 0 ? afterburnerDriver.Substring(lastSpace + 1) : afterburnerDriver;
                        }
                        else driver = raw;
                    }
                }
            }
            catch { }

            // WMI is asked for the driver only when Afterburner gave none, and only an adapter
            // whose AdapterCompatibility contains NVIDIA is used.
            if (string.IsNullOrEmpty(driver))
            {
                // 3. 再用 WMI 取驱动版本
                try
                {
                    using var searcher = new ManagementObjectSearcher("SELECT AdapterCompatibility,DriverVersion FROM Win32_VideoController");
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string company = obj["AdapterCompatibility"]?.ToString() ?? "";
                        string version = obj["DriverVersion"]?.ToString() ?? "";
                        if (company.Contains("NVIDIA"))
                        {
                            if (!string.IsNullOrEmpty(version))
                            {
                                // NVIDIA 驱动格式 xx.x.xx.xxxx → 取第 3、4 段: "32.0.15.6094" → "15.6094"
                                var parts = version.Split('.');
                                // int.Parse drops leading zeros and D2 pads the last part to at
                                // least two digits. A non-numeric part throws, the exception is
                                // caught, and driver keeps whatever it held before.
                                if (parts.Length >= 4)
                                    driver = $"{int.Parse(parts[2])}.{int.Parse(parts[3]):D2}";
                                else driver = version;
                            }
                            // The loop stops at the first NVIDIA adapter even when its version is
                            // empty.
                            break;
                        }
                    }
                }
                catch { }
            }

            // 4. 如果温度从 Afterburner 取不到，再尝试 nvidia-smi
            if (temp < 0)
            {
                try
                {
                    // Runs only when Afterburner gave no temperature; if nvidia-smi cannot be
                    // started, the exception is caught and temp stays -1.
                    using var proc = Process.Start(new ProcessStartInfo
                    {
                        FileName = "nvidia-smi",
                        Arguments = "--query-gpu=temperature.gpu --format=csv,noheader",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    });
                    if (proc != null)
                    {
                        // Output is read to the end before waiting, so the child cannot stall on a
                        // full output pipe; WaitForExit then waits at most 15 seconds.
                        var texts = proc.StandardOutput.ReadToEnd().Trim();
                        proc.WaitForExit(15000);
                        // noheader 输出不带标题，首行即温度值
                        var line = texts.Split('\n')[0].Trim();
                        // A parse failure leaves temp at -1. The tuple is still returned, so usage
                        // 0 and temp -1 mark readings that no source supplied.
                        if (float.TryParse(line, out float tempVal))
                            temp = tempVal;
                    }
                }
                catch { }
            }

            return (usage, temp, driver);
        }
        catch { return null; }
    }

    /// <summary>获取 Windows 计时器分辨率（ms）及实测 Sleep(1) 延迟（ms）</summary>
    public static (double resolution, double testedDelay) GetTimerStatus()
    {
        double resolution = 0;
        try
        {
            // A return of 0 means success; current is in 100 ns units, so 156250 becomes 15.625 ms
            // and 5000 becomes 0.5 ms.
            if (NtQueryTimerResolution(out int min, out int max, out int current) == 0)
            {
                // 单位是 100ns，转换为 ms
                resolution = current / 10000.0;
            }
        }
        catch { resolution = 0; }

        double testedDelay = 0;
        try
        {
            // 串行测试真实 Sleep 精度
            var sw = Stopwatch.StartNew();
            // Blocks the calling thread; the measured delay shows how the current timer resolution
            // rounds a 1 ms sleep.
            Thread.Sleep(1);
            sw.Stop();
            testedDelay = sw.Elapsed.TotalMilliseconds;
        }
        catch { testedDelay = 0; }

        // Either value is 0 when its measurement failed.
        return (resolution, testedDelay);
    }
}
