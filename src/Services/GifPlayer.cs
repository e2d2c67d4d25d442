/*
 * Loops frames on a dispatcher timer, handing each frame to the callback and then waiting that
 * frame's own delay before showing the next.
 */
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PhotoBoothClient.Services;

public class GifPlayer
{
    private readonly DispatcherTimer _timer = new();
    private readonly Action<BitmapSource> _onFrame;
    private BitmapSource[] _frames = Array.Empty<BitmapSource>();
    private int[] _delaysMs = Array.Empty<int>();
    private int _index;

    public GifPlayer(Action<BitmapSource> onFrame)
    {
        _onFrame = onFrame;
        _timer.Tick += (_, _) => Advance();
    }

    public void Play(BitmapSource[] frames, int[] delaysMs)
    {
        Stop();
        _frames = frames;
        _delaysMs = delaysMs;
        _index = 0;
        if (_frames.Length == 0) return;
        ShowCurrent();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    private void Advance()
    {
        _timer.Stop();
        // Wraps to 0 after the last frame, so playback repeats until Stop or another Play.
        _index = (_index + 1) % _frames.Length;
        ShowCurrent();
    }

    private void ShowCurrent()
    {
        _onFrame(_frames[_index]);
        // The interval is reset for every frame because delays differ, so delaysMs needs at least
        // as many entries as frames.
        _timer.Interval = TimeSpan.FromMilliseconds(_delaysMs[_index]);
        _timer.Start();
    }
}
