using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services;

/// <summary>
/// Image-processing module for the in-app editing area.
///
/// Filters are computed from the bitmap's own pixels (brightness / contrast /
/// saturation / recolor math); Glam adds a face-localized blur, Vintage a
/// procedural scratch/dust layer, and Soft Warm Glow a blurred glow layer.
/// Every filter has an in-memory form (see ApplyFilterToBitmap) used for
/// previews, and a file form that saves a sibling JPEG.
/// </summary>
public class ResultEditingService
{
    /// <summary>
    /// Each Id needs a case in both ApplyFilter and ApplyFilterToBitmap. Otherwise it falls to the
    /// pixel path, which leaves the pixels unchanged and still saves a "_filtered.jpg" copy.
    /// </summary>
    public static readonly (PhotoFilterType Id, string Label)[] Catalog =
    {
        (PhotoFilterType.Original, "Original"),
        (PhotoFilterType.Glam, "Glam"),
        (PhotoFilterType.BlackAndWhite, "B&W"),
        (PhotoFilterType.Noir, "Noir"),
        (PhotoFilterType.Sepia, "Sepia"),
        (PhotoFilterType.Fade, "Fade"),
        (PhotoFilterType.Warm, "Warm"),
        (PhotoFilterType.Vivid, "Vivid"),
        (PhotoFilterType.Cool, "Cool"),
        (PhotoFilterType.Soft, "Soft"),
        (PhotoFilterType.Vintage, "Vintage Sepia Film"),
        (PhotoFilterType.SoftWarmGlow, "Soft Warm Glow"),
        (PhotoFilterType.VintageNoir, "Vintage B&W Noir"),
        (PhotoFilterType.MutedWarmTone, "Muted Warm Tone"),
    };

    /// <summary>
    /// Applies one of the catalogued editing filters to the image at
    /// `imagePath`, producing a new sibling file (never modifies the source).
    /// Original returns the source path unchanged.
    /// </summary>
    public string ApplyFilter(string imagePath, PhotoFilterType filter) => filter switch
    {
        PhotoFilterType.Original => imagePath,
        PhotoFilterType.Glam => ApplyGlamFilter(imagePath),
        PhotoFilterType.Vintage => ApplyVintageFilter(imagePath),
        PhotoFilterType.SoftWarmGlow => ApplySoftWarmGlowFilter(imagePath),
        PhotoFilterType.VintageNoir => ApplyVintageNoirFilter(imagePath),
        PhotoFilterType.MutedWarmTone => ApplyMutedWarmToneFilter(imagePath),
        _ => ApplyPixelFilter(imagePath, filter),
    };

