/*
 * Runs the account window. Once it has loaded, it fetches the profile, then the trial cards, then
 * the membership tier, awaiting each in turn through the shared ApiService instance, and fills the
 * sidebar and three tab panels from the results. Three sidebar buttons switch which panel is
 * visible. Each action in those panels (avatar upload, nickname save, password change, card
 * activation) calls the service and reports progress and outcome through the single status line at
 * the bottom. Card activation reloads the card list and repeats the tier check so the window
 * reflects the spent card.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using PelsaNex.Client.Services;
using PelsaNex.Services;

namespace PelsaNex.Client.Views;

/// <summary>
/// Profile Window - User profile, gift cards, and security settings
/// </summary>
public partial class ProfileWindow : Window
{
    /// <summary>
    /// Holds the last profile returned by the server; it stays null if loading failed.
    /// </summary>
    private UserProfileDto? _profile;
    /// <summary>
    /// Holds the last non-empty card list shown. A later empty or failed load hides the list but
    /// leaves this value and the items source as they were.
    /// </summary>
    private List<GiftCardDto>? _giftCards;

    public ProfileWindow()
    {
        InitializeComponent();
        // Data is fetched once the window has loaded rather than in the constructor, which cannot
        // await.
        Loaded += ProfileWindow_Loaded;
    }

    private async void ProfileWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // These run in sequence, so the card list and tier check start only after the profile
        // request has completed. A failed profile load returns early but does not stop them.
        await LoadProfileAsync();
        await LoadGiftCardsAsync();
        await CheckPrivilegeAsync();
    }

    /// <summary>
    /// Load user profile from server
    /// </summary>
    private async Task LoadProfileAsync()
    {
        StatusText.Text = "加载中...";
        // Resets the status colour to the same grey the markup uses (#AAAACC), since an earlier
        // success or error may have left it green or red.
        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 170, 204));

        var (success, profile, error) = await ApiService.Instance.GetUserProfileAsync();

        // A success flag with a null profile is treated as a failure. The service's error text is
        // shown, or a generic message when it gives none.
        if (!success || profile == null)
        {
            StatusText.Text = error ?? "加载失败";
            return;
        }

        _profile = profile;

        // Update sidebar info
        UsernameText.Text = profile.Username ?? "";
        UsernameText2.Text = profile.Username ?? "";

        // Update form fields
        NicknameInput.Text = profile.Nickname ?? "";

        // A null or empty email shows a not-bound placeholder instead.
        EmailText.Text = string.IsNullOrEmpty(profile.Email) ? "未绑定" : profile.Email;
        // Only the year-month-day part of the creation time is shown.
        CreatedAtText.Text = profile.CreatedAt.ToString("yyyy-MM-dd");

        // Update avatar
        if (!string.IsNullOrEmpty(profile.Avatar))
        {
            try
            {
                // The avatar field holds a server-relative path. Trimming the base URL's trailing
                // slash means base "host/" joined with "/a.png" gives "host/a.png" without a
                // double slash.
                var avatarUrl = ApiService.Instance.GetBaseUrl().TrimEnd('/') + profile.Avatar;
                // One bitmap feeds both the sidebar avatar and the profile-tab avatar. A malformed
                // URL makes the Uri constructor throw, and the catch then keeps the letter avatars
                // visible.
                var bitmap = new BitmapImage(new Uri(avatarUrl));
                AvatarImage.Source = bitmap;
                AvatarImage2.Source = bitmap;
                AvatarImage.Visibility = Visibility.Visible;
                AvatarImage2.Visibility = Visibility.Visible;
                AvatarText.Visibility = Visibility.Collapsed;
                AvatarText2.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Keep letter avatar
            }
        }
        else
        {
            // Without an avatar, the first character of the username, or "U" when the name is
            // null, is upper-cased for both placeholders: "alice" gives "A".
            var first = (profile.Username ?? "U")[..1].ToUpper();
            AvatarText.Text = first;
            AvatarText2.Text = first;
        }

        // Clearing the status marks a completed load.
        StatusText.Text = "";
    }

    /// <summary>
    /// Load user's gift cards
    /// </summary>
    private async Task LoadGiftCardsAsync()
    {
        var (success, cards, error) = await ApiService.Instance.GetMyGiftCardsAsync();

        // A failed request, a null list and an empty list all show the no-cards text in place of
        // the list.
        if (!success || cards == null || cards.Count == 0)
        {
            GiftCardList.Visibility = Visibility.Collapsed;
            NoGiftCardText.Visibility = Visibility.Visible;
            return;
        }

        _giftCards = cards;
        // Each templated item binds TierName and DurationHours, and its button's DataContext is
        // the card itself, which the use-card handler relies on.
        GiftCardList.ItemsSource = cards;
        GiftCardList.Visibility = Visibility.Visible;
        NoGiftCardText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Check current privilege status
    /// </summary>
    private async Task CheckPrivilegeAsync()
    {
        try
        {
            // An unavailable fingerprint is sent as an empty string rather than null.
            var machineId = HardwareFingerprintHelper.GetFingerprint() ?? string.Empty;
            // Tiers are queried in this order, and the loop stops at the first one the server
            // reports valid for this machine, so a valid "plus" wins over "super" or "vip".
            var tiers = new[] { "plus", "super", "vip" };
            string? activeTier = null;

            foreach (var tier in tiers)
            {
                var (success, isValid, _, _, tierName, _, _) = await ApiService.Instance.CheckPrivilegeAsync(tier, machineId);
                if (success && isValid)
                {
                    activeTier = tierName;
                    break;
                }
            }

            _ = activeTier;
        }
        catch
        {
            // Silently fail
        }
    }

    // ==================== Tab Switching ====================

    private void TabBenefits_Click(object sender, RoutedEventArgs e) => SetActiveTab(TabBenefits, PanelBenefits);
    private void TabProfile_Click(object sender, RoutedEventArgs e) => SetActiveTab(TabProfile, PanelProfile);
    private void TabSecurity_Click(object sender, RoutedEventArgs e) => SetActiveTab(TabSecurity, PanelSecurity);

    /// <summary>
    /// Restyles all three tab buttons and shows only the matching panel. The brushes match the
    /// markup's colours: #6C5CE7 with white for the active tab, transparent with #8888AA for the
    /// rest.
    /// </summary>
    private void SetActiveTab(System.Windows.Controls.Button activeBtn, System.Windows.Controls.StackPanel activePanel)
    {
        // Reset all buttons
        var buttons = new[] { TabBenefits, TabProfile, TabSecurity };
        var panels = new[] { PanelBenefits, PanelProfile, PanelSecurity };

        foreach (var btn in buttons)
        {
            if (btn == activeBtn)
            {
                btn.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(108, 92, 231));
                btn.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 255, 255));
                btn.FontWeight = FontWeights.Bold;
            }
            else
            {
                btn.Background = System.Windows.Media.Brushes.Transparent;
                btn.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(136, 136, 170));
                btn.FontWeight = FontWeights.Normal;
            }
        }

        foreach (var panel in panels)
        {
            panel.Visibility = panel == activePanel ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // ==================== Avatar ====================

    private async void ChangeAvatarBtn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择头像图片",
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.gif;*.webp"
        };

        // Cancelling the dialog returns null, which is not true, so nothing further happens.
        if (dlg.ShowDialog() != true) return;

        var fileInfo = new System.IO.FileInfo(dlg.FileName);
        // The limit is 2 × 1024 × 1024 = 2,097,152 bytes. A file of exactly that size passes; one
        // byte more is rejected before any upload.
        if (fileInfo.Length > 2 * 1024 * 1024)
        {
            StatusText.Text = "头像文件不能超过 2MB";
            return;
        }

        StatusText.Text = "正在上传头像...";

        var (success, avatarPath, error) = await ApiService.Instance.UploadAvatarAsync(dlg.FileName);

        // Success needs both the flag and a non-empty path; otherwise the service's error or a
        // generic message is shown.
        if (success && !string.IsNullOrEmpty(avatarPath))
        {
            try
            {
                // The tick count appended as a query string makes this URL differ from any earlier
                // one for the same path, so the new image is loaded rather than reused from cache.
                var url = ApiService.Instance.GetBaseUrl().TrimEnd('/') + avatarPath + "?t=" + DateTime.Now.Ticks;
                var bitmap = new BitmapImage(new Uri(url));
                AvatarImage.Source = bitmap;
                AvatarImage2.Source = bitmap;
                AvatarImage.Visibility = Visibility.Visible;
                AvatarImage2.Visibility = Visibility.Visible;
                AvatarText.Visibility = Visibility.Collapsed;
                AvatarText2.Visibility = Visibility.Collapsed;
            }
            catch { }

            // The status reports success even when building the image failed, since the upload
            // itself succeeded.
            StatusText.Text = "头像已更新";
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(76, 175, 80));
        }
        else
        {
            StatusText.Text = error ?? "上传失败";
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 107, 107));
        }
    }

    private async void SaveNicknameBtn_Click(object sender, RoutedEventArgs e)
    {
        // Trimming first means whitespace-only input counts as empty and is rejected.
        var nickname = NicknameInput.Text.Trim();

        if (string.IsNullOrEmpty(nickname))
        {
            StatusText.Text = "昵称不能为空";
            return;
        }

        StatusText.Text = "保存中...";

        var (success, returnedNickname, error) = await ApiService.Instance.UpdateProfileAsync(nickname);

        if (success)
        {
            // Shows the nickname as the server returned it, falling back to the trimmed input when
            // none comes back.
            NicknameInput.Text = returnedNickname ?? nickname;
            StatusText.Text = "昵称已保存";
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(76, 175, 80));
        }
        else
        {
            StatusText.Text = error ?? "保存失败";
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 107, 107));
        }
    }

    // ==================== Security ====================

    private async void ChangePasswordBtn_Click(object sender, RoutedEventArgs e)
    {
        var oldPwd = OldPasswordInput.Password;
        var newPwd = NewPasswordInput.Password;
        var confirmPwd = ConfirmPasswordInput.Password;

        if (string.IsNullOrEmpty(oldPwd))
        {
            StatusText.Text = "请输入当前密码";
            return;
        }
        // Length is counted in characters, so "12345" is rejected and "123456" passes.
        if (string.IsNullOrEmpty(newPwd) || newPwd.Length < 6)
        {
            StatusText.Text = "新密码至少需要6位";
            return;
        }
        // The confirmation is compared here and also sent along with the request.
        if (newPwd != confirmPwd)
        {
            StatusText.Text = "两次输入的密码不一致";
            return;
        }

        // Disabling the button keeps a second request from starting while this one is pending.
        ChangePasswordBtn.IsEnabled = false;
        StatusText.Text = "修改中...";

        var (success, error) = await ApiService.Instance.ChangePasswordAsync(oldPwd, newPwd, confirmPwd);

        if (success)
        {
            StatusText.Text = "密码修改成功";
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(76, 175, 80));

            // The inputs are cleared only on success, so a failed attempt can be corrected and
            // resent.
            OldPasswordInput.Password = "";
            NewPasswordInput.Password = "";
            ConfirmPasswordInput.Password = "";
        }
        else
        {
            StatusText.Text = error ?? "密码修改失败";
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 107, 107));
        }

        ChangePasswordBtn.IsEnabled = true;
    }

    // ==================== Gift Card Actions ====================

    private async void UseCardBtn_Click(object sender, RoutedEventArgs e)
    {
        // The button comes from the card template, so its DataContext is the bound card; any other
        // sender or context is ignored.
        if (sender is not System.Windows.Controls.Button btn) return;

        if (btn.DataContext is not GiftCardDto card) return;

        var confirm = System.Windows.MessageBox.Show(
            $"确认使用「{card.TierName}」体验卡吗？\n\n使用后将立即生效，有效期 {card.DurationHours} 小时。\n\n此操作不可撤销！",
            "确认使用",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        // Any answer other than Yes, including closing the box, cancels.
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // After a successful activation the button stays disabled until the reloaded list replaces
        // it. It is re-enabled only on failure, so the user can retry.
        btn.IsEnabled = false;
        StatusText.Text = "正在激活体验卡...";
        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(170, 170, 204));

        try
        {
            var machineId = HardwareFingerprintHelper.GetFingerprint() ?? string.Empty;
            // Activation sends the card id with this machine's fingerprint and returns the new
            // balance, shown with two decimals, so 12.5 appears as ¥12.50.
            var (success, newBalance, error) = await ApiService.Instance.ActivateGiftCardAsync(card.Id, machineId);

            if (success)
            {
                StatusText.Text = $"体验卡已激活！剩余余额 ¥{newBalance:F2}";
                StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(76, 175, 80));

                // Track funnel event
                _ = ApiService.Instance.ReportFunnelEventAsync("card_used",
                    $"{card.Tier};{card.Id}");

                // Refresh gift cards list
                await LoadGiftCardsAsync();
                // The tier check repeats after the list reloads, so the tier the card just granted
                // is queried again.
                await CheckPrivilegeAsync();
            }
            else
            {
                StatusText.Text = error ?? "激活失败";
                StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 107, 107));
                btn.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the fingerprint or the request land here; the message is shown in
            // red and the button is enabled again.
            StatusText.Text = $"操作失败: {ex.Message}";
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 107, 107));
            btn.IsEnabled = true;
        }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
