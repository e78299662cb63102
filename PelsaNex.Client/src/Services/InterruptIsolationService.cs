/*
 * Keeps per-category interrupt settings (core mask, priority, MSI mode) for network, graphics, USB
 * and storage devices, writes them to devices through IrqHelper, and tracks what is currently
 * bound. The static constructor loads the saved JSON preset, overlays MSI state read from the
 * registry, adopts existing bindings as the active state, and finally resets every managed device
 * if a marker file shows the last session never disabled cleanly. Enable and EnableDevice record a
 * snapshot of each device before writing, roll every device back if any write fails, and otherwise
 * commit the snapshot, save presets, create the marker and restart devices. Disable and
 * DisableDevice clear the settings, restart devices and drop the matching snapshot entries, and
 * all changes are reported through the Log and StateChanged events.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace PelsaNex.Client.Services;

public static class InterruptIsolationService
{
    private static readonly string PresetPath;
    private static readonly string MarkerFile;

    /// <summary>
    /// The call order matters: presets must load before DetectExistingBindings because that method
    /// decides per category from GetMaskForCategory, and the abnormal-exit check runs last so it
    /// can discard any snapshot just adopted. _appliedMasks is declared further down, but static
    /// field initializers run before this body, so it is already non-null here.
    /// </summary>
    static InterruptIsolationService()
    {
        // The preset file sits beside the executable, while the marker goes to machine-wide data.
        PresetPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppConstants.FileIrqProfile);
        // Marker path under ProgramData (non-roaming, survives user profile changes)
        MarkerFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AppConstants.DataDirName, AppConstants.FileIrqLastTarget);
        LoadPresets();
        SyncMsiFromRegistry();
        DetectExistingBindings();
        CheckAbnormalExitAndRestore();
    }

    /// <summary>
    /// Configured affinity masks, bit n meaning CPU core n; zero means the category is not bound.
    /// These are the user's choices and may differ from what was actually applied, which
    /// _appliedMasks records.
    /// </summary>
    public static ulong NicMask { get; set; }
    public static ulong GpuMask { get; set; }
    public static ulong UsbMask { get; set; }
    public static ulong StorageMask { get; set; }

    // Per-category priority
    public static int? NicPriority { get; set; }
    /// <summary>
    /// Null means leave the device's priority untouched when binding.
    /// </summary>
    public static int? GpuPriority { get; set; }
    public static int? UsbPriority { get; set; }
    public static int? StoragePriority { get; set; }

    // Per-category MSI mode
    public static bool? NicMsi { get; set; }
    /// <summary>
    /// Null means leave the device's MSI setting untouched; SyncMsiFromRegistry may overwrite these
    /// at startup.
    /// </summary>
    public static bool? GpuMsi { get; set; }
    public static bool? UsbMsi { get; set; }
    public static bool? StorageMsi { get; set; }

    /// <summary>
    /// Both events are raised with a null sender because the class is static.
    /// </summary>
    public static event EventHandler? StateChanged;
    public static event EventHandler<string>? Log;

    /// <summary>
    /// Copies _snapshot to a local first so the null check and the Count read see the same list
    /// even if another call replaces the field in between.
    /// </summary>
    public static bool IsActive
    {
        get { var snap = _snapshot; return snap != null && snap.Count > 0; }
    }

    /// <summary>
    /// Walks all 64 bits from low to high, so the list is always ascending. Example: mask 10
    /// (binary 1010) gives cores 1 and 3; a zero mask gives an empty string.
    /// </summary>
    public static string MaskToCoreList(ulong mask)
    {
        var cores = new List<int>();
        for (int i = 0; i < 64; i++)
            if ((mask & (1UL << i)) != 0) cores.Add(i);
        return string.Join(AppConstants.UiCommaSep, cores);
    }

    public static void OnLog(string msg)
    {
        Log?.Invoke(null, msg);
    }

    /// <summary>Check on startup: if marker file exists, previous session ended
    /// abnormally. Reset ALL managed devices back to default (clear affinity/priority/MSI)
    /// so the user's machine is never left in a hijacked state silently.</summary>
    public static void CheckAbnormalExitAndRestore()
    {
        try
        {
            if (!File.Exists(MarkerFile)) return;

            OnLog(AppConstants.LogAbnormalExitDetected);

            // Build list of all known instance IDs by re-enumerating
            var allInstances = new List<(string Id, string Name)>();
            foreach (var d in IrqHelper.ListPciDevices())
                if (d.Category is AppConstants.CatNic or AppConstants.CatGpu or AppConstants.CatUsb or AppConstants.CatStorage)
                    allInstances.Add((d.InstanceId, d.Name));
            foreach (var (id, name) in IrqHelper.ListUsbControllers())
                allInstances.Add((id, name));
            foreach (var (id, name) in IrqHelper.ListStorageControllers())
                allInstances.Add((id, name));

            int restored = 0;
            // Each device gets its own try so one failure is logged and the rest are still reset;
            // restored counts only devices where all three clears succeeded.
            foreach (var (id, name) in allInstances)
            {
                try
                {
                    IrqHelper.ClearIrqAffinity(id);
                    IrqHelper.ClearDevicePriority(id);
                    IrqHelper.ClearMsiMode(id);
                    restored++;
                    OnLog(AppConstants.LogResetPrefix + name + AppConstants.LogResetSuffix);
                }
                catch (Exception ex)
                {
                    OnLog(AppConstants.LogResetPrefix + name + " 失败: " + ex.Message);
                }
            }

            // With the devices reset, nothing is bound any more, so the in-memory state is emptied
            // to make IsActive false.
            _snapshot = null;
            _appliedMasks.Clear();

            // Deleting the marker makes the reset run at most once per unclean exit.
            try { File.Delete(MarkerFile); } catch { }

            OnLog(string.Format(AppConstants.LogResetDone, restored));
            StateChanged?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            OnLog(AppConstants.LogResetErrorPrefix + ex.Message);
            // Always try to delete marker to avoid infinite retry on next launch
            try { if (File.Exists(MarkerFile)) File.Delete(MarkerFile); } catch { }
        }
    }

    /// <summary>
    /// Written after a successful Enable or EnableDevice and removed by Disable; its presence at
    /// the next launch is what triggers the reset. Only existence is checked, the timestamp content
    /// is never read back. Failures are swallowed, so a bind can succeed without a marker.
    /// </summary>
    private static void CreateMarker()
    {
        try
        {
            var dir = Path.GetDirectoryName(MarkerFile);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(MarkerFile, DateTime.Now.ToString(AppConstants.DateFmtTimestamp));
        }
        catch { }
    }

    private static void DeleteMarker()
    {
        try { if (File.Exists(MarkerFile)) File.Delete(MarkerFile); }
        catch { }
    }

    // ==================== Per-category mask & priority ====================

    public static ulong GetMaskForCategory(string category) => category switch
    {
        AppConstants.CatNic => NicMask,
        AppConstants.CatGpu => GpuMask,
        AppConstants.CatUsb => UsbMask,
        AppConstants.CatStorage => StorageMask,
        _ => 0UL
    };

    /// <summary>
    /// Unknown categories are silently ignored; the same holds for the priority and MSI setters
    /// below.
    /// </summary>
    public static void SetMaskForCategory(string category, ulong mask)
    {
        switch (category)
        {
            case AppConstants.CatNic: NicMask = mask; break;
            case AppConstants.CatGpu: GpuMask = mask; break;
            case AppConstants.CatUsb: UsbMask = mask; break;
            case AppConstants.CatStorage: StorageMask = mask; break;
        }
    }

    public static int? GetPriorityForCategory(string category) => category switch
    {
        AppConstants.CatNic => NicPriority,
        AppConstants.CatGpu => GpuPriority,
        AppConstants.CatUsb => UsbPriority,
        AppConstants.CatStorage => StoragePriority,
        _ => null
    };

    public static void SetPriorityForCategory(string category, int? priority)
    {
        switch (category)
        {
            case AppConstants.CatNic: NicPriority = priority; break;
            case AppConstants.CatGpu: GpuPriority = priority; break;
            case AppConstants.CatUsb: UsbPriority = priority; break;
            case AppConstants.CatStorage: StoragePriority = priority; break;
        }
    }

    public static bool? GetMsiForCategory(string category) => category switch
    {
        AppConstants.CatNic => NicMsi,
        AppConstants.CatGpu => GpuMsi,
        AppConstants.CatUsb => UsbMsi,
        AppConstants.CatStorage => StorageMsi,
        _ => null
    };

    public static void SetMsiForCategory(string category, bool? msi)
    {
        switch (category)
        {
            case AppConstants.CatNic: NicMsi = msi; break;
            case AppConstants.CatGpu: GpuMsi = msi; break;
            case AppConstants.CatUsb: UsbMsi = msi; break;
            case AppConstants.CatStorage: StorageMsi = msi; break;
        }
    }

    // ==================== Preset save/load ====================

    public static void SavePresets()
    {
        try
        {
            var data = new
            {
                NicMask,
                GpuMask,
                UsbMask,
                StorageMask,
                NicPriority,
                GpuPriority,
                UsbPriority,
                StoragePriority,
                NicMsi,
                GpuMsi,
                UsbMsi,
                StorageMsi
            };
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(PresetPath, json);
        }
        catch { }
    }

    /// <summary>
    /// A missing file leaves the current values. Fields are assigned in order, so if a later value
    /// throws (for example a number out of range) the earlier ones keep their loaded values and the
    /// rest keep their previous values.
    /// </summary>
    public static void LoadPresets()
    {
        try
        {
            if (!File.Exists(PresetPath)) return;
            var json = File.ReadAllText(PresetPath);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            NicMask = GetUlong(root, AppConstants.JsonKeyNicMask);
            GpuMask = GetUlong(root, AppConstants.JsonKeyGpuMask);
            UsbMask = GetUlong(root, AppConstants.JsonKeyUsbMask);
            StorageMask = GetUlong(root, AppConstants.JsonKeyStorageMask);
            NicPriority = GetInt(root, AppConstants.JsonKeyNicPriority);
            GpuPriority = GetInt(root, AppConstants.JsonKeyGpuPriority);
            UsbPriority = GetInt(root, AppConstants.JsonKeyUsbPriority);
            StoragePriority = GetInt(root, AppConstants.JsonKeyStoragePriority);
            NicMsi = GetBool(root, AppConstants.JsonKeyNicMsi);
            GpuMsi = GetBool(root, AppConstants.JsonKeyGpuMsi);
            UsbMsi = GetBool(root, AppConstants.JsonKeyUsbMsi);
            StorageMsi = GetBool(root, AppConstants.JsonKeyStorageMsi);
        }
        catch { }
    }

    /// <summary>
    /// A missing key or non-number gives 0 (unbound); GetUInt64 throws on negative or fractional
    /// numbers, which aborts LoadPresets.
    /// </summary>
    private static ulong GetUlong(JsonElement root, string name)
    {
        if (root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number)
            return v.GetUInt64();
        return 0;
    }

    /// <summary>
    /// A missing key gives null, meaning "do not set priority"; GetInt32 throws on values outside
    /// the int range.
    /// </summary>
    private static int? GetInt(JsonElement root, string name)
    {
        if (root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number)
            return v.GetInt32();
        return null;
    }

    /// <summary>
    /// Only JSON true or false count; null, strings and numbers all become null.
    /// </summary>
    private static bool? GetBool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        return null;
    }

    /// <summary>
    /// Reads MSI state only from the first device found in each category and overwrites the preset
    /// value only when the registry gives an answer, so a preset value survives when the lookup
    /// returns null.
    /// </summary>
    private static void SyncMsiFromRegistry()
    {
        try
        {
            var devices = IrqHelper.ListPciDevices();
            var nic = devices.FirstOrDefault(d => d.Category == AppConstants.CatNic);
            if (nic != null) { var m = IrqHelper.GetMsiSupported(nic.InstanceId); if (m.HasValue) NicMsi = m; }
            var gpu = devices.FirstOrDefault(d => d.Category == AppConstants.CatGpu);
            if (gpu != null) { var m = IrqHelper.GetMsiSupported(gpu.InstanceId); if (m.HasValue) GpuMsi = m; }
            // On an empty list FirstOrDefault yields a default tuple whose Item1 is null, which
            // the IsNullOrEmpty check skips.
            var usb = IrqHelper.ListUsbControllers().FirstOrDefault();
            if (!string.IsNullOrEmpty(usb.Item1)) { var m = IrqHelper.GetMsiSupported(usb.Item1); if (m.HasValue) UsbMsi = m; }
            var stor = IrqHelper.ListStorageControllers().FirstOrDefault();
            if (!string.IsNullOrEmpty(stor.Item1)) { var m = IrqHelper.GetMsiSupported(stor.Item1); if (m.HasValue) StorageMsi = m; }
        }
        catch { }
    }

    /// <summary>
    /// Unlike SyncMsiFromRegistry, masks and priorities are overwritten with whatever the helper
    /// returns for the first device of each category, while MSI is again kept when the lookup gives
    /// null. Any exception stops the remaining categories and is only logged.
    /// </summary>
    public static void SyncAllFromRegistry()
    {
        try
        {
            var devices = IrqHelper.ListPciDevices();
            var nic = devices.FirstOrDefault(d => d.Category == AppConstants.CatNic);
            if (nic != null) { NicMask = IrqHelper.GetIrqAffinityMask(nic.InstanceId); NicPriority = IrqHelper.GetDevicePriority(nic.InstanceId); var m = IrqHelper.GetMsiSupported(nic.InstanceId); if (m.HasValue) NicMsi = m; }
            var gpu = devices.FirstOrDefault(d => d.Category == AppConstants.CatGpu);
            if (gpu != null) { GpuMask = IrqHelper.GetIrqAffinityMask(gpu.InstanceId); GpuPriority = IrqHelper.GetDevicePriority(gpu.InstanceId); var m = IrqHelper.GetMsiSupported(gpu.InstanceId); if (m.HasValue) GpuMsi = m; }
            { var usb = IrqHelper.ListUsbControllers().FirstOrDefault(); if (!string.IsNullOrEmpty(usb.Item1)) { UsbMask = IrqHelper.GetIrqAffinityMask(usb.Item1); UsbPriority = IrqHelper.GetDevicePriority(usb.Item1); var m = IrqHelper.GetMsiSupported(usb.Item1); if (m.HasValue) UsbMsi = m; } }
            { var st = IrqHelper.ListStorageControllers().FirstOrDefault(); if (!string.IsNullOrEmpty(st.Item1)) { StorageMask = IrqHelper.GetIrqAffinityMask(st.Item1); StoragePriority = IrqHelper.GetDevicePriority(st.Item1); var m = IrqHelper.GetMsiSupported(st.Item1); if (m.HasValue) StorageMsi = m; } }

            OnLog(AppConstants.LogSyncRegistryOk);
        }
        catch (Exception ex) { OnLog(AppConstants.LogSyncRegistryError + ex.Message); }
    }

    // ==================== External binding detection ====================

    public static void DetectExistingBindings()
    {
        try
        {
            var detected = new List<IrqSnapshot>();
            var detectedMasks = new Dictionary<string, ulong>();
            var toClear = new List<(string Id, string Name, string Category)>();
            var hasDetection = false;

            var candidates = new List<(string Id, string Category, string Name)>();
            foreach (var d in IrqHelper.ListPciDevices())
                if (d.Category is AppConstants.CatNic or AppConstants.CatGpu or AppConstants.CatUsb or AppConstants.CatStorage)
                    candidates.Add((d.InstanceId, d.Category, d.Name));

            foreach (var (id, category, name) in candidates)
            {
                var existingMask = IrqHelper.GetIrqAffinityMask(id);
                // Zero means the device has no affinity set and is skipped.
                if (existingMask == 0) continue;
                var catMask = GetMaskForCategory(category);
                // A device bound outside this app, in a category the user has not configured, goes
                // to toClear; it is only logged here and no registry change is made.
                if (catMask == 0)
                {
                    toClear.Add((id, name, category));
                    continue;
                }

                // The snapshot stores the existing values as the originals and marks HadOverride
                // true because a nonzero mask was found.
                detected.Add(new IrqSnapshot
                {
                    InstanceId = id,
                    Category = category,
                    HadOverride = true,
                    OriginalMask = existingMask,
                    OriginalPriority = IrqHelper.GetDevicePriority(id),
                    OriginalMsi = IrqHelper.GetMsiSupported(id)
                });
                // When several devices share a category, the last one read wins, so the stored
                // mask reflects the final device enumerated.
                detectedMasks[category] = existingMask;
                hasDetection = true;
            }

            foreach (var (_, name, _) in toClear)
            {
                OnLog(AppConstants.LogRegPrefix + name + AppConstants.LogExternalResetSuffix);
            }

            // Existing state is replaced only when something was detected; otherwise _snapshot and
            // _appliedMasks are left as they were.
            if (hasDetection && detected.Count > 0)
            {
                _snapshot = detected;
                _appliedMasks.Clear();
                foreach (var kv in detectedMasks)
                    _appliedMasks[kv.Key] = kv.Value;
            }
        }
        catch (Exception ex)
        {
            OnLog(AppConstants.LogDetectErrorPrefix + ex.Message);
        }
    }

    // ==================== Conflict detection ====================

    public static List<int> FindConflictCores()
    {
        ulong processMask = 0;
        foreach (var kv in SchedulerService.ProcessMasks)
            processMask |= kv.Value;

        var irqMask = NicMask | GpuMask | UsbMask | StorageMask;
        var conflict = processMask & irqMask;

        var cores = new List<int>();
        for (int i = 0; i < 64; i++)
            if ((conflict & (1UL << i)) != 0)
                cores.Add(i);
        return cores;
    }

    // ==================== Status ====================

    public static ulong GetAppliedMask(string category)
    {
        return _appliedMasks.TryGetValue(category, out var mask) ? mask : 0;
    }

    /// <summary>
    /// Categories are listed in the dictionary's enumeration order; unknown keys are shown by their
    /// raw key.
    /// </summary>
    public static string GetStatusText()
    {
        if (!IsActive) return AppConstants.StatusNone;
        var parts = new List<string>();
        foreach (var kv in _appliedMasks)
        {
            var label = kv.Key switch
            {
                AppConstants.CatNic => AppConstants.LabelNic,
                AppConstants.CatGpu => AppConstants.LabelGpu,
                AppConstants.CatUsb => AppConstants.LabelUsb,
                AppConstants.CatStorage => AppConstants.LabelStorage,
                _ => kv.Key
            };
            parts.Add(label + AppConstants.LabelCoreSuffix + MaskToCoreList(kv.Value));
        }
        return AppConstants.LabelRunningPrefix + string.Join(AppConstants.UiCommaSep + AppConstants.UiSpaceSep, parts);
    }

    // category → mask of cores actually applied (set by Enable, EnableDevice and
    // DetectExistingBindings; only includes categories that were successfully bound)
    private static readonly Dictionary<string, ulong> _appliedMasks = new();

    /// <summary>
    /// Example: NIC applied on 0x3 and GPU on 0xC gives 0xF, cores 0 to 3.
    /// </summary>
    public static ulong IrqCoreMask
    {
        get
        {
            // Union of all applied category masks
            ulong m = 0;
            foreach (var v in _appliedMasks.Values) m |= v;
            return m;
        }
    }

    // ==================== Enable ====================

    public static bool Enable(out string? error)
    {
        error = null;
        try
        {
            if (NicMask == 0 && GpuMask == 0 && UsbMask == 0 && StorageMask == 0)
            {
                error = AppConstants.ErrIrqNoMasks;
                return false;
            }

            var targets = new List<(string Id, string Category, string Name)>();
            // USB is left out of this filter; USB targets come from ListUsbControllers below
            // instead. Storage here comes from the PCI list, unlike EnableDevice.
            foreach (var d in IrqHelper.ListPciDevices())
                if (d.Category is AppConstants.CatNic or AppConstants.CatGpu or AppConstants.CatStorage)
                    if (GetMaskForCategory(d.Category) != 0)
                        targets.Add((d.InstanceId, d.Category, d.Name));

            if (UsbMask != 0)
            {
                var usbDevs = IrqHelper.ListUsbControllers();
                // With a USB mask configured but no USB controller found, the whole call fails
                // even if other categories could bind.
                if (usbDevs.Count == 0)
                {
                    error = AppConstants.ErrIrqNoUsb;
                    return false;
                }
                OnLog(string.Format(AppConstants.LogUsbFoundFmt, usbDevs.Count));
                foreach (var (id, name) in usbDevs)
                {
                    targets.Add((id, AppConstants.CatUsb, name));
                    OnLog(string.Format(AppConstants.LogUsbTargetFmt, name, id));
                }
            }

            if (targets.Count == 0)
            {
                error = AppConstants.ErrIrqNoneAvailable;
                return false;
            }

            // Bind each device to its own category mask and its own priority.
            var snapshots = new List<IrqSnapshot>();
            var appliedSnapshots = new List<(string Id, string Category, string Name)>();
            var failedRestarts = new List<string>();
            var appliedMasks = new Dictionary<string, ulong>();

            foreach (var (id, category, name) in targets)
            {
                var catMask = GetMaskForCategory(category);
                // Defensive; targets were already filtered on nonzero masks.
                if (catMask == 0) continue;  // 该类别不绑定

                // Originals are captured before any write so a rollback can put them back.
                var snap = new IrqSnapshot
                {
                    InstanceId = id,
                    Category = category,
                    HadOverride = IrqHelper.HasAffinityOverride(id),
                    OriginalMask = IrqHelper.GetIrqAffinityMask(id),
                    OriginalPriority = IrqHelper.GetDevicePriority(id),
                    OriginalMsi = IrqHelper.GetMsiSupported(id)
                };
                snapshots.Add(snap);

                // When the affinity write fails, priority and MSI are not touched for that device
                // and it is only queued in failedRestarts.
                if (!IrqHelper.SetIrqAffinity(id, catMask, out var err))
                {
                    failedRestarts.Add(name + AppConstants.LogSetFailSep + err + AppConstants.LogFailPreRestart);
                    OnLog(AppConstants.LogRegPrefix + name + AppConstants.LogRegFailed + err);
                    continue;
                }

                // 按类别设置优先级
                var priority = GetPriorityForCategory(category);
                // Priority and MSI write results are ignored; only an affinity failure counts as a
                // failure.
                if (priority.HasValue)
                    IrqHelper.SetDevicePriority(id, priority.Value, out _);

                // 按类别设置 MSI
                var msi = GetMsiForCategory(category);
                if (msi.HasValue)
                    IrqHelper.SetMsiMode(id, msi.Value, out _);

                appliedSnapshots.Add((id, category, name));
                appliedMasks[category] = catMask;
                OnLog(AppConstants.LogRegPrefix + name + AppConstants.LogRegSetFmt + MaskToCoreList(catMask));
            }

            // No device bound at all: nothing was changed on any device, so there is nothing to
            // roll back.
            if (appliedSnapshots.Count == 0)
            {
                error = failedRestarts.Count > 0
                    ? AppConstants.LogApplyFailAll + string.Join(AppConstants.LogFailListSep, failedRestarts) + AppConstants.LogApplyFailSuffix
                    : AppConstants.ErrIrqNoneAvailable;
                return false;
            }

            // Partial failure is treated as total: every snapshotted device, including those
            // written successfully, gets its originals back and is restarted. Example: two NICs
            // and one GPU where the GPU write fails, so both NICs are rolled back too and false is
            // returned.
            if (failedRestarts.Count > 0)
            {
                foreach (var snap in snapshots)
                {
                    // A recorded mask is re-applied only if the device had an override; otherwise
                    // affinity is cleared. A zero priority and a null MSI likewise mean the value
                    // is cleared.
                    if (snap.HadOverride && snap.OriginalMask != 0)
                        IrqHelper.SetIrqAffinity(snap.InstanceId, snap.OriginalMask, out _);
                    else
                        IrqHelper.ClearIrqAffinity(snap.InstanceId);

                    if (snap.OriginalPriority != 0)
                        IrqHelper.SetDevicePriority(snap.InstanceId, snap.OriginalPriority, out _);
                    else
                        IrqHelper.ClearDevicePriority(snap.InstanceId);

                    if (snap.OriginalMsi.HasValue)
                        IrqHelper.SetMsiMode(snap.InstanceId, snap.OriginalMsi.Value, out _);
                    else
                        IrqHelper.ClearMsiMode(snap.InstanceId);

                    IrqHelper.RestartDevice(snap.InstanceId, out _);
                }
                error = $"{failedRestarts.Count}{AppConstants.LogApplyFailNRestart}{string.Join(AppConstants.LogFailListSep, failedRestarts)}{AppConstants.LogApplyFailNRestartSuffix}";
                return false;
            }

            // Committed only after every target succeeded; masks for categories with no target
            // device stay out of _appliedMasks.
            _snapshot = snapshots;
            _appliedMasks.Clear();
            foreach (var kv in appliedMasks) _appliedMasks[kv.Key] = kv.Value;

            // The preset is saved and the marker created before the restarts, so a crash during
            // restart still triggers the reset on the next launch.
            SavePresets();
            CreateMarker();

            foreach (var (id, category, name) in appliedSnapshots)
            {
                // A failed restart is only logged; the binding stays active.
                if (IrqHelper.RestartDevice(id, out var restartErr))
                    OnLog(AppConstants.LogRestartIdPrefix + name + AppConstants.LogRestartIdOkSuffix);
                else
                    OnLog(AppConstants.LogRestartIdPrefix + name + AppConstants.LogRestartId + restartErr + AppConstants.LogRestartIdManualSuffix);
            }

            var summary = new List<string>();
            // Summary order is fixed (NIC, GPU, USB, storage), unlike GetStatusText.
            if (_appliedMasks.ContainsKey(AppConstants.CatNic)) summary.Add(AppConstants.LabelNic + AppConstants.LabelCoreSuffix + MaskToCoreList(_appliedMasks[AppConstants.CatNic]));
            if (_appliedMasks.ContainsKey(AppConstants.CatGpu)) summary.Add(AppConstants.LabelGpu + AppConstants.LabelCoreSuffix + MaskToCoreList(_appliedMasks[AppConstants.CatGpu]));
            if (_appliedMasks.ContainsKey(AppConstants.CatUsb)) summary.Add(AppConstants.LabelUsb + AppConstants.LabelCoreSuffix + MaskToCoreList(_appliedMasks[AppConstants.CatUsb]));
            if (_appliedMasks.ContainsKey(AppConstants.CatStorage)) summary.Add(AppConstants.LabelStorage + AppConstants.LabelCoreSuffix + MaskToCoreList(_appliedMasks[AppConstants.CatStorage]));
            OnLog(AppConstants.LogIrqBindingPrefix + string.Join(AppConstants.UiCommaSep + AppConstants.UiSpaceSep, summary));

            StateChanged?.Invoke(null, EventArgs.Empty);
            // The report is started without awaiting, and its outcome is ignored.
            _ = ApiService.Instance.ReportStatsAsync(AppConstants.StatEnableInterrupt);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // ==================== Disable ====================

    public static void Disable(bool restartDevices = true, bool clearRegistry = true)
    {
        try
        {
            if (_snapshot != null && clearRegistry)
            {
                // All devices are cleared first, then restarted one by one.
                foreach (var snap in _snapshot)
                    RestoreSnapshot(snap);

                if (restartDevices)
                {
                    foreach (var snap in _snapshot)
                    {
                        if (IrqHelper.RestartDevice(snap.InstanceId, out _))
                        {
                            var label = snap.Category switch
                            {
                                AppConstants.CatNic => AppConstants.LabelNic,
                                AppConstants.CatGpu => AppConstants.LabelGpu,
                                AppConstants.CatUsb => AppConstants.LabelUsb,
                                AppConstants.CatStorage => AppConstants.LabelStorage,
                                _ => AppConstants.LabelDevice
                            };
                            OnLog(AppConstants.LogRestartIdPrefix + label + AppConstants.LogRestartRestoredSuffix);
                        }
                        // Pauses half a second after each restart attempt, blocking the calling
                        // thread for the whole loop.
                        Thread.Sleep(500);
                    }
                }

                _snapshot = null;
                _appliedMasks.Clear();
                OnLog(AppConstants.LogIrqDisabled);
                _ = ApiService.Instance.ReportStatsAsync(AppConstants.StatDisableInterrupt);
            }
            else
            {
                OnLog(AppConstants.LogIrqDisableRuntime);
            }

            DeleteMarker();
            StateChanged?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            OnLog(AppConstants.LogIrqDisableExceptionPrefix + ex.Message);
        }
    }

    // ==================== Per-category enable/disable ====================

    public static bool EnableDevice(string category, out string? error)
    {
        error = null;
        try
        {
            var catMask = GetMaskForCategory(category);
            if (catMask == 0)
            {
                error = AppConstants.ErrIrqCategoryNoMask;
                return false;
            }

            var targets = new List<(string Id, string Name)>();
            // USB and storage use the dedicated controller enumerations; other categories come
            // from the PCI list.
            if (category == AppConstants.CatUsb)
            {
                var usbDevs = IrqHelper.ListUsbControllers();
                if (usbDevs.Count == 0)
                {
                    error = AppConstants.ErrIrqCategoryNoUsb;
                    return false;
                }
                OnLog(string.Format(AppConstants.LogUsbFoundFmt, usbDevs.Count));
                foreach (var (id, name) in usbDevs)
                {
                    targets.Add((id, name));
                    OnLog(string.Format(AppConstants.LogUsbTargetFmt, name, id));
                }
            }
            else if (category == AppConstants.CatStorage)
            {
                var storageDevs = IrqHelper.ListStorageControllers();
                if (storageDevs.Count == 0)
                {
                    error = AppConstants.ErrIrqCategoryNoStorage;
                    return false;
                }
                OnLog(string.Format(AppConstants.LogStorageFoundFmt, storageDevs.Count));
                foreach (var (id, name) in storageDevs)
                {
                    targets.Add((id, name));
                    OnLog(string.Format(AppConstants.LogUsbTargetFmt, name, id));
                }
            }
            else
            {
                foreach (var d in IrqHelper.ListPciDevices())
                    if (d.Category == category)
                        targets.Add((d.InstanceId, d.Name));

                if (targets.Count == 0)
                {
                    error = AppConstants.ErrIrqCategoryNoDevice;
                    return false;
                }
            }

            var snapshots = new List<IrqSnapshot>();
            var appliedSnapshots = new List<(string Id, string Category, string Name)>();
            var failedRestarts = new List<string>();

            foreach (var (id, name) in targets)
            {
                var snap = new IrqSnapshot
                {
                    InstanceId = id,
                    Category = category,
                    HadOverride = IrqHelper.HasAffinityOverride(id),
                    OriginalMask = IrqHelper.GetIrqAffinityMask(id),
                    OriginalPriority = IrqHelper.GetDevicePriority(id),
                    OriginalMsi = IrqHelper.GetMsiSupported(id)
                };
                snapshots.Add(snap);

                if (!IrqHelper.SetIrqAffinity(id, catMask, out var err))
                {
                    failedRestarts.Add(name + AppConstants.LogSetFailSep + err + AppConstants.LogFailPreRestart);
                    OnLog(AppConstants.LogRegPrefix + name + AppConstants.LogRegFailed + err);
                    continue;
                }

                // 按类别设置优先级
                var priority = GetPriorityForCategory(category);
                if (priority.HasValue)
                    IrqHelper.SetDevicePriority(id, priority.Value, out _);

                // 按类别设置 MSI
                var msi = GetMsiForCategory(category);
                if (msi.HasValue)
                    IrqHelper.SetMsiMode(id, msi.Value, out _);

                appliedSnapshots.Add((id, category, name));
                OnLog(AppConstants.LogRegPrefix + name + AppConstants.LogRegSetFmt + MaskToCoreList(catMask));
            }

            if (appliedSnapshots.Count == 0)
            {
                error = failedRestarts.Count > 0
                    ? AppConstants.LogApplyCategoryFailAll + string.Join(AppConstants.LogFailListSep, failedRestarts) + AppConstants.LogApplyFailSuffix
                    : AppConstants.ErrIrqCategoryNoDevice;
                return false;
            }

            // Rollback here clears the settings through RestoreSnapshot instead of re-applying the
            // recorded originals as Enable does.
            if (failedRestarts.Count > 0)
            {
                foreach (var snap in snapshots)
                {
                    RestoreSnapshot(snap);
                    IrqHelper.RestartDevice(snap.InstanceId, out _);
                }
                error = failedRestarts.Count + AppConstants.LogApplyCategoryFailNRestart;
                return false;
            }

            // Replaces earlier entries for this category so repeated calls never duplicate
            // snapshots; other categories' entries are kept.
            _snapshot ??= new List<IrqSnapshot>();
            _snapshot.RemoveAll(s => s.Category == category);
            _snapshot.AddRange(snapshots);
            _appliedMasks[category] = catMask;

            SavePresets();
            CreateMarker();

            foreach (var (id, _, name) in appliedSnapshots)
            {
                if (IrqHelper.RestartDevice(id, out var restartErr))
                    OnLog(AppConstants.LogRestartIdPrefix + name + AppConstants.LogRestartIdOkSuffix);
                else
                    OnLog(AppConstants.LogRestartIdPrefix + name + AppConstants.LogRestartId + restartErr + AppConstants.LogRestartIdManualSuffix);
            }

            var label = category switch
            {
                AppConstants.CatNic => AppConstants.LabelNic,
                AppConstants.CatGpu => AppConstants.LabelGpu,
                AppConstants.CatUsb => AppConstants.LabelUsb,
                AppConstants.CatStorage => AppConstants.LabelStorage,
                _ => category
            };
            OnLog(label + AppConstants.LogCategoryBoundSuffix + MaskToCoreList(catMask));

            StateChanged?.Invoke(null, EventArgs.Empty);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Does nothing when the category has no snapshot entries. Clears settings on every device of
    /// the category, restarts them with a half-second pause each, then forgets them.
    /// </summary>
    public static void DisableDevice(string category)
    {
        try
        {
            if (_snapshot == null) return;

            var snaps = _snapshot.Where(s => s.Category == category).ToList();
            if (snaps.Count == 0) return;

            foreach (var snap in snaps)
                RestoreSnapshot(snap);

            foreach (var snap in snaps)
            {
                if (IrqHelper.RestartDevice(snap.InstanceId, out _))
                {
                    var deviceLabel = snap.Category switch
                    {
                        AppConstants.CatNic => AppConstants.LabelNic,
                        AppConstants.CatGpu => AppConstants.LabelGpu,
                        AppConstants.CatUsb => AppConstants.LabelUsb,
                        AppConstants.CatStorage => AppConstants.LabelStorage,
                        _ => AppConstants.LabelDevice
                    };
                    OnLog(AppConstants.LogRestartIdPrefix + deviceLabel + AppConstants.LogRestartRestoredSuffix);
                }
                Thread.Sleep(500);
            }

            _snapshot.RemoveAll(s => s.Category == category);
            _appliedMasks.Remove(category);
            // Resetting to null when empty keeps IsActive false once the last category is unbound.
            if (_snapshot.Count == 0)
                _snapshot = null;

            var label = category switch
            {
                AppConstants.CatNic => AppConstants.LabelNic,
                AppConstants.CatGpu => AppConstants.LabelGpu,
                AppConstants.CatUsb => AppConstants.LabelUsb,
                AppConstants.CatStorage => AppConstants.LabelStorage,
                _ => category
            };
            OnLog(label + AppConstants.LogCategoryUnbound);
            StateChanged?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            OnLog(AppConstants.LogCategoryDisableErrorPrefix + ex.Message);
        }
    }

    // ==================== Snapshot & restore ====================

    private static List<IrqSnapshot>? _snapshot;

    /// <summary>
    /// Clears affinity, priority and MSI on the device; the recorded Original values are not used
    /// here.
    /// </summary>
    private static void RestoreSnapshot(IrqSnapshot snap)
    {
        IrqHelper.ClearIrqAffinity(snap.InstanceId);
        IrqHelper.ClearDevicePriority(snap.InstanceId);
        IrqHelper.ClearMsiMode(snap.InstanceId);
    }

    /// <summary>
    /// Per-device record of the settings before binding. OriginalPriority 0 and OriginalMsi null
    /// are read as "no value set" during rollback.
    /// </summary>
    private sealed class IrqSnapshot
    {
        public string InstanceId = AppConstants.Empty;
        public string Category = AppConstants.Empty;
        public bool HadOverride;
        public ulong OriginalMask;
        public int OriginalPriority;
        public bool? OriginalMsi;
    }
}
