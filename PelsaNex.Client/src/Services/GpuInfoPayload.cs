using System.Security.Principal;
using HandyControl.Controls;

namespace PelsaNex.Client.Services;

/// <summary>
/// 显卡信息
/// </summary>
public record GpuInfoPayload(
    string Name,
    long? MemoryMB,
    string DriverVersion,
    string? MemoryType = null,
    string? DriverDate = null,
    string? VbiosVersion = null,
    int? CoreClockMHz = null);
