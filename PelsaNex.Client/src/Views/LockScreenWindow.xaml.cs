/*
 * Covers the screen while an optimization tier runs, so nothing is changed under it. The user
 * cannot close it: it closes itself a moment after ShowComplete, and the page closes it with
 * ForceClose after ShowAbort has shown why the run stopped.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace PelsaNex.Client.Views
{
    public partial class LockScreenWindow : Window
    {
        private bool _allowClose;

        public LockScreenWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = !_allowClose;
            base.OnClosing(e);
        }

        /// <summary>显示完成信息，稍后自动解除锁屏。</summary>
        public void ShowComplete(string message)
        {
            TitleText.Text = "优化完成";
            MessageText.Text = message;
            Progress.IsIndeterminate = false;
            Progress.Value = Progress.Maximum;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (_, _) => { timer.Stop(); ForceClose(); };
            timer.Start();
        }

        /// <summary>显示中止原因；锁屏保持到 ForceClose。</summary>
        public void ShowAbort(string reason)
        {
            TitleText.Text = "优化已中止";
            MessageText.Text = reason;
            Progress.IsIndeterminate = false;
        }

        public void ForceClose()
        {
            _allowClose = true;
            Close();
        }
    }
}
