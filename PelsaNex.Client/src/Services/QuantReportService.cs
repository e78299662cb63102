/*
 * Data objects for a quantified hardware-report statistics response: the user's own report totals,
 * the most recent report, a hardware profile and a comparison against other machines.
 * QuantReportDto is the root; each nested section is a separate class reached through a nullable
 * property, so a response that leaves out a section deserializes with that property null. Every
 * member is a plain settable property with no logic and no validation.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace PelsaNex.Client.Services;

/// <summary>
/// 量化报告统计响应
/// </summary>
public sealed class QuantReportDto
{
    /// <summary>
    /// Ok is a plain flag from the response, and nothing here checks it against the nested
    /// sections, so readers should check both Ok and each section for null.
    /// </summary>
    public bool Ok { get; set; }
    public MyStatsDto? MyStats { get; set; }
    public LastReportDto? LastReport { get; set; }
    public QuantHwDto? HwProfile { get; set; }
    public PeerCompareDto? PeerCompare { get; set; }
}

public sealed class MyStatsDto
{
    public int TotalReports { get; set; }
    public double AvgSuccessRate { get; set; }
    public int WeekCount { get; set; }
    /// <summary>
    /// No initializer, so this stays null when the JSON omits it even though the type is
    /// non-nullable; check it before enumerating.
    /// </summary>
    public Dictionary<string, int> Tiers { get; set; }
}

public sealed class LastReportDto
{
    public int Id { get; set; }
    public string Tier { get; set; }
    public int TotalItems { get; set; }
    public int SuccessItems { get; set; }
    public int FailedItems { get; set; }
    public int WarnItems { get; set; }
    /// <summary>
    /// Stored as received and never recomputed from the item counts above, so nothing here keeps
    /// the two consistent.
    /// </summary>
    public double SuccessRate { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class QuantHwDto
{
    public string? CpuModel { get; set; }
    public int? CpuCores { get; set; }
    public int? CpuThreads { get; set; }
    public int? CpuBaseFreqMHz { get; set; }
    public string? GpuMainModel { get; set; }
    public string? GpuMemoryType { get; set; }
    public string? GpuDriverDate { get; set; }
    public string? GpuVbiosVersion { get; set; }
    public int? GpuCoreClockMHz { get; set; }
    public int? GpuMemoryTotalGb { get; set; }
    public int? MemoryTotalGb { get; set; }
    public string? MemoryType { get; set; }
    public string? BoardModel { get; set; }
    public string? OsName { get; set; }
    public string? OsVersion { get; set; }
    public string? FingerprintShort { get; set; }
}

public sealed class PeerCompareDto
{
    public int TotalMachines { get; set; }
    public int TodayNew { get; set; }
    public int SameCpuCount { get; set; }
    public int SameGpuCount { get; set; }
    public int SameMemoryCount { get; set; }
    public int MemorySegmentGb { get; set; }
    public int CpuRank { get; set; }
    public int GpuRank { get; set; }
    /// <summary>
    /// Like the other reference-typed members without initializers, these lists are null, not
    /// empty, when absent from the JSON.
    /// </summary>
    public List<ModelCountDto> TopCpuModels { get; set; }
    public List<ModelCountDto> TopGpuModels { get; set; }
}

public sealed class ModelCountDto
{
    public string Model { get; set; }
    public int Cnt { get; set; }
}
