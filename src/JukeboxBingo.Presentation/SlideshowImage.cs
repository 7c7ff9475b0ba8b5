/*
 * Shows a still image, or plays a GIF animation, in a WPF Image. Non-GIF paths go straight to
 * Ui.Bitmap. A GIF is decoded once with its frames cached, and each timer tick composites the next
 * frame into a screen-sized byte buffer, which is then copied into a WriteableBitmap that the
 * Image displays. The last frame's rectangle and disposal mode are kept in fields between ticks,
 * because a frame is disposed only when the following frame is about to be drawn. Open calls Stop
 * first so that no state carries over from a previous file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace JukeboxBingo.Wpf;

public sealed class SlideshowImage : IDisposable
{
    private readonly Image target;
    private readonly DispatcherTimer timer = new();
    private BitmapDecoder? decoder;
    private WriteableBitmap? canvas;
    /// <summary>
    /// pixels holds the composed screen in Pbgra32 at four bytes per pixel, one row per canvas
    /// stride; restore holds the copy taken before a disposal-3 frame.
    /// </summary>
    private byte[] pixels = [];
    private byte[] restore = [];
    private int index;
    /// <summary>
    /// These describe the most recently drawn frame, so the next tick knows which area to clear or
    /// restore.
    /// </summary>
    private int left, top, width, height, disposal;

    public SlideshowImage(Image target)
    {
        this.target = target;
        timer.Tick += (_, _) => DrawNextFrame();
    }

    public void Open(string path)
    {
        Stop();
        if (!Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase))
        {
            target.Source = Ui.Bitmap(path);
            return;
        }
        using var stream = File.OpenRead(path);
        decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var first = decoder.Frames[0];
        var metadata = decoder.Metadata;
        int screenWidth = Read(metadata, "/logscrdesc/Width", first.PixelWidth);
        int screenHeight = Read(metadata, "/logscrdesc/Height", first.PixelHeight);
        canvas = new WriteableBitmap(screenWidth, screenHeight, 96, 96, PixelFormats.Pbgra32, null);
        // checked makes an oversized screen throw instead of wrapping; a 640×480 screen needs
        // 1,228,800 bytes.
        pixels = new byte[checked(screenWidth * screenHeight * 4)];
        target.Source = canvas;
        DrawNextFrame();
        if (decoder.Frames.Count > 1) timer.Start();
    }

    /// <summary>
    /// Returns fallback when metadata is null or lacks the query; otherwise converts the stored
    /// value to an int.
    /// </summary>
    private static int Read(BitmapMetadata? metadata, string query, int fallback = 0)
    {
        if (metadata?.ContainsQuery(query) != true) return fallback;
        return Convert.ToInt32(metadata.GetQuery(query));
    }

    private void DrawNextFrame()
    {
        WriteableBitmap current = canvas!;
        int canvasStride = current.PixelWidth * 4;
        // Apply how the previous frame should be left, then draw this frame's rectangle.
        if (index == 0)
            Array.Clear(pixels);
        else if (disposal == 2)
            for (int y = top; y < top + height; y++)
                Array.Clear(pixels, y * canvasStride + left * 4, width * 4);
        else if (disposal == 3)
            restore.CopyTo(pixels, 0);

        var frame = decoder!.Frames[index];
        var metadata = frame.Metadata as BitmapMetadata;
        // Clamping keeps the rectangle inside the canvas so row offsets into pixels stay in range;
        // with left 600 on a 640-wide canvas and a 100-wide frame, width becomes min(100, 40) =
        // 40.
        left = Math.Clamp(Read(metadata, "/imgdesc/Left"), 0, current.PixelWidth);
        top = Math.Clamp(Read(metadata, "/imgdesc/Top"), 0, current.PixelHeight);
        width = Math.Clamp(Read(metadata, "/imgdesc/Width", frame.PixelWidth), 0, Math.Min(frame.PixelWidth, current.PixelWidth - left));
        height = Math.Clamp(Read(metadata, "/imgdesc/Height", frame.PixelHeight), 0, Math.Min(frame.PixelHeight, current.PixelHeight - top));
        disposal = Read(metadata, "/grctlext/Disposal");
        // The snapshot is taken before drawing, so on the next tick disposal 3 puts back the
        // canvas as it was before this frame.
        if (disposal == 3)
        {
            if (restore.Length != pixels.Length) restore = new byte[pixels.Length];
            pixels.CopyTo(restore, 0);
        }
        if (width > 0 && height > 0)
        {
            var converted = new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0);
            int frameStride = width * 4;
            byte[] data = new byte[frameStride * height];
            // If the decoded frame is screen-sized, the rectangle is read at its own offset;
            // otherwise the frame bitmap is taken to hold only the rectangle and is read from 0,0.
            int sourceLeft = frame.PixelWidth == current.PixelWidth && left + width <= frame.PixelWidth ? left : 0;
            int sourceTop = frame.PixelHeight == current.PixelHeight && top + height <= frame.PixelHeight ? top : 0;
            converted.CopyPixels(new Int32Rect(sourceLeft, sourceTop, width, height), data, frameStride, 0);
            // GIF transparency is binary: preserve previous pixels where this frame is transparent.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < frameStride; x += 4)
                {
                    int source = y * frameStride + x;
                    if (data[source + 3] != 0)
                        data.AsSpan(source, 4).CopyTo(pixels.AsSpan((top + y) * canvasStride + left * 4 + x, 4));
                }
        }
        current.WritePixels(new Int32Rect(0, 0, current.PixelWidth, current.PixelHeight), pixels, canvasStride, 0);
        // GIF delays are in hundredths of a second, and a missing delay counts as 10 (100 ms); the
        // 20 ms floor makes delays of 0 or 1 play at 20 ms.
        timer.Interval = TimeSpan.FromMilliseconds(Math.Max(20, Read(metadata, "/grctlext/Delay", 10) * 10));
        // Wrapping to 0 restarts the loop, and the next draw then clears the whole canvas.
        index = (index + 1) % decoder.Frames.Count;
    }

    public void Pause() => timer.Stop();
    public void Resume()
    {
        // Does nothing for a single frame or after Stop, since the decoder is null then.
        if (decoder?.Frames.Count > 1) timer.Start();
    }
    public void Stop()
    {
        Pause();
        decoder = null;
        canvas = null;
        pixels = restore = [];
        index = disposal = 0;
        target.Source = null;
    }
    public void Dispose() => Stop();
}
