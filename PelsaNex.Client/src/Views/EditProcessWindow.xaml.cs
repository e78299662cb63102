/*
 * Builds a dialog for picking which logical threads a process may use. It reads the processor
 * topology from CpuTopologyService and draws one card per logical thread, grouped by physical core
 * into P-core and E-core sections, with each card's on/off state kept in a hidden CheckBox.
 * BuildCoreCards fills the parallel lists _coreBoxes and _coreBits and the _coreCards map. Mask
 * conversion, the quick-select buttons and card styling all read these, so they must be built
 * before ApplyMaskToCards or UpdateSelectedInfo run. A DispatcherTimer polls one
 * PerformanceCounter per logical thread each second and animates each card's load bar and
 * percentage. On OK, the checked bits become SelectedMask and fixed priority values are written
 * for the caller to read after the dialog closes.
 */
using PelsaNex.Client.Services;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;

using DrawingRectangle = System.Windows.Shapes.Rectangle;
using DrawingEllipse = System.Windows.Shapes.Ellipse;
using DrawingLine = System.Windows.Shapes.Line;
using System.Windows.Media.Effects;
using System.Runtime.CompilerServices;

namespace PelsaNex.Client.Views;

public partial class EditProcessWindow : Window
{
    private readonly string _procName;
    private readonly ulong _initialMask;
    /// <summary>
    /// Topology read once in the constructor; every lookup of physical ids, thread bits and P/E
    /// classification in this window goes through this same instance.
    /// </summary>
    private readonly CpuTopology _topo;
    /// <summary>
    /// Hidden checkboxes that hold each card's selected state; index i here matches index i in
    /// _coreBits, because CreatePhysCoreGroup appends to both in the same step.
    /// </summary>
    private readonly List<CheckBox> _coreBoxes = new();
    /// <summary>
    /// Thread bit number for each entry in _coreBoxes; GetMaskFromCards and ApplyMaskToCards pair
    /// the two lists by index.
    /// </summary>
    private readonly List<int> _coreBits = new();
    /// <summary>
    /// Logical-thread card keyed by its thread bit number, so a mask bit or a counter index can be
    /// turned into the card to restyle or update.
    /// </summary>
    private readonly Dictionary<int, Border> _coreCards = new();

    /// <summary>
    /// Affinity mask in which bit n set means the thread with bit n was checked; stays 0 unless
    /// ConfirmBtn_Click has run.
    /// </summary>
    public ulong SelectedMask { get; private set; }
    /// <summary>
    /// These priority values are not chosen in the dialog; ConfirmBtn_Click writes fixed values,
    /// and the initial values here match what it writes.
    /// </summary>
    public ProcessPriorityClass SelectedPriority { get; private set; } = ProcessPriorityClass.High;
    public int SelectedMemPriority { get; private set; } = 4;
    public int SelectedNetPriority { get; private set; }

    // CPU使用率相关
    private System.Diagnostics.PerformanceCounter[]? _cpuCounters;
    /// <summary>
    /// Calls UpdateCpuUsage once per second on the UI thread, so the handler can touch controls
    /// directly; stays null when counter setup fails.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _cpuUsageTimer;

    /// <summary>
    /// procName is only displayed; initialMask decides which cards start selected.
    /// </summary>
    public EditProcessWindow(string procName, ulong initialMask)
    {
        // Named elements such as CoresPanel and SelectedInfo exist only after this call, so it
        // must come first.
        InitializeComponent();
        _procName = procName;
        _initialMask = initialMask;
        _topo = CpuTopologyService.Current;

        ProcNameText.Text = AppStrings.ProcessNamePrefix() + procName;
        // Order matters: BuildCoreCards fills the lists and card map that ApplyMaskToCards and
        // UpdateSelectedInfo walk; in any other order both would see empty collections and the
        // initial mask would be lost.
        BuildCoreCards();
        // Cards are created selected, so this pass is what unchecks threads outside initialMask;
        // mask bits with no matching card are never read.
        ApplyMaskToCards(initialMask);
        UpdateSelectedInfo();

        // 初始化CPU使用率监控
        InitCpuCounters();

        // Stops polling and releases the counters when the window closes; otherwise the running
        // timer would keep calling UpdateCpuUsage after the dialog is gone.
        Closed += (s, e) =>
        {
            // Stopping first means no later tick can reach a counter that is about to be disposed.
            _cpuUsageTimer?.Stop();
            if (_cpuCounters != null)
            {
                foreach (var counter in _cpuCounters)
                {
                    counter?.Dispose();
                }
            }
        };
    }

