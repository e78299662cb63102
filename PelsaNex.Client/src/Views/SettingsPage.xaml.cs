/*
 * Shows the running assembly's version in the About panel as soon as the page is constructed.
 */
using System.Windows;
using System.Windows.Controls;
using PelsaNex.Client.Services;

namespace PelsaNex.Client.Views;

/// <summary>
/// SettingsPage - 设置界面 UserControl
/// </summary>
public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
        LoadVersion();
    }

    private void LoadVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        if (version != null)
        {
            VersionText.Text = $"v{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }
    }

    private void AboutBtn_Click(object sender, RoutedEventArgs e)
    {
    }
}
