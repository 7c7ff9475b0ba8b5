/*
 * Builds a full-screen card announcing the outcome of a bingo claim over a backdrop image. The
 * constructor picks a heading, subtitle and accent colour from the state string; any value other
 * than "winner" or "invalid" falls back to the checking text. The message is placed in the left
 * column of a two-column grid. The backdrop is loaded once from an embedded resource and reused by
 * every instance.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;

namespace JukeboxBingo.Wpf;

internal sealed class BingoClaimScreen : Grid
{
    /// <summary>
    /// Lazy means the resource is decoded only on the first construction. Freezing lets the one
    /// bitmap be shared by all instances.
    /// </summary>
    private static readonly Lazy<BitmapImage> Backdrop = new(() =>
    {
        using var stream = typeof(BingoClaimScreen).Assembly
            .GetManifestResourceStream("Bingo.ClaimBackdrop.jpg")
            ?? throw new FileNotFoundException("Missing Bingo claim backdrop.");
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad reads every pixel during EndInit, so the using block can dispose the stream
        // straight after without breaking the image.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    });

    public BingoClaimScreen(string state)
    {
        (string eyebrow, string title, var accent) = state switch
        {
            "winner" => ("Bingo!", "We have a winner", Color.FromRgb(113, 233, 164)),
            "invalid" => ("No bingo", "Claim not confirmed", Color.FromRgb(255, 175, 127)),
            _ => ("Card check", "Checking a claim", Color.FromRgb(117, 203, 255)),
        };
        // UniformToFill crops rather than letterboxes. Right alignment keeps the right side of the
        // picture in view when it is cropped.
        Background = new ImageBrush(Backdrop.Value)
        {
            Stretch = Stretch.UniformToFill,
            AlignmentX = AlignmentX.Right,
        };
        // A 63:37 star split; the message stays in column 0 because no column is set on it.
        ColumnDefinitions.Add(new() { Width = new(63, GridUnitType.Star) });
        ColumnDefinitions.Add(new() { Width = new(37, GridUnitType.Star) });
        var accentBrush = new SolidColorBrush(accent);
        var message = new StackPanel { Width = 630, Margin = new(54, 18, 0, 18) };
        message.Children.Add(new Border
        {
            Background = accentBrush,
            Width = 90,
            Height = 7,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 0, 0, 20),
        });
        message.Children.Add(new TextBlock
        {
            Text = eyebrow,
            Foreground = Brushes.White,
            FontFamily = new("Segoe UI"),
            FontWeight = FontWeights.Bold,
            FontSize = 100,
        });
        message.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = accentBrush,
            FontFamily = new("Segoe UI"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 44,
        });
        // The Viewbox scales the fixed 630-wide panel and its 100pt text down or up to fit the
        // left column.
        Children.Add(new Viewbox { Child = message, Stretch = Stretch.Uniform });
    }
}
