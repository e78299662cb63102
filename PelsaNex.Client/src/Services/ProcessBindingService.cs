/*
 * Applies and undoes CPU affinity and priority changes on single processes, and reports each
 * outcome as a ProcessBindingResult rather than throwing. Each per-process call first claims the
 * pid in _activeOperations, so a second call for the same pid returns Conflict at once. It then
 * takes that pid's semaphore, checks for cancellation again and changes the process. The by-name
 * methods look up processes, run the single-process methods one after another and dispose each
 * Process. The caller's token and the session source from BeginSession both make pending calls end
 * as Cancelled.
 */
using System.Collections.Concurrent;

namespace PelsaNex.Client.Services;

/// <summary>
/// Conflict covers both a pid that is already being handled and a lock wait that timed out; only
/// the by-name bind produces ProcessNotFound.
/// </summary>
public enum ProcessBindingResultKind
{
    Success,
    NoChange,
    Skipped,
    Conflict,
    ProcessNotFound,
    Failed,
    Cancelled
}

/// <summary>
/// Pid is 0 when there is no process to report on; Message holds the failure text or the conflict
/// reason and is null on success.
/// </summary>
public sealed record ProcessBindingResult(
    ProcessBindingResultKind Kind,
    int Pid,
    string ProcessName,
    string? Message = null)
{
    /// <summary>
    /// NoChange counts as success because the process already had the requested mask and priority.
    /// </summary>
    public bool IsTerminalSuccess => Kind is ProcessBindingResultKind.Success or ProcessBindingResultKind.NoChange;
}

public sealed class ProcessBindingService : IDisposable
{
    /// <summary>
    /// Longest wait for a per-pid semaphore before the call gives up with Conflict.
    /// </summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// One semaphore per pid, created on first use and kept until Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _processLocks = new();
    /// <summary>
    /// Maps a pid to the id of the operation running on it; while a key is present, other calls for
    /// that pid return Conflict.
    /// </summary>
    private readonly ConcurrentDictionary<int, Guid> _activeOperations = new();
    /// <summary>
    /// Null until BeginSession is first called, and while it is null IsCancelled is false.
    /// </summary>
    private CancellationTokenSource? _globalCts;

