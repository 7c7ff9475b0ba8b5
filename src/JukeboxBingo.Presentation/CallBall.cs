/*
 * Draws a blue ball with a white centre disc showing a call such as "B-7", and can roll it in from
 * the right. SetNumber updates the text and, given a positive duration and a laid-out control,
 * animates a horizontal shift of the whole ball together with a rotation of the centre disc. Both
 * animations end at rest. The angle is derived from the distance so the disc turns as if rolling
 * without slipping.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;

namespace JukeboxBingo.Wpf;

/// <summary>Rolling call ball that shows the letter and number of a call.</summary>
internal sealed class CallBall : Grid
{
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(14, 37, 66));
    /// <summary>
    /// travel moves the whole Viewbox. rotation turns only the centre disc, so the outer gradient
    /// and highlight stay fixed.
    /// </summary>
    private readonly TranslateTransform travel = new();
    private readonly RotateTransform rotation = new();
    private readonly TextBlock number = new()
    {
        FontFamily = new("Arial"),
        FontWeight = FontWeights.Bold,
        Foreground = Ink,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 55,
    };

    public CallBall()
    {
        // Clipping hides the ball while it starts outside the control on the right.
        ClipToBounds = true;
        var ball = new Grid { Width = 200, Height = 200 };
        var gradient = new RadialGradientBrush
        {
            GradientOrigin = new(.29, .17),
            Center = new(.39, .33),
            RadiusX = .7,
            RadiusY = .7,
        };
        gradient.GradientStops.Add(new(Color.FromRgb(103, 186, 255), 0));
        gradient.GradientStops.Add(new(Color.FromRgb(29, 104, 198), .37));
        gradient.GradientStops.Add(new(Color.FromRgb(14, 59, 136), .76));
        gradient.GradientStops.Add(new(Color.FromRgb(7, 23, 61), 1));
        ball.Children.Add(new Ellipse
        {
            Fill = gradient,
            Stroke = Brushes.MidnightBlue,
            StrokeThickness = 2,
        });

        var centre = new Grid
        {
            Width = 150,
            Height = 150,
            RenderTransform = rotation,
            RenderTransformOrigin = new(.5, .5),
        };
        centre.Children.Add(new Ellipse
        {
            Fill = new LinearGradientBrush(Colors.White, Color.FromRgb(207, 220, 228), 60),
            Stroke = Ink,
            StrokeThickness = 3,
        });
        centre.Children.Add(new Ellipse
        {
            Margin = new(5),
            Stroke = Brushes.LightSlateGray,
            StrokeThickness = 1,
        });
        centre.Children.Add(number);
        ball.Children.Add(centre);
        // Added after the centre, so this highlight is drawn on top of it and does not turn with
        // the disc.
        ball.Children.Add(new Ellipse
        {
            Fill = new RadialGradientBrush(Colors.White, Colors.Transparent),
            Opacity = .75,
            Width = 37,
            Height = 16,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(42, 15, 0, 0),
            RenderTransform = new RotateTransform(-26),
        });
        Children.Add(new Viewbox
        {
            Child = ball,
            Margin = new(8),
            Stretch = Stretch.Uniform,
            RenderTransform = travel,
        });
    }

    public void SetNumber(int value, TimeSpan duration)
    {
        // Values outside 1–75 are ignored, leaving the previous text and any running roll
        // untouched.
        if (value is < 1 or > 75)
            return;
        // Letters follow blocks of 15: for 47, (47 - 1) / 15 = 3 selects 'G', giving "G-47".
        number.Text = $"{"BINGO"[(value - 1) / 15]}-{value}";
        // Passing null removes any running animation, so each property drops back to its base
        // value 0 before a new roll starts.
        travel.BeginAnimation(TranslateTransform.XProperty, null);
        rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        // A zero duration, or a control not yet laid out, shows the number at rest without motion.
        if (duration <= TimeSpan.Zero || ActualWidth <= 0)
            return;
        // The ball's drawn diameter is the smaller side minus the Viewbox's 8-pixel margin on each
        // side, with a minimum of 1.
        var diameter = Math.Max(1, Math.Min(ActualWidth, ActualHeight) - 16);
        // The Viewbox is centred, so a shift of (width + diameter) / 2 puts the ball's left edge
        // at the control's right edge. For 300×200 this gives diameter 184 and distance 242.
        var distance = (ActualWidth + diameter) / 2;
        DoubleAnimation Roll(double start)
        {
            // With FillBehavior.Stop the property returns to its base value 0 when the roll ends,
            // which matches the end value, so the ball stays put.
            return new(start, 0, duration)
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop,
            };
        }
        travel.BeginAnimation(TranslateTransform.XProperty, Roll(distance));
        // The angle is distance divided by circumference, times 360. For distance 242 and diameter
        // 184 this is about 150.7 degrees.
        rotation.BeginAnimation(RotateTransform.AngleProperty, Roll(distance * 360 / (Math.PI * diameter)));
    }
}
