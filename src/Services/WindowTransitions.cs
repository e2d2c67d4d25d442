using System;
using System.Windows;
using System.Windows.Threading;

namespace PhotoBoothClient.Services;

/// <summary>
/// Shows a window fully transparent until its content has rendered, hiding the brief blank flash between windows.
/// Window sizes/positions are left exactly as-is.
/// </summary>
public static class WindowTransitions
{
    public static void ShowSeamlessly(this Window window)
    {
        // The window starts invisible but is still shown, so it renders and raises
        // ContentRendered.
        window.Opacity = 0;
        window.ContentRendered += Reveal;
        window.Show();

        // Safety net in case content never fires ContentRendered (extremely rare) — never leave a window permanently invisible.
        var fallback = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        fallback.Tick += (_, _) =>
        {
            fallback.Stop();
            // Only reveals the window if it is still fully transparent, so an opacity set
            // elsewhere in the meantime is left alone.
            if (window.Opacity == 0) Reveal(window, EventArgs.Empty);
        };
        fallback.Start();

        // Removes its own handler so it runs once, even if the timer fallback has already revealed
        // the window.
        void Reveal(object? sender, EventArgs e)
        {
            window.ContentRendered -= Reveal;
            window.Opacity = 1;
        }
    }
}