    private SemaphoreSlim GetLock(int pid) => _processLocks.GetOrAdd(pid, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// TryAdd fails if another operation already owns the pid; the new Guid is then not stored, and
    /// the callers return before reaching EndOperation.
    /// </summary>
    private bool TryBeginOperation(int pid, out Guid operationId)
    {
        operationId = Guid.NewGuid();
        return _activeOperations.TryAdd(pid, operationId);
    }

    private void EndOperation(int pid, Guid operationId)
    {
        // Removes the entry only if it still holds this operation's id, so one operation never
        // clears an entry owned by another.
        if (_activeOperations.TryGetValue(pid, out var activeId) && activeId == operationId)
            _activeOperations.TryRemove(pid, out _);
    }

    /// <summary>
    /// Looks only at the current session; after EndSession it stays true until BeginSession creates
    /// a new source.
    /// </summary>
    private bool IsCancelled => _globalCts?.IsCancellationRequested == true;

    /// <summary>
    /// Sets affinity first, then priority; if either step fails the call returns Failed without
    /// undoing the other step.
    /// </summary>
    public async Task<ProcessBindingResult> BindProcessAsync(System.Diagnostics.Process proc, ulong mask,
        System.Diagnostics.ProcessPriorityClass priority = System.Diagnostics.ProcessPriorityClass.High,
        CancellationToken cancellationToken = default)
    {
        if (proc == null)
            return new ProcessBindingResult(ProcessBindingResultKind.Failed, 0, "", "进程为空");

        int pid = proc.Id;
        string name = proc.ProcessName;
        // The session open at the start is linked in, so a BeginSession during the lock wait
        // cancels this call even when the caller passed another token.
        using var sessionLink = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _globalCts?.Token ?? CancellationToken.None);
        cancellationToken = sessionLink.Token;

        // Checked before claiming the pid, so a call that is already cancelled leaves nothing in
        // _activeOperations.
        if (IsCancelled || cancellationToken.IsCancellationRequested)
            return new ProcessBindingResult(ProcessBindingResultKind.Cancelled, pid, name);

        if (!TryBeginOperation(pid, out var operationId))
            return new ProcessBindingResult(ProcessBindingResultKind.Conflict, pid, name, "操作进行中");

        var lockTaken = false;
        var lockObj = GetLock(pid);

        try
        {
            // WaitAsync returns false on timeout and throws OperationCanceledException if the
            // token fires; the outer catch turns that exception into Cancelled.
            lockTaken = await lockObj.WaitAsync(LockTimeout, cancellationToken).ConfigureAwait(false);
            if (!lockTaken)
                return new ProcessBindingResult(ProcessBindingResultKind.Conflict, pid, name, "锁超时");

            // Checked again because the session may have been cancelled during the lock wait.
            if (IsCancelled || cancellationToken.IsCancellationRequested)
                return new ProcessBindingResult(ProcessBindingResultKind.Cancelled, pid, name);

            bool changed = false;

            try
            {
                // Writes only when the mask differs. For example, a current mask of 0xFF with a
                // requested 0xFF leaves changed false, so a repeated bind reports NoChange.
                if (proc.ProcessorAffinity.ToInt64() != (long)mask)
                {
                    proc.ProcessorAffinity = new IntPtr((long)mask);
                    changed = true;
                }
            }
            catch (Exception ex)
            {
                return new ProcessBindingResult(ProcessBindingResultKind.Failed, pid, name, "设置亲和性失败: " + ex.Message);
            }

            try
            {
                if (proc.PriorityClass != priority)
                {
                    proc.PriorityClass = priority;
                    changed = true;
                }
            }
            catch (Exception ex)
            {
                return new ProcessBindingResult(ProcessBindingResultKind.Failed, pid, name, "设置优先级失败: " + ex.Message);
            }

            // Success if affinity or priority was written, NoChange if both already matched.
            return changed
                ? new ProcessBindingResult(ProcessBindingResultKind.Success, pid, name)
                : new ProcessBindingResult(ProcessBindingResultKind.NoChange, pid, name);
        }
        catch (OperationCanceledException)
        {
            return new ProcessBindingResult(ProcessBindingResultKind.Cancelled, pid, name);
        }
        catch (Exception ex)
        {
            return new ProcessBindingResult(ProcessBindingResultKind.Failed, pid, name, ex.Message);
        }
        finally
        {
            // Releases only after a successful wait; releasing an untaken SemaphoreSlim with a
            // maximum count of one would throw SemaphoreFullException.
            if (lockTaken)
                lockObj.Release();
            // Runs on every path once the pid was claimed, including timeouts and cancellation, so
            // the pid can be used again.
            EndOperation(pid, operationId);
        }
    }

    /// <summary>
    /// Resets the process to all logical processors and Normal priority without using any saved
    /// state; a priority failure is ignored and the call still reports Success.
    /// </summary>
    public async Task<ProcessBindingResult> UnbindProcessAsync(System.Diagnostics.Process proc,
        CancellationToken cancellationToken = default)
    {
        if (proc == null)
            return new ProcessBindingResult(ProcessBindingResultKind.Failed, 0, "", "进程为空");

        int pid = proc.Id;
        string name = proc.ProcessName;
        // Linked to the session open at the start, as in BindProcessAsync.
        using var sessionLink = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _globalCts?.Token ?? CancellationToken.None);
        cancellationToken = sessionLink.Token;

        if (IsCancelled || cancellationToken.IsCancellationRequested)
            return new ProcessBindingResult(ProcessBindingResultKind.Cancelled, pid, name);

        if (!TryBeginOperation(pid, out var operationId))
            return new ProcessBindingResult(ProcessBindingResultKind.Conflict, pid, name, "操作进行中");

        var lockTaken = false;
        var lockObj = GetLock(pid);

