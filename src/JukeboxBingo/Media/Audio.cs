/*
 * Plays one media file at a time for timed clips or full tracks, using WPF's MediaPlayer for most
 * files and VlcVideoPlayback for .mp4 files whose duration is read first with TagLib. Play resets
 * state through Stop, marks the object as opening, and waits for the backend's ready callback
 * (OpenComplete) before seeking to the chosen start and starting playback. A 50 ms timer then
 * enforces a 15-second open timeout, accumulates clip time, computes fade volumes, raises Progress
 * and ends clips. The private Playback* properties and *Backend methods route every call to
 * whichever backend is active.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

public sealed class Audio : IDisposable
{
	/// <summary>
	/// Replaced on every open and every Stop; each player's handlers check ReferenceEquals against
	/// this field, so events from a replaced player are ignored.
	/// </summary>
	private MediaPlayer player = new();
	private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
	private Settings settings = new();
	private string path = "";
	private VlcVideoPlayback? video;
	private bool clip, paused, opened, opening, pauseOnOpen, started;
	/// <summary>
	/// resumeElapsed starts high so the resume fade in Tick stays off until TogglePause resets it
	/// to zero.
	/// </summary>
	private double start, elapsed, resumeElapsed = 1000, lastPosition;
	private DateTime last;
	private bool manualFading;
	/// <summary>
	/// Incremented by Stop; FadeDown captures it to detect a stop or new Play during its loop.
	/// </summary>
	private int generation;
	private double clipAdjustment;
	public string? VideoChannel => video?.Channel;
	public bool IsOpening => opening;
	public event Action? Started;
	public event Action? Ended;
	public event Action<string>? Failed;
	public event Action<double, double>? Progress;
	public event Action<ImageSource?>? VideoChanged;
	public ImageSource? VideoSource { get; private set; }
	public bool Loop { get; set; }
	public double Volume { get => settings.Volume; set { settings.Volume = Math.Clamp(value, 0, 1); PlaybackVolume = settings.Volume; } }
	public bool Playing => opened && !paused;
	public bool Busy => opening || opened;
	public bool Paused => paused || (opening && pauseOnOpen);
	public string Path => path;
	public double Position => opened ? PlaybackPosition : lastPosition;
	public bool CanAdjustClip => opened && clip;
	/// <summary>
	/// For example, 30 clip seconds with an adjustment of -10 gives a 20-second clip.
	/// </summary>
	public double ClipDuration => Math.Max(0, settings.ClipSeconds + clipAdjustment);
	public double ClipRemaining => CanAdjustClip ? Math.Max(0, ClipDuration - elapsed) : 0;

	public bool AdjustClipSeconds(double seconds)
	{
		if (!CanAdjustClip || !double.IsFinite(seconds)) return false;
		// The adjustment is floored at -ClipSeconds: with 30 clip seconds, adding -45 gives -30, a
		// zero-length clip that the next Tick completes.
		clipAdjustment = Math.Max(-settings.ClipSeconds, clipAdjustment + seconds);
		Progress?.Invoke(elapsed, ClipDuration);
		return true;
	}

	public Audio()
	{
		timer.Tick += Tick;
	}

	private void OpenAudioFile(string file)
	{
		var media = new MediaPlayer();
		player = media;
		// The handlers capture this instance so a late event from an older player cannot act on
		// the current one.
		media.MediaOpened += (_, _) => { if (ReferenceEquals(player, media)) OpenComplete(); };
		media.MediaEnded += (_, _) => { if (ReferenceEquals(player, media)) Complete(); };
		media.MediaFailed += (_, e) => { if (ReferenceEquals(player, media)) FailPlayback(e.ErrorException.Message); };
		// Uri needs an absolute path, so relative file names are expanded first.
		media.Open(new Uri(System.IO.Path.GetFullPath(file)));
	}

	public void Play(string path, Settings settings, bool clip)
	{
		// Stop disposes any previous backend and clears flags before the new state is set.
		Stop();
		clipAdjustment = 0;
		this.settings = settings;
		this.clip = clip;
		this.path = path;
		opening = true;
		last = DateTime.UtcNow;
		// The timer runs during opening so Tick can fail playback after 15 seconds without a ready
		// callback.
		timer.Start();
		try
		{
			// Only the .mp4 extension, in any case, goes to VLC; MediaPlayer files get their start
			// in OpenComplete once NaturalDuration is known.
			if (!System.IO.Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
			{
				OpenAudioFile(path);
				return;
			}
			// The VLC path needs the duration up front because the start offset is passed to Open.
			using var metadata = TagLib.File.Create(path);
			var duration = metadata.Properties.Duration.TotalSeconds;
			if (duration <= 0) throw new InvalidOperationException("The media has no playable duration.");
			ConfigureStart(duration);
			video = new VlcVideoPlayback();
			video.Ready += OpenComplete;
			video.Ended += Complete;
			video.Failed += FailPlayback;
			video.Open(
				path,
				start,
				settings.FadeIn ? 0 : settings.Volume,
				duration,
				metadata.Properties.VideoWidth > 0,
				false,
				true);
		}
		catch (Exception ex)
		{
			FailPlayback(ex.Message);
		}
	}

	/// <summary>
	/// Full tracks start at 0; random clip starts fall between 10 seconds and half the duration,
	/// e.g. 200 seconds gives Next(10, 101), so 10 to 100.
	/// </summary>
	private void ConfigureStart(double duration)
	{
		start = 0;
		if (!clip) return;
		if (settings.RandomStart)
		{
			// Below 20 seconds the upper bound would not exceed 10; at exactly 20 it is Next(10,
			// 11), always 10.
			if (duration < 20) throw new InvalidOperationException("Music track is too short for a random start.");
			start = Random.Shared.Next(10, (int)Math.Round(duration / 2) + 1);
			return;
		}
		// For example, a 240-second track at 25 percent starts at 60 seconds.
		start = duration * settings.StartPercent / 100;
	}
	private void FailPlayback(string error)
	{
		// Stopping before raising Failed lets handlers see a stopped player.
		Stop();
		Failed?.Invoke(error);
	}

	private void OpenComplete()
	{
		// A ready callback arriving after Stop or the open timeout is ignored.
		if (!opening) return;
		if (video == null)
		{
			try
			{
				if (PlaybackDuration <= 0) throw new InvalidOperationException("The media has no playable duration.");
				ConfigureStart(PlaybackDuration);
			}
			catch (InvalidOperationException ex)
			{
				FailPlayback(ex.Message);
				return;
			}
			if (player.HasVideo)
			{
				var drawing = new VideoDrawing
				{
					Player = player,
					Rect = new Rect(0, 0, Math.Max(1, player.NaturalVideoWidth), Math.Max(1, player.NaturalVideoHeight))
				};
				VideoSource = new DrawingImage(drawing);
			}
		}
		else VideoSource = video.Image;
		// MediaPlayer is always sought to start; VLC was opened with the offset and is
		// repositioned only when start is nonzero.
		if (video == null || start > 0) PlaybackPosition = start;
		opened = true;
		opening = false;
		elapsed = 0;
		last = DateTime.UtcNow;
		PlaybackVolume = settings.FadeIn ? 0 : settings.Volume;
		// A pause requested while opening takes effect here, leaving the media loaded but paused.
		paused = pauseOnOpen;
		pauseOnOpen = false;
		if (paused)
		{
			PauseBackend();
			timer.Stop();
		}
		else
		{
			last = DateTime.UtcNow;
			StartPlayback();
			timer.Start();
		}
		VideoChanged?.Invoke(VideoSource);
	}

	/// <summary>
	/// Started and the first Progress fire once per Play, since only Stop clears started; resuming
	/// just calls the backend.
	/// </summary>
	private void StartPlayback()
	{
		PlayBackend();
		if (started) return;
		started = true;
		Progress?.Invoke(clip ? elapsed : PlaybackPosition, clip ? ClipDuration : PlaybackDuration);
		Started?.Invoke();
	}

	private void Tick(object? sender, EventArgs e)
	{
		var now = DateTime.UtcNow;
		if (opening)
		{
			if (now - last >= TimeSpan.FromSeconds(15)) FailPlayback("The media did not open in time.");
			return;
		}
		if (paused || !opened) return;
		// Clip time is wall-clock time between ticks; last is reset on open and resume so paused
		// time is not counted.
		elapsed += (now - last).TotalSeconds;
		last = now;
		var level = settings.Volume;
		// With a 4-second fade-in, at 1 second elapsed the volume is a quarter of the setting.
		if (settings.FadeIn && elapsed < settings.FadeInSeconds)
			level *= elapsed / Math.Max(0.01, settings.FadeInSeconds);
		// With a 30-second clip and 5-second fade-out, at 27 seconds the factor is (30 - 27) / 5 =
		// 0.6.
		if (clip && settings.FadeOut && elapsed > ClipDuration - settings.FadeOutSeconds)
			level *= Math.Clamp((ClipDuration - elapsed) / Math.Max(0.01, settings.FadeOutSeconds), 0, 1);
		var duration = clip ? ClipDuration : PlaybackDuration;
		// Full tracks fade out by backend position against the media duration instead of elapsed
		// time.
		if (!clip && settings.FadeOut && duration > 0 && duration - PlaybackPosition < settings.FadeOutSeconds)
			level *= Math.Clamp((duration - PlaybackPosition) / settings.FadeOutSeconds, 0, 1);
		if (settings.FadeResume && resumeElapsed < settings.FadeInSeconds)
		{
			// The resume fade advances by the fixed interval rather than measured time.
			resumeElapsed += timer.Interval.TotalSeconds;
			level *= Math.Clamp(resumeElapsed / settings.FadeInSeconds, 0, 1);
		}
		// While FadeDown runs it owns the volume, so Tick leaves it alone.
		if (!manualFading) PlaybackVolume = Math.Clamp(level, 0, 1);
		Progress?.Invoke(clip ? elapsed : PlaybackPosition, duration);
		// Clips end on elapsed time; full tracks end through the backend's ended event.
		if (clip && elapsed >= ClipDuration) Complete();
	}

	public void Pause()
	{
		if (opening)
		{
			pauseOnOpen = true;
			return;
		}
		// The Playing check keeps Pause from resuming an already paused player through the toggle.
		if (Playing) TogglePause();
	}

	public async void TogglePause()
	{
		if (opening)
		{
			pauseOnOpen = !pauseOnOpen;
			return;
		}
		if (!opened || manualFading) return;
		if (paused)
		{
			// ReplayFromPause restarts a clip from its start instead of continuing.
			if (settings.ReplayFromPause && clip)
			{
				PlaybackPosition = start;
				elapsed = 0;
			}
			resumeElapsed = 0;
			last = DateTime.UtcNow;
			paused = false;
			StartPlayback();
			timer.Start();
		}
		else
		{
			// Full tracks with fade-out ramp down first; if Stop interrupts the fade, pausing is
			// skipped.
			if (!clip && settings.FadeOut && !await FadeDown()) return;
			PauseBackend();
			timer.Stop();
			paused = true;
		}
	}

	/// <summary>
	/// Ramps volume linearly from its current level to zero over FadeOutSeconds in 20 ms steps,
	/// returning false if Stop ran or playback closed meanwhile.
	/// </summary>
	private async Task<bool> FadeDown()
	{
		var token = generation;
		manualFading = true;
		var from = PlaybackVolume;
		var begin = DateTime.UtcNow;
		var duration = Math.Max(0.01, settings.FadeOutSeconds);
		while ((DateTime.UtcNow - begin).TotalSeconds < duration)
		{
			if (token != generation || !opened) return false;
			PlaybackVolume = from * (1 - (DateTime.UtcNow - begin).TotalSeconds / duration);
			await Task.Delay(20);
		}
		manualFading = false;
		return token == generation && opened;
	}

	public async void StopWithFade()
	{
		// Only an unpaused full track with fade-out fades before stopping; any other case stops at
		// once.
		if (opened && !paused && settings.FadeOut && !clip && !await FadeDown()) return;
		Stop();
	}

	public void Seek(double fraction)
	{
		if (!opened || PlaybackDuration <= 0 || !double.IsFinite(fraction)) return;
		fraction = Math.Clamp(fraction, 0, 1);
		if (clip)
		{
			// Clip seeks before playback has started are ignored.
			if (!started) return;
			// The target is limited to the media left after start: a 30-second clip at fraction
			// 0.5 gives 15, unless fewer seconds remain.
			elapsed = Math.Min(fraction * ClipDuration, Math.Max(0, PlaybackDuration - start));
			PlaybackPosition = start + elapsed;
			last = DateTime.UtcNow;
			Progress?.Invoke(elapsed, ClipDuration);
		}
		else
		{
			PlaybackPosition = PlaybackDuration * fraction;
			Progress?.Invoke(PlaybackPosition, PlaybackDuration);
		}
	}

	private void Complete()
	{
		if (!opened) return;
		// Looping restarts from the same start and resets clip time without raising Ended.
		if (Loop)
		{
			PlaybackPosition = start;
			elapsed = 0;
			last = DateTime.UtcNow;
			PlayBackend();
			return;
		}
		Stop();
		Ended?.Invoke();
	}

	public void Stop()
	{
		// The position is kept so Position still reports where playback stopped.
		if (opened) lastPosition = PlaybackPosition;
		generation++;
		manualFading = false;
		resumeElapsed = 1000;
		timer.Stop();
		opened = false;
		opening = false;
		pauseOnOpen = false;
		paused = false;
		started = false;
		video?.Dispose();
		video = null;
		// The field gets a fresh player before the old one closes, so the old player's events fail
		// the ReferenceEquals check.
		var obsolete = player;
		player = new MediaPlayer();
		obsolete.Close();
		VideoSource = null;
		VideoChanged?.Invoke(null);
	}

	private double PlaybackDuration => video?.Duration ?? (player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds : 0);
	private double PlaybackPosition
	{
		get => video?.Position ?? player.Position.TotalSeconds;
		set { if (video != null) video.Position = value; else player.Position = TimeSpan.FromSeconds(value); }
	}

	private double PlaybackVolume
	{
		get => video?.Volume ?? player.Volume;
		set { if (video != null) video.Volume = value; else player.Volume = value; }
	}
	private void PlayBackend()
	{
		if (video != null) video.Play();
		else player.Play();
	}
	private void PauseBackend()
	{
		if (video != null) video.Pause();
		else player.Pause();
	}

	public void Dispose() => Stop();
}
