/*
 * Plain enum of binding outcomes, numbered implicitly from zero.
 */
namespace PelsaNex.Client.Services;

/// <summary>
/// 描述进程绑定结果的语义类型。
/// </summary>
public enum ProcessBindingResultKind
{
    /// <summary>
    /// Zero, so a default or uninitialized value reads as Success.
    /// </summary>
    Success,
    NoChange,
    ProcessNotFound,
    Conflict,
    Failed,
    Cancelled
}
