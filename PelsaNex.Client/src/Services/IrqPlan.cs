namespace PelsaNex.Client.Services;

/// <summary>
/// IrqMaskEngine 的分组结果：各组的逻辑 CPU 掩码、所用策略说明；校验失败时 Error 说明原因且 IsValid 为 false。
/// </summary>
public sealed class IrqPlan
{
    public ulong NicMask { get; set; }
    public ulong GpuMask { get; set; }
    public ulong KeyMouseMask { get; set; }
    public ulong GameMask { get; set; }
    public ulong BackgroundMask { get; set; }
    public string Strategy { get; set; } = "";
    public string? Error { get; set; }
    public bool IsValid { get; set; }
}
