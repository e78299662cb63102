/*
 * Lets the user pick, for each of four device classes (network, graphics, USB, storage), a set of
 * logical CPU threads, an interrupt priority and an MSI flag. These settings live in the static
 * InterruptIsolationService as a bit mask and two nullable values, and every change saves presets.
 * On load the page syncs the service from the registry, fills the controls without firing their
 * handlers, builds one card per thread from the CPU topology, then selects the network class.
 * Apply warns when the mask overlaps game or scheduler cores before enabling. Reset clears the
 * class and disables it on a background thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Input;
using PelsaNex.Client.Resources;
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Views;

public partial class InterruptIsolationPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Static brushes shared by UpdateOneDevice and SetCardHighlight: green fills the dot of an
    /// applied class, gray marks unset or pending text and idle dots, and purple colours applied
    /// core text and the selected card's arrow.
    /// </summary>
    private static readonly Brush GreenBrush = new SolidColorBrush(Color.FromRgb(0x34, 0xd3, 0x99));
    private static readonly Brush GrayBrush = new SolidColorBrush(Color.FromRgb(0x52, 0x52, 0x68));
    private static readonly Brush PurpleBrush = new SolidColorBrush(Color.FromRgb(0x8b, 0x5c, 0xf6));
    private static readonly Brush AmberBrush = new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b));
    private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(0xed, 0xed, 0xf4));
    private static readonly Brush Text2Brush = new SolidColorBrush(Color.FromRgb(0x8a, 0x8a, 0xa0));

    /// <summary>
    /// Thread cards for P-cores and E-cores are kept in separate lists. RefreshCoreButtons finds a
    /// card by its bit Tag, and membership in _eCoreBtns is what decides the E accent.
    /// </summary>
    private readonly List<Border> _pCoreBtns = new();
    private readonly List<Border> _eCoreBtns = new();
    /// <summary>
    /// Hidden CheckBoxes, one per logical thread, each tagged with its CPU bit index.
    /// CoreBtn_CheckedChanged builds the mask from these alone, so BuildCoreButtons must fill them
    /// before any refresh.
    /// </summary>
    private readonly List<CheckBox> _coreBoxes = new();
    /// <summary>
    /// The class that the detail pane, core selector, Apply and Reset act on. SelectDevice sets it
    /// before refreshing anything, because those methods read this field rather than an argument.
    /// </summary>
    private string _selectedCategory = Strings.CategoryNic();

    public InterruptIsolationPage()
    {
        InitializeComponent();
        // The page subscribes to the service's static event on Loaded and unsubscribes on
        // Unloaded, so a page removed from the visual tree is not kept alive or updated through
        // that static event.
        Loaded += InterruptIsolationPage_Loaded;
        Unloaded += InterruptIsolationPage_Unloaded;
    }

    private void InterruptIsolationPage_Loaded(object sender, RoutedEventArgs e)
    {
        InterruptIsolationService.StateChanged += OnStateChanged;
        // The order matters. The service must be synced before the controls read it.
        // BuildCoreButtons must also fill _coreBoxes before SelectDevice calls RefreshCoreButtons,
        // or the selector would show no checked threads.
        InterruptIsolationService.SyncAllFromRegistry();
        InitDeviceControls();
        BuildCoreButtons();
        SelectDevice(Strings.CategoryNic());
        UpdateStatus();
    }

    private void InterruptIsolationPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Loaded can run again when the page is shown again; removing the handler here keeps one
        // subscription per load.
        InterruptIsolationService.StateChanged -= OnStateChanged;
    }

    // === 设备初始化 ===

    private void InitDeviceControls()
    {
        // 优先级
        SetComboSilently(NicPriorityCombo, InterruptIsolationService.NicPriority);
        // Each class's saved priority picks the combo item with the matching Tag; a null priority
        // selects the Tag 0 item, Default.
        SetComboSilently(GpuPriorityCombo, InterruptIsolationService.GpuPriority);
        SetComboSilently(UsbPriorityCombo, InterruptIsolationService.UsbPriority);
        SetComboSilently(StoragePriorityCombo, InterruptIsolationService.StoragePriority);
        // MSI
        SetMsiSilently(NicMsiCheck, InterruptIsolationService.NicMsi);
        // A null MSI setting is shown as checked, the same state RestoreDevice puts the box in.
        SetMsiSilently(GpuMsiCheck, InterruptIsolationService.GpuMsi);
        SetMsiSilently(UsbMsiCheck, InterruptIsolationService.UsbMsi);
        SetMsiSilently(StorageMsiCheck, InterruptIsolationService.StorageMsi);
    }

    private void SetComboSilently(ComboBox combo, int? value)
    {
        // The foreach cast expects only ComboBoxItems in Items, and each Tag is parsed as an
        // integer, so another element type or a non-numeric Tag would throw.
        foreach (ComboBoxItem item in combo.Items)
        {
            var tag = item.Tag as string;
            // When no item matches, for example a saved priority of 5, the loop ends without
            // changing the selection.
            if (tag != null && int.Parse(tag) == (value ?? 0))
            {
                // The handler is detached around the assignment so that restoring saved state
                // neither writes the priority back to the device nor saves presets again.
                combo.SelectionChanged -= PriorityCombo_Changed;
                combo.SelectedItem = item;
                combo.SelectionChanged += PriorityCombo_Changed;
                return;
            }
        }
    }

    private void SetMsiSilently(CheckBox cb, bool? value)
    {
        // This follows the same detach, assign, reattach pattern as SetComboSilently, and the
        // Click handler is attached exactly once afterwards.
        cb.Click -= MsiCheck_Click;
        cb.IsChecked = value ?? true;
        cb.Click += MsiCheck_Click;
    }

    // === 设备选择事件 ===

    private void PriorityCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Returns early when the selection was cleared, so SelectedItem is null.
        if (sender is not ComboBox combo || combo.SelectedItem is not ComboBoxItem item) return;

        string category = CategoryOfCombo(combo);
        // Tag values 0 to 3 mean Default, Low, Normal and High, and 0 clears any override instead
        // of setting one.
        int val = int.Parse((string)item.Tag);

        // 1. 立即写入设备优先级
        string? instId = GetInstanceIdForCategory(category);
        // The device is written before the preset is saved. When no device of the class is found
        // or the lookup fails, only the preset changes. The error text from SetDevicePriority is
        // discarded.
        if (instId != null)
        {
            if (val == 0) IrqHelper.ClearDevicePriority(instId);
            else IrqHelper.SetDevicePriority(instId, val, out _);
        }

        // 2. 保存设置
        InterruptIsolationService.SetPriorityForCategory(category, val);
        // Presets are saved on every change. UpdateDeviceCoreText then redraws all four status
        // lines, so the priority part appears at once.
        InterruptIsolationService.SavePresets();
        UpdateDeviceCoreText();
    }

    private void MsiCheck_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        string category = CategoryOfMsi(cb);
        // IsChecked is a nullable bool, and a null value clears the MSI override instead of
        // setting it on or off.
        bool? val = cb.IsChecked;

        // 1. 写入 MSI 模式
        string? instId = GetInstanceIdForCategory(category);
        if (instId != null)
        {
            // As with priority, the device is changed first and the setting saved after; a missing
            // device skips only the hardware write.
            if (val.HasValue) IrqHelper.SetMsiMode(instId, val.Value, out _);
            else IrqHelper.ClearMsiMode(instId);
        }

        // 2. 保存设置
        InterruptIsolationService.SetMsiForCategory(category, val);
        InterruptIsolationService.SavePresets();
        UpdateDeviceCoreText();
    }

    /// <summary>获取设备类型对应的 InstanceId</summary>
    private static string? GetInstanceIdForCategory(string category)
    {
        // Devices are enumerated again on every call. Network and graphics take the first PCI
        // device of that category, and USB and storage take the first listed controller. Any
        // exception ends in null, which callers treat as no device to write.
        try
        {
            var devs = IrqHelper.ListPciDevices();
            return category switch
            {
                _ when category == Strings.CategoryNic() => devs.FirstOrDefault(d => d.Category == Strings.CategoryNic())?.InstanceId,
                _ when category == Strings.CategoryGpu() => devs.FirstOrDefault(d => d.Category == Strings.CategoryGpu())?.InstanceId,
                _ when category == Strings.CategoryUsb() => IrqHelper.ListUsbControllers().FirstOrDefault().Item1,
                _ when category == Strings.CategoryStorage() => IrqHelper.ListStorageControllers().FirstOrDefault().Item1,
                _ => null
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Combos are compared by identity with the named fields, and any combo other than the network,
    /// graphics and storage ones maps to USB.
    /// </summary>
    private string CategoryOfCombo(ComboBox combo)
    {
        if (combo == NicPriorityCombo) return Strings.CategoryNic();
        if (combo == GpuPriorityCombo) return Strings.CategoryGpu();
        if (combo == StoragePriorityCombo) return Strings.CategoryStorage();
        return Strings.CategoryUsb();
    }

    /// <summary>
    /// The MSI boxes use the same mapping: any box other than the network, graphics and storage
    /// ones counts as USB.
    /// </summary>
    private string CategoryOfMsi(CheckBox cb)
    {
        if (cb == NicMsiCheck) return Strings.CategoryNic();
        if (cb == GpuMsiCheck) return Strings.CategoryGpu();
        if (cb == StorageMsiCheck) return Strings.CategoryStorage();
        return Strings.CategoryUsb();
    }

    /// <summary>
    /// The left-list cards only change which class is being edited; they write nothing to devices
    /// or presets.
    /// </summary>
    private void NicCard_Click(object? sender, MouseButtonEventArgs e) => SelectDevice(Strings.CategoryNic());
    private void GpuCard_Click(object? sender, MouseButtonEventArgs e) => SelectDevice(Strings.CategoryGpu());
    private void UsbCard_Click(object? sender, MouseButtonEventArgs e) => SelectDevice(Strings.CategoryUsb());
    private void StorageCard_Click(object? sender, MouseButtonEventArgs e) => SelectDevice(Strings.CategoryStorage());

    private void SelectDevice(string category)
    {
        // This is stored first because RefreshCoreButtons and UpdateDetailMeta below read
        // _selectedCategory, not the argument.
        _selectedCategory = category;

        // 高亮选中卡片
        SetCardHighlight(NicCard,     NicName,     NicArrow,     category == Strings.CategoryNic());
        SetCardHighlight(GpuCard,     GpuName,     GpuArrow,     category == Strings.CategoryGpu());
        SetCardHighlight(UsbCard,     UsbName,     UsbArrow,     category == Strings.CategoryUsb());
        SetCardHighlight(StorageCard, StorageName, StorageArrow, category == Strings.CategoryStorage());

        // 更新详情标题
        string typeName = category switch
        {
            _ when category == Strings.CategoryNic() => Strings.NicTypeName(),
            _ when category == Strings.CategoryGpu() => Strings.GpuTypeName(),
            _ when category == Strings.CategoryUsb() => Strings.UsbTypeName(),
            _ when category == Strings.CategoryStorage() => Strings.StorageTypeName(),
            _ => Strings.Unknown()
        };
        // The switches use when-guards because the category names come from Strings methods, not
        // constants, so they cannot be case labels; an unmatched value shows the Unknown text.
        string name = category switch
        {
            _ when category == Strings.CategoryNic() => Strings.NicTitle(),
            _ when category == Strings.CategoryGpu() => Strings.GpuTitle(),
            _ when category == Strings.CategoryUsb() => Strings.UsbTitle(),
            _ when category == Strings.CategoryStorage() => Strings.StorageTitle(),
            _ => Strings.Unknown()
        };
        DetailName.Text = name;

        DetailType.Text = typeName;

        // 读取真实设备名称
        string vendorDevice = Strings.UnknownDevice();
        // The device name lookup enumerates hardware again, and any failure is swallowed so the
        // UnknownDevice text stays. For USB and storage, an empty Item2 also keeps that fallback.
        try
        {
            if (category == Strings.CategoryNic() || category == Strings.CategoryGpu())
            {
                var devs = IrqHelper.ListPciDevices();
                // The PCI entry's Category is compared with the same Strings value the page uses,
                // so both sides must come from that one source to match.
                var dev = devs.FirstOrDefault(d => d.Category == category);
                if (dev != null) vendorDevice = dev.Name;
            }
            else if (category == Strings.CategoryUsb())
            {
                var first = IrqHelper.ListUsbControllers().FirstOrDefault();
                if (!string.IsNullOrEmpty(first.Item2)) vendorDevice = first.Item2;
            }
            else if (category == Strings.CategoryStorage())
            {
                var first = IrqHelper.ListStorageControllers().FirstOrDefault();
                if (!string.IsNullOrEmpty(first.Item2)) vendorDevice = first.Item2;
            }
        }
        catch { }

        DetailMeta1.Text = vendorDevice;
        DetailMeta2.Text = Strings.NoticeTitle();

        // 显示当前设备的设置控件
        NicPriorityCombo.Visibility   = category == Strings.CategoryNic() ? Visibility.Visible : Visibility.Collapsed;
        // All four combos and all four MSI boxes share one panel, and only the pair for the
        // selected class stays visible, so the user never edits a hidden class's control.
        GpuPriorityCombo.Visibility   = category == Strings.CategoryGpu() ? Visibility.Visible : Visibility.Collapsed;
        UsbPriorityCombo.Visibility   = category == Strings.CategoryUsb() ? Visibility.Visible : Visibility.Collapsed;
        StoragePriorityCombo.Visibility = category == Strings.CategoryStorage() ? Visibility.Visible : Visibility.Collapsed;
        NicMsiCheck.Visibility        = category == Strings.CategoryNic() ? Visibility.Visible : Visibility.Collapsed;
        GpuMsiCheck.Visibility        = category == Strings.CategoryGpu() ? Visibility.Visible : Visibility.Collapsed;
        UsbMsiCheck.Visibility        = category == Strings.CategoryUsb() ? Visibility.Visible : Visibility.Collapsed;
        StorageMsiCheck.Visibility    = category == Strings.CategoryStorage() ? Visibility.Visible : Visibility.Collapsed;

        // 刷新核心选择器
        RefreshCoreButtons();

        // 设备信息 meta
        UpdateDetailMeta();
    }

    /// <summary>
    /// The selected state builds new brushes on each call. The unselected state reuses static
    /// brushes and hides the arrow through opacity, so the arrow keeps its layout space.
    /// </summary>
    private void SetCardHighlight(Border card, TextBlock name, TextBlock arrow, bool selected)
    {
        if (selected)
        {
            card.Background = new SolidColorBrush(Color.FromArgb(0x1e, 0x7c, 0x3a, 0xed));
            card.BorderBrush = new SolidColorBrush(Color.FromArgb(0x32, 0x7c, 0x3a, 0xed));
            name.Foreground = new SolidColorBrush(Color.FromRgb(0xc4, 0xb5, 0xfd));
            arrow.Foreground = PurpleBrush;
            arrow.Opacity = 1;
        }
        else
        {
            card.Background = Brushes.Transparent;
            card.BorderBrush = Brushes.Transparent;
            name.Foreground = TextBrush;
            arrow.Foreground = GrayBrush;
            arrow.Opacity = 0;
        }
    }

    private void UpdateDetailMeta()
    {
        // The core summary is copied from the left-list TextBlock of the selected class, so it is
        // only as fresh as the last UpdateDeviceCoreText, which calls this method at its end.
        string category = _selectedCategory;
        string core = category switch
        {
            _ when category == Strings.CategoryNic() => NicCoreText.Text,
            _ when category == Strings.CategoryGpu() => GpuCoreText.Text,
            _ when category == Strings.CategoryUsb() => UsbCoreText.Text,
            _ when category == Strings.CategoryStorage() => StorageCoreText.Text,
            _ => Strings.NotSet()
        };
        DetailMeta3.Text = Strings.CoreLabel() + core;
    }

    private void ApplyBtn_Click(object? sender, RoutedEventArgs e)
    {
        // USB uses its short title here, unlike in SelectDevice, so the dialogs in ApplyDevice
        // show the short form.
        string catName = _selectedCategory switch
        {
            _ when _selectedCategory == Strings.CategoryNic() => Strings.NicTitle(),
            _ when _selectedCategory == Strings.CategoryGpu() => Strings.GpuTitle(),
            _ when _selectedCategory == Strings.CategoryUsb() => Strings.UsbShortTitle(),
            _ when _selectedCategory == Strings.CategoryStorage() => Strings.StorageTitle(),
            _ => Strings.Unknown()
        };
        ApplyDevice(_selectedCategory, catName);
    }

    private void ResetBtn_Click(object? sender, RoutedEventArgs e)
    {
        string catName = _selectedCategory switch
        {
            _ when _selectedCategory == Strings.CategoryNic() => Strings.NicTitle(),
            _ when _selectedCategory == Strings.CategoryGpu() => Strings.GpuTitle(),
            _ when _selectedCategory == Strings.CategoryUsb() => Strings.UsbShortTitle(),
            _ when _selectedCategory == Strings.CategoryStorage() => Strings.StorageTitle(),
            _ => Strings.Unknown()
        };
        // RestoreDevice has already redrawn the status lines, and this refreshes the meta line
        // from them once more.
        RestoreDevice(_selectedCategory, catName);
        UpdateDetailMeta();
    }

    // === 核心选择器 ===

    private void BuildCoreButtons()
    {
        // Clearing the panels and all three lists lets the build repeat on every Loaded. Otherwise
        // cards and hidden boxes would be duplicated, and the mask rebuild would see stale boxes.
        PCoresPanel.Children.Clear();
        ECoresPanel.Children.Clear();
        _pCoreBtns.Clear();
        _eCoreBtns.Clear();
        _coreBoxes.Clear();

        var topo = CpuTopologyService.Current;
        // A zero E-core mask means the CPU has no E-cores, so the E section and its badge are
        // collapsed.
        bool hasECore = topo.ECoreMask != 0;

        ESection.Visibility = hasECore ? Visibility.Visible : Visibility.Collapsed;
        EBadge.Visibility = hasECore ? Visibility.Visible : Visibility.Collapsed;

        var allPhysIds = CoreMaskMapper.AllPhysIds(topo);
        int logicalCount = topo.LogicalCores;
        int pCount = 0, eCount = 0, pThreads = 0;
        // Each physical core is counted once as P or E, so pCount and eCount are physical core
        // totals, not thread totals; pThreads counts the P-cores' threads.
        foreach (var id in allPhysIds)
        {
            if (CoreMaskMapper.IsPCore(topo, id)) { pCount++; pThreads += CoreMaskMapper.BitsOfPhysId(topo, id).Count; } else eCount++;
        }

        CpuNameText.Text = topo.CpuName ?? Strings.UnknownCpu();
        PBadgeText.Text = Strings.PCoreBadgePrefix() + pCount + Strings.CoreCountSuffix();
        if (hasECore) EBadgeText.Text = Strings.ECoreBadgePrefix() + eCount + Strings.CoreCountSuffix();
        ThreadCountText.Text = $"{logicalCount}{Strings.ThreadSuffix()}";

        // The P summary gives the P-cores and their threads, and the E summary one thread per
        // E-core. For 8 P-cores with two threads each it reads 8 and 16 around the separators.
        PCountText.Text = $"{pCount}{Strings.CoreThreadSeparator()}{pThreads}{Strings.ThreadSuffix()}";
        if (hasECore) ECountText.Text = $"{eCount}{Strings.CoreThreadSeparator()}{eCount}{Strings.ThreadSuffix()}";

        // P/E core groups
        foreach (int physId in allPhysIds)
        {
            // Each physical core gets one group, placed in the P or E panel in the order
            // AllPhysIds returns.
            bool isE = !CoreMaskMapper.IsPCore(topo, physId);
            var group = CreatePhysCoreGroup(physId, isE);
            if (isE)
                ECoresPanel.Children.Add(group);
            else
                PCoresPanel.Children.Add(group);
        }
    }

    private Border CreatePhysCoreGroup(int physId, bool isE)
    {
        // BitsOfPhysId gives this physical core's logical CPU bit indexes. They appear in the
        // tooltip and become the Tag of each thread card and hidden box.
        var topo = CpuTopologyService.Current;
        var bits = CoreMaskMapper.BitsOfPhysId(topo, physId);

        var group = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 10, 10),
            ToolTip = $"{Strings.PhysCoreTipPrefix()}{(isE ? Strings.ECorePrefix() : Strings.PCorePrefix())}{physId}{Strings.ThreadTipSeparator()}{string.Join(Strings.ListSeparator(), bits)}"
        };

        var inner = new StackPanel { Orientation = Orientation.Vertical };
        // E-core groups and P-core groups get different accents, and the badge uses low-alpha
        // versions of that accent for its fill and border.
        var accent = isE ? Color.FromRgb(0x22, 0xd3, 0xee) : Color.FromRgb(0x60, 0xa5, 0xfa);
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x1a, accent.R, accent.G, accent.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(0, 0, 0, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = $"{(isE ? Strings.ECorePrefix() : Strings.PCorePrefix())}{physId}",
                Foreground = new SolidColorBrush(accent),
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.Bold,
            }
        };
        inner.Children.Add(badge);

        var checkboxRow = new StackPanel { Orientation = Orientation.Horizontal };

        // threadIndex numbers the threads within one physical core from 0, and it drives both the
        // T label and each card's right margin.
        int threadIndex = 0;
        foreach (int bit in bits)
        {
            // 逻辑核心卡片, 隐藏的 CheckBox 保存选中状态
            var logicalCore = CreateLogicalCoreCard(physId, bit, isE, threadIndex);
            checkboxRow.Children.Add(logicalCore);

            // The hidden box holds the selected state. It stays in the row but collapsed, and its
            // Tag is the bit that CoreBtn_CheckedChanged shifts into the mask.
            var checkboxCore = new CheckBox
            {
                IsChecked = false,
                Visibility = Visibility.Collapsed,
                Tag = bit,
                ToolTip = isE
                    ? $"{Strings.ECoreTipPrefix()}{physId}{Strings.ThreadTipSeparator()}{bit}"
                    : $"{Strings.PCoreTipPrefix()}{physId}{Strings.ThreadTipSeparator()}{bit}",
            };
            _coreBoxes.Add(checkboxCore);
            // The card goes into the P or E list so that RefreshCoreButtons can later choose the
            // matching accent.
            if (isE) _eCoreBtns.Add(logicalCore);
            else    _pCoreBtns.Add(logicalCore);

            // The lambda captures this iteration's box and card. It toggles the box, restyles the
            // card from the new state, then rebuilds and saves the selected class's mask from all
            // boxes.
            logicalCore.MouseLeftButtonUp += (s, args) =>
            {
                checkboxCore.IsChecked = !checkboxCore.IsChecked;
                UpdateCoreCardStyle(logicalCore, checkboxCore.IsChecked == true, isE);
                CoreBtn_CheckedChanged(s, args);
            };

            checkboxRow.Children.Add(checkboxCore);
            threadIndex++;
        }

        inner.Children.Add(checkboxRow);
        group.Child = inner;
        return group;
    }

    private Border CreateLogicalCoreCard(int physId, int bit, bool isE, int threadIndex)
    {
        // Fixed card size; the 25-unit chip icon and the small label below it fit inside.
        const double logicalW = 50;
        const double logicalH = 60;

        var card = new Border
        {
            Width = logicalW,
            Height = logicalH,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, threadIndex < CoreMaskMapper.BitsOfPhysId(CpuTopologyService.Current, physId).Count - 1 ? 2 : 0, 0),
            Cursor = Cursors.Hand,
            Tag = bit,
        };
        card.ClipToBounds = true;
        // The card starts in the unselected look, and UpdateCoreCardStyle restores exactly this
        // gradient and border when a card is deselected.
        card.Background = new LinearGradientBrush(
            Color.FromRgb(0x17, 0x17, 0x1f),
            Color.FromRgb(0x0b, 0x0b, 0x13), 90);
        var borderDim = isE
            ? Color.FromRgb(0x15, 0x5e, 0x75)
            : Color.FromRgb(0x1e, 0x3a, 0x5f);
        card.BorderBrush = new SolidColorBrush(borderDim);

        var canvas = new Grid();

        // The bar stays transparent until selection, when UpdateCoreCardStyle fills it with a
        // gradient. That method finds the bar through this Tag string, so the tag and the lookup
        // must stay in step.
        var gradientBar = new Border
        {
            Width = 18,
            Height = 2,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(0, 0, 2, 2),
            Tag = "GradientBar"
        };
        canvas.Children.Add(gradientBar);

        var infoPanel = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        var chipIcon = CreateChipIcon(25, isE);
        chipIcon.Margin = new Thickness(0, 0, 0, 1);
        infoPanel.Children.Add(chipIcon);

        // The label shows the thread's index within its core, such as T0 or T1, and its Tag is the
        // key UpdateCoreCardStyle searches for to recolour it.
        var threadLabel = new TextBlock
        {
            Text = $"T{threadIndex}",
            Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8)),
            FontSize = 7,
            FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Tag = "ThreadLabel"
        };
        infoPanel.Children.Add(threadLabel);

        canvas.Children.Add(infoPanel);
        card.Child = canvas;
        return card;
    }

    private Grid CreateChipIcon(double size, bool isE)
    {
        var iconGrid = new Grid { Width = size, Height = size };

        var strokeBrush = new SolidColorBrush(isE
            ? Color.FromRgb(0x0e, 0x74, 0x90)
            : Color.FromRgb(0x4b, 0x7b, 0xbf));

        // The ChipCanvas tag lets UpdateCoreCardStyle find this canvas and recolour every
        // rectangle, line and ellipse in it.
        var canvas = new Canvas { Width = size, Height = size, Tag = "ChipCanvas" };

        // Shapes are laid out on a 24-unit grid and scaled by sc. At size 25, sc is 25 / 24 ≈
        // 1.042, so the 14-unit body is drawn about 14.6 wide.
        double sc = size / 24;

        var r1 = new System.Windows.Shapes.Rectangle
        {
            Width = 14 * sc,
            Height = 14 * sc,
            Stroke = strokeBrush,
            StrokeThickness = 1.1 * sc,
            RadiusX = 2 * sc,
            RadiusY = 2 * sc
        };
        // Each shape is placed so its centre lands at 12, the middle of the grid: the body at 5 +
        // 14 / 2, the inner square at 9.5 + 5 / 2, and the dot at 11.2 + 1.6 / 2.
        Canvas.SetLeft(r1, 5 * sc);
        Canvas.SetTop(r1, 5 * sc);
        canvas.Children.Add(r1);

        var r2 = new System.Windows.Shapes.Rectangle
        {
            Width = 5 * sc,
            Height = 5 * sc,
            Stroke = strokeBrush,
            StrokeThickness = 1.1 * sc,
            RadiusX = 1 * sc,
            RadiusY = 1 * sc
        };
        Canvas.SetLeft(r2, 9.5 * sc);
        Canvas.SetTop(r2, 9.5 * sc);
        canvas.Children.Add(r2);

        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 1.6 * sc,
            Height = 1.6 * sc,
            Fill = strokeBrush
        };
        Canvas.SetLeft(dot, 11.2 * sc);
        Canvas.SetTop(dot, 11.2 * sc);
        canvas.Children.Add(dot);

        // Each row holds X1, Y1, X2, Y2 for one pin, two per side, running between the grid edge
        // at 2.5 or 21.5 and the body edge at 5 or 19.
        double[,] lines = {
            { 9, 2.5, 9, 5 }, { 15, 2.5, 15, 5 }, { 9, 19, 9, 21.5 }, { 15, 19, 15, 21.5 },
            { 2.5, 9, 5, 9 }, { 2.5, 15, 5, 15 }, { 19, 9, 21.5, 9 }, { 19, 15, 21.5, 15 }
        };
        // The loop bound of 8 must equal the number of rows in lines.
        for (int i = 0; i < 8; i++)
        {
            var line = new System.Windows.Shapes.Line
            {
                X1 = lines[i, 0] * sc, Y1 = lines[i, 1] * sc,
                X2 = lines[i, 2] * sc, Y2 = lines[i, 3] * sc,
                Stroke = strokeBrush,
                StrokeThickness = 1.1 * sc,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            canvas.Children.Add(line);
        }

        iconGrid.Children.Add(canvas);
        return iconGrid;
    }

    private void UpdateCoreCardStyle(Border card, bool selected, bool isE)
    {
        // Colours differ for P and E. strokeBrush is used only for a selected card's border, while
        // the unselected border and chip colours repeat the ones CreateLogicalCoreCard and
        // CreateChipIcon start with.
        var accentColor = isE ? Color.FromRgb(0x06, 0xb6, 0xd4) : Color.FromRgb(0x3b, 0x82, 0xf6);
        var glowColor = isE ? Color.FromRgb(0x67, 0xe8, 0xf9) : Color.FromRgb(0x93, 0xc5, 0xfd);
        var borderDim = isE
            ? Color.FromRgb(0x15, 0x5e, 0x75)
            : Color.FromRgb(0x1e, 0x3a, 0x5f);
        var strokeBrush = new SolidColorBrush(isE ? Color.FromRgb(0x0e, 0x74, 0x90) : Color.FromRgb(0x25, 0x63, 0xeb));

        Border? gradientBar = null;
        TextBlock? threadLabel = null;
        Canvas? chipCanvas = null;

        // The parts are found by walking the layout built in CreateLogicalCoreCard: the Grid, then
        // the bar Border and the StackPanel, then the label and the icon Grid, then its Canvas.
        // Any part that is not found stays null and is skipped below.
        if (card.Child is Grid grid)
        {
            foreach (var child in grid.Children)
            {
                if (child is Border b && b.Tag?.ToString() == "GradientBar")
                    gradientBar = b;

                if (child is StackPanel sp)
                {
                    foreach (var item in sp.Children)
                    {
                        if (item is TextBlock tb && tb.Tag?.ToString() == "ThreadLabel")
                            threadLabel = tb;

                        if (item is Grid g)
                        {
                            foreach (var gc in g.Children)
                            {
                                if (gc is Canvas c && c.Tag?.ToString() == "ChipCanvas")
                                    chipCanvas = c;
                            }
                        }
                    }
                }
            }
        }

        if (selected)
        {
            card.BorderBrush = strokeBrush;
            card.Background = new LinearGradientBrush(
                Color.FromArgb(0x21, accentColor.R, accentColor.G, accentColor.B),
                Color.FromArgb(0x0a, accentColor.R, accentColor.G, accentColor.B), 90);
            // A new effect is created on each selection and replaces any earlier one on the card,
            // whose endless pulse is stopped first, as the deselect branch does.
            if (card.Effect is DropShadowEffect oldDse)
                oldDse.BeginAnimation(DropShadowEffect.OpacityProperty, null);
            card.Effect = new DropShadowEffect
            {
                Color = accentColor,
                Opacity = 0.25,
                BlurRadius = 20,
                ShadowDepth = 0,
            };

            if (gradientBar != null)
            {
                // The gradient runs across the bar at angle 0, fading from transparent at both
                // ends to the glow colour in the middle.
                var gs = new GradientStopCollection();
                gs.Add(new GradientStop(Color.FromArgb(0, glowColor.R, glowColor.G, glowColor.B), 0));
                gs.Add(new GradientStop(glowColor, 0.5));
                gs.Add(new GradientStop(Color.FromArgb(0, glowColor.R, glowColor.G, glowColor.B), 1));
                gradientBar.Background = new LinearGradientBrush(gs, 0);
            }

            // Glow pulse animation
            if (card.Effect is DropShadowEffect dse)
            {
                // Shadow opacity pulses from 0.25 to 0.4 over 1.25 seconds and back, with no end,
                // until the deselect branch clears it.
                var anim = new DoubleAnimation(0.25, 0.4, new Duration(TimeSpan.FromSeconds(1.25)))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                dse.BeginAnimation(DropShadowEffect.OpacityProperty, anim);
            }

            if (chipCanvas != null)
            {
                foreach (var shape in chipCanvas.Children)
                {
                    if (shape is System.Windows.Shapes.Rectangle r)
                        r.Stroke = new SolidColorBrush(glowColor);
                    if (shape is System.Windows.Shapes.Line l)
                        l.Stroke = new SolidColorBrush(glowColor);
                    if (shape is System.Windows.Shapes.Ellipse e)
                        e.Fill = new SolidColorBrush(glowColor);
                }
            }

            if (threadLabel != null)
                threadLabel.Foreground = Brushes.White;
        }
        else
        {
            card.BorderBrush = new SolidColorBrush(borderDim);
            card.Background = new LinearGradientBrush(
                Color.FromRgb(0x17, 0x17, 0x1f),
                Color.FromRgb(0x0b, 0x0b, 0x13), 90);

            // The animation is stopped before the effect is dropped, so no endless clock stays
            // attached to the removed effect.
            if (card.Effect is DropShadowEffect removeDse)
                removeDse.BeginAnimation(DropShadowEffect.OpacityProperty, null);
            card.Effect = null;

            if (gradientBar != null)
                gradientBar.Background = Brushes.Transparent;

            if (chipCanvas != null)
            {
                // These colours equal CreateChipIcon's initial strokes, so a deselected icon looks
                // the same as one that was never selected.
                var grayBrush = new SolidColorBrush(isE
                    ? Color.FromRgb(0x0e, 0x74, 0x90)
                    : Color.FromRgb(0x4b, 0x7b, 0xbf));
                foreach (var shape in chipCanvas.Children)
                {
                    if (shape is System.Windows.Shapes.Rectangle r)
                        r.Stroke = grayBrush;
                    if (shape is System.Windows.Shapes.Line l)
                        l.Stroke = grayBrush;
                    if (shape is System.Windows.Shapes.Ellipse e)
                        e.Fill = grayBrush;
                }
            }

            if (threadLabel != null)
                threadLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8));
        }
    }

    private void RefreshCoreButtons()
    {
        // The selected class's saved mask decides each box: bit n is on when (mask >> n) & 1 is 1.
        // For a mask of 0x5, the boxes tagged 0 and 2 are checked and all others are cleared.
        var mask = InterruptIsolationService.GetMaskForCategory(_selectedCategory);
        foreach (var cb in _coreBoxes)
        {
            // Tags are CPU bit indexes, and shifting 1UL by them relies on values from 0 to 63,
            // the width of the mask.
            int bit = (int)cb.Tag;
            bool check = (mask & (1UL << bit)) != 0;
            cb.IsChecked = check;

            // Find the card for this bit in P or E groups
            Border? card = null;
            // Cards are looked up by Tag, first in the P list and then in the E list, and whether
            // the found card sits in the E list then picks its accent.
            foreach (var pb in _pCoreBtns)
            {
                if ((int)pb.Tag == bit) { card = pb; break; }
            }
            if (card == null)
            {
                foreach (var eb in _eCoreBtns)
                {
                    if ((int)eb.Tag == bit) { card = eb; break; }
                }
            }
            if (card != null)
            {
                bool isE = _eCoreBtns.Contains(card);
                UpdateCoreCardStyle(card, check, isE);
            }
        }
    }

    private void CoreBtn_CheckedChanged(object? sender, RoutedEventArgs? e)
    {
        // The mask is rebuilt from every hidden box, not just the clicked one, so it always equals
        // the current selection. Boxes tagged 2 and 3 checked give 0b1100, which is 12.
        ulong mask = 0;
        foreach (var cb in _coreBoxes)
            if (cb.IsChecked == true) mask |= 1UL << (int)cb.Tag;

        // The mask is stored for the selected class and saved, and the status lines are then
        // redrawn from the service.
        InterruptIsolationService.SetMaskForCategory(_selectedCategory, mask);
        InterruptIsolationService.SavePresets();
        UpdateDeviceCoreText();
    }

    // === 应用/还原 ===

    // 应用按钮带安全检查
    private void ApplyDevice(string category, string catName)
    {
        // 获取当前设置的mask
        ulong catMask = category switch
        {
            _ when category == Strings.CategoryNic() => InterruptIsolationService.NicMask,
            _ when category == Strings.CategoryGpu() => InterruptIsolationService.GpuMask,
            _ when category == Strings.CategoryUsb() => InterruptIsolationService.UsbMask,
            _ when category == Strings.CategoryStorage() => InterruptIsolationService.StorageMask,
            _ => 0UL
        };

        // Apply reads the stored masks directly, and a class with no thread chosen gets a warning
        // with nothing enabled.
        if (catMask == 0)
        {
            MessageBox.Show(Strings.NoCoreSelectedPrefix() + catName + Strings.NoCoreSelectedSuffix(), Strings.NoticeTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 检查是否会隔离到游戏核心
        ulong allIsosMask = 0;
        // The guarded set is the union of every scheduler process mask and the game core mask. For
        // a class mask of 0x3 and a game mask of 0x6, the conflict is 0x2, which is bit 1.
        foreach (var val in SchedulerService.ProcessMasks.Values) allIsosMask |= val;
        allIsosMask |= CoreSchedulingPage.GameCoreMask;

        ulong conflictMask = catMask & allIsosMask;
        if (conflictMask != 0)
        {
            // Conflicting bits are turned back into core ids, split into P and E, and named with
            // their prefixes for the warning.
            var (pSel, eSel) = CoreMaskMapper.CoresFromMask(CpuTopologyService.Current, conflictMask);
            string coreNames = string.Join(Strings.CoreNameSeparator(),
                pSel.Select(i => $"{Strings.PCorePrefix()}{i}").Concat(
                eSel.Select(i => $"{Strings.ECorePrefix()}{i}")));

            var result = MessageBox.Show(
                catName + Strings.ConflictPrefix() + coreNames + Strings.ConflictSuffix(),
                Strings.ConflictTitle(),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the dialog, cancels the apply.
            if (result != MessageBoxResult.Yes) return;
        }

        // 应用中断隔离
        if (!InterruptIsolationService.EnableDevice(category, out string err))
        {
            // On failure the error text from EnableDevice is shown, and the stats report is
            // skipped.
            MessageBox.Show(catName + Strings.ApplyFailed() + err, Strings.NoticeTitle(),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 上报日志
        try { ApiService.Instance.ReportStatsAsync(Strings.StatsEvent(), Strings.StatsPrefix() + category + Strings.StatsSuffix()); } catch { }
    }

    // 还原按钮
    private void RestoreDevice(string category, string catName)
    {
        // mask → 0 = no device targeting
        InterruptIsolationService.SetMaskForCategory(category, 0UL);

        // 重置优先级和 MSI 为默认
        switch (category)
        {
            // With the mask already zeroed above, each case clears that class's priority and MSI.
            // An unrecognised category matches no case, so only its mask is cleared.
            case var _ when category == Strings.CategoryNic():
                InterruptIsolationService.NicPriority = null;   // auto, no override
                InterruptIsolationService.NicMsi = null;        // no override
                break;
            case var _ when category == Strings.CategoryGpu():
                InterruptIsolationService.GpuPriority = null;
                InterruptIsolationService.GpuMsi = null;
                break;
            case var _ when category == Strings.CategoryUsb():
                InterruptIsolationService.UsbPriority = null;
                InterruptIsolationService.UsbMsi = null;
                break;
            case var _ when category == Strings.CategoryStorage():
                InterruptIsolationService.StoragePriority = null;
                InterruptIsolationService.StorageMsi = null;
                break;
        }

        // Presets are saved before the controls are reset, so the stored settings already match
        // what the controls are about to show.
        InterruptIsolationService.SavePresets();

        // Update UI without raising SelectionChanged / Click
        switch (category)
        {
            // Index 0 is the Tag 0 Default item, which matches a null priority the same way
            // SetComboSilently would show it.
            case var _ when category == Strings.CategoryNic():
                NicPriorityCombo.SelectionChanged -= PriorityCombo_Changed;
                NicPriorityCombo.SelectedIndex = 0;  // Auto
                NicPriorityCombo.SelectionChanged += PriorityCombo_Changed;
                break;
            case var _ when category == Strings.CategoryGpu():
                GpuPriorityCombo.SelectionChanged -= PriorityCombo_Changed;
                GpuPriorityCombo.SelectedIndex = 0;
                GpuPriorityCombo.SelectionChanged += PriorityCombo_Changed;
                break;
            case var _ when category == Strings.CategoryUsb():
                UsbPriorityCombo.SelectionChanged -= PriorityCombo_Changed;
                UsbPriorityCombo.SelectedIndex = 0;
                UsbPriorityCombo.SelectionChanged += PriorityCombo_Changed;
                break;
            case var _ when category == Strings.CategoryStorage():
                StoragePriorityCombo.SelectionChanged -= PriorityCombo_Changed;
                StoragePriorityCombo.SelectedIndex = 0;
                StoragePriorityCombo.SelectionChanged += PriorityCombo_Changed;
                break;
        }

        switch (category)
        {
            // Checked is how SetMsiSilently shows a null MSI value, so the box agrees with what a
            // reload would display.
            case var _ when category == Strings.CategoryNic():
                NicMsiCheck.Click -= MsiCheck_Click;
                NicMsiCheck.IsChecked = true;
                NicMsiCheck.Click += MsiCheck_Click;
                break;
            case var _ when category == Strings.CategoryGpu():
                GpuMsiCheck.Click -= MsiCheck_Click;
                GpuMsiCheck.IsChecked = true;
                GpuMsiCheck.Click += MsiCheck_Click;
                break;
            case var _ when category == Strings.CategoryUsb():
                UsbMsiCheck.Click -= MsiCheck_Click;
                UsbMsiCheck.IsChecked = true;
                UsbMsiCheck.Click += MsiCheck_Click;
                break;
            case var _ when category == Strings.CategoryStorage():
                StorageMsiCheck.Click -= MsiCheck_Click;
                StorageMsiCheck.IsChecked = true;
                StorageMsiCheck.Click += MsiCheck_Click;
                break;
        }

        // The selector and status text are redrawn from the cleared presets before the hardware is
        // reverted, so the page shows the restored state while DisableDevice may still be running.
        RefreshCoreButtons();
        UpdateDeviceCoreText();
        UpdateDetailMeta();

        // 后台还原设备设置, 失败时忽略
        Task.Run(() =>
        {
            try
            {
                // DisableDevice runs on a thread pool thread, so a slow revert does not hold up
                // the page. Any exception it throws is swallowed and never shown to the user.
                InterruptIsolationService.DisableDevice(category);
            }
            catch { }
        });
    }

    // === 状态刷新 ===

    private void OnStateChanged(object? sender, EventArgs e)
        => Dispatcher.Invoke(UpdateStatus);

    /// <summary>
    /// OnStateChanged reaches this through Dispatcher.Invoke, so the TextBlocks are touched only on
    /// the UI thread whichever thread raised StateChanged. Invoke blocks that raising thread until
    /// the update ends.
    /// </summary>
    private void UpdateStatus()
    {
        // 更新设备核心环形文本
        UpdateDeviceCoreText();
    }

    private void UpdateDeviceCoreText()
    {
        // IsActive is read once, so all four lines are drawn against the same state.
        bool active = InterruptIsolationService.IsActive;

        UpdateOneDevice(NicCoreText,     NicDot,     Strings.CategoryNic(), active);
        UpdateOneDevice(GpuCoreText,     GpuDot,     Strings.CategoryGpu(), active);
        UpdateOneDevice(UsbCoreText,     UsbDot,     Strings.CategoryUsb(), active);
        UpdateOneDevice(StorageCoreText, StorageDot, Strings.CategoryStorage(), active);

        UpdateDetailMeta();
    }

    private void UpdateOneDevice(TextBlock text, Shape dot, string category, bool active)
    {
        // A class shows as applied, with purple text and a glowing green dot, only when isolation
        // is active and its applied mask is non-zero. Otherwise its saved mask is shown in gray,
        // or the NotSet text when that mask is zero.
        if (active && InterruptIsolationService.GetAppliedMask(category) != 0)
        {
            ulong catMask = InterruptIsolationService.GetAppliedMask(category);
            // The text joins the core ranges with an optional priority part. An applied mask
            // covering P-cores 0 to 3 with priority 3 reads as the P prefix and 0-3, then the part
            // separator, then the priority label with High.
            var parts = new List<string> { MaskToShort(catMask) ?? Strings.Unknown() };
            int? priority = InterruptIsolationService.GetPriorityForCategory(category);
            // A priority of 0 or null adds no part, and values outside 1 to 3 show Unknown.
            if (priority.HasValue && priority.Value != 0)
            {
                parts.Add(Strings.PriorityLabel() + (priority.Value switch
                {
                    1 => Strings.PriorityLow(),
                    2 => Strings.PriorityNormal(),
                    3 => Strings.PriorityHigh(),
                    _ => Strings.Unknown()
                }));
            }
            text.Text = string.Join(Strings.PartSeparator(), parts);
            text.Foreground = PurpleBrush;
            dot.Fill = GreenBrush;
            dot.Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(0x34, 0xd3, 0x99),
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.5,
            };
        }
        else
        {
            // Here the saved mask is used instead of the applied one, so choices not yet applied
            // still appear, in gray.
            ulong catMask = InterruptIsolationService.GetMaskForCategory(category);
            if (catMask == 0)
            {
                text.Text = Strings.NotSet();
                text.Foreground = GrayBrush;
            }
            else
            {
                var parts = new List<string> { MaskToShort(catMask) ?? Strings.Unknown() };
                int? priority = InterruptIsolationService.GetPriorityForCategory(category);
                if (priority.HasValue && priority.Value != 0)
                {
                    parts.Add(Strings.PriorityLabel() + (priority.Value switch
                    {
                        1 => Strings.PriorityLow(),
                        2 => Strings.PriorityNormal(),
                        3 => Strings.PriorityHigh(),
                        _ => Strings.Unknown()
                    }));
                }
                text.Text = string.Join(Strings.PartSeparator(), parts);
                text.Foreground = GrayBrush;
            }
            dot.Fill = GrayBrush;
            dot.Effect = null;
        }
    }

    /// <summary>
    /// Turns a mask into compact ranges per core type, with P ranges before E ranges. A zero mask
    /// returns the NotSet text, and callers fall back to Unknown only when the result is null.
    /// </summary>
    private static string? MaskToShort(ulong mask)
    {
        if (mask == 0) return Strings.NotSet();

        var (p, e) = CoreMaskMapper.CoresFromMask(CpuTopologyService.Current, mask);
        var segs = new List<string>();

        // Collapses runs of consecutive ids into start-end pieces, where ids merge only when
        // adjacent in the list and one apart. For cores 0, 1, 2, 5: at i = 3 the value 5 breaks
        // the run and 0-2 is added, then i = 4 reaches the end and 5 is added.
        static void AppendRanges(List<int> cores, string prefix, ref List<string> segments)
        {
            if (cores.Count == 0) return;
            int start = cores[0], end = cores[0];
            // The loop runs to i == Count on purpose, because that extra pass writes out the last
            // open run. A one-element list goes straight there and adds just that id.
            for (int i = 1; i <= cores.Count; i++)
            {
                if (i == cores.Count || cores[i] != end + 1)
                {
                    segments.Add(start != end ? $"{prefix}{start}-{end}" : $"{prefix}{start}");
                    if (i < cores.Count) start = cores[i];
                }
                if (i < cores.Count) end = cores[i];
            }
        }

        AppendRanges(p, Strings.PCorePrefix(), ref segs);
        AppendRanges(e, Strings.ECorePrefix(), ref segs);
        // The pieces of both types are joined with the list separator; when both core lists come
        // back empty, the result is an empty string.
        return string.Join(Strings.ListSeparator(), segs);
    }
}
