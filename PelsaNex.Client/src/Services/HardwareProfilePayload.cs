using System.Collections.Generic;

namespace PelsaNex.Client.Services;

#region DataModels

/// <summary>硬件完整画像（请求DTO）</summary>
public record HardwareProfilePayload(
    string? FingerprintHash = null,
    string? CpuModel = null,
    string? CpuArch = null,
    int? CpuCores = null,
    int? CpuThreads = null,
    int? CpuBaseFreqMHz = null,
    int? CpuCacheMB = null,
    string? CcdInfo = null,
    List<GpuInfoPayload>? Gpus = null,
    string? GpuMainModel = null,
    long? MemoryTotalMb = null,
    string? MemorySpeed = null,
    string? MemoryType = null,
    string? MemoryChannels = null,
    string? BoardManufacturer = null,
    string? BoardModel = null,
    string? BiosVersion = null,
    string? DiskType = null,
    double? DiskTotalGb = null,
    int? DiskCount = null,
    string? OsName = null,
    string? OsVersion = null,
    string? OsBuild = null,
    string? OsArch = null);

#endregion
