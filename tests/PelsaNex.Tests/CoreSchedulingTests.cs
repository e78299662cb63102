/*
 * Builds CPU topologies from hand-made thread and L3 lists through CpuTopologyService.Build, then
 * checks the masks and core lists derived from them. Further tests cover the process-binding,
 * critical-name and scheduler-persistence rules the core scheduling page depends on. The binding
 * test acts on a real child process, which it kills at the end. The persistence test points
 * SchedulerService.FilePath at a temporary folder and restores the old path afterwards.
 */
using System.Diagnostics;
using PelsaNex.Client.Services;
using Xunit;
using Thread = PelsaNex.Client.Services.CpuTopologyService.LogicalThread;
using L3 = PelsaNex.Client.Services.CpuTopologyService.L3Cache;

namespace PelsaNex.Tests;

/// <summary>The topology, mask and binding rules the core scheduling page rests on.</summary>
public class CoreSchedulingTests
{
    /// <summary>Intel hybrid: 2 P-cores with two threads each (class 1), then 4 E-cores (class 0).</summary>
    internal static CpuTopology Hybrid() => CpuTopologyService.Build("Intel(R) Core(TM) i5",
        new[] { new Thread(0, 0, 1), new Thread(1, 0, 1), new Thread(2, 1, 1), new Thread(3, 1, 1),
                new Thread(4, 2, 0), new Thread(5, 3, 0), new Thread(6, 4, 0), new Thread(7, 5, 0) },
        new[] { new L3(0xFF, 12 << 20) });

    /// <summary>AMD X3D with two CCDs of 2 cores x 2 threads; CCD1 (logical 4-7) has the larger L3.</summary>
    internal static CpuTopology DualCcdX3D() => CpuTopologyService.Build("AMD Ryzen 9 7950X3D",
        Enumerable.Range(0, 8).Select(i => new Thread(i, i / 2, 0)).ToArray(),
        new[] { new L3(0xF0, 96 << 20), new L3(0x0F, 32 << 20) });

    [Fact]
    public void HybridTopologySplitsPAndECoresByEfficiencyClass()
    {
        // Threads 0-3 are the P-cores' (class 1), which gives PCoreMask 0x0F, and threads 4-7 are
        // the E-cores', which gives 0xF0. PhysicalMask keeps the first thread of each core: 0, 2
        // and 4-7, which is 0x01|0x04|0xF0 = 0xF5 across 6 cores.
        var topo = Hybrid();

        Assert.True(topo.HasHybrid);
        Assert.Equal(0x0FUL, topo.PCoreMask);
        Assert.Equal(0xF0UL, topo.ECoreMask);
        Assert.Equal(0xFFUL, topo.AllCoreMask);
        Assert.Equal(0xF5UL, topo.PhysicalMask);
        Assert.Equal(6, topo.PhysicalCoreCount);
        Assert.Equal(0, topo.CcdCount);
        // Mask 0x5D sets threads 0, 2, 3, 4 and 6. Threads 0, 2 and 3 lie on P-cores 0 and 1;
        // threads 4 and 6 lie on E-cores 2 and 4.
        var (p, e) = CoreMaskMapper.CoresFromMask(topo, 0x5D);
        Assert.Equal(new List<int> { 0, 1 }, p);
        Assert.Equal(new List<int> { 2, 4 }, e);
        // Thread 5 sits on core 3, which has efficiency class 0, so it is not a P-core thread.
        Assert.False(CoreMaskMapper.IsPCoreThread(topo, 5));
    }

    [Fact]
    public void AmdCcdsAreTheL3GroupsAndTheVCacheCcdHasTheLargestCache()
    {
        // The L3 groups are listed with 0xF0 first, yet CcdMasks comes out as {0x0F, 0xF0}.
        // VCacheCcdMask is 0xF0 because that group has 96 MB against 32 MB.
        var topo = DualCcdX3D();

        Assert.True(topo.IsAmdX3D);
        Assert.False(topo.HasHybrid);
        Assert.Equal(2, topo.CcdCount);
        Assert.Equal(new List<ulong> { 0x0F, 0xF0 }, topo.CcdMasks);
        Assert.Equal(0xF0UL, topo.VCacheCcdMask);
        // Without hybrid cores, every thread counts as a P-core thread and the E-core mask is
        // empty.
        Assert.Equal(topo.AllCoreMask, topo.PCoreMask);
        Assert.Equal(0UL, topo.ECoreMask);
    }

