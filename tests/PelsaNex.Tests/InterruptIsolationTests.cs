/*
 * Checks how IrqMaskEngine.Compute splits hybrid, many-core and dual-L3 topologies into NIC, GPU,
 * keyboard/mouse and game masks, bit for bit. It also checks that InterruptIsolationService's
 * per-category masks, priorities and MSI flags survive SavePresets and LoadPresets. That service
 * state is static, so the preset test ends with Reset.
 */
using PelsaNex.Client.Services;
using Xunit;
using Thread = PelsaNex.Client.Services.CpuTopologyService.LogicalThread;
using L3 = PelsaNex.Client.Services.CpuTopologyService.L3Cache;

namespace PelsaNex.Tests;

/// <summary>
/// Interrupt isolation's plans and presets. The topologies sit on logical CPUs
/// 48 to 63, which this process cannot run on, so the engine plans over the whole topology (what
/// it does when none of a topology is usable) and the plans do not depend on this machine.
/// </summary>
public class InterruptIsolationTests
{
    /// <summary>
    /// Index n becomes logical CPU 48 + n, so bit n of an expected mask is CPU n; repeated core
    /// numbers mark sibling threads.
    /// </summary>
    private static Thread T(int index, int core, int efficiency = 0) => new(48 + index, core, efficiency);

    [Fact]
    public void HybridPlanPutsNicAndGpuOnTheFirstPThreadsAndKeyMouseOnECores()
    {
        // Two two-thread cores with efficiency 1 and four single-thread cores: the NIC gets CPU
        // 48, the GPU its sibling 49, the game core 1 (CPUs 50 and 51) and keyboard/mouse the four
        // single-thread cores, 0xF << 52.
        var topo = CpuTopologyService.Build("Intel(R) Core(TM) i7",
            new[] { T(0, 0, 1), T(1, 0, 1), T(2, 1, 1), T(3, 1, 1), T(4, 2), T(5, 3), T(6, 4), T(7, 5) },
            Array.Empty<L3>());

        var plan = IrqMaskEngine.Compute(topo);

        Assert.True(plan.IsValid, plan.Error);
        Assert.Equal(1UL << 48, plan.NicMask);
        Assert.Equal(1UL << 49, plan.GpuMask);
        Assert.Equal(0xFUL << 52, plan.KeyMouseMask);
        Assert.Equal(0x3UL << 50, plan.GameMask);
    }

    [Fact]
    public void ManyCorePlanGivesTwoPhysicalCoresToInterruptsAndTheRestToTheGame()
    {
        // i / 2 pairs CPUs 48 and 49, 50 and 51, and so on into eight cores; the last six cores,
        // 12 threads or 0xFFF << 52, go to the game.
        var topo = CpuTopologyService.Build("Intel(R) Core(TM) i9",
            Enumerable.Range(0, 16).Select(i => T(i, i / 2)).ToArray(), Array.Empty<L3>());

        var plan = IrqMaskEngine.Compute(topo);

        Assert.True(plan.IsValid, plan.Error);
        Assert.Equal(1UL << 48, plan.NicMask);
        Assert.Equal(1UL << 49, plan.KeyMouseMask);
        Assert.Equal(0x3UL << 50, plan.GpuMask);
        Assert.Equal(0xFFFUL << 52, plan.GameMask);
    }

    [Fact]
    public void DualCcdPlanKeepsInterruptsOnOneCcdAndTheGameOnTheOther()
    {
        // Each L3 covers eight CPUs, the first with the larger size argument; every interrupt mask
        // must fall in CPUs 56 to 59 while the game keeps all of 48 to 55.
        var topo = CpuTopologyService.Build("AMD Ryzen 9 7950X3D",
            Enumerable.Range(0, 16).Select(i => T(i, i / 2)).ToArray(),
            new[] { new L3(0xFFUL << 48, 96 << 20), new L3(0xFFUL << 56, 32 << 20) });

        var plan = IrqMaskEngine.Compute(topo);

        Assert.True(plan.IsValid, plan.Error);
        Assert.Equal(0xFUL << 56, plan.NicMask | plan.KeyMouseMask | plan.GpuMask);
        Assert.Equal(0xFFUL << 48, plan.GameMask);
    }

    [Fact]
    public void PresetsSurviveSaveAndLoad()
    {
        // Every saved value is overwritten before loading, so each assertion passes only if
        // LoadPresets restored it; the GPU check shows a null priority comes back null, not the 2
        // set afterwards.
        try
        {
            InterruptIsolationService.SetMaskForCategory(AppConstants.CatNic, 0x3);
            InterruptIsolationService.SetMaskForCategory(AppConstants.CatStorage, 0xC);
            InterruptIsolationService.SetPriorityForCategory(AppConstants.CatNic, 3);
            InterruptIsolationService.SetPriorityForCategory(AppConstants.CatGpu, null);
            InterruptIsolationService.SetMsiForCategory(AppConstants.CatUsb, false);
            InterruptIsolationService.SavePresets();

            InterruptIsolationService.SetMaskForCategory(AppConstants.CatNic, 0);
            InterruptIsolationService.SetMaskForCategory(AppConstants.CatStorage, 0);
            InterruptIsolationService.SetPriorityForCategory(AppConstants.CatNic, 1);
            InterruptIsolationService.SetPriorityForCategory(AppConstants.CatGpu, 2);
            InterruptIsolationService.SetMsiForCategory(AppConstants.CatUsb, true);
            InterruptIsolationService.LoadPresets();

            Assert.Equal(0x3UL, InterruptIsolationService.GetMaskForCategory(AppConstants.CatNic));
            Assert.Equal(0xCUL, InterruptIsolationService.GetMaskForCategory(AppConstants.CatStorage));
            Assert.Equal(3, InterruptIsolationService.GetPriorityForCategory(AppConstants.CatNic));
            Assert.Null(InterruptIsolationService.GetPriorityForCategory(AppConstants.CatGpu));
            Assert.False(InterruptIsolationService.GetMsiForCategory(AppConstants.CatUsb));
        }
        finally { Reset(); }
    }

    /// <summary>
    /// Clears the four categories and deletes the FileIrqProfile file in the output folder, so
    /// later tests start without these presets.
    /// </summary>
    private static void Reset()
    {
        foreach (var cat in new[] { AppConstants.CatNic, AppConstants.CatGpu, AppConstants.CatUsb, AppConstants.CatStorage })
        {
            InterruptIsolationService.SetMaskForCategory(cat, 0);
            InterruptIsolationService.SetPriorityForCategory(cat, null);
            InterruptIsolationService.SetMsiForCategory(cat, null);
        }
        File.Delete(Path.Combine(AppContext.BaseDirectory, AppConstants.FileIrqProfile));
    }
}
