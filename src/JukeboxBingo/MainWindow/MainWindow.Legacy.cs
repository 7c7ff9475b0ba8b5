/*
 * Rebuilds every tab of the main window from a stored legacy layout while keeping the controls the
 * tab already had. For each tab, the existing controls are gathered, buttons are registered by
 * caption in legacyControls, and a per-tab map ties legacy element names to existing or newly made
 * controls. LegacyLayout then arranges the map into a fixed-size root that a Viewbox scales. The
 * finished layout is stored in LegacyPages and its elements are added to legacyControls, which
 * later handlers such as EditSelectedTag and the tie-breaker Start button read at click time. The
 * other methods wire context menus, slide previews, tag editing and music buttons.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds each tab in place; tab order must match rootNames, because tab i is built from
    /// rootNames[i] and a tenth tab would index past the nine names.
    /// </summary>
    private void RestoreLegacyLayouts()
    {
        string[] rootNames={"TabPage0","TabPage7","TabPage19","TabPage2","TabPage5","TabPage6","TabPage23","TabPage25","TabPage3"};
        for(int i=0;i<tabs.Items.Count;i++)
        {
            // Flatten gathers the tab's current controls so they can be reused in the new layout
            // instead of being recreated.
            var item=(TabItem)tabs.Items[i];string title=item.Header.ToString()!;var previous=Flatten((FrameworkElement)item.Content);
            // The current tab's buttons are registered by caption first, so a caption shared
            // across tabs such as "Stop" resolves to this tab's button in the lookups below.
            var map=new Dictionary<string,FrameworkElement>();foreach(var button in previous.OfType<Button>())if(button.Content is string caption)legacyControls[caption]=button;
            // The case code picks inputs, combos and checks by position, so it depends on the
            // order in which Flatten returns the original controls.
            var inputs=previous.OfType<TextBox>().ToArray();var combos=previous.OfType<ComboBox>().ToArray();var checks=previous.OfType<CheckBox>().ToArray();
            switch(title)
            {
                // Each Chunk(2) pair is a legacy element name followed by the caption of the
                // existing button it maps to, e.g. {"ExitButton","Exit"} maps ExitButton to the
                // button captioned Exit.
                case "Main":foreach(var n in new[]{"ExitButton","Exit"}.Chunk(2))map[n[0]]=legacyControls[n[1]];
                    map["version_label"]=Ui.Label("",14);break;
                case "Text":
                    foreach(var n in new[]{"gww_text_folder","Open","gww_text_play","Show","gww_text_stop","Stop","gww_text_save","Save Edits"}.Chunk(2))map[n[0]]=legacyControls[n[1]];
                    map["gww_text"]=text;map["gww_text_fontnamecombo"]=combos[0];map["gww_text_fontsize_ComboBox"]=combos[1];
                    map["gww_text_preview_align_combo"]=combos[2];map["gww_text_shadow_onoff"]=checks[0];
                    // The foreground and background buttons start from the text in the second and
                    // third original text boxes, while shadow and glow start from Settings.
                    map["gww_text_fore_color"]=ColorButton(inputs[1].Text,v=>{Settings.TextForeground=v;TextSettingsChanged();});
                    map["gww_text_back_color"]=ColorButton(inputs[2].Text,v=>{Settings.TextBackground=v;TextSettingsChanged();});
                    map["gww_text_shadow_color"]=ColorButton(Settings.TextShadowColor,v=>{Settings.TextShadowColor=v;TextSettingsChanged();});
                    map["gww_text_glow_color"]=ColorButton(Settings.TextGlowColor,v=>{Settings.TextGlowColor=v;TextSettingsChanged();});
                    // Offers glow radii 0 to 10 as strings; the handler below writes a radius only
                    // when the selection parses as an integer.
                    var glow=Ui.Combo(Enumerable.Range(0,11).Select(n=>n.ToString()),Settings.TextGlowRadius.ToString(),180);
                    glow.SelectionChanged+=(_,_)=>{if(int.TryParse(glow.SelectedItem?.ToString(),out int v)){Settings.TextGlowRadius=v;TextSettingsChanged();}};
                    map["gww_text_glow_radius"]=glow;
                    var textPreview=new TextMessageDisplay();
                    textPreview.Configure(Settings.Text,Settings);
                    // The preview is wrapped in a Viewbox so the message scales uniformly to
                    // whatever cell the layout gives it.
                    map["gww_text_preview2"]=new Viewbox{Child=textPreview,Stretch=Stretch.Uniform};break;
                case "Bingo":
                    foreach(var n in new[]{"rbingo_newgame","New Game","RBingoCall","Call","RBingoClaim","Claim","ShowRBingo","Show","rbingo_close_shown","Close Display","rbingo_quit","Quit"}.Chunk(2))map[n[0]]=legacyControls[n[1]];
                    map["DoubleBufferedTableLayoutPanel_flashboard"]=hostBoard;map["RBingoLastcalled"]=numberLast;map["RBingoCount"]=numberedCount!;
                    map["rbingo_called_numbers"]=numberedHistory!;map["TableLayoutBingoPattern"]=numberPattern!;map["RBingoAuto_checkBox"]=autoCall;
                    // Changing the pattern refills the remaining numbers before redrawing, so the
                    // draw pool matches the new pattern.
                    map["RBingo_NumericUpDown"]=callDelay;var patternBox=Ui.Combo(NumberPatterns.Values.Keys,Settings.NumberPattern,180);patternBox.SelectionChanged+=(_,_)=>{Settings.NumberPattern=patternBox.SelectedItem!.ToString()!;RefillRemainingNumbers();DrawNumbers();};map["RBingo_patterns"]=patternBox;
                    map["RBingo_animate_calls_checkbox"]=Option("Animate Calls",Settings.CallAnimation,v=>Settings.CallAnimation=v);
                    map["RBingo_animate_calls_delay"]=NumberOption(Settings.AnimationSeconds,v=>Settings.AnimationSeconds=v,0,30);
                    map["rbingo_playsounds"]=Option("Sound Effects",Settings.SoundEffects,v=>Settings.SoundEffects=v);
                    // Marking pattern cells also refills and redraws, like a pattern change.
                    var mark=Ui.Check("Mark flashboard pattern cells",Settings.MarkNumberPattern);mark.Click+=(_,_)=>{Settings.MarkNumberPattern=mark.IsChecked==true;RefillRemainingNumbers();DrawNumbers();};map["rbingo_display_flashboard_patterns"]=mark;
                    string[] numberKeys={"rbingo_pattern_not_selected","rbingo_pattern_background","rbingo_pattern_selected","rbingo_letters_background","rbingo_letters_fore","rbingo_screen_background","rbingo_not_called_background","rbingo_not_called_fore","rbingo_callcount_background","rbingo_callcount_fore","rbingo_lastcalledbox_background","rbingo_lastcalledbox_fore","rbingo_lastcalled_background","rbingo_prev_called_background","rbingo_prev_called_fore","rbingo_last_called_fore","rbingo_background"};
                    // A colour missing from NumberColors defaults by key suffix:
                    // rbingo_letters_fore starts Black, rbingo_letters_background starts White.
                    // Each change is stored under its key and the board is redrawn.
                    foreach(var key in numberKeys)map[key]=ColorButton(Settings.NumberColors.GetValueOrDefault(key,key.EndsWith("fore")?"Black":"White"),v=>{Settings.NumberColors[key]=v;DrawNumbers();});
                    MapMusic(map,"rbingo");break;
                case "Music":
                    foreach(var n in new[]{"PlayerFolder","Folder","PlayerPrevious","Previous","PlayerPlay","Play","PlayerNext","Next","PlayerPause","Pause","PlayerStop","Stop","fade_options","Fade Options","player_save_playlist","Save Playlist","player_open_playlist","Open Playlist"}.Chunk(2))map[n[0]]=legacyControls[n[1]];
                    map["PlayerFolderListBox"]=folderTracks;map["PlayerPlaylistListBox"]=playlist;map["search_music"]=musicSearch;map["play_position_label1"]=musicNow;
                    Wire(folderTracks,"Add All","Add Selected");Wire(playlist,"Remove All","Remove Selected");
                    map["player_playlist_random"]=Ui.Button("Shuffle Tracks",()=>{System.Random.Shared.Shuffle(CollectionsMarshal.AsSpan(Settings.Playlist));RefreshPlaylist();});
                    map["use_subfolders"]=Option("Use Subfolders",Settings.MusicSubfolders,v=>Settings.MusicSubfolders=v);
                    // The slider works in 0 to 100 while the setting and player use 0 to 1; a
                    // slider value of 75 stores 0.75. Until MusicVolume is set, the general Volume
                    // gives the start value.
                    var musicVolume=new Slider{Minimum=0,Maximum=100,Value=(Settings.MusicVolume??Settings.Volume)*100};musicVolume.ValueChanged+=(_,_)=>musicAudio.Volume=(Settings.MusicVolume=musicVolume.Value/100).Value;map["player_vol"]=musicVolume;
                    // Maximum is kept at least 1, so a zero duration still gives a valid bar.
                    var musicProgress=new ProgressBar();musicAudio.Progress+=(progress,duration)=>{musicProgress.Maximum=Math.Max(1,duration);musicProgress.Value=progress;};
                    map["PlayerProgressBar"]=musicProgress;
                    var playlistName=Ui.Input(Settings.PlaylistName,180);
                    playlistName.TextChanged+=(_,_)=>Settings.PlaylistName=playlistName.Text;
                    map["playlist_name_label"]=playlistName;
                    // Moves the selection forward with wrap-around: with 5 tracks, index 4 goes to
                    // 0, and with no selection (-1) the first track is chosen.
                    map["music_search_next"]=Ui.Button(">",()=>{var tracks=folderTracks.Items.Cast<Track>().ToList();if(tracks.Count>0)folderTracks.SelectedIndex=(folderTracks.SelectedIndex+1)%tracks.Count;});
                    musicSearchField.FontSize=12;map["music_search_panel"]=musicSearchField;map["music_playlist_number_tracks"]=playlistCount;map["music_search_count"]=musicSearchCount;break;
                case "Jukebox Bingo":
                    foreach(var n in new[]{"Quit_Bingo","Quit","BingoOptions_button","Options","veri_bingo","Verify"}.Chunk(2))map[n[0]]=legacyControls[n[1]];
                    map["Start_Next_Bingo"]=start;map["display_onoff_Bingo"]=display;map["grid_cells"]=size;map["ComboBox5"]=pattern;
                    map["show_grid_bingo"]=showPattern;map["ProgressBar_Bingo"]=progress;map["Label1"]=gameLog;map["Label_Bingo_Answer"]=answer;
                    auto.Content="Auto-Play";map["RadioButton_AutoPlay_Bingo"]=auto;
                    // The manual radio has its own group, so it and the Auto-Play radio are kept
                    // opposite by the two handlers below instead of by WPF grouping.
                    map["RadioButton_ManualPlay_Bingo"]=Radio("Manual Advance","jukebox-advance",auto.IsChecked!=true,()=>auto.IsChecked=false);
                    auto.Unchecked+=(_,_)=>((RadioButton)map["RadioButton_ManualPlay_Bingo"]).IsChecked=true;
                    auto.Checked+=(_,_)=>((RadioButton)map["RadioButton_ManualPlay_Bingo"]).IsChecked=false;
                    // Single throws unless the original tab holds exactly one slider.
                    map["TrackBar_Bingo"]=previous.OfType<Slider>().Single();
                    map["Invert_Bingo"]=Ui.Button("Invert Screen",InvertLegacyBingo);break;
                case "SlideShow":
                    foreach(var n in new[]{"sideshow_selectfolder","Folder","slideshow_previous","Previous","slideshow_start","Start","slideshow_next","Next","slideshow_pause","Pause","slideshow_stop","Stop","slide_clock_start","Start Clock"}.Chunk(2))map[n[0]]=legacyControls[n[1]];
                    map["SlideShowFolderListBox"]=slideFolder;map["SlideShowSelectedListBox"]=slideSelected;Wire(slideFolder,"Add All","Add Selected");Wire(slideSelected,"Remove All","Remove Selected");
                    map["slideshow_preview_image"]=slidePreview;map["slideshow_inputtime"]=inputs[0];map["loop_slides"]=checks[0];map["slide_clock_DateTimePicker"]=inputs[1];map["slide_clock_game"]=inputs[2];map["slide_clock_endtext"]=inputs[3];
                    map["slideshow_random"]=Ui.Button("Shuffle Slide Order",()=>{System.Random.Shared.Shuffle(CollectionsMarshal.AsSpan(Settings.Slides));slideSelected.Items.Refresh();SyncSlideshowSelection();Save();});
                    // Selecting a file in the folder list previews it through SetSlidePreview.
                    var answers=new ListBox();map["slideshow_answers_lb"]=answers;slideFolder.ItemsSource=slidePaths;slideFolder.SelectionChanged+=(_,_)=>SetSlidePreview(slideFolder.SelectedIndex);
                    // Monitor 2 shows as chosen for any Monitor value other than 0.
                    map["showslide_screen1"]=Radio("Monitor 1","slide-monitor",Settings.Monitor==0,()=>Settings.Monitor=0);map["showslide_screen2"]=Radio("Monitor 2","slide-monitor",Settings.Monitor!=0,()=>Settings.Monitor=1);
                    map["clock_backcolor"]=ColorButton(Settings.ClockBackground,v=>Settings.ClockBackground=v);map["clock_forecolor"]=ColorButton(Settings.ClockForeground,v=>Settings.ClockForeground=v);
                    map["slide_background_color"]=ColorButton(Settings.SlideBackground,ChangeSlideBackground);map["slide_clock_text"]=Ui.Label("",14);break;
                case "TieBreaker":
                    // The tab's original Start and Stop buttons are captured here so the combined
                    // button below can trigger their handlers.
                    var originalStart=legacyControls["Start"];var originalStop=legacyControls["Stop"];
                    // One button toggles the run: while tieTimer is enabled it raises Stop,
                    // otherwise it raises Start and relabels itself. The relabel looks up tb_start
                    // in legacyControls at click time, after the layout has registered it. Close
                    // Display stops the flash and shows tieResult.
                    var tieStart=Ui.Button("Start",()=>{if(tieTimer.IsEnabled)originalStop.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));else{originalStart.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));((Button)legacyControls["tb_start"]).Content="Stop";}});map["tb_start"]=tieStart;map["tb_closedisplay"]=Ui.Button("Close Display",()=>{HideAudience();tieFlashTimer.Stop();tieValue.Text=tieResult;});
                    map["GLabel1"]=tieValue;map["tb_flash"]=checks[1];map["tb_loop_combo"]=combos[1];map["tb_instant_stop_combo"]=combos[2];map["tb_slow_stop_combo"]=combos[3];
                    // The radios mirror the first original check box, which stays the stored form
                    // of the slow-stop choice alongside Settings.TieSlowStop.
                    map["tb_stop_slowly"]=Radio("Stop Slowly","tie-stop",checks[0].IsChecked==true,()=>{checks[0].IsChecked=true;Settings.TieSlowStop=true;});map["tb_stop_instantly"]=Radio("Stop Instantly","tie-stop",checks[0].IsChecked!=true,()=>{checks[0].IsChecked=false;Settings.TieSlowStop=false;});
                    // Builds tb_style_light and tb_style_dark; each radio writes the style to
                    // Settings and also selects it in the first original combo.
                    foreach(var shade in new[]{"light","dark"}){string style=shade=="light"?"Light":"Dark";map["tb_style_"+shade]=Radio(style,"tie-style",Settings.TieStyle==style,()=>{Settings.TieStyle=style;combos[0].SelectedItem=style;});}
                    // The colour buttons keep the original text boxes in step with Settings, since
                    // the buttons start from those boxes' text.
                    map["tb_run_fore_color"]=ColorButton(inputs[0].Text,v=>{Settings.TieRunColor=v;inputs[0].Text=v;});map["tb_end_fore_color"]=ColorButton(inputs[1].Text,v=>{Settings.TieEndColor=v;inputs[1].Text=v;});
                    foreach(var n in new[]{"tb_music_play","Music Play","tb_music_next","Music Next","tb_music_pause","Music Pause","tb_music_stop","Music Stop"}.Chunk(2))map[n[0]]=legacyControls[n[1]];break;
                case "Music Validate":
                    foreach(var n in new[]{"Folder_Button","Browse","Validate_Button","Validate","Play_Button","Play Selected"}.Chunk(2))map[n[0]]=legacyControls[n[1]];
                    map["mp3_validate_path"]=inputs[0];map["mp3_validate_subfolders"]=checks[0];map["DataGridView1"]=previous.OfType<ListBox>().Single();map["EditTag_Button"]=Ui.Button("Edit Tag",EditSelectedTag);break;
                case "Create Slide Content":
                    BuildLegacySlideCreation(map);break;
            }
            // The reused controls are moved into the new layout, and a WPF element can have only
            // one parent, so they are detached and the tab's content is cleared before building.
            Detach(previous);item.Content=null;
            // The layout file supplies the arrangement and the map supplies the elements.
            // rootNames[i] chooses which stored root becomes this tab.
            var layout=new LegacyLayout(map,"legacy-layout.json");var root=layout.Build(rootNames[i]);
            root.Margin=new(0);root.HorizontalAlignment=HorizontalAlignment.Stretch;
            // The root is given a fixed 1256 by 653 design size, and the Viewbox below scales it
            // to the tab.
            root.VerticalAlignment=VerticalAlignment.Stretch;root.Width=1256;root.Height=653;
            // Only the first tab gets a background, and only if it is a Grid and the image file
            // exists beside the program.
            if(i==0&&root is Grid home){string bg=System.IO.Path.Combine(AppContext.BaseDirectory,"Assets","TabPage0.BackgroundImage.png");if(System.IO.File.Exists(bg))home.Background=new ImageBrush(Ui.Bitmap(bg)){Stretch=Stretch.Uniform};}
            // On the Bingo tab, a settings button is added at column 5, row 4 of the lower grid.
            // Colour swatch buttons, picked by rbingo_ keys ending in fore or background or
            // containing selected, are shrunk to 26 by 26.
            if(title=="Bingo"){var lower=(Grid)layout.Elements["DoubleBufferedTableLayoutPanel40"];var button=Ui.Button("Bingo Settings",()=>CreateNumberSettings().ShowDialog());button.Margin=new(3);button.FontSize=18;button.FontWeight=FontWeights.Bold;Grid.SetColumn(button,5);Grid.SetRow(button,4);lower.Children.Add(button);layout.Elements["BingoSettings"]=button;foreach(var pair in map.Where(p=>p.Value is Button&&p.Key.StartsWith("rbingo_")&&(p.Key.EndsWith("fore")||p.Key.EndsWith("background")||p.Key.Contains("selected")))){pair.Value.Width=26;pair.Value.Height=26;}}
            var viewbox=new Viewbox{Child=root,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top};item.Content=viewbox;
            // Layout elements are added under their legacy names, so later lookups find them
            // alongside the caption entries.
            LegacyPages[title]=layout;foreach(var pair in layout.Elements)legacyControls[pair.Key]=pair.Value;
        }
        // These colours are applied once after all tabs are built, because the controls may have
        // been rehosted during the loop.
        auto.Foreground=showPattern.Foreground=Brushes.White;gameLog.Background=Brushes.Black;gameLog.Foreground=Brushes.White;
        answer.Background=Brushes.Black;answer.Foreground=Ui.Brush(Settings.Foreground);DrawNumbers();
    }
    /// <summary>
    /// Gives a list a context menu whose items raise Click on the legacy buttons with the given
    /// captions. Each caption is resolved when Wire runs, so it binds to the button registered for
    /// the tab being built.
    /// </summary>
    private void Wire(ListBox list,params string[] captions)
    {
        var menu=new ContextMenu();
        foreach(var caption in captions){var source=legacyControls[caption];var item=new MenuItem{Header=caption};item.Click+=(_,_)=>source.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));menu.Items.Add(item);}
        list.ContextMenu=menu;
    }
    private void SetSlidePreview(int index)
    {
        // Nothing is previewed for a negative index, while a slide is active or opening, for a
        // non-string item, or for an MP4.
        if(index<0||activeSlidePath!=null||slideOpening!=null||slideFolder.Items[index] is not string path||IsMp4(path))return;
        Guard(()=>slidePreview.Source=Ui.Bitmap(path));
    }
    private void EditSelectedTag()
    {
        // Finds the results list through the rebuilt Music Validate layout, so this only works
        // after RestoreLegacyLayouts has run.
        var results=(ListBox)LegacyPages["Music Validate"].Elements["DataGridView1"];
        // Needs both a selected Track and a List<Track> source, because the edited entry is
        // replaced in that list by index.
        if(results.SelectedItem is not Track selected||results.ItemsSource is not List<Track> tracks)return;
        if(IsProtected(selected.Path))throw new InvalidOperationException("Copy media out of the supplied legacy folder before editing its tags.");
        var artist=Ui.Input(selected.Artist,260);var title=Ui.Input(selected.Title,260);bool save=false;
        // The owner is set only when this window is visible. The cast below assumes Ui.Dialog
        // hosts the supplied content in a ScrollViewer.
        var dialog=Ui.Dialog("Edit Tag",new Grid(),420,260);if(IsVisible)dialog.Owner=this;
        ((ScrollViewer)dialog.Content).Content=Ui.Stack(Ui.Label("Artist"),artist,Ui.Label("Title"),title,Ui.Row(Ui.Button("Save",()=>{save=true;dialog.Close();}),Ui.Button("Cancel",dialog.Close)));
        // Only the Save button sets save; Cancel or closing the window leaves the tags untouched.
        dialog.ShowDialog();if(!save)return;
        // The file is re-read after saving so the list shows the tags as written.
        MediaCatalog.SaveTags(selected.Path,artist.Text,title.Text);tracks[tracks.IndexOf(selected)]=MediaCatalog.Read(selected.Path,true);
        // Clearing and resetting ItemsSource makes the list show the replaced entry.
        results.ItemsSource=null;results.ItemsSource=tracks;status.Text="Tag Updated";
    }
    /// <summary>
    /// Adds Play, Next, Pause and Stop music buttons under names built from the prefix, e.g.
    /// "rbingo" gives rbingo_music_play.
    /// </summary>
    private void MapMusic(Dictionary<string,FrameworkElement> map,string prefix)
    {
        // With no current track (musicIndex below 0), Play starts the next track; otherwise it
        // toggles pause.
        map[prefix+"_music_play"]=Ui.Button("Play",()=>{if(musicIndex<0)MusicNext();else musicAudio.TogglePause();});
        map[prefix+"_music_next"]=Ui.Button("Next",MusicNext);
        map[prefix+"_music_pause"]=Ui.Button("Pause",musicAudio.TogglePause);
        map[prefix+"_music_stop"]=Ui.Button("Stop",musicAudio.Stop);
    }
}
