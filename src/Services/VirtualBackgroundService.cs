using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace PhotoBoothClient.Services;

/// <summary>
/// Person segmentation + background compositing: produces a still image by
/// cutting the subject out of a captured photo and putting it on top of a
/// chosen background. Runs a selfie segmentation model (256x256 input) by
/// default, or MODNET (512x512 input, inputs normalized to [-1, 1]).
/// </summary>
public class VirtualBackgroundService : IDisposable
{
    public enum SegmentationModelKind
    {
        MediaPipeSelfieSegmentation,
        Modnet
    }

    private readonly int _modelSize;
    private readonly string _inputName;
    private readonly string _outputName;
    private readonly bool _normalizeSigned;
    private readonly Lazy<InferenceSession> _session;
    private readonly object _sessionLock = new();

    public VirtualBackgroundService(string modelPath, SegmentationModelKind kind = SegmentationModelKind.MediaPipeSelfieSegmentation)
    {
        // The model file is loaded on first segmentation rather than at construction, so a bad
        // path surfaces at that first call.
        _session = new Lazy<InferenceSession>(() => new InferenceSession(modelPath, BuildSessionOptions()));

        if (kind == SegmentationModelKind.Modnet)
        {
            _modelSize = 512;
            _inputName = "input";
            _outputName = "output";
            _normalizeSigned = true;
        }
        else
        {
            _modelSize = 256;
            _inputName = "pixel_values";
            _outputName = "alphas";
            _normalizeSigned = false;
        }
    }

    /// <summary>
    /// Caps intra-op threads at half the processor count (at least one).
    /// </summary>
    private static SessionOptions BuildSessionOptions() => new()
    {
        IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
    };

