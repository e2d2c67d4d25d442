using System;
using System.Windows.Media.Imaging;

namespace PhotoBoothClient.Services;

public interface ICameraProvider : IDisposable
{
    bool IsConnected { get; }
    event Action<BitmapSource>? LiveViewFrameReady;
    event Action<string>? PhotoCaptured; // Emits path of captured local photo
    event Action<string>? CameraError; // ErrorString
    /// <summary>
    /// Connect returns false on failure rather than throwing; a null port leaves the choice of
    /// device to the provider.
    /// </summary>
    bool Connect(string? preferredPortName = null); // Returns True if successful
    void StartLiveView();
    void StopLiveView();
    void Capture();
    /// <summary>
    /// Applied on top of the camera's own frame orientation, in degrees.
    /// </summary>
    int ManualRotationDegrees { get; set; }
    void LogDiagnostic(string message);
}