    /// <summary>
    /// Face-localized beauty retouch — "Glam".
    ///
    /// Two layers, both weighted by a feathered face mask (1 at the face,
    /// 0 far out; the whole frame when no face is found):
    ///   1. A skin blur blended from two box-blur strengths.
    ///   2. A soft warm light tint blended at 0.10980392 strength.
    /// </summary>
    public string ApplyGlamFilter(string imagePath)
    {
        var bitmap = new BitmapImage(new Uri(imagePath));
        var composited = ApplyGlamFilterInMemory(bitmap);
        var outputPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(imagePath)!,
            System.IO.Path.GetFileNameWithoutExtension(imagePath) + "_glam.jpg");
        SaveJpeg(composited, outputPath);
        return outputPath;
    }

    /// <summary>In-memory counterpart of ApplyGlamFilter (see ApplyFilterToBitmap).</summary>
    private static BitmapSource ApplyGlamFilterInMemory(BitmapSource source) =>
        ComposeFaceLocalizedGlam(source, _faceDetection.DetectLargestFace(source), fastMode: false);

    /// <summary>
    /// Shared face-localized Glam composition: works on a BGRA32 copy, blends
    /// two skin-smoothing blurs (strength per feathered face mask) and a warm
    /// light tint. In fast mode the blur passes run on a quarter-size proxy
    /// and are upsampled back to full resolution for the composite.
    /// </summary>
    private static BitmapSource ComposeFaceLocalizedGlam(BitmapSource source, Int32Rect? faceRect, bool fastMode)
    {
        // Converting to Bgra32 guarantees 4 bytes per pixel, so a stride of w * 4 with no row
        // padding matches the buffer size below.
        var bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth;
        int h = bgra.PixelHeight;
        var pixels = new byte[w * h * 4];
        bgra.CopyPixels(pixels, w * 4, 0);

        // Feathered face mask: ~1 at the face, 0 far out. Null when no face
        // was found, so the retouch applies to the whole frame.
        var mask = faceRect is { } f ? BuildFeatheredFaceMask(w, h, f) : null;

        // Fast mode: run the blur passes on a reduced proxy, then upsample
        // the blur results back to full resolution for the composite.
        const int fastDivisor = 4;
        var workPixels = pixels;
        int workW = w, workH = h;
        if (fastMode)
        {
            // Integer division floors; Math.Max keeps tiny images at least 1 px. For example,
            // 1920×1080 runs its blurs at 480×270.
            workW = Math.Max(1, w / fastDivisor);
            workH = Math.Max(1, h / fastDivisor);
            workPixels = DownsampleBgra(pixels, w, h, workW, workH);
        }

        // The fast-mode radii apply to the reduced proxy, so each proxy pixel spans fastDivisor
        // full-size pixels.
        var (blurB, blurG, blurR) = BlurBgraChannels3Pass(workPixels, workW, workH, radius: fastMode ? 2 : 6);
        var (blur2B, blur2G, blur2R) = BlurBgraChannels3Pass(workPixels, workW, workH, radius: fastMode ? 3 : 8);

        // Upsampling must happen before the blend loop, because the loop indexes blur maps and the
        // mask by full-resolution pixel i.
        if (fastMode)
        {
            blurB = UpsampleChannel(blurB, workW, workH, w, h);
            blurG = UpsampleChannel(blurG, workW, workH, w, h);
            blurR = UpsampleChannel(blurR, workW, workH, w, h);
            blur2B = UpsampleChannel(blur2B, workW, workH, w, h);
            blur2G = UpsampleChannel(blur2G, workW, workH, w, h);
            blur2R = UpsampleChannel(blur2R, workW, workH, w, h);
        }

        var result = new byte[pixels.Length];
        int o = 0;
        int i = 0;
        // o walks bytes (4 per pixel); i walks pixels in the mask and blur maps. They must advance
        // together.
        while (o < pixels.Length)
        {
            float maskWeight = mask != null ? mask[i] : 1f;
            const float BlurStrength = 0.45f, WideBlurStrength = 0.18f, LightStrength = 0.10980392f;
            // Worked example with mask weight 1: original 100, blur 140 gives 100 × 0.55 + 140 ×
            // 0.45 = 118. The wide blur and light tint are then blended onto that result, not onto
            // the original.
            byte sb = Blend(pixels[o],     blurB[i], BlurStrength * maskWeight);
            byte sg = Blend(pixels[o + 1], blurG[i], BlurStrength * maskWeight);
            byte sr = Blend(pixels[o + 2], blurR[i], BlurStrength * maskWeight);
            sb = Blend(sb, blur2B[i], WideBlurStrength * maskWeight);
            sg = Blend(sg, blur2G[i], WideBlurStrength * maskWeight);
            sr = Blend(sr, blur2R[i], WideBlurStrength * maskWeight);

            float light = LightStrength * maskWeight; // decreases with mask fade
            const float Ar = 255f, Ag = 200f, Ab = 120f; // warm light color (R,G,B)
            sb = Blend(sb, Ab, light);
            sg = Blend(sg, Ag, light);
            sr = Blend(sr, Ar, light);

            // Alpha is forced to 255, so any source transparency is dropped.
            result[o] = sb; result[o + 1] = sg; result[o + 2] = sr; result[o + 3] = 255;
            o += 4; i += 1;
        }

        var bitmapOut = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, result, w * 4);
        bitmapOut.Freeze();
        return bitmapOut;
    }

    /// <summary>
    /// Shrinks a BGRA32 byte buffer to dstW×dstH via nearest-neighbor
    /// sampling. Pairs with UpsampleChannel to bring blur maps back to full size.
    /// </summary>
    private static byte[] DownsampleBgra(byte[] bgra, int srcW, int srcH, int dstW, int dstH)
    {
        var dstPixels = new byte[dstW * dstH * 4];
        for (int y = 0; y < dstH; y++)
        {
            // Math.Min keeps the source index in range when the division rounds to srcH. Sampling
            // picks single pixels with no averaging.
            int srcY = Math.Min(srcH - 1, y * srcH / dstH);
            for (int x = 0; x < dstW; x++)
            {
                int srcX = Math.Min(srcW - 1, x * srcW / dstW);
                int srcIndex = (srcY * srcW + srcX) * 4;
                int dstIndex = (y * dstW + x) * 4;
                dstPixels[dstIndex] = bgra[srcIndex];
                dstPixels[dstIndex + 1] = bgra[srcIndex + 1];
                dstPixels[dstIndex + 2] = bgra[srcIndex + 2];
                dstPixels[dstIndex + 3] = bgra[srcIndex + 3];
            }
        }
        return dstPixels;
    }

    /// <summary>Inverse of DownsampleBgra for a single float channel map — nearest-neighbor resize to full resolution.</summary>
    private static float[] UpsampleChannel(float[] small, int smallW, int smallH, int fullW, int fullH)
    {
        var full = new float[fullW * fullH];
        for (int y = 0; y < fullH; y++)
        {
            int smallY = Math.Min(smallH - 1, y * smallH / fullH);
            for (int x = 0; x < fullW; x++)
            {
                // For example, full width 1920 and small width 480: x = 1919 maps to 1919 × 480 /
                // 1920 = 479, the last small column.
                int smallX = Math.Min(smallW - 1, x * smallW / fullW);
                full[y * fullW + x] = small[smallY * smallW + smallX];
            }
        }
        return full;
    }

    /// <summary>
    /// Feathered elliptical face mask: the face box is padded by 35% each side
    /// horizontally, 55% above and 45% below; the inscribed ellipse is 1 up to
    /// a normalized radius of 0.55 and fades linearly to 0 at its edge.
    /// </summary>
    private static float[] BuildFeatheredFaceMask(int w, int h, Int32Rect faceBox)
    {
        // The padding is asymmetric (55% above, 45% below). This moves the ellipse centre up by 5%
        // of the face height. For a 100×100 box at (200,200): left 165, right 335, top 145, bottom
        // 345, centre (250,245), semi-axes 85 and 100.
        double paddingX = faceBox.Width * 0.35;
        double paddingTop = faceBox.Height * 0.55;
        double paddingBottom = faceBox.Height * 0.45;
        double left = faceBox.X - paddingX;
        double right = faceBox.X + faceBox.Width + paddingX;
        double top = faceBox.Y - paddingTop;
        double bottom = faceBox.Y + faceBox.Height + paddingBottom;

        double cx = (left + right) / 2.0;
        double cy = (top + bottom) / 2.0;
        // Math.Max(1.0) avoids dividing by zero for a zero-sized face box.
        double semi_x = Math.Max(1.0, (right - left) / 2.0);
        double semi_y = Math.Max(1.0, (bottom - top) / 2.0);

        var mask = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            double ny = (y - cy) / semi_y;
            for (int x = 0; x < w; x++)
            {
                double nx = (x - cx) / semi_x;
                double r = Math.Sqrt(nx * nx + ny * ny); // 0 at the face center, 1.0 at the ellipse edge
                // The mask fades linearly from r = 0.55 to r = 1.0. For example, r = 0.775 gives 1
                // − 0.225 / 0.45 = 0.5. The ellipse may extend past the frame; only in-frame
                // pixels are stored.
                double v = r <= 0.55 ? 1.0 : Math.Clamp(1.0 - (r - 0.55) / 0.45, 0.0, 1.0);
                mask[y * w + x] = (float)v;
            }
        }
        return mask;
    }

    /// <summary>
    /// Three separate B/G/R channels, each blurred by three box-blur passes
    /// (radius*2+1 window), returned as float[] (w*h).
    /// </summary>
    private static (float[] b, float[] g, float[] r) BlurBgraChannels3Pass(byte[] bgra, int w, int h, int radius)
    {
        int count = w * h;
        var bChan = new float[count];
        var gChan = new float[count];
        var rChan = new float[count];
        int i = 0;
        // Alpha is not copied, so the blur maps carry colour only.
        for (int o = 0; o < count; o++)
        {
            bChan[o] = bgra[i];
            gChan[o] = bgra[i + 1];
            rChan[o] = bgra[i + 2];
            i += 4;
        }

        // Three box passes in a row approximate a Gaussian blur. Each pass reads the previous
        // pass's output.
        for (int pass = 0; pass < 3; pass++)
        {
            bChan = BoxBlurPass(bChan, w, h, radius);
            gChan = BoxBlurPass(gChan, w, h, radius);
            rChan = BoxBlurPass(rChan, w, h, radius);
        }

        return (bChan, gChan, rChan);
    }

    /// <summary>
    /// Separable running-sum box blur: a horizontal pass, then a vertical pass over its result.
    /// Cost per pixel does not depend on radius.
    /// </summary>
    private static float[] BoxBlurPass(float[] src, int w, int h, int radius)
    {
        var horiz = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            int rowStart = y * w;
            float sum = 0f;
            // Out-of-range taps are clamped to the edge pixel. The window always holds radius × 2
            // + 1 samples, so the average stays within 0–255 at the borders.
            for (int dx = -radius; dx <= radius; dx++)
                sum += src[rowStart + Math.Clamp(dx, 0, w - 1)];
            for (int x = 0; x < w; x++)
            {
                horiz[rowStart + x] = sum / (radius * 2 + 1);
                // The sum is updated after writing, so the window for x + 1 gains x + radius + 1
                // and loses x − radius.
                int addIndex = Math.Clamp(x + radius + 1, 0, w - 1);
                int subIndex = Math.Clamp(x - radius, 0, w - 1);
                sum += src[rowStart + addIndex] - src[rowStart + subIndex];
            }
        }

        var vert = new float[w * h];
        for (int x = 0; x < w; x++)
        {
            float sum = 0f;
            for (int dy = -radius; dy <= radius; dy++)
                sum += horiz[Math.Clamp(dy, 0, h - 1) * w + x];
            for (int y = 0; y < h; y++)
            {
                vert[y * w + x] = sum / (radius * 2 + 1);
                int addIndex = Math.Clamp(y + radius + 1, 0, h - 1);
                int subIndex = Math.Clamp(y - radius, 0, h - 1);
                sum += horiz[addIndex * w + x] - horiz[subIndex * w + x];
            }
        }

        return vert;
    }

    /// <summary>
    /// The alpha argument is expected in 0–1. Only the adjusted value is pre-clamped; the final
    /// clamp guards the weighted mix.
    /// </summary>
    private static byte Blend(byte original, float adjusted, float alpha)
        => (byte)Math.Clamp(original * (1 - alpha) + Math.Clamp(adjusted, 0f, 255f) * alpha, 0, 255);

    // ---- Shared glow ----

    /// <summary>
    /// Glow helper: blurs a copy of the graded image, composites it over the
    /// original at `opacity` via a WPF Canvas render, then lays a full-frame
    /// `tint` wash on top.
    /// </summary>
    private static BitmapSource ApplyBloom(BitmapSource source, double radius, double opacity, Color tint)
    {
        int w = source.PixelWidth, h = source.PixelHeight;

        // Width and height are given in device-independent units equal to the pixel size.
        // Stretch.Fill forces the image to exactly w × h regardless of the source's DPI.
        var blurred = new Image
        {
            Width = w, Height = h, Source = source,
            Stretch = Stretch.Fill,
            Effect = new BlurEffect { Radius = radius },
        };
        // Must be measured/arranged before RenderTargetBitmap will capture it.
        blurred.Measure(new Size(w, h));
        blurred.Arrange(new Rect(0, 0, w, h));
        blurred.UpdateLayout();

        // At 96 DPI one unit is one pixel, so the capture matches the source pixel size.
        var blurredBitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        blurredBitmap.Render(blurred);

        // Composite: original pixels → blurred glow at `opacity` → tint wash.
        var composite = new Canvas { Width = w, Height = h };
        composite.Children.Add(new Image { Width = w, Height = h, Source = source, Stretch = Stretch.Fill });
        composite.Children.Add(new Image
        {
            Width = w, Height = h, Source = blurredBitmap,
            Stretch = Stretch.Fill, Opacity = opacity,
        });
        // The tint's own alpha (30 of 255 for Soft Warm Glow) sets the wash strength. The
        // rectangle covers the whole frame.
        composite.Children.Add(new System.Windows.Shapes.Rectangle { Width = w, Height = h, Fill = new SolidColorBrush(tint) });

        return Render(composite, w, h);
    }

    // ---- Vintage ----

    public string ApplyVintageFilter(string imagePath)
    {
        var bitmap = new BitmapImage(new Uri(imagePath));
        var composited = ApplyVintageFilterInMemory(bitmap);
        var outputPath = Path.Combine(Path.GetDirectoryName(imagePath)!,
            Path.GetFileNameWithoutExtension(imagePath) + "_vintage.jpg");
        SaveJpeg(composited, outputPath);
        return outputPath;
    }

    /// <summary>In-memory counterpart of ApplyVintageFilter (see ApplyFilterToBitmap).</summary>
    private static BitmapSource ApplyVintageFilterInMemory(BitmapSource source) =>
        ApplyVintageDamageTexture(ApplyVintageColorGrading(source));

    /// <summary>
    /// Vintage Sepia Film — warm sepia grade + radial vignette + per-pixel grain.
    ///
    /// Pipeline per pixel:
    ///   1. Partial desaturation toward luminance.
    ///   2. Warm channel shift (R up, B down) plus added contrast.
    ///   3. Radial vignette darkening toward the edges.
    ///   4. Subtle per-pixel noise.
    ///
    /// Returns a frozen Bgra32 bitmap so it never references the source stream.
    /// </summary>
    private static BitmapSource ApplyVintageColorGrading(BitmapSource source)
    {
        // The pixel buffer is a copy; the source bitmap is never written.
        var bgra = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var pixels = new byte[w * h * 4];
        bgra.CopyPixels(pixels, w * 4, 0);

        // Unseeded Random means each call produces different grain. A preview and the saved JPEG
        // of the same photo will not match pixel for pixel.
        var random = new Random();
        double cx = w / 2.0, cy = h / 2.0;
        // maxDist is the centre-to-corner distance, so the normalized distance runs from 0 at the
        // centre to 1 at the corners. Corners get a vignette of 1 − 0.65 = 0.35.
        double maxDist = Math.Sqrt(cx * cx + cy * cy);

        for (int y = 0; y < h; y++)
        {
            double dy = y - cy;
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                double bb = pixels[i], gg = pixels[i + 1], rr = pixels[i + 2];

                // 1. Partial desaturation toward luminance.
                double luma = 0.299 * rr + 0.587 * gg + 0.114 * bb;
                double warmR = luma * 0.7 + rr * 0.3;
                double warmG = luma * 0.78 + gg * 0.22;
                double warmB = luma * 0.85 + bb * 0.15;

                // 2. Warm shift, then added contrast with a small lift.
                warmR = warmR * 1.06 + 14;
                warmG = warmG + 6;
                warmB = warmB * 0.9 - 4;
                warmR = (warmR - 128) * 1.18 + 128 + 6;
                warmG = (warmG - 128) * 1.18 + 128 + 6;
                warmB = (warmB - 128) * 1.14 + 128 + 4;

                // 3. Radial vignette: quadratic distance-based falloff.
                double dx = x - cx;
                double dist = Math.Sqrt(dx * dx + dy * dy) / maxDist;
                double vignette = 1.0 - Math.Pow(dist, 2) * 0.65;
                warmR *= vignette;
                warmG *= vignette;
                warmB *= vignette;

                // 4. Grain: faint per-pixel noise, same for all three channels.
                double noise = (random.NextDouble() - 0.5) * 28;
                warmR += noise;
                warmG += noise;
                warmB += noise;

                pixels[i] = Clamp(warmB);   // BGRA → B,G,R
                pixels[i + 1] = Clamp(warmG);
                pixels[i + 2] = Clamp(warmR);
                // Alpha untouched
            }
        }

        var graded = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
        graded.Freeze();
        return graded;
    }

    /// <summary>
    /// Procedural scratch/dust overlay so Vintage Sepia Film reads as an old
    /// print: thin translucent near-vertical light or dark lines, plus
    /// scattered translucent light or dark specks. Never reads a file.
    /// </summary>
    private static BitmapSource ApplyVintageDamageTexture(BitmapSource graded)
    {
        int w = graded.PixelWidth, h = graded.PixelHeight;
        var random = new Random();

        var drawingVisual = new DrawingVisual();
        using (var dc = drawingVisual.RenderOpen())
        {
            dc.DrawImage(graded, new Rect(0, 0, w, h));

            // Scratches: 5–9 lines, low opacity.
            int scratchCount = random.Next(5, 10);
            for (int i = 0; i < scratchCount; i++)
            {
                // Scratches start in the top quarter and end in the bottom quarter, so each spans
                // at least half the height.
                double startX = random.NextDouble() * w, startY = random.NextDouble() * h * 0.25;
                double endY = h - random.NextDouble() * h * 0.25;
                // Keep scratch direction near-vertical with a little jitter per line.
                double dx = (random.NextDouble() - 0.5) * w * 0.04;
                // About 65% of scratches are light. Pen width is 0.4–1.5 units.
                bool bright = random.NextDouble() > 0.35;
                var pen = new Pen(bright ? new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)) : new SolidColorBrush(Color.FromArgb(55, 0, 0, 0)), random.NextDouble() * 1.1 + 0.4);
                dc.DrawLine(pen, new Point(startX, startY), new Point(startX + dx, endY));
            }

            // Dust: area-scaled translucent specks, 80–2000 of them.
            int dustCount = Math.Clamp(w * h / 14000, 80, 2000);
            for (int i = 0; i < dustCount; i++)
            {
                double px = random.NextDouble() * w;
                double py = random.NextDouble() * h;
                double radius = random.NextDouble() * 1.8 + 0.4;
                var brushDust = random.NextDouble() > 0.5 ? new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)) : new SolidColorBrush(Color.FromArgb(80, 0, 0, 0));
                dc.DrawEllipse(brushDust, null, new Point(px, py), radius, radius);
            }
        }

        // Unlike the other graded outputs, this result is Pbgra32 (premultiplied).
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawingVisual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Radial vignette multiplier: 1 at the center, falling off with the
    /// square of the normalized distance scaled by `strength`.
    /// </summary>
    private static double VignetteFactor(int x, int y, double cx, double cy, double maxDist, double strength)
    {
        double dx = x - cx, dy = y - cy;
        double dist = Math.Sqrt(dx * dx + dy * dy) / maxDist;
        // The factor equals 1 − strength at the corners. For example, strength 0.22 gives 0.78,
        // 0.55 gives 0.45, and 0.15 gives 0.85. It is never negative for strength ≤ 1.
        return 1.0 - Math.Pow(dist, 2) * strength;
    }

    // ---- Artistic presets ----

    /// <summary>
    /// Soft Warm Glow — warm tone, slightly brighter, soft contrast reduction,
    /// soft vignette, then a blurred glow layer with a warm tint.
    /// </summary>
    public string ApplySoftWarmGlowFilter(string imagePath)
    {
        var bitmap = new BitmapImage(new Uri(imagePath));
        var composited = ApplySoftWarmGlowFilterInMemory(bitmap);
        var outputPath = Path.Combine(Path.GetDirectoryName(imagePath)!,
            Path.GetFileNameWithoutExtension(imagePath) + "_glow.jpg");
        SaveJpeg(composited, outputPath);
        return outputPath;
    }

    /// <summary>
    /// In-memory counterpart of ApplySoftWarmGlowFilter (see ApplyFilterToBitmap):
    /// the pixel grade, then the shared ApplyBloom glow.
    /// </summary>
    private static BitmapSource ApplySoftWarmGlowFilterInMemory(BitmapSource source)
    {
        var graded = ApplySoftWarmGlowColorGrading(source);
        return ApplyBloom(graded, radius: 10, opacity: 0.22, tint: Color.FromArgb(30, 255, 230, 180));
    }

    /// <summary>
    /// Per-pixel grade for Soft Warm Glow: contrast reduced to 0.82 with
    /// warm lifts (R +22, G +16, B +6), channel gains (R ×1.05, G ×1.02,
    /// B ×0.94), then a 0.22-strength vignette.
    /// </summary>
    private static BitmapSource ApplySoftWarmGlowColorGrading(BitmapSource source)
    {
        var bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var pixels = new byte[w * h * 4];
        bgra.CopyPixels(pixels, w * 4, 0);

        double cx = w / 2.0, cy = h / 2.0;
        double maxDist = Math.Sqrt(cx * cx + cy * cy);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                double bb = pixels[i], gg = pixels[i + 1], rr = pixels[i + 2];

                const double contrast = 0.82;
                const double rBoost = 22, gBoost = 16, bBoost = 6;
                // Worked example for 128: R becomes 0 × 0.82 + 128 + 22 = 150, then 150 × 1.05 =
                // 157.5 before the vignette.
                rr = (rr - 128) * contrast + 128 + rBoost;
                gg = (gg - 128) * contrast + 128 + gBoost;
                bb = (bb - 128) * contrast + 128 + bBoost;
                rr *= 1.05;
                gg *= 1.02;
                bb *= 0.94;

                double vignette = VignetteFactor(x, y, cx, cy, maxDist, 0.22);
                rr *= vignette; gg *= vignette; bb *= vignette;

                pixels[i] = Clamp(bb);
                pixels[i + 1] = Clamp(gg);
                pixels[i + 2] = Clamp(rr);
            }
        }

        var graded = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
        graded.Freeze();
        return graded;
    }

    /// <summary>
    /// Vintage B&amp;W Noir — grayscale with a strong contrast kick, slightly
    /// cool channel split, vignette and per-pixel grain.
    /// </summary>
    public string ApplyVintageNoirFilter(string imagePath)
    {
        var bitmap = new BitmapImage(new Uri(imagePath));
        var composited = ApplyVintageNoirFilterInMemory(bitmap);
        var outputPath = Path.Combine(Path.GetDirectoryName(imagePath)!,
            Path.GetFileNameWithoutExtension(imagePath) + "_noirvintage.jpg");
        SaveJpeg(composited, outputPath);
        return outputPath;
    }

    /// <summary>In-memory counterpart of ApplyVintageNoirFilter (see ApplyFilterToBitmap).</summary>
    private static BitmapSource ApplyVintageNoirFilterInMemory(BitmapSource source)
    {
        var bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var pixels = new byte[w * h * 4];
        bgra.CopyPixels(pixels, w * 4, 0);

        var random = new Random();
        double cx = w / 2.0, cy = h / 2.0;
        double maxDist = Math.Sqrt(cx * cx + cy * cy);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                double bb = pixels[i], gg = pixels[i + 1], rr = pixels[i + 2];
                // Contrast is applied to luma before the channel split. For example, luma 200
                // gives 72 × 1.45 + 128 = 232.4, then B = 232.4 × 1.05 ≈ 244.
                double luma = (0.299 * rr + 0.587 * gg + 0.114 * bb - 128) * 1.45 + 128;
                rr = luma * 0.97;
                gg = luma * 1.00;
                bb = luma * 1.05;
                double vignette = VignetteFactor(x, y, cx, cy, maxDist, 0.55);
                rr *= vignette; gg *= vignette; bb *= vignette;
                // The noise spans ±7, half the Vintage grain. It is also unseeded, so every call
                // differs.
                double noise = (random.NextDouble() - 0.5) * 14;
                rr += noise; gg += noise; bb += noise;
                pixels[i] = Clamp(bb);
                pixels[i + 1] = Clamp(gg);
                pixels[i + 2] = Clamp(rr);
            }
        }

        var graded = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
        graded.Freeze();
        return graded;
    }

    /// <summary>
    /// Muted Warm Tone — channels pulled 45% of the way toward their own
    /// luminance (desaturation), reduced contrast with a warm shift
    /// (R +14, G +8, B −6), and a light vignette.
    /// </summary>
    public string ApplyMutedWarmToneFilter(string imagePath)
    {
        var bitmap = new BitmapImage(new Uri(imagePath));
        var composited = ApplyMutedWarmToneFilterInMemory(bitmap);
        var outputPath = Path.Combine(Path.GetDirectoryName(imagePath)!,
            Path.GetFileNameWithoutExtension(imagePath) + "_mutedwarm.jpg");
        SaveJpeg(composited, outputPath);
        return outputPath;
    }

    /// <summary>In-memory counterpart of ApplyMutedWarmToneFilter (see ApplyFilterToBitmap).</summary>
    private static BitmapSource ApplyMutedWarmToneFilterInMemory(BitmapSource source)
    {
        var bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var pixels = new byte[w * h * 4];
        bgra.CopyPixels(pixels, w * 4, 0);

        double cx = w / 2.0, cy = h / 2.0;
        double maxDist = Math.Sqrt(cx * cx + cy * cy);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                double bb = pixels[i], gg = pixels[i + 1], rr = pixels[i + 2];
                double luma = 0.299 * rr + 0.587 * gg + 0.114 * bb;
                // Each channel moves 45% of the way toward luma. A grey pixel (r = g = b) is
                // unchanged by this step.
                rr = luma * 0.45 + rr * 0.55;
                gg = luma * 0.45 + gg * 0.55;
                bb = luma * 0.45 + bb * 0.55;
                const double contrast = 0.88;
                const double rBoost = 14, gBoost = 8, bBoost = -6;
                double bO = (bb - 128) * contrast + 128 + bBoost;
                double gO = (gg - 128) * contrast + 128 + gBoost;
                double rO = (rr - 128) * contrast + 128 + rBoost;
                double vignette = VignetteFactor(x, y, cx, cy, maxDist, 0.15);
                rO *= vignette; gO *= vignette; bO *= vignette;
                pixels[i] = Clamp(bO);
                pixels[i + 1] = Clamp(gO);
                pixels[i + 2] = Clamp(rO);
            }
        }

        var graded = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
        graded.Freeze();
        return graded;
    }

    // ---- Pixel-only filters ----

    /// <summary>
    /// Pixel-recolor path for every filter not handled by a dedicated method
    /// above — uses ApplyPixelFilterInMemory so the saved JPEG and the live
    /// preview match.
    /// </summary>
    private string ApplyPixelFilter(string imagePath, PhotoFilterType filter)
    {
        var bitmap = new BitmapImage(new Uri(imagePath));
        var outputBitmap = ApplyPixelFilterInMemory(bitmap, filter);

        var suffix = filter switch
        {
            PhotoFilterType.BlackAndWhite => "bw",
            PhotoFilterType.Noir => "noir",
            PhotoFilterType.Sepia => "sepia",
            PhotoFilterType.Fade => "fade",
            PhotoFilterType.Warm => "warm",
            PhotoFilterType.Vivid => "vivid",
            PhotoFilterType.Cool => "cool",
            PhotoFilterType.Soft => "soft",
            _ => "filtered",
        };

        var outputPath = Path.Combine(Path.GetDirectoryName(imagePath)!,
            Path.GetFileNameWithoutExtension(imagePath) + "_" + suffix + ".jpg");
        SaveJpeg(outputBitmap, outputPath);
        return outputPath;
    }

    /// <summary>
    /// Per-pixel recolor for the simple filters; returns a frozen Bgra32
    /// bitmap instead of writing a file.
    /// </summary>
    private static BitmapSource ApplyPixelFilterInMemory(BitmapSource source, PhotoFilterType filter)
    {
        var bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var pixels = new byte[w * h * 4];
        bgra.CopyPixels(pixels, w * 4, 0);

        // Only B, G and R are rewritten; the alpha byte keeps its source value.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            double b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
            var (nr, ng, nb) = filter switch
            {
                PhotoFilterType.BlackAndWhite => GrayscaleFilter(r, g, b),
                PhotoFilterType.Noir => NoirFilter(r, g, b),
                PhotoFilterType.Sepia => SepiaFilter(r, g, b),
                PhotoFilterType.Fade => FadeFilter(r, g, b),
                PhotoFilterType.Warm => WarmFilter(r, g, b),
                PhotoFilterType.Vivid => VividFilter(r, g, b),
                PhotoFilterType.Cool => CoolFilter(r, g, b),
                PhotoFilterType.Soft => SoftFilter(r, g, b),
                _ => (r, g, b),
            };
            pixels[i] = Clamp(nb);
            pixels[i + 1] = Clamp(ng);
            pixels[i + 2] = Clamp(nr);
        }

        var result = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Applies a catalogued editing filter directly to an in-memory bitmap
    /// (no temp file), using the same *InMemory methods as ApplyFilter.
    /// Original returns the source unchanged.
    /// </summary>
    public BitmapSource ApplyFilterToBitmap(BitmapSource source, PhotoFilterType filter) => filter switch
    {
        PhotoFilterType.Original => source,
        PhotoFilterType.Glam => ApplyGlamFilterInMemory(source),
        PhotoFilterType.Vintage => ApplyVintageFilterInMemory(source),
        PhotoFilterType.SoftWarmGlow => ApplySoftWarmGlowFilterInMemory(source),
        PhotoFilterType.VintageNoir => ApplyVintageNoirFilterInMemory(source),
        PhotoFilterType.MutedWarmTone => ApplyMutedWarmToneFilterInMemory(source),
        _ => ApplyPixelFilterInMemory(source, filter),
    };

    // ---- Processing tray crops ----

    /// <summary>Center-crops the source image to a target aspect ratio.</summary>
    public string CropToAspect(string imagePath, double targetAspect)
    {
        BitmapSource bitmap;
        using (var stream = File.OpenRead(imagePath))
        {
            // OnLoad decodes fully before the stream closes, so the bitmap stays valid and the
            // file is not kept open.
            bitmap = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        }

        // When the computed rect is the whole image, the input path is returned. Callers therefore
        // cannot assume a new file exists.
        var cropRect = TemplateService.ComputeCoverCropRect(bitmap.PixelWidth, bitmap.PixelHeight, targetAspect);
        if (cropRect.X == 0 && cropRect.Y == 0 &&
            cropRect.Width == bitmap.PixelWidth && cropRect.Height == bitmap.PixelHeight)
        {
            return imagePath; // already the exact target aspect
        }

        var cropped = new CroppedBitmap(bitmap, cropRect);
        var outputPath = Path.Combine(Path.GetDirectoryName(imagePath)!,
            Path.GetFileNameWithoutExtension(imagePath) + "_crop.png");
        SavePng(cropped, outputPath);
        return outputPath;
    }

    /// <summary>
    /// Orientation step for a captured photo: applies the selected rotation
    /// and/or a horizontal mirror, then saves the result as a new PNG source.
    /// Returns the raw path unchanged when neither is requested.
    /// </summary>
    public string NormalizeForEditing(string rawPath, bool mirror, int manualRotationDegrees)
    {
        // With no mirror and no rotation, no file is written and the raw path is returned.
        if (!mirror && manualRotationDegrees == 0)
        {
            return rawPath;
        }

        BitmapSource oriented;
        using (var stream = File.OpenRead(rawPath))
        {
            oriented = ImageOrientationHelper.ApplyOrientation(
                BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad),
                manualRotationDegrees);
        }
        // The mirror is applied after rotation, so it flips left and right in the already-oriented
        // frame. Swapping the order changes the result for 90° and 270°.
        if (mirror)
        {
            oriented = new TransformedBitmap(oriented, new ScaleTransform(-1, 1));
        }

        var outputPath = Path.Combine(Path.GetDirectoryName(rawPath)!,
            Path.GetFileNameWithoutExtension(rawPath) + "_norm.png");
        // The full-size, oriented bitmap is saved as-is as the normalized source.
        SavePng(oriented, outputPath);
        return outputPath;
    }

    // ---- Pixel filters ----

    private static (double r, double g, double b) GrayscaleFilter(double r, double g, double b)
    {
        double gray = 0.299 * r + 0.587 * g + 0.114 * b;
        return (gray, gray, gray);
    }

    private static (double r, double g, double b) NoirFilter(double r, double g, double b)
    {
        double gray = 0.299 * r + 0.587 * g + 0.114 * b;
        // Example: grey 200 becomes 72 × 1.35 + 128 = 225.2. Values below 128 are pushed darker.
        gray = (gray - 128) * 1.35 + 128;
        return (gray, gray, gray);
    }

    private static (double r, double g, double b) SepiaFilter(double r, double g, double b)
    {
        // Each row's coefficients sum above 1 (R sums to 1.351). White maps to about 344 and
        // relies on Clamp to stay at 255.
        return
        (
            0.393 * r + 0.769 * g + 0.189 * b,
            0.349 * r + 0.686 * g + 0.168 * b,
            0.272 * r + 0.534 * g + 0.131 * b
        );
    }

    private static (double r, double g, double b) FadeFilter(double r, double g, double b)
    {
        // The range 0–255 is compressed to 19.2–235.95, lifting blacks and dulling whites.
        return (r * 0.85 + 19.2, g * 0.85 + 19.2, b * 0.85 + 19.2);
    }

    private static (double r, double g, double b) WarmFilter(double r, double g, double b)
    {
        return (r * 1.08 + 6, g * 1.02, b * 0.94);
    }

    private static double Contrast(double x) => (x - 128) * 1.12 + 128;

    private static (double r, double g, double b) VividFilter(double r, double g, double b)
    {
        // Contrast runs before the channel gain. For example, r = 200 gives 208.64 × 1.15 + 8 ≈
        // 247.9.
        return (Contrast(r) * 1.15 + 8, Contrast(g) * 1.05 + 4, Contrast(b) * 0.90);
    }

    private static (double r, double g, double b) CoolFilter(double r, double g, double b)
    {
        return (Contrast(r) * 0.90, Contrast(g) * 1.00, Contrast(b) * 1.15 + 10);
    }

    private static (double r, double g, double b) SoftFilter(double r, double g, double b)
    {
        static double SoftContrast(double x) => (x - 128) * 0.85 + 128;
        return (SoftContrast(r) + 10, SoftContrast(g) + 10, SoftContrast(b) + 10);
    }

    /// <summary>
    /// The value is clamped before the cast, so out-of-range results saturate instead of wrapping.
    /// </summary>
    private static byte Clamp(double value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>Burns design elements onto the (edited) image for export.</summary>
    public string BakeOverlayElements(string imagePath, IReadOnlyList<DesignElement> elements, int width, int height)
    {
        var bg = new BitmapImage();
        bg.BeginInit();
        // OnLoad reads the file at EndInit, so the image file is not held open during rendering.
        bg.CacheOption = BitmapCacheOption.OnLoad;
        bg.UriSource = new Uri(imagePath);
        bg.EndInit();

        var canvas = new Canvas { Width = width, Height = height };
        canvas.Children.Add(new Image { Width = width, Height = height, Source = bg, Stretch = Stretch.Fill });

        foreach (var el in elements)
        {
            FrameworkElement visual = el.Type switch
            {
                DesignElementType.Text => new TextBlock
                {
                    Text = el.Text,
                    FontFamily = AppFonts.Resolve(el.FontFamily),
                    FontSize = el.FontSize,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)new BrushConverter().ConvertFromString(el.ColorHex)!,
                },
                DesignElementType.Image => BuildBakedCustomSticker(el),
                _ => VectorStickerLibrary.BuildScaled(el.Text, el.ColorHex, el.Width, el.Height, true),
            };

            // Rotation is about the element's centre and is a render transform. X and Y are the
            // unrotated top-left corner, and layout ignores the rotation.
            visual.RenderTransformOrigin = new Point(0.5, 0.5);
            visual.RenderTransform = new RotateTransform(el.RotationDegrees);
            Canvas.SetLeft(visual, el.X);
            Canvas.SetTop(visual, el.Y);
            canvas.Children.Add(visual);
        }

        var rendered = Render(canvas, width, height);
        var outputPath = Path.Combine(Path.GetDirectoryName(imagePath)!,
            Path.GetFileNameWithoutExtension(imagePath) + "_overlay.png");
        SavePng(rendered, outputPath);
        return outputPath;
    }

    private static FrameworkElement BuildBakedCustomSticker(DesignElement el)
    {
        var path = new CustomStickerLibraryService().Resolve(el.ImageFileName);
        if (path is null)
        {
            // When the sticker file can't be resolved, an empty canvas of the element's size takes
            // its place, so the bake still completes without it.
            return new Canvas { Width = el.Width, Height = el.Height };
        }

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        // Freezing makes the bitmap read-only and usable outside the thread that created it.
        bitmap.Freeze();

        return new Image
        {
            Source = bitmap,
            Width = el.Width,
            Height = el.Height,
            Stretch = Stretch.Uniform,
        };
    }

    // ---- Helpers ----

    private static RenderTargetBitmap Render(Canvas canvas, int width, int height)
    {
        // HighQuality scaling applies to images stretched to fill their slots, such as the
        // background.
        RenderOptions.SetBitmapScalingMode(canvas, BitmapScalingMode.HighQuality);
        var size = new Size(width, height);
        // Layout must run before RenderTargetBitmap captures anything; an unarranged canvas
        // renders empty.
        canvas.Measure(size);
        canvas.Arrange(new Rect(size));
        canvas.UpdateLayout();

        var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(canvas);
        return rendered;
    }

    private static void SaveJpeg(BitmapSource bitmap, string path)
    {
        // QualityLevel ranges from 1 to 100. JPEG stores no alpha, so transparency in filtered
        // output is lost here.
        var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // FileMode.Create overwrites any existing file at the path.
        using var stream = new FileStream(path, FileMode.Create);
        encoder.Save(stream);
    }

    private static void SavePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new FileStream(path, FileMode.Create);
        encoder.Save(stream);
    }

    // Shared face detector used by the Glam filter.
    private static readonly FaceDetectionService _faceDetection = new(
        Path.Combine(AppPaths.BundledModelsRoot, "haarcascade_frontalface_default.xml"));
}
