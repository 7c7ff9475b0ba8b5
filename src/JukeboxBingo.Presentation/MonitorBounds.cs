namespace JukeboxBingo.Wpf;

/// <summary>A display's full rectangle in Win32 screen pixels.</summary>
public sealed record MonitorBounds(int Left, int Top, int Right, int Bottom, bool IsPrimary);
