using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Ixralin.Core.LmuSharedMemory.Structs;
using Ixralin.Overlay.Services;

namespace Ixralin.Overlay;

// TireGridWindow shows the four corners: tyre and brake temperature, wear left and pressure.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class TireGridWindow : Window
{
    private static readonly string[] Corners = { "FL", "FR", "RL", "RR" };
    private DateTime _lastDraw;

    public TireGridWindow()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => App.Bus.Updated += OnFrame;

    private void Window_Closed(object sender, EventArgs e) => App.Bus.Updated -= OnFrame;

    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void OnFrame(TelemetryFrame f)
    {
        // Frames arrive at the poll rate; five redraws a second are plenty to read.
        if (DateTime.UtcNow - _lastDraw < TimeSpan.FromMilliseconds(200) || f.Telem.Wheels is not { Length: 4 } wheels) return;
        _lastDraw = DateTime.UtcNow;
        CornerList.ItemsSource = wheels.Select((w, i) => new TireCornerRow(Corners[i], w)).ToList();
    }
}

// One corner of the grid, each reading pre-formatted and coloured by TempConfig's bands.
internal sealed class TireCornerRow
{
    public string Corner { get; }
    public string Temp { get; }
    public Brush TempBrush { get; }
    public string Brake { get; }
    public Brush BrakeBrush { get; }
    public string Wear { get; }
    public Brush WearBrush { get; }
    public string Pressure { get; }

    public TireCornerRow(string corner, TelemWheelV01 w)
    {
        Corner = corner;
        // Carcass temperature: the mean of the inner layer's left, centre and right, Kelvin to C.
        var celsius = (w.TireInnerLayerTemperature ?? new double[1]).Average() - 273.15;
        Temp = $"{Units.Temp(celsius):F0}°{Units.TempUnit}";
        TempBrush = TempConfig.BrushForCelsius(celsius);
        Brake = $"brk {Units.Temp(w.BrakeTemp):F0}°{Units.TempUnit}";
        BrakeBrush = TempConfig.BrushForBrakeCelsius(w.BrakeTemp);
        var left = w.Wear * 100.0;
        Wear = $"wear {left:F0}%";
        WearBrush = TempConfig.BrushForWearRemaining(left);
        Pressure = $"{Units.Pressure(w.Pressure):F1} {Units.PressureUnit}";
    }
}
