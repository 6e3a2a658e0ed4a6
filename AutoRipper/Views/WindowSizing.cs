using Avalonia;
using Avalonia.Controls;
using System;

namespace AutoRipper.Views;

internal static class WindowSizing
{
    /// <summary>
    /// Sizes and positions <paramref name="window"/> to half the width/height of
    /// the working area of the screen it currently occupies (its current screen if
    /// already shown, otherwise the primary screen), and centers it there.
    /// Call after <c>InitializeComponent</c>.
    /// </summary>
    public static void ApplyHalfScreenCentered(this Window window)
    {
        try
        {
            var screens = window.Screens;
            if (screens is null)
                return;

            // Before the window is shown it may not map to a screen, so the primary screen is used
            // instead.
            var screen = screens.ScreenFromVisual(window) ?? screens.Primary;
            if (screen is null)
                return;

            var scaling = screen.Scaling;
            // A zero or negative scale would give an infinite or negative size, so it falls back
            // to 1.
            if (scaling <= 0) scaling = 1.0;

            // The working area excludes task bars, menu bars and docks.
            var area = screen.WorkingArea;

            // Convert physical pixels to logical units for Window.Width/Height.
            double w = area.Width / 2.0 / scaling;
            double h = area.Height / 2.0 / scaling;

            // Manual startup location keeps the framework from moving the window away from the
            // position set below.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Width = w;
            window.Height = h;

            // Position in physical pixels (PixelPoint space).
            int physW = area.Width / 2;
            // Centring uses whole physical pixels; for a 1920x1080 area at 0,0 the window is
            // 960x540 and is placed at 480,270.
            int physH = area.Height / 2;
            int x = area.X + (area.Width - physW) / 2;
            int y = area.Y + (area.Height - physH) / 2;
            window.Position = new PixelPoint(x, y);
        }
        catch
        {
            // Best-effort: if screen info isn't available yet, leave the requested
            // size and startup location.
        }
    }
}
