/*
 * Drives a webcam through OpenCV. Connect opens a device by numeric index. StartLiveView runs a
 * background thread that reads frames, rotates them and raises LiveViewFrameReady. Capture encodes
 * the latest unrotated frame to a JPEG in the capture folder on a thread-pool task. Only the
 * live-view loop sets the last-frame fields, so live view must have run before Capture finds a
 * frame. Failures go through CameraError, and diagnostics are appended to a log beside the capture
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

public class WebcamCameraProvider : ICameraProvider, IDisposable
{
    private readonly string _captureFolder;
    private readonly string _logPath;
    private VideoCapture? _capture;
    private Thread? _liveViewThread;
    /// <summary>
    /// Volatile so the loop thread sees the stop signal written by StopLiveView or Dispose.
    /// </summary>
    private volatile bool _liveViewRunning;
    private BitmapSource? _lastFrame;
    private BitmapSource? _lastRawFrame;

    public bool IsConnected { get; private set; }

    public event Action<BitmapSource>? LiveViewFrameReady;
    public event Action<string>? PhotoCaptured;
    public event Action<string>? CameraError;

    public int ManualRotationDegrees { get; set; }

    public WebcamCameraProvider(string captureFolder)
    {
        _captureFolder = captureFolder;
        Directory.CreateDirectory(_captureFolder);
        // The trailing separator is trimmed so the parent folder is found correctly. For example,
        // Data\Captures\ gives Data, and the log lands at Data\Logs\camera.log.
        _logPath = Path.Combine(Path.GetDirectoryName(_captureFolder.TrimEnd(Path.DirectorySeparatorChar))!, "Logs", "camera.log");
        Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
    }

    private void Log(string message)
    {
        // Logging failures are swallowed so a locked or missing log file doesn't interrupt camera
        // work.
        try
        {
            File.AppendAllText(_logPath, $"{DateTime.Now:HH:mm:ss.fff} [thread {Environment.CurrentManagedThreadId}] [webcam] {message}{Environment.NewLine}");
        }
        catch { }
    }

    public void LogDiagnostic(string message)
    {
        Log("[caller] " + message);
    }

    public static List<CameraInfo> GetAvailableCameras()
    {
        var results = new List<CameraInfo>();
        // Probes indices 0 to 4 by opening each device, so at most five cameras can be listed.
        for (int i = 0; i < 5; i++)
        {
            using var capture = new VideoCapture(i, VideoCaptureAPIs.ANY);
            if (capture.IsOpened())
            {
                results.Add(new CameraInfo
                {
                    Index = i,
                    PortName = i.ToString(),
                    Description = $"Camera {i}"
                });
            }
        }
        return results;
    }

    public bool Connect(string? preferredPortName = null)
    {
        // A null or non-numeric port name falls back to index 0, while "2" opens device 2.
        int index = int.TryParse(preferredPortName, out var parsed) ? parsed : 0;
        Log($"Connect start (index={index})");

        _capture = new VideoCapture(index, VideoCaptureAPIs.ANY);
        if (!_capture.IsOpened())
        {
            Log("Connect failed - device didn't open");
            CameraError?.Invoke("No webcam found. Check that it's connected and not in use by another app.");
            _capture.Dispose();
            _capture = null;
            return false;
        }

        IsConnected = true;
        Log("Connect succeeded");
        return true;
    }

    public void StartLiveView()
    {
        // Ignored before Connect succeeds or while the loop already runs, so repeated calls start
        // only one thread.
        if (!IsConnected || _liveViewRunning) return;
        _liveViewRunning = true;
        _liveViewThread = new Thread(LiveViewLoop) { IsBackground = true, Name = "WebcamCameraProvider-LiveView" };
        _liveViewThread.Start();
    }

    public void StopLiveView()
    {
        _liveViewRunning = false;
        // Waits at most two seconds for the loop to finish. After that the thread reference is
        // dropped even if the loop hasn't exited.
        _liveViewThread?.Join(TimeSpan.FromSeconds(2));
        _liveViewThread = null;
    }

    private void LiveViewLoop()
    {
        using var mat = new Mat();
        while (_liveViewRunning)
        {
            if (_capture is null || !_capture.Read(mat) || mat.Empty()) continue;

            var rawFrame = BitmapFrame.Create(mat.ToBitmapSource());
            var raw = ImageOrientationHelper.EnsureFrozen(rawFrame);
            var oriented = ImageOrientationHelper.ApplyOrientation(rawFrame, ManualRotationDegrees);
            // The unrotated frame is kept for Capture and the rotated one goes to subscribers, so
            // saved photos don't include ManualRotationDegrees.
            _lastRawFrame = raw;
            _lastFrame = oriented;

            // Rechecked so no frame is raised if a stop was requested during conversion.
            if (_liveViewRunning)
            {
                LiveViewFrameReady?.Invoke(oriented);
            }
        }
    }

    public void Capture()
    {
        Log("Capture() invoked");

        if (!IsConnected)
        {
            Log("Capture() aborted - not connected");
            return;
        }

        // Copies the field into a local so the background save uses one frame even if the loop
        // replaces it meanwhile.
        if (_lastRawFrame is not { } frame)
        {
            Log("Capture() aborted - no frame captured yet");
            CameraError?.Invoke("No webcam frame available yet. Try again in a moment.");
            return;
        }

        Task.Run(() =>
        {
            // The name includes milliseconds, so two captures in the same second get their own
            // files.
            var fileName = $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_webcam.jpg";
            var filePath = Path.Combine(_captureFolder, fileName);
            var encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));
            using (var fs = File.Create(filePath))
            {
                encoder.Save(fs);
            }
            Log($"Saved '{fileName}'");
            // Raised on a thread-pool thread. If encoding or writing fails, this event is never
            // raised and CameraError reports the failure instead.
            PhotoCaptured?.Invoke(filePath);
            Log("PhotoCaptured raised");
        }).ContinueWith(t =>
        {
            Log($"Capture save failed: {t.Exception!.GetBaseException()}");
            CameraError?.Invoke("Capture failed: " + t.Exception.GetBaseException().Message);
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    public void Dispose()
    {
        // Performs the same stop as StopLiveView, then releases the device. Clearing IsConnected
        // makes later StartLiveView and Capture calls return early.
        _liveViewRunning = false;
        _liveViewThread?.Join(TimeSpan.FromSeconds(2));
        _capture?.Release();
        _capture?.Dispose();
        _capture = null;
        IsConnected = false;
    }
}
