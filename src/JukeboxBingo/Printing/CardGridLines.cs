/*
 * Draws a rows-by-columns grid of black lines over the element's full rendered size, for use as an
 * overlay that ignores the mouse. Outer lines are pulled inward by half a stroke so they stay
 * inside the bounds, and a guideline set pins every stroke edge to device pixels.
 */
using System.Windows;
using System.Windows.Media;

namespace JukeboxBingo.Wpf;

public sealed class CardGridLines : FrameworkElement
{
    public int Cells => Columns;
    public int Rows { get; }
    public int Columns { get; }
    public double LineWidth { get; }

    public CardGridLines(int cells, double lineWidth) : this(cells, cells, lineWidth) { }

    public CardGridLines(int rows, int columns, double lineWidth)
    {
        Rows = rows;
        Columns = columns;
        // A NaN, infinite, zero or negative width falls back to 1 so the pen and the half-width
        // insets stay usable.
        LineWidth = double.IsFinite(lineWidth) && lineWidth > 0 ? lineWidth : 1;
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        var pen = new Pen(Brushes.Black, LineWidth);
        pen.Freeze();
        double half = LineWidth / 2;
        // Interior lines split the width evenly, while the first and last lines move inward by
        // half a stroke so they are not clipped; with ActualWidth 200, 5 columns and width 2, X
        // gives 1, 40, 80, 120, 160 and 199.
        double X(int i) => i == 0 ? half : i == Columns ? ActualWidth - half : ActualWidth * i / Columns;
        double Y(int i) => i == 0 ? half : i == Rows ? ActualHeight - half : ActualHeight * i / Rows;
        // Guidelines on both edges of each stroke keep lines crisp instead of blurred across two
        // pixels.
        var guidelines = new GuidelineSet();
        for (int i = 0; i <= Columns; i++) { guidelines.GuidelinesX.Add(X(i) - half); guidelines.GuidelinesX.Add(X(i) + half); }
        for (int i = 0; i <= Rows; i++) { guidelines.GuidelinesY.Add(Y(i) - half); guidelines.GuidelinesY.Add(Y(i) + half); }
        drawing.PushGuidelineSet(guidelines);
        for (int i = 0; i <= Columns; i++) drawing.DrawLine(pen, new Point(X(i), 0), new Point(X(i), ActualHeight));
        for (int i = 0; i <= Rows; i++) drawing.DrawLine(pen, new Point(0, Y(i)), new Point(ActualWidth, Y(i)));
        drawing.Pop();
    }
}
