/*
 * Signs in, registers with an e-mail code, or opens ForgotPasswordWindow. Every sign-in is the
 * server's: a remembered account is only filled in, and auto-login sends it to the server again
 * when the last session ended without a logout (MainWindow clears the saved token on every
 * sign-out). On success the token is kept through AuthConfigService and MainWindow opens.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Prefills the form from AuthConfigService, and on load checks for maintenance before
        /// possibly signing in automatically by calling the login handler directly. The login and
        /// register handlers each disable their button while the ApiService call is awaited. On
        /// success they write the account to AuthConfigService, then call OpenMainWindow to swap
        /// the application's main window. Code sending is rate-limited in the UI by a one-second
        /// DispatcherTimer counting down `_codeCountdown`.
        /// </summary>
        private readonly ApiService _api;
        private System.Windows.Threading.DispatcherTimer? _codeTimer;
        /// <summary>
        /// Seconds left before the code can be requested again; StartCodeCountdown sets it and the
        /// timer's tick handler decrements it.
        /// </summary>
        private int _codeCountdown;

        public LoginWindow()
        {
            InitializeComponent();
            _api = ApiService.Instance;

            // Credentials are prefilled only when RememberMe is set, but both checkboxes always
            // mirror the saved flags.
            if (AuthConfigService.RememberMe)
            {
                UsernameBox.Text = AuthConfigService.SavedUsername ?? "";
                PasswordBox.Password = AuthConfigService.SavedPassword ?? "";
            }
            RememberCheck.IsChecked = AuthConfigService.RememberMe;
            AutoLoginCheck.IsChecked = AuthConfigService.AutoLogin;

            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A maintenance notice is only a warning and does not stop the auto-login below; a
            // null message falls back to the default text.
            var (maintenance, msg) = await _api.CheckMaintenanceAsync();
            if (maintenance)
                HandyControl.Controls.Growl.Warning(msg ?? "服务器维护中");

            // Auto-login needs the flag, a non-empty saved token and both boxes filled, which in
            // practice means RememberMe prefilled them. The token itself is not sent; the handler
            // logs in with the username and password again.
            if (AuthConfigService.AutoLogin && !string.IsNullOrEmpty(AuthConfigService.SavedToken)
                && UsernameBox.Text.Length > 0 && PasswordBox.Password.Length > 0)
                LoginBtn_Click(LoginBtn, new RoutedEventArgs());
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Presses on title-bar buttons are ignored here so their clicks are not swallowed by
            // DragMove.
            if (e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase) return;
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        private void ForgotPassword_Click(object sender, MouseButtonEventArgs e)
        {
            new ForgotPasswordWindow { Owner = this }.ShowDialog();
        }

        private void ShowRegister_Click(object sender, MouseButtonEventArgs e)
        {
            LoginPanel.Visibility = Visibility.Collapsed;
            RegisterPanel.Visibility = Visibility.Visible;
        }

        private void ShowLogin_Click(object sender, MouseButtonEventArgs e)
        {
            RegisterPanel.Visibility = Visibility.Collapsed;
            LoginPanel.Visibility = Visibility.Visible;
        }

        // ========== 登录 ==========

        private async void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            // The username is trimmed, but the password is taken exactly as typed.
            string username = UsernameBox.Text.Trim();
            string password = PasswordBox.Password;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                HandyControl.Controls.Growl.Warning("请输入用户名和密码");
                return;
            }

            // Disabling the button stops a second click from starting another request while this
            // one is pending. It is re-enabled before the result is checked, so both outcomes
            // restore it.
            LoginBtn.IsEnabled = false;
            LoginBtn.Content = "登录中...";

            var (ok, token, err) = await _api.LoginAsync(username, password);

            LoginBtn.IsEnabled = true;
            LoginBtn.Content = "登录";

            if (!ok)
            {
                HandyControl.Controls.Growl.Error(err ?? "登录失败");
                return;
            }

            // Settings are written only after a successful login, so a failed attempt leaves the
            // previously saved values untouched.
            AuthConfigService.RememberMe = RememberCheck.IsChecked == true;
            AuthConfigService.AutoLogin = AutoLoginCheck.IsChecked == true;
            AuthConfigService.SavedUsername = username;
            AuthConfigService.SavedPassword = password;
            AuthConfigService.SavedToken = token;
            AuthConfigService.Save();
            OpenMainWindow(username);
        }

        private void OpenMainWindow(string username)
        {
            var main = new MainWindow();
            // The new window becomes Application.Current.MainWindow before this one closes, so
            // closing the login window is not treated as closing the main window.
            Application.Current.MainWindow = main;
            main.Show();
            main.SetUsername(username);
            Close();
        }

        // ========== 注册 ==========

        private async void SendCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            string email = RegEmailBox.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                HandyControl.Controls.Growl.Warning("请输入邮箱");
                return;
            }

            SendCodeBtn.IsEnabled = false;
            SendCodeBtn.Content = "发送中...";

            var (ok, code, err) = await _api.SendRegisterCodeAsync(email);

            if (ok)
            {
                if (!string.IsNullOrEmpty(code))
                {
                    // 邮件发送可能失败：验证码只能从邮箱取得，不在此显示或填入
                    HandyControl.Controls.Growl.Warning("邮件发送可能存在问题，请稍后重新获取验证码");
                }
                else
                {
                    HandyControl.Controls.Growl.Success("验证码已发送到邮箱，请查收");
                }
                // The countdown starts in both success branches, so the button stays disabled from
                // the send until the timer finishes.
                StartCodeCountdown();
            }
            else
            {
                HandyControl.Controls.Growl.Error(err ?? "发送失败");
                // After a failed send, the button is re-enabled at once with no countdown.
                SendCodeBtn.IsEnabled = true;
                SendCodeBtn.Content = "获取";
            }
        }

        private void StartCodeCountdown()
        {
            // Counting from 60: the first tick shows 59s, and the sixtieth tick reaches 0, stops
            // the timer and re-enables the button.
            _codeCountdown = 60;
            SendCodeBtn.IsEnabled = false;
            SendCodeBtn.Content = $"{_codeCountdown}s";

            // Stops any earlier timer so two timers never decrement the same counter.
            _codeTimer?.Stop();
            _codeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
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

        private async void RegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            string username = RegUsernameBox.Text.Trim();
            string nickname = RegNicknameBox.Text.Trim();
            string password = RegPasswordBox.Password;
            string email = RegEmailBox.Text.Trim();
            string code = RegCodeBox.Text.Trim();

            if (string.IsNullOrEmpty(username))
            {
                HandyControl.Controls.Growl.Warning("请输入用户名");
                return;
            }
            // Only the username and password length are checked. An empty nickname defaults to the
            // username, and an empty email or code is sent as null.
            if (password.Length < 6)
            {
                HandyControl.Controls.Growl.Warning("密码至少 6 个字符");
                return;
            }

            RegisterBtn.IsEnabled = false;
            RegisterBtn.Content = "注册中...";

            var (ok, err) = await _api.RegisterAsync(username, password,
                string.IsNullOrEmpty(nickname) ? username : nickname,
                string.IsNullOrEmpty(email) ? null : email,
                string.IsNullOrEmpty(code) ? null : code);

            RegisterBtn.IsEnabled = true;
            RegisterBtn.Content = "注册并登录";

            if (!ok)
            {
                HandyControl.Controls.Growl.Error(err ?? "注册失败");
                return;
            }

            // 注册成功即已登录（服务器返回 token）
            AuthConfigService.SavedUsername = username;
            // The token is read from `_api.Token` rather than returned by RegisterAsync. The
            // password, RememberMe and AutoLogin settings are left unchanged here.
            AuthConfigService.SavedToken = _api.Token;
            AuthConfigService.Save();
            OpenMainWindow(username);
        }
    }
}
