// Stand-in for ControlzEx's ThemeManager (the package is not served here): only the member the
// updater window calls, applying a "Base.Accent" theme with plain brushes.
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace ControlzEx.Theming;

public class ThemeManager
{
    public static ThemeManager Current { get; } = new();

    /// <summary>
    /// Applies a theme named "Base.Accent", e.g. "Dark.Blue": Dark or Light sets the background and
    /// foreground, and the accent, a named colour, becomes the border brush.
    /// </summary>
    public void ChangeTheme(Control control, string themeName)
    {
        string[] parts = themeName.Split('.');
        (Brush background, Brush foreground) = parts[0] switch
        {
            "Dark" => (Brushes.Black, Brushes.White),
            "Light" => (Brushes.White, Brushes.Black),
            _ => throw new ArgumentException($"Unknown theme base in '{themeName}'.", nameof(themeName))
        };

        control.Background = background;
        control.Foreground = foreground;
        if (parts.Length > 1)
            control.BorderBrush = (Brush)new BrushConverter().ConvertFromString(parts[1])!;
    }
}
