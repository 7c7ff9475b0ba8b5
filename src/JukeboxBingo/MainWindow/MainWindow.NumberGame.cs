/*
 * Runs the numbered-bingo side of the main window: a settings dialog, starting and resetting a
 * game with optional card verification, saving that state, checking claimed cards on a 5×5 board,
 * keeping status text per tab, the elapsed round timer, playback time buttons and the progressive
 * pattern plan controls. The shared fields numbers, numberedVerification and numberGameStarted
 * hold the game, and SaveNumberVerification writes them to Store so RestoreNumberVerification can
 * bring them back. When a Number… delegate property is set, it replaces the matching MessageBox or
 * file dialog. Most entry points stop the number timer, clear auto call and stop playback before
 * they change any state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using JukeboxBingo.Core;
using JukeboxBingo.Presentation;

namespace JukeboxBingo.Wpf;

public partial class MainWindow : Window
{
	public Window CreateNumberSettings()
	{
		// Owner is set only while this window is visible, because WPF throws when the owner is a
		// window that has never been shown.
		var window = new Window { Title = "Bingo Settings", Width = 360, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, Owner = IsVisible ? this : null, WindowStartupLocation = WindowStartupLocation.CenterOwner };
		var layout = new Grid();
		layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
		// Four auto-height rows: sound, voice calls with print, draw animation, and the close
		// button.
		for (var i = 0; i < 4; i++) layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		var animationLabel = new TextBlock { Text = "Animation sound effect", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 14) };
		layout.Children.Add(animationLabel);
		var sounds = Ui.Combo(["Chimes", "Deathray", "Guitar", "Mechanical", "Piano", "Robot"], Settings.NumberAnimationSound, 140);
		// A null selection falls back to "Chimes". Each change is saved at once.
		sounds.Margin = new Thickness(0, 0, 0, 14); sounds.MinHeight = 30; sounds.SelectionChanged += (_, _) =>
			{ Settings.NumberAnimationSound = sounds.SelectedItem as string ?? "Chimes"; Save(); };
		Grid.SetColumn(sounds, 1); layout.Children.Add(sounds);
		var voiceCalls = Option("Voice calls", Settings.VoiceCalls, v =>
			Settings.VoiceCalls = v);
		voiceCalls.Margin = new Thickness(0, 0, 0, 14);
		Grid.SetRow(voiceCalls, 1); layout.Children.Add(voiceCalls);
		// Shares row 1 with the voice calls option, in the right-hand column.
		var printCards = Ui.Button("Print Cards", () => PrintCards(true));
		printCards.Margin = new Thickness(0, 0, 0, 14);
		Grid.SetRow(printCards, 1); Grid.SetColumn(printCards, 1); layout.Children.Add(printCards);
		var drawLabel = new TextBlock { Text = "Draw animation", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 14) };
		Grid.SetRow(drawLabel, 2); layout.Children.Add(drawLabel);
		var style = Ui.Combo(["Classic", "Rolling ball"], Settings.RollingBall ? "Rolling ball" : "Classic", 140);
		// The draw style combo is disabled while an animation is running. Its enabled state is
		// read only once, when the dialog is built.
		style.Margin = new Thickness(0, 0, 0, 14); style.IsEnabled = !animating; style.SelectionChanged += (_, _) =>
			{
				// Index 1 is "Rolling ball", following the order of the list above.
				Settings.RollingBall = style.SelectedIndex == 1;
				Save();
				// The audience board is redrawn only when it is visible and showing numbers, so
				// the new style shows up at once.
				if (audienceMode is "numbers" && (audience?.IsVisible ?? false)) audience.Numbers(numbers, settings: Settings);
			};
		Grid.SetRow(style, 2); Grid.SetColumn(style, 1); layout.Children.Add(style);
		var close = Ui.Button("Close", window.Close);
		close.Width = 100; close.Margin = new Thickness(0);
		close.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
		Grid.SetRow(close, 3); Grid.SetColumn(close, 1); layout.Children.Add(close);
		window.Content = new Border { Background = SystemColors.ControlBrush, Padding = new Thickness(20), Child = layout };
		return window;
	}
	/// <summary>
	/// Delegate hooks for the prompts, notices and card dialog. When one is null, the code below
	/// falls back to a MessageBox, file dialog or ShowDialog.
	/// </summary>
	public Func<MessageBoxResult> NumberModePrompt { get; set; }
	public Func<MessageBoxResult> NumberNewGamePrompt { get; set; }
	public Func<MessageBoxResult> NumberQuitPrompt { get; set; }
	public Action<string> NumberNotice { get; set; }
	public Func<string> NumberFilePrompt { get; set; }
	public Func<string> NumberCardPrompt { get; set; }
	public Func<Window, bool?> NumberCardDialog { get; set; }
	/// <summary>
	/// Refuses once any number has been called. Returns true only when a game has actually started.
	/// </summary>
	public bool BeginNumberGame()
	{
		if (numbers.Count > 0)
		{
			NoticeNumberGame("Cannot change during a game!");
			return false;
		}
		numberTimer.Stop(); autoCall.IsChecked = false; StopNumberPlayback();
		// Yes means play with verification, No means play without it, and Cancel aborts.
		var verify = NumberModePrompt?.Invoke() ?? MessageBox.Show(
			"Do you wish to play using Bingo card verification?\n(Verification requires that you already have a printed set of cards and have the matching authorisation file.)\n\nSelect YES to play using verification\nSelect NO to play without verification",
			"Choose play mode", MessageBoxButton.YesNoCancel);
		if (verify == MessageBoxResult.Cancel) return false;
		string path = null;
		if (verify == MessageBoxResult.Yes)
		{
			path = NumberFilePrompt != null ? NumberFilePrompt() : Ui.Open("Verification Files|*.dat", "Select the verification file that matches your bingo card set", ValidationFiles.EnsureNumbered(Store));
			// A null path from either the hook or the file dialog counts as a cancel.
			if (path == null) return false;
		}
		// Loading or validating the file can throw here, before any notice is shown.
		StartNumberGame(path);
		NoticeNumberGame(path is null ? "Select a bingo pattern then press the Show button."
			: "Verification file ok, select a bingo pattern then press the Show button.");
		return true;
	}
	/// <summary>
	/// The message always goes to the status bar, and also to the NumberNotice hook or, when there
	/// is no hook, to a MessageBox.
	/// </summary>
	private void NoticeNumberGame(string message)
	{
		status.Text = message;
		if (NumberNotice != null) NumberNotice(message);
		else MessageBox.Show(message, "Bingo");
	}
	public bool ResetNumberGame(bool quit = false)
	{
		// Asks only when numbers have been called. Any answer other than Yes, including No or a
		// closed dialog, leaves the game running. The quit flag picks the prompt.
		if (numbers.Count > 0 && (quit
			? (NumberQuitPrompt?.Invoke() ?? MessageBox.Show("Are you sure you wish to quit the Bingo game?", "End Game", MessageBoxButton.YesNo, MessageBoxImage.Question))
			: (NumberNewGamePrompt?.Invoke() ?? MessageBox.Show("Are you sure you wish to end the current game?", "Bingo", MessageBoxButton.YesNo, MessageBoxImage.Question))) != MessageBoxResult.Yes)
			return false;
		numberTimer.Stop(); autoCall.IsChecked = false; StopNumberPlayback();
		// Hides the audience window and switches it back to the logo.
		HideAudience(); display.Content = "Display is Off"; SetAudienceMode("logo");
		numberedVerification = null; numberGameStarted = false;
		// Clears the called and remaining numbers and sets the pattern back to "None". Saving with
		// a null verification stores an empty path.
		numbers.Clear(); remainingNumbers.Clear(); Settings.NumberPattern = "None"; DrawNumbers(); SaveNumberVerification(); Save();
		// The combo on the legacy Bingo page is set back to "None" too, so it matches
		// Settings.NumberPattern.
		if (LegacyPages.TryGetValue("Bingo", out var legacyLayout) && legacyLayout.Elements.TryGetValue("RBingo_patterns", out var legacyPatterns) && legacyPatterns is ComboBox legacyPatternBox)
			legacyPatternBox.SelectedItem = "None";
		status.Text = "Select Verification Game before calling numbers.";
		if (quit) Select("Main");
		return true;
	}
	/// <summary>
	/// The file is loaded and validated before any state changes, so an exception leaves the
	/// current game, timers and numbers as they were.
	/// </summary>
	public void StartNumberGame(string path)
	{
		CardSet verification = null;
		if (path != null) { verification = CardSet.Load(path); NumberVerification.Validate(verification); }
		numberTimer.Stop(); autoCall.IsChecked = false; StopNumberPlayback();
		numberedVerification = verification;
		numberGameStarted = true;
		numbers.Clear(); DrawNumbers(); SaveNumberVerification(); Save();
		status.Text = verification == null ? "Select a bingo pattern then press the Show button." : $"Verification file OK — Set {verification.SetNumber}. Select a Bingo pattern, then press Show.";
	}
	private void SaveNumberVerification()
	{
		// With no verification an empty string is stored, which RestoreNumberVerification reads as
		// "no file".
		Store.Save("numbered-verification-file", numberedVerification?.FilePath ?? "");
		Store.Save("numbered-game-started", numberGameStarted);
	}
	private void RestoreNumberVerification()
	{
		var path = Store.Load<string>("numbered-verification-file");
		// The started flag is restored even when there is no file, so a game without verification
		// survives a restart.
		numberGameStarted = Store.Load<bool>("numbered-game-started");
		if (string.IsNullOrEmpty(path)) return;
		try { LoadNumberVerification(path); }
		catch (Exception error)
		{
			// A file that fails to load or validate clears both flags, and the user must pick
			// Verification Game again.
			numberGameStarted = false; numberedVerification = null;
			status.Text = "Bingo verification file could not be restored. Select Verification Game: " + error.Message;
		}
	}
	/// <summary>
	/// State is assigned only after Validate succeeds, and the result is saved right away.
	/// </summary>
	public void LoadNumberVerification(string path) {
		var deck = CardSet.Load(path); NumberVerification.Validate(deck); numberedVerification = deck; numberGameStarted = true; SaveNumberVerification(); }

	/// <summary>
	/// Turns the entry into a card number and checks that card against the called numbers and the
	/// current pattern. Throws when no verification set is loaded.
	/// </summary>
	public NumberClaim CheckNumberCard(string entry)
	{
		if (numberedVerification == null) throw new InvalidOperationException("Select Verification Game and load the matching card file before checking a card.");
		return NumberVerification.Check(numberedVerification, NumberVerification.CardNumber(numberedVerification, entry), numbers, Settings.NumberPattern); }
	/// <summary>
	/// Cells fill the UniformGrid row by row, so Cells[7] lands in row 1, column 2. Cells not yet
	/// played and free cells are WhiteSmoke. Played cells in the pattern are green with white text,
	/// and played cells outside it are salmon.
	/// </summary>
	public static UniformGrid NumberVerificationBoard(NumberClaim claim)
	{
		var grid = new UniformGrid { Rows = 5, Columns = 5, Width = 681, Height = 606 };
		for (var i = 0; i < 25; i++)
		{
			var cell = claim.Cells[i];
			// A free cell never counts as played, so it stays WhiteSmoke even when it is part of
			// the pattern.
			var played = !cell.Free && claim.Called[i];
			var pattern = claim.PatternCells.Contains(i);
			grid.Children.Add(new Border
			{ Margin = new Thickness(1), Padding = new Thickness(3), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
				Background = !played ? Brushes.WhiteSmoke : pattern ? Brushes.Green : Brushes.Salmon,
				Child = new TextBlock { Text = cell.Free ? "FREE\nSPACE" : cell.Caption, FontFamily = new FontFamily("Microsoft Sans Serif"), FontSize = 15, FontWeight = FontWeights.Bold, Foreground = played && pattern ? Brushes.White : Brushes.Black, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
		}
		return grid;
	}
	public Window CreateNumberClaimWindow(NumberClaim claim, int card)
	{
		var board = NumberVerificationBoard(claim);
		// The canvas size and fixed offsets leave room for the colour key above the board.
		var content = new Canvas { Width = 718, Height = 663, Background = Brushes.WhiteSmoke };
		var key = new TextBlock { Text = "Green = Played and part of Bingo Pattern.                 Red = Played but NOT part of bingo pattern.",
			FontFamily = new FontFamily("Microsoft Sans Serif"), FontSize = 11, Foreground = Brushes.Black };
		Canvas.SetLeft(key, 23); Canvas.SetTop(key, 9); content.Children.Add(key);
		Canvas.SetLeft(board, 19); Canvas.SetTop(board, 41); content.Children.Add(board);
		return new Window { Title = "Bingo Card " + card, Content = content, SizeToContent = SizeToContent.WidthAndHeight,
			ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
			ShowInTaskbar = false, Background = Brushes.WhiteSmoke, };
	}
	/// <summary>
	/// Switches the audience back from the claim graphic to the number board.
	/// </summary>
	private void RestoreNumberBoard()
	{
		SetAudienceMode("numbers");
		if (audience?.IsVisible ?? false) audience.Numbers(numbers, settings: Settings);
	}
	/// <summary>
	/// With verification, the entered card is checked and shown. Without it, the host decides by
	/// hand. Both paths show the winner or invalid graphic and play the matching sound.
	/// </summary>
	private void ClaimNumberCard()
	{
		numberTimer.Stop(); autoCall.IsChecked = false; StopNumberPlayback();
		if (!numberGameStarted) { NoticeNumberGame("Select Verification Game before checking a card."); return; }
		// The "validating" graphic is shown before the prompt, so the audience sees it while the
		// number is typed in.
		ShowAudience("number-claim"); var remote = Audience(); remote.ClaimGraphic("validating");
		if (numberedVerification != null)
		{
			try
			{
				var entry = NumberCardPrompt != null ? NumberCardPrompt() : Ui.ClaimPrompt(this, "Enter card verification number");
				// Cancelling returns at once, but the finally block still puts the number board
				// back.
				if (entry == null) return;
				var number = NumberVerification.CardNumber(numberedVerification, entry);
				var result = NumberVerification.Check(numberedVerification, number, numbers, Settings.NumberPattern);
				remote.ClaimGraphic(result.Winner ? "winner" : "invalid");
				Sound(result.Winner ? Settings.WinnerSound : Settings.LoserSound, false);
				var window = CreateNumberClaimWindow(result, number);
				Ui.PlaceClaimWindow(window, this);
				if (NumberCardDialog != null) NumberCardDialog(window);
				else window.ShowDialog();
			}
			catch (Exception error)
			{
				// Errors from parsing the card number, checking it or showing the window go to the
				// status bar and a claim message box.
				status.Text = error.Message;
				Ui.ClaimMessage(this, "Verify Card", error.Message, false);
			}
			finally { RestoreNumberBoard(); }
			return;
		}
		// Without a verification file the host's Yes or No answer alone picks the graphic and the
		// sound.
		var good = Ui.ClaimMessage(this, "Bingo", "Do we have a winner?", true);
		remote.ClaimGraphic(good ? "winner" : "invalid");
		Sound(good ? Settings.WinnerSound : Settings.LoserSound, false);
	}
	/// <summary>
	/// Keeps a status text for each tab header, so each page gets back its own message when it is
	/// selected again.
	/// </summary>
	private void InitializePageStatus()
	{
		var previous = (tabs.SelectedItem as TabItem)?.Header?.ToString() ?? "Main";
		tabs.SelectionChanged += (_, args) =>
		{
			// SelectionChanged bubbles up from nested selectors such as combo boxes, so only
			// changes made by the tab control itself are handled.
			if (args.Source != tabs) return;
			var selected = args.AddedItems.OfType<TabItem>().FirstOrDefault()?.Header?.ToString() ?? previous;
			// Leaving the Bingo tab stops automatic number calling.
			if (selected != "Bingo") { numberTimer.Stop(); autoCall.IsChecked = false; }
			// For example, moving from Bingo to Main stores Bingo's text and shows Main's saved
			// text, or "Ready" if Main has none yet.
			pageStatus[previous] = status.Text; status.Text = pageStatus.GetValueOrDefault(selected, "Ready");
			previous = selected;
		};
	}
	/// <summary>
	/// ??= keeps the first start time, so calling this again does not restart the count.
	/// </summary>
	private void StartRoundTimer() { Game.RoundStartedUtc ??= DateTimeOffset.UtcNow; RefreshRoundTimer(); roundTimer.Start(); }
	private void ResetRoundTimer() { roundTimer.Stop(); elapsedGameTime.Text = "00:00"; }
	/// <summary>
	/// A negative span, for example after the clock moves back, shows as zero. Total hours are not
	/// wrapped, so 26 h 5 min 9 s shows as "26:05:09".
	/// </summary>
	private void RefreshRoundTimer() { var elapsedTime = DateTimeOffset.UtcNow - Game.RoundStartedUtc.Value; if (elapsedTime < TimeSpan.Zero) elapsedTime = TimeSpan.Zero; elapsedGameTime.Text = $"{(long)elapsedTime.TotalHours:00}:{elapsedTime.Minutes:00}:{elapsedTime.Seconds:00}"; }
	/// <summary>
	/// Adds the ±5 second clip buttons and the elapsed-time panel, moves the progress bar under
	/// them, and puts the whole panel in row 5 of the setup grid.
	/// </summary>
	private void RestorePlaybackTimeControls(Grid setup, LegacyLayout layout)
	{
		var more = Ui.Button("+ 5 sec", () => gameAudio.AdjustClipSeconds(5));
		var less = Ui.Button("− 5 sec", () => gameAudio.AdjustClipSeconds(-5));
		more.ToolTip = "Increase Play Time by 5 seconds"; less.ToolTip = "Reduce Play Time by 5 seconds";
		// Both buttons start disabled and are enabled only when gameAudio reports that the clip
		// can be adjusted.
		foreach (var button in new[] { more, less }) { button.IsEnabled = false; button.MinWidth = button.MinHeight = 0; button.Padding = new Thickness(4, 0, 4, 0); button.Margin = new Thickness(4, 0, 4, 0); button.FontSize = 16; button.FontWeight = FontWeights.Bold; }
		var controls = new UniformGrid { Rows = 1, Columns = 2, Margin = new Thickness(2, 0, 2, 2) };
		controls.Children.Add(less); controls.Children.Add(more);
		var roundTimerPanel = new Grid();
		roundTimerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
		roundTimerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
		roundTimerPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
		roundTimerPanel.RowDefinitions.Add(new RowDefinition());
		var timerLabel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, ToolTip = "Time since the current Jukebox Bingo game was loaded" };
		timerLabel.Children.Add(new TextBlock { Text = "Elapsed Game Time", FontSize = 11, TextAlignment = TextAlignment.Center });
		timerLabel.Children.Add(elapsedGameTime);
		AutomationProperties.SetName(elapsedGameTime, "Elapsed Game Time");
		roundTimerPanel.Children.Add(timerLabel);
		roundTimer.Tick += (_, _) => RefreshRoundTimer();
		Grid.SetColumn(controls, 1); roundTimerPanel.Children.Add(controls);
		// progress is removed from setup first, because a WPF element can have only one parent and
		// adding it elsewhere would throw.
		setup.Children.Remove(progress); Grid.SetRow(progress, 1); Grid.SetColumnSpan(progress, 2); roundTimerPanel.Children.Add(progress);
		// Expects setup to have at least six rows. Row 5 is fixed at 66 pixels to fit the 36-pixel
		// timer row plus the progress bar.
		setup.RowDefinitions[5].Height = new GridLength(66); Grid.SetRow(roundTimerPanel, 5); Grid.SetColumnSpan(roundTimerPanel, 2); setup.Children.Add(roundTimerPanel);
		// Registers the new controls under their legacy element names, so code that looks elements
		// up in the layout can find them.
		layout.Elements["jb_bingo_increase_play_time"] = more; layout.Elements["jb_bingo_reduce_play_time"] = less; layout.Elements["PlaybackTimeControls"] = controls; layout.Elements[elapsedGameTime.Name] = elapsedGameTime;
		gameAudio.Progress += (_, _) => more.IsEnabled = less.IsEnabled = gameAudio.CanAdjustClip;
		gameAudio.VideoChanged += _ => more.IsEnabled = less.IsEnabled = gameAudio.CanAdjustClip;
	}
	/// <summary>
	/// The progressive controls are simply the playType combo.
	/// </summary>
	private FrameworkElement CreateProgressiveControls() => playType;
	private FrameworkElement CreateProgressivePlanControls()
	{
		var layout = new Grid();
		AddProgressivePlanControls(layout);
		return layout;
	}
	private void AddProgressivePlanControls(Grid layout)
	{
		progressivePlanButton = Ui.Button("Choose Progressive Patterns", ChooseProgressivePatternPlan);
		progressivePlanButton.FontSize = 17; progressivePlanButton.FontWeight = FontWeights.Bold; progressivePlanButton.Margin = new Thickness(4);
		progressivePlanSummary = new TextBlock { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap, FontSize = 15 };
		var panel = new StackPanel { Margin = new Thickness(6) };
		panel.Children.Add(progressivePlanButton);
		panel.Children.Add(progressivePlanSummary);
		Grid.SetColumn(panel, 0); Grid.SetRow(panel, 0);
		layout.Children.Add(panel);
		UpdateProgressivePlanControls();
	}
	private void UpdateProgressivePlanControls()
	{
		// Both fields stay null until AddProgressivePlanControls has run, so earlier calls do
		// nothing.
		if (progressivePlanButton == null || progressivePlanSummary == null) return;
		// Before loading, this combo reflects the user’s chosen (not yet applied) play mode.
		var progressive = (gameLoaded ? Game.PlayType : playType.SelectedItem as string) == "Progressive Play";
		progressivePlanButton.Visibility = progressive ? Visibility.Visible : Visibility.Collapsed;
		progressivePlanSummary.Visibility = progressive ? Visibility.Visible : Visibility.Collapsed;
		// The plan can be changed only before a game is loaded. ChooseProgressivePatternPlan
		// checks this again.
		progressivePlanButton.IsEnabled = !gameLoaded;
		UpdateSongNotesLayout();
		if (!progressive)
			return;
		// A loaded game's own plan is used only when it has at least two patterns. A loaded game
		// with one pattern shows CurrentProgressivePlan() instead.
		var plan = gameLoaded && Game.ProgressivePatterns.Count >= 2
			? Game.ProgressivePatterns : CurrentProgressivePlan();
		// Shows a numbered list such as "Play order:\n1. Line\n2. Full House".
		progressivePlanSummary.Text = "Play order:\n" + string.Join("\n",
			plan.Select((name, index) => $"{index + 1}. {name}"));
	}
	private void ChooseProgressivePatternPlan()
	{
		// Once a game is loaded the plan is fixed, so the window is not opened.
		if (gameLoaded)
			return;
		CreateProgressivePatternPlanWindow().ShowDialog();
	}
}
