/*
 * Runs one watchdog pass over the watched process names and their core masks, all held in the
 * shared CoreSchedulingService singleton. For each name it looks up the running instances. A name
 * with no running instance is marked lost. Each instance not yet bound is pinned to the mask with
 * its priority settings, and its pid is recorded. Failures are logged once per name. Lost, failed
 * and bound state persist in the service between passes, so later passes skip instances that are
 * already done. When anything changed, the process list and CPU status views are refreshed on the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Views
{
    public partial class CoreSchedulingPage : UserControl
    {
        private enum SchedulerMode
        {
            Manual = 3,
            Auto = 4,
            Ccd = 5
        }

        /// <summary>看门狗定时器：每次触发执行一轮检查与重绑。</summary>
        private void Watchdog_Tick(object? sender, EventArgs e) => ProcessWatchdog_CheckAndApply();

        private async void ProcessWatchdog_CheckAndApply()
        {
            CoreSchedulingService service = CoreSchedulingService.Instance;
            // While any watched name is an anti-cheat game, the tick counter advances on each call
            // and only every fifth call goes on: counts 1 to 4 return early and count 5 runs the
            // pass.
            if (service.ProcessWatchdogMasks.Keys.Any(CoreSchedulingService.IsAntiCheatGame))
            {
                service.IncrementWatchdogTick();
                if (service.WatchdogTickCount % 5 != 0)
                {
                    return;
                }
            }
            bool updated = false;

            // ToList copies the entries first, so changes to the map during the awaits below do
            // not disturb this loop.
            foreach (KeyValuePair<string, ulong> kvp in service.ProcessWatchdogMasks.ToList())
            {
                string processName = kvp.Key;
                ulong mask = kvp.Value;
                try
                {
                    Process[] processes = Process.GetProcessesByName(processName);
                    // The failed mark is cleared so a failure can be logged again after the
                    // program restarts. The lost entry is only logged the first time the name goes
                    // missing.
                    if (processes.Length == 0)
                    {
                        service.RemoveWatchdogFailed(processName);
                        if (!service.ContainsSchedLost(processName))
                        {
                            service.AddSchedLost(processName);
                            AddAutoLog(processName + b.hu.ctn());
                        }
                        service.CleanupDeadPids();
                        updated = true;
                        continue;
                    }

                    Process[] processArray = processes;
                    foreach (Process process in processArray)
                    {
                        // The using block disposes each Process object at the end of its
                        // iteration, including when continue skips it.
                        using (process)
                        {
                            try
                            {
                                // Tracking is per pid, so a new instance of an already bound name
                                // is still bound.
                                if (service.ContainsBoundPid(process.Id))
                                {
                                    continue;
                                }
                                service.TryGetPriorityIndexes(processName, out var priorityIndexes);
                                // All-zero indexes with no stored entry count as unset and get the
                                // defaults (1, 2, 0). A stored all-zero entry is kept as it is.
                                if (priorityIndexes.proc == 0 && priorityIndexes.mem == 0 && priorityIndexes.net == 0 && !service.ContainsPriorityIndexes(processName))
                                {
                                    priorityIndexes = (1, 2, 0);
                                }
                                ProcessPriorityClass priority = CoreSchedulingService.IndexToPriority(priorityIndexes.proc);
                                if (CoreSchedulingService.IsAntiCheatGame(processName))
                                {
                                    priority = ProcessPriorityClass.Normal;
                                }
                                // A net index of 0 becomes 4. With the defaults (1, 2, 0),
                                // memIndex is 2 and gpuIndex is 0.
                                int memIndex = ((priorityIndexes.mem == 0) ? 4 : priorityIndexes.mem);
                                int gpuIndex = ((priorityIndexes.net == 0) ? 0 : priorityIndexes.net);
                                // The shared cancellation token source lets the service cancel an
                                // in-flight bind. The result Kind selects between recording
                                // success and logging failure.
                                ProcessBindingResult result = await service.BindingService.BindProcessAsync(process, mask, priority, service.BindingCts);
                                if (result.Kind == ProcessBindingResultKind.Success)
                                {
                                    // The pid is checked again after the await, so it is added and
                                    // logged only once.
                                    if (!service.ContainsBoundPid(process.Id))
                                    {
                                        service.AddBoundPid(process.Id);
                                        AddWatchdogLog(b.hu.cto() + processName + b.hu.ctp() + process.Id + b.hu.ctq() + MaskToCoreList(mask).Replace(b.hu.azm(), b.hu.bdf()));
                                        // Clearing the lost mark lets a later exit of this program
                                        // be logged again.
                                        service.RemoveSchedLost(processName);
                                        updated = true;
                                        service.SetPrioritySettings(processName, CoreSchedulingService.MemPriorityToString(memIndex), CoreSchedulingService.NetPriorityToString(gpuIndex));
                                    }
                                }
                                else if (result.Kind == ProcessBindingResultKind.Failed && !service.ContainsWatchdogFailed(processName))
                                {
                                    // A failure is logged only once per name until the failed mark
                                    // is cleared when no instance is running.
                                    service.AddWatchdogFailed(processName);
                                    AddWatchdogLog(b.hu.csp() + processName + b.hu.ctr() + result.Message + b.hu.cts());
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception for one instance is treated like a failed bind, and
                                // the other instances are still tried.
                                if (!service.ContainsWatchdogFailed(processName))
                                {
                                    service.AddWatchdogFailed(processName);
                                    AddWatchdogLog(b.hu.csp() + processName + b.hu.ctt() + ex.Message);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            if (updated)
            {
                // Dispatcher.Invoke runs the refresh on the UI thread, whichever thread the pass
                // is on after its awaits. The two updates are guarded separately so that one
                // throwing does not skip the other.
                Dispatcher.Invoke(delegate
                {
                    try
                    {
                        UpdateSchedProcessList();
                    }
                    catch
                    {
                    }
                    try
                    {
                        UpdateCpuStatus();
                    }
                    catch
                    {
                    }
                });
            }
        }
    }
}