    /// <summary>
    /// Returns a new image where the subject is composited over
    /// <paramref name="backgroundImage"/>. The background is scaled to
    /// cover the frame and center-cropped so it never distorts its aspect
    /// ratio. Alpha edges optionally get background-color decontamination so a
    /// light background's fringe doesn't bleed around dark hair/clothing.
    /// </summary>
    public BitmapSource Composite(BitmapSource sourceFrame, BitmapSource backgroundImage,
        bool mirrorSubject = false, bool decontaminate = true)
    {
        // Mirroring happens before segmentation, so the mask, the frame and the output all share
        // the flipped orientation.
        if (mirrorSubject)
        {
            sourceFrame = ImageOrientationHelper.EnsureFrozen(
                new TransformedBitmap(sourceFrame, new ScaleTransform(-1, 1)));
        }

        int w = sourceFrame.PixelWidth, h = sourceFrame.PixelHeight;
        var inferenceMask = RunSegmentation(sourceFrame);
        var frame = ToBgra32(sourceFrame);
        var mask = UpscaleAndFeatherMask(inferenceMask, _modelSize, _modelSize, w, h, frame);
        // The background is fitted to the exact frame size, so the frame and background buffers
        // share indices pixel for pixel.
        var bgImage = ToBgra32(FitToSize(backgroundImage, w, h));

        (float[] B, float[] G, float[] R) bgColor = default;
        if (decontaminate)
        {
            // The radius follows the mask-to-frame upscale ratio. A 1920-wide frame with the 256
            // model gives round(15) = 15, and the result is held to 1..60.
            int decontaminateRadius = Math.Clamp((int)Math.Round(w / (double)_modelSize * 2), 1, 60);
            bgColor = EstimateBackgroundColor(frame, mask, w, h, decontaminateRadius);
        }

        var output = new byte[frame.Length];
        for (int i = 0, p = 0; i < frame.Length; i += 4, p++)
        {
            float alpha = mask[p];
            if (decontaminate)
            {
                output[i]     = Blend(Decontaminate(frame[i],     bgColor.B[p], alpha), bgImage[i],     alpha);
                output[i + 1] = Blend(Decontaminate(frame[i + 1], bgColor.G[p], alpha), bgImage[i + 1], alpha);
                output[i + 2] = Blend(Decontaminate(frame[i + 2], bgColor.R[p], alpha), bgImage[i + 2], alpha);
            }
            else
            {
                output[i]     = Blend(frame[i],     bgImage[i],     alpha);
                output[i + 1] = Blend(frame[i + 1], bgImage[i + 1], alpha);
                output[i + 2] = Blend(frame[i + 2], bgImage[i + 2], alpha);
            }
            // The composite is always fully opaque, because the background fills every pixel.
            output[i + 3] = 255;
        }

        var result = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, output, w * 4);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Returns a still photo with the background removed (alpha = person
    /// confidence), cropped to the subject's own bounding box plus a small
    /// margin rather than assuming the person is centered in the frame.
    /// </summary>
    public BitmapSource Cutout(BitmapSource sourceFrame, bool mirrorSubject = false, bool decontaminate = true)
    {
        if (mirrorSubject)
        {
            sourceFrame = ImageOrientationHelper.EnsureFrozen(
                new TransformedBitmap(sourceFrame, new ScaleTransform(-1, 1)));
        }

        int w = sourceFrame.PixelWidth, h = sourceFrame.PixelHeight;
        var inferenceMask = RunSegmentation(sourceFrame);
        var frame = ToBgra32(sourceFrame);
        var mask = UpscaleAndFeatherMask(inferenceMask, _modelSize, _modelSize, w, h, frame);
        (float[] B, float[] G, float[] R) bgColor = default;
        if (decontaminate)
        {
            int decontaminateRadius = Math.Clamp((int)Math.Round(w / (double)_modelSize * 2), 1, 60);
            bgColor = EstimateBackgroundColor(frame, mask, w, h, decontaminateRadius);
        }

        var output = new byte[frame.Length];
        for (int i = 0, p = 0; i < frame.Length; i += 4, p++)
        {
            float alpha = mask[p];
            if (decontaminate)
            {
                output[i]     = Decontaminate(frame[i],     bgColor.B[p], alpha);
                output[i + 1] = Decontaminate(frame[i + 1], bgColor.G[p], alpha);
                output[i + 2] = Decontaminate(frame[i + 2], bgColor.R[p], alpha);
            }
            else
            {
                output[i]     = frame[i];
                output[i + 1] = frame[i + 1];
                output[i + 2] = frame[i + 2];
            }
            // The feathered mask becomes the output alpha channel, so this cutout keeps soft
            // edges.
            output[i + 3] = (byte)Math.Clamp(alpha * 255, 0, 255);
        }

        var result = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, output, w * 4);

        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int y = 0; y < h; y++)
        {
            int rowStart = y * w * 4;
            for (int x = 0; x < w; x++)
            {
                // Only pixels with alpha above 100 of 255 count toward the bounding box, so the
                // faint feathered halo does not widen the crop.
                if (output[rowStart + x * 4 + 3] <= 100) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        BitmapSource final;
        // When no pixel passes the threshold, the min and max values stay inverted and the
        // uncropped full frame is returned.
        if (maxX >= minX && maxY >= minY)
        {
            // The padding is 6% of the subject's extent on each side. A 500-pixel-wide subject
            // gets 30 pixels, and the result is clipped to the frame by the Min and Max calls.
            int padX = (int)((maxX - minX) * 0.06);
            int padY = (int)((maxY - minY) * 0.06);
            int cx = Math.Max(0, minX - padX);
            int cy = Math.Max(0, minY - padY);
            int cw = Math.Min(w - cx, (maxX - minX + 1) + padX * 2);
            int ch = Math.Min(h - cy, (maxY - minY + 1) + padY * 2);
            final = new CroppedBitmap(result, new Int32Rect(cx, cy, cw, ch));
        }
        else
        {
            final = result;
        }

        final.Freeze();
        return final;
    }

    /// <summary>
    /// Alternative to <see cref="Composite"/> for when the person is standing
    /// in front of a solid green or blue screen instead of using ML person
    /// segmentation. Per-pixel keying is based on how much the key channel
    /// dominates the other two, the resulting mask gets a light blur as edge
    /// anti-aliasing, and key-color spill on the subject is suppressed.
    /// </summary>
    public BitmapSource CompositeChromaKey(BitmapSource sourceFrame, BitmapSource backgroundImage,
        PhotoBoothClient.Models.ChromaKeyColor keyColor, bool mirrorSubject = false)
    {
        if (mirrorSubject)
        {
            sourceFrame = ImageOrientationHelper.EnsureFrozen(
                new TransformedBitmap(sourceFrame, new ScaleTransform(-1, 1)));
        }

        int w = sourceFrame.PixelWidth, h = sourceFrame.PixelHeight;
        var frame = ToBgra32(sourceFrame);
        var bgImage = ToBgra32(FitToSize(backgroundImage, w, h));

        var mask = new float[w * h];
        for (int i = 0, p = 0; i < frame.Length; i += 4, p++)
        {
            byte b = frame[i], g = frame[i + 1], r = frame[i + 2];
            float dominance = keyColor == PhotoBoothClient.Models.ChromaKeyColor.Green
                ? g - Math.Max(r, b)
                : b - Math.Max(r, g);
            // Pixels whose key channel leads the other two by 12 or less stay fully subject, and a
            // lead of 70 or more is fully keyed. For example, a lead of 41 gives keyedness 0.5 and
            // alpha 0.5.
            float keyedness = Math.Clamp((dominance - 12f) / 58f, 0f, 1f);
            mask[p] = 1f - keyedness;
        }
        // A radius-2 blur softens the hard per-pixel key into a 5x5 averaged edge, so the boundary
        // anti-aliases instead of stair-stepping.
        mask = BoxBlurPass(mask, w, h, 2);

        var output = new byte[frame.Length];
        for (int i = 0, p = 0; i < frame.Length; i += 4, p++)
        {
            // The spill fix is applied to every pixel, including those that are fully subject, so
            // any subject color dominated by the key channel is pulled down as well.
            byte b = frame[i], g = frame[i + 1], r = frame[i + 2];
            // suppress the dominant key channel toward the average of the other
            // two wherever it's running hot — the standard greenscreen spill fix
            if (keyColor == PhotoBoothClient.Models.ChromaKeyColor.Green)
                g = (byte)Math.Min(g, (r + b) / 2);
            else
                b = (byte)Math.Min(b, (r + g) / 2);

            float alpha = mask[p];
            output[i]     = Blend(b, bgImage[i],     alpha);
            output[i + 1] = Blend(g, bgImage[i + 1], alpha);
            output[i + 2] = Blend(r, bgImage[i + 2], alpha);
            output[i + 3] = 255;
        }

        var result = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, output, w * 4);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Removes the estimated background contribution from a captured edge
    /// pixel: subtracts <paramref name="estimatedBackground"/> weighted by
    /// (1 - alpha) and divides by alpha to recover the foreground color. The
    /// alpha used is clamped to 0.15 minimum so near-transparent pixels can't
    /// blow up into noise.
    /// </summary>
    private static byte Decontaminate(byte captured, float estimatedBackground, float alpha)
    {
        // With alpha 0.05 the divisor is held at 0.15, so a captured value of 100 over a
        // background of 200 gives (100 - 170) / 0.15, clamped to 0 rather than an extreme value.
        float denom = MathF.Max(alpha, 0.15f);
        float screened = captured - estimatedBackground * (1f - denom);
        return (byte)Math.Clamp(screened / denom, 0f, 255f);
    }

    /// <summary>
    /// Normalized-convolution estimate of the "background" color — confidence-
    /// weighted local average: weights each source pixel by its background
    /// confidence (1 - alpha), so pixels the model is more sure are background
    /// contribute more to what gets subtracted at a nearby contaminated
    /// foreground pixel. The blur runs on the numerator (weight*color) and
    /// denominator (just weight) channels separately, then divides to normalize.
    /// </summary>
    private static (float[] B, float[] G, float[] R) EstimateBackgroundColor(
        byte[] frameBgra, float[] alpha, int w, int h, int radius)
    {
        int count = w * h;
        var weight = new float[count];
        var accR = new float[count];
        var accG = new float[count];
        var accB = new float[count];

        for (int i = 0, p = 0; i < frameBgra.Length; i += 4, p++)
        {
            float bg = 1f - alpha[p];
            weight[p] = bg;
            accB[p] = bg * frameBgra[i];
            accG[p] = bg * frameBgra[i + 1];
            accR[p] = bg * frameBgra[i + 2];
        }

        var blurredWeight = BoxBlurPass(weight, w, h, radius);
        var blurredAccB  = BoxBlurPass(accB, w, h, radius);
        var blurredAccG  = BoxBlurPass(accG, w, h, radius);
        var blurredAccR  = BoxBlurPass(accR, w, h, radius);

        var outR = new float[count];
        var outG = new float[count];
        var outB = new float[count];
        for (int p = 0; p < count; p++)
        {
            float weightTotal = blurredWeight[p];
            // The weight sum falls below 0.01 only where nearly every pixel in the window is
            // subject. Dividing there would amplify noise, so the pixel's own weighted color is
            // used instead.
            if (weightTotal < 0.01f)
            {
                // no confident background anywhere within the radius
                // (e.g. fully surrounded by subject) — keep the pixel's own
                // weighted color rather than blowing up the division
                outB[p] = accB[p];
                outG[p] = accG[p];
                outR[p] = accR[p];
            }
            else
            {
                outB[p] = blurredAccB[p] / weightTotal;
                outG[p] = blurredAccG[p] / weightTotal;
                outR[p] = blurredAccR[p] / weightTotal;
            }
        }

        return (outB, outG, outR);
    }

    private static byte Blend(byte subject, byte background, float alpha) =>
        (byte)Math.Clamp(subject * alpha + background * (1 - alpha), 0f, 255f);

    /// <summary>
    /// File-based wrapper: reads <paramref name="imagePath"/>, composites it over
    /// <paramref name="backgroundImagePath"/>, and writes the result as
    /// JPEG alongside the original. Uses chroma key (see
    /// <see cref="CompositeChromaKey"/>) when <paramref name="chromaKey"/> is
    /// given, otherwise the ML segmentation model.
    /// </summary>
    public string CompositeFile(string imagePath, string backgroundImagePath,
        bool mirrorSubject = false, PhotoBoothClient.Models.ChromaKeyColor? chromaKey = null)
    {
        var source = new BitmapImage(new Uri(imagePath));
        var background = new BitmapImage(new Uri(backgroundImagePath));
        // A non-null chromaKey selects keying, and the segmentation model is then never loaded for
        // this call.
        var result = chromaKey is { } key
            ? CompositeChromaKey(source, background, key, mirrorSubject)
            : Composite(source, background, mirrorSubject);

        // The output is written next to the source as name_vbg.jpg, and an existing file with that
        // name is overwritten.
        string output = Path.Combine(Path.GetDirectoryName(imagePath)!,
            Path.GetFileNameWithoutExtension(imagePath) + "_vbg.jpg");
        var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
        encoder.Frames.Add(BitmapFrame.Create(result));
        using (var fs = new FileStream(output, FileMode.Create))
            encoder.Save(fs);
        return output;
    }

    /// <summary>
    /// Returns the raw per-pixel person-confidence mask (0..1) at the model's
    /// native input resolution (256x256 for the selfie model, 512x512
    /// for MODNET) — row-major, same orientation as the input frame.
    /// </summary>
    internal float[] RunSegmentation(BitmapSource frame)
    {
        var rgb = ToBgra32(Resize(frame, _modelSize, _modelSize));

        var input = new DenseTensor<float>(new[] { 1, 3, _modelSize, _modelSize });
        for (int y = 0; y < _modelSize; y++)
        {
            for (int x = 0; x < _modelSize; x++)
            {
                int index = (y * _modelSize + x) * 4; // BGRA byte order from source
                float b = rgb[index] / 255f;
                float g = rgb[index + 1] / 255f;
                float r = rgb[index + 2] / 255f;

                if (_normalizeSigned)
                {
                    // MODNET expects [-1, 1]: 0 maps to -1 and 255 maps to 1.
                    b = (b - 0.5f) / 0.5f;
                    g = (g - 0.5f) / 0.5f;
                    r = (r - 0.5f) / 0.5f;
                }

                // The tensor is planar NCHW in R, G, B order, while the source buffer is BGRA, so
                // the channels are swapped here.
                input[0, 0, y, x] = r;
                input[0, 1, y, x] = g;
                input[0, 2, y, x] = b;
            }
        }

        var inputs = new[] { NamedOnnxValue.CreateFromTensor(_inputName, input) };
        var mask = new float[_modelSize * _modelSize];

        // Run is serialized on a single session, so concurrent composites wait for each other. The
        // lock also covers the lazy first creation of the session.
        lock (_sessionLock)
        using (var results = _session.Value.Run(inputs))
        {
            var output = results.First(r => r.Name == _outputName).AsTensor<float>();
            for (int y = 0; y < _modelSize; y++)
            {
                for (int x = 0; x < _modelSize; x++)
                {
                    // Model outputs outside 0..1 are clamped so later blending math never sees
                    // negative or over-unity confidence.
                    mask[y * _modelSize + x] = Math.Clamp(output[0, 0, y, x], 0f, 1f);
                }
            }
        }

        return mask;
    }

    /// <summary>
    /// Upscales a raw segmentation mask to the capture's native resolution
    /// for compositing: a bilinear upscale, then a guided filter steered by
    /// the captured frame's own luma (see <see cref="GuidedFilterUpsample"/>),
    /// then a low/high alpha ramp (see <see cref="SharpenAlphaEdge"/>) to
    /// crispen edge confidence after the smoothing.
    /// </summary>
    internal static float[] UpscaleAndFeatherMask(float[] mask, int maskW, int maskH,
        int targetW, int targetH, byte[] guideFrameBgra)
    {
        var upscaled = BilinearResize(mask, maskW, maskH, targetW, targetH);
        // filter radius scales with the mask-to-frame upscale ratio
        int radius = Math.Clamp((int)Math.Round(targetW / (double)maskW * 2), 2, 60);
        var guideLuma = ToLuma(guideFrameBgra, targetW, targetH);
        return SharpenAlphaEdge(
            GuidedFilterUpsample(upscaled, guideLuma, targetW, targetH, radius, 0.05f),
            0.25f, 0.75f);
    }

    /// <summary>
    /// Rec. 601 luma (0..1 float scale) of a BGRA32 pixel buffer — the "guide"
    /// channel <see cref="GuidedFilterUpsample"/> steers by.
    /// </summary>
    private static float[] ToLuma(byte[] bgra, int w, int h)
    {
        var luma = new float[w * h];
        for (int i = 0, p = 0; i < bgra.Length; i += 4, p++)
        {
            luma[p] = (0.114f * bgra[i] + 0.587f * bgra[i + 1] + 0.299f * bgra[i + 2]) / 255f;
        }
        return luma;
    }

    /// <summary>
    /// Guided filter (He et al. 2010) — edge-preserving local-linear smoothing.
    /// For each pixel a local window (<c>[-radius, +radius]</c>) gets a linear
    /// model <c>q = a*I + b</c> fit across the guide channel <paramref name="guide"/>
    /// before smoothing <paramref name="p"/> through that model — wherever the
    /// guide has a strong edge, the smoothing follows the edge instead of
    /// blurring across it. <paramref name="eps"/> is the regularizer that sets
    /// what counts as "strong" enough to overcome smoothing.
    /// </summary>
    private static float[] GuidedFilterUpsample(float[] p, float[] guide, int w, int h,
        int radius, float eps)
    {
        int count = w * h;

        var meanI  = BoxBlurPass(guide, w, h, radius);
        var meanP  = BoxBlurPass(p, w, h, radius);

        var iSq = new float[count];
        var iP  = new float[count];
        for (int i = 0; i < count; i++)
        {
            iSq[i] = guide[i] * guide[i];
            iP[i]  = guide[i] * p[i];
        }
        var meanIsq = BoxBlurPass(iSq, w, h, radius);
        var meanIp  = BoxBlurPass(iP,  w, h, radius);

        var a = new float[count];
        var bTerm = new float[count];
        for (int i = 0; i < count; i++)
        {
            float variance = meanIsq[i] - meanI[i] * meanI[i];
            float covariance = meanIp[i] - meanI[i] * meanP[i];
            a[i] = covariance / (variance + eps);
            bTerm[i] = meanP[i] - a[i] * meanI[i];
        }

        var meanA = BoxBlurPass(a, w, h, radius);
        var meanB = BoxBlurPass(bTerm, w, h, radius);

        var result = new float[count];
        for (int i = 0; i < count; i++)
            result[i] = Math.Clamp(meanA[i] * guide[i] + meanB[i], 0f, 1f);

        return result;
    }

    /// <summary>
    /// Rescales the interior of an alpha mask's 0..1 range out from
    /// <paramref name="low"/>/<paramref name="high"/> to full 0..1 (clamping outside),
    /// which pushes semi-transparent edge pixels toward fully-person or
    /// fully-background instead of reading as an overly soft fade.
    /// </summary>
    private static float[] SharpenAlphaEdge(float[] mask, float low, float high)
    {
        var result = new float[mask.Length];
        for (int i = 0; i < mask.Length; i++)
            result[i] = Math.Clamp((mask[i] - low) / (high - low), 0f, 1f);
        return result;
    }

    private static float[] BilinearResize(float[] src, int srcW, int srcH, int dstW, int dstH)
    {
        var dst = new float[dstW * dstH];
        double scaleX = srcW / (double)dstW, scaleY = srcH / (double)dstH;

        for (int y = 0; y < dstH; y++)
        {
            // The pixel-center mapping keeps the upscaled mask aligned with the frame. Edge
            // samples are clamped to the border instead of being read out of range.
            double srcY = (y + 0.5) * scaleY - 0.5;
            int y0 = Math.Clamp((int)Math.Floor(srcY), 0, srcH - 1);
            int y1 = Math.Clamp(y0 + 1, 0, srcH - 1);
            float fy = (float)Math.Clamp(srcY - y0, 0, 1);
            for (int x = 0; x < dstW; x++)
            {
                double srcX = (x + 0.5) * scaleX - 0.5;
                int x0 = Math.Clamp((int)Math.Floor(srcX), 0, srcW - 1);
                int x1 = Math.Clamp(x0 + 1, 0, srcW - 1);
                float fx = (float)Math.Clamp(srcX - x0, 0, 1);

                float top = src[y0 * srcW + x0] * (1 - fx) + src[y0 * srcW + x1] * fx;
                float bottom = src[y1 * srcW + x0] * (1 - fx) + src[y1 * srcW + x1] * fx;
                dst[y * dstW + x] = top * (1 - fy) + bottom * fy;
            }
        }
        return dst;
    }

    private static float[] BoxBlurPass(float[] src, int w, int h, int radius)
    {
        var horiz = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            int rowStart = y * w;
            float sum = 0;
            // The sliding window repeats edge pixels past the borders, so each output is always
            // the sum of 2r+1 samples divided by 2r+1. This keeps each pass O(w*h) regardless of
            // the radius.
            for (int x = -radius; x <= radius; x++)
                sum += src[rowStart + Math.Clamp(x, 0, w - 1)];
            for (int x = 0; x < w; x++)
            {
                horiz[rowStart + x] = sum / (radius * 2 + 1);
                int add = Math.Clamp(x + radius + 1, 0, w - 1);
                int sub = Math.Clamp(x - radius, 0, w - 1);
                sum += src[rowStart + add] - src[rowStart + sub];
            }
        }
        var output = new float[w * h];
        for (int x = 0; x < w; x++)
        {
            float sum = 0;
            for (int y = -radius; y <= radius; y++)
                sum += horiz[Math.Clamp(y, 0, h - 1) * w + x];
            for (int y = 0; y < h; y++)
            {
                output[y * w + x] = sum / (radius * 2 + 1);
                int add = Math.Clamp(y + radius + 1, 0, h - 1);
                int sub = Math.Clamp(y - radius, 0, h - 1);
                sum += horiz[add * w + x] - horiz[sub * w + x];
            }
        }
        return output;
    }

