using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JukeboxBingo.Wpf;

public static class Rendering
{
    public static void Save(FrameworkElement element, string path, int width, int height)
    {
        // Measure and Arrange give an element outside any window a layout. At 96 dpi one layout
        // unit is one pixel.
        element.Measure(new Size(width, height)); element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(element);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var stream = File.Create(path); encoder.Save(stream);
    }
}