        try
        {
            lockTaken = await lockObj.WaitAsync(LockTimeout, cancellationToken).ConfigureAwait(false);
            if (!lockTaken)
                return new ProcessBindingResult(ProcessBindingResultKind.Conflict, pid, name, "锁超时");

            // One bit per logical processor: 8 processors give (1 << 8) - 1 = 0xFF. At 64 or more
            // it uses -1, which sets all 64 bits, because a long shifted by 64 wraps to a shift of
            // 0.
            var allCores = (ulong)(Environment.ProcessorCount >= 64 ? -1L : (1L << Environment.ProcessorCount) - 1);

            try
            {
                proc.ProcessorAffinity = new IntPtr((long)allCores);
            }
            catch (Exception ex)
            {
                return new ProcessBindingResult(ProcessBindingResultKind.Failed, pid, name, "恢复亲和性失败: " + ex.Message);
            }

            try
            {
                proc.PriorityClass = System.Diagnostics.ProcessPriorityClass.Normal;
            }
            catch { }

            return new ProcessBindingResult(ProcessBindingResultKind.Success, pid, name);
        }
        catch (OperationCanceledException)
        {
            return new ProcessBindingResult(ProcessBindingResultKind.Cancelled, pid, name);
        }
        catch (Exception ex)
        {
            return new ProcessBindingResult(ProcessBindingResultKind.Failed, pid, name, ex.Message);
        }
        finally
        {
            if (lockTaken)
                lockObj.Release();
            EndOperation(pid, operationId);
        }
    }

    /// <summary>
    /// Binds every running instance with High priority, one at a time. If the lookup throws the
    /// list is empty; if nothing matches it holds one ProcessNotFound entry with Pid 0.
    /// </summary>
    public async Task<IReadOnlyList<ProcessBindingResult>> BindProcessesByNameAsync(string processName, ulong mask,
        CancellationToken cancellationToken = default)
    {
        var results = new List<ProcessBindingResult>();

        System.Diagnostics.Process[] procs;
        try
        {
            procs = System.Diagnostics.Process.GetProcessesByName(processName);
        }
        catch { return results; }

        if (procs.Length == 0)
        {
            results.Add(new ProcessBindingResult(ProcessBindingResultKind.ProcessNotFound, 0, processName, "进程未运行"));
            return results;
        }

        foreach (var proc in procs)
        {
            try
            {
                var result = await BindProcessAsync(proc, mask, System.Diagnostics.ProcessPriorityClass.High, cancellationToken).ConfigureAwait(false);
                results.Add(result);
            }
            finally
            {
                // Disposed after its result is recorded, even if the bind call throws.
                proc.Dispose();
            }
        }

        return results;
    }

    /// <summary>
    /// Unlike binding, when no process matches this returns an empty list rather than a
    /// ProcessNotFound entry.
    /// </summary>
    public async Task<IReadOnlyList<ProcessBindingResult>> UnbindProcessesByNameAsync(string processName,
        CancellationToken cancellationToken = default)
    {
        var results = new List<ProcessBindingResult>();

        System.Diagnostics.Process[] procs;
        try
        {
            procs = System.Diagnostics.Process.GetProcessesByName(processName);
        }
        catch { return results; }

        foreach (var proc in procs)
        {
            try
            {
                var result = await UnbindProcessAsync(proc, cancellationToken).ConfigureAwait(false);
                results.Add(result);
            }
            finally
            {
                proc.Dispose();
            }
        }

        return results;
    }

    /// <summary>
    /// Cancels and replaces the previous source, so calls that were given the old token see it
    /// cancelled and later calls run under the fresh one.
    /// </summary>
    public CancellationToken BeginSession()
    {
        _globalCts?.Cancel();
        _globalCts?.Dispose();
        _globalCts = new CancellationTokenSource();
        return _globalCts.Token;
    }

    /// <summary>
    /// Cancels without disposing, so every new bind or unbind returns Cancelled until BeginSession
    /// is called again.
    /// </summary>
    public void EndSession()
    {
        _globalCts?.Cancel();
    }

    public bool HasActiveOperations => !_activeOperations.IsEmpty;

    public IReadOnlyCollection<int> ActivePids => _activeOperations.Keys.ToArray();

    /// <summary>
    /// Cancels the session, disposes every per-pid semaphore and then empties both maps.
    /// </summary>
    public void Dispose()
    {
        _globalCts?.Cancel();
        _globalCts?.Dispose();
        foreach (var semaphore in _processLocks.Values)
            semaphore.Dispose();
        _processLocks.Clear();
        _activeOperations.Clear();
    }
}