    [Fact]
    public async Task BindingALiveProcessSetsItsAffinityOnceAndUnbindingGivesAllCoresBack()
    {
        // The child comes from the "sleep" command, which must be found on the path; finally kills
        // it even if an assertion fails.
        using var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        try
        {
            using var binder = new ProcessBindingService();
            var first = await binder.BindProcessAsync(child, 0x1, ProcessPriorityClass.Normal);
            // Binding again with the same mask reports NoChange, which still counts as a terminal
            // success.
            var again = await binder.BindProcessAsync(child, 0x1, ProcessPriorityClass.Normal);
            child.Refresh();
            // Mask 0x1 leaves the child only logical processor 0, so its affinity reads 1.
            long bound = child.ProcessorAffinity.ToInt64();

            var unbound = await binder.UnbindProcessAsync(child);
            child.Refresh();

            Assert.Equal(ProcessBindingResultKind.Success, first.Kind);
            Assert.Equal(ProcessBindingResultKind.NoChange, again.Kind);
            Assert.True(again.IsTerminalSuccess);
            Assert.Equal(1, bound);
            Assert.Equal(ProcessBindingResultKind.Success, unbound.Kind);
            // Unbinding sets the affinity to CoreSchedulingUtils.FullCoreMask rather than to the
            // value it had before binding.
            Assert.Equal((long)CoreSchedulingUtils.FullCoreMask, child.ProcessorAffinity.ToInt64());

            binder.BeginSession();
            binder.EndSession();
            // Once a session has begun and then ended, a bind reports Cancelled instead of acting.
            Assert.Equal(ProcessBindingResultKind.Cancelled, (await binder.BindProcessAsync(child, 0x1, ProcessPriorityClass.Normal)).Kind);
        }
        finally { child.Kill(); }
    }

    [Fact]
    public void ConsoleHostsAndLauncherHelpersAreLeftToThemselves()
    {
        // Names are compared with ProcessName, which never carries ".exe".
        Assert.True(ProcessSchedulerService.IsCritical("conhost.exe"));
        // A bare name without ".exe" is recognised as critical, as is the name with ".exe" above.
        Assert.True(ProcessSchedulerService.IsCritical("gtalauncher"));
    }

    [Fact]
    public void SchedulerListAndModeSurviveSaveAndLoad()
    {
        // Pointing FilePath at a fresh temporary folder keeps Save and Load away from the
        // scheduler's usual file; the old path is restored in finally.
        var dir = Directory.CreateTempSubdirectory("pelsanex-sched-").FullName;
        var saved = SchedulerService.FilePath;
        SchedulerService.FilePath = Path.Combine(dir, "scheduler.json");
        try
        {
            SchedulerService.ClearAll();
            // The process is added as "cs2", but it is later found under "CS2", so ProcessMasks
            // lookups ignore case. "valorant" is written straight into the dictionary and is still
            // saved.
            SchedulerService.AddProcess("cs2", 0xF0);
            SchedulerService.ProcessMasks["valorant"] = 0x0F;
            SchedulerService.CurrentMode = 3;
            SchedulerService.Save();

            SchedulerService.ProcessMasks.Clear();
            // The list is cleared and the mode changed before Load, so the values checked
            // afterwards can only have come from the file.
            SchedulerService.CurrentMode = 4;
            SchedulerService.Load();

            Assert.Equal(3, SchedulerService.CurrentMode);
            Assert.Equal(0xF0UL, SchedulerService.ProcessMasks["CS2"]);
            Assert.Equal(new[] { "cs2", "valorant" }, SchedulerService.BoundProcessNames.OrderBy(n => n));

            // Load is called again after RemoveProcess and gives back only "valorant", which shows
            // that the removal also reached the file.
            SchedulerService.RemoveProcess("cs2");
            SchedulerService.Load();
            Assert.Equal(new[] { "valorant" }, SchedulerService.BoundProcessNames);
        }
        finally
        {
            SchedulerService.ClearAll();
            SchedulerService.FilePath = saved;
            Directory.Delete(dir, true);
        }
    }
}
