/*
 * Builders shared by the host windows. Controls get common margins and sizes, and colours,
 * pictures, file dialogs and card-claim prompts are built in one place. The static constructor
 * registers a Loaded handler for every Window. It runs on first use of any Ui member, so
 * DialogTheme reaches only windows loaded after that point. Button turns exceptions from its
 * action into a message box, so helpers such as Number can throw to report bad input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace JukeboxBingo.Wpf;

/// <summary>Small builders for the host's controls, colours, pictures, dialogs and the card-claim windows.</summary>
public static class Ui
{
    // Every window passes through the dialog theme once its content is in place.
    static Ui() => EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => DialogTheme?.Invoke((Window)sender)));

    /// <summary>
    /// Null means no theme is applied. Set it before windows load to have them themed.
    /// </summary>
    public static Action<Window>? DialogTheme { get; set; }

    /// <summary>
    /// An exception from click never escapes the event. Its message is shown in a box and the UI
    /// keeps running.
    /// </summary>
    public static Button Button(string content, Action click)
    {
        Button button = new() { Content = content, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4), MinHeight = 30 };
        button.Click += (_, _) =>
        {
            try { click(); }
            catch (Exception error) { MessageBox.Show(error.Message, "Jukebox Bingo"); }
        };
        return button;
    }

    public static TextBlock Label(string text, double fontSize = 14) =>
        new() { Text = text, FontSize = fontSize, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };

    public static TextBox Input(string text, double width = double.NaN) =>
        new() { Text = text, Width = width, Height = 28, Margin = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center };

    public static ComboBox Combo(IEnumerable<string> items, string selected, double width = double.NaN)
    {
        // No item is selected if selected is not among items, and Text then returns "".
        ComboBox combo = new() { Width = width, MinHeight = 28, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
        foreach (string item in items)
            combo.Items.Add(item);
        combo.SelectedItem = selected;
        return combo;
    }

    public static CheckBox Check(string content, bool isChecked) =>
        new() { Content = content, IsChecked = isChecked, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };

    public static StackPanel Row(params UIElement[] children) => Fill(Orientation.Horizontal, children);

    public static StackPanel Stack(params UIElement[] children) => Fill(Orientation.Vertical, children);

    private static StackPanel Fill(Orientation orientation, UIElement[] children)
    {
        StackPanel panel = new() { Orientation = orientation };
        foreach (UIElement child in children)
            panel.Children.Add(child);
        return panel;
    }

    // Colour names and #hex as WPF reads them; text that is no colour paints nothing.
    public static Brush Brush(string color)
    {
        // Unknown text makes the converter throw, and Transparent is returned instead, so callers
        // never get null.
        try { return (Brush)new BrushConverter().ConvertFromInvariantString(color)!; }
        catch (Exception) { return Brushes.Transparent; }
    }

    /// <summary>
    /// Works for every result of Brush, since colour text and the Transparent fallback both give
    /// solid brushes.
    /// </summary>
    public static Color Color(string color) => ((SolidColorBrush)Brush(color)).Color;

    // Read at once and frozen, so the file stays free and a rewritten file is read afresh.
    public static BitmapImage Bitmap(string path)
    {
        BitmapImage image = new();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        // Uri needs an absolute path, so a relative path is resolved against the current
        // directory.
        image.UriSource = new Uri(Path.GetFullPath(path));
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// For example, "120" with a range of 0 to 100 gives 100. Text that is not a number throws, and
    /// Button shows that message. Parsing follows the current culture.
    /// </summary>
    public static double Number(TextBox box, double min, double max) =>
        double.TryParse(box.Text, out double value) ? Math.Clamp(value, min, max) : throw new FormatException($"Enter a number from {min} to {max}.");

    public static string Text(ComboBox combo) => combo.SelectedItem?.ToString() ?? "";

    public static OpenFileDialog OpenDialog(string filter, string? title = null, string? initialDirectory = null) =>
        new() { Filter = filter, Title = title ?? "", InitialDirectory = initialDirectory ?? "", RestoreDirectory = true };

    public static string? Open(string filter, string? title = null, string? initialDirectory = null)
    {
        OpenFileDialog dialog = OpenDialog(filter, title, initialDirectory);
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public static string? Save(string filter, string? fileName = null)
    {
        SaveFileDialog dialog = new() { Filter = filter, FileName = fileName ?? "" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public static string? Folder(string? initialDirectory)
    {
        OpenFolderDialog dialog = new() { InitialDirectory = initialDirectory ?? "" };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// Manual sizing with a scroll viewer lets content larger than the given size scroll instead of
    /// growing the window.
    /// </summary>
    public static Window Dialog(string title, UIElement content, double width, double height) => new()
    {
        Title = title,
        Width = width,
        Height = height,
        SizeToContent = SizeToContent.Manual,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Content = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
    };

    // Claim windows open over the host, never on the audience screen.
    public static void PlaceClaimWindow(Window window, Window owner)
    {
        // WPF rejects an owner that has not been shown, so a hidden host leaves the prompt unowned
        // and centred on the screen.
        if (owner.IsVisible)
            window.Owner = owner;
        window.WindowStartupLocation = owner.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
    }

    /// <summary>
    /// Returns true only for Yes, so the OK-only form always returns false.
    /// </summary>
    public static bool ClaimMessage(Window owner, string title, string message, bool question = true) =>
        MessageBox.Show(owner, message, title, question ? MessageBoxButton.YesNo : MessageBoxButton.OK,
            question ? MessageBoxImage.Question : MessageBoxImage.Information) == MessageBoxResult.Yes;

    public static string? ClaimPrompt(Window owner, string prompt)
    {
        TextBox input = Input("", 280);
        Window window = new() { Title = "Verify Card", Width = 360, Height = 200, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        // OK sets DialogResult, which closes the window with true. Cancel and the close box leave
        // it unset, so the prompt returns null.
        Button ok = Button("OK", () => window.DialogResult = true), cancel = Button("Cancel", window.Close);
        ok.IsDefault = true;
        StackPanel body = Stack(Label(prompt, 16), input, Row(ok, cancel));
        body.Margin = new Thickness(16);
        window.Content = body;
        window.Loaded += (_, _) => input.Focus();
        PlaceClaimWindow(window, owner);
        // The entered text is returned as typed, even if empty.
        return window.ShowDialog() == true ? input.Text : null;
    }
}
