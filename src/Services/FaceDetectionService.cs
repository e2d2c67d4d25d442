/*
 * Finds faces in a WPF bitmap with an OpenCV Haar cascade and reports the largest one's rectangle,
 * or null when none is found or detection throws. The cascade file is loaded on first detection,
 * not when the service is constructed.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace PhotoBoothClient.Services;

public class FaceDetectionService
{
    private readonly Lazy<CascadeClassifier> _classifier;

    public FaceDetectionService(string cascadePath)
    {
        _classifier = new Lazy<CascadeClassifier>(() => new CascadeClassifier(cascadePath));
    }

    // Detects the largest face in the given image and returns its bounding rect in image pixel coordinates.
    public Int32Rect? DetectLargestFace(BitmapSource source)
    {
        try
        {
            using var frame = BitmapSourceConverter.ToMat(source);
            using var gray = new Mat();
            // Four-channel input is treated as BGRA and anything else as BGR; histogram
            // equalization evens out lighting before detection.
            Cv2.CvtColor(frame, gray, frame.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
            Cv2.EqualizeHist(gray, gray);

            // The smallest face searched for is 12% of the shorter side but at least 40 pixels:
            // 1920x1080 gives 129, 240x320 gives 40.
            var minSize = Math.Max(40, (int)(Math.Min(gray.Width, gray.Height) * 0.12));
            var faces = _classifier.Value.DetectMultiScale(
                gray,
                scaleFactor: 1.1,
                minNeighbors: 5,
                flags: HaarDetectionTypes.ScaleImage,
                minSize: new OpenCvSharp.Size(minSize, minSize));

            if (faces.Length == 0) return null;

            // Area is computed as long so the product of width and height cannot overflow int.
            var largest = faces.OrderByDescending(f => (long)f.Width * f.Height).First();
            return new Int32Rect(largest.X, largest.Y, largest.Width, largest.Height);
        }
        catch
        {
            return null;
        }
    }
}
