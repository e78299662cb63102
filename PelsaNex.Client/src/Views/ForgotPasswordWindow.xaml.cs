/*
 * Runs the password-reset flow: it asks ApiService for an emailed verification code for a
 * username, then resets the password with that code. After a successful send, the send button is
 * locked behind a 60-second countdown driven by a DispatcherTimer. The reset step validates the
 * inputs locally before calling the API and closes the window on success.
 */
using System;
using System.Windows;
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Views
{
    public partial class ForgotPasswordWindow : Window
    {
        private readonly ApiService _api;
        /// <summary>
        /// A new timer is created on each successful send; this field keeps the current one so it
        /// can be stopped.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _codeTimer;
        /// <summary>
        /// Remaining seconds before the send button is re-enabled.
        /// </summary>
        private int _codeCountdown;

        public ForgotPasswordWindow()
        {
            InitializeComponent();
            _api = ApiService.Instance;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A press whose original source is a button is skipped so that buttons in the title
            // bar still receive their clicks instead of starting a drag.
            if (e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase) return;
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        private void BackToLogin_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Close();

        // ========== 发送验证码 ==========

        private async void SendCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            string username = UsernameBox.Text.Trim();
            if (string.IsNullOrEmpty(username))
            {
                HandyControl.Controls.Growl.Warning("请输入用户名");
                return;
            }

            // The button is disabled before the await so that repeated clicks cannot fire several
            // code requests.
            SendCodeBtn.IsEnabled = false;
            SendCodeBtn.Content = "发送中...";

            var (ok, code, err) = await _api.ForgotPasswordAsync(username);

            if (ok)
            {
                if (!string.IsNullOrEmpty(code))
                {
                    // 邮件发送可能失败：验证码只能从邮箱取得，不在此显示或填入
                    HandyControl.Controls.Growl.Warning("邮件发送可能存在问题，请稍后重新获取验证码");
                }
                else
                {
                    HandyControl.Controls.Growl.Success("验证码已发送到注册邮箱，请查收");
                }
                // The countdown starts on both success branches, including the uncertain-email
                // warning, so the user must wait before requesting again.
                StartCodeCountdown();
            }
            else
            {
                HandyControl.Controls.Growl.Error(err ?? "发送失败");
                // On failure the button is restored immediately, with no countdown.
                SendCodeBtn.IsEnabled = true;
                SendCodeBtn.Content = "获取";
            }
        }

        private void StartCodeCountdown()
        {
            // Worked example: starting at 60, each tick decrements and shows 59s, 58s and so on;
            // the 60th tick reaches 0, stops the timer and restores the button.
            _codeCountdown = 60;
            SendCodeBtn.IsEnabled = false;
            SendCodeBtn.Content = $"{_codeCountdown}s";

            // Stops any timer still running so two timers never decrement the same counter.
            _codeTimer?.Stop();
            _codeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _codeTimer.Tick += (_, _) =>
            {
                _codeCountdown--;
                if (_codeCountdown <= 0)
                {
                    _codeTimer.Stop();
                    SendCodeBtn.IsEnabled = true;
                    SendCodeBtn.Content = "获取";
                }
                else
                {
                    SendCodeBtn.Content = $"{_codeCountdown}s";
                }
            };
            _codeTimer.Start();
        }

        // ========== 重置密码 ==========

        private async void ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            string username = UsernameBox.Text.Trim();
            string code = CodeBox.Text.Trim();
            string newPwd = NewPasswordBox.Password;
            string confirm = ConfirmPasswordBox.Password;

            if (string.IsNullOrEmpty(username))
            {
                HandyControl.Controls.Growl.Warning("请输入用户名");
                return;
            }
            if (string.IsNullOrEmpty(code))
            {
                HandyControl.Controls.Growl.Warning("请输入验证码");
                return;
            }
            // The length check uses the raw password without trimming, so "abc12" (5 characters)
            // is rejected.
            if (newPwd.Length < 6)
            {
                HandyControl.Controls.Growl.Warning("新密码至少 6 个字符");
                return;
            }
            // Ordinal string equality, so a difference in case or spacing counts as a mismatch.
            if (newPwd != confirm)
            {
                HandyControl.Controls.Growl.Warning("两次输入的密码不一致");
                return;
            }

            ResetBtn.IsEnabled = false;
            ResetBtn.Content = "重置中...";

            var (ok, err) = await _api.ResetPasswordAsync(username, code, newPwd);

            // The button is restored whatever the result, so a wrong code can be corrected and the
            // reset retried.
            ResetBtn.IsEnabled = true;
            ResetBtn.Content = "重置密码";

            if (ok)
            {
                HandyControl.Controls.Growl.Success("密码重置成功，请返回登录使用新密码");
                Close();
            }
            else
            {
                HandyControl.Controls.Growl.Error(err ?? "重置失败，请检查验证码是否正确");
            }
        }
    }
}
