/*
 * Maps a CameraKind to its provider class: Webcam goes to WebcamCameraProvider and every other
 * kind to CameraService, both for construction and for listing devices.
 */
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

public static class CameraProviderFactory
{
    public static ICameraProvider Create(CameraKind kind, string captureFolder) => kind switch
    {
        CameraKind.Webcam => new WebcamCameraProvider(captureFolder),
        _ => new CameraService(captureFolder)
    };

    public static List<CameraInfo> GetAvailableCameras(CameraKind kind) => kind switch
    {
        CameraKind.Webcam => WebcamCameraProvider.GetAvailableCameras(),
        _ => CameraService.GetAvailableCameras()
    };
}
