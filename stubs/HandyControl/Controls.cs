// Stand-in for the HandyControl WPF library (not served by NuGet here): only the members PelsaNex
// calls, each doing the plain thing with WPF's own controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace HandyControl.Controls;

/// <summary>A row of segments of which one is selected.</summary>
public class SegmentedControl : ListBox
{
    public SegmentedControl()
    {
        var panel = new FrameworkElementFactory(typeof(UniformGrid));
        panel.SetValue(UniformGrid.RowsProperty, 1);
        ItemsPanel = new ItemsPanelTemplate(panel);
    }

    protected override DependencyObject GetContainerForItemOverride() => new SegmentedItem();

    protected override bool IsItemItsOwnContainerOverride(object item) => item is SegmentedItem;
}

public class SegmentedItem : ListBoxItem
{
}

/// <summary>Holds its content; the badge's look comes from its style.</summary>
public class Badge : ContentControl
{
}

/// <summary>Switches an element's background while the mouse is over it or pressed on it.</summary>
public static class BackgroundSwitchElement
{
    public static readonly DependencyProperty MouseHoverBackgroundProperty = DependencyProperty.RegisterAttached(
        "MouseHoverBackground", typeof(Brush), typeof(BackgroundSwitchElement), new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty MouseDownBackgroundProperty = DependencyProperty.RegisterAttached(
        "MouseDownBackground", typeof(Brush), typeof(BackgroundSwitchElement), new PropertyMetadata(null, OnChanged));

    private static readonly DependencyProperty NormalBackgroundProperty = DependencyProperty.RegisterAttached(
        "NormalBackground", typeof(Brush), typeof(BackgroundSwitchElement));

    public static void SetMouseHoverBackground(DependencyObject element, Brush value) => element.SetValue(MouseHoverBackgroundProperty, value);
    public static Brush GetMouseHoverBackground(DependencyObject element) => (Brush)element.GetValue(MouseHoverBackgroundProperty);
    public static void SetMouseDownBackground(DependencyObject element, Brush value) => element.SetValue(MouseDownBackgroundProperty, value);
    public static Brush GetMouseDownBackground(DependencyObject element) => (Brush)element.GetValue(MouseDownBackgroundProperty);

    private static readonly DependencyProperty HookedProperty = DependencyProperty.RegisterAttached(
        "Hooked", typeof(bool), typeof(BackgroundSwitchElement));

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Control control || (bool)control.GetValue(HookedProperty)) return;
        control.SetValue(HookedProperty, true);
        control.MouseEnter += (_, _) => Switch(control, GetMouseHoverBackground(control));
        control.MouseLeave += (_, _) => Switch(control, null);
        control.PreviewMouseLeftButtonDown += (_, _) => Switch(control, GetMouseDownBackground(control));
        control.PreviewMouseLeftButtonUp += (_, _) => Switch(control, control.IsMouseOver ? GetMouseHoverBackground(control) : null);
    }

    private static void Switch(Control control, Brush? background)
    {
        if (control.GetValue(NormalBackgroundProperty) == null)
            control.SetValue(NormalBackgroundProperty, control.Background ?? Brushes.Transparent);
        control.Background = background ?? (Brush)control.GetValue(NormalBackgroundProperty);
    }
}

/// <summary>Short notices that show in a small window at the bottom right and close by themselves.</summary>
public static class Growl
{
    /// <summary>
    /// The token argument is ignored here and each notice opens its own small window; in
    /// HandyControl the token picks the Growl panel registered under it, and the notice shows
    /// inside that panel.
    /// </summary>
    public static void Info(string message, string token = "") => Show(message, Brushes.SteelBlue);
    public static void Success(string message, string token = "") => Show(message, Brushes.SeaGreen);
    public static void Warning(string message, string token = "") => Show(message, Brushes.DarkOrange);
    public static void Error(string message, string token = "") => Show(message, Brushes.Firebrick);

    private static void Show(string message, Brush background)
    {
        var window = new Window
        {
            Content = new TextBlock { Text = message, Foreground = Brushes.White, Margin = new Thickness(16, 10, 16, 10), TextWrapping = TextWrapping.Wrap, MaxWidth = 320 },
            Background = background,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
        };
        window.Loaded += (_, _) =>
        {
            window.Left = SystemParameters.WorkArea.Right - window.ActualWidth - 16;
            window.Top = SystemParameters.WorkArea.Bottom - window.ActualHeight - 16;
        };
        window.MouseLeftButtonUp += (_, _) => window.Close();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += (_, _) => { timer.Stop(); window.Close(); };
        window.Show();
        timer.Start();
    }
}

/// <summary>Named by the core scheduling page's using alias; the page's message boxes are WPF's own.</summary>
public static class MessageBox
{
}