    /// <summary>
    /// Creates one counter per logical thread, using the thread index as the instance name, then
    /// starts the poll timer. Any exception leaves _cpuCounters null and no timer, so the cards
    /// keep their initial usage text while the rest of the dialog still works.
    /// </summary>
    private void InitCpuCounters()
    {
        try
        {
            var logicalCores = _topo.LogicalCores;
            var counters = new System.Diagnostics.PerformanceCounter[logicalCores];

            // 初始化每个逻辑核心的性能计数器
            for (int i = 0; i < logicalCores; i++)
            {
                // Instance name i pairs counter i with logical thread i; UpdateCpuUsage relies on
                // that index matching a card's thread bit.
                counters[i] = new System.Diagnostics.PerformanceCounter(AppStrings.CpuCounterCategory(), AppStrings.CpuCounterName(), i.ToString());
                counters[i].NextValue(); // 第一次调用返回0，需要预热
            }
            // Assigned only after every counter was created, so a failure partway through leaves
            // the field null and UpdateCpuUsage returns at once.
            _cpuCounters = counters;

            // 每1秒更新一次CPU使用率
            _cpuUsageTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _cpuUsageTimer.Tick += (s, e) => UpdateCpuUsage();
            _cpuUsageTimer.Start();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads each counter, animates the matching card's load bar and sets its percentage text.
    /// Counter index i is looked up in _coreCards as thread bit i, and indexes with no card are
    /// skipped. The loop stops at the smaller of the thread count and the counter array length. Any
    /// exception silently ends this tick, and the next tick tries again.
    /// </summary>
    private void UpdateCpuUsage()
    {
        if (_cpuCounters == null)
        {
            return;
        }

        try
        {
            // 更新每个核心的CPU使用率
            for (int i = 0; i < _topo.LogicalCores && i < _cpuCounters.Length; i++)
            {
                // A null counter is shown as 0% load.
                double usage = _cpuCounters[i]?.NextValue() ?? 0f;

                // 更新卡片中的CPU使用率显示
                if (_coreCards.TryGetValue(i, out var card))
                {
                    if (card.Child is Grid grid)
                    {
                        foreach (var child in grid.Children)
                        {
                            // The load bar is found by its tag; the indicator pill is also a
                            // Border but carries a different tag, so it falls through here.
                            if (child is Border cpuBar && cpuBar.Tag?.ToString() == AppStrings.UsageBarTag())
                            {
                                // Bar height scales to 40 px at 100%: 50% gives 40*50/100 = 20 px.
                                // The card is 48 px tall and clips its content, so the bar grows
                                // down from the top edge.
                                var height = 40 * usage / 100;
                                var animation = new System.Windows.Media.Animation.DoubleAnimation
                                {
                                    To = height,
                                    Duration = TimeSpan.FromMilliseconds(300),
                                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                                };
                                // With no From value, the animation starts at the bar's current
                                // animated height, so successive ticks glide instead of jumping.
                                cpuBar.BeginAnimation(System.Windows.FrameworkElement.HeightProperty, animation);
                            }
                            else if (child is StackPanel sp)
                            {
                                // 更新CPU百分比文本
                                foreach (var spChild in sp.Children)
                                {
                                    if (spChild is TextBlock tb && tb.Tag?.ToString() == AppStrings.CpuTextTag())
                                    {
                                        // This runs every tick and replaces the foreground
                                        // UpdateCoreCardStyle set for the selected or unselected
                                        // look, so after the first tick the text color reflects
                                        // load rather than selection.
                                        tb.Text = usage.ToString(AppStrings.UsageFormat()) + AppStrings.PercentSuffix();

                                        // 根据使用率改变颜色
                                        if (usage > 80)
                                        {
                                            tb.Foreground = System.Windows.Media.Brushes.OrangeRed;
                                        }
                                        else if (usage > 50)
                                        {
                                            tb.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                                        }
                                        else
                                        {
                                            tb.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            // 忽略CPU监控错误
        }
    }

    /// <summary>
    /// Rebuilds the whole card area from the topology: one section for physical cores
    /// CoreMaskMapper classes as P-cores and one for the rest, each with a header and a wrapping
    /// row of physical-core groups. The four collections are cleared first, so a repeat call leaves
    /// no stale checkboxes whose bits would still feed GetMaskFromCards.
    /// </summary>
    private void BuildCoreCards()
    {
        CoresPanel.Children.Clear();
        _coreBoxes.Clear();
        _coreBits.Clear();
        _coreCards.Clear();

        // P-Core section
        var pPhys = CoreMaskMapper.AllPhysIds(_topo).Where(id => CoreMaskMapper.IsPCore(_topo, id)).ToList();
        // A section is left out entirely when no physical core falls into it.
        if (pPhys.Count > 0)
        {
            var pHeader = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            pHeader.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(Color.FromRgb(168, 85, 247)), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // The header shows the physical-core count, then the total thread count; for example,
            // 6 physical cores with two bits each give 6 and 12.
            pHeader.Children.Add(new TextBlock
            {
                Text = AppStrings.PCoreHeaderPrefix() + pPhys.Count + AppStrings.CoreCountSeparator() + pPhys.Sum(id => CoreMaskMapper.BitsOfPhysId(_topo, id).Count) + AppStrings.ThreadCountSuffix(),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            CoresPanel.Children.Add(pHeader);

            var pWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            foreach (var physId in pPhys)
            {
                pWrap.Children.Add(CreatePhysCoreGroup(physId, isE: false));
            }
            CoresPanel.Children.Add(pWrap);
        }

        // E-Core section
        var ePhys = CoreMaskMapper.AllPhysIds(_topo).Where(id => !CoreMaskMapper.IsPCore(_topo, id)).ToList();
        // ePhys is the complement of the P filter, so every physical id lands in exactly one of
        // the two sections.
        if (ePhys.Count > 0)
        {
            var eHeader = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            eHeader.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(Color.FromRgb(251, 146, 60)), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            eHeader.Children.Add(new TextBlock
            {
                Text = AppStrings.ECoreHeaderPrefix() + ePhys.Count + AppStrings.CoreCountSeparator() + ePhys.Sum(id => CoreMaskMapper.BitsOfPhysId(_topo, id).Count) + AppStrings.ThreadCountSuffix(),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            CoresPanel.Children.Add(eHeader);

            var eWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            foreach (var physId in ePhys)
            {
                eWrap.Children.Add(CreatePhysCoreGroup(physId, isE: true));
            }
            CoresPanel.Children.Add(eWrap);
        }
    }

    /// <summary>
    /// Builds the framed group for one physical core, with one card per thread bit in
    /// CoreMaskMapper's order. Each card gets a hidden CheckBox that starts checked and is
    /// registered in _coreBoxes, _coreBits and _coreCards. Clicking the card flips that checkbox,
    /// restyles the card and refreshes the count line.
    /// </summary>
    private Border CreatePhysCoreGroup(int physId, bool isE)
    {
        var bits = CoreMaskMapper.BitsOfPhysId(_topo, physId);

        var groupBorder = new Border
        {
            Background = new LinearGradientBrush(
                Color.FromArgb(64, 0, 0, 0),
                Color.FromArgb(26, 0, 0, 0),
                90),
            BorderBrush = new SolidColorBrush(Color.FromArgb(13, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(5),
            Margin = new Thickness(0, 0, 8, 8),
            ToolTip = AppStrings.PhysCoreTooltipPrefix() + (isE ? AppStrings.ECoreLabel() : AppStrings.PCoreLabel()) + physId + AppStrings.ThreadListPrefix() + string.Join(AppStrings.ThreadListSeparator(), bits)
        };

        var card = groupBorder;

        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Position of the thread within this physical core, shown as the T label; it is
        // independent of the bit number.
        int threadIdx = 0;
        foreach (var bit in bits)
        {
            var coreCard = CreateLogicalCoreCard(physId, bit, isE, threadIdx);
            panel.Children.Add(coreCard);

            // Collapsed, so it only stores state; Tag holds the bit as a boxed int, which the P/E
            // quick-select handlers unbox with an int cast.
            var cb = new CheckBox
            {
                IsChecked = true,
                Visibility = Visibility.Collapsed,
                Tag = bit
            };
            _coreBoxes.Add(cb);
            _coreBits.Add(bit);
            // If the same bit appeared under two physical cores, the later card would replace the
            // earlier one here while both checkboxes stayed in the lists.
            _coreCards[bit] = coreCard;

            // The lambda captures this iteration's cb, coreCard and isE, so each card toggles only
            // its own checkbox.
            coreCard.MouseLeftButtonUp += (s, e) =>
            {
                cb.IsChecked = !cb.IsChecked;
                UpdateCoreCardStyle(coreCard, cb.IsChecked == true, isE);
                UpdateSelectedInfo();
            };

            // Styled as selected to match IsChecked = true; the constructor's ApplyMaskToCards
            // then brings both in line with the initial mask.
            UpdateCoreCardStyle(coreCard, true, isE);
            panel.Children.Add(cb);
            threadIdx++;
        }

        card.Child = panel;
        return card;
    }

    /// <summary>
    /// Creates the 40×48 card for one logical thread. Its Grid layers, back to front, the load bar
    /// (height 0, tagged for UpdateCpuUsage), the indicator pill, and a centered stack of chip
    /// icon, T label and percentage text. Every part that changes later carries a tag, so
    /// UpdateCoreCardStyle and UpdateCpuUsage can find it by walking the tree.
    /// </summary>
    private Border CreateLogicalCoreCard(int physId, int bit, bool isE, int threadIndex)
    {
        var border = new Border
        {
            Width = 40,
            Height = 48,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, threadIndex < CoreMaskMapper.BitsOfPhysId(_topo, physId).Count - 1 ? 2 : 0, 0),
            Cursor = Cursors.Hand,
            Tag = bit,
            ClipToBounds = true,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };

        // Initial dark background
        border.Background = new LinearGradientBrush(
            Color.FromRgb(23, 23, 31),
            Color.FromRgb(11, 11, 19),
            90);

        var topBarColor = isE ? Color.FromRgb(6, 182, 212) : Color.FromRgb(59, 130, 246);
        var borderColor = isE ? Color.FromRgb(21, 94, 117) : Color.FromRgb(30, 58, 95);
        border.BorderBrush = new SolidColorBrush(borderColor);

        var grid = new Grid();

        // Top colored bar
        var topBar = new Border
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Height = 0,
            Background = new LinearGradientBrush(
                Color.FromArgb(56, topBarColor.R, topBarColor.G, topBarColor.B),
                Color.FromArgb(15, topBarColor.R, topBarColor.G, topBarColor.B),
                90),
            Tag = AppStrings.UsageBarTag()
        };
        grid.Children.Add(topBar);

        // Thread indicator mark (top center pill)
        var indicator = new Border
        {
            Width = 14,
            Height = 2,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(0, 0, 2, 2),
            Tag = AppStrings.IndicatorTag()
        };
        grid.Children.Add(indicator);

        var stack = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        // Chip Icon
        var chipIcon = CreateChipIcon(20, isE);
        chipIcon.Margin = new Thickness(0, 0, 0, 1);
        stack.Children.Add(chipIcon);

        // Thread text (T0/T1)
        var threadText = new TextBlock
        {
            Text = AppStrings.ThreadTextPrefix() + threadIndex,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            FontSize = 6,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Tag = AppStrings.ThreadTextTag()
        };
        stack.Children.Add(threadText);

        // CPU Usage Percentage
        var cpuText = new TextBlock
        {
            Text = AppStrings.CpuTextInitial(),
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            FontSize = 6,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 1, 0, 0),
            Tag = AppStrings.CpuTextTag()
        };
        stack.Children.Add(cpuText);

        grid.Children.Add(stack);
        border.Child = grid;

        return border;
    }

    /// <summary>
    /// Draws the chip glyph from shapes on a Canvas laid out on a 24-unit grid and scaled to size.
    /// With size 20 the scale is 20/24 ≈ 0.833, so the 14-unit outer square becomes about 11.7 px,
    /// placed about 4.2 px from the top-left.
    /// </summary>
    private Grid CreateChipIcon(double size, bool isE)
    {
        var grid = new Grid { Width = size, Height = size };
        var strokeBrush = new SolidColorBrush(isE ? Color.FromRgb(14, 116, 144) : Color.FromRgb(75, 123, 191));

        // Tagged so UpdateCoreCardStyle can find this canvas and recolor its shapes.
        var svg = new Canvas { Width = size, Height = size, Tag = AppStrings.ChipCanvasTag() };

        // size is roughly 16 or 20. Scale SVG coordinates (designed for 24x24)
        double scale = size / 24.0;

        var outerRect = new DrawingRectangle { Width = 14 * scale, Height = 14 * scale, Stroke = strokeBrush, StrokeThickness = 1.1 * scale, RadiusX = 2 * scale, RadiusY = 2 * scale };
        Canvas.SetLeft(outerRect, 5 * scale);
        Canvas.SetTop(outerRect, 5 * scale);
        svg.Children.Add(outerRect);

        var middleRect = new DrawingRectangle { Width = 5 * scale, Height = 5 * scale, Stroke = strokeBrush, StrokeThickness = 1.1 * scale, RadiusX = 1 * scale, RadiusY = 1 * scale };
        Canvas.SetLeft(middleRect, 9.5 * scale);
        Canvas.SetTop(middleRect, 9.5 * scale);
        svg.Children.Add(middleRect);

        // A 1.6-unit dot placed at 11.2 is centered on 12, the middle of the 24-unit grid.
        var innerDot = new DrawingEllipse { Width = 1.6 * scale, Height = 1.6 * scale, Fill = strokeBrush };
        Canvas.SetLeft(innerDot, 11.2 * scale);
        Canvas.SetTop(innerDot, 11.2 * scale);
        svg.Children.Add(innerDot);

        // Eight pins given as (X1, Y1, X2, Y2), two per side at 9 and 15 along the edge. Each runs
        // from 2.5 to 5 or from 19 to 21.5, so it touches the outer square spanning 5 to 19.
        var pins = new[] {
            (9.0, 2.5, 9.0, 5.0),
            (15.0, 2.5, 15.0, 5.0),
            (9.0, 19.0, 9.0, 21.5),
            (15.0, 19.0, 15.0, 21.5),
            (2.5, 9.0, 5.0, 9.0),
            (2.5, 15.0, 5.0, 15.0),
            (19.0, 9.0, 21.5, 9.0),
            (19.0, 15.0, 21.5, 15.0)
        };

        foreach (var pin in pins)
        {
            var line = new DrawingLine
            {
                X1 = pin.Item1 * scale,
                Y1 = pin.Item2 * scale,
                X2 = pin.Item3 * scale,
                Y2 = pin.Item4 * scale,
                Stroke = strokeBrush,
                StrokeThickness = 1.1 * scale,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            svg.Children.Add(line);
        }

        grid.Children.Add(svg);
        return grid;
    }

    /// <summary>
    /// Recolors a card for its selected state and P/E theme. It first finds the indicator pill, T
    /// label, percentage text and chip canvas by their tags, skipping any it cannot find, then
    /// applies one of two fixed looks. The unselected look restores the border, background, chip
    /// and label colors that CreateLogicalCoreCard and CreateChipIcon start with.
    /// </summary>
    private void UpdateCoreCardStyle(Border card, bool selected, bool isE)
    {
        var topBarColor = isE ? Color.FromRgb(6, 182, 212) : Color.FromRgb(59, 130, 246);
        var accentLightColor = isE ? Color.FromRgb(103, 232, 249) : Color.FromRgb(147, 197, 253);

        var borderColorUnselected = isE ? Color.FromRgb(21, 94, 117) : Color.FromRgb(30, 58, 95);
        var borderColorSelected = isE ? Color.FromRgb(14, 116, 144) : Color.FromRgb(37, 99, 235);

        // topBar ends up holding the border tagged IndicatorTag, the pill; the load bar, tagged
        // UsageBarTag, is left to UpdateCpuUsage.
        Border? topBar = null;
        TextBlock? threadText = null;
        TextBlock? cpuText = null;
        Canvas? chipCanvas = null;

        if (card.Child is Grid chipGrid)
        {
            foreach (var child in chipGrid.Children)
            {
                if (child is Border b && b.Tag?.ToString() == AppStrings.IndicatorTag())
                    topBar = b;
                if (child is StackPanel sp)
                {
                    foreach (var spChild in sp.Children)
                    {
                        if (spChild is TextBlock tb && tb.Tag?.ToString() == AppStrings.ThreadTextTag())
                            threadText = tb;
                        if (spChild is TextBlock ctb && ctb.Tag?.ToString() == AppStrings.CpuTextTag())
                            cpuText = ctb;
                        if (spChild is Grid cg)
                        {
                            foreach (var gChild in cg.Children)
                            {
                                if (gChild is Canvas c && c.Tag?.ToString() == AppStrings.ChipCanvasTag())
                                    chipCanvas = c;
                            }
                        }
                    }
                }
            }
        }

        if (selected)
        {
            card.BorderBrush = new SolidColorBrush(borderColorSelected);
            card.Background = new LinearGradientBrush(
                Color.FromArgb(33, topBarColor.R, topBarColor.G, topBarColor.B),
                Color.FromArgb(10, topBarColor.R, topBarColor.G, topBarColor.B),
                90);
            // Zero depth gives an even glow around the card rather than an offset shadow.
            card.Effect = new DropShadowEffect
            {
                Color = topBarColor,
                Opacity = 0.25,
                BlurRadius = 20,
                ShadowDepth = 0
            };

            if (topBar != null)
            {
                // Stops run transparent, solid at the middle, then transparent again; angle 0
                // makes the fade horizontal across the pill.
                var topBarGradient = new GradientStopCollection();
                topBarGradient.Add(new GradientStop(Color.FromArgb(0, accentLightColor.R, accentLightColor.G, accentLightColor.B), 0.0));
                topBarGradient.Add(new GradientStop(accentLightColor, 0.5));
                topBarGradient.Add(new GradientStop(Color.FromArgb(0, accentLightColor.R, accentLightColor.G, accentLightColor.B), 1.0));
                topBar.Background = new LinearGradientBrush(topBarGradient, 0.0);
            }

            if (chipCanvas != null)
            {
                foreach (var child in chipCanvas.Children)
                {
                    if (child is DrawingRectangle r)
                        r.Stroke = new SolidColorBrush(accentLightColor);
                    if (child is DrawingLine l)
                        l.Stroke = new SolidColorBrush(accentLightColor);
                    if (child is DrawingEllipse d)
                        d.Fill = new SolidColorBrush(accentLightColor);
                }
            }

            if (threadText != null)
                threadText.Foreground = Brushes.White;

            if (cpuText != null)
                cpuText.Foreground = new SolidColorBrush(isE
                    ? Color.FromRgb(34, 211, 238)   // cyan-400
                    : Color.FromRgb(96, 165, 250)); // blue-400
        }
        else
        {
            card.BorderBrush = new SolidColorBrush(borderColorUnselected);
            card.Background = new LinearGradientBrush(
                Color.FromRgb(23, 23, 31),
                Color.FromRgb(11, 11, 19),
                90);
            // Clearing the effect removes the glow entirely.
            card.Effect = null;

            if (topBar != null)
                topBar.Background = Brushes.Transparent;

            if (chipCanvas != null)
            {
                var strokeBrush = new SolidColorBrush(isE ? Color.FromRgb(14, 116, 144) : Color.FromRgb(75, 123, 191));
                foreach (var child in chipCanvas.Children)
                {
                    if (child is DrawingRectangle r)
                        r.Stroke = strokeBrush;
                    if (child is DrawingLine l)
                        l.Stroke = strokeBrush;
                    if (child is DrawingEllipse d)
                        d.Fill = strokeBrush;
                }
            }

            if (threadText != null)
                threadText.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));

            if (cpuText != null)
                cpuText.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
        }
    }

    /// <summary>
    /// Sets each checkbox from the bit it stands for and restyles its card. For example, mask 5
    /// (bits 0 and 2) checks the threads whose bit is 0 or 2 and unchecks the rest. The P/E theme
    /// is looked up from the thread's physical core.
    /// </summary>
    private void ApplyMaskToCards(ulong mask)
    {
        for (int i = 0; i < _coreBoxes.Count; i++)
        {
            // Thread bits are expected in 0–63, because a ulong shift uses only the low six bits
            // of its count.
            var isChecked = (mask & (1UL << _coreBits[i])) != 0;
            _coreBoxes[i].IsChecked = isChecked;
            if (_coreCards.TryGetValue(_coreBits[i], out var card))
            {
                // 需要知道该逻辑核心属于哪一个物理核，以决定主题色
                var physId = CoreMaskMapper.PhysIdOfThreadBit(_topo, _coreBits[i]);
                var isE = !CoreMaskMapper.IsPCore(_topo, physId);
                UpdateCoreCardStyle(card, isChecked, isE);
            }
        }
    }

    /// <summary>
    /// ORs in the bit of every checked box, so checking the threads with bits 1 and 3 yields 2 | 8
    /// = 10; with nothing checked the result is 0.
    /// </summary>
    private ulong GetMaskFromCards()
    {
        ulong mask = 0;
        for (int i = 0; i < _coreBoxes.Count; i++)
        {
            if (_coreBoxes[i].IsChecked == true)
            {
                mask |= (1UL << _coreBits[i]);
            }
        }
        return mask;
    }

    /// <summary>
    /// Counts the set bits in the current mask by testing all 64 positions (mask 10 gives 2) and
    /// writes the count into the line beside the quick-select buttons.
    /// </summary>
    private void UpdateSelectedInfo()
    {
        var mask = GetMaskFromCards();
        var count = 0;
        for (int i = 0; i < 64; i++)
        {
            if ((mask & (1UL << i)) != 0)
            {
                count++;
            }
        }
        SelectedInfo.Text = AppStrings.SelectedInfoPrefix() + count + AppStrings.SelectedInfoSuffix();
    }

    /// <summary>
    /// Checks every thread and restyles every card; iterating _coreCards covers the same bits as
    /// _coreBoxes, since both are filled together.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in _coreBoxes)
            cb.IsChecked = true;

        foreach (var item in _coreCards)
        {
            var physId = CoreMaskMapper.PhysIdOfThreadBit(_topo, item.Key);
            var isE = !CoreMaskMapper.IsPCore(_topo, physId);
            UpdateCoreCardStyle(item.Value, true, isE);
        }

        UpdateSelectedInfo();
    }

    /// <summary>
    /// Checks exactly the threads CoreMaskMapper reports as P-core threads and clears the rest.
    /// Selection uses IsPCoreThread on the bit, while the card theme comes from IsPCore of the
    /// thread's physical core, so the two are computed separately.
    /// </summary>
    private void SelectPCore_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in _coreBoxes)
        {
            // Unboxing requires the Tag to be an int, which CreatePhysCoreGroup always stores.
            var bit = (int)cb.Tag;
            var isP = CoreMaskMapper.IsPCoreThread(_topo, bit);
            cb.IsChecked = isP;
            if (_coreCards.TryGetValue(bit, out var card))
            {
                var physId = CoreMaskMapper.PhysIdOfThreadBit(_topo, bit);
                var isE = !CoreMaskMapper.IsPCore(_topo, physId);
                UpdateCoreCardStyle(card, isP, isE);
            }
        }
        UpdateSelectedInfo();
    }

    /// <summary>
    /// Mirror of SelectPCore_Click: every thread not reported as a P-core thread is checked, and
    /// the rest are cleared.
    /// </summary>
    private void SelectECore_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in _coreBoxes)
        {
            var bit = (int)cb.Tag;
            var isE = !CoreMaskMapper.IsPCoreThread(_topo, bit);
            cb.IsChecked = isE;
            if (_coreCards.TryGetValue(bit, out var card))
            {
                var physId = CoreMaskMapper.PhysIdOfThreadBit(_topo, bit);
                var isEcore = !CoreMaskMapper.IsPCore(_topo, physId);
                UpdateCoreCardStyle(card, isE, isEcore);
            }
        }
        UpdateSelectedInfo();
    }

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog; on a window shown any other
    /// way, the setter throws.
    /// </summary>
    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Reads the mask once; an empty selection shows a warning and returns with the window still
    /// open and DialogResult unset, so the user can pick threads or cancel.
    /// </summary>
    private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
    {
        SelectedMask = GetMaskFromCards();
        if (SelectedMask == 0)
        {
            MessageBox.Show(AppStrings.NoCoreSelectedMessage(), AppStrings.WarningTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 使用最高进程优先级和最高内存优先级
        SelectedPriority = ProcessPriorityClass.High;
        // These values are written on every confirm regardless of earlier values, so each
        // confirmed dialog returns the same three settings alongside the chosen mask.
        SelectedMemPriority = 4;
        SelectedNetPriority = 0;

        // True tells the caller of ShowDialog that SelectedMask and the priority properties now
        // hold the confirmed choice.
        DialogResult = true;
        Close();
    }
}
