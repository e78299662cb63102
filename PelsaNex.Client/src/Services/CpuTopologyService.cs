/*
 * Detects the machine's CPU layout once and hands it out as a CpuTopology through
 * CpuTopologyService.Current. On first read, Detect gathers the processor name from WMI and, on
 * Windows, the per-thread core records and L3 cache groups from the native call. It then passes
 * them as plain lists to Build, which derives every mask, count and the CoreInfo list. Because
 * Build takes lists rather than calling native code, any failed or empty read just means Detect
 * feeds it a synthetic one-thread-per-core list instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace PelsaNex.Client.Services
{
    /// <summary>
    /// CPU 拓扑信息类。支持 Intel 混合架构(P-core/E-core)与 AMD 多 CCD/X3D 拓扑。
    /// </summary>
    public sealed class CpuTopology
    {
        /// <summary>CPU 品牌名称。</summary>
        public string CpuName { get; set; } = Helper.stru(1165341001);
        /// <summary>逻辑处理器总数。</summary>
        public int LogicalCores { get; set; }
        /// <summary>是否为 Intel 混合架构。</summary>
        public bool HasHybrid { get; set; }
        /// <summary>P-core（性能核心）位掩码。</summary>
        public ulong PCoreMask { get; set; }
        /// <summary>E-core（效率核心）位掩码。</summary>
        public ulong ECoreMask { get; set; }
        /// <summary>全部核心位掩码。</summary>
        public ulong AllCoreMask { get; set; }
        /// <summary>
        /// 仅物理核心的亲和性掩码（每个物理核心选一个逻辑线程）。
        /// </summary>
        public ulong PhysicalMask { get; set; }
        /// <summary>是否为 AMD CPU。</summary>
        public bool IsAmd { get; set; }
        /// <summary>是否为 AMD X3D（含 3D V-Cache）。</summary>
        public bool IsAmdX3D { get; set; }
        /// <summary>物理核心数量。</summary>
        public int PhysicalCoreCount { get; set; }
        /// <summary>CCD（Core Chiplet Die）数量（AMD Zen 架构）。</summary>
        public int CcdCount { get; set; }
        /// <summary>每个 CCD 的掩码列表（AMD 专用）。</summary>
        public List<ulong> CcdMasks { get; set; } = new();
        /// <summary>带有 3D V-Cache 的 CCD 掩码（AMD X3D 专用）。</summary>
        public ulong VCacheCcdMask { get; set; }
        /// <summary>所有核心详细信息列表。</summary>
        public List<CoreInfo> Cores { get; set; } = new();
    }

    /// <summary>
    /// 本机 CPU 拓扑（首次读取时检测并缓存）。逻辑处理器、物理核心与效率等级、L3 缓存分组来自
    /// GetLogicalProcessorInformationEx；取不到时（非 Windows 或调用失败）每个逻辑处理器视为一个物理核心。
    /// 只处理处理器组 0（前 64 个逻辑处理器），与 64 位掩码一致。
    /// </summary>
    public static class CpuTopologyService
    {
        /// <summary>
        /// Assigned only through Current, so the first detection result is kept for the life of the
        /// process.
        /// </summary>
        private static CpuTopology? _current;

        public static CpuTopology Current => _current ??= Detect();

        /// <summary>一个逻辑线程：位序号、所属物理核心、效率等级（越大越偏性能）。</summary>
        internal readonly record struct LogicalThread(int Index, int PhysicalCoreId, int EfficiencyClass);

        /// <summary>一组共享同一 L3 缓存的逻辑处理器及缓存大小。</summary>
        internal readonly record struct L3Cache(ulong Mask, long SizeBytes);

        /// <summary>
        /// 由处理器信息构建拓扑：效率等级不止一种时为混合架构，最高等级为 P-core、其余为 E-core
        /// （非混合架构全部为 P-core）；
        /// AMD 的每个 L3 缓存组即一个 CCD，X3D 的 V-Cache CCD 是缓存最大的一组（缓存大小相同时为 CCD0）。
        /// </summary>
        internal static CpuTopology Build(string cpuName, IReadOnlyList<LogicalThread> threads, IReadOnlyList<L3Cache> l3Caches)
        {
            var topo = new CpuTopology { CpuName = cpuName };
            // An empty thread list gives 0 here. Example: threads with classes 1, 1, 0, 0 give
            // topClass 1 and HasHybrid true, so the class-1 threads become P-cores and the class-0
            // threads E-cores.
            int topClass = threads.Count > 0 ? threads.Max(t => t.EfficiencyClass) : 0;
            topo.HasHybrid = threads.Select(t => t.EfficiencyClass).Distinct().Count() > 1;

            var seenPhysical = new HashSet<int>();
            // Indexes outside 0 to 63 are dropped because they cannot be shifted into a ulong
            // mask. Ordering by index makes the first-seen thread of each physical core its lowest
            // one. Example: core 0 with threads 0 and 1 puts only bit 0 into PhysicalMask.
            foreach (var t in threads.Where(t => t.Index >= 0 && t.Index < 64).OrderBy(t => t.Index))
            {
                // On a non-hybrid CPU every thread counts as a P-core, so ECoreMask stays 0 and
                // PCoreMask equals AllCoreMask.
                bool isP = !topo.HasHybrid || t.EfficiencyClass == topClass;
                ulong bit = 1UL << t.Index;
                topo.Cores.Add(new CoreInfo
                {
                    Index = t.Index,
                    IsPCore = isP,
                    IsECore = !isP,
                    EfficiencyClass = t.EfficiencyClass,
                    PhysicalCoreId = t.PhysicalCoreId
                });
                topo.AllCoreMask |= bit;
                if (isP) topo.PCoreMask |= bit; else topo.ECoreMask |= bit;
                // 每个物理核心只取第一个逻辑线程
                if (seenPhysical.Add(t.PhysicalCoreId)) topo.PhysicalMask |= bit;
            }
            // Counts only threads that passed the index filter, so it can be less than
            // Environment.ProcessorCount on machines with more than 64.
            topo.LogicalCores = topo.Cores.Count;
            topo.PhysicalCoreCount = seenPhysical.Count;

            topo.IsAmd = cpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase);
            topo.IsAmdX3D = topo.IsAmd && cpuName.Contains("X3D", StringComparison.OrdinalIgnoreCase);
            if (topo.IsAmd)
            {
                // Keeps only L3 groups that overlap a known thread and orders them by their lowest
                // set bit, so CCD0 is the group holding the lowest-numbered thread; stored masks
                // are clipped to AllCoreMask.
                var ccds = l3Caches.Where(c => (c.Mask & topo.AllCoreMask) != 0)
                                   .OrderBy(c => System.Numerics.BitOperations.TrailingZeroCount(c.Mask))
                                   .ToList();
                topo.CcdMasks = ccds.Select(c => c.Mask & topo.AllCoreMask).ToList();
                topo.CcdCount = ccds.Count;
                // ccds is already in lowest-bit order and OrderByDescending is a stable sort,
                // which is how equal cache sizes resolve to the first group.
                if (topo.IsAmdX3D && ccds.Count > 0)
                    topo.VCacheCcdMask = ccds.OrderByDescending(c => c.SizeBytes).First().Mask & topo.AllCoreMask;
            }
            return topo;
        }

        private static CpuTopology Detect()
        {
            // Read separately so a name is still available when the processor-information read
            // fails.
            string name = ReadCpuName();
            var threads = new List<LogicalThread>();
            var caches = new List<L3Cache>();
            try
            {
                if (OperatingSystem.IsWindows())
                    ReadProcessorInformation(threads, caches);
            }
            catch
            {
                // A throw part-way through parsing discards whatever was collected, so the
                // fallback below runs instead of building from a partial list.
                threads.Clear();
                caches.Clear();
            }
            if (threads.Count == 0)
            {
                // Each logical processor becomes its own physical core with class 0. Example: 16
                // processors give AllCoreMask, PCoreMask and PhysicalMask all 0xFFFF, no E-cores,
                // and no L3 groups, so an AMD name yields CcdCount 0.
                for (int i = 0; i < Math.Min(Environment.ProcessorCount, 64); i++)
                    threads.Add(new LogicalThread(i, i, 0));
            }
            return Build(name, threads, caches);
        }

        private static string ReadCpuName()
        {
            try
            {
                // The first processor entry with a non-empty name wins; later sockets are not
                // read.
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
                foreach (var obj in searcher.Get())
                {
                    var n = obj["Name"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch { }
            // Falls back to the same default a new CpuTopology carries.
            return new CpuTopology().CpuName;
        }

        private const int RelationProcessorCore = 0;
        private const int RelationCache = 2;
        private const int RelationAll = 0xFFFF;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetLogicalProcessorInformationEx(int relationshipType, IntPtr buffer, ref uint returnedLength);

        /// <summary>
        /// 解析 SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX 列表：处理器核心记录给出效率等级与组 0 的线程掩码，
        /// 缓存记录中 Level 为 3 的给出 L3 的大小与掩码。物理核心编号按记录出现的顺序。
        /// </summary>
        private static void ReadProcessorInformation(List<LogicalThread> threads, List<L3Cache> caches)
        {
            uint length = 0;
            // Sizing call: with a null buffer it only reports the needed length, and its return
            // value is ignored. A length still 0 leaves both lists empty, which sends Detect to
            // its fallback.
            GetLogicalProcessorInformationEx(RelationAll, IntPtr.Zero, ref length);
            if (length == 0) return;
            IntPtr buffer = Marshal.AllocHGlobal((int)length);
            try
            {
                // A failed fill returns with the lists untouched; the finally still frees the
                // buffer.
                if (!GetLogicalProcessorInformationEx(RelationAll, buffer, ref length)) return;
                int physicalId = 0;
                // Records are variable-length, so each one's own Size field advances the offset; a
                // zero size stops the loop rather than rereading the same record forever.
                for (uint offset = 0; offset < length;)
                {
                    IntPtr entry = buffer + (int)offset;
                    int relationship = Marshal.ReadInt32(entry, 0);
                    uint size = (uint)Marshal.ReadInt32(entry, 4);
                    if (size == 0) break;
                    if (relationship == RelationProcessorCore)
                    {
                        // PROCESSOR_RELATIONSHIP: Flags(8) EfficiencyClass(9) ... GroupCount(30) GroupMask[](32)
                        int efficiency = Marshal.ReadByte(entry, 9);
                        // Reads only the first GroupMask entry, an 8-byte mask followed by its
                        // group number. physicalId advances for every core record, including ones
                        // outside group 0, so IDs stay distinct.
                        ulong mask = (ulong)Marshal.ReadInt64(entry, 32);
                        ushort group = (ushort)Marshal.ReadInt16(entry, 40);
                        if (group == 0)
                            for (int bit = 0; bit < 64; bit++)
                                if ((mask & (1UL << bit)) != 0)
                                    threads.Add(new LogicalThread(bit, physicalId, efficiency));
                        physicalId++;
                    }
                    else if (relationship == RelationCache)
                    {
                        // CACHE_RELATIONSHIP: Level(8) ... CacheSize(12) ... GroupCount(38) GroupMask(40)
                        int level = Marshal.ReadByte(entry, 8);
                        // CacheSize is read as unsigned 32 bits before widening, so large sizes do
                        // not turn negative.
                        long cacheSize = (uint)Marshal.ReadInt32(entry, 12);
                        ulong mask = (ulong)Marshal.ReadInt64(entry, 40);
                        ushort group = (ushort)Marshal.ReadInt16(entry, 48);
                        if (level == 3 && group == 0)
                            caches.Add(new L3Cache(mask, cacheSize));
                    }
                    offset += size;
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }

    /// <summary>
    /// 单核心详细信息。
    /// </summary>
    public sealed class CoreInfo
    {
        /// <summary>核心索引。</summary>
        public int Index { get; set; }
        /// <summary>是否为 P-core（性能核心）。</summary>
        public bool IsPCore { get; set; }
        /// <summary>是否为 E-core（效率核心）。</summary>
        public bool IsECore { get; set; }
        /// <summary>效率等级。</summary>
        public int EfficiencyClass { get; set; }
        /// <summary>物理核心 ID（用于判断超线程关系：同一 PhysicalCoreId 的核心为超线程兄弟）。</summary>
        public int PhysicalCoreId { get; set; }
    }
}
