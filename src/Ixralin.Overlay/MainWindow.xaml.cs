using System.Windows;
using System.Windows.Input;
using Ixralin.Overlay.Services;

namespace Ixralin.Overlay;

// MainWindow is the HUD strip: the player's speed, in the configured units.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        SpeedUnitText.Text = Units.SpeedUnit;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => App.Bus.Updated += OnFrame;

    private void Window_Closed(object sender, EventArgs e) => App.Bus.Updated -= OnFrame;

    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void OnFrame(TelemetryFrame f)
    {
        var v = f.Telem.LocalVel;
        // m/s to km/h, then to the display unit.
        var kmh = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z) * 3.6;
        SpeedText.Text = $"{Units.Speed(kmh):F0}";
    }
}
