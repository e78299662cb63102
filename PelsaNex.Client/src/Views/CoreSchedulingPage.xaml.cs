/*
 * Builds the core-selection panel from the topology in `_topo`: `BuildCoreChecks` asks
 * `CoreMaskMapper` for the physical core ids and splits them with `IsPCore` into a performance
 * section and an efficiency section. Each physical core becomes a group from
 * `CreatePhysCoreGroup`, holding one card per logical bit, drawn by `CreateLogicalCoreCard` and
 * `CreateChipIcon`. Each card is paired with a hidden checkbox whose `Tag` holds the bit. The
 * checkboxes go into `_coreBoxes`, the bits into the parallel `_coreBoxBits` at the same index,
 * and the cards into `_coreCards` under their bit. Clicking a card flips its checkbox, restyles
 * the card and refreshes the selected-core text, so the checkbox states are what later selection
 * code reads.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using PelsaNex.Client.ViewModels;
using PelsaNex.Client.Services;
using PelsaNex.Client.Infrastructure;
using MessageBox = HandyControl.Controls.MessageBox;
using Button = System.Windows.Controls.Button;
using Resources = PelsaNex.Client.Resources.Strings;
using System.Windows.Threading;

namespace PelsaNex.Client.Views
{
    public partial class CoreSchedulingPage : UserControl
    {
        #region Fields
        private bool _ccdInitialized;
        private bool _autoLogCollapsed;
        private string? _manualSelectedExe;
        private string? _manualSelectedName;
        /// <summary>
        /// Starts with all 64 bits set, so every logical processor a `ulong` mask can address is
        /// included until this field is changed.
        /// </summary>
        private ulong _highlightMask = 0xFFFFFFFFFFFFFFFFUL;
        private int _selectedCcd = -1;

        private DispatcherTimer? _autoDetectTimer;
        private bool _isAutoDetecting = false;
        private DispatcherTimer? _procRefreshTimer;
        private DispatcherTimer? _cpuUsageTimer;
        private PerformanceCounter[]? _cpuCounters;
        #endregion

        private bool _initialized;

        /// <summary>
        /// Safe to call again after `_topo` changes, because it first empties the panel and all
        /// three lookup collections; without that, a rebuild would leave stale checkboxes in
        /// `_coreBoxes` alongside the new ones.
        /// </summary>
        private void BuildCoreChecks()
        {
            CoresWrapPanel.Children.Clear();
            _coreBoxes.Clear();
            _coreBoxBits.Clear();
            _coreCards.Clear();

            int physCount = CoreMaskMapper.AllPhysIds(_topo).Count;
            int logicalCount = _topo.LogicalCores;

            HtStatusText.Text = logicalCount <= physCount
                ? $"{physCount}{logicalCount}"
                : $"{physCount}{logicalCount}";

            // The two queries split the same id list by `IsPCore`, so every physical core lands in
            // exactly one section. If `IsPCore` is false for all ids, only the efficiency section
            // is drawn.
            var pCores = CoreMaskMapper.AllPhysIds(_topo).Where(id => CoreMaskMapper.IsPCore(_topo, id)).ToList();
            var eCores = CoreMaskMapper.AllPhysIds(_topo).Where(id => !CoreMaskMapper.IsPCore(_topo, id)).ToList();

            CoreSubtitle.Text = $"{_topo.CpuName}{pCores.Count}{eCores.Count}{logicalCount}";
            SelectedCoreInfo.Text = $"{logicalCount}";

            // The performance section alone gets a 12-unit bottom margin, which separates it from
            // the efficiency section drawn below it.
            if (pCores.Count > 0)
            {
                var section = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
                var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                var headerColor = Color.FromRgb(168, 85, 247);
                header.Children.Add(new Border
                {
                    Width = 8,
                    Height = 8,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(headerColor),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The header shows the core count followed by the total logical threads, summed
                // over each core's bit list; for example, 8 performance cores with 2 bits each
                // give 8 and 16.
                header.Children.Add(new TextBlock
                {
                    Text = $"{pCores.Count}{pCores.Sum(id => CoreMaskMapper.BitsOfPhysId(_topo, id).Count)}",
                    Foreground = new SolidColorBrush(headerColor),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                });
                section.Children.Add(header);

                var groups = new WrapPanel();
                foreach (int physId in pCores)
                    groups.Children.Add(CreatePhysCoreGroup(physId, false));
                section.Children.Add(groups);
                CoresWrapPanel.Children.Add(section);
            }

            // Same layout as the performance section but with the orange header colour, and `isE`
            // is passed as true so the groups use the efficiency palette.
            if (eCores.Count > 0)
            {
                var section = new StackPanel();
                var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                var headerColor = Color.FromRgb(251, 146, 60);
                header.Children.Add(new Border
                {
                    Width = 8,
                    Height = 8,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(headerColor),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                header.Children.Add(new TextBlock
                {
                    Text = $"{eCores.Count}{eCores.Sum(id => CoreMaskMapper.BitsOfPhysId(_topo, id).Count)}",
                    Foreground = new SolidColorBrush(headerColor),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                });
                section.Children.Add(header);

                var groups = new WrapPanel();
                foreach (int physId in eCores)
                    groups.Children.Add(CreatePhysCoreGroup(physId, true));
                section.Children.Add(groups);
                CoresWrapPanel.Children.Add(section);
            }
        }

        /// <summary>
        /// Returns a transparent, borderless wrapper whose only visible parts are the label pill
        /// and the row of thread cards. The 10-unit right and bottom margins space the groups apart
        /// inside the `WrapPanel`.
        /// </summary>
        private Border CreatePhysCoreGroup(int physId, bool isE)
        {
            List<int> bits = CoreMaskMapper.BitsOfPhysId(_topo, physId);

            var group = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 10, 10)
            };
            group.ToolTip = $"{(isE ? "" : "")}{physId}{string.Join("", bits)}";

            var content = new StackPanel { Orientation = Orientation.Vertical };
            // `accent` tints the label pill; the alpha values 26 and 51 give roughly 10% and 20%
            // opacity for the fill and the outline.
            var accent = isE ? Color.FromRgb(34, 211, 238) : Color.FromRgb(96, 165, 250);

            var label = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(26, accent.R, accent.G, accent.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(51, accent.R, accent.G, accent.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(0, 0, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            label.Child = new TextBlock
            {
                Text = $"{(isE ? "" : "")}{physId}",
                Foreground = new SolidColorBrush(accent),
                FontSize = 10,
                FontWeight = FontWeights.Bold
            };
            content.Children.Add(label);

            var threads = new StackPanel { Orientation = Orientation.Horizontal };
            int threadIndex = 0;
            // `threadIndex` counts the position within this core's bit list, which is distinct
            // from the bit itself; for bits [4, 5] the cards get indices 0 and 1 but `Tag` values
            // 4 and 5.
            foreach (int bit in bits)
            {
                var coreCard = CreateLogicalCoreCard(physId, bit, isE, threadIndex);
                threads.Children.Add(coreCard);

                // Every thread starts checked, so on a fresh build all cores are selected. The
                // checkbox is collapsed and takes no layout space; it only holds the state.
                var cb = new CheckBox
                {
                    IsChecked = true,
                    Visibility = Visibility.Collapsed,
                    Tag = bit
                };
                cb.ToolTip = !isE ? $"{physId}{bit}" : $"{physId}{bit}";

                // `_coreBoxes` and `_coreBoxBits` are appended together, so the same index in both
                // lists refers to the same thread.
                _coreBoxes.Add(cb);
                _coreBoxBits.Add(bit);
                _coreCards[bit] = coreCard;

                // `cb` and `coreCard` are declared inside the loop body, so each handler closes
                // over its own pair. Because `cb` starts at true, each click alternates it between
                // true and false.
                coreCard.MouseLeftButtonUp += (s, e) =>
                {
                    cb.IsChecked = !cb.IsChecked;
                    UpdateCoreCardStyle(coreCard, cb.IsChecked == true, isE);
                    UpdateSelectedCoreInfo();
                };

                // Applies the selected style at once so the card's first appearance matches the
                // checkbox's initial true state.
                UpdateCoreCardStyle(coreCard, true, isE);
                threads.Children.Add(cb);
                threadIndex++;
            }

            content.Children.Add(threads);
            group.Child = content;
            return group;
        }

        /// <summary>
        /// Produces a 40x48 card holding a top bar and a centered chip icon above the thread index.
        /// `Tag` carries the logical bit so the card can be matched back to its checkbox.
        /// </summary>
        private Border CreateLogicalCoreCard(int physId, int bit, bool isE, int threadIndex)
        {
            var card = new Border
            {
                Width = 40,
                Height = 48,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, threadIndex < CoreMaskMapper.BitsOfPhysId(_topo, physId).Count - 1 ? 2 : 0, 0),
                Cursor = Cursors.Hand,
                Tag = bit,
                ClipToBounds = true,
                Background = new LinearGradientBrush(Color.FromRgb(23, 23, 31), Color.FromRgb(11, 11, 19), 90)
            };

            var borderColor = isE ? Color.FromRgb(21, 94, 117) : Color.FromRgb(30, 58, 95);
            card.BorderBrush = new SolidColorBrush(borderColor);

            var grid = new Grid();

            // The bar starts transparent, so it is invisible until its `Background` is changed
            // elsewhere.
            var topBar = new Border
            {
                Width = 14,
                Height = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(0, 0, 2, 2),
                Tag = b.hu.bcz()
            };
            grid.Children.Add(topBar);

            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var chip = CreateChipIcon(20, isE);
            chip.Margin = new Thickness(0, 0, 0, 1);
            stack.Children.Add(chip);

            var threadLabel = new TextBlock
            {
                Text = $"{threadIndex}",
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 6,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Tag = b.hu.bdb()
            };
            stack.Children.Add(threadLabel);

            grid.Children.Add(stack);
            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Draws a chip glyph on a 24-unit design grid and scales every coordinate by `size / 24`;
        /// at size 20 the scale is about 0.833, so the 14-unit body becomes about 11.7 units wide.
        /// </summary>
        private Grid CreateChipIcon(double size, bool isE)
        {
            var root = new Grid { Width = size, Height = size };
            var brush = new SolidColorBrush(isE ? Color.FromRgb(14, 116, 144) : Color.FromRgb(75, 123, 191));

            var canvas = new Canvas { Width = size, Height = size, Tag = b.hu.bdc() };
            double scale = size / 24.0;

            var body = new Rectangle
            {
                Width = 14 * scale,
                Height = 14 * scale,
                Stroke = brush,
                StrokeThickness = 1.1 * scale,
                RadiusX = 2 * scale,
                RadiusY = 2 * scale
            };
            // The body spans 5 to 19 on both axes, so its center is at 12, the middle of the
            // 24-unit grid.
            Canvas.SetLeft(body, 5 * scale);
            Canvas.SetTop(body, 5 * scale);
            canvas.Children.Add(body);

            var die = new Rectangle
            {
                Width = 5 * scale,
                Height = 5 * scale,
                Stroke = brush,
                StrokeThickness = 1.1 * scale,
                RadiusX = 1 * scale,
                RadiusY = 1 * scale
            };
            // 9.5 plus half of the 5-unit width puts the die's center at 12, matching the body.
            Canvas.SetLeft(die, 9.5 * scale);
            Canvas.SetTop(die, 9.5 * scale);
            canvas.Children.Add(die);

            var dot = new Ellipse
            {
                Width = 1.6 * scale,
                Height = 1.6 * scale,
                Fill = brush
            };
            // 11.2 plus half of the 1.6-unit diameter also centers the dot at 12.
            Canvas.SetLeft(dot, 11.2 * scale);
            Canvas.SetTop(dot, 11.2 * scale);
            canvas.Children.Add(dot);

            // Each row is x1, y1, x2, y2 in grid units, with two pins per side at 9 and 15. Inner
            // ends stop at 5 or 19, the body's edges, and outer ends reach 2.5 or 21.5.
            double[,] pins =
            {
                { 9, 2.5, 9, 5 }, { 15, 2.5, 15, 5 },
                { 9, 19, 9, 21.5 }, { 15, 19, 15, 21.5 },
                { 2.5, 9, 5, 9 }, { 2.5, 15, 5, 15 },
                { 19, 9, 21.5, 9 }, { 19, 15, 21.5, 15 }
            };
            // The bound of 8 matches the eight rows of `pins`; adding a pin row requires raising
            // it.
            for (int i = 0; i < 8; i++)
            {
                var pin = new Line
                {
                    X1 = pins[i, 0] * scale,
                    Y1 = pins[i, 1] * scale,
                    X2 = pins[i, 2] * scale,
                    Y2 = pins[i, 3] * scale,
                    Stroke = brush,
                    StrokeThickness = 1.1 * scale,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                canvas.Children.Add(pin);
            }

            root.Children.Add(canvas);
            return root;
        }
    }
}
