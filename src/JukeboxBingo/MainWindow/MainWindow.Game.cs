/*
 * Runs the host side of two games: a jukebox music bingo and a numbered 1–75 bingo. GetTracks
 * builds a shuffled GameState, from a scanned media folder or from a card set's tracks. NextSong,
 * RecordStartedTrack, QuitGame and RecoverGame then move that state through play, with Save after
 * each change. NextSong only stores the pending index in openingTrack, and RecordStartedTrack
 * commits it through Game.RecordPlayback. Audience creates one shared audience client on demand.
 * The number game draws from remainingNumbers into numbers, and numberCallGeneration lets
 * StopNumberPlayback end a CallNumber that is still awaiting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

public partial class MainWindow:Window
{
    /// <summary>
    /// Sets loadingTracks and disables start for the whole load, so QuitGame and RecoverGame do
    /// nothing until the finally block clears it. Errors surface in the status bar and a message
    /// box unless the window has closed.
    /// </summary>
    private async Task GetTracks()
    {
        loadingTracks=true;
        start.IsEnabled=false;
        try
        {
            // "Play Type" is the placeholder entry, and a null selection falls back to it, so both
            // count as no choice.
            string selectedPlayType=playType.SelectedItem as string ?? "Play Type";
            if(selectedPlayType=="Play Type")
            {
                MessageBox.Show("Please choose the game Play Type.","Jukebox Bingo");
                return;
            }
            // Cancel aborts. Yes requires a .dat file, and closing that picker also aborts. No
            // leaves validationPath null and plays without cards.
            var response=MessageBox.Show("Do you wish to play using Bingo card verification?\n\nYes: select the matching printed-card .dat file.\nNo: play without card verification.","Choose play mode",MessageBoxButton.YesNoCancel);
            if(response==MessageBoxResult.Cancel) return;
            string? validationPath=null;
            if(response==MessageBoxResult.Yes)
            {
                // The picker starts in BingoCardsFolder when it exists, otherwise in the folder
                // returned by ValidationFiles.Ensure.
                validationPath=Ui.Open("Verification Files|*.dat","Select the file matching your bingo cards",Directory.Exists(Settings.BingoCardsFolder)?Settings.BingoCardsFolder:ValidationFiles.Ensure(Store,false));
                if(validationPath==null) return;
            }
            status.Text="Selecting game tracks…";
            CardSet? loaded=validationPath==null?null:await Task.Run(()=>CardSet.Load(validationPath));
            // Each await can outlast the window, so every closed check returns before any control
            // is touched. The finally block still runs.
            if(closed) return;
            string[] cardPaths=loaded==null?[]:await Task.Run(()=>MediaCatalog.CardPaths(loaded));
            if(closed) return;
            // A card set that resolves to no paths is an error; it never falls back to a folder
            // scan.
            if(loaded!=null && cardPaths.Length==0) throw new InvalidDataException("The selected card set does not contain media tracks.");
            // When every card track shares one directory, that directory becomes the folder and is
            // later saved as BingoFolder. With two directories, or none when there are no cards,
            // Settings.BingoFolder is used.
            string[] directories=cardPaths.Select(Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            string folder=directories.Length==1?directories[0]:Settings.BingoFolder;
            // Only without a card set: a missing folder opens the options dialog so a folder can
            // be chosen. If it is still missing, the load ends quietly and the finally block shows
            // Ready.
            if(!Directory.Exists(folder) && cardPaths.Length==0)
            {
                BingoOptions();
                folder=Settings.BingoFolder;
                if(!Directory.Exists(folder)) return;
            }
            status.Text="Selecting game tracks…";
            // Read on the UI thread so the background lambda below uses a captured value.
            bool includeSubfolders=Settings.Subfolders;
            // Both branches yield a (tracks, skipped) tuple. Card mode reads only the card's
            // tracks and reports nothing skipped.
            var selected=await Task.Run(()=>loaded==null
                ?(MediaCatalog.Scan(folder,includeSubfolders,false,out var skippedFiles),skippedFiles)
                :(MediaCatalog.ReadCardTracks(cardPaths),new List<string>()));
            var tracks=selected.Item1;
            var skipped=selected.Item2;
            if(closed) return;
            // For example, a folder whose 3 files all fail gives "No playable MP3 or MP4 tracks
            // were found. 3 files were skipped."
            if(tracks.Count==0) throw new InvalidOperationException(skipped.Count==0?"No MP3 or MP4 files were found in the selected media folder.":$"No playable MP3 or MP4 tracks were found. {skipped.Count} files were skipped.");
            // Shuffles the list in place through a span over its backing storage, so the play
            // order is random. The list must not change size while the span is in use.
            Random.Shared.Shuffle(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(tracks));
            if(directories.Length==1) Settings.BingoFolder=directories[0];
            // Without cards the grid defaults to 5. The log opens with the start timestamp that
            // the history log continues from.
            Game=new GameState{Tracks=tracks,VerificationFile=loaded?.FilePath??"",GridSize=loaded?.Size??5,PlayType=selectedPlayType,Log=$"Game started: {DateTime.Now:ddd MM/dd/yyyy HH:mm}\n\n"};
            ShowSongNotes(null);
            if(selectedPlayType=="Progressive Play")
                ProgressivePlay.Start(
                    Game,
                    CurrentProgressivePlan());
            verification=loaded;
            // The verification element is hidden only when there is no card set and the game is
            // not Progressive Play.
            LegacyPages["Jukebox Bingo"].Elements["veri_bingo"].Visibility=loaded==null&&selectedPlayType!="Progressive Play"?Visibility.Collapsed:Visibility.Visible;
            gameLoaded=true;
            StartRoundTimer();
            start.Content="Play";
            answer.Text="";
            gameLog.Text=Game.Log;
            updating=true;
            // The size index is Size-2, so a 5×5 card set selects index 3. Without cards, index 0,
            // the unset entry, is selected.
            size.SelectedIndex=loaded==null?0:loaded.Size-2;
            pattern.SelectedItem=Game.Pattern;
            updating=false;
            // Card sets fix the grid size. Progressive Play fixes the pattern.
            size.IsEnabled=loaded==null;
            pattern.IsEnabled=selectedPlayType!="Progressive Play";
            playType.IsEnabled=false;
            status.Text=$"{tracks.Count} tracks found for game. {skipped.Count} files skipped.";
            DrawHostPattern();Save();
            UpdateWinningCards();
            UpdateProgressivePlanControls();
        }
        catch(Exception ex)
        {
            if(!closed)
            {
                status.Text=ex.Message;
                MessageBox.Show(this,ex.Message,"Jukebox Bingo");
            }
        }
        finally
        {
            loadingTracks=false;
            if(!closed)
            {
                start.IsEnabled=true;
                // The progress text is replaced only if nothing else was written. A success count
                // or an error message stays, while an early return after the prompt shows Ready.
                if(status.Text=="Selecting game tracks…") status.Text="Ready";
            }
        }
    }

    private void NextSong()
    {
        // Index 0 of size and "Select Pattern" are the unset placeholders, so a game cannot
        // advance until both are chosen.
        if(Game.Pattern=="Select Pattern" || size.SelectedIndex==0)
        {
            MessageBox.Show("Select a grid size and pattern for the game first.","Jukebox Bingo");
            return;
        }
        // Current indexes the last recorded track and is below zero before any play. With 40
        // tracks, Current 39 means 40>=40 and the game is finished.
        if(Game.Current+1>=Game.Tracks.Count)
        {
            start.Content="Game Finished";auto.IsChecked=false;status.Text="No more tracks.";return;
        }
        // A Play press while audio is busy is ignored rather than queued.
        if(gameAudio.Busy) return;
        int trackIndex=Game.Current+1;
        var track=Game.Tracks[trackIndex];
        if(!File.Exists(track.Path))
        {
            // Media can move or disappear while the session is paused.
            // Disable automatic advancement and leave Play available for
            // a retry after the operator restores or replaces the file.
            SetManualAdvance();
            status.Text="Music track not found: "+track.Path;
            return;
        }
        start.Content="Pause";
        // An audience window already open in another mode is switched to the jukebox view;
        // otherwise only the mode changes.
        if((audience?.IsVisible==true) && !jukeboxAudience) ShowJukeboxAudience("song");
        else SetAudienceMode("song");
        // Game.Current is advanced by RecordPlayback() only after audio
        // starts. If playback cannot start, do not call that method and
        // do not add a visible track to the history log. A later Play
        // attempt retries the same unconfirmed record.
        openingTrack=trackIndex;
        gameAudio.Play(track.Path,Settings,true);
    }

    /// <summary>
    /// Does nothing unless NextSong left a pending index. Clearing it before RecordPlayback means a
    /// repeated call cannot record the same start twice. After the first recorded track, size and
    /// pattern are locked.
    /// </summary>
    private void RecordStartedTrack()
    {
        if(openingTrack is not int trackIndex) return;
        openingTrack=null;
        var last=Game.RecordPlayback(trackIndex);
        ShowSongNotes(last);
        size.IsEnabled=pattern.IsEnabled=false;answer.Text=last.Display;
        gameLog.Text=Game.Log;gameLog.ScrollToEnd();Save();
        UpdateWinningCards();RefreshSong();
    }

    /// <summary>
    /// Ignored during a load, and confirmed only when a game is loaded. Save runs before the reset,
    /// so the store keeps the final game state.
    /// </summary>
    private void QuitGame()
    {
        if(loadingTracks) return;
        if(gameLoaded && MessageBox.Show("Are you sure you wish to end the game?","Game not finished",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return;
        Save();
        // Cleared before Stop, so no later RecordStartedTrack call can record a track into the
        // ended game.
        openingTrack=null;
        gameAudio.Stop();auto.IsChecked=false;
        gameLoaded=false;
        ResetRoundTimer();
        verification=null;
        start.Content="Get Tracks";
        answer.Text="Jukebox Bingo";
        gameLog.Clear();
        ShowSongNotes(null);
        updating=true;size.SelectedIndex=pattern.SelectedIndex=playType.SelectedIndex=0;
        updating=false;size.IsEnabled=pattern.IsEnabled=playType.IsEnabled=true;
        HideAudience();
        display.Content="Display is Off";
        DrawHostPattern();
        UpdateWinningCards();
        UpdateProgressivePlanControls();
        Select("Main");
    }

    /// <summary>
    /// Prefers the "game" entry in the store. If it is absent or empty, a migrated legacy database
    /// can be imported instead. Missing media throws before any state is replaced.
    /// </summary>
    private void RecoverGame()
    {
        if(loadingTracks) return;
        var recovered=Store.Load<GameState>("game");recovered?.Normalize();
        if(recovered==null || recovered.Tracks.Count==0)
        {
            string? legacy=Ui.Open("Migrated recovery database|*.db3","Select the migrated legacy recovery database","");
            if(legacy==null) return;
            recovered=Store.ImportLegacy(legacy);
        }
        if(recovered.Tracks.Any(track=>!File.Exists(track.Path))) throw new FileNotFoundException("Saved media files are missing. Restore their original paths before recovering this game.");
        CardSet? card=string.IsNullOrEmpty(recovered.VerificationFile)?null:CardSet.Load(recovered.VerificationFile);
        recovered.Normalize();
        // The pending track is the one at Current. ElementAtOrDefault gives null when Current is
        // -1, so no replay is offered before the first play.
        var pending=recovered.Tracks.ElementAtOrDefault(recovered.Current);
        // Stepping Current back makes the next Play use the same index again. For example, Current
        // 12 becomes 11, and NextSong plays track 12 again.
        if(pending!=null && MessageBox.Show("Replay the last track?\nChoose No to continue with the next track.","Recover game",MessageBoxButton.YesNo)==MessageBoxResult.Yes) recovered.Current--;
        openingTrack=null;
        gameAudio.Stop();Game=recovered;verification=card;
        LegacyPages["Jukebox Bingo"].Elements["veri_bingo"].Visibility=card==null&&Game.PlayType!="Progressive Play"?Visibility.Collapsed:Visibility.Visible;
        gameLoaded=true;
        StartRoundTimer();
        updating=true;size.SelectedIndex=Game.GridSize-2;pattern.SelectedItem=Game.Pattern;playType.SelectedItem=Game.PlayType;updating=false;
        // Size stays editable only while nothing has played. The pattern stays editable while
        // nothing has played or it is still unset, and never in Progressive Play.
        size.IsEnabled=Game.Current<0;pattern.IsEnabled=Game.PlayType!="Progressive Play" && (Game.Current<0 || Game.Pattern=="Select Pattern");playType.IsEnabled=false;
        start.Content="Play";gameLog.Text=Game.Log;answer.Text=pending?.Display??"Jukebox Bingo";
        ShowSongNotes(pending);
        DrawHostPattern();Save();
        UpdateWinningCards();
        UpdateProgressivePlanControls();
        Select("Jukebox Bingo");
    }

    /// <summary>
    /// Shows the grid only for a loaded game with the Custom pattern. Buttons are rebuilt only when
    /// the count differs from GridSize squared, for example 16 buttons for a 4 grid; otherwise the
    /// existing buttons are just restyled.
    /// </summary>
    private void DrawHostPattern()
    {
        if(customPatternCard==null) return;
        bool custom=gameLoaded && Game.Pattern=="Custom" && size.SelectedIndex>0;
        customPatternCard.Visibility=custom?Visibility.Visible:Visibility.Collapsed;UpdateSongNotesLayout();
        if(!custom) return;
        int columns=Game.GridSize;
        if(hostPattern.Children.Count!=columns*columns)
        {
            hostPattern.Rows=hostPattern.Columns=columns;hostPattern.Children.Clear();
            for(int i=0;i<columns*columns;i++)
            {
                // Copies the loop variable so each click handler captures its own cell, not the
                // final value of i.
                int cell=i;
                var item=Ui.Button("",()=>ToggleCustomPatternCell(cell));
                item.Margin=new Thickness(2);item.Padding=new Thickness(0);item.MinHeight=0;item.FontSize=19;item.Foreground=Brushes.Black;hostPattern.Children.Add(item);
            }
        }
        for(int i=0;i<hostPattern.Children.Count;i++)
        {
            var item=(Button)hostPattern.Children[i];bool selected=Game.Custom.Contains(i);
            item.Background=selected?Brushes.LimeGreen:Brushes.LightGray;item.Content=selected?"✓":"";
            // Cell indexes run row by row. In a 5 grid, cell 7 is row 8/5+1=2 and column 7%5+1=3.
            AutomationProperties.SetName(item,$"Row {i/columns+1}, column {i%columns+1}, {(selected?"selected":"unselected")}");
        }
    }

    private void ToggleCustomPatternCell(int cell)
    {
        if(Game.Pattern!="Custom") return;
        // Add returns false when the cell is already present, and the cell is then removed, so
        // each call toggles one cell. Ignored unless the pattern is Custom.
        if(!Game.Custom.Add(cell)) Game.Custom.Remove(cell);
        DrawHostPattern();RefreshSong();UpdateWinningCards();Save();
    }

    /// <summary>
    /// Creates and wires the client once. Closed nulls the field so the next call builds a new
    /// client, while Dismissed keeps the client and only marks the jukebox view off.
    /// </summary>
    private AudienceClient Audience()
    {
        if(audience==null)
        {
            audience=new(null);
            audience.CustomCell+=ToggleCustomPatternCell;
            audience.Closed+=()=>
            {
                if(audienceMode=="slides") ResetSlideshowPlayback();
                audience=null;
                jukeboxAudience=false;
                display.Content="Display is Off";
            };
            audience.VisibilityChanged+=visible=>
            {
                if(jukeboxAudience) display.Content=visible?"Display is On":"Display is Off";
            };
            audience.Dismissed+=()=>
            {
                if(audienceMode=="slides") ResetSlideshowPlayback();
                jukeboxAudience=false;display.Content="Display is Off";
            };
            audience.Failed+=message=>
            {
                status.Text="Audience display: "+message;
                display.Content="Display is Off";
            };
        }
        return audience;
    }

    /// <summary>
    /// Shows the general audience view on the configured monitor. That view is not the jukebox
    /// display, so the display button reads off.
    /// </summary>
    private void ShowAudience(string mode)
    {
        SetAudienceMode(mode);
        Audience().Show(Settings.Monitor);
        jukeboxAudience=false;
        display.Content="Display is Off";
    }

    private AudienceClient ShowJukeboxAudience(string mode)
    {
        // Keeps the host window on the primary monitor before showing, and marks the jukebox
        // display on.
        Monitors.KeepHostOnPrimary(this);SetAudienceMode(mode);var view=Audience();view.ShowJukebox();jukeboxAudience=true;display.Content="Display is On";return view;
    }

    private void ToggleAudience()
    {
        if(jukeboxAudience && audience?.IsVisible==true)
        {
            HideAudience();
        }
        else
        {
            ShowJukeboxAudience("song");
            RefreshSong();
        }
    }

    private void RefreshSong()
    {
        // Only a visible jukebox view in song mode is updated, and never while a track is still
        // opening.
        if(!jukeboxAudience || audience?.IsVisible!=true || audienceMode!="song" || gameAudio.IsOpening) return;
        // Shows the logo before the first track and the video while a video channel and source
        // exist. Otherwise it shows text chosen by GameDisplayText: Artist, Title, nothing for
        // None, or artist and title on two lines.
        if(Game.Current<0) audience.Logo(Settings);
        else if(gameAudio.VideoChannel is string videoChannel && gameAudio.VideoSource!=null) audience.Video(videoChannel,Settings,Game,showPattern.IsChecked==true);
        else audience.Song(Game.Current<0?answer.Text:Settings.GameDisplayText=="Artist"?Game.Tracks[Game.Current].Artist:Settings.GameDisplayText=="Title"?Game.Tracks[Game.Current].Title:Settings.GameDisplayText=="None"?"":Game.Tracks[Game.Current].Artist+"\n"+Game.Tracks[Game.Current].Title,Settings,Game.GridSize,Game.Pattern,Game.Custom,showPattern.IsChecked==true,Game.Current>=0?Game.Tracks[Game.Current].Artist:null,Game.Current>=0?Game.Tracks[Game.Current].Title:null);
    }

    /// <summary>
    /// Loop is set before the None check, so choosing None also clears looping. Friendly names map
    /// to asset files, and unmapped names are tried as given.
    /// </summary>
    private void Sound(string name,bool loop=false)
    {
        soundAudio.Loop=loop;if(name=="None")return;
        var map=new Dictionary<string,string>{["Chimes"]="chimes",["Deathray"]="deathray",["Mechanical"]="robotloop",["Piano"]="epianoloop",["Robot"]="robots",["Ta-Da!"]="winner",["Ball Game"]="ballgame",["Computer No"]="wrong",["Sad Trombone"]="Sadtrombone2",["Accordion"]="accordionloop",["Bongo"]="bongoloop",["Creepy"]="creepyloop",["e-Piano"]="epianoloop",["Guitar"]="gutarloop",["Robotic"]="robotloop",["Synth"]="synth1loop",["Tick"]="tick1",["Alien"]="deathray",["Descend"]="descending1",["Harp"]="harp",["Harpsichord"]="harpsichord",["Winner"]="winner",["WupWup"]="whupwhup"};
        string path=Path.Combine(AppContext.BaseDirectory,"Assets",map.GetValueOrDefault(name,name)+".wav");
        // Falls back to the raw name in program_sounds. If neither file exists, nothing plays.
        if(!File.Exists(path)) path=Path.Combine(AppContext.BaseDirectory,"program_sounds",name+".wav");
        if(File.Exists(path))soundAudio.Play(path,new Settings{Volume=Settings.Volume},false);
    }

    private void BingoOptions()
    {
        CreateLegacyBingoOptions().ShowDialog();
    }

    /// <summary>
    /// handoff marks that a result graphic should stay on the audience. When it stays false,
    /// including on a cancelled prompt or an error, finally returns the display to the song.
    /// </summary>
    private void VerifyCard()
    {
        if(!BeginCardVerification()) return;
        var view=ShowJukeboxAudience("text");
        view.ClaimGraphic("validating");
        bool handoff=false;
        try
        {
            if(verification==null)
            {
                bool won=Ui.ClaimMessage(this,"Music Bingo","Do we have a winner?");
                view.ClaimGraphic(won?"winner":"invalid");
                handoff=true;
                Sound(won?Settings.WinnerSound:Settings.LoserSound);
                if(won) AdvanceProgressiveAfterWinner();
                return;
            }
            string? text=Ui.ClaimPrompt(this,"Enter a card number or set.card");if(text==null)return;
            int number=NumberVerification.CardNumber(verification,text);
            string card=number.ToString(CultureInfo.InvariantCulture);
            // A cell counts as marked when it is free or its track path has been played.
            // Patterns.Winner then tests the marks against the game pattern.
            bool ok=Patterns.Winner(verification.Size,Game.Pattern,verification.Card(number).Select(c=>c.Free||Game.Played.Contains(c.Path)).ToArray(),Game.Custom);
            if(!ok)
            {
                // Invalid claims are counted per card number and checked before the count rises.
                // With "2 Calls", a card's first two invalid claims are recorded and the third
                // throws, which catch reports. Any other setting except "1 Call" allows unlimited
                // claims.
                int previous=Game.Claims.GetValueOrDefault(card);
                int allowed=Settings.InvalidCalls=="1 Call"?1:Settings.InvalidCalls=="2 Calls"?2:int.MaxValue;
                if(previous>=allowed) throw new InvalidOperationException("Validation Not Allowed: multiple invalid calls.");
                Game.Claims[card]=previous+1;
                Save();
            }
            var board=VerificationBoard(verification,number);
            view.ClaimGraphic(ok?"winner":"invalid");
            Sound(ok?Settings.WinnerSound:Settings.LoserSound);
            var window=Ui.Dialog("Card Verification — "+text,Ui.Stack(Ui.Label(ok?"We Have A Winner":"No winning pattern yet",24),board,Ui.Label("Green = played in the selected pattern. Red = played outside the selected pattern.",14)),800,650);
            Ui.PlaceClaimWindow(window,this);window.ShowDialog();
            if(ok) AdvanceProgressiveAfterWinner();
        }
        catch(Exception ex) {Ui.ClaimMessage(this,"Verify Card",ex.Message,false);}
        finally
        {
            if(!handoff)
            {
                SetAudienceMode("song");
                RefreshSong();
            }
        }
    }

    /// <summary>
    /// Bumping the generation makes any running CallNumber stop at its next check. A cancelled roll
    /// redraws the board without the rolling number, and the looping sound is stopped only during
    /// an animation.
    /// </summary>
    private void StopNumberPlayback()
    {
        numberCallGeneration++;
        if(rollCancellation!=null)
        {
            rollCancellation.Cancel();
            if(audienceMode=="numbers" && audience?.IsVisible==true) audience.Numbers(numbers,null,Settings);
        }
        voiceAudio.Stop();
        if(animating) {soundAudio.Loop=false;soundAudio.Stop();}
    }

    private void BuildNumbers()
    {
        // Seeds the box and the timer from the saved delay.
        callDelay.Text = Settings.NumberCallSeconds.ToString();
        numberTimer.Interval = TimeSpan.FromSeconds(Settings.NumberCallSeconds);
        callDelay.TextChanged += (_,_) =>
        {
            // Only values from 1 to 120 seconds are kept and saved. Other text is ignored, so the
            // last valid delay stays in force.
            if(double.TryParse(callDelay.Text,out double delay) && delay>=1 && delay<=120)
            {
                Settings.NumberCallSeconds=delay;
                numberTimer.Interval=TimeSpan.FromSeconds(delay);
                Store.Save("settings",Settings);
            }
        };
        // Restores numbers called in an earlier session before refilling what remains, so called
        // numbers come back.
        numbers.AddRange(Store.Load<List<int>>("numbered-calls")??[]);
        RestoreNumberVerification();
        RefillRemainingNumbers();
        DrawNumbers();
        Tab("Bingo",Ui.Stack(Ui.Row(Ui.Button("New Game",()=>ResetNumberGame(false)),Ui.Button("Call",()=>
        {
            if(!numberGameStarted)
            {
                NoticeNumberGame("Select Verification Game before calling numbers.");
                return;
            }
            // Calls once at once, then starts the timer only if auto-call is checked. Unchecking
            // auto-call stops the timer.
            Settings.NumberCallSeconds=Ui.Number(callDelay,1,120);CallNumber();
            if(autoCall.IsChecked==true)
            {
                numberTimer.Interval=TimeSpan.FromSeconds(Settings.NumberCallSeconds);
                numberTimer.Start();
            }
        }),Ui.Button("Pause",numberTimer.Stop),Ui.Button("Claim",ClaimNumberCard),Ui.Button("Show",() =>
        {
            ShowAudience("numbers");
            Audience().Numbers(numbers,null,Settings);
        }),Ui.Button("Close Display",HideAudience),Ui.Button("Print Cards",()=>PrintCards(true)),Ui.Button("Quit",()=>ResetNumberGame(true))),Ui.Row(autoCall,Ui.Label("Seconds between calls"),callDelay),numberLast,hostBoard));
        autoCall.Unchecked += (_,_) => numberTimer.Stop();
    }

    private async void CallNumber()
    {
        if(!numberGameStarted)
        {
            numberTimer.Stop();
            status.Text="Select Verification Game before calling numbers.";
            return;
        }
        // animating blocks overlapping calls, so a timer tick during an animation or voice call is
        // dropped.
        if(animating) return;
        if(remainingNumbers.Count==0)
        {
            numberTimer.Stop();
            status.Text="All 75 numbers have been called.";
            return;
        }
        animating=true;
        // Captured so that a StopNumberPlayback during any await ends this call without drawing a
        // number.
        int callGeneration=numberCallGeneration;
        try
        {
            if(audienceMode=="number-claim") RestoreNumberBoard();
            if(Settings.CallAnimation && Settings.RollingBall)
            {
                int drawingNumber=remainingNumbers[0];
                // Clamped to 0–30 seconds, so 2.5 gives 2500 ms. Zero skips the delay.
                int durationMs=(int)Math.Round(Math.Clamp(Settings.AnimationSeconds,0,30)*1000);
                if(audience?.IsVisible==true && audienceMode=="numbers") audience.RollNumber(drawingNumber,durationMs);
                if(durationMs>0)
                {
                    bool playSound=Settings.SoundEffects;
                    if(playSound) Sound(Settings.NumberAnimationSound,true);
                    using var cancellation=new CancellationTokenSource();rollCancellation=cancellation;
                    try{await Task.Delay(durationMs,cancellation.Token);}
                    catch(OperationCanceledException) when(cancellation.IsCancellationRequested){return;}
                    finally{rollCancellation=null;}
                    if(playSound) {soundAudio.Loop=false;soundAudio.Stop();}
                }
                // The list can change during the roll. If its head is no longer the rolled number,
                // the board is redrawn and nothing is drawn.
                if(remainingNumbers.Count==0 || remainingNumbers[0]!=drawingNumber)
                {
                    if(audienceMode=="numbers") {if(audience?.IsVisible==true) audience.Numbers(numbers,null,Settings);}
                    return;
                }
            }
            else if(Settings.CallAnimation)
            {
                if(Settings.SoundEffects) Sound(Settings.NumberAnimationSound,true);
                DateTime end=DateTime.UtcNow.AddSeconds(Settings.AnimationSeconds);
                while(DateTime.UtcNow<end)
                {
                    if(callGeneration!=numberCallGeneration) return;
                    // Next's upper bound is exclusive, so the flicker shows 1 to 75 every 70 ms
                    // until the animation time is up.
                    int display=Random.Shared.Next(1,76);
                    numberLast.Text=AudienceWindow.NumberName(display);
                    if(audience?.IsVisible==true && audienceMode=="numbers") audience.AnimateNumber(display);
                    await Task.Delay(70);
                }
            }
            if(Settings.CallAnimation && Settings.SoundEffects) {soundAudio.Loop=false;soundAudio.Stop();}
            if(callGeneration!=numberCallGeneration) return;
            // The drawn number is always the head of remainingNumbers. It moves to numbers before
            // the redraw and save, so a saved state never holds it in both lists.
            int number=remainingNumbers[0];remainingNumbers.RemoveAt(0);numbers.Add(number);DrawNumbers();Save();
            if(Settings.VoiceCalls)
            {
                string file=EmbeddedBingoCalls.EnsureFile(number,Store.Folder);
                voiceAudio.Play(file,new Settings{Volume=Settings.Volume},false);
                // Waits in 50 ms steps while the voice plays, so animating stays set and no new
                // call starts. A generation change abandons the wait.
                while(voiceAudio.Busy) { if(callGeneration!=numberCallGeneration) return;await Task.Delay(50); }
            }
        }
        catch(Exception ex) {status.Text=ex.Message;numberTimer.Stop();}
        finally {animating=false;}
    }
}
