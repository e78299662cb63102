/*
 * Runs one payment session for a tier and machine. On load it asks ApiService for an order, shows
 * the order number, downloads the QR image and then starts two dispatcher timers. The 3-second
 * timer and the manual button both query the order status; the first paid result sets
 * PaymentSuccess, stops both timers, waits one second and closes with DialogResult true. The
 * 1-second timer counts _remainingSeconds down to the expiry and stops polling at zero. The close
 * and cancel buttons stop both timers and close with DialogResult false.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Views;

/// <summary>
/// 二维码支付窗口。
/// 显示支付二维码，轮询订单状态，支付成功后自动关闭。
/// </summary>
public partial class PayWindow : Window
{
    /// <summary>
    /// Static, so every payment window reuses one client for QR image downloads instead of creating
    /// its own.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _httpClient = new();
    private readonly string _tier;
    private readonly string _machineId;
    private string? _orderNo;
    private readonly System.Windows.Threading.DispatcherTimer _pollTimer;
    private readonly System.Windows.Threading.DispatcherTimer _countdownTimer;
    /// <summary>
    /// Default used until the order reply arrives, and kept when the reply gives no positive
    /// expireMinutes.
    /// </summary>
    private int _remainingSeconds = 1800; // 30 分钟
    private bool _paymentSuccess;

    /// <summary>
    /// Read by the caller after the window closes; it is set true only when a status query reports
    /// the order paid.
    /// </summary>
    public bool PaymentSuccess => _paymentSuccess;
    public string? OrderNo => _orderNo;

    public PayWindow(string tier, string tierName, decimal price, string machineId)
    {
        InitializeComponent();
        _tier = tier;
        _machineId = machineId;

        // 显示套餐名称和价格
        TierNameText.Text = tierName;
        // F2 always shows two decimals, e.g. 19.9 becomes ¥19.90.
        PriceText.Text = $"¥{price:F2}";

        // 初始化轮询定时器（每 3 秒查询一次订单状态）
        _pollTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _pollTimer.Tick += PollTimer_Tick;

        // 初始化倒计时定时器
        _countdownTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _countdownTimer.Tick += CountdownTimer_Tick;

        // Order creation runs from Loaded because a constructor can't await, so the window is
        // already visible while the order is being created.
        Loaded += PayWindow_Loaded;
    }

    /// <summary>
    /// 窗口加载后创建订单并显示二维码。
    /// </summary>
    private async void PayWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await CreateOrderAsync();
    }

    /// <summary>
    /// 创建支付订单，获取二维码。
    /// </summary>
    private async Task CreateOrderAsync()
    {
        StatusText.Text = "正在创建订单...";

        var result = await ApiService.Instance.CreatePayOrderAsync(_tier, _machineId);

        // A reply without an order number also counts as failure; the timers are never started on
        // this path, so no polling or countdown happens.
        if (!result.ok || string.IsNullOrEmpty(result.orderNo))
        {
            QrBorder.Visibility = Visibility.Collapsed;
            PaidBtn.Visibility = Visibility.Collapsed;
            OrderNoText.Visibility = Visibility.Collapsed;
            CountdownText.Visibility = Visibility.Collapsed;
            StatusText.Text = "❌ 创建订单失败：" + (result.msg ?? "未知错误");
            CancelBtn.Content = "关闭";
            return;
        }

        _orderNo = result.orderNo;
        OrderNoText.Text = $"订单号：{result.orderNo}";
        // E.g. expireMinutes 15 gives 900 seconds, while zero or a negative value falls back to 30
        // minutes.
        _remainingSeconds = result.expireMinutes > 0 ? result.expireMinutes * 60 : 1800;

        // 上报漏斗事件
        _ = ApiService.Instance.ReportFunnelEventAsync("Click", _tier);

        // 下载并显示二维码图片
        if (!string.IsNullOrEmpty(result.qrCode))
        {
            try
            {
                var imageBytes = await _httpClient.GetByteArrayAsync(result.qrCode);
                var bitmap = new BitmapImage();
                using (var stream = new MemoryStream(imageBytes))
                {
                    bitmap.BeginInit();
                    // OnLoad decodes the whole image during EndInit, which lets the stream be
                    // disposed right after; Freeze makes the bitmap immutable.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                }
                QrCodeImage.Source = bitmap;
                StatusText.Text = "扫描二维码完成支付，或点击下方按钮";
            }
            catch (Exception ex)
            {
                // After a download or decode failure the order stays open and the timers below
                // still start, so a payment can still be detected.
                StatusText.Text = "❌ 加载二维码失败：" + ex.Message;
            }
        }
        else
        {
            QrCodeImage.Visibility = Visibility.Collapsed;
            PaidBtn.Visibility = Visibility.Collapsed;
            OrderNoText.Visibility = Visibility.Collapsed;
            CountdownText.Visibility = Visibility.Collapsed;
            // 没有二维码就无法支付：按下单失败处理，账号不升级
            StatusText.Text = "❌ 创建订单失败：未获取到支付二维码";
            CancelBtn.Content = "关闭";
            return;
        }

        // 启动轮询和倒计时
        _pollTimer.Start();
        _countdownTimer.Start();
    }

    /// <summary>
    /// 查询支付状态的定时器回调。
    /// </summary>
    private async void PollTimer_Tick(object? sender, EventArgs e)
    {
        // Skips any tick that arrives before an order number is set.
        if (string.IsNullOrEmpty(_orderNo)) return;

        // The timer keeps ticking while this query awaits; only the success and paid flags are
        // used.
        var (success, paid, _, _) = await ApiService.Instance.QueryPayStatusAsync(_orderNo);

        if (success && paid)
        {
            _paymentSuccess = true;
            _pollTimer.Stop();
            _countdownTimer.Stop();
            StatusText.Text = "✅ 支付成功！正在升级您的账号...";

            // 延迟关闭，让用户看到成功提示；期间窗口可能已被关闭（用户关闭或另一次查询已关闭）
            await Task.Delay(1000);
            if (!IsVisible) return;
            DialogResult = true;
            Close();
        }
        // 未支付则继续轮询
    }

    /// <summary>
    /// 倒计时定时器回调。
    /// </summary>
    private void CountdownTimer_Tick(object? sender, EventArgs e)
    {
        _remainingSeconds--;

        // Starting from 1800, the first tick shows 29:59. Reaching zero stops both timers and
        // shows the timeout, but the window stays open.
        if (_remainingSeconds <= 0)
        {
            _pollTimer.Stop();
            _countdownTimer.Stop();
            StatusText.Text = "⏰ 订单已超时，请重新下单";
            return;
        }

        // E.g. 125 seconds gives 02:05.
        int min = _remainingSeconds / 60;
        int sec = _remainingSeconds % 60;
        CountdownText.Text = $"订单有效期：{min:D2}:{sec:D2}";
    }

    /// <summary>
    /// 关闭按钮 — 取消支付并关闭窗口。
    /// </summary>
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        _pollTimer.Stop();
        _countdownTimer.Stop();
        // False tells the caller that the window closed without a confirmed payment.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// 取消按钮。
    /// </summary>
    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        // Same steps as the close button.
        _pollTimer.Stop();
        _countdownTimer.Stop();
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// 立即刷新按钮 — 手动查询支付状态。
    /// </summary>
    private async void PaidBtn_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_orderNo)) return;

        // Disabled while the query runs so repeated clicks don't stack queries; it is enabled
        // again only when no payment is found, because success closes the window.
        PaidBtn.IsEnabled = false;
        StatusText.Text = "正在刷新支付状态...";

        var (success, paid, _, _) = await ApiService.Instance.QueryPayStatusAsync(_orderNo);

        if (success && paid)
        {
            _paymentSuccess = true;
            _pollTimer.Stop();
            _countdownTimer.Stop();
            StatusText.Text = "✅ 支付成功！正在升级您的账号...";

            await Task.Delay(1000);
            if (!IsVisible) return;
            DialogResult = true;
            Close();
        }
        else
        {
            StatusText.Text = "还未检测到支付，请稍后再试或等待自动检测";
            PaidBtn.IsEnabled = true;
        }
    }
}
