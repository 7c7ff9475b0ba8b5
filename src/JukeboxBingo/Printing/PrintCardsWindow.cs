/*
 * Collects card print options from the user, builds a bingo card set, then prints it or saves it
 * as a PDF together with a validation file. Commit copies the control values into the settings.
 * PrepareCardsAsync reads the media folder on a background thread and caches the result.
 * PrepareCards and EnsureGenerated then build the CardSet, using a signature of the inputs to
 * decide when it must be rebuilt. PreparePrintDocument renders the set, and SavePdf, SavePdfDialog
 * or Print write the output. SaveVerification writes the .dat file, and CompleteSet snapshots the
 * settings and sets submitted, which freezes the set. In numbered mode the values live in
 * settings.NumberCards, and the grid size is fixed at 5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;
public class PrintCardsWindow : System.Windows.Window
{
    /// <summary>
    /// settings is the persisted object that Commit writes into and store saves; generated is the
    /// current card set, which may be a two-card preview sample rather than the full set.
    /// </summary>
    private readonly Settings settings; private readonly Store store; private readonly bool numbered; private CardSet? generated;
    private readonly DocumentViewer viewer = new(); private readonly TextBox count, header, footer, cellFont, topMargin, rightMargin, thickness, logo;
    private readonly ComboBox size, detail, cardsPerPage; private readonly CheckBox free, printPromo;
    private string promoPath;
    /// <summary>
    /// The inspection cache is valid only for the folder and subfolder flag recorded with it;
    /// working is true while RunWork runs an action, which disables the UI and blocks closing.
    /// </summary>
    private List<TrackInspection>? inspectedTracks; private string? inspectedFolder; private bool inspectedSubfolders; private bool working;
    public string LastVerificationFile { get; private set; } = "";
    public string LastPdfFile { get; private set; } = "";
    private readonly System.Windows.Controls.TextBlock workStatus = new();
    /// <summary>
    /// generatedSignature and generatedPreview record how generated was built; submitted and
    /// submittedSettings are set by CompleteSet and keep reprints tied to the finished set.
    /// </summary>
    private string? generatedSignature; private bool generatedPreview; private bool submitted; private Settings? submittedSettings;

    public PrintCardsWindow(Settings settings, Store store, bool numbered)
    {
        // In numbered mode this.settings receives the real object, and the parameter is replaced
        // by a temporary Settings filled from NumberCards. The control initialisers below can then
        // read one source, and the ??= on the next statement only assigns in music mode.
        if (numbered)
        {
            var nb = (this.settings = settings).NumberCards;
            settings = new Settings
            {
                PrintCount = nb.Count, CardHeader = nb.Header, CardFooter = nb.Footer,
                CardCellFont = nb.CellFont, CardHeaderFont = nb.HeaderFont, CardFooterFont = nb.FooterFont,
                PrintTopMargin = nb.TopMargin, PrintRightMargin = nb.RightMargin,
                GridThickness = nb.LineWidth, CardsPerPage = nb.PerPage
            };
        }
        this.settings ??= settings; this.store = store; this.numbered = numbered; Title = numbered ? "Bingo Cards" : "Jukebox Bingo Cards"; Width = 800; Height = 543;
        count = Ui.Input(settings.PrintCount.ToString(), 70); header = Ui.Input(settings.CardHeader, 450); footer = Ui.Input(settings.CardFooter, 450);
        cellFont = Ui.Input(settings.CardCellFont.ToString(), 70); topMargin = Ui.Input(settings.PrintTopMargin.ToString(), 70); rightMargin = Ui.Input(settings.PrintRightMargin.ToString(), 70);
        thickness = Ui.Input(settings.GridThickness.ToString(), 70); logo = Ui.Input(settings.CardLogo, 370); promoPath = settings.PromoImage;
        footer.AcceptsReturn = true; footer.TextWrapping = TextWrapping.Wrap; footer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; header.AcceptsReturn = true; header.TextWrapping = TextWrapping.Wrap;
        // The initial text is built from PrintSize, so 4 selects "4 x 4"; Commit maps
        // SelectedIndex + 3 back, giving 4 again. Numbered cards are locked to index 2, which is 5
        // x 5.
        size = Ui.Combo(["3 x 3", "4 x 4", "5 x 5"], $"{settings.PrintSize} x {settings.PrintSize}", 100);
        if (numbered) { size.SelectedIndex = 2; size.IsEnabled = false; }
        // Stored details may use " & ", so "Artist & Title" becomes "Artist + Title" to match a
        // choice; Commit then stores the " + " form.
        detail = Ui.Combo(["Artist", "Title", "Artist + Title"], settings.CardDetail.Replace(" & ", " + "), 170);
        // A stored per-page value other than 2, 4 or 6 is shown as "2".
        free = Ui.Check("Free Space", settings.FreeSpace); printPromo = Ui.Check("Print Promo", settings.PrintPromo); cardsPerPage = Ui.Combo(["2", "4", "6"], new[] { 2, 4, 6 }.Contains(settings.CardsPerPage) ? settings.CardsPerPage.ToString() : "2", 75);
        // Range(8, 13) yields sizes 8 to 20. Header and footer sizes are written straight into
        // settings on each selection change, not through Commit.
        var topText = NumericChoices(Enumerable.Range(8, 13).Select(n => n.ToString()), settings.CardHeaderFont.ToString(), v => { if (numbered) this.settings.NumberCards.HeaderFont = double.Parse(v); else this.settings.CardHeaderFont = double.Parse(v); });
        var bottomText = NumericChoices(Enumerable.Range(8, 13).Select(n => n.ToString()), settings.CardFooterFont.ToString(), v => { if (numbered) this.settings.NumberCards.FooterFont = double.Parse(v); else this.settings.CardFooterFont = double.Parse(v); });
        // Range(6, 55) yields 6 to 60, matching the clamp in Commit. "Auto" exists only for
        // numbered cards and toggles AutoFitNumbers, while any numeric choice is copied into the
        // cellFont text box that Commit reads.
        var cellText = NumericChoices((numbered ? new[] { "Auto" } : new string[0]).Concat(Enumerable.Range(6, 55).Select(n => n.ToString())), numbered && this.settings.NumberCards.AutoFitNumbers ? "Auto" : settings.CardCellFont.ToString(), v => { if (numbered) this.settings.NumberCards.AutoFitNumbers = v == "Auto"; if (v != "Auto") cellFont.Text = v; });
        // The shown choice is clamped to 1–8, so a stored 0.5 displays "1". The thickness box
        // keeps "0.5" until a selection is made, because Commit accepts values down to 0.1.
        var borderWidth = NumericChoices(Enumerable.Range(1, 8).Select(n => n.ToString()), Math.Clamp(settings.GridThickness, 1, 8).ToString(), v => thickness.Text = v);
        var promo = numbered ? null : CreatePromoPicker();
        // Music cards fall back to the bundled header image when no logo is set; numbered cards
        // always clear it.
        var logoAsset = Path.Combine(AppContext.BaseDirectory, "Assets", "a_card_header.png"); if (numbered) logo.Text = ""; else if (string.IsNullOrEmpty(logo.Text)) logo.Text = logoAsset;
        // The keys are the names LegacyLayout uses to place each control. Preview runs the
        // background read, then shows the preview modally. Close does nothing while work is
        // running; otherwise it commits, saves settings and closes.
        var controls = new Dictionary<string, FrameworkElement> { ["number_of_cards"] = count, ["text_above"] = header, ["text_below"] = footer, ["bingo_print_card_grid_size"] = size, ["cell_detail"] = detail, ["free_space"] = free, ["print_promo"] = printPromo, ["pagetopmargininput"] = topMargin, ["pagerightmargininput"] = rightMargin, ["toptextsize"] = topText, ["bottomtextsize"] = bottomText, ["cellfontsize"] = cellText, ["grid_thickness"] = borderWidth, ["print_cards"] = WorkButton("Print", Print), ["preview_cards"] = WorkButton("Preview", async () => { await PrepareCardsAsync(true); CreatePreviewWindow().ShowDialog(); }), ["close_button"] = Ui.Button("Close", () => { if (working) return; Commit(); store.Save("settings", this.settings); Close(); }) };
        if (promo != null) controls["promo_PictureBox"] = promo;
        var printMenu = new ContextMenu(); var savePdf = new MenuItem { Header = "Save cards as PDF" };
        // The right-click route to a PDF goes through RunWork, so it is blocked while another
        // action runs, just like the buttons.
        savePdf.Click += async (_, _) => await RunWork(SavePdfDialog);
        printMenu.Items.Add(savePdf);
        ((Button)controls["print_cards"]).ContextMenu = printMenu;
        ((Button)controls["print_cards"]).ToolTip = "Print cards. Right-click to save directly as PDF.";
        controls["Number_cards_per_page"] = cardsPerPage;
        var manifest = numbered ? "PrintRBingoCards" : "PrintCards";
        if (numbered) { Width = 734; Height = 354; }
        // The layout file name is built from the manifest, for example
        // "legacy-PrintCards-layout.json".
        var content = new LegacyLayout(controls, "legacy-" + manifest + "-layout.json").Build(manifest);
        workStatus.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; workStatus.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
        workStatus.Margin = new Thickness(20, 0, 0, 2);
        // The status line is only shown when the built layout root is a Grid.
        if (content is Grid contentGrid) contentGrid.Children.Add(workStatus);
        Content = content; Closing += (_, args) => args.Cancel = working;
    }

    /// <summary>
    /// The local variable selected is shared by ChooseImage and both handlers, and it stays null
    /// until an image actually loads. The bundled promo image is only a visual fallback: with it
    /// shown, checking Print Promo still opens the chooser. A stored image that is missing or fails
    /// to load unchecks Print Promo.
    /// </summary>
    private Button CreatePromoPicker()
    {
        BitmapImage? selected = null;
        if (File.Exists(promoPath)) { try { selected = Cards.LoadPromoImage(promoPath); } catch (InvalidOperationException) { } }
        if (selected == null) printPromo.IsChecked = false;
        var promoAsset = Path.Combine(AppContext.BaseDirectory, "Assets", "promo.jpg"); var promoFallback = File.Exists(promoAsset) ? Ui.Bitmap(promoAsset) : null;
        var preview = new Image { Source = selected ?? promoFallback, Stretch = Stretch.Uniform };
        var button = new Button { Content = preview.Source != null ? preview : "Choose promotional image", ToolTip = "Choose promotional image" };
        AutomationProperties.SetName(button, "Choose promotional image");
        void ChooseImage()
        {
            var dialog = Ui.OpenDialog("Images|*.jpg;*.jpeg;*.png;*.bmp", "Choose promotional image", "");
            // promoPath changes only after LoadPromoImage succeeds. The finally block unchecks
            // Print Promo whenever no image is loaded, including when the dialog is cancelled or
            // the load fails.
            try { if (dialog.ShowDialog(this) != true) return; selected = Cards.LoadPromoImage(dialog.FileName); promoPath = dialog.FileName; preview.Source = selected; button.Content = preview; printPromo.IsChecked = true; }
            catch (InvalidOperationException ex) { System.Windows.MessageBox.Show(this, ex.Message, Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
            finally { if (selected == null) printPromo.IsChecked = false; }
        }
        button.Click += (_, _) => ChooseImage();
        // Checking Print Promo without a loaded image opens the chooser; cancelling it unchecks
        // the box again through ChooseImage's finally.
        printPromo.Checked += (_, _) => { if (selected == null) ChooseImage(); };
        return button;
    }

    /// <summary>
    /// Copies control values into settings, clamping numbers through Ui.Number, for example count
    /// 1–10000 and thickness 0.1–8. The numbered branch writes only into NumberCards and saves
    /// immediately. Size, detail, free space, logo and promo do not apply there, and the per-page
    /// fallback is "6" instead of "2".
    /// </summary>
    private void Commit()
    {
        if (numbered)
        {
            var n = settings.NumberCards;
            n.Count = (int)Ui.Number(count, 1, 10000); n.Header = header.Text; n.Footer = Cards.CenteredFooterText(footer.Text);
            n.CellFont = Ui.Number(cellFont, 6, 60); n.TopMargin = Ui.Number(topMargin, 0, 200);
            n.RightMargin = Ui.Number(rightMargin, 0, 200); n.LineWidth = Ui.Number(thickness, .1, 8); n.PerPage = int.Parse(cardsPerPage.SelectedItem as string ?? "6");
            store.Save("settings", settings);
            return;
        }
        // PrintSize is the list index plus 3, so "5 x 5" at index 2 becomes 5.
        settings.PrintCount = (int)Ui.Number(count, 1, 10000); settings.PrintSize = size.SelectedIndex + 3; settings.FreeSpace = numbered || free.IsChecked == true; settings.CardDetail = (string)detail.SelectedItem!;
        settings.CardHeader = header.Text; settings.CardFooter = Cards.CenteredFooterText(footer.Text); settings.CardCellFont = Ui.Number(cellFont, 6, 60);
        settings.PrintTopMargin = Ui.Number(topMargin, 0, 200); settings.PrintRightMargin = Ui.Number(rightMargin, 0, 200); settings.GridThickness = Ui.Number(thickness, .1, 8);
        settings.CardsPerPage = int.Parse(cardsPerPage.SelectedItem as string ?? "2");
        settings.CardLogo = logo.Text; settings.PromoImage = promoPath; settings.PrintPromo = printPromo.IsChecked == true;
    }

    public CardSet? GeneratedCards => generated;
    /// <summary>
    /// Joins only the inputs that change card content, for example
    /// "30|4|True|Artist|&lt;folder&gt;|False". Fonts, margins and per-page count affect only
    /// rendering, so changing them does not force a new set. Numbered cards always contribute 5.
    /// </summary>
    private string GenerationSignature()
    {
        const char separator = '|';
        return string.Join(separator, [numbered ? settings.NumberCards.Count : settings.PrintCount, numbered ? 5 : settings.PrintSize, settings.FreeSpace, settings.CardDetail, settings.BingoFolder, settings.Subfolders]);
    }

    /// <summary>
    /// Returns the larger of LastSet + 1 and the highest existing _setN.dat number + 1. For
    /// example, LastSet 3 with a ..._set7.dat on disk gives 8, so a new set does not reuse a
    /// validation file name.
    /// </summary>
    private int NextMusicSetNumber()
    {
        int next = settings.LastSet + 1;
        string dir = ValidationFiles.Ensure(store, true);
        if (Directory.Exists(dir)) foreach (var file in Directory.EnumerateFiles(dir, "*_set*.dat"))
        {
            var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(file), @"_set(\d+)\.dat$");
            if (m.Success && int.TryParse(m.Groups[1].Value, out int n)) next = Math.Max(next, n + 1);
        }
        return next;
    }

    /// <summary>
    /// Same rule for numbered sets, scanning regular_bingo_N.dat: with LastSet 2 and
    /// regular_bingo_5.dat present, the result is 6.
    /// </summary>
    private int NextNumberedSetNumber()
    {
        int next = settings.NumberCards.LastSet + 1;
        foreach (var file in Directory.EnumerateFiles(ValidationFiles.EnsureNumbered(store, true), "*regular_bingo_*.dat"))
        { var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(file), @"regular_bingo_(\d+)\.dat$"); if (m.Success && int.TryParse(m.Groups[1].Value, out int n)) next = Math.Max(next, n + 1); }
        return next;
    }

    private Button WorkButton(string label, Func<Task> action)
    {
        var button = new Button { Content = label, Margin = new Thickness(4) };
        button.Click += async (_, _) => await RunWork(action);
        return button;
    }

    /// <summary>
    /// Runs one action at a time. A second click while working returns immediately, the whole
    /// window content is disabled during the await, any exception is shown as a message box, and
    /// the finally block restores the UI and clears the status.
    /// </summary>
    private async Task RunWork(Func<Task> action)
    {
        if (working) return; working = true;
        if (Content is FrameworkElement root) root.IsEnabled = false;
        try { await action(); }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message, Title); }
        finally { working = false; workStatus.Text = ""; if (Content is FrameworkElement restored) restored.IsEnabled = true; }
    }

    /// <summary>
    /// Commits, then fills the track cache off the UI thread so that the synchronous PrepareCards
    /// that follows finds it ready. It skips the read after submission, for numbered cards, when an
    /// up-to-date full set already exists, or when the cache already matches the folder and
    /// subfolder flag.
    /// </summary>
    private async Task PrepareCardsAsync(bool preview = false)
    {
        Commit();
        if (submitted || numbered || (generated != null && !generatedPreview && !preview && generatedSignature == GenerationSignature())) return;
        if (inspectedTracks != null && inspectedFolder == settings.BingoFolder && inspectedSubfolders == settings.Subfolders) return;
        string folder = settings.BingoFolder; bool subfolders = settings.Subfolders;
        workStatus.Text = "Reading media files…";
        // The Progress is created on the UI thread, so reports run there; the callback reports
        // every 25th file and the last one, so 60 files report 25, 50 and 60.
        IProgress<(int Done, int Total)> progress = new Progress<(int Done, int Total)>(p => { if (working) workStatus.Text = $"Reading media files {p.Done} of {p.Total}…"; });
        var inspection = await Task.Run(() => MediaCatalog.InspectCards(folder, subfolders, (done, total) => { if (done == total || done % 25 == 0) progress.Report((done, total)); }));
        StoreInspection(folder, subfolders, inspection);
    }

    private void StoreInspection(string folder, bool subfolders, List<TrackInspection> inspection)
    {
        // Each inspection rewrites the track list report in the store folder, then records the
        // folder and flag that the cache belongs to.
        File.WriteAllText(Path.Combine(store.Folder, "Jukebox Bingo Tracks List.txt"), MediaCatalog.TrackReport(folder, inspection)); inspectedFolder = folder; inspectedSubfolders = subfolders; inspectedTracks = inspection;
    }

    /// <summary>
    /// Always builds a new set with a freshly computed set number. A preview is capped at two
    /// cards, so a count of 30 gives 2 and a count of 1 gives 1.
    /// </summary>
    public void PrepareCards(bool preview = false)
    {
        Commit();
        if (numbered) generated = Cards.Numbered(preview ? Math.Min(2, settings.NumberCards.Count) : settings.NumberCards.Count, NextNumberedSetNumber(), true);
        else {
            // If the cache is missing or belongs to another folder or flag, the read runs
            // synchronously on the calling thread.
            if (inspectedTracks == null || inspectedFolder != settings.BingoFolder || inspectedSubfolders != settings.Subfolders) StoreInspection(settings.BingoFolder, settings.Subfolders, MediaCatalog.InspectCards(settings.BingoFolder, settings.Subfolders));
            var inspection = inspectedTracks!; var tracks = inspection.Where(t => t.Good).Select(t => t.Track).ToList(); int needed = settings.PrintSize * settings.PrintSize;
            // A card needs one good track per cell, so a 4 x 4 card needs 16; this count does not
            // subtract the free space.
            if (tracks.Count < needed) throw new InvalidOperationException($"Not enough suitable MP3 or MP4 tracks to fill a {settings.PrintSize} x {settings.PrintSize} card. Require {needed}; found {tracks.Count}. {inspection.Count(t => !t.Good)} rejected. Use Options → List to see the reasons.");
            generated = CardSet.Create(tracks, settings.PrintSize, preview ? Math.Min(2, settings.PrintCount) : settings.PrintCount, NextMusicSetNumber(), settings.FreeSpace, settings.CardDetail);
        }
        // EnsureGenerated compares these two values to decide whether the current set can be
        // reused.
        generatedSignature = GenerationSignature();
        generatedPreview = preview;
    }
    /// <summary>
    /// After submission this shows the finished set with the snapshot settings. Before that,
    /// numbered cards preview the full set through EnsureGenerated, so it is reused later. Music
    /// cards build a fresh two-card sample each time, which marks generated as a preview and forces
    /// a full rebuild before output.
    /// </summary>
    public Window CreatePreviewWindow()
    {
        if (!submitted)
        {
            if (numbered) { EnsureGenerated(); viewer.Document = Cards.Document(generated!, settings, true); }
            else { PrepareCards(true); viewer.Document = Cards.Document(generated!, settings, false); }
        }
        else viewer.Document = Cards.Document(generated!, submittedSettings!, numbered);
        var preview = new Window { Title = numbered ? "Bingo Print Preview" : $"Jukebox Bingo Preview — Set {generated!.SetNumber} ({(submitted ? "saved card set" : "two sample cards")})", Width = 1100, Height = 850, Owner = IsVisible ? this : null, Content = viewer };
        // The viewer is shared and reused, so its binding is added only once; it handles Print and
        // reports CanExecute false, which leaves the viewer's own print action unavailable.
        if (viewer.CommandBindings.Count == 0) viewer.CommandBindings.Add(new CommandBinding(ApplicationCommands.Print,
            (_, e) => { e.Handled = true; }, (_, e) => { e.CanExecute = false; e.Handled = true; }));
        preview.Loaded += (_, _) => viewer.FitToHeight();
        // A WPF element can have only one parent, so clearing Content detaches the shared viewer
        // and lets the next preview window host it.
        preview.Closed += (_, _) => preview.Content = null;
        return preview;
    }
    /// <summary>
    /// Rebuilds when there is no set, when it is a preview sample, or when the signature has
    /// changed. After submission it does nothing, so the printed set stays fixed.
    /// </summary>
    private void EnsureGenerated()
    {
        if (submitted) return;
        Commit(); if (generated == null || generatedPreview || generatedSignature != GenerationSignature()) PrepareCards(false);
    }
    /// <summary>
    /// The default 816 x 1056 device-independent units is 8.5 x 11 inches at 96 units per inch.
    /// After submission the snapshot settings drive the rendering.
    /// </summary>
    public FixedDocument PreparePrintDocument(double width = 816, double height = 1056)
    {
        EnsureGenerated();
        return Cards.Document(generated!, submittedSettings ?? settings, numbered, width, height);
    }

    /// <summary>
    /// Writes the .dat file for the current set. If a file with the same name exists, its cells are
    /// compared: an identical set is reused, and a different one throws instead of being
    /// overwritten.
    /// </summary>
    public string SaveVerification()
    {
        EnsureGenerated();
        if (numbered)
        {
            LastVerificationFile = Path.Combine(ValidationFiles.EnsureNumbered(store, true), $"regular_bingo_{generated!.SetNumber}.dat");
            if (File.Exists(LastVerificationFile))
            {
                var existing = CardSet.Load(LastVerificationFile);
                if (!existing.Cells.SequenceEqual(generated!.Cells))
                    throw new IOException("A different Bingo validation file already exists for this set. Close and reopen Cards to create a new set.");
            }
            else generated!.Save(LastVerificationFile);
            return LastVerificationFile;
        }
        // Trimming the separator makes a folder path ending in a separator still yield its last
        // name; invalid file name characters are then replaced with '_'.
        var rootName = Path.GetFileName(settings.BingoFolder.TrimEnd(Path.DirectorySeparatorChar));
        foreach (var rejected in Path.GetInvalidFileNameChars()) rootName = rootName.Replace(rejected, '_');
        string dir = ValidationFiles.Ensure(store, true);
        LastVerificationFile = Path.Combine(dir, $"musicbingo_{rootName}_set{generated!.SetNumber}.dat");
        if (File.Exists(LastVerificationFile))
        {
            var existing = CardSet.Load(LastVerificationFile);
            if (!existing.Cells.SequenceEqual(generated!.Cells))
                throw new IOException("A different validation file already exists for this set. Close and reopen Cards to create a new set.");
        }
        else generated!.Save(LastVerificationFile);
        return LastVerificationFile;
    }

    /// <summary>
    /// Refuses to overwrite an existing PDF or to run after submission. The PDF is rendered to a
    /// unique temporary file beside the destination, the validation file is written, and only then
    /// is the file moved into place. The finally block removes the temporary file if any step
    /// fails.
    /// </summary>
    public void SavePdf(string destination)
    {
        if (submitted)
            throw new InvalidOperationException("This set has already been created. Use the saved PDF for additional copies; close and reopen Cards to create a new set.");
        EnsureGenerated(); destination = Path.GetFullPath(destination);
        if (File.Exists(destination))
            throw new IOException("That PDF already exists. Choose a new filename to preserve the earlier cards and validation file.");
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            CardPdf.Save(PreparePrintDocument(), temp);
            SaveVerification();
            File.Move(temp, destination);
            LastPdfFile = destination;
            CompleteSet();
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// The JSON round trip makes a separate copy, so later edits to the controls cannot change
    /// reprints of this set. LastSet only moves upward, and submitted blocks any further
    /// generation.
    /// </summary>
    private void CompleteSet()
    {
        submittedSettings = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(settings));
        if (numbered) settings.NumberCards.LastSet = Math.Max(settings.NumberCards.LastSet, generated!.SetNumber);
        else settings.LastSet = Math.Max(settings.LastSet, generated!.SetNumber);
        store.Save("settings", settings);
        submitted = true;
    }

    /// <summary>
    /// Same order as SavePdf, but it reads media in the background first, reports page progress,
    /// and returns without writing anything if the save dialog is cancelled.
    /// </summary>
    private async Task SavePdfDialog()
    {
        if (submitted)
            throw new InvalidOperationException("This set has already been created. Use its saved PDF for additional copies.");
        await PrepareCardsAsync(false);
        EnsureGenerated();
        var path = Ui.Save("PDF cards|*.pdf", $"{(numbered ? "Bingo" : "Jukebox Bingo")} Set {generated!.SetNumber}.pdf");
        if (path == null) return;
        if (File.Exists(path))
            throw new IOException("That PDF already exists. Choose a new filename to preserve the earlier cards and validation file.");
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var doc = PreparePrintDocument();
        int pages = doc.Pages.Count; workStatus.Text = $"Saving {pages} pages…";
        var progress = new Progress<int>(done => workStatus.Text = $"Saving page {done} of {pages}…");
        try
        {
            await CardPdf.SaveAsync(doc, temp, progress);
            SaveVerification();
            File.Move(temp, path);
            LastPdfFile = path;
            CompleteSet();
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        System.Windows.MessageBox.Show(this, $"PDF saved: {LastPdfFile}\n" + $"Validation file: {LastVerificationFile}\n" + "Use this PDF to print additional copies of these same cards.", "Cards saved");
    }

    /// <summary>
    /// Tries the named queues in order; GetPrintQueue throws PrintSystemException for a queue that
    /// does not exist, so the first one found is returned, otherwise null.
    /// </summary>
    public static PrintQueue? PreferredPdfPrinter()
    {
        using var server = new LocalPrintServer();
        foreach (var name in new[] { "Microsoft Print to PDF", "Adobe PDF" }) try { return server.GetPrintQueue(name); } catch (PrintSystemException) { }
        return null;
    }

    /// <summary>
    /// Preselects a PDF printer when one exists. Printer errors while opening the dialog fall back
    /// to the PDF save path, and cancelling the dialog leaves the set unsubmitted.
    /// </summary>
    private async Task Print()
    {
        if (submitted)
        {
            System.Windows.MessageBox.Show(this, "This set has already been created. Use its saved PDF for additional copies; close and reopen Cards to create a new set.", Title);
            return;
        }
        await PrepareCardsAsync(false);
        EnsureGenerated(); var dialog = new PrintDialog();
        try
        {
            var pdf = PreferredPdfPrinter();
            if (pdf != null) dialog.PrintQueue = pdf;
            if (dialog.ShowDialog() != true) return;
            var ticket = dialog.PrintTicket ?? new System.Printing.PrintTicket();
            // Pages print landscape, except numbered cards at 4 per page, which print portrait.
            ticket.PageOrientation = numbered && settings.NumberCards.PerPage == 4 ? System.Printing.PageOrientation.Portrait : System.Printing.PageOrientation.Landscape;
            dialog.PrintTicket = ticket;
        }
        catch (Exception ex) when (ex is PrintSystemException or System.ComponentModel.Win32Exception)
        {
            System.Windows.MessageBox.Show(this, "Windows could not open the printer: " + ex.Message + "\nChoose a filename to save these cards directly as PDF.", "Save cards as PDF");
            await SavePdfDialog();
            return;
        }
        // The document is rendered at the printable area of the chosen printer, and the validation
        // file is written before the job is sent; CompleteSet runs only after PrintDocument
        // returns.
        var doc = PreparePrintDocument(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        SaveVerification(); dialog.PrintDocument(doc.DocumentPaginator, numbered ? "Bingo Cards" : $"Jukebox Bingo Set {generated!.SetNumber}");
        CompleteSet();
        System.Windows.MessageBox.Show(this, "Card set sent to the printer.\nValidation file: " + LastVerificationFile + "\nIf you saved a PDF, use it for all additional copies of this set.", Title);
    }

    /// <summary>
    /// Creates a combo box that reports each selection to changed, falling back to the initial
    /// value when SelectedItem is not a string, such as when nothing is selected.
    /// </summary>
    private static ComboBox NumericChoices(IEnumerable<string> choices, string selected, Action<string> changed)
    { var combo = Ui.Combo(choices, selected, 180); combo.SelectionChanged += (_, _) => changed((combo.SelectedItem as string) ?? selected); return combo; }
}
