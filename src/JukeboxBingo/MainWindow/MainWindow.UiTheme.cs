/*
 * Recolors a window's logical tree by walking it recursively and setting theme brushes or styles
 * on each element according to its type. The walk passes one ThemePass along by reference, so its
 * seen set covers the whole traversal. Two flags record whether a Button or ComboBox lies above
 * the element, and these decide text colour.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
namespace JukeboxBingo.Wpf;

public partial class MainWindow {

    private struct ThemePass {
        /// <summary>
        /// Every element visited so far in this walk, so none is restyled twice.
        /// </summary>
        public HashSet<DependencyObject> seen;
        public Brush page;
        public Brush panel;
        public Brush ink;
    }

    private void ApplyTheme(FrameworkElement item, bool inButton, bool inCombo, ref ThemePass theme) {
        // Add returns false for an element already seen. Because this return comes before the
        // recursion, excluded elements keep their whole subtree untouched.
        if (!theme.seen.Add(item)
            || item == hostBoard || item == numberPattern || item == hostPattern || item == videoPreview
            || item is TextMessageDisplay or FixedPage or DocumentViewer || item is Button picker && picker.ToolTip as string == "Choose color")
            return;
        switch (item) {
            case Panel page: page.Background = theme.page; break;
            case Border surface: if (surface.Tag as string != "HomeLogoSurface" && surface.Background != null) surface.Background = theme.panel; break;
            // Text inside a combo gets dark ink, inside a button white, otherwise theme ink. A
            // background is replaced only if one is already set, so transparent labels stay
            // transparent.
            case TextBlock l: if (l != elapsedGameTime) l.Foreground = inCombo ? Ui.Brush("#101820") : inButton ? Brushes.White : theme.ink; if (l.Background != null) l.Background = theme.panel; break;
            case Button b:
                b.Style = (Style)modernTheme["RoundedButton"];
                // Local values override style setters, so clearing them lets the RoundedButton
                // style supply the background and border.
                b.ClearValue(BackgroundProperty); b.ClearValue(BorderBrushProperty);
                b.Foreground = Brushes.White;
                break;
            case ListBox x: x.Background = theme.panel; x.Foreground = theme.ink; break;
            case TextBox t when t == songNotes: t.Background = theme.panel; t.Foreground = modernDark ? Brushes.White : theme.ink; t.CaretBrush = t.Foreground; break;
            case TextBox t: t.Background = theme.panel; t.Foreground = theme.ink; t.CaretBrush = theme.ink; break;
            case ComboBox x: x.Style = (Style)modernTheme[typeof(ComboBox)]; x.Foreground = Ui.Brush("#101820"); x.Background = Brushes.White; break;
            case ComboBoxItem x: x.Foreground = Ui.Brush("#101820"); x.Background = Brushes.White; break;
            case TabItem: break;
            case Control other: other.Foreground = theme.ink; break;
        }
        // Only FrameworkElement children are visited, and once either flag becomes true it stays
        // true for all descendants.
        foreach (var child in LogicalTreeHelper.GetChildren(item).OfType<FrameworkElement>())
            ApplyTheme(child, inButton || item is Button, inCombo || item is ComboBox, ref theme);
    }
}
