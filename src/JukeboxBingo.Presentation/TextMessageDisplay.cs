/*
 * Fixed 1280×720 clipped panel that shows one wrapped text message styled from Settings. Each
 * Configure call resets the background, font, size, colours, alignment and optional drop shadow,
 * so nothing is left over from earlier calls. The shadow is set on a Border that wraps the
 * TextBlock and is inset 30 units from the panel's edges.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

public sealed class TextMessageDisplay : Grid
{
    public static readonly double[] FontSizes = [8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30, 32, 34, 40, 52, 70];
    public readonly TextBlock Message = new() { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Border shadow = new();

    public TextMessageDisplay()
    {
        Width = 1280;
        Height = 720;
        ClipToBounds = true;
        shadow.Margin = new Thickness(30);
        shadow.Child = Message;
        Children.Add(shadow);
    }

    public void Configure(string value, Settings settings)
    {
        Background = Ui.Brush(settings.TextBackground);
        Message.Text = value;
        Message.FontFamily = new FontFamily(settings.TextFont);
        // The setting is clamped to 6–400, scaled by 5.3 and converted from points to
        // device-independent units; a setting of 12 gives 12 × 5.3 × 96 / 72 = 84.8.
        Message.FontSize = Math.Clamp(settings.TextSize, 6, 400) * 5.3 * 96 / 72;
        Message.Foreground = Ui.Brush(settings.TextForeground);
        // The alignment string is read from both ends: "TopLeft" gives left and top, and any end
        // that does not match falls back to centre on that axis.
        Message.TextAlignment = settings.TextAlignment.EndsWith("Left") ? TextAlignment.Left
            : settings.TextAlignment.EndsWith("Right") ? TextAlignment.Right : TextAlignment.Center;
        Message.VerticalAlignment = settings.TextAlignment.StartsWith("Top") ? VerticalAlignment.Top
            : settings.TextAlignment.StartsWith("Bottom") ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        Message.Effect = null;
        // The shadow sits on the Border rather than the TextBlock, whose own Effect was cleared
        // just before.
        shadow.Effect = settings.TextShadow
            ? new DropShadowEffect { Color = ((SolidColorBrush)Ui.Brush(settings.TextShadowColor)).Color, BlurRadius = 6, ShadowDepth = 8, Opacity = 1 }
            : null;
    }
}
