/*
 * Checks system overview readings that need no Windows: disk space and uptime from
 * SystemInfoService, GPU load from LibreHardwareMonitorHelper fed a fake AMD GPU, and
 * MsiAfterburnerHelper.Parse over a hand-built shared-memory block.
 */
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Text;
using LibreHardwareMonitor.Hardware;
using PelsaNex.Client.Services;
using Xunit;

namespace PelsaNex.Tests;

/// <summary>The system overview's readings that need no Windows.</summary>
public class MonitoringTests
{
    [Fact]
    public void OverviewReadsTheSystemDriveAndUptime()
    {
        SystemInfoService.RefreshDynamic();

        // Free space on the root drive must be positive and no more than its size; uptime must
        // show whole days, truncated by the int cast, so 1.5 days reads as " 1 ".
        Assert.InRange(SystemInfoService.DiskFreeBytes, 1, new DriveInfo("/").TotalSize);
        Assert.Contains($" {(int)TimeSpan.FromMilliseconds(Environment.TickCount64).TotalDays} 天", SystemInfoService.Uptime);
    }

    private sealed class Sensor(string name, SensorType type, float? value) : ISensor
    {
        public string Name => name;
        public SensorType SensorType => type;
        /// <summary>
        /// Settable so the test can change the reading between updates.
        /// </summary>
        public float? Value { get; set; } = value;
    }

    private sealed class Gpu(params ISensor[] sensors) : IHardware
    {
        public HardwareType HardwareType => HardwareType.GpuAmd;
        public string Name => "Radeon";
        public ISensor[] Sensors => sensors;
        public IHardware[] SubHardware => [];
        /// <summary>
        /// A no-op, so the helper reads the values exactly as the test set them.
        /// </summary>
        public void Update() { }
    }

    [Fact]
    public void GpuLoadFollowsTheCoreLoadSensorOfAGpuWithoutATotal()
    {
        var monitor = LibreHardwareMonitorHelper.Instance;
        // Reaches the singleton's private _computer by reflection to add the fake; finally removes
        // it because Instance is shared across tests.
        var computer = (Computer)typeof(LibreHardwareMonitorHelper).GetField("_computer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(monitor)!;
        var coreLoad = new Sensor("GPU Core", SensorType.Load, 35f);
        var gpu = new Gpu(coreLoad);
        computer.Hardware.Add(gpu);
        try
        {
            monitor.Update();
            Assert.Equal(35f, monitor.GpuLoad);

            // The second reading proves each Update reads the sensor again instead of keeping the
            // first value.
            coreLoad.Value = 80f;
            monitor.Update();
            Assert.Equal(80f, monitor.GpuLoad);
        }
        finally { computer.Hardware.Remove(gpu); }
    }

    [Fact]
    public void AfterburnerSharedMemoryGivesTheFirstGpusTemperatureUsageAndDriver()
    {
        // Header fields: entry count and size at 12 and 16, GPU entry count and size at 24 and 28;
        // Entry writes a name at the entry's start, its value at +1300 and its GPU index at +1316.
        const int header = 32, entry = 1324, gpuEntry = 1304;
        using var mmf = MemoryMappedFile.CreateNew(null, header + 3 * entry + gpuEntry);
        using var view = mmf.CreateViewAccessor();
        view.Write(0, 0x4D41484Du);
        view.Write(4, 0x00020000u);
        view.Write(8, header);
        view.Write(12, 3);
        view.Write(16, entry);
        view.Write(24, 1);
        view.Write(28, gpuEntry);
        void Entry(int i, string name, float value, uint gpu)
        {
            long at = header + (long)i * entry;
            var bytes = Encoding.ASCII.GetBytes(name);
            view.WriteArray(at, bytes, 0, bytes.Length);
            view.Write(at + 1300, value);
            view.Write(at + 1316, gpu);
        }
        // The expected 64 is GPU 0's reading, not the 71 written for GPU 1.
        Entry(0, "GPU temperature", 71f, 1);
        Entry(1, "GPU temperature", 64f, 0);
        Entry(2, "GPU usage", 93f, 0);
        var driver = Encoding.ASCII.GetBytes("566.36");
        view.WriteArray(header + 3 * entry + 3 * 260, driver, 0, driver.Length);

        var info = MsiAfterburnerHelper.Parse(view);

        Assert.Equal((64f, 93f, "566.36"), (info!.Value.Temp, info.Value.Usage, info.Value.Driver));
        // With the first header field zeroed, Parse must return null.
        view.Write(0, 0u);
        Assert.Null(MsiAfterburnerHelper.Parse(view));
    }
}
