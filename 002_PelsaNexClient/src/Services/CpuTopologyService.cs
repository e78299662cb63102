using System;
using System.Collections.Generic;
using System.Management;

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
