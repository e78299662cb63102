/*
 * The welcome shown on the first run, and the notes of an update that was just applied; the main
 * window decides which one, once, after it has loaded.
 */
using System.Windows;

namespace PelsaNex.Client.Views
{
    public partial class WelcomeWindow : Window
    {
        private WelcomeWindow(string title, string body)
        {
            InitializeComponent();
            TitleText.Text = title;
            BodyText.Text = body;
            Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        }

        /// <summary>首次运行欢迎</summary>
        public static void ShowFirstRun()
        {
            new WelcomeWindow("欢迎使用 PelsaNex",
                "左侧菜单依次为：系统优化、核心调度、中断隔离与系统概览。\n优化前会先备份当前设置，可随时还原。").ShowDialog();
        }

        /// <summary>更新完成后展示本次更新说明</summary>
        public static void ShowUpdateNotes(string notes)
        {
            new WelcomeWindow("更新完成", notes).ShowDialog();
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
