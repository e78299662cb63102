/*
 * A modal preview of a tuning strategy for one process. It lists the core binding and the process,
 * memory and network priority levels, and flags risky combinations. The constructor fills the
 * settings rows first and then the risk panel, both built in code. Priority indexes map to fixed
 * label arrays, and out-of-range indexes fall back to a default label. The caller reads
 * IsConfirmed after the window closes; only the Confirm button sets it to true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Views
{
    public partial class StrategyConfirmWindow : Window
    {
        /// <summary>
        /// Defaults to false, so closing through the title bar or Esc counts as a cancel.
        /// </summary>
        public bool IsConfirmed { get; private set; }

        public StrategyConfirmWindow(string procName, string coreInfo, int procPriorityIndex, int memPriorityIndex, int netPriorityIndex)
        {
            InitializeComponent();
            ProcNameText.Text = b.hu.bhk() + procName;
            BuildSettings(coreInfo, procPriorityIndex, memPriorityIndex, netPriorityIndex);
            // Both builders append to panels, so they must run exactly once, here.
            BuildRiskWarnings(procPriorityIndex, memPriorityIndex, netPriorityIndex, coreInfo);
        }

        /// <summary>构建设置预览（绑核/进程/内存/网络四项）</summary>
        private void BuildSettings(string coreInfo, int procPrio, int memPrio, int netPrio)
        {
            // Valid process indexes are 0–5; the memory and network arrays hold 0–4.
            string[] procNames = { b.hu.bdg(), b.hu.bdh(), b.hu.bdi(), b.hu.bdj(), b.hu.bdk(), b.hu.bdl() };
            string[] memNames = { b.hu.bnu(), b.hu.bkp(), b.hu.bdn(), b.hu.bdk(), b.hu.bdj() };
            string[] netNames = { b.hu.bnv(), b.hu.bdo(), b.hu.bdh(), b.hu.bnw(), b.hu.bdj() };

            AddSettingRow(b.hu.bnx(), coreInfo);
            // Out-of-range indexes such as -1 or 6 fall back to a label. Each fallback is the same
            // call used by one array entry: process matches procNames[1], memory memNames[2] and
            // network netNames[2].
            AddSettingRow(b.hu.bny(), procPrio >= 0 && procPrio < procNames.Length ? procNames[procPrio] : b.hu.bdh());
            AddSettingRow(b.hu.bnz(), memPrio >= 0 && memPrio < memNames.Length ? memNames[memPrio] : b.hu.bdn());
            AddSettingRow(b.hu.boa(), netPrio >= 0 && netPrio < netNames.Length ? netNames[netPrio] : b.hu.bdh());
        }

        private void AddSettingRow(string label, string value)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // A fixed 100-pixel label column and a star-sized value column keep the rows aligned;
            // values wrap within the second column.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var l = new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(l, 0);

            var v = new TextBlock
            {
                Text = value,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(v, 1);

            row.Children.Add(l);
            row.Children.Add(v);
            SettingsPanel.Children.Add(row);
        }

        /// <summary>分析配置设置，生成风险提示</summary>
        private void BuildRiskWarnings(int procPrio, int memPrio, int netPrio, string coreInfo)
        {
            // Each risk pairs a level string with a message. The level strings are the same calls
            // the colour switch below compares against.
            var risks = new System.Collections.Generic.List<(string level, string message)>();

            // 进程优先级风险预警
            if (procPrio == 0)
                risks.Add((b.hu.bdh(), b.hu.bob()));
            else if (procPrio == 5)
                risks.Add((b.hu.bkq(), b.hu.boc()));

            // 内存优先级风险预警
            if (memPrio == 0)
                risks.Add((b.hu.bkq(), b.hu.bod()));

            // 网络优先级风险预警
            if (netPrio == 0)
                risks.Add((b.hu.bkp(), b.hu.boe()));

            // 绑核风险预警
            if (coreInfo.Contains(b.hu.bof()) &&
                !coreInfo.Contains(b.hu.bog()))
                risks.Add((b.hu.bkq(), b.hu.boh()));

            // 如果没有风险
            if (risks.Count == 0)
            {
                // With no risks, the orange border turns green, a single line is shown and the
                // method returns before the count summary.
                RiskBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                var okText = new TextBlock
                {
                    Text = b.hu.boi(),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153)),
                    FontWeight = FontWeights.SemiBold
                };
                RiskPanel.Children.Add(okText);
                return;
            }

            // 生成风险提示
            foreach (var (level, message) in risks)
            {
                // Colours are chosen by comparing the level against the same calls used when
                // adding risks, so the two must stay in step; b.hu.bkp() and any other value fall
                // to blue.
                var color = level switch
                {
                    var l when l == b.hu.bdh() => Color.FromRgb(239, 68, 68),   // red
                    var l when l == b.hu.bkq() => Color.FromRgb(245, 158, 11),  // orange
                    _ => Color.FromRgb(96, 165, 250)                             // blue
                };

                var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

                // The level is wrapped between b.hu.azj() and b.hu.boj() to form the label.
                var levelLabel = new TextBlock
                {
                    Text = b.hu.azj() + level + b.hu.boj(),
                    FontSize = 11,
                    Foreground = new SolidColorBrush(color),
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 2)
                };
                panel.Children.Add(levelLabel);

                var msg = new TextBlock
                {
                    Text = message,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 16
                };
                panel.Children.Add(msg);

                RiskPanel.Children.Add(panel);
            }

            // 添加总体提示
            var overall = new TextBlock
            {
                Text = b.hu.bok() + risks.Count + b.hu.bol(),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontStyle = FontStyles.Italic
            };
            // The summary line includes risks.Count, for example 2 when procPrio is 0 and netPrio
            // is 0.
            RiskPanel.Children.Add(overall);
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // The result is set before Close so the caller sees it once the dialog returns;
            // IsDefault also routes Enter here.
            IsConfirmed = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // IsCancel on the button routes Esc here too, keeping the result false.
            IsConfirmed = false;
            Close();
        }
    }
}
