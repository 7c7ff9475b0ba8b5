/*
 * Builds and wires the main WPF host window for a jukebox and bingo game. The constructor creates
 * every control and timer, loads settings and game state from a store, builds the tab pages in a
 * fixed order, restores saved layouts, and only then subscribes to audio and timer events. Closing
 * the window stops playback, disposes the audio players and saves state. The slide-creation
 * builder makes two editors whose previews are redrawn by local closures on each input change,
 * then exported as 1920x1080 images. Guard turns exceptions from button actions into a status
 * message and a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Threading;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Toggles the Bingo page between a dark and a light palette, reading the current mode only
    /// from the game log's background.
    /// </summary>
    private void InvertLegacyBingo()
    {
        // The == here compares brush references, so only the shared Brushes.Black instance counts
        // as dark; a separately created black brush reads as light.
        var dark = gameLog.Background == Brushes.Black;
        var background = dark ? Brushes.White : Brushes.Black;
        var foreground = dark ? Brushes.Black : Brushes.White;
        // The pattern match skips the assignment when the entry is not a Grid.
        if (legacyControls["DoubleBufferedTableLayoutPanel6"] is Grid gamePanel)
            gamePanel.Background = background;
        gameLog.Background = background;
        gameLog.Foreground = foreground;
        songNotes.Background = background;
        songNotes.Foreground = songNotes.CaretBrush = foreground;
        elapsedGameTime.Foreground = foreground;
        answer.Background = background;
        // When switching to the dark palette, the answer text takes the configured foreground
        // colour instead of plain white.
        answer.Foreground = dark ? Brushes.Black : Ui.Brush(Settings.Foreground);
        auto.Foreground = showPattern.Foreground = foreground;
        if (legacyControls["RadioButton_ManualPlay_Bingo"] is Control manual)
            manual.Foreground = foreground;
    }
    /// <summary>
    /// Writes each legacy page's Connections, keyed by page name, as indented JSON and overwrites
    /// any existing file; IncludeFields makes public fields serialize as well as properties.
    /// </summary>
    public void WriteLayoutAudit(string path) => File.WriteAllText(path,
        System.Text.Json.JsonSerializer.Serialize(LegacyPages.ToDictionary(p=>p.Key,p=>p.Value.Connections),
            new System.Text.Json.JsonSerializerOptions { WriteIndented=true, IncludeFields=true }));

    /// <summary>
    /// Fills the map with controls keyed by legacy control names for two independent editors: a
    /// text slide and an image-with-message slide. Each editor keeps its own colour strings
    /// captured by closures.
    /// </summary>
    private void BuildLegacySlideCreation(Dictionary<string, FrameworkElement> map)
    {
        var editor = Ui.Input(""); editor.AcceptsReturn=true; editor.TextWrapping=TextWrapping.Wrap;
        var preview = new TextBlock{ TextWrapping=TextWrapping.Wrap, FontSize=40, TextAlignment=TextAlignment.Center };
        var container = new Border { Background=Brushes.Black, Child=preview };
        var align = Ui.Combo(["Top Left","Top Center","Top Right","Middle Left","Middle Center","Middle Right","Bottom Left","Bottom Center","Bottom Right"],"Middle Center");
        var casing = Ui.Combo(["As Typed","Upper Case","Lower Case"],"As Typed");
        var background = Ui.Combo(["Black","White","Transparent"],"Black");
        var shadow = Ui.Check("Shadow", false); var glow = Ui.Check("Glow", false);
        // These strings are reassigned by the ColorButton callbacks below, so update and the save
        // routine always read the latest colour.
        string fg="White",shadowColor="Black",glowColor="White";
        Action update=()=>{
            preview.Text=editor.Text.LegacyCase(casing.SelectedItem?.ToString()??"As Typed");
            // The nine alignment choices are row-major: index % 3 gives the column and index < 3 /
            // < 6 gives the row. For example "Bottom Right" is index 8, so 8 % 3 = 2 gives Right
            // and 8 >= 6 gives Bottom.
            preview.HorizontalAlignment=align.SelectedIndex%3==0?HorizontalAlignment.Left:align.SelectedIndex%3==2?HorizontalAlignment.Right:HorizontalAlignment.Center;
            preview.TextAlignment=align.SelectedIndex%3==0?TextAlignment.Left:align.SelectedIndex%3==2?TextAlignment.Right:TextAlignment.Center;
            preview.VerticalAlignment=align.SelectedIndex<3?VerticalAlignment.Top:align.SelectedIndex<6?VerticalAlignment.Center:VerticalAlignment.Bottom;
            // Background index 0 is black, 1 is white, and any other index, including none
            // selected, is transparent.
            preview.Foreground=Ui.Brush(fg); container.Background=background.SelectedIndex==0?Brushes.Black:background.SelectedIndex==1?Brushes.White:Brushes.Transparent;
            // Shadow wins over glow when both are checked. Glow is a drop shadow with zero depth
            // and a larger blur, so it spreads evenly around the text.
            preview.Effect=shadow.IsChecked==true?new System.Windows.Media.Effects.DropShadowEffect{ Color=Ui.Color(shadowColor), BlurRadius=12, ShadowDepth=6 }:glow.IsChecked==true?new System.Windows.Media.Effects.DropShadowEffect{ Color=Ui.Color(glowColor), BlurRadius=16, ShadowDepth=0 }:null;
        };
        map["CButton_slide_image"]=Ui.Button("Make a Image Slide", CreateImageSlide);
        map["CButton_message_image"]=Ui.Button("Make a Text Slide", CreateTextSlide);
        map["TextBox2"]=editor; map["Button1"]=Ui.Button("Clear Text", ()=>editor.Clear());
        map["alignment"]=align; map["text_case"]=casing; map["slide_background"]=background;
        map["textslide_shadow"]=shadow; map["textslide_glow"]=glow; map["Label120"]=container;
        map["slide_text_fore_color"]=ColorButton(fg,c=>{fg=c;update();});
        map["slide_text_shadow_color"]=ColorButton(shadowColor,c=>{shadowColor=c;update();});
        map["slide_text_glow_color"]=ColorButton(glowColor,c=>{glowColor=c;update();});
        map["slide_save"]=Ui.Button("Create Graphic", SaveTextGraphic);
        editor.TextChanged+=(_,_)=>update(); align.SelectionChanged+=(_,_)=>update(); casing.SelectionChanged+=(_,_)=>update(); background.SelectionChanged+=(_,_)=>update();
        // Each checkbox clears the other on click, keeping shadow and glow exclusive. The trailing
        // update() draws the preview once before any input changes.
        shadow.Click+=(_,_)=>{ glow.IsChecked=false; update(); }; glow.Click+=(_,_)=>{ shadow.IsChecked=false;update();}; update();
        // Builds a fresh TextBlock instead of rendering the on-screen preview. It triples the font
        // size (40 becomes 120) and adds a 60-unit margin to suit the 1920x1080 output. The effect
        // is cloned so the exported element does not share the preview's effect instance.
        void SaveTextGraphic()
        {
            // A null result from the save dialog, such as a cancel, ends the method without
            // writing anything.
            if(Ui.Save("PNG image|*.png","text-slide.png") is not { } output) return;
            var copy=new TextBlock{ Text=preview.Text, TextWrapping=TextWrapping.Wrap, FontSize=preview.FontSize*3, Margin=new(60), TextAlignment=preview.TextAlignment, HorizontalAlignment=preview.HorizontalAlignment, VerticalAlignment=preview.VerticalAlignment, Foreground=Ui.Brush(fg), Effect=preview.Effect?.Clone() };
            Rendering.Save(new Border{ Background=background.SelectedIndex==0?Brushes.Black:background.SelectedIndex==1?Brushes.White:Brushes.Transparent, Child=copy },output,1920,1080); status.Text=$"Slide created: {output}";
        }

        // Collects files from a message_images folder beside the executable, keeping .jpg, .png
        // and .gif in any letter case. If the folder does not exist, the list is empty.
        var images = Directory.Exists(Path.Combine(AppContext.BaseDirectory, "message_images")) ? Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "message_images")).Where(p => new[]{ ".jpg", ".png", ".gif" }.Contains(Path.GetExtension(p).ToLowerInvariant())).ToList() : new List<string>();
        // Items are file names without extensions, and the first image is preselected when one
        // exists. Two files that differ only by extension show the same name.
        var choices = Ui.Combo(images.Select(Path.GetFileNameWithoutExtension), images.Count > 0 ? Path.GetFileNameWithoutExtension(images[0]) : "");
        var message = Ui.Input("Message"); var messageText = Ui.Label("Message", 40);
        var imageLayer = new Image { Stretch = Stretch.Fill }; var messageCanvas = new Grid(); messageCanvas.Children.Add(imageLayer); messageCanvas.Children.Add(messageText);
        string back = "Black", textColor = "White";
        // Copies the message, colours and chosen image into the preview.
        void RefreshMessage()
        {
            messageText.Text = message.Text; messageText.Foreground = Ui.Brush(textColor); messageCanvas.Background = Ui.Brush(back);
            // The image is found by matching the file name without extension. The first match
            // wins, and no match clears the image.
            var source = (string?)choices.SelectedItem; imageLayer.Source = images.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p) == source) is { } file ? Ui.Bitmap(file) : null;
        }
        choices.SelectionChanged += (_, _) => RefreshMessage(); message.TextChanged += (_, _) => RefreshMessage(); RefreshMessage();
        map["ComboBox2"]=choices; map["message_message"]=message; map["Label121"]=messageCanvas;
        map["message_back_color"]=ColorButton(back,c=>{back=c;RefreshMessage();});
        map["message_text_fore_color"]=ColorButton(textColor,c=>{textColor=c;RefreshMessage();});
        map["message_save"]=Ui.Button("Create", CreateMessageImage);
        // Exports the message slide at 1920x1080. It reuses the preview's current bitmap and
        // triples the preview font size, mirroring the text-slide export.
        void CreateMessageImage()
        {
            if(Ui.Save("PNG image|*.png","message-image.png") is not { } output) return;
            var copy=new Grid{ Background=Ui.Brush(back) }; copy.Children.Add(new Image{ Source=imageLayer.Source, Stretch=Stretch.Fill });
            copy.Children.Add(new TextBlock{ Text=message.Text, TextWrapping=TextWrapping.Wrap, FontSize=messageText.FontSize*3, HorizontalAlignment=messageText.HorizontalAlignment, VerticalAlignment=messageText.VerticalAlignment, TextAlignment=messageText.TextAlignment, Foreground=Ui.Brush(textColor) });
            Rendering.Save(copy,output,1920,1080); status.Text=$"Slide created: {output}";
        }
    }
    /// <summary>
    /// Shows the slide_image panel and collapses the message_image panel. The page and both keys
    /// must exist, or the dictionary indexers throw.
    /// </summary>
    void CreateTextSlide(){ var page=LegacyPages["Create Slide Content"].Elements; page["TableLayoutPanel_slide_image"].Visibility=Visibility.Visible; page["TableLayoutPanel_message_image"].Visibility=Visibility.Collapsed; }
    /// <summary>
    /// Does the reverse of CreateTextSlide: it collapses slide_image and shows message_image.
    /// </summary>
    void CreateImageSlide(){ var page=LegacyPages["Create Slide Content"].Elements; page["TableLayoutPanel_slide_image"].Visibility=Visibility.Collapsed; page["TableLayoutPanel_message_image"].Visibility=Visibility.Visible; }

    /// <summary>
    /// All fields are created before anything else runs, because the Build methods and event
    /// handlers read them. Settings must also be loaded before BuildBingo, which reads
    /// Settings.Volume.
    /// </summary>
    public MainWindow(string? dataFolder = null)
    {
        cardRibbon = new() { FontSize=15, FontWeight=FontWeights.SemiBold, Foreground=Brushes.Black, TextTrimming=TextTrimming.CharacterEllipsis, VerticalAlignment=VerticalAlignment.Center };
        cardWatchBar = new() { Visibility=Visibility.Collapsed, Background=new SolidColorBrush(Color.FromRgb(232,235,241)), BorderBrush=Brushes.Gray, BorderThickness=new(0,0,0,1), Padding=new(12,8,12,8) };
        cardRibbonTimer = new() { Interval=TimeSpan.FromMilliseconds(900) };
        cardAlerts=new();
        LegacyPages=new();
        numberedCount=new(); numberedHistory=new(); numberPattern=new() {Rows=5,Columns=5};
        legacyControls=new();
        tabs=new TabControl(); pages=new Dictionary<string,TabItem>();
        gameAudio=new Audio(); musicAudio=new Audio(); soundAudio=new Audio(); voiceAudio=new Audio();
        answer=Ui.Label("Jukebox Bingo",32); status=Ui.Label("",14); musicNow=Ui.Label("",14); numberLast=Ui.Label("Bingo",38);
        gameLog=new TextBox{ IsReadOnly=true, AcceptsReturn=true, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        start=new Button{ Content="Get Tracks" };
        display=new Button{ Content="Display is Off" };
        size=Ui.Combo(["Select Grid Size","3 x 3","4 x 4","5 x 5"],"Select Grid Size",155);
        pattern=Ui.Combo(Patterns.Names,"Select Pattern");
        playType=Ui.Combo(["Play Type","Individual Rounds","Progressive Play"],"Play Type",155);
        auto=new RadioButton{ Content="Auto-Play", GroupName="jukebox-advance" };
        showPattern=Ui.Check("Show Pattern",false);
        progress=new ProgressBar{ Height=18, Margin=new(8) };
        videoPreview=new Image{ Height=160, Stretch=Stretch.Uniform };
        hostPattern=new UniformGrid{ Rows=5, Columns=5, Width=180, Height=180 };
        folderTracks=new ListBox{ SelectionMode=SelectionMode.Extended };
        playlist=new ListBox{ SelectionMode=SelectionMode.Extended };
        shuffleMusic=Ui.Check("Shuffle Tracks",false);
        musicSearchField=Ui.Combo(["Artist","Title","Artist + Title"],"Artist + Title");
        musicSearch=Ui.Input("",230);
        playlistCount=Ui.Label("",14); musicSearchCount=Ui.Label("",14);
        catalog=new List<JukeboxBingo.Core.Track>(); musicIndex=-1;
        text=Ui.Input("",620);
        slideFolder=new ListBox(); slideSelected=new ListBox(); slidePaths=new List<string>(); slideIndex=-1;
        slidePreview=new Image{ Height=250, Stretch=Stretch.Uniform };
        slideTimer=new DispatcherTimer(); numberTimer=new DispatcherTimer(); tieTimer=new DispatcherTimer(); clockTimer=new DispatcherTimer();
        numbers=new List<int>(); remainingNumbers=new List<int>();
        tieValue=Ui.Label("0",80); audienceMode="logo";
        autoCall=Ui.Check("Auto Call",false); callDelay=Ui.Input("6",70);
        hostBoard=new UniformGrid{ Rows=5, Columns=16 };
        slideElapsed=new System.Diagnostics.Stopwatch(); modernDark=true;
        pageStatus=new Dictionary<string,string>(StringComparer.Ordinal);
        roundTimer=new DispatcherTimer{ Interval=TimeSpan.FromSeconds(1) };
        elapsedGameTime=new TextBlock{ Name="ElapsedGameTime", Text="00:00", Foreground=Brushes.Yellow, FontSize=18, FontWeight=FontWeights.Bold, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center };
        songNotes=new TextBox { Name = "JukeboxSongNotes", IsReadOnly = true, IsUndoEnabled = false, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Arial"), FontSize = 16, FontWeight = FontWeights.Normal, BorderThickness = new Thickness(0), Padding = new Thickness(8), Margin = new Thickness(6) };
        tieFlashTimer=new DispatcherTimer{ Interval=TimeSpan.FromMilliseconds(400) };
        tieResult=""; clockGame=""; clockEnd="";
        Title="Jukebox Bingo"; Width=1280; Height=740; MinWidth=1030; MinHeight=688;
        // A null dataFolder falls back to the store's default folder.
        Store=new(dataFolder??JukeboxBingo.Wpf.Store.DefaultFolder);
        // Missing saved settings are imported through LegacySettings, and a missing game starts as
        // a new GameState. Normalize is then applied to whichever game state was loaded.
        Settings=Store.Load<Settings>("settings")??LegacySettings.Import();
        Game=Store.Load<GameState>("game")??new();
        Game.Normalize();
        var root=new DockPanel();
        DockPanel.SetDock(status,Dock.Bottom); root.Children.Add(status); BuildCardWatch(root);
        root.Children.Add(tabs); Content=root;
        // Each Build method registers its tab through Tab, so the tabs appear in this order.
        // Layout restoration runs afterwards because it works on the pages these calls create.
        BuildMain(); BuildBingo(); BuildNumbers(); BuildMusic(); BuildText(); BuildSlides(); BuildTieAdvanced(); BuildValidate(); BuildSlideCreation();
        RestoreLegacyLayouts(); RestoreModernLayouts();
        gameAudio.Started+=RecordStartedTrack;
        // When a track ends, the pending opening track is cleared and the button resets to Play.
        // The next song starts automatically only when Auto-Play is checked.
        gameAudio.Ended+=()=>{ openingTrack=null; start.Content="Play"; if(auto.IsChecked==true) NextSong(); };
        // A playback failure also switches to manual advance, so the game does not keep
        // auto-advancing after an error.
        gameAudio.Failed+=message=>{ openingTrack=null; start.Content="Play"; SetManualAdvance(); status.Text="Playback failed: "+message; RefreshSong(); };
        // The maximum is kept at least 1, so a zero duration still gives a usable bar. The value
        // is clamped so it never exceeds the maximum.
        gameAudio.Progress+=(position,duration)=>{ progress.Maximum=Math.Max(1,duration); progress.Value=Math.Min(position,progress.Maximum); };
        gameAudio.VideoChanged+=source=>{ videoPreview.Source=source; if(gameAudio.Busy)RefreshSong(); };
        musicAudio.Ended+=()=>MusicNext();
        musicAudio.Failed+=message=>status.Text="Music playback failed: "+message;
        // A failed voice call stops the number timer and unchecks Auto Call, which halts automatic
        // calling.
        voiceAudio.Failed+=message=>{ status.Text="Bingo voice call failed: "+message; numberTimer.Stop(); autoCall.IsChecked=false; };
        slideTimer.Tick+=(_,_)=>AdvanceSlideshow();
        numberTimer.Tick+=(_,_)=>CallNumber();
        tieTimer.Interval=TimeSpan.FromMilliseconds(70); tieTimer.Tick+=(_,_)=>TieTick();
        clockTimer.Interval=TimeSpan.FromSeconds(1); clockTimer.Tick+=(_,_)=>ClockTick();
        // The closed flag is set before teardown. Players and timers are then stopped or disposed,
        // and Save runs last to persist settings, game and called numbers.
        Closed+=(_,_)=>{ closed=true; StopNumberPlayback(); gameAudio.Dispose(); musicAudio.Dispose(); soundAudio.Dispose(); voiceAudio.Dispose(); ResetSlideshowPlayback(); numberTimer.Stop(); tieTimer.Stop(); clockTimer.Stop(); roundTimer.Stop(); audience?.Dispose(); Save(); };
        // Shows Ready only if nothing during startup has already written a status message.
        if(string.IsNullOrEmpty(status.Text)) status.Text="Ready";
    }
    /// <summary>
    /// Registers the tab under its title for Select. A repeated title replaces the dictionary entry
    /// but still adds a second tab.
    /// </summary>
    void Tab(string title,UIElement content){ var t=new TabItem{ Header=title, Content=content }; pages[title]=t; tabs.Items.Add(t); }
    /// <summary>
    /// An unregistered title makes the dictionary indexer throw.
    /// </summary>
    void Select(string title){ tabs.SelectedItem=pages[title]; }
    void Save(){ Store.Save("settings",Settings); Store.Save("game",Game); Store.Save("numbered-calls",numbers); }

    /// <summary>
    /// The logo is shown only if the asset file exists. The navigation buttons look pages up by
    /// title when clicked, so pages built after this one can still be reached.
    /// </summary>
    void BuildMain()
    {
        var logoPath=Path.Combine(AppContext.BaseDirectory,"Assets","a_main_logo_stacked.png");
        var logo=new Image{Height=170,Margin=new(30),Stretch=Stretch.Uniform};
        if(File.Exists(logoPath)) logo.Source=Ui.Bitmap(logoPath);
        var page=Ui.Stack(logo, Ui.Row(Ui.Button("Jukebox Bingo",()=>Select("Jukebox Bingo")),Ui.Button("Bingo",()=>Select("Bingo")),
            Ui.Button("Music",()=>Select("Music")),Ui.Button("Text",()=>Select("Text")),Ui.Button("SlideShow",()=>Select("SlideShow")),
            Ui.Button("TieBreaker",()=>Select("TieBreaker"))),
            Ui.Row(Ui.Button("Print Jukebox Cards",()=>PrintCards(false)),
                Ui.Button("Print Bingo Cards",()=>PrintCards(true)),Ui.Button("Music Validate",()=>Select("Music Validate"))),
            Ui.Row(Ui.Button("Exit",Close)));
        Tab("Main",page);
    }

    /// <summary>
    /// Builds the Jukebox Bingo page and wires its controls to the shared game state, audio player
    /// and Save.
    /// </summary>
    void BuildBingo()
    {
        // The start button has three roles. Before a game loads, it starts GetTracks without
        // awaiting it. While audio is busy, it toggles pause and shows the action now available.
        // Otherwise it plays the next song under Guard.
        start.Click+=(_,_)=>{
            if(!gameLoaded) _=GetTracks();
            else if(gameAudio.Busy){ gameAudio.TogglePause(); start.Content=gameAudio.Paused?"Play":"Pause"; }
            else Guard(NextSong);
        };
        start.MouseRightButtonUp+=(_,_)=>Guard(RecoverGame);
        display.Click+=(_,_)=>Guard(ToggleAudience);
        playType.SelectionChanged+=(_,_)=>{if(!updating)UpdateProgressivePlanControls();};
        // The updating flag suppresses handling during programmatic changes. Index 1 ("3 x 3")
        // becomes GridSize 3, so index + 2 is the side length. The placeholder at index 0 keeps
        // the old size, but the pattern is still redrawn and saved.
        size.SelectionChanged+=(_,_)=>{if(updating||!gameLoaded)return;if(size.SelectedIndex>0)Game.GridSize=size.SelectedIndex+2;DrawHostPattern();RefreshSong();UpdateWinningCards();Save();};
        pattern.SelectionChanged+=(_,_)=>{if(updating||!gameLoaded)return;Game.Pattern=pattern.SelectedItem as string??"Select Pattern";DrawHostPattern();RefreshSong();UpdateWinningCards();Save();};
        showPattern.Checked+=(_,_)=>RefreshSong();
        showPattern.Unchecked+=(_,_)=>RefreshSong();
        var volume=new Slider{Minimum=0,Maximum=100,Value=Settings.Volume*100,Width=200,Margin=new(8)};
        // The slider's 0 to 100 range maps to a volume of 0 to 1, and every change is saved
        // immediately.
        volume.ValueChanged+=(_,e)=>{ Settings.Volume=e.NewValue/100;gameAudio.Volume=Settings.Volume; Save(); };
        // Seeks to the clicked fraction of the bar's width, for example a click at x = 150 on a
        // 300-wide bar seeks to 0.5. A zero-width bar seeks to 0.
        progress.MouseLeftButtonDown += (_,e) => Guard(() =>
            gameAudio.Seek(progress.ActualWidth<=0 ? 0 : e.GetPosition(progress).X / progress.ActualWidth));
        var row=Ui.Row(start,Ui.Button("Quit",QuitGame),Ui.Button("Invert",InvertLegacyBingo),Ui.Button("Options",BingoOptions),Ui.Button("Verify",VerifyCard),display,Ui.Button("Recover",RecoverGame));
        var controls=Ui.Row(size,pattern,auto,showPattern,Ui.Label("Volume",14),volume);
        var center=new Grid();
        // The first column is a fixed 230 wide for the pattern and video, and the game log fills
        // the rest.
        center.ColumnDefinitions.Add(new() { Width=new(230) });
        center.ColumnDefinitions.Add(new());
        var side=Ui.Stack(hostPattern,videoPreview); center.Children.Add(side);
        Grid.SetColumn(gameLog,1); center.Children.Add(gameLog);
        var body=new DockPanel{Margin=new(8)};
        // DockPanel stacks the docked children top-down in the order they are added. The undocked
        // center grid, added last, fills the remaining space.
        DockPanel.SetDock(row,Dock.Top);DockPanel.SetDock(controls,Dock.Top);DockPanel.SetDock(answer,Dock.Top);DockPanel.SetDock(progress,Dock.Top);
        body.Children.Add(row);body.Children.Add(controls);body.Children.Add(answer);body.Children.Add(progress);body.Children.Add(center);
        Tab("Jukebox Bingo",body);
    }

    /// <summary>
    /// Runs an action and reports any exception in both the status bar and a message box instead of
    /// letting it propagate.
    /// </summary>
    void Guard(Action action){ try{action();}catch(Exception ex){ status.Text=ex.Message; MessageBox.Show(ex.Message,"Jukebox Bingo"); } }
}

internal static class LegacyTextExtensions
{
    /// <summary>
    /// Only the exact strings "Upper Case" and "Lower Case" change the text, using current-culture
    /// casing. Any other value, including "As Typed", returns the text unchanged.
    /// </summary>
    internal static string LegacyCase(this string text, string casing) => casing == "Upper Case" ? text.ToUpper() : casing == "Lower Case" ? text.ToLower() : text;
}
