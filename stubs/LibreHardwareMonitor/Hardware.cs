// Stand-in for the sensor library LibreHardwareMonitorLib (a device library NuGet does not serve
// here): only the members PelsaNex calls. It reads no device, so an opened Computer lists no
// hardware and every reading that depends on it stays unset.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard,
    Cpu,
    Memory,
    GpuNvidia,
    GpuAmd,
    Storage,
}

public enum SensorType
{
    Clock,
    Temperature,
    Load,
    Data,
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

/// <summary>The machine's hardware of the enabled kinds, listed between Open and Close.</summary>
public class Computer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open() { }

    public void Close() => _hardware.Clear();
}
