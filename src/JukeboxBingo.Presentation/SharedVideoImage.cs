/*
 * Copies frames from a named SharedVideoFrames source into a WriteableBitmap. Update is meant to
 * be called repeatedly. It returns false when Read yields no frame and replaces the bitmap only
 * when the frame size changes, so callers should read Image again after each successful update.
 */
using JukeboxBingo.Core;
using WriteableBitmap = System.Windows.Media.Imaging.WriteableBitmap;

namespace JukeboxBingo.Wpf;

/// <summary>Writes shared-memory video frames into a WPF bitmap.</summary>
public sealed class SharedVideoImage : IDisposable
{
    private readonly SharedVideoFrames frames;
    /// <summary>
    /// sequence and pixels are passed by ref and kept between calls.
    /// </summary>
    private long sequence;
    public WriteableBitmap? Image { get; private set; }
    public long Timestamp { get; private set; }
    private byte[] pixels = [];

    public SharedVideoImage(string name) => frames = new SharedVideoFrames(name, false);

    public bool Update()
    {
        int width = 0, height = 0, stride = 0;
        long timestamp = 0;
        if (!frames.Read(ref sequence, ref pixels, out width, out height, out stride, out timestamp))
            return false;
        if (Image is null || Image.PixelWidth != width || Image.PixelHeight != height)
            Image = new(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
        Image.WritePixels(new(0, 0, width, height), pixels, stride, 0);
        Timestamp = timestamp;
        return true;
    }

    public void Dispose() => frames.Dispose();
}
