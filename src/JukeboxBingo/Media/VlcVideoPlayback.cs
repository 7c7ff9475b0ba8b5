/*
 * Plays a media file through LibVLC with software rendering. VLC decodes into an unmanaged buffer
 * sized in Format, and Display copies each finished frame into a SharedVideoFrames instance. A 16
 * ms dispatcher timer polls the preview image to detect readiness and enforce a 12-second opening
 * timeout. Media opened without video become ready on VLC's Playing event instead. VLC events are
 * marshalled to the dispatcher captured at construction, and bufferGate keeps the buffer from
 * being freed while VLC writes or copies it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using JukeboxBingo.Core;
using LibVLCSharp.Shared;

namespace JukeboxBingo.Wpf;

public sealed class VlcVideoPlayback : IDisposable
{
    /// <summary>
    /// Created once, on first construction, and shared by every instance; native libraries are
    /// loaded from libvlc/win-x64 under the application directory.
    /// </summary>
    private static readonly Lazy<LibVLC> Engine = new(() =>
    {
        LibVLCSharp.Shared.Core.Initialize(Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64"));
        return new LibVLC("--no-video-title-show", "--no-sub-autodetect-file", "--quiet");
    });
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(12);
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly MediaPlayer player;
    private readonly SharedVideoFrames frames = new(null, false);
    private readonly object bufferGate = new();
    private IntPtr allocation;
    private IntPtr buffer;
    private int width;
    private int height;
    private int stride;
    private readonly SharedVideoImage preview;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly Stopwatch opening = new();
    private bool ready;
    private volatile bool disposed;
    private bool holdOnReady;
    private bool requestedMute;
    private Media? media;
    private bool hasVideo;

    public event Action? Ready, Ended;
    public event Action<string>? Failed;
    public string Channel => frames.Name;
    public System.Windows.Media.ImageSource Image => preview.Image;
    public double Duration { get; private set; }
    /// <summary>
    /// VLC reports milliseconds, so negative times clamp to 0 and the setter converts seconds back
    /// to milliseconds.
    /// </summary>
    public double Position { get => Math.Max(0, player.Time) / 1000d; set => player.Time = (long)(value * 1000); }
    /// <summary>
    /// Maps 0..1 onto VLC's 0..100 and clamps out-of-range values; for example, 0.456 becomes 45.6,
    /// which rounds to 46.
    /// </summary>
    public double Volume { get => player.Volume / 100d; set => player.Volume = (int)Math.Round(Math.Clamp(value, 0, 1) * 100); }

    public VlcVideoPlayback()
    {
        player = new(Engine.Value);
        preview = new(Channel);
        player.SetVideoFormatCallbacks(Format, Cleanup);
        player.SetVideoCallbacks(Lock, Unlock, Display);
        // Reaching the end before readiness counts as a failed open, not as Ended.
        player.EndReached += (_, _) => dispatcher.BeginInvoke(() => { if (!disposed) { if (ready) Ended?.Invoke(); else FailOpening("The video ended before playback became ready."); } });
        player.EncounteredError += (_, _) => dispatcher.BeginInvoke(() => { if (!disposed) Failed?.Invoke("VLC could not play the selected video."); });
        // Only media flagged without video become ready here; video waits for a decoded frame seen
        // by the timer.
        player.Playing += (_, _) => dispatcher.BeginInvoke(() => { if (!disposed && !hasVideo && !ready) MarkReady(); });
        timer.Tick += (_, _) =>
        {
            // A true result from Update is taken as a new frame, and the first one marks
            // readiness.
            if (preview.Update() && !ready)
                MarkReady();
            else if (!ready && opening.Elapsed >= OpenTimeout)
                FailOpening("No playable media was decoded before the video timed out.");
        };
    }

    private void FailOpening(string error)
    {
        timer.Stop();
        Failed?.Invoke(error);
    }

    private void MarkReady()
    {
        ready = true;
        opening.Stop();
        // With startPaused, playback halts on the first frame so it shows as a still image.
        if (holdOnReady) player.SetPause(true);
        Ready?.Invoke();
    }

    public void Open(string path, double start, double volume, double duration, bool hasVideo, bool muted = false, bool startPaused = false)
    {
        Duration = duration;
        this.hasVideo = hasVideo;
        media = new(Engine.Value, new Uri(Path.GetFullPath(path)));
        // Invariant culture keeps the decimal point, so 12.5 is written as "12.5" rather than
        // "12,5".
        media.AddOption(":start-time=" + start.ToString(CultureInfo.InvariantCulture));
        requestedMute = muted;
        holdOnReady = startPaused;
        // Audio stays silent during a paused start, and Play later restores the requested mute
        // state.
        player.Mute = muted || startPaused;
        Volume = volume;
        if (!player.Play(media)) throw new InvalidOperationException("VLC could not start the selected video.");
        opening.Restart();
        timer.Start();
    }

    public void Play() { holdOnReady = false; player.Mute = requestedMute; player.SetPause(false); }
    public void Pause() { holdOnReady = true; player.SetPause(true); }

    private uint Format(ref IntPtr opaque, IntPtr chroma, ref uint w, ref uint h, ref uint pitch, ref uint lines)
    {
        lock (bufferGate)
        {
            FreeBuffer();
            // Downscales only, keeping aspect ratio: 3840x2160 gives a scale of 0.5 and becomes
            // 1920x1080, while 1280x720 stays unchanged.
            double scale = Math.Min(1, Math.Min(1920d / Math.Max(1, w), 1080d / Math.Max(1, h)));
            w = (uint)Math.Max(1, (int)(w * scale));
            h = (uint)Math.Max(1, (int)(h * scale));
            width = (int)w;
            height = (int)h;
            // Rounds each row up to a multiple of 32 bytes; a width of 1001 gives 4004 bytes,
            // padded to 4032.
            stride = ((width * 4) + 31) & ~31;
            pitch = (uint)stride;
            lines = (uint)((height + 31) & ~31);
            // The extra 31 bytes let the next line round the start address up to a 32-byte
            // boundary.
            allocation = Marshal.AllocHGlobal(checked((stride * (int)lines) + 31));
            buffer = new((allocation.ToInt64() + 31) & ~31L);
            // RV32 requests 4 bytes per pixel, matching the stride computed above.
            Marshal.Copy(new byte[] { (byte)'R', (byte)'V', (byte)'3', (byte)'2' }, 0, chroma, 4);
            return 1;
        }
    }

    /// <summary>
    /// The monitor taken here is released in Unlock, so the buffer cannot be freed or reallocated
    /// while VLC decodes into it.
    /// </summary>
    private IntPtr Lock(IntPtr opaque, IntPtr planes)
    {
        Monitor.Enter(bufferGate);
        Marshal.WriteIntPtr(planes, buffer);
        return IntPtr.Zero;
    }

    private void Unlock(IntPtr opaque, IntPtr picture, IntPtr planes) => Monitor.Exit(bufferGate);
    private void Display(IntPtr opaque, IntPtr picture)
    {
        // The disposed check stops copying into frames once Dispose has started.
        lock (bufferGate) if (buffer != IntPtr.Zero && !disposed) frames.Write(buffer, width, height, stride, Stopwatch.GetTimestamp());
    }

    private void Cleanup(ref IntPtr opaque) { lock (bufferGate) FreeBuffer(); }
    private void FreeBuffer()
    {
        if (allocation != IntPtr.Zero) Marshal.FreeHGlobal(allocation);
        allocation = buffer = IntPtr.Zero;
    }

    public void Dispose()
    {
        // The player is stopped and disposed before the buffer is freed, so no further callbacks
        // write into freed memory.
        if (disposed) return;
        disposed = true;
        timer.Stop();
        player.Stop();
        player.Dispose();
        media?.Dispose();
        lock (bufferGate) FreeBuffer();
        preview.Dispose();
        frames.Dispose();
    }
}
