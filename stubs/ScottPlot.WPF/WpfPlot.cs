// Replacement for the ScottPlot.WPF control, which the package registry does not serve: a WPF
// element that renders the served ScottPlot package's Plot to an image on Refresh and on resize.
// Only the members the overlay calls are here; the rest comes from FrameworkElement.
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF;

public class WpfPlot : FrameworkElement
{
    private ImageSource? _image;

    public Plot Plot { get; } = new();

    /// <summary>Device pixels per device-independent unit: mouse positions times this are plot pixels.</summary>
    public float DisplayScale => (float)VisualTreeHelper.GetDpi(this).DpiScaleX;

    public WpfPlot()
    {
        SizeChanged += (_, _) => Refresh();
    }

    /// <summary>Renders the plot at the control's pixel size and shows it.</summary>
    public void Refresh()
    {
        int width = (int)(ActualWidth * DisplayScale), height = (int)(ActualHeight * DisplayScale);
        if (width < 1 || height < 1) return;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(Plot.GetImageBytes(width, height, ImageFormat.Png));
        bitmap.EndInit();
        bitmap.Freeze();
        _image = bitmap;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill keeps the whole area hit-testable for the mouse readout.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_image is not null) dc.DrawImage(_image, new Rect(RenderSize));
    }
}
