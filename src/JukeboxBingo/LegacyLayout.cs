/*
 * Builds a WPF element tree from a JSON layout description embedded as an assembly resource, where
 * each entry under "controls" describes one control by type, text, colours, font, size, docking
 * and child ids. Build is called with a root name and recurses through the "children" ids.
 * Elements that already appear in the bindings dictionary are reused; all others are created from
 * their "type". Every built element is recorded in Elements by name, and each control that
 * declares "events" is queued in Connections as a (name, events, bound) tuple for later wiring.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace JukeboxBingo.Wpf;
public sealed class LegacyLayout
{
    /// <summary>
    /// Cloned copy of the "controls" object, keyed by control name, which Build looks up for each
    /// node.
    /// </summary>
    readonly JsonElement controls;
    readonly Dictionary<string, FrameworkElement> bindings;
    /// <summary>
    /// Every element built so far, keyed by control name; for GLabel1 this holds the Viewbox
    /// wrapper rather than the TextBlock.
    /// </summary>
    public readonly Dictionary<string, FrameworkElement> Elements = [];
    public readonly List<object> Connections = [];

    public LegacyLayout(Dictionary<string, FrameworkElement> bindings, string file = "legacy-layout.json")
    {
        this.bindings = bindings;
        // The resource name is "JukeboxBingo.Layouts." followed by the file name, so a layout must
        // be embedded under that namespace or construction throws.
        using var resource = GetType().Assembly.GetManifestResourceStream("JukeboxBingo.Layouts." + file)
            ?? throw new InvalidDataException("Missing application layout: " + file);
        using var document = JsonDocument.Parse(resource);
        // Clone detaches the element from the document, which is disposed when the constructor
        // returns; without it later reads of controls would fail.
        controls = document.RootElement.GetProperty("controls").Clone();
    }

    static string String(JsonElement n, string p, string fallback = "") =>
        n.TryGetProperty(p, out var v) ? v.GetString() ?? fallback : fallback;

    static double[] Array(JsonElement n, string p, double[] fallback) =>
        n.TryGetProperty(p, out var v) ? [.. v.EnumerateArray().Select(e => e.GetDouble())] : fallback;

    static int Integer(JsonElement n, string p, int fallback = 1) =>
        n.TryGetProperty(p, out var v) ? v.GetInt32() : fallback;

    static Thickness Padding(JsonElement n, string p, double fallback = 3)
    {
        var a = Array(n, p, [fallback]);
        // A one-value array gives a uniform thickness; any other array is read as left, top,
        // right, bottom.
        return a.Length == 1 ? new(a[0]) : new(a[0], a[1], a[2], a[3]);
    }

    static Brush? Color(JsonElement n, string p)
    {
        var v = String(n, p, "");
        // "Color.Red" has its six-character prefix cut and "Red" is passed on; unknown or missing
        // values yield null so callers can keep their own default.
        return v.StartsWith("Color.") ? Ui.Brush(v[6..])
            : v == "SystemColors.Control" ? SystemColors.ControlBrush
            : v == "SystemColors.ControlText" ? SystemColors.ControlTextBrush : null;
    }

    static void Definitions(Grid grid, JsonElement n, string axis)
    {
        // axis is "column" or "row", so the keys read are columncount/columnStyles or
        // rowcount/rowStyles; a missing count means one track.
        var count = Integer(n, axis + "count");
        var styles = n.TryGetProperty(axis + "Styles", out var s) ? s.EnumerateArray().Take(count).ToArray() : [];
        for (var i = 0; i < count; i++)
        {
            var e = i < styles.Length ? styles[i] : default;
            // Each style is [unit, value]: "Absolute" becomes fixed pixels, any other unit becomes
            // a star weight, so ["Percent", 30] and ["Percent", 70] share space 30:70; tracks
            // without a style get 1*.
            var gl = e.ValueKind is not JsonValueKind.Undefined
                ? new GridLength(e[1].GetDouble(), e[0].GetString() == "Absolute" ? GridUnitType.Pixel : GridUnitType.Star)
                : new GridLength(1, GridUnitType.Star);
            if (axis == "column") grid.ColumnDefinitions.Add(new() { Width = gl });
            else grid.RowDefinitions.Add(new() { Height = gl });
        }
    }

    public FrameworkElement Build(string name)
    {
        var n = controls.GetProperty(name);
        bool bound = bindings.TryGetValue(name, out FrameworkElement? element);
        if (!bound)
        {
            // A node becomes a Grid container when it has children or declares a table layout
            // through columncount.
            if (n.GetProperty("children").GetArrayLength() > 0 || n.TryGetProperty("columncount", out _))
            {
                // Nested containers without a backcolor default to transparent so the parent shows
                // through; only a node without "parent" gets the system control background.
                Grid g = new() { Background = Color(n, "backcolor") ?? (n.TryGetProperty("parent", out _) ? Brushes.Transparent : SystemColors.ControlBrush) };
                if (n.TryGetProperty("columncount", out _)) { Definitions(g, n, "column"); Definitions(g, n, "row"); }
                foreach (var id in n.GetProperty("children").EnumerateArray().Select(x => x.GetString()!))
                {
                    var child = controls.GetProperty(id);
                    // Children are built recursively and added in array order, so later children
                    // draw over earlier ones in the same cell.
                    var w = Build(id);
                    // Table children are placed by "cell" [column, row] and spans; other
                    // containers place children by absolute location.
                    if (n.TryGetProperty("columncount", out _))
                    {
                        var c = Array(child, "cell", [0, 0]);
                        Grid.SetColumn(w, (int)c[0]); Grid.SetRow(w, (int)c[1]);
                        Grid.SetColumnSpan(w, Integer(child, "columnSpan"));
                        Grid.SetRowSpan(w, Integer(child, "rowSpan"));
                        PositionTable(w, child);
                    }
                    else PositionPanel(w, child, n);
                    g.Children.Add(w);
                }
                // Padding is only wrapped in a Border when it is non-zero; the Border copies the
                // grid background so the padded rim matches.
                if (String(n, "type") == "GroupBox") element = GroupFrame(g, n);
                else if (Padding(n, "padding", 0) != new Thickness(0)) element = new Border { Padding = Padding(n, "padding", 0), Child = g, Background = g.Background };
                else element = g;
            }
            else element = Default(n);
        }
        // Bound elements are also renamed and tagged with their layout name here.
        element.Name = name;
        Elements[name] = element;
        element.Tag = name;
        if (n.TryGetProperty("visible", out var v) && !v.GetBoolean())
            element.Visibility = Visibility.Collapsed;
        if (n.TryGetProperty("events", out var events))
        {
            // The event list is kept for a later wiring step; an unbound control that expects
            // handlers is disabled because nothing will be attached to it.
            Connections.Add((name, events, bound));
            if (!bound && element is Control c) c.IsEnabled = false;
        }
        if (element is Control cc)
        {
            // Minimum sizes are cleared so the layout's explicit sizes can shrink controls below
            // WPF theme minimums.
            cc.MinHeight = cc.MinWidth = 0; cc.Padding = new(1);
            if (n.TryGetProperty("font", out var f))
            {
                cc.FontFamily = new(f[0].GetString()!);
                // Font sizes are in points and converted to device-independent pixels: 9pt × 96 /
                // 72 = 12.
                cc.FontSize = f[1].GetDouble() * 96.0 / 72.0;
                cc.FontWeight = f[2].GetString() == "Bold" ? FontWeights.Bold : FontWeights.Normal;
            }
            if (Color(n, "forecolor") is { } fg) cc.Foreground = fg;
            // Transparent backcolors are skipped so the control keeps its theme background, and a
            // button whose tooltip is "Choose color" keeps whatever background it already has.
            if (Color(n, "backcolor") is { } bg && bg != Brushes.Transparent && !(cc is Button b && b.ToolTip as string == "Choose color"))
                cc.Background = bg;
        }
        if (element is TextBlock text)
        {
            text.Margin = new(0);
            if (n.TryGetProperty("font", out var f))
            {
                text.FontFamily = new(f[0].GetString()!);
                text.FontSize = f[1].GetDouble() * 96.0 / 72.0;
                text.FontWeight = f[2].GetString() == "Bold" ? FontWeights.Bold : FontWeights.Normal;
            }
            if (Color(n, "forecolor") is { } fg) text.Foreground = fg;
            var align = String(n, "textalign");
            text.TextAlignment = align.EndsWith("Right") ? TextAlignment.Right
                : align.EndsWith("Center") || String(n, "type") == "gLabel" ? TextAlignment.Center : TextAlignment.Left;
            text.VerticalAlignment = VerticalAlignment.Center;
        }
        // Plain string content is swapped for a wrapping TextBlock; the image step below relies on
        // this to move the text into the tooltip.
        if (element is Button button && button.Content is string label)
            button.Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Image replacement applies to unbound buttons and to bound ones named with the tb_music_
        // or rbingo_music_ prefix, and only when a matching asset file exists.
        if (!bound || name.StartsWith("tb_music_") || name.StartsWith("rbingo_music_"))
            if (element is Button legacy && n.TryGetProperty("image", out var image) && Asset(image.GetString()!) is { } file)
            {
                if (legacy.Content is TextBlock content) legacy.ToolTip = content.Text;
                legacy.Content = new Image { Source = Ui.Bitmap(file), Stretch = Stretch.Uniform, Margin = new(3) };
            }
        if (name == "GLabel1" && element is TextBlock glTitle)
        {
            // GLabel1 is wrapped in a Viewbox so its text scales with the available space; the
            // Elements entry, name and tag move to the wrapper, which is what the caller
            // positions.
            element = new Viewbox { Child = glTitle, Stretch = Stretch.Uniform, Margin = new(0) };
            element.Name = name; element.Tag = name; Elements[name] = element;
        }
        return element;
    }

    /// <summary>
    /// Stacks a grey border, the content grid and a caption in one Grid; the border starts 8 units
    /// down so the caption, whose solid background hides the line behind it, sits across its top
    /// edge.
    /// </summary>
    static Grid GroupFrame(Grid panel, JsonElement node)
    {
        Grid group = new();
        group.Children.Add(new Border { BorderBrush = Brushes.Gray, BorderThickness = new(1), Margin = new(0, 8, 0, 0) });
        group.Children.Add(panel);
        TextBlock caption = new()
        {
            Text = String(node, "text"), Background = SystemColors.ControlBrush,
            Foreground = Color(node, "forecolor") ?? Brushes.Black,
            Margin = new(8, 0, 0, 0), Padding = new(2, 0, 2, 0),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top
        };
        if (node.TryGetProperty("font", out var font))
        {
            caption.FontFamily = new(font[0].GetString()!);
            caption.FontSize = font[1].GetDouble() * 96.0 / 72.0;
            caption.FontWeight = font[2].GetString() == "Bold" ? FontWeights.Bold : FontWeights.Normal;
        }
        group.Children.Add(caption);
        return group;
    }

    static string? Asset(string name)
    {
        // A .png file is preferred over a .jpg of the same name; null means neither exists in the
        // Assets folder.
        foreach (var extension in new[] { ".png", ".jpg" })
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", name + extension);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    FrameworkElement Default(JsonElement n)
    {
        var t = String(n, "type");
        // Every ampersand is removed from the displayed text.
        var text = String(n, "text").Replace("&", "");
        // Any type containing "Label", including gLabel, becomes a wrapping TextBlock.
        if (t.Contains("Label")) return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        if (t == "PictureBox")
        {
            // backgroundimage is used first, with image as the fallback.
            var file = Asset(String(n, "backgroundimage", String(n, "image", "")));
            return new Image { Source = file is null ? null : Ui.Bitmap(file), Stretch = Stretch.Uniform };
        }
        if (t is "Button" or "CButton") return new Button { Content = text };
        if (t == "CheckBox") return new CheckBox { Content = text };
        if (t == "RadioButton") return new RadioButton { Content = text };
        if (t == "ComboBox") return new ComboBox();
        if (t is "TextBox" or "RichTextBox" or "NumericUpDown" or "DateTimePicker") return new TextBox { Text = text };
        if (t == "ListBox") return new ListBox();
        if (t == "ProgressBar") return new ProgressBar();
        // Unrecognised types become an empty Grid so the tree can still be built.
        return new Grid();
    }

    static void PositionTable(FrameworkElement child, JsonElement n)
    {
        // Size is reset first so an axis that is stretched keeps no earlier fixed size.
        child.Width = child.Height = double.NaN;
        child.Margin = Padding(n, "margin");
        var dock = String(n, "dock");
        var anchor = String(n, "anchor");
        var size = Array(n, "size", [100, 25]);
        // Fill docking or anchoring to both sides stretches across the cell; otherwise the stored
        // width is used and the control is aligned to its anchored side, or centred with no
        // horizontal anchor. For example anchor "Top, Left" with the default size gives 100×25 at
        // the top-left of the cell.
        if (dock.EndsWith("Fill") || (anchor.Contains("Left") && anchor.Contains("Right")))
            child.HorizontalAlignment = HorizontalAlignment.Stretch;
        else
        {
            child.Width = size[0];
            child.HorizontalAlignment = anchor.Contains("Right") ? HorizontalAlignment.Right
                : anchor.Contains("Left") ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        }
        if (dock.EndsWith("Fill") || (anchor.Contains("Top") && anchor.Contains("Bottom")))
            child.VerticalAlignment = VerticalAlignment.Stretch;
        else
        {
            child.Height = size[1];
            child.VerticalAlignment = anchor.Contains("Top") ? VerticalAlignment.Top
                : anchor.Contains("Bottom") ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        }
        // Autosized radio buttons and checkboxes take their natural height and are centred
        // vertically in the cell.
        if (n.TryGetProperty("autosize", out var auto) && auto.GetBoolean() && child is RadioButton or CheckBox)
        {
            child.Height = double.NaN;
            child.VerticalAlignment = VerticalAlignment.Center;
        }
        if (child is Slider slider && String(n, "orientation").EndsWith("Vertical")) slider.Orientation = global::System.Windows.Controls.Orientation.Vertical;
    }

    static void PositionPanel(FrameworkElement child, JsonElement n, JsonElement parent)
    {
        var dock = String(n, "dock");
        var location = Array(n, "location", [0, 0]);
        var size = Array(n, "size", [100, 25]);
        // Without row or column definitions, the top-left margin places the child at its absolute
        // location inside the parent grid.
        child.Margin = new(location[0], location[1], 0, 0);
        child.HorizontalAlignment = HorizontalAlignment.Left;
        child.VerticalAlignment = VerticalAlignment.Top;
        child.Width = size[0]; child.Height = size[1];
        if (dock.EndsWith("Fill"))
        {
            child.Width = child.Height = double.NaN;
            // Inside a GroupBox a filling child is inset 17 units from the top to clear the
            // caption drawn by GroupFrame.
            child.Margin = String(parent, "type") == "GroupBox" ? new(3, 17, 3, 3) : new(0);
            child.HorizontalAlignment = HorizontalAlignment.Stretch;
            child.VerticalAlignment = VerticalAlignment.Stretch;
        }
        else if (dock.EndsWith("Left"))
        {
            // Left docking keeps the width but fills the full height at the parent's left edge.
            child.Height = double.NaN; child.Margin = new(0);
            child.VerticalAlignment = VerticalAlignment.Stretch;
        }
        // A Viewbox, as built for GLabel1, always fills its parent so its content can scale.
        if (child is Viewbox) { child.Width = child.Height = double.NaN; child.Margin = new(0); child.HorizontalAlignment = HorizontalAlignment.Stretch; child.VerticalAlignment = VerticalAlignment.Stretch; }
        if (n.TryGetProperty("autosize", out var auto) && auto.GetBoolean() && child is RadioButton or CheckBox)
        {
            child.Height = double.NaN;
            child.Width = double.NaN;
        }
    }
}
