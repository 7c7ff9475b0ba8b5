/*
 * Starts the audience display process and talks to it over a private named pipe. Send queues one
 * JSON line per command in an unbounded channel. Write drains the queue once the pipe connects,
 * and Listen reads replies. Replies and failures are posted back to the dispatcher that created
 * the client, so events fire on that thread. Closed is raised once, when the pipe ends or the
 * process cannot start. Sequence numbers from Send can be compared with Acknowledged.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Threading;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

// The operator side of the audience display process (JukeboxBingo.Audience): one wire-JSON line per command
// over a named pipe, replies raised as events on the dispatcher that created the client.
public sealed class AudienceClient : IDisposable
{
    /// <summary>
    /// Captured at construction, so the client should be created on the UI thread for its events to
    /// run there.
    /// </summary>
    readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Unbounded, so Send never blocks, and commands sent before the pipe connects wait here.
    /// </summary>
    readonly Channel<string> outgoing = Channel.CreateUnbounded<string>();
    readonly NamedPipeClientStream pipe;
    readonly Process? process;
    long sequence;
    bool ended, disposed;
    public long Acknowledged { get; private set; }
    public int AudienceProcessId { get; private set; }
    public bool IsVisible { get; private set; }
    public bool IsRequested { get; private set; }
    public event Action<bool>? VisibilityChanged;
    public event Action? Dismissed;
    public event Action<string>? Failed;
    public event Action<int>? CustomCell;
    public event Action? Closed;
    public event Action<AudienceMessage>? CommandSent;

    public AudienceClient(string? executablePath)
    {
        // A new name per client keeps concurrent instances apart. CurrentUserOnly limits the pipe
        // to this user's processes.
        string name = "JukeboxBingo.Audience." + Guid.NewGuid().ToString("N");
        pipe = new(".", name, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        ProcessStartInfo start = new(executablePath ?? Path.Combine(AppContext.BaseDirectory, "JukeboxBingo.Audience.exe")) { UseShellExecute = false };
        // The child gets the pipe name and this process's id as separate arguments.
        foreach (string argument in new[] { "--pipe", name, "--parent", Environment.ProcessId.ToString() }) start.ArgumentList.Add(argument);
        try
        {
            process = Process.Start(start);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException)
        {
            // Posted rather than raised, so handlers attached right after the constructor returns
            // still receive the failure and Closed.
            Post(() => Failed?.Invoke(error.Message));
            Post(End);
            return;
        }
        _ = Listen();
    }

    async Task Listen()
    {
        try
        {
            // Waits up to 30 seconds for the child to offer the pipe. A timeout reports Failed,
            // then ends the client.
            await pipe.ConnectAsync(30000, cancellation.Token).ConfigureAwait(false);
            using StreamReader reader = new(pipe);
            // The writer starts only after connection and shares the pipe with the reader.
            _ = Write(new StreamWriter(pipe) { AutoFlush = true });
            // A null line means the other end closed the pipe, which ends the loop and so the
            // client.
            while (await reader.ReadLineAsync().ConfigureAwait(false) is string line)
            {
                if (JsonSerializer.Deserialize<AudienceMessage>(line) is AudienceMessage reply) Post(() => Receive(reply));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (error is IOException or TimeoutException or JsonException or ObjectDisposedException)
        {
            Post(() => Failed?.Invoke(error.Message));
        }
        finally
        {
            // Runs on every exit path, whether success, failure or cancellation, so Closed follows
            // even an unreported end.
            Post(End);
        }
    }

    async Task Write(StreamWriter writer)
    {
        try
        {
            await foreach (string line in outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
                await writer.WriteLineAsync(line).ConfigureAwait(false);
            // Disposed: closing the pipe after the last command ends the audience process.
            await writer.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
            // The reader sees the broken pipe and reports it.
        }
    }

    /// <summary>
    /// Actions queued before Dispose are dropped if they run after it.
    /// </summary>
    void Post(Action action) => dispatcher.InvokeAsync(() => { if (!disposed) action(); });

    void Receive(AudienceMessage reply)
    {
        switch (reply.Command)
        {
            case "ack":
                // Max keeps Acknowledged from moving back if an older ack arrives late.
                Acknowledged = Math.Max(Acknowledged, reply.Sequence);
                AudienceProcessId = reply.ProcessId;
                break;
            case "error":
                Failed?.Invoke(reply.Value);
                break;
            case "visibility":
                // The visibility state comes in the Playing field of the reply.
                IsVisible = reply.Playing;
                VisibilityChanged?.Invoke(IsVisible);
                break;
            case "dismissed":
                IsVisible = IsRequested = false;
                Dismissed?.Invoke();
                break;
            case "custom-cell":
                CustomCell?.Invoke(reply.Cell);
                break;
        }
    }

    void End()
    {
        // Guards against raising Closed twice.
        if (ended) return;
        ended = true;
        IsVisible = IsRequested = false;
        Closed?.Invoke();
    }

    public long Send(AudienceMessage message)
    {
        // Numbers start at 1 and rise by one per command, so a returned value can be compared with
        // Acknowledged.
        message.Sequence = ++sequence;
        // Once Dispose has completed the channel, TryWrite returns false and the line is not sent,
        // though CommandSent still fires.
        outgoing.Writer.TryWrite(message.ToWireJson());
        CommandSent?.Invoke(message);
        return message.Sequence;
    }

    long Send(string command, Settings? settings = null, string value = "") =>
        Send(new AudienceMessage { Command = command, Settings = settings ?? new(), Value = value });

    public void Show(int monitor)
    {
        IsRequested = true;
        // IsVisible is set at once from whether the monitor exists. A later visibility reply
        // replaces it.
        IsVisible = Monitors.ForNumber(Monitors.List(), monitor) is not null;
        Send(new AudienceMessage { Command = "show", Monitor = monitor });
    }

    public void ShowJukebox()
    {
        IsRequested = true;
        // The jukebox view uses monitor 1, the first non-primary display.
        IsVisible = Monitors.SecondScreen(Monitors.List()) is not null;
        Send("show-jukebox");
    }

    public void Place(int monitor) => Send(new AudienceMessage { Command = "place", Monitor = monitor });

    public void Hide()
    {
        IsVisible = IsRequested = false;
        Send("hide");
    }

    public void Close()
    {
        IsVisible = IsRequested = false;
        Send("close");
    }

    public void Logo(Settings settings) => Send("logo", settings);

    public void Text(string value, Settings settings) => Send("text", settings, value);

    public void Result(string value, Settings settings) => Send("result", settings, value);

    public void DisplayText(string value, Settings settings) => Send("display-text", settings, value);

    public void Song(string value, Settings settings, int size, string pattern, IEnumerable<int>? custom, bool showPattern, string? artist = null, string? title = null) =>
        Send(new AudienceMessage { Command = "song", Value = value, Settings = settings, Size = size, Pattern = pattern, Custom = [.. custom ?? []], ShowPattern = showPattern, Artist = artist, Title = title });

    public void Video(string channel, Settings settings, GameState? game, bool showPattern)
    {
        // A track is sent only when Current points into Tracks. Otherwise artist and title go as
        // null.
        Track? track = game is { Current: >= 0 } && game.Current < game.Tracks.Count ? game.Tracks[game.Current] : null;
        AudienceMessage message = new() { Command = "video", VideoChannel = channel, Settings = settings, ShowPattern = showPattern, Artist = track?.Artist, Title = track?.Title };
        if (game is not null)
        {
            message.Size = game.GridSize;
            message.Pattern = game.Pattern;
            message.Custom = [.. game.Custom];
        }
        Send(message);
    }

    public long Image(string path, Settings settings) => Send(new AudienceMessage { Command = "image", Path = path, Settings = settings });

    public long SlideVideo(string channel, Settings settings) => Send("slide-video", settings, channel);

    public void PauseSlide(bool paused) => Send(new AudienceMessage { Command = "slide-pause", Playing = paused });

    public void SlideBackground(string color) => Send("slide-background", null, color);

    public void Countdown(string? text, Settings settings) => Send("countdown", settings, text ?? "");

    public void ClaimGraphic(string state) => Send("bingo-claim-graphic", null, state);

    public void Numbers(IReadOnlyList<int> calls, int? animated = null, Settings? settings = null) =>
        Send(new AudienceMessage { Command = "numbers", Calls = [.. calls], Animated = animated, Settings = settings ?? new() });

    public void RollNumber(int number, int milliseconds) =>
        Send(new AudienceMessage { Command = "bingo-roll", Animated = number, RollMilliseconds = milliseconds });

    public void AnimateNumber(int? value) => Send(new AudienceMessage { Command = "number-animation", Animated = value });

    public void Dispose()
    {
        // A second call does nothing.
        if (disposed) return;
        disposed = true;
        IsVisible = IsRequested = false;
        outgoing.Writer.TryComplete();
        // If connected, completing the channel lets Write send what is queued and then dispose the
        // writer. If not, the pending connect is cancelled and the waiting child is killed.
        if (!pipe.IsConnected)
        {
            // Never connected: stop the connect and the process that would wait for it.
            cancellation.Cancel();
            pipe.Dispose();
            try { process?.Kill(); } catch (InvalidOperationException) { }
        }
        // Disposing the Process object releases its handle only. It does not stop the child.
        process?.Dispose();
    }
}
