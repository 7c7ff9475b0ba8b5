/*
 * Builds the laptop layout of the main window and adds a card-watch ribbon docked at the top.
 * Existing controls are taken from the legacy pages and placed into new grids for the home, text
 * and slideshow tabs; each is passed through Rehome first, because a WPF element can have only one
 * parent. The ribbon shows the captions that CardWatch.Analyze returns for the loaded validation
 * set and the current game. A three-second timer rotates those captions while the bar is visible
 * and holds more than one alert. FitLaptopDialog caps a dialog's size to the work area and wraps
 * oversized content in a Viewbox that only shrinks.
 */
using System.Reflection; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using JukeboxBingo.Core; namespace JukeboxBingo.Wpf; public partial class MainWindow:Window
{
 /// <summary>
 /// Placeholder text that RefreshCardRibbon replaces. The ribbon stays on one line and ends in an
 /// ellipsis, so a long list of alerts never makes the bar taller.
 /// </summary>
 readonly TextBlock cardRibbon=new(){Text="•  Load a card file to watch nearly-complete cards",TextTrimming=TextTrimming.CharacterEllipsis,TextWrapping=TextWrapping.NoWrap,Foreground=Ui.Brush("#245380"),FontSize=15,FontWeight=FontWeights.SemiBold,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Center};
 readonly Border cardWatchBar=new(){Background=Ui.Brush("#edf5ff"),BorderBrush=Ui.Brush("#a8c9ee"),BorderThickness=new(0,0,0,2),Padding=new(16,7,16,7),MinHeight=48};
 /// <summary>
 /// Calls RotateCardRibbon every three seconds. UpdateRibbonTimer starts and stops it, and closing
 /// the window also stops it.
 /// </summary>
 readonly System.Windows.Threading.DispatcherTimer cardRibbonTimer=new(){Interval=TimeSpan.FromSeconds(3)};
 /// <summary>
 /// RotateCardRibbon reorders this list in place, and RefreshCardRibbon replaces it with a new
 /// analysis.
 /// </summary>
 List<CardAlert> cardAlerts=[];
 /// <summary>
 /// Caps how many captions are joined into the ribbon. With 25 alerts only the first 18 in the
 /// current order are shown, and rotation brings the other seven into view over time.
 /// </summary>
 const int RibbonVisibleAlerts=18;
 public readonly Dictionary<string,LegacyLayout> LegacyPages;
 TextBlock numberedCount;
 TextBlock numberedHistory;
 UniformGrid numberPattern;
 readonly Dictionary<string,FrameworkElement> legacyControls;
 public readonly Store Store;
 public JukeboxBingo.Core.Settings Settings;
 public GameState Game;
 readonly TabControl tabs;
 readonly Dictionary<string,TabItem> pages;
 readonly Audio gameAudio;
 readonly Audio musicAudio;
 readonly Audio soundAudio;
 readonly Audio voiceAudio;
 AudienceClient audience;
 readonly TextBlock answer;
 readonly TextBlock status;
 readonly TextBlock musicNow;
 readonly TextBlock numberLast;
 readonly TextBox gameLog;
 readonly Button start;
 readonly Button display;
 readonly ComboBox size;
 readonly ComboBox pattern;
 readonly ComboBox playType;
 readonly RadioButton auto;
 readonly CheckBox showPattern;
 readonly ProgressBar progress;
 readonly Image videoPreview;
 readonly UniformGrid hostPattern;
 readonly ListBox folderTracks;
 readonly ListBox playlist;
 readonly CheckBox shuffleMusic;
 readonly ComboBox musicSearchField;
 readonly TextBox musicSearch;
 readonly TextBlock playlistCount;
 readonly TextBlock musicSearchCount;
 List<JukeboxBingo.Core.Track> catalog;
 int musicIndex;
 readonly TextBox text;
 ListBox slideFolder;
 ListBox slideSelected;
 List<string> slidePaths;
 int slideIndex;
 readonly Image slidePreview;
 readonly System.Windows.Threading.DispatcherTimer slideTimer;
 readonly System.Windows.Threading.DispatcherTimer numberTimer;
 readonly System.Windows.Threading.DispatcherTimer tieTimer;
 readonly System.Windows.Threading.DispatcherTimer clockTimer;
 readonly List<int> numbers;
 List<int> remainingNumbers;
 int numberCallGeneration;
 bool animating;
 bool tieSlowing;
 readonly TextBlock tieValue;
 DateTime clockTarget;
 CardSet verification;
 int? openingTrack;
 bool loadingTracks;
 bool closed;
 bool gameLoaded;
 bool updating;
 bool jukeboxAudience;
 string audienceMode;
 readonly CheckBox autoCall;
 readonly TextBox callDelay;
 readonly UniformGrid hostBoard;
 System.Threading.CancellationTokenSource rollCancellation;
 IsolatedSlideVideo slideVideo;
 IsolatedSlideVideo stagedSlideVideo;
 SlideshowImage slideImage;
 Border slidePreviewBackground;
 System.Threading.CancellationTokenSource slideOpening;
 int? requestedSlideIndex;
 readonly System.Diagnostics.Stopwatch slideElapsed;
 bool slideVideoEnded;
 bool slidePaused;
 bool slideAutoAdvance;
 string activeSlidePath;
 ResourceDictionary modernTheme;
 bool modernDark;
 Button modernThemeButton;
 CardSet numberedVerification;
 bool numberGameStarted;
 readonly Dictionary<string,string> pageStatus;
 readonly System.Windows.Threading.DispatcherTimer roundTimer;
 readonly TextBlock elapsedGameTime;
 Button progressivePlanButton;
 TextBlock progressivePlanSummary;
 readonly TextBox songNotes;
 Viewbox customPatternCard;
 readonly System.Windows.Threading.DispatcherTimer tieFlashTimer;
 string tieResult;
 string clockGame;
 string clockEnd;
 /// <summary>
 /// The row has an auto-width label column and a star column, so the ribbon fills whatever width is
 /// left. Running this twice would attach the tab and tick handlers twice.
 /// </summary>
 void BuildCardWatch(DockPanel root){var row=new Grid();row.ColumnDefinitions.Add(new(){Width=GridLength.Auto});row.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});row.Children.Add(new TextBlock{Text="CARD WATCH",Foreground=Ui.Brush("#245988"),FontSize=15,FontWeight=FontWeights.Bold,Margin=new(0,0,16,0),VerticalAlignment=VerticalAlignment.Center});Grid.SetColumn(cardRibbon,1);row.Children.Add(cardRibbon);cardWatchBar.Child=row;DockPanel.SetDock(cardWatchBar,Dock.Top);root.Children.Add(cardWatchBar);tabs.SelectionChanged+=TabsSelectionChanged;cardRibbonTimer.Tick+=(_,_)=>RotateCardRibbon();Closed+=(_,_)=>cardRibbonTimer.Stop();}
 /// <summary>
 /// Rotation only makes sense when the bar can be seen and there are at least two captions to cycle
 /// through.
 /// </summary>
 void UpdateRibbonTimer(){if(cardWatchBar.Visibility==Visibility.Visible&&cardAlerts.Count>1)cardRibbonTimer.Start();else cardRibbonTimer.Stop();}
 /// <summary>
 /// Moves the first alert to the end and redraws the ribbon. For example, alerts A, B, C become B,
 /// C, A, shown as "B | C | A". With zero or one alert, the text is left as it is.
 /// </summary>
 public void RotateCardRibbon(){if(cardAlerts.Count<=1)return;var first=cardAlerts[0];cardAlerts.RemoveAt(0);cardAlerts.Add(first);cardRibbon.Text=string.Join("     |     ",cardAlerts.Take(RibbonVisibleAlerts).Select(a=>a.Caption));}
 public string CardWatchText=>cardRibbon.Text;
 /// <summary>
 /// The ribbon text is chosen in this order: a prompt when no validation set is loaded, then a
 /// message when there are no alerts, otherwise the joined captions. UpdateRibbonTimer runs last so
 /// the timer matches the new alert count.
 /// </summary>
 void RefreshCardRibbon(){cardAlerts=CardWatch.Analyze(verification,Game);cardRibbon.Text=verification is null?"Load a validation file to watch cards.":cardAlerts.Count==0?"No cards are one song away.":string.Join("     |     ",cardAlerts.Take(RibbonVisibleAlerts).Select(a=>a.Caption));UpdateRibbonTimer();}
 public bool GamePlaybackActive=>gameAudio.Playing;
 public double GamePlaybackPosition=>gameAudio.Position;
 /// <summary>
 /// Unchecks auto and checks the legacy manual-play button, but only if that element is a
 /// RadioButton. The dictionary indexer throws if the page or key is missing.
 /// </summary>
 void SetManualAdvance(){auto.IsChecked=false;if(LegacyPages["Jukebox Bingo"].Elements["RadioButton_ManualPlay_Bingo"] is RadioButton manual)manual.IsChecked=true;}
 /// <summary>
 /// Returns false and changes nothing when no game is loaded. Otherwise it switches to manual
 /// advance, pauses game audio, sets the start button back to "Play", refreshes the song and saves.
 /// </summary>
 bool BeginCardVerification(){if(!gameLoaded)return false;SetManualAdvance();gameAudio.Pause();start.Content="Play";RefreshSong();Save();return true;}

 // Detach a control from its old host and reset its size so that it can be
 // arranged again in a WPF Grid.
 static FrameworkElement Rehome(FrameworkElement item){switch(item.Parent){case Panel panel:panel.Children.Remove(item);break;case Decorator decorator:decorator.Child=null;break;case ContentControl content:content.Content=null;break;}item.Width=item.Height=double.NaN;item.MinWidth=item.MinHeight=0;item.Margin=new(3);item.HorizontalAlignment=HorizontalAlignment.Stretch;item.VerticalAlignment=VerticalAlignment.Stretch;return item;}
 /// <summary>
 /// Column defaults to 0 and span to 1, so a call with just a row places the item in the first
 /// column.
 /// </summary>
 static void Cell(Grid grid,FrameworkElement item,int row,int column=0,int span=1){Grid.SetRow(item,row);Grid.SetColumn(item,column);Grid.SetColumnSpan(item,span);grid.Children.Add(item);}
 /// <summary>
 /// The bold 15-point title is docked on top. The content is the last DockPanel child, so it fills
 /// the rest of the bordered box.
 /// </summary>
 static Border Titled(string title,FrameworkElement content){var panel=new DockPanel();var label=Ui.Label(title,15);label.FontWeight=FontWeights.SemiBold;DockPanel.SetDock(label,Dock.Top);panel.Children.Add(label);panel.Children.Add(content);return new(){Margin=new(4),Padding=new(6),BorderBrush=Ui.Brush("#506070"),BorderThickness=new(1),CornerRadius=new(4),Child=panel};}
 /// <summary>
 /// Sets the input to the given width, 140 by default, and to a height of 30, then stacks it under
 /// a 12-point label.
 /// </summary>
 static FrameworkElement Field(string label,FrameworkElement input,double width=140){input.Width=width;input.Height=30;input.VerticalAlignment=VerticalAlignment.Center;var stack=new StackPanel{Margin=new(0,0,8,4)};stack.Children.Add(Ui.Label(label,12));stack.Children.Add(input);return stack;}

 // Keep the original control instances. Only their parents change.
 void RestoreLaptopPages()
 {
  // The glow radius is zeroed here, and BuildLaptopText hides every glow control, so the glow
  // stays off in this layout.
  Settings.TextGlowRadius=0;
  BuildLaptopHome();
  BuildLaptopText();
  BuildLaptopSlides();
  CleanTieBreakerControls();
  InitializePageStatus();
 }

 void CleanTieBreakerControls()
 {
 // These controls stay in the visual tree but are collapsed: the music panel and tb_style_1
 // through tb_style_6.
 var page=LegacyPages["TieBreaker"].Elements;
 page["tb_music_DoubleBufferedTableLayoutPanel59"].Visibility=Visibility.Collapsed;
 foreach(var i in Enumerable.Range(1,6))page["tb_style_"+i].Visibility=Visibility.Collapsed;
 }

 void BuildLaptopHome()
 {
 // If the logo file is missing, the image's Source is null and it shows nothing.
 var logo=Path.Combine(AppContext.BaseDirectory,"Assets","a_main_logo_stacked.png");
 Image image=new(){Name="HomeLogo",Source=File.Exists(logo)?Ui.Bitmap(logo):null,Margin=new(20,3,20,3),Stretch=System.Windows.Media.Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Stretch};
  // Uses the informational version first, then the assembly version, and finally "Unknown".
  var information=typeof(MainWindow).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
   ?? typeof(MainWindow).Assembly.GetName().Version?.ToString()
   ?? "Unknown";
  // Drops the build metadata after '+'. For example, "2.1.0+abc123" becomes "2.1.0".
  var currentVersion=information.Split('+')[0];
  var version=(TextBlock)Rehome(LegacyPages["Main"].Elements["version_label"]);
  version.Text="Version "+currentVersion;
  version.Margin=new(10,0,10,6);
  version.HorizontalAlignment=HorizontalAlignment.Left;
  version.TextAlignment=TextAlignment.Left;
 // The version is docked at the bottom first, the print buttons sit above it, and the logo is
 // added last so it fills the remaining space.
 DockPanel content=new();
  DockPanel.SetDock(version,Dock.Bottom);
  content.Children.Add(version);
  var print=Ui.Row(Rehome(legacyControls["Print Jukebox Cards"]),Rehome(legacyControls["Print Bingo Cards"]));
  print.HorizontalAlignment=HorizontalAlignment.Center;
  DockPanel.SetDock(print,Dock.Bottom);
  content.Children.Add(print);
  content.Children.Add(image);
  Border holder=new(){Tag="HomeLogoSurface",Child=content};
  // A resource reference is used so the background follows PageBrush whenever the theme dictionary
  // changes.
  holder.SetResourceReference(Border.BackgroundProperty,"PageBrush");
  pages["Main"].Content=holder;
 }
 void BuildLaptopText()
 {
 // Two equal columns and three rows: header buttons, formatting, and a star-sized row for the
 // message and its preview.
 var page=LegacyPages["Text"].Elements;Grid grid=new(){Margin=new(8)};
  grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});grid.RowDefinitions.Add(new(){Height=GridLength.Auto});grid.RowDefinitions.Add(new(){Height=GridLength.Auto});grid.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});
  // Detaches the control with this id from its legacy page. An unknown id throws.
  FrameworkElement Take(string id)=>Rehome(page[id]);
  // Hides every control whose key contains "glow", in any letter case, to match the zeroed glow
  // radius.
  foreach(var pair in page.Where(x=>x.Key.Contains("glow",StringComparison.OrdinalIgnoreCase)))pair.Value.Visibility=Visibility.Collapsed;
  // The header spans both columns, and each button gets the same minimum width and height.
  var header=new WrapPanel();foreach(var id in new[]{"gww_text_folder","gww_text_play","gww_text_stop","gww_text_save"}){var c=Take(id);c.MinWidth=85;c.Height=34;header.Children.Add(c);}Cell(grid,header,0,0,2);
  // Each colour picker is a fixed 44-pixel swatch. The shadow toggle is added on its own and
  // centred vertically so it lines up with the labelled fields.
  var format=new WrapPanel();var font=Take("gww_text_fontnamecombo");format.Children.Add(Field("Font",font,175));format.Children.Add(Field("Size",Take("gww_text_fontsize_ComboBox"),70));format.Children.Add(Field("Alignment",Take("gww_text_preview_align_combo"),145));format.Children.Add(Field("Text color",Take("gww_text_fore_color"),44));format.Children.Add(Field("Background",Take("gww_text_back_color"),44));format.Children.Add(Field("Shadow color",Take("gww_text_shadow_color"),44));var shadow=Take("gww_text_shadow_onoff");shadow.VerticalAlignment=VerticalAlignment.Center;format.Children.Add(shadow);Cell(grid,format,1,0,2);
  // The message box goes in the left column and the audience preview in the right. The vertical
  // scrollbar appears only when needed, and the horizontal one is disabled.
  var message=(TextBox)Take("gww_text");message.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;message.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;message.MinHeight=80;Cell(grid,Titled("Message",message),2,0,1);Cell(grid,Titled("Audience preview",Take("gww_text_preview2")),2,1,1);
  pages["Text"].Content=grid;
 }
 void BuildLaptopSlides()
 {
 // Three rows: playback controls, a star-sized row for the lists and preview, and the countdown.
 var page=LegacyPages["SlideShow"].Elements;FrameworkElement Take(string id)=>Rehome(page[id]);Grid grid=new(){Margin=new(8)};
  grid.RowDefinitions.Add(new(){Height=GridLength.Auto});grid.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});grid.RowDefinitions.Add(new(){Height=GridLength.Auto});
  // Buttons get a minimum width of 65; other controls, such as the check boxes, get no minimum.
  var controls=new WrapPanel();foreach(var id in new[]{"sideshow_selectfolder","slideshow_previous","slideshow_start","slideshow_next","slideshow_pause","slideshow_stop","slideshow_random","loop_slides"}){var c=Take(id);c.Height=32;c.MinWidth=c is Button?65:0;controls.Children.Add(c);}controls.Children.Add(Ui.Label("Seconds",14));var seconds=Take("slideshow_inputtime");seconds.Width=55;seconds.Height=30;controls.Children.Add(seconds);controls.Children.Add(Take("showslide_screen1"));controls.Children.Add(Take("showslide_screen2"));var slideBackground=Take("slide_background_color");slideBackground.Width=44;slideBackground.Height=28;controls.Children.Add(Ui.Label("Background",14));controls.Children.Add(slideBackground);Cell(grid,controls,0,0,1);
  // Three equal columns: folder list, selected slides, and preview.
  Grid trio=new();for(var i=0;i<3;i++)trio.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});Cell(trio,Titled("Folder — right-click to add",Take("SlideShowFolderListBox")),0,0);Cell(trio,Titled("Selected slides — right-click to remove",Take("SlideShowSelectedListBox")),0,1);
  Grid preview=new();preview.RowDefinitions.Add(new(){Height=new(2,GridUnitType.Star)});preview.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});
  // This wrapper is stored in a field, unlike the other wrappers. It takes its colour from
  // Settings.SlideBackground.
  slidePreviewBackground=new(){Background=Ui.Brush(Settings.SlideBackground),Child=Take("slideshow_preview_image")};
  // The preview rows split 2:1, giving the image twice the height of the answers list.
  Cell(preview,slidePreviewBackground,0);Cell(preview,Take("slideshow_answers_lb"),1);Cell(trio,Titled("Preview",preview),0,2);Cell(grid,trio,1,0,1);
  // The date control is cast to TextBox to set its font size. If it were any other type, the cast
  // would throw.
  var clock=new WrapPanel();var clockDate=Take("slide_clock_DateTimePicker");((TextBox)clockDate).FontSize=14;clock.Children.Add(Field("Finish date and time",clockDate,215));clock.Children.Add(Field("Game name",Take("slide_clock_game"),145));clock.Children.Add(Field("End text",Take("slide_clock_endtext"),145));var clockStart=Take("slide_clock_start");clockStart.Height=34;clockStart.VerticalAlignment=VerticalAlignment.Bottom;clock.Children.Add(clockStart);clock.Children.Add(Field("Back color",Take("clock_backcolor"),44));clock.Children.Add(Field("Text color",Take("clock_forecolor"),44));Cell(grid,Titled("Countdown",clock),2,0,1);
  pages["SlideShow"].Content=grid;
 }
 // Keep a dialog inside the work area, scaling its content down when it is too large.
 public static void FitLaptopDialog(Window window){if(window is MainWindow or AudienceWindow)return;FitLaptopDialog(window,SystemParameters.WorkArea.Width,SystemParameters.WorkArea.Height);}
 /// <summary>
 /// The size caps are always set. The content is only resized and wrapped when the window is too
 /// large or sizes itself to its content.
 /// </summary>
 public static void FitLaptopDialog(Window window,double availableWidth,double availableHeight)
 {
  // Leaves a 24-pixel margin but never goes below 200. For example, a 1366×728 work area gives
  // caps of 1342×704.
  var maxWidth=Math.Max(200,availableWidth-24);var maxHeight=Math.Max(200,availableHeight-24);
  window.MaxWidth=maxWidth;window.MaxHeight=maxHeight;
  // Returns early when the window is set to manual sizing and neither explicit dimension goes over
  // its cap, including when neither is set.
  if(!((double.IsFinite(window.Width)&&window.Width>maxWidth)||(double.IsFinite(window.Height)&&window.Height>maxHeight)||window.SizeToContent!=SizeToContent.Manual))return;
  // The width comes from the window's own width, else the content's width plus 30, else the cap.
  // The height line does the same with 50 added.
  var width=double.IsFinite(window.Width)?window.Width:((window.Content as FrameworkElement)?.Width is {} contentWidth&&double.IsFinite(contentWidth)?contentWidth+30:maxWidth);
  var height=double.IsFinite(window.Height)?window.Height:((window.Content as FrameworkElement)?.Height is {} contentHeight&&double.IsFinite(contentHeight)?contentHeight+50:maxHeight);
  // A DocumentViewer or Viewbox is left as it is rather than wrapped in another Viewbox.
  if(window.Content is FrameworkElement content&&content is not DocumentViewer and not Viewbox)
  {
   // The content is detached before the Viewbox takes it as a child. Content without a size gets
   // the window size minus 16 by 39, with at least 100 on each side.
   window.Content=null;content.Width=double.IsNaN(content.Width)?Math.Max(100,width-16):content.Width;content.Height=double.IsNaN(content.Height)?Math.Max(100,height-39):content.Height;
   // DownOnly shrinks content that is too large but never enlarges small content.
   window.Content=new Viewbox{Child=content,Stretch=System.Windows.Media.Stretch.Uniform,StretchDirection=StretchDirection.DownOnly};
  }
  // Manual sizing lets the explicit size take effect. For example, a width of 1500 against a 1342
  // cap becomes 1342, and the Viewbox scales the content to fit.
  window.SizeToContent=SizeToContent.Manual;window.Width=Math.Min(width,maxWidth);window.Height=Math.Min(height,maxHeight);window.WindowStartupLocation=WindowStartupLocation.CenterOwner;
 }
}