    private static BitmapSource Resize(BitmapSource source, int width, int height)
    {
        if (source.PixelWidth == width && source.PixelHeight == height)
            return source;

        return ImageOrientationHelper.EnsureFrozen(
            new TransformedBitmap(source,
                new ScaleTransform((double)width / source.PixelWidth, (double)height / source.PixelHeight)));
    }

    /// <summary>
    /// Stretches/scales <paramref name="source"/> so it fully covers a
    /// <paramref name="targetWidth"/>x<paramref name="targetHeight"/> canvas
    /// while preserving aspect ratio (uniform-fill, like CSS
    /// object-fit: cover) — the overflow past the canvas edges gets
    /// center-cropped rather than distorting the background's proportions.
    /// </summary>
    private static BitmapSource FitToSize(BitmapSource source, int targetWidth, int targetHeight)
    {
        double scale = Math.Max(
            targetWidth / (double)source.PixelWidth,
            targetHeight / (double)source.PixelHeight);

        // Ceiling, together with Max against the target, guarantees the scaled image is at least
        // the target size, so the centered crop rectangle always fits.
        int scaledWidth = Math.Max(targetWidth, (int)Math.Ceiling(source.PixelWidth * scale));
        int scaledHeight = Math.Max(targetHeight, (int)Math.Ceiling(source.PixelHeight * scale));

        var scaled = new TransformedBitmap(source,
            new ScaleTransform((double)scaledWidth / source.PixelWidth, (double)scaledHeight / source.PixelHeight));

        // Odd overflow is split with integer division, which leaves the extra pixel on the right
        // or bottom edge.
        int left = (scaledWidth - targetWidth) / 2;
        int top = (scaledHeight - targetHeight) / 2;

        return ImageOrientationHelper.EnsureFrozen(
            new CroppedBitmap(scaled, new Int32Rect(left, top, targetWidth, targetHeight)));
    }

    internal static byte[] ToBgra32(BitmapSource source)
    {
        // Non-BGRA sources are converted so every buffer is 4 bytes per pixel with a stride of
        // width*4, which the index math throughout this class assumes.
        var converted = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
        return pixels;
    }

    public void Dispose()
    {
        // The session is disposed only if it was created, so a service that never ran segmentation
        // never loads the model just to dispose it.
        if (_session.IsValueCreated)
            _session.Value.Dispose();
    }
}
