/*
 * Turns a measured CPU topology into 64-bit logical-CPU masks for the NIC, GPU, KeyMouse, Game and
 * Background interrupt groups. Compute first narrows every topology mask to the CPUs this process
 * may run on. It then picks one of three layouts: a hybrid P/E split, multi-CCD AMD, or a few
 * leading physical cores. The bit helpers pick the lowest set bits, group logical CPUs by physical
 * core id and split the chosen IRQ cores among the three device groups. Validation runs last, so a
 * layout that leaves a group empty or overlaps Game returns with Error set and IsValid false.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PelsaNex.Client.Services;

/// <summary>
/// 中断核心隔离引擎：将 CPU 核心划分为 NIC / GPU / KeyMouse / Game / Background 五组，
/// 把中断（MSI-X）集中到指定核心，避免干扰游戏（DPC 尖刺）。
/// 公开 Compute() 供 InterruptCoreIsolationService 复用。
/// </summary>
public static class IrqMaskEngine
{
    /// <summary>
    /// 实测 CPU 拓扑 → IRQ 掩码分组计划。
    ///   1) 混合架构（PCoreMask + ECoreMask）：NIC/GPU 放 P-core 前两个逻辑核，KeyMouse + Background 放 E-core；
    ///   2) AMD 多 CCD：NIC+GPU+KeyMouse 放 CCD1 前 2 个物理核，游戏放 CCD0；
    ///   3) 单 CCD AMD / 普通 Intel：NIC+GPU+KeyMouse 放前 1~2 个物理核，游戏吃剩余。
    /// </summary>
    public static IrqPlan Compute(CpuTopology topo)
    {
        var plan = new IrqPlan();

        // 0. 进程实际可用的逻辑 CPU 掩码（尊重任务管理器affinity / 容器 / 虚拟机CPU分配）
        ulong sysMask = GetSystemAffinityMask();
        // Bit n stands for logical CPU n; with affinity 0x0F and AllCoreMask 0xFF, effectiveAll is
        // 0x0F.
        ulong effectiveAll = sysMask & topo.AllCoreMask;
        if (effectiveAll == 0) effectiveAll = topo.AllCoreMask;   // GetProcessAffinityMask 异常兜底

        // 用 effectiveAll 约束所有拓扑掩码，保证战略规划只使用可用的 CPU
        topo = new CpuTopology
        {
            CpuName      = topo.CpuName,
            LogicalCores = topo.LogicalCores,
            HasHybrid    = topo.HasHybrid,
            PCoreMask    = topo.PCoreMask    & effectiveAll,
            ECoreMask    = topo.ECoreMask    & effectiveAll,
            AllCoreMask  = topo.AllCoreMask  & effectiveAll,
            PhysicalMask = topo.PhysicalMask & effectiveAll,
            Cores        = topo.Cores,
            IsAmd        = topo.IsAmd,
            IsAmdX3D     = topo.IsAmdX3D,
            CcdCount     = topo.CcdCount,
            CcdMasks     = topo.CcdMasks,
            VCacheCcdMask= topo.VCacheCcdMask,
        };



        // Counts usable logical CPUs after narrowing; only the standard layout uses it, to reserve
        // one or two physical cores.
        int total = PopCount(topo.AllCoreMask);
        // A hybrid CPU whose E-cores are all outside the affinity falls through to the AMD or
        // standard layouts.
        if (topo.HasHybrid && topo.ECoreMask != 0)
        {
            // ===== 策略1：Intel 混合架构 ⇒ P-core + E-core 分工 =====
            // P-core 第 1 个逻辑核（NIC 专享）+ 第 2 个逻辑核（GPU 专享）
            // E-core：KeyMouse + Background（鼠标/系统进程集中在 E-core）
            plan.NicMask      = TakeBits(topo.PCoreMask, 1);
            // Example: PCoreMask 0xFF gives NicMask 0x1, TakeBits 0x3 minus NIC gives GpuMask 0x2,
            // and GameMask becomes 0xFC.
            plan.GpuMask      = TakeBits(topo.PCoreMask, 2) & ~plan.NicMask;
            // With one usable P-core bit, GPU shares NIC's core and GameMask becomes 0, which
            // validation reports as an empty Game group.
            if (plan.GpuMask == 0) plan.GpuMask = plan.NicMask;
            // KeyMouse and Background both get the whole E-core mask; overlap between IRQ groups
            // is allowed, only overlap with Game is checked.
            plan.KeyMouseMask = topo.ECoreMask;
            plan.GameMask     = topo.PCoreMask & ~(plan.NicMask | plan.GpuMask);
            plan.BackgroundMask = topo.ECoreMask;

            plan.Strategy = $"Hybrid P/E-core | NIC: {MaskDesc(plan.NicMask)} (LP0) | GPU: {MaskDesc(plan.GpuMask)} (LP2) | " +
                            $"KeyMouse+Background: {MaskDesc(plan.KeyMouseMask)} (E-core) | Game: {MaskDesc(plan.GameMask)} (P-core 剩余) | 暂停 MPO: 是";
        }
        else if (topo.IsAmd && topo.CcdCount >= 2)
        {
            // ===== 策略2：AMD 多 CCD ⇒ NIC+GPU+KeyMouse 集中到 CCD1 的前 2 个物理核，游戏放 CCD0 =====
            ulong ccd0 = (topo.CcdMasks.Count > 0 ? topo.CcdMasks[0] : 0) & topo.AllCoreMask;
            ulong ccd1 = (topo.CcdMasks.Count > 1 ? topo.CcdMasks[1] : 0) & topo.AllCoreMask;
            // When ccd1 has usable cores, IRQ cores come from ccd1; when ccd1 is empty they fall
            // to ccd0. GameMask is ccd0 minus the IRQ cores in both cases.
            ulong gameCcd  = ccd1 != 0 ? ccd1 : ccd0;
            ulong irqCcd   = ccd0;
            // Example: if logical 16/17 share one physical id and 18/19 the next, ccd1 0xFFFF0000
            // gives irqPhys 0xF0000: NIC bit 16, KeyMouse bit 17, GPU bits 18–19.
            ulong irqPhys  = FirstPhysicalCores(gameCcd, topo, 2);
            (plan.NicMask, plan.KeyMouseMask, plan.GpuMask) = SplitIrqGroup(irqPhys);
            // With ccd1 empty, the game keeps ccd0's cores after the IRQ cores.
            plan.GameMask       = irqCcd & ~irqPhys;
            plan.BackgroundMask = 0;
            var ccdName = topo.IsAmdX3D
                ? $"CCD0(V-Cache) {MaskDesc(ccd0)} → IRQ/游戏"
                : $"CCD0 {MaskDesc(ccd0)} → IRQ/游戏";
            plan.Strategy = $"Core Parking/CCD ({(topo.IsAmdX3D ? "X3D" : "AMD")}) | {ccdName} | IRQ cores: {MaskDesc(irqPhys)} | 暂停 MPO: 是";
        }
        else
        {
            // ===== 策略3：单 CCD AMD / 普通 Intel ⇒ NIC+GPU+KeyMouse 放前 1~2 个物理核，游戏吃剩余 =====
            int irqPhysCount = (total <= 12) ? 1 : 2;
            // Example: 8 logical CPUs with SMT pairs 0/1 give irqPhys 0x3, NIC 0x1, KeyMouse 0x2,
            // GPU 0x3 and Game 0xFC; without SMT, one core is a single bit shared by all three
            // groups.
            ulong irqPhys    = FirstPhysicalCores(topo.AllCoreMask, topo, irqPhysCount);
            (plan.NicMask, plan.KeyMouseMask, plan.GpuMask) = SplitIrqGroup(irqPhys);
            plan.GameMask         = topo.AllCoreMask & ~irqPhys;
            plan.BackgroundMask   = 0;
            plan.Strategy = $"Standard ({total}核, {irqPhysCount}物理核) | IRQ cores: {MaskDesc(irqPhys)} | " +
                            $"Game: {MaskDesc(plan.GameMask)} | 暂停 MPO: 是";
        }

        // Checks run in this order and only the first failure is stored.
        if (plan.NicMask == 0)                        plan.Error = "核心分配失败：NIC 组为空（核心数/拓扑量不足）";
        else if (plan.KeyMouseMask == 0)              plan.Error = "核心分配失败：KeyMouse 组为空";
        else if (plan.GpuMask == 0)                   plan.Error = "核心分配失败：GPU 组为空";
        else if (plan.GameMask == 0)                  plan.Error = "核心分配失败：Game 组为空（无吃剩余核心）";
        else if ((plan.NicMask & plan.GameMask) != 0
              || (plan.KeyMouseMask & plan.GameMask) != 0
              || (plan.GpuMask & plan.GameMask) != 0)  plan.Error = "核心分配失败：IRQ 组内核心与游戏核心重叠";
        else                                          plan.IsValid = true;

        return plan;
    }

    /// <summary>获取系统级进程亲和性掩码（进程可调度的 CPU 集合，受 affinity/容器/虚拟机影响）</summary>
    private static ulong GetSystemAffinityMask()
    {
        // Any exception yields 0, which Compute treats as no affinity restriction.
        try { using var proc = Process.GetCurrentProcess(); return (ulong)proc.ProcessorAffinity; }
        catch { return 0; }
    }

    /// <summary>取 mask 前 count 个置位 bit</summary>
    private static ulong TakeBits(ulong mask, int count)
    {
        ulong r = 0; int taken = 0;
        // Scans upward from bit 0, so the lowest set bits win: TakeBits(0b10110, 2) returns
        // 0b00110, and a count above the number of set bits returns the whole mask.
        for (int b = 0; b < 64 && taken < count; b++)
            if ((mask & (1UL << b)) != 0) { r |= (1UL << b); taken++; }
        return r;
    }

    /// <summary>取属于指定 mask 的前 count 个物理核心（按 Core.PhysicalCoreId 升序，包含其全部逻辑核）</summary>
    private static ulong FirstPhysicalCores(ulong mask, CpuTopology topo, int count)
    {
        // Without per-core data, count physical cores becomes the lowest count*2 set bits of mask.
        if (topo.Cores.Count == 0)
            return TakeBits(mask, count * 2); // 无 Core 详情则退化取 logical 配对（比硬编码 0x03 更安全）
        var ids = topo.Cores.Where(c => (mask & (1UL << c.Index)) != 0)
                            .Select(c => c.PhysicalCoreId).Distinct().OrderBy(id => id).Take(count).ToHashSet();
        ulong r = 0;
        // Sets every logical core that has a chosen id, including siblings whose bit lies outside
        // mask.
        foreach (var c in topo.Cores)
            if (ids.Contains(c.PhysicalCoreId)) r |= (1UL << c.Index);
        return r;
    }

    /// <summary>
    /// 把一组 IRQ 核心拆到 NIC / KeyMouse / GPU 三个职责组：
    ///   1 核 ⇒ 三组共用该核；2 核 ⇒ NIC=核0 / KeyMouse=核1 / GPU=全组；
    ///   3 核及以上 ⇒ NIC=核0 / KeyMouse=核1 / GPU=剩余。
    /// NIC/KeyMouse 各占 1 颗逻辑核专属（中断与游戏隔离，避免 DPC 尖刺），GPU 吃剩余。
    /// </summary>
    private static (ulong nic, ulong kb, ulong gpu) SplitIrqGroup(ulong groupMask)
    {
        var cores = new List<int>();
        // Positions are collected in ascending order, so NIC always gets the lowest bit and
        // KeyMouse the next one.
        for (int b = 0; b < 64; b++) if ((groupMask & (1UL << b)) != 0) cores.Add(b);
        if (cores.Count == 0)  return (0, 0, 0);
        if (cores.Count == 1)  return (groupMask, groupMask, groupMask);     // 单核无法再细分，逻辑兜底
        // With two cores, GPU gets both bits and so overlaps NIC and KeyMouse.
        if (cores.Count == 2)  return (1UL << cores[0], 1UL << cores[1], groupMask);
        ulong nic = 1UL << cores[0];
        ulong kb  = 1UL << cores[1];
        ulong gpu = 0; for (int i = 2; i < cores.Count; i++) gpu |= 1UL << cores[i];
        return (nic, kb, gpu);
    }

    /// <summary>
    /// Each pass clears the lowest set bit, so 0b1011 takes three passes.
    /// </summary>
    private static int PopCount(ulong v) { int c = 0; while (v != 0) { v &= (v - 1); c++; } return c; }

    private static string MaskDesc(ulong mask)
    {
        var idx = new List<int>();
        for (int b = 0; b < 64; b++) if ((mask & (1UL << b)) != 0) idx.Add(b);
        return string.Join(",", idx);
    }
}
