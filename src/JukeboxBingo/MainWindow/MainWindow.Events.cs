/*
 * Wires the main window's event handlers and helper dialogs for Progressive Play pattern plans,
 * the song-notes panel, the tie-breaker tab, card verification, audio and video callbacks, timers
 * and the number-calling game. The progressive-plan dialog edits a local list that is written to
 * Settings only on save. AdvanceProgressiveAfterWinner moves the game to its next pattern and then
 * refreshes the board, winners, title and status. Most handlers change Settings and then call Save
 * or Store.Save, so values entered in the window persist between runs.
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

namespace JukeboxBingo.Wpf;

public partial class MainWindow : Window
{
    public Window CreateProgressivePatternPlanWindow()
    {
        // Works on a copy built by CurrentProgressivePlan, so Settings changes only when Save
        // Pattern Order is clicked.
        var selection=CurrentProgressivePlan();
        var checks=new Dictionary<string,CheckBox>();
        var available=new StackPanel {Margin=new Thickness(8)};
        var ordered=new ListBox {MinHeight=210,Margin=new Thickness(8),Background=Brushes.White};
        // The button is created with an empty action so RefreshOrder can toggle IsEnabled before
        // the real Click handler is attached below.
        var save=Ui.Button("Save Pattern Order",()=>{});
        var dialog=Ui.Dialog("Progressive Play Patterns",new Grid(),650,510);
        // WPF throws if Owner is set to a window that has never been shown, so the owner is set
        // only once this window is visible.
        if(IsVisible)dialog.Owner=this;
        foreach(var name in ProgressivePlay.AvailablePatterns)
        {
            var check=new CheckBox {Content=name,Margin=new Thickness(5),FontSize=16};
            // Checking a box appends its pattern to the end of the play order, and unchecking
            // removes it; RefreshOrder then resyncs the list and the boxes.
            check.Click+=(_,_)=>{if(check.IsChecked!=true)selection.Remove(name);else if(!selection.Contains(name))selection.Add(name);RefreshOrder();};
            checks[name]=check; available.Children.Add(check);
        }
        var up=Ui.Button("Move Up",()=>Move(-1));
        var down=Ui.Button("Move Down",()=>Move(1));
        save.Click+=(_,_)=>{
            if(selection.Count<2){MessageBox.Show(dialog,"Select at least two patterns.","Progressive Play");return;}
            // Ranks are positions 1..n, and the last rank is the item count, which after
            // RefreshOrder equals n. For example, [A,B,C] gets ranks [1,2,3], so the saved order
            // is the list order.
            var order=selection.Select((_,i)=>i+1).ToArray(); order[^1]=ordered.Items.Count;
            SaveProgressivePlan(selection.ToArray(),order);
            status.Text="Progressive Play pattern order saved.";
            dialog.Close();
        };
        var cancel=Ui.Button("Cancel",dialog.Close);
        // Rebuilds the ordered list from selection and reapplies every check state, keeping both
        // views consistent with the one list.
        void RefreshOrder()
        {
            ordered.Items.Clear();
            foreach(var item in selection)ordered.Items.Add(item);
            foreach(var item in checks)item.Value.IsChecked=selection.Contains(item.Key);
            save.IsEnabled=selection.Count>=2;
        }
        // Swaps the selected entry with its neighbour. A step that would move past either end is
        // ignored.
        void Move(int step)
        {
            // RefreshOrder clears the items, which drops the selection, so the moved entry is
            // reselected at its new index afterwards.
            if(ordered.SelectedIndex<0)return;int old=ordered.SelectedIndex,next=old+step; if(next<0||next>=selection.Count)return;
            (selection[old],selection[next])=(selection[next],selection[old]); RefreshOrder(); ordered.SelectedIndex=next;
        }
        var patternPanel=new StackPanel {Children={new TextBlock {Text="Select two or more patterns",FontSize=17,FontWeight=FontWeights.Bold},available}};
        var orderControls=new StackPanel {Children={new TextBlock {Text="Play order",FontSize=17,FontWeight=FontWeights.Bold},ordered,Ui.Row(up,down)}};
        // Two equal columns, with pattern checkboxes on the left and the play order with move
        // buttons on the right.
        var form=new Grid();form.ColumnDefinitions.Add(new());form.ColumnDefinitions.Add(new());form.Children.Add(patternPanel);Grid.SetColumn(orderControls,1);form.Children.Add(orderControls);
        var body=Ui.Stack(form,Ui.Row(save,cancel)); body.Margin=new Thickness(16);
        ((ScrollViewer)dialog.Content).Content=body; dialog.Resources=Resources; RefreshOrder(); return dialog;
    }
    private List<string> CurrentProgressivePlan()
    {
        // Drops saved names no longer offered and removes duplicates, keeping first occurrences.
        // If fewer than two remain, the three-stage default plan is used instead.
        var plan=Settings.ProgressivePatternPlan.Where(name=>ProgressivePlay.AvailablePatterns.Contains(name)).Distinct().ToList();
        return plan.Count>=2?plan:["1 Line (H,V,D)","X Pattern","Blackout"];
    }
    private void SaveProgressivePlan(string[] patterns,int[] order)
    {
        // OrderBy is a stable sort on the ranks, so equal ranks keep their original relative
        // order. The plan is saved before the dependent controls are refreshed.
        Settings.ProgressivePatternPlan=patterns.Zip(order).OrderBy(item=>item.Second).Select(item=>item.First).ToList();Save();UpdateProgressivePlanControls();
    }
    private void AdvanceProgressiveAfterWinner()
    {
        if(!ProgressivePlay.CanAdvance(Game))return;
        // Only a game with fewer than two plan patterns, at stage 1, asks the host to pick the
        // next pattern. Multi-pattern plans advance without asking.
        string? choice=Game.ProgressivePatterns.Count<2&&Game.ProgressiveStage==1?ChooseProgressivePattern():null;
        // A missing choice in that case stops the advance, leaving the game on its current
        // pattern.
        if(Game.ProgressivePatterns.Count<2&&Game.ProgressiveStage==1&&choice==null)return;
        ProgressivePlay.Advance(Game,choice);
        // The updating flag brackets the programmatic SelectedItem change. The host pattern,
        // winners and plan controls are then redrawn from the advanced game.
        updating=true;pattern.SelectedItem=Game.Pattern;updating=false;DrawHostPattern();UpdateWinningCards();Save();UpdateProgressivePlanControls();
        // In the default three-stage mode, reaching stage 3 shows a message box. Otherwise the
        // status shows stage of total, e.g. a four-pattern plan at stage 2 reads "2 of 4"; the
        // total is 3 when the plan has fewer than two patterns.
        if(Game.ProgressivePatterns.Count<2&&Game.ProgressiveStage==3)System.Windows.MessageBox.Show(this,"Bingo pattern changed to Blackout","Progressive Play");
        else status.Text=$"Progressive Play pattern {Game.ProgressiveStage} of {(Game.ProgressivePatterns.Count>=2?Game.ProgressivePatterns.Count:3)}: {Game.Pattern}.";
        RefreshSong();
    }

    /// <summary>Choose between the X Pattern and the Plus Sign.</summary>
    private string? ChooseProgressivePattern()
    {
        string? selected=null;
        var dialog=new Window
        {
            Owner=this,Title="Progressive Play",Width=310,Height=130,ResizeMode=ResizeMode.NoResize,
            WindowStyle=WindowStyle.ToolWindow,
            ShowInTaskbar=false,WindowStartupLocation=WindowStartupLocation.CenterOwner
        };
        var xPattern=new Button {Content="X Pattern",MinWidth=110,Margin=new(5)};
        var plusPattern=new Button {Content="Plus Pattern",MinWidth=110,Margin=new(5)};
        // The stored names differ from the button captions for the plus option: "Plus Sign" is
        // returned.
        xPattern.Click+=(_,_)=>{selected="X Pattern";dialog.Close();};
        plusPattern.Click+=(_,_)=>{selected="Plus Sign";dialog.Close();};
        // Cancelling Closing while nothing is picked means the title-bar close cannot dismiss the
        // dialog; only the two buttons end it.
        dialog.Closing+=(_,e)=>{if(selected==null)e.Cancel=true;};
        dialog.Content=new StackPanel
        {
            Margin=new(8),
            Children=
            {
                new TextBlock
                {
                    Text="Select the next bingo pattern?",TextAlignment=TextAlignment.Center,
                    FontWeight=FontWeights.Bold,Margin=new(0,0,0,8)
                },
                new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,
                    Children={xPattern,plusPattern}}
            }
        };
        dialog.ShowDialog();
        return selected;
    }

    private void AddSongNotes(Grid setup,LegacyLayout layout)
    {
        // The card holding the clickable host pattern shrinks to fit but never enlarges, and it
        // starts collapsed.
        customPatternCard=new(){Child=Ui.Stack(new TextBlock{Text="Click squares to set your pattern",TextAlignment=TextAlignment.Center,Margin=new(0,0,0,6)},hostPattern),Stretch=System.Windows.Media.Stretch.Uniform,StretchDirection=StretchDirection.DownOnly,Margin=new Thickness(6),Visibility=Visibility.Collapsed};
        // Occupies column 1, rows 2 to 4 of the setup grid, the same column as the song notes.
        Grid.SetColumn(customPatternCard,1);Grid.SetRow(customPatternCard,2);Grid.SetRowSpan(customPatternCard,3);setup.Children.Add(customPatternCard);
        // Registered in the layout element map under a fixed key so layout code can find it by
        // name.
        layout.Elements["JukeboxCustomPatternCard"]=customPatternCard;
        Grid.SetColumn(songNotes,1);setup.Children.Add(songNotes);layout.Elements[songNotes.Name]=songNotes;
        AutomationProperties.SetName(songNotes,"Current song notes");
        UpdateSongNotesLayout();
    }

    /// <summary>The song notes need the card's lower position while the card and plan buttons are hidden.</summary>
    private void UpdateSongNotesLayout()
    {
        var cardVisible=customPatternCard?.Visibility==Visibility.Visible;
        var planVisible=progressivePlanButton?.Visibility==Visibility.Visible;
        // Null fields count as hidden. With neither the card nor the plan button visible, the
        // notes span five rows; otherwise they keep two rows and leave the lower space to the
        // card.
        Grid.SetRowSpan(songNotes,cardVisible||planVisible?2:5);
    }

    private void ShowSongNotes(JukeboxBingo.Core.Track? track=null)
    {
        // With no track the notes are emptied. Otherwise the comment is read from the media file
        // at the track's path, and the view scrolls back to the top.
        songNotes.Text=track==null?"":MediaCatalog.ReadComment(track.Path);
        songNotes.ScrollToHome();
    }

    /// <summary>
    /// Builds a separate Settings object for the music player only. Volume falls back to the
    /// general Volume when MusicVolume is null.
    /// </summary>
    private Settings MusicSettings()=>new()
    {
        Volume=Settings.MusicVolume??Settings.Volume,FadeIn=Settings.MusicFadeStart,
        FadeResume=Settings.MusicFadePause,FadeOut=Settings.MusicFadeOut,
        FadeInSeconds=Settings.MusicFadeInSeconds,FadeOutSeconds=Settings.MusicFadeOutSeconds
    };

    private void MusicFadeOptions()=>CreateLegacyFadeOptions().ShowDialog();
    private void UpdateWinningCards()
    {
        RefreshCardRibbon();
        if(verification==null){Title="Jukebox Bingo";return;}
        // A card with zero missing squares counts as a winner. For example, cards 3 and 12 give
        // the title "Jukebox Bingo   Winning Cards: #3 #12".
        var winners=cardAlerts.Where(alert=>alert.Missing==0).Select(alert=>alert.Card).ToArray();
        Title=winners.Length==0?"Jukebox Bingo":"Jukebox Bingo   Winning Cards: "+string.Join(" ",winners.Select(c=>$"#{c}"));
    }
    /// <summary>
    /// Audience text uses the run colour while the tie timer is running and the end colour once it
    /// stops, on a white or black background depending on style.
    /// </summary>
    private Settings TieSettings()=>new() {TextBackground=Settings.TieStyle=="Light"?"White":"Black",
        TextForeground=tieTimer.IsEnabled?Settings.TieRunColor:Settings.TieEndColor,TextSize=100,TextShadow=false,BackgroundImage=""};
    private void UpdateTie()
    {
        tieValue.Foreground=Ui.Brush(tieTimer.IsEnabled?Settings.TieRunColor:Settings.TieEndColor);
        tieValue.Background=Settings.TieStyle=="Light"?System.Windows.Media.Brushes.White:System.Windows.Media.Brushes.Black;
        // The audience window is updated only while it is visible and in "tie" mode.
        if(audience?.IsVisible==true&&audienceMode=="tie")audience.Text(tieValue.Text,TieSettings());
    }
    private void FinishTie()
    {
        tieTimer.Stop();
        // The Start button's caption is reset only if the legacy control exists and is a Button.
        if(legacyControls.TryGetValue("tb_start",out var startControl)&&startControl is Button startButton)startButton.Content="Start";
        soundAudio.Loop=false;soundAudio.Stop();
        // The final value is kept so the flash timer can restore it after blanking the text.
        tieResult=tieValue.Text;
        Sound(Settings.TieSlowStop?Settings.TieSlowSound:Settings.TieStopSound,false);UpdateTie();
        if(Settings.TieFlash)tieFlashTimer.Start();
    }
    private void BuildTieAdvanced()
    {
        // Any style other than Light or Dark is reset to Dark and saved at once, so the style
        // combo starts on a listed item.
        if(Settings.TieStyle is not"Light" and not"Dark"){Settings.TieStyle="Dark";Store.Save("settings",Settings);}
        CheckBox slow=Ui.Check("Stop Slowly",Settings.TieSlowStop),flash=Ui.Check("Flash",Settings.TieFlash);
        var style=Ui.Combo(["Light","Dark"],Settings.TieStyle,180);TextBox runColor=Ui.Input(Settings.TieRunColor,120),endColor=Ui.Input(Settings.TieEndColor,120);
        var loop=Ui.Combo(["Accordion","Bongo","Creepy","e-Piano","Guitar","None","Robotic","Synth","Tick"],Settings.TieLoopSound,180);
        var stop=Ui.Combo(["Ball Game","Harp","Harpsichord","None","Winner"],Settings.TieStopSound,180);
        var slowSound=Ui.Combo(["Alien","Descend","Harp","Harpsichord","None","WupWup"],Settings.TieSlowSound,180);
        // Each flash tick alternates the text between empty and the stored result.
        tieFlashTimer.Tick+=(_,_)=>{tieValue.Text=tieValue.Text.Length==0?tieResult:"";UpdateTie();};
        Closed+=(_,_)=>tieFlashTimer.Stop();
        // Stop silences the loop sound. With slow stop enabled it only sets tieSlowing; otherwise
        // it finishes at once. Music Play starts the next track when none is selected (musicIndex
        // below 0), and otherwise toggles pause.
        Tab("TieBreaker",Ui.Stack(
            Ui.Row(Ui.Button("Start",()=>{
                tieFlashTimer.Stop();
                Settings.TieLetters=false;
                // Each Start copies the current control values into Settings before running and
                // saves them at the end.
                Settings.TieSlowStop=slow.IsChecked==true;Settings.TieFlash=flash.IsChecked==true;
                Settings.TieStyle=style.SelectedItem as string??"Dark";Settings.TieRunColor=runColor.Text;
                Settings.TieEndColor=endColor.Text;
                Settings.TieLoopSound=(string)loop.SelectedItem;
                Settings.TieStopSound=(string)stop.SelectedItem;
                Settings.TieSlowSound=(string)slowSound.SelectedItem;
                // Every run restarts at a 150 ms interval with slowing cleared.
                tieTimer.Interval=TimeSpan.FromMilliseconds(150);tieSlowing=false;tieTimer.Start();Sound(Settings.TieLoopSound,true);ShowAudience("tie");UpdateTie();Save();
            }),
                Ui.Button("Stop",()=>{soundAudio.Loop=false;soundAudio.Stop();if(Settings.TieSlowStop)tieSlowing=true;else FinishTie();}),
                Ui.Button("Show",()=>{ShowAudience("tie");UpdateTie();}),Ui.Button("Close",()=>{tieTimer.Stop();tieFlashTimer.Stop();soundAudio.Stop();HideAudience();})),
            Ui.Row(slow,flash,style,Ui.Label("Run Color"),runColor,Ui.Label("End Color"),endColor),
            Ui.Row(Ui.Label("Loop Sound"),loop,Ui.Label("Instant Stop"),stop,Ui.Label("Slow Stop"),slowSound),
            Ui.Row(Ui.Button("Music Play",()=>{if(musicIndex<0)MusicNext();else musicAudio.TogglePause();}),Ui.Button("Music Next",MusicNext),Ui.Button("Music Pause",musicAudio.TogglePause),Ui.Button("Music Stop",musicAudio.Stop)),tieValue));
    }
    public UniformGrid VerificationBoard(CardSet set,int card)
    {
        var cells=set.Card(card);
        // The union of all mask indices for the current pattern forms the set of squares the
        // pattern needs.
        var wanted=Patterns.Masks(set.Size,Game.Pattern,Game.Custom).SelectMany(m=>m).ToHashSet();
        // Played paths are matched ignoring case.
        var played=Game.Played.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        var board=new UniformGrid {Rows=set.Size,Columns=set.Size};
        // Squares neither free nor played are white, played squares inside the pattern are lime
        // green, and played squares outside it are light coral. A free centre square in the
        // pattern shows green.
        for(int i=0;i<cells.Length;i++){var cell=cells[i];var good=cell.Free||played.Contains(cell.Path);board.Children.Add(new Border {Background=!good?System.Windows.Media.Brushes.White:wanted.Contains(i)?System.Windows.Media.Brushes.LimeGreen:System.Windows.Media.Brushes.LightCoral,BorderBrush=System.Windows.Media.Brushes.Black,BorderThickness=new(1),Padding=new(8),Child=Ui.Label(cell.Caption)});}
        return board;
    }
    private void TabsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as combo boxes, so only changes
        // raised by the tab control itself are handled. The card watch bar shows only on the
        // "Jukebox Bingo" tab.
        if(e.Source==tabs)cardWatchBar.Visibility=(tabs.SelectedItem as TabItem)?.Header?.ToString()=="Jukebox Bingo"?Visibility.Visible:Visibility.Collapsed;
        if(e.Source==tabs)UpdateRibbonTimer();
    }

    private void GameAudioEnded()
    {
        openingTrack=null;
        start.Content="Play";
        // The next song starts automatically only when auto is checked.
        if(auto.IsChecked==true)NextSong();
    }

    private void GameAudioFailed(string message)
    {
        openingTrack=null;
        start.Content="Play";
        // A failed track switches to manual advance, so auto-advance does not continue past the
        // failure.
        SetManualAdvance();
        status.Text="Playback failed: "+message;RefreshSong();
    }

    private void GameAudioProgress(double position,double duration)
    {
        // A maximum of at least 1 keeps a zero or unknown duration usable; e.g. duration 0 with
        // position 0.4 gives maximum 1 and value 0.4.
        progress.Maximum=Math.Max(1,duration);
        progress.Value=Math.Min(position,progress.Maximum);
    }

    private void GameVideoFrame(System.Windows.Media.ImageSource? source)
    {
        videoPreview.Source=source;
        // Song info is refreshed from frames only while game audio is busy.
        if(gameAudio.Busy)RefreshSong();
    }

    private void MusicAudioEnded()=>MusicNext();

    private void MusicAudioFailed(string message)=>status.Text="Music playback failed: "+message;

    private void VoiceAudioFailed(string message)
    {
        status.Text="Bingo voice call failed: "+message;
        // A failed voice call also stops automatic calling and unchecks its box.
        numberTimer.Stop();
        autoCall.IsChecked=false;
    }

    private void SlideshowTimerTick(object? sender, EventArgs e)=>AdvanceSlideshow();

    private void NumberTimerTick(object? sender, EventArgs e)=>CallNumber();

    private void TieTimerTick(object? sender, EventArgs e)=>TieTick();

    private void ClockTimerTick(object? sender, EventArgs e)=>ClockTick();

    private void WindowClosed(object? sender, EventArgs e)
    {
        // Sets closed first, then releases the players, stops the timers and the audience window,
        // and saves the settings.
        closed=true;StopNumberPlayback();gameAudio.Dispose();musicAudio.Dispose();soundAudio.Dispose();voiceAudio.Dispose();ResetSlideshowPlayback();numberTimer.Stop();tieTimer.Stop();clockTimer.Stop();roundTimer.Stop();audience?.Dispose();Save();
    }

    private void CallDelayChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Only values from 1 to 120 seconds are accepted; "0.5" or text leaves the previous delay
        // in place. Accepted values update the timer and are saved immediately.
        if(double.TryParse(callDelay.Text,out double seconds)&&seconds>=1&&seconds<=120)
        {
            Settings.NumberCallSeconds=seconds;numberTimer.Interval=TimeSpan.FromSeconds(seconds);
            Store.Save("settings",Settings);
        }
    }

    private void ResetNumberGameClick()=>ResetNumberGame(false);

    private void CallNumberClick()
    {
        // Numbers can be called only after a verification game has begun.
        if(!numberGameStarted)
        {
            NoticeNumberGame("Select Verification Game before calling numbers.");
            return;
        }
        // The delay is read from the box with bounds 1 and 120. One number is called immediately,
        // and the timer, started only when auto call is checked, calls the rest.
        Settings.NumberCallSeconds=Ui.Number(callDelay,1,120);CallNumber();
        if(autoCall.IsChecked==true){numberTimer.Interval=TimeSpan.FromSeconds(Settings.NumberCallSeconds);numberTimer.Start();}
    }

    private void ShowNumbersClick()
    {
        // The audience is switched to "numbers" mode before the called numbers are pushed to it.
        ShowAudience("numbers");Audience().Numbers(numbers,null,Settings);
    }

    private void PrintCardsClick()=>PrintCards(true);

    /// <summary>
    /// Passes true, unlike the reset-game button, which passes false.
    /// </summary>
    private void ResetAllNumbersClick()=>ResetNumberGame(true);

    private void StopAutoCallClick(object sender, System.Windows.RoutedEventArgs e)=>numberTimer.Stop();

    private void BeginNumberGameClick()=>BeginNumberGame();

    /// <summary>
    /// Switches to the opposite of the current dark setting.
    /// </summary>
    private void ToggleThemeClick()=>ApplyModernTheme(!modernDark);
}
