/*
 * Self-test that checks how Monitors.SecondScreen picks the audience display, then drives a real
 * MainWindow and AudienceClient on the current desktop and writes the monitors and check results
 * to audience-placement.json. Synthetic monitor bounds test the selection rule first; with one
 * real screen the companion must refuse to show, and with two the host and audience windows are
 * moved through Jukebox Bingo, slideshow, playback and card-verification scenarios. Window
 * positions are read through Win32 GetWindowRect and compared to monitor bounds. UI waits pump the
 * dispatcher with nested frames, so the test runs on the UI thread.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

internal static class AudiencePlacementTests
{
	/// <summary>
	/// Four ints in left, top, right, bottom order, the Win32 RECT layout that GetWindowRect fills.
	/// </summary>
	private struct NativeRect
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern bool GetWindowRect(IntPtr window, out NativeRect bounds);

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern bool SetWindowPos(
		IntPtr window,
		IntPtr after,
		int x,
		int y,
		int width,
		int height,
		uint flags);

	public static void RunReport(string output)
	{
		Directory.CreateDirectory(output);
		var checks = new List<object>();
		// A failing check throws after being recorded, so the JSON report is only written when
		// every check passes.
		void Check(string name, bool passed)
		{
			checks.Add(new { name, passed });
			if (!passed) throw new InvalidOperationException(name);
		}
		var primary = new MonitorBounds(0, 0, 1920, 1080, true);
		// The left monitor comes first in the list to show selection does not follow order.
		var left = new MonitorBounds(-1366, 0, 0, 768, false);
		Check("Primary-only desktop has no Jukebox Bingo audience destination", Monitors.SecondScreen([primary]) is null);
		Check(
			"The Windows primary flag takes precedence over enumeration order",
			Monitors.SecondScreen([left, primary]) == left);
		var monitors = Monitors.List();
		var primaryMonitor = monitors.Single(monitor => monitor.IsPrimary);
		var second = Monitors.SecondScreen(monitors);
		if (second is null)
		{
			string? clientError = null;
			// With no second screen, the client must raise Failed and stay hidden.
			using var client = new AudienceClient(null);
			client.Failed += message => clientError = message;
			client.ShowJukebox();
			Wait(() => clientError != null);
			Check("Single-screen companion declines to show", clientError != null && !client.IsVisible);
		}
		else CheckTwoScreens(output, primaryMonitor, second, Check);
		File.WriteAllText(
			Path.Combine(output, "audience-placement.json"),
			System.Text.Json.JsonSerializer.Serialize(
				new { monitors, checks },
				new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
	}

	private static void CheckTwoScreens(string output, MonitorBounds primary, MonitorBounds second, Action<string, bool> check)
	{
		var host = new MainWindow(Path.Combine(output, "display-test-state"))
		{
			Width = 1100,
			Height = 660
		};
		host.Settings.Monitor = 0;
		// Volume 0 keeps fixture playback silent; the final check expects this monitor setting to
		// still resolve to the primary.
		host.Settings.Volume = 0;
		// Private MainWindow members are reached through reflection, here to get the host's
		// audience client.
		var client = (AudienceClient)InvokeMethod(host, "Audience")!;
		JukeboxBingo.Core.AudienceMessage? last = null;
		// Recording the last command lets Acknowledged compare its sequence with the client's
		// acknowledged count.
		client.CommandSent += message => last = message;
		var controls = host.LegacyPages["Jukebox Bingo"].Elements;
		var displayToggle = (Button)controls["display_onoff_Bingo"];
		host.Show();
		try
		{
			var hostHandle = new System.Windows.Interop.WindowInteropHelper(host).Handle;
			// The host is placed at 25, 25 inside the second monitor, 810 by 500, so the later
			// checks can see it move to the primary.
			SetWindowPos(hostHandle, IntPtr.Zero, second.Left + 25, second.Top + 25, 810, 500, 0x0014);
			bool Acknowledged() => last != null && client.Acknowledged >= last.Sequence;
			// The audience window must exactly fill the monitor's bounds, not merely overlap it.
			bool OnMonitor(MonitorBounds monitor)
			{
				if (client.AudienceProcessId == 0 || !client.IsVisible) return false;
				using var process = System.Diagnostics.Process.GetProcessById(client.AudienceProcessId);
				return GetWindowRect(process.MainWindowHandle, out var rectangle)
					&& rectangle.Left == monitor.Left
					&& rectangle.Top == monitor.Top
					&& rectangle.Right == monitor.Right
					&& rectangle.Bottom == monitor.Bottom;
			}
			check("Fixture starts the host on the second monitor", OnScreen(hostHandle, second));
			Click(displayToggle);
			Wait(() => Acknowledged() && OnMonitor(second));
			check(
				"Opening Jukebox Bingo puts the host on the primary and its audience on the second",
				Acknowledged() && OnScreen(hostHandle, primary) && OnMonitor(second));
			Click(displayToggle);
			Wait(() => Acknowledged() && !client.IsVisible);
			check("The Jukebox Bingo display toggle closes the audience", Acknowledged() && !client.IsVisible);
			InvokeMethod(host, "ShowAudience", "slides");
			Wait(() => Acknowledged() && OnMonitor(primary));
			check("SlideShow continues to use its selected primary monitor", Acknowledged() && OnMonitor(primary));
			Click(displayToggle);
			Wait(() => Acknowledged() && OnMonitor(second));
			check(
				"The Jukebox Bingo display button moves an open slideshow off the host screen",
				Acknowledged() && OnMonitor(second));
			var sample = Path.Combine(Path.GetDirectoryName(output)!, "fixture-audio.mp3");
			host.Game = new GameState
			{
				Tracks = [new Track(sample, "Sample performer", "Sample song", 4)],
				GridSize = 3,
				Pattern = "Blackout"
			};
			// Marking the game loaded through the private field lets NextSong and verification run
			// on the fixture game.
			typeof(MainWindow).GetField("gameLoaded", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
				.SetValue(host, true);
			((System.Windows.Controls.ComboBox)controls["grid_cells"]).SelectedIndex = 1;
			InvokeMethod(host, "ShowAudience", "slides");
			Wait(() => Acknowledged() && OnMonitor(primary));
			check(
				"Fixture shows the slideshow on the primary again before playback",
				Acknowledged() && OnMonitor(primary));
			InvokeMethod(host, "NextSong");
			Wait(() => host.Game.Current == 0 && Acknowledged() && OnMonitor(second));
			check(
				"Starting a track sends its audience output to the second monitor",
				host.Game.Current == 0 && Acknowledged()
				&& OnMonitor(second) && OnScreen(hostHandle, primary));
			// Nine tracks give a 3 by 3 card; n is appended to the sample path so each track path
			// differs.
			var tracks = Enumerable.Range(1, 9).Select(n => new Track(sample + n, "Performer", "Song " + n, 4)).ToList();
			typeof(MainWindow).GetField("verification", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
				.SetValue(host, CardSet.Create(tracks, 3, 1, 1, true, "Title", new Random(1)));
			InvokeMethod(host, "ShowAudience", "slides");
			Wait(() => Acknowledged() && OnMonitor(primary));
			bool sawResult = false, resultOnSecond = false;
			var deadline = DateTime.UtcNow.AddSeconds(9);
			// The probe answers dialogs while verification runs: it enters card 1 and presses OK,
			// then waits on the result window until the result is acknowledged on the second
			// monitor or 9 seconds pass, and closes it.
			var probe = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
			probe.Tick += (_, _) =>
			{
				foreach (var window in Application.Current.Windows.OfType<Window>()
					.Where(w => w.IsVisible && !ReferenceEquals(w, host)))
				{
					if (window.Title == "Verify Card")
					{
						var element = (FrameworkElement)window.Content;
						Elements(element).OfType<TextBox>().Single().Text = "1";
						Click(Elements(element).OfType<Button>().Single(button => Equals(button.Content, "OK")));
						break;
					}
					if (window.Title.StartsWith("Card Verification", StringComparison.Ordinal))
					{
						sawResult = true;
						if (last?.Command == "result" && Acknowledged() && OnMonitor(second)) resultOnSecond = true;
						if (resultOnSecond || DateTime.UtcNow >= deadline)
						{
							window.Close();
							break;
						}
						break;
					}
				}
			};
			// The probe starts before the click and stops after it returns, so it runs while any
			// window opened by the click is shown.
			probe.Start();
			try
			{
				Click((Button)controls["veri_bingo"]);
			}
			finally
			{
				probe.Stop();
			}
			check(
				"A card verification result opens on the second monitor with the host on the primary",
				sawResult && resultOnSecond && OnScreen(hostHandle, primary));
			check(
				"The slideshow monitor choice remains selected",
				Monitors.ForNumber(Monitors.List(), host.Settings.Monitor) == primary);
		}
		finally
		{
			host.Close();
		}
	}

	private static object? InvokeMethod(MainWindow host, string name, params object[] arguments) =>
		typeof(MainWindow).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
			.Invoke(host, arguments);

	/// <summary>
	/// Depth-first walk of the logical tree, yielding the element itself before its descendants.
	/// </summary>
	private static IEnumerable<FrameworkElement> Elements(FrameworkElement element)
	{
		yield return element;
		foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<FrameworkElement>())
			foreach (var nested in Elements(child)) yield return nested;
	}

	/// <summary>
	/// Uses the window's center: a window from 1945, 25 to 2755, 525 has center 2350, 275; right
	/// and bottom edges are exclusive.
	/// </summary>
	private static bool OnScreen(IntPtr handle, MonitorBounds monitor)
	{
		if (!GetWindowRect(handle, out var rectangle)) return false;
		var centerX = (rectangle.Left + rectangle.Right) / 2;
		var centerY = (rectangle.Top + rectangle.Bottom) / 2;
		return centerX >= monitor.Left && centerX < monitor.Right && centerY >= monitor.Top && centerY < monitor.Bottom;
	}

	private static void Click(Button button) =>
		button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

	/// <summary>
	/// Pumps the dispatcher in a nested frame, polling every 35 ms for up to 8 seconds; a timeout
	/// returns without error and the following check decides.
	/// </summary>
	private static void Wait(Func<bool> ready)
	{
		var deadline = DateTime.UtcNow.AddSeconds(8);
		var frame = new System.Windows.Threading.DispatcherFrame();
		var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(35) };
		timer.Tick += (_, _) =>
		{
			if (ready() || DateTime.UtcNow >= deadline) frame.Continue = false;
		};
		timer.Start();
		try
		{
			System.Windows.Threading.Dispatcher.PushFrame(frame);
		}
		finally
		{
			timer.Stop();
		}
	}
}
