using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace JukeboxBingo.Wpf;

// Colour swatch button that opens the native Windows colour dialog, as the legacy forms did.
public static class LegacyColorPicker
{
    [StructLayout(LayoutKind.Sequential)]
    struct ChooseColorInfo { public int Size; public nint Owner, Instance; public uint Result; public nint Custom; public int Flags; public nint Data, Hook, Template; }

    [DllImport("comdlg32.dll", EntryPoint = "ChooseColorW")]
    static extern bool ChooseColor(ref ChooseColorInfo info);

    /// <summary>
    /// RgbInit opens the dialog at the colour in Result; FullOpen shows the custom-colour part at
    /// once.
    /// </summary>
    const int RgbInit = 0x1, FullOpen = 0x2;
    // The dialog's sixteen custom colours, kept for the whole session.
    static readonly nint custom = GCHandle.Alloc(new uint[16], GCHandleType.Pinned).AddrOfPinnedObject();

    public static Button Swatch(Func<string> current, Action<string> changed, Func<Window> owner)
    {
        Button swatch = new() { Background = Ui.Brush(current()), ToolTip = "Choose color", Width = 26, Height = 26 };
        swatch.Click += (_, _) =>
        {
            ChooseColorInfo info = new()
            {
                Size = Marshal.SizeOf<ChooseColorInfo>(), Owner = new WindowInteropHelper(owner()).Handle,
                Result = ToColorRef(Ui.Color(current())), Custom = custom, Flags = RgbInit | FullOpen
            };
            if (!ChooseColor(ref info)) return;
            Color color = FromColorRef(info.Result);
            // Written as #RRGGBB; alpha is not kept.
            string value = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            swatch.Background = Ui.Brush(value);
            changed(value);
        };
        return swatch;
    }

    /// <summary>
    /// COLORREF holds red in the low byte, e.g. R=0x12, G=0x34, B=0x56 gives 0x00563412.
    /// </summary>
    public static uint ToColorRef(Color color) => (uint)(color.R | color.G << 8 | color.B << 16);

    public static Color FromColorRef(uint colorRef) => Color.FromRgb((byte)colorRef, (byte)(colorRef >> 8), (byte)(colorRef >> 16));
}
