/*
 * Converts between 64-bit thread affinity masks and physical core ids using the Cores entries of a
 * CpuTopology, where each entry is one logical thread with a bit Index, a PhysicalCoreId and an
 * IsPCore flag. Building a mask goes from physical ids to their thread bits and ORs them together;
 * decoding goes from each set bit back to its physical id, split by core type. Entries whose Index
 * falls outside 0 to 63 are skipped throughout, because they cannot be represented in a ulong
 * mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaNex.Client.Services;

/// <summary>
/// 核心掩码映射器: HyperThreading 线程位掩码 ↔ 物理核心布局
/// P-Core (Performance): 每核 2 线程 (HT)
/// E-Core (Efficiency): 1 线程/核
/// 
/// 核心掩码 64 位即 64 个线程位
/// </summary>
public static class CoreMaskMapper
{
    /// <summary>
    /// 给定物理核心 ID，返回所有对应的线程位(bit index)
    /// </summary>
    public static List<int> BitsOfPhysId(CpuTopology topo, int physId)
    {
        var bits = new List<int>();
        foreach (var c in topo.Cores)
        {
            // The range check matters because C# masks a ulong shift count to six bits, so an
            // index of 64 would otherwise alias bit 0.
            if (c.PhysicalCoreId == physId && c.Index >= 0 && c.Index < 64)
                bits.Add(c.Index);
        }
        // Sorted so callers get ascending bits. For example, a core whose threads sit at bits 7
        // and 6 returns [6, 7].
        bits.Sort();
        return bits;
    }

    /// <summary>
    /// 从掩码解码出拥有的核心(physId 列表), 分 P-Core 和 E-Core 两组
    /// </summary>
    public static (List<int> PCore, List<int> ECore) CoresFromMask(CpuTopology topo, ulong mask)
    {
        var pCores = new List<int>();
        var eCores = new List<int>();
        foreach (var c in topo.Cores)
        {
            if (c.Index < 0 || c.Index >= 64) continue;
            if ((mask & (1UL << c.Index)) != 0)
            {
                if (c.IsPCore)
                {
                    // Contains removes duplicates, so both threads of a two-thread core add its id
                    // only once.
                    if (!pCores.Contains(c.PhysicalCoreId)) pCores.Add(c.PhysicalCoreId);
                }
                else
                {
                    if (!eCores.Contains(c.PhysicalCoreId)) eCores.Add(c.PhysicalCoreId);
                }
            }
        }
        pCores.Sort();
        eCores.Sort();
        return (pCores, eCores);
    }

    /// <summary>
    /// 从物理核心列表构建掩码(包含 P-Core 的 2 线程)
    /// </summary>
    public static ulong MaskFromPhysIds(CpuTopology topo, IEnumerable<int> physIds)
    {
        ulong m = 0;
        foreach (var id in physIds)
            foreach (int b in BitsOfPhysId(topo, id))
                m |= (1UL << b);
        return m;
    }

    /// <summary>
    /// 掩码是否与某物理核心交集
    /// </summary>
    public static bool MaskHitsPhysId(CpuTopology topo, ulong mask, int physId)
    {
        // A zero mask can hit nothing, so the topology scan is skipped.
        if (mask == 0) return false;
        foreach (int b in BitsOfPhysId(topo, physId))
            if ((mask & (1UL << b)) != 0) return true;
        return false;
    }

    /// <summary>
    /// 核心类型查询
    /// </summary>
    public static bool IsPCore(CpuTopology topo, int physId)
    {
        foreach (var c in topo.Cores)
            if (c.PhysicalCoreId == physId) return c.IsPCore;
        // Unknown ids are treated as P-cores by default.
        return true;
    }

    /// <summary>
    /// 返回全部物理核心ID列表(去重+排序)
    /// </summary>
    public static List<int> AllPhysIds(CpuTopology topo)
    {
        return topo.Cores.Where(c => c.Index >= 0 && c.Index < 64)
            .Select(c => c.PhysicalCoreId)
            .Distinct()
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>
    /// 返回全部线程位列表(0-63)
    /// </summary>
    public static List<int> AllThreadBits(CpuTopology topo)
    {
        return topo.Cores.Where(c => c.Index >= 0 && c.Index < 64)
            .Select(c => c.Index)
            .Distinct()
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>
    /// 返回拥有某线程位的 PhysicalCoreId
    /// </summary>
    public static int PhysIdOfThreadBit(CpuTopology topo, int bit)
    {
        foreach (var c in topo.Cores)
            if (c.Index == bit) return c.PhysicalCoreId;
        // -1 means no entry has this bit.
        return -1;
    }

    /// <summary>
    /// 判断线程位是否属于 P-Core
    /// </summary>
    public static bool IsPCoreThread(CpuTopology topo, int bit)
    {
        foreach (var c in topo.Cores)
            if (c.Index == bit) return c.IsPCore;
        // As in IsPCore, an unknown bit defaults to true.
        return true;
    }
}
