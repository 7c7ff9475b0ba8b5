/*
 * Holds every operator option as a property bag with defaults. The groups are jukebox display,
 * text display, jukebox playback and claims, music player, 75-ball calling, slideshow, clock and
 * monitor, jukebox card printing, and the tie breaker. Print options for numbered cards live in
 * the nested NumberCardSettings. No property validates or clamps its value, so any range rules
 * belong to the code that writes or reads them. Each instance gets its own lists and dictionaries
 * from the initializers.
 */
using System.Collections.Generic;

namespace JukeboxBingo.Core;

/// <summary>Operator settings, saved as JSON in the store.</summary>
public sealed class Settings
{
    // Jukebox game display
    public string Background { get; set; } = "Black";
    public string Foreground { get; set; } = "White";
    public string BackgroundImage { get; set; } = "";
    public string CustomLogo { get; set; } = "";
    public string GameDisplayText { get; set; } = "Artist & Title";
    /// <summary>
    /// Unlike the other display colours, this one has no default and may be null.
    /// </summary>
    public string? GameArtistColor { get; set; }
    public bool GameTextShadow { get; set; } = true;
    public string GameShadowColor { get; set; } = "Black";
    // Text display
    public string Text { get; set; } = "";
    public string TextFont { get; set; } = "Arial";
    /// <summary>
    /// A double, so fractional sizes are allowed, unlike the integer glow radius below.
    /// </summary>
    public double TextSize { get; set; } = 48;
    public string TextBackground { get; set; } = "Black";
    public string TextForeground { get; set; } = "White";
    public string TextAlignment { get; set; } = "Middle Center";
    public bool TextShadow { get; set; }
    public string TextShadowColor { get; set; } = "Gray";
    public string TextGlowColor { get; set; } = "Yellow";
    /// <summary>
    /// Defaults to 0, in keeping with the shadow, which is also off by default.
    /// </summary>
    public int TextGlowRadius { get; set; }
    // Jukebox game playback and claims
    public string BingoFolder { get; set; } = "";
    public bool Subfolders { get; set; } = true;
    /// <summary>
    /// StartPercent and RandomStart both default to off. ClipSeconds and the fade lengths are in
    /// seconds.
    /// </summary>
    public double StartPercent { get; set; }
    public bool RandomStart { get; set; }
    public double ClipSeconds { get; set; } = 30;
    public bool FadeIn { get; set; }
    public bool FadeOut { get; set; }
    public bool FadeResume { get; set; }
    public double FadeInSeconds { get; set; } = 2;
    public double FadeOutSeconds { get; set; } = 2;
    public bool ReplayFromPause { get; set; }
    /// <summary>
    /// The jukebox volume defaults to 1. The music player keeps its own nullable MusicVolume.
    /// </summary>
    public double Volume { get; set; } = 1;
    public string InvalidCalls { get; set; } = "No Limit";
    public string WinnerSound { get; set; } = "Ta-Da!";
    public string LoserSound { get; set; } = "Computer No";
    public double MarginLeft { get; set; } = 10;
    public double MarginRight { get; set; } = 10;
    public double MarginTop { get; set; } = 10;
    public double MarginBottom { get; set; } = 10;
    public string BingoCardsFolder { get; set; } = "";
    /// <summary>
    /// The default plan has three distinct names, all in ProgressivePlay.AvailablePatterns, so
    /// ProgressivePlay.Start accepts it unchanged. A plan edited down to one name, or to repeated
    /// names, makes Start throw.
    /// </summary>
    public List<string> ProgressivePatternPlan { get; set; } = ["1 Line (H,V,D)", "X Pattern", "Blackout"];
    // Music player
    public string MusicFolder { get; set; } = "";
    public bool MusicSubfolders { get; set; } = true;
    public List<string> Playlist { get; set; } = [];
    public string PlaylistName { get; set; } = "playlist";
    /// <summary>
    /// Nullable with no default, unlike the jukebox Volume.
    /// </summary>
    public double? MusicVolume { get; set; }
    public bool MusicFadeStart { get; set; }
    public bool MusicFadePause { get; set; } = true;
    public bool MusicFadeOut { get; set; } = true;
    public double MusicFadeInSeconds { get; set; } = 2;
    public double MusicFadeOutSeconds { get; set; } = 2;
    // 75-ball Bingo
    public double NumberCallSeconds { get; set; } = 6;
    public bool VoiceCalls { get; set; } = true;
    public bool CallAnimation { get; set; } = true;
    public double AnimationSeconds { get; set; } = 2;
    public bool RollingBall { get; set; }
    public bool SoundEffects { get; set; } = true;
    public string NumberAnimationSound { get; set; } = "Chimes";
    /// <summary>
    /// "None" is the all-'0' entry in NumberPatterns.Values. NumberRules treats it, like any
    /// unknown name, as leaving every column active.
    /// </summary>
    public string NumberPattern { get; set; } = "None";
    /// <summary>
    /// While this is false, NumberRules.Allowed yields all numbers 1 to 75, whatever NumberPattern
    /// holds.
    /// </summary>
    public bool MarkNumberPattern { get; set; }
    /// <summary>
    /// The keys are fixed names and the values are colour text, either names or #hex. Each new
    /// Settings gets its own dictionary.
    /// </summary>
    public Dictionary<string, string> NumberColors { get; set; } = new()
    {
        ["rbingo_screen_background"] = "#E0E0E0", ["rbingo_background"] = "LightGray",
        ["rbingo_pattern_selected"] = "Lime", ["rbingo_pattern_not_selected"] = "Gainsboro",
        ["rbingo_pattern_background"] = "LightYellow", ["rbingo_letters_background"] = "Azure",
        ["rbingo_headers_background"] = "Azure", ["rbingo_letters_fore"] = "Black",
        ["rbingo_not_called_background"] = "#80FFFF", ["rbingo_not_called_fore"] = "Black",
        ["rbingo_callcount_background"] = "White", ["rbingo_callcount_fore"] = "Black",
        ["rbingo_lastcalledbox_background"] = "White", ["rbingo_lastcalledbox_fore"] = "Black",
        ["rbingo_lastcalled_background"] = "#FF8000", ["rbingo_last_called_fore"] = "Black",
        ["rbingo_prev_called_background"] = "Lime", ["rbingo_prev_called_fore"] = "Black",
    };
    /// <summary>
    /// A separate object with its own counts, fonts, margins and LastSet, independent of the
    /// jukebox card fields below.
    /// </summary>
    public NumberCardSettings NumberCards { get; set; } = new();
    // Slideshow, clock, monitor
    public string SlideFolder { get; set; } = "";
    public List<string> Slides { get; set; } = [];
    public double SlideSeconds { get; set; } = 5;
    public bool LoopSlides { get; set; }
    public bool ShuffleSlides { get; set; }
    public string SlideBackground { get; set; } = "Black";
    public string ClockBackground { get; set; } = "Black";
    public string ClockForeground { get; set; } = "White";
    /// <summary>
    /// Under Monitors.ForNumber, 1 is the first non-primary display and 0 is the primary.
    /// </summary>
    public int Monitor { get; set; } = 1;
    // Jukebox card printing
    public int PrintCount { get; set; } = 20;
    public int PrintSize { get; set; } = 5;
    public bool FreeSpace { get; set; } = true;
    public string CardDetail { get; set; } = "Artist + Title";
    public string CardHeader { get; set; } = "JUKEBOX BINGO";
    public string CardFooter { get; set; } = "";
    public double CardCellFont { get; set; } = 10;
    public double CardHeaderFont { get; set; } = 16;
    public double CardFooterFont { get; set; } = 10;
    public double GridThickness { get; set; } = 1;
    public double PrintTopMargin { get; set; }
    public double PrintRightMargin { get; set; }
    public string CardLogo { get; set; } = "";
    /// <summary>
    /// Jukebox cards default to 2 per page. Numbered cards use NumberCardSettings.PerPage, which
    /// defaults to 6.
    /// </summary>
    public int CardsPerPage { get; set; } = 2;
    public string PromoImage { get; set; } = "";
    public bool PrintPromo { get; set; }
    public int LastSet { get; set; }
    // TieBreaker
    public string TieStyle { get; set; } = "Light";
    public string TieRunColor { get; set; } = "Black";
    public string TieEndColor { get; set; } = "Red";
    public bool TieFlash { get; set; } = true;
    public bool TieSlowStop { get; set; }
    public string TieLoopSound { get; set; } = "Tick";
    public string TieStopSound { get; set; } = "Winner";
    public string TieSlowSound { get; set; } = "Harp";
    public bool TieLetters { get; set; }
}

/// <summary>Print settings for numbered (75-ball) cards.</summary>
public sealed class NumberCardSettings
{
    public int Count { get; set; } = 20;
    /// <summary>
    /// Numbered cards have their own page count, separate from Settings.CardsPerPage.
    /// </summary>
    public int PerPage { get; set; } = 6;
    public string Header { get; set; } = "";
    public string Footer { get; set; } = "";
    public double CellFont { get; set; } = 28;
    public double HeaderFont { get; set; } = 12;
    public double FooterFont { get; set; } = 10;
    public double TopMargin { get; set; }
    public double RightMargin { get; set; }
    public double LineWidth { get; set; } = 1;
    /// <summary>
    /// Defaults to on. Its effect lies with whatever reads these settings.
    /// </summary>
    public bool AutoFitNumbers { get; set; } = true;
    public int LastSet { get; set; }
}
