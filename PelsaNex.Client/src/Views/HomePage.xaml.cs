/*
 * Shows up to five announcement cards built in code. Server announcements are preferred, and a
 * single built-in entry is used when the fetch fails, throws or returns nothing. The footer
 * buttons open a chat link for the community group, copy the group number with brief visual
 * feedback, or open the feedback dialog as a modal owned by the hosting window. When the shell
 * cannot launch the chat link, the number is copied instead.
 */
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Views;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Shared by the chat link and the clipboard copy, so both always use the same group number.
    /// </summary>
    private const string QQNumber = "123456789";

    public HomePage()
    {
        InitializeComponent();
        // Runs on every Loaded event, so adding the page back to the visual tree reloads and
        // re-renders the list.
        Loaded += (_, _) => LoadAnnouncements();
    }

    private async void LoadAnnouncements()
    {
        // 优先从服务端拉取公告
        try
        {
            var (success, list, _) = await ApiService.Instance.GetAnnouncementsAsync();
            // An unsuccessful or empty result falls through to the built-in list, just as an
            // exception does.
            if (success && list != null && list.Count > 0)
            {
                RenderAnnouncements(list);
                return;
            }
        }
        catch { }
        // 服务端不可用时使用本地兜底公告
        RenderAnnouncements(new System.Collections.Generic.List<AnnouncementItemDto>
        {
            new AnnouncementItemDto { Title = "欢迎使用奈恩 AAA游戏工具箱", Content = "1、新增快捷组件面板可以一键快速秒开部分精准工具 2、在设置界面里配置好自己喜欢的预设一键秒开", CreatedAt = new System.DateTime(2026,10,20) },
        });
    }

    private void RenderAnnouncements(System.Collections.Generic.List<AnnouncementItemDto> list)
    {
        AnnouncementPanel.Children.Clear();
        // The count shows the full list size even though at most five cards are rendered, e.g. 8
        // announcements display "8 条" with five cards.
        AnnouncementCount.Text = $"{list.Count} 条";
        foreach (var item in list.Take(5))
        {
            var title   = string.IsNullOrWhiteSpace(item.Title)   ? "公告" : item.Title.Trim();
            var content = (item.Content ?? "").Trim();
            // A 50-character body shows its first 42 characters followed by "...", while a body of
            // 42 characters or fewer is kept whole.
            if (content.Length > 42) content = content.Substring(0, 42) + "...";

            var card   = new Border  { Background = new SolidColorBrush(Color.FromRgb(15, 15, 26)),
                                        CornerRadius = new System.Windows.CornerRadius(8), Padding = new System.Windows.Thickness(12, 10, 12, 10), Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            var inner  = new StackPanel();
            var header = new DockPanel();
            var titleTb = new TextBlock { Text = title, FontSize = 13, FontWeight = System.Windows.FontWeights.Bold,
                                           Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)) };
            // The custom format's "/" is replaced by the current culture's date separator, and the
            // year is never shown.
            var dateTb  = new TextBlock { Text = item.CreatedAt.ToString("MM/dd"), FontSize = 11,
                                           Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            header.Children.Add(titleTb); header.Children.Add(dateTb);
            inner.Children.Add(header);
            // A card with empty content keeps only its header row.
            if (!string.IsNullOrEmpty(content))
                inner.Children.Add(new TextBlock { Text = content, FontSize = 12,
                                                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                                                    Margin = new System.Windows.Thickness(0, 5, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap });
            card.Child = inner;
            AnnouncementPanel.Children.Add(card);
        }
    }

    private void QQContactBtn_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the OS resolve the link's registered handler. If Process.Start
        // throws, for example because no handler is registered, the number is copied instead.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"tencent://message/?uin={QQNumber}") { UseShellExecute = true }); }
        catch { CopyQQBtn_Click(sender, e); }
    }

    private void CopyQQBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // SetText can throw while another process holds the clipboard, and the catch then
            // leaves the button unchanged.
            Clipboard.SetText(QQNumber);
            BtnCopyQQ.Background = new SolidColorBrush(Color.FromArgb(26, 16, 185, 129));
            if (BtnCopyQQ.Child is TextBlock tb)
            { tb.Text = "已复制"; tb.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129)); }
            // The delayed continuation may run off the UI thread, so the reset goes through the
            // dispatcher. It restores the background, the text and its colour after two seconds.
            _ = System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ => Dispatcher.Invoke(() =>
            {
                BtnCopyQQ.Background = new SolidColorBrush(Color.FromArgb(26, 148, 163, 184));
                if (BtnCopyQQ.Child is TextBlock t) { t.Text = "复制群号"; t.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)); }
            }));
        }
        catch { }
    }

    private void OnlineFeedbackBtn_Click(object sender, RoutedEventArgs e)
    {
        var parentWindow = Window.GetWindow(this);
        // Owner ties the dialog to the hosting window, and ShowDialog blocks until the dialog
        // closes.
        var win = new FeedbackWindow { Owner = parentWindow };
        win.ShowDialog();
    }
}
