/*
 * Builds a Settings object from two older sources without writing to either one. It starts from
 * the Settings defaults and first copies playback timing and folder values from a read-only
 * current-user registry key. Then, if an XML config file is given and exists, it overrides most
 * card, display, sound and tie-break fields from its setting elements. Local helpers turn each
 * stored string into text, a bool, a number or a colour, and fall back to a default when a value
 * is missing or does not parse.
 */
using System.IO;
using System.Xml.Linq;
using JukeboxBingo.Core;
using Microsoft.Win32;

namespace JukeboxBingo.Wpf;

/// <summary>Loads the old DJUKEBOX settings, if present, without writing either registry or XML.</summary>
public static class LegacySettings {
    /// <summary>
    /// The registry step always runs, so a call with no config still returns the registry values on
    /// top of the defaults.
    /// </summary>
    public static Settings Import(string? config = null) {
        Settings settings = new();
        // Passing false opens the key read-only; if the key is absent this is null, and every
        // registry lookup then returns its fallback.
        RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\BINGODJB", false);
        // Scalars captures key and settings, so it must run before the key is disposed here.
        try { Scalars(); } finally { key?.Dispose(); }
        // A null, empty or missing path ends the import here, after only the registry step; a
        // malformed file makes Load below throw.
        if (config is not { Length: > 0 } || !File.Exists(config)) return settings;
        XDocument xml = XDocument.Load(config);
        // Elements without a name attribute are skipped, and a setting with no value child maps to
        // an empty string; a repeated name makes ToDictionary throw.
        Dictionary<string, string> values = xml.Descendants("setting").Where(e => e.Attribute("name") is not null).ToDictionary(e => e.Attribute("name")!.Value, e => e.Element("value")?.Value ?? "");
        settings.Background = Color("screen_color_djbingo", settings.Background);
        settings.Foreground = Color("screen_text_forecolor_djbingo", settings.Foreground);
        settings.InvalidCalls = Text("allowed_invalid_calls_bingo", settings.InvalidCalls);
        settings.ReplayFromPause = Bool("replayfrompause", false);
        settings.WinnerSound = Text("winning_sound_bingo", settings.WinnerSound);
        settings.LoserSound = Text("losing_sound_bingo", settings.LoserSound);
        settings.CustomLogo = Text("jbbingo_custom_logo", "");
        settings.CardLogo = Text("bingocardlogo", "");
        settings.MarginLeft = Number("bingo_screen_margin_left", 10);
        settings.MarginRight = Number("bingo_screen_margin_right", 10);
        settings.MarginTop = Number("bingo_screen_margin_top", 10);
        settings.MarginBottom = Number("bingo_screen_margin_footer", 10);
        // The stored volume is on a 0–100 scale, so 75 becomes 0.75 and the fallback of 100
        // becomes 1.0.
        settings.Volume = Number("trackbar_bingo", 100) / 100.0;
        settings.MusicFolder = Text("player_folder", "");
        settings.Text = Text("gww_text", "");
        settings.TextFont = Text("gww_text_fontstyle", "Arial");
        settings.TextForeground = Color("gww_text_forecolor", "White");
        settings.TextBackground = Color("gww_text_backcolor", "Black");
        settings.TextAlignment = Text("gww_text_preview_align", "Middle Center");
        settings.SlideFolder = Text("slideshow_folder", "");
        settings.LoopSlides = Bool("loop_slides", false);
        settings.ShuffleSlides = Bool("slideshow_random", false);
        settings.LastSet = (int)Number("set_count", 0);
        settings.FreeSpace = Bool("card_freespace", true);
        settings.CardHeader = Text("card_top_text", settings.CardHeader);
        settings.CardFooter = Text("card_bottom_text", settings.CardFooter);
        settings.PrintCount = (int)Number("card_number", 20);
        // Only the leading digit is checked: "3 x 3" gives 3, "4 x 4" gives 4, and any other text,
        // including the default, gives 5.
        settings.PrintSize = Text("bingo_print_card_grid_size", "5 x 5").StartsWith("3") ? 3 : Text("bingo_print_card_grid_size", "5 x 5").StartsWith("4") ? 4 : 5;
        settings.CardCellFont = Number("cell_font_size", settings.CardCellFont);
        settings.CardHeaderFont = Number("bingo_top_text_font_size", settings.CardHeaderFont);
        settings.CardFooterFont = Number("bingo_bottom_text_font_size", settings.CardFooterFont);
        settings.GridThickness = Number("card_gridsize", settings.GridThickness);
        settings.PrintTopMargin = Number("pagetopmargin", settings.PrintTopMargin);
        settings.PrintRightMargin = Number("pagerightmargin", settings.PrintRightMargin);
        // For example, "Artist & Title" is stored as "Artist + Title".
        settings.CardDetail = Text("card_cellcontent", settings.CardDetail).Replace(" & ", " + ");
        settings.NumberCards = new() { Count = (int)Number("rbingo_card_number", 20), PerPage = (int)Number("rbingo_cardsperpage", 6), Header = Text("rbingo_card_top_text", ""), Footer = Text("rbingo_card_bottom_text", ""), CellFont = Number("rbingo_cell_font_size", 28), HeaderFont = Number("rbingo_top_text_font_size", 12), FooterFont = Number("rbingo_bingo_bottom_text_font_size", 10), TopMargin = Number("rbingo_pagetopmargin", 0), RightMargin = Number("rbingo_pagerightmargin", 0), LineWidth = Number("rbingo_card_gridsize", 1) };
        settings.NumberCallSeconds = Number("rbingo_automatic_calls_time", 6);
        settings.VoiceCalls = Bool("use_voice_calls", true);
        settings.AnimationSeconds = Number("rbingo_animate_calls_delay", 2);
        settings.CallAnimation = Bool("rbingo_animate_calls", true);
        settings.SoundEffects = Bool("rbingo_sound_effects", true);
        settings.MusicFadeStart = Bool("music_fade_in_from_start_enabled", false);
        settings.MusicFadePause = Bool("music_fade_in_from_pause_enabled", true);
        settings.MusicFadeOut = Bool("music_fade_out_enabled", true);
        settings.MusicFadeInSeconds = Number("music_fade_in_value", 2);
        settings.MusicFadeOutSeconds = Number("music_fade_out_value", 2);
        settings.TieRunColor = Color("tb_run_fore_color", "Black");
        settings.TieEndColor = Color("tb_end_fore_color", "Red");
        settings.TieFlash = Bool("tb_flash", true);
        settings.TieSlowStop = Bool("tb_stop_slowly", false);
        settings.TieLoopSound = Text("tb_loop_combo", "Tick");
        settings.TieStopSound = Text("tb_instant_stop_combo", "Winner");
        settings.TieSlowSound = Text("tb_slow_stop_combo", "Harp");
        settings.TieStyle = Bool("tb_light", true) ? "Light" : "Dark";
        // The keys are copied to an array first because writing to the dictionary while
        // enumerating its live Keys would throw; each key is also used as the XML setting name.
        foreach (string kind in settings.NumberColors.Keys.ToArray()) settings.NumberColors[kind] = Color(kind, settings.NumberColors[kind]);
        return settings;
        // A setting that is present but empty returns "" rather than the fallback.
        string Text(string name, string fallback) => values.GetValueOrDefault(name, fallback);
        // fallback.ToString() gives "True" or "False", which bool.TryParse accepts; any other
        // stored text also falls back.
        bool Bool(string name, bool fallback) => bool.TryParse(Text(name, fallback.ToString()), out bool value) ? value : fallback;
        // Parsing and the fallback's ToString both use the current culture, so the fallback
        // round-trips unchanged.
        double Number(string name, double fallback) => double.TryParse(Text(name, fallback.ToString()), out double value) ? value : fallback;
        // A three-part byte list becomes hex: "255,0,128" gives "#FF0080"; named colours, hex
        // strings or anything else are returned unchanged.
        string Color(string name, string fallback) { string raw = Text(name, fallback); string[] parts = raw.Split(','); return parts.Length == 3 && parts.All(p => byte.TryParse(p, out _)) ? "#" + string.Concat(parts.Select(p => byte.Parse(p).ToString("X2"))) : raw; }
        void Scalars() {
            // Convert.ToString turns non-string registry values such as a DWORD into text, so the
            // TryParse calls below handle both kinds.
            string? RegistryText(string name, string fallback) => key?.GetValue(name) is { } value ? Convert.ToString(value) ?? fallback : fallback;
            settings.BingoFolder = RegistryText("MP3PathBingo", settings.BingoFolder) ?? settings.BingoFolder;
            settings.Subfolders = bool.TryParse(RegistryText("SubFolderBingo", settings.Subfolders.ToString()), out bool folders) ? folders : settings.Subfolders;
            // Values are clamped to 0–95: 120 becomes 95 and -5 becomes 0; unparsable text gives
            // 0.
            settings.StartPercent = int.TryParse(RegistryText("startingsongpos", "0"), out int p) ? Math.Clamp(p, 0, 95) : 0;
            settings.RandomStart = bool.TryParse(RegistryText("randomstartposition", "False"), out bool r) && r;
            // The clip length is at least 1 second, so "0.5" becomes 1; unparsable text gives 30.
            settings.ClipSeconds = double.TryParse(RegistryText("playsongforseconds", "30"), out double clip) ? Math.Max(1, clip) : 30;
            // Fade lengths have a floor of 0.01 seconds, so zero or negative values are raised to
            // it.
            settings.FadeInSeconds = double.TryParse(RegistryText("fadein", "2"), out double fade) ? Math.Max(.01, fade) : 2;
            settings.FadeOutSeconds = double.TryParse(RegistryText("fadeout", "2"), out fade) ? Math.Max(.01, fade) : 2;
            settings.FadeIn = bool.TryParse(RegistryText("autofadeinenabled", "False"), out bool auto) && auto;
            settings.FadeOut = bool.TryParse(RegistryText("autofadeoutenabled", "False"), out auto) && auto;
        }
    }
}
