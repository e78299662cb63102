/*
 * Wraps the native calls that apply tuning to a running process: CPU affinity for the process and
 * its threads, memory priority through NtSetInformationProcess, and network throttling through QoS
 * policies run by a hidden PowerShell process. Affinity masks are 64-bit, and bit n stands for
 * logical processor n. PreferPhysicalCores narrows a mask using CpuTopologyService.Current.
 * GetProcessMemoryPriority uses the same label strings as
 * CoreSchedulingService.MemPriorityToString, so a memory index that was set reads back as the same
 * label. ApplyLauncherInheritance copies a game's affinity, priority class and memory priority
 * onto a fixed list of launcher processes, and every operation swallows its own failures.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace PelsaNex.Client.Services
{
    public static class CoreSchedulingUtils
    {
        // ==================== 常量 ====================
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        /// <summary>
        /// Windows access rights and thread priority values passed to OpenProcess, OpenThread and
        /// SetThreadPriority.
        /// </summary>
        public const uint PROCESS_SET_INFORMATION = 0x0200;
        public const uint PROCESS_QUERY_INFORMATION = 0x0400;
        public const uint THREAD_SET_INFORMATION = 0x0020;
        public const uint THREAD_QUERY_INFORMATION = 0x0040;
        public const int THREAD_PRIORITY_HIGHEST = 2;
        public const int THREAD_PRIORITY_ABOVE_NORMAL = 1;
        // 注意：NT memory priority 从 1 开始（1=VERY_LOW...5=NORMAL），0 不是有效值
        public const int ProcessMemoryPriorityClass = 39;
        /// <summary>
        /// Values written into MEMORY_PRIORITY_INFORMATION; ProcessMemoryPriorityClass is the
        /// information class passed with them to both Nt calls.
        /// </summary>
        public const int MemPriorityVeryLow = 1;
        public const int MemPriorityLow = 2;
        public const int MemPriorityMedium = 3;
        public const int MemPriorityBelowNormal = 4;
        public const int MemPriorityNormal = 5;

        /// <summary>
        /// Characters that could change the meaning of the PowerShell command a process name is
        /// spliced into; IsSafeShellToken rejects any name containing one.
        /// </summary>
        private static readonly char[] UnsafeShellChars = { '\'', '"', '`', '$', ';', '|', '&', '(', ')', '{', '}', '<', '>', '\r', '\n' };

        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll")]
        public static extern bool SetProcessAffinityMask(IntPtr hProcess, UIntPtr dwProcessAffinityMask);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// lpdwSize is in-out: it goes in as the buffer capacity in characters and comes back as
        /// the length written.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

        /// <summary>
        /// Both Nt entry points are bound to signatures fixed to MEMORY_PRIORITY_INFORMATION and
        /// return an NTSTATUS code, where 0 means success.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "NtSetInformationProcess")]
        public static extern int NtSetInformationProcessMem(IntPtr hProcess, int infoClass, ref MEMORY_PRIORITY_INFORMATION info, int infoLen);

        [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")]
        public static extern int NtQueryInformationProcessMem(IntPtr hProcess, int infoClass, ref MEMORY_PRIORITY_INFORMATION info, int infoLen, out int returnLen);

        [DllImport("kernel32.dll")]
        public static extern UIntPtr SetThreadAffinityMask(IntPtr hThread, UIntPtr dwThreadAffinityMask);

        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenThread(uint dwDesiredAccess, bool bInheritHandle, uint dwThreadId);

        [DllImport("kernel32.dll")]
        public static extern bool SetThreadPriority(IntPtr hThread, int nPriority);

        /// <summary>
        /// Sequential layout with one uint, so Marshal.SizeOf yields the four-byte length passed as
        /// infoLen.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORY_PRIORITY_INFORMATION
        {
            public uint MemoryPriority;
        }

        // ==================== 辅助属性 ====================

        /// <summary>根据CPU线程数返回完整核心掩码。</summary>
        public static ulong FullCoreMask
        {
            get
            {
                // Below 64 threads this sets the low threadCount bits, e.g. 12 threads give (1 <<
                // 12) - 1 = 0xFFF. At 64 the shift cannot be used, because C# masks a ulong shift
                // count to six bits, so 1UL << 64 is 1 and the result would be 0. Hence the
                // all-ones value.
                var threadCount = Environment.ProcessorCount;
                return threadCount < 64 ? (1UL << threadCount) - 1 : ulong.MaxValue;
            }
        }

        // ==================== 静态工具方法 ====================

        /// <summary>获取进程的完整exe路径，失败返回null</summary>
        public static string? GetProcessExePath(int pid)
        {
            // The limited-query right is enough for QueryFullProcessImageName. The result is null
            // if either the open or the query fails, and an opened handle is always closed.
            var hProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid);
            if (hProcess == IntPtr.Zero) return null;
            try
            {
                // A path longer than 1024 characters makes the query fail, which yields null.
                var buf = new StringBuilder(1024);
                var size = (uint)buf.Capacity;
                return QueryFullProcessImageName(hProcess, 0, buf, ref size) ? buf.ToString() : null;
            }
            finally { CloseHandle(hProcess); }
        }

        /// <summary>设置进程内存优先级。memPriorityIndex为内存优先级索引(0-4)。</summary>
        public static void SetProcessMemoryPriority(Process proc, int memPriorityIndex)
        {
            try
            {
                // Out-of-range indexes fall back to Medium (2). proc.Handle throws if access is
                // denied or the process has exited, and that or any native failure is swallowed.
                uint pr = memPriorityIndex switch
                {
                    0 => MemPriorityVeryLow,
                    1 => MemPriorityLow,
                    2 => MemPriorityMedium,
                    3 => MemPriorityBelowNormal,
                    4 => MemPriorityNormal,
                    _ => MemPriorityMedium
                };
                var mp = new MEMORY_PRIORITY_INFORMATION { MemoryPriority = pr };
                NtSetInformationProcessMem(proc.Handle, ProcessMemoryPriorityClass, ref mp, System.Runtime.InteropServices.Marshal.SizeOf(mp));
            }
            catch { /* 静默 */ }
        }

        /// <summary>获取进程内存优先级描述字符串。</summary>
        public static string GetProcessMemoryPriority(Process proc)
        {
            try
            {
                var mp = new MEMORY_PRIORITY_INFORMATION();
                NtQueryInformationProcessMem(proc.Handle, ProcessMemoryPriorityClass, ref mp, System.Runtime.InteropServices.Marshal.SizeOf(mp), out _);
                // An unrecognised value, or any failure before this point, is reported as the
                // Medium label.
                return mp.MemoryPriority switch
                {
                    MemPriorityVeryLow => Helper.stru(2583146375),
                    MemPriorityLow => Helper.stru(3910770002),
                    MemPriorityMedium => Helper.stru(4167757238),
                    MemPriorityBelowNormal => Helper.stru(1821047597),
                    MemPriorityNormal => Helper.stru(2244347933),
                    _ => Helper.stru(4167757238)
                };
            }
            catch { return Helper.stru(4167757238); }
        }

        /// <summary>设置进程网络限速（QoS策略）。netPriorityIndex: 1=极低 2=中 3=较高 4=不限制</summary>
        public static void SetNetworkPriority(string processName, int netPriorityIndex)
        {
            // Always deletes the existing policy for this name first, so a repeat call replaces
            // the policy instead of adding another. Index 0 stops after the delete, leaving no
            // policy. Indexes 1 to 4 map to throttle values 46, 34, 26 and 0, and anything else
            // maps to 34; for example, index 3 produces a policy whose throttle is 26.
            try
            {
                // A rejected name returns silently, so no policy is removed or added.
                if (!IsSafeShellToken(processName)) return;
                var policyName = Helper.stru(3011639251) + processName;
                // Appends the suffix only when it is missing, so a name with or without it gives
                // the same full name.
                var fullName = processName.EndsWith(Helper.stru(2418997763), StringComparison.OrdinalIgnoreCase) ? processName : processName + Helper.stru(2418997763);
                RunPowerShell($"{Helper.stru(3129569164)}{policyName}{Helper.stru(1666318190)}");
                if (netPriorityIndex == 0) return;
                int throttle = netPriorityIndex switch { 1 => 46, 2 => 34, 3 => 26, 4 => 0, _ => 34 };
                RunPowerShell($"{Helper.stru(2260274111)}{policyName}{Helper.stru(2241771670)}{fullName}{Helper.stru(1747792600)}{throttle}{Helper.stru(1677720563)}");
            }
            catch { /* 静默 */ }
        }

        /// <summary>清除进程网络优先级 QoS 策略。</summary>
        public static void RemoveNetworkPriority(string processName)
        {
            try
            {
                // Uses the same name check and delete command as SetNetworkPriority, without
                // adding a new policy.
                if (!IsSafeShellToken(processName)) return;
                var policyName = Helper.stru(3011639251) + processName;
                RunPowerShell($"{Helper.stru(3129569164)}{policyName}{Helper.stru(1666318190)}");
            }
            catch { /* 静默 */ }
        }

        /// <summary>检查进程名中不含可改变 PowerShell 命令含义的字符。</summary>
        private static bool IsSafeShellToken(string value)
            => value != null && value.IndexOfAny(UnsafeShellChars) < 0;

        /// <summary>执行PowerShell命令，超时15秒，返回输出文本。</summary>
        public static string RunPowerShell(string command)
        {
            // The command sits between fixed leading and trailing argument strings. The result is
            // stdout followed by stderr, and a failure to start returns a fixed prefix plus the
            // exception message instead of throwing.
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = Helper.stru(3082979496),
                    Arguments = Helper.stru(1375556882) + command + Helper.stru(2348077319),
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var proc = Process.Start(psi)!;
                // Both streams are drained asynchronously before waiting, because a child that
                // fills an unread pipe buffer would block and never exit.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                var stderrTask = proc.StandardError.ReadToEndAsync();
                // Waits at most 15 seconds; a child still running then is killed, and a stream
                // still unfinished contributes the fallback string instead of blocking on Result.
                if (!proc.WaitForExit(15000))
                    try { proc.Kill(true); } catch { }
                var stdout = stdoutTask.IsCompleted ? stdoutTask.Result : Helper.stru(1165341001);
                var stderr = stderrTask.IsCompleted ? stderrTask.Result : Helper.stru(1165341001);
                return stdout + stderr;
            }
            catch (Exception ex) { return Helper.stru(1727663599) + ex.Message; }
        }

        /// <summary>尝试将亲和性掩码优先调整到物理核心，不足时补超线程核心</summary>
        public static ulong PreferPhysicalCores(ulong mask, int minCores)
        {
            var topo = CpuTopologyService.Current;
            var physicalInMask = mask & topo.PhysicalMask;
            // Keeps only the physical-core bits if they already reach minCores; otherwise adds the
            // mask's other bits from the lowest index up. Example: mask 0b1111, PhysicalMask
            // 0b0101, minCores 3. The physical part has 2 bits, bit 0 is already set, bit 1 is
            // added, and 0b0111 is returned. A mask with fewer than minCores usable bits comes
            // back whole.
            if (System.Numerics.BitOperations.PopCount(physicalInMask) >= minCores)
                return physicalInMask;
            // 补足：从掩码中选择超线程核心使总数 >= minCores
            var result = physicalInMask;
            // Scans only bits below ProcessorCount.
            for (var c = 0; c < Environment.ProcessorCount; c++)
            {
                if ((mask & (1UL << c)) != 0 && (result & (1UL << c)) == 0)
                {
                    result |= 1UL << c;
                    if (System.Numerics.BitOperations.PopCount(result) >= minCores) break;
                }
            }
            return result;
        }

        /// <summary>将进程所有可用线程的亲和性设为 FullCoreMask（拆解硬核），忽略无法访问的线程。</summary>
        public static void ClearThreadAffinity(Process proc)
        {
            try
            {
                // Each reachable thread gets FullCoreMask, and every opened handle is closed in
                // finally. An exception while enumerating proc.Threads ends the loop through the
                // outer catch.
                foreach (ProcessThread t in proc.Threads)
                {
                    // SetThreadAffinityMask needs both the set and the query right on the handle.
                    var hThread = OpenThread(THREAD_SET_INFORMATION | THREAD_QUERY_INFORMATION, false, (uint)t.Id);
                    if (hThread != IntPtr.Zero)
                    {
                        try { SetThreadAffinityMask(hThread, new UIntPtr(FullCoreMask)); }
                        finally { CloseHandle(hThread); }
                    }
                }
            }
            catch { /* 静默：单个无法访问的线程不影响整体 */ }
        }

        // ==================== 应用启动器继承 ====================

        private static readonly string[] _launcherNames = { Helper.stru(1699024259), Helper.stru(340633501), Helper.stru(2202519177), Helper.stru(3577857280), Helper.stru(1184867045), Helper.stru(3854163610), Helper.stru(4186623315), Helper.stru(938666682), Helper.stru(3572545215) };

        /// <summary>当游戏进程正在运行时，将已知启动器进程的亲和性、优先级与内存优先级设为与游戏相同。</summary>
        public static void ApplyLauncherInheritance(string gameProcName, ulong mask, ProcessPriorityClass priority, int memPriorityIndex = 2)
        {
            try
            {
                // Does nothing unless a process named gameProcName, passed as given to
                // GetProcessesByName, is running.
                var games = Process.GetProcessesByName(gameProcName);
                foreach (var g in games) g.Dispose();
                if (games.Length == 0) return;
                foreach (var ln in _launcherNames)
                    foreach (var lp in Process.GetProcessesByName(ln))
                    {
                        // Each launcher has its own try, so one denied or exited process does not
                        // stop the others.
                        try
                        {
                            // The ulong mask is reinterpreted as a long for IntPtr, so in a 64-bit
                            // process all 64 bits carry over.
                            lp.ProcessorAffinity = new IntPtr((long)mask);
                            lp.PriorityClass = priority;
                            SetProcessMemoryPriority(lp, memPriorityIndex);
                        }
                        catch { }
                        finally { lp.Dispose(); }
                    }
            }
            catch { /* 静默：启动器可能无权限等 */ }
        }

    }
}
