/*
 * Wraps a tightly packed RGB byte image of at most 1024×1024 and samples it as a seamlessly
 * repeating tile. Sample repeats the image every `period` world units and filters bilinearly.
 * Grain turns that sample into a brightness factor relative to the image's mean luminance.
 */
using System;

namespace CodexSalaPretoTeste
{
    internal sealed class FendaTextureSample
    {
        readonly byte[] _rgb;
        readonly int _width, _height;
        internal readonly float Mean;
        internal FendaTextureSample(byte[] rgb, int width, int height)
        {
            // Rejects null, empty, oversize, or wrongly sized buffers with a single
            // ArgumentException.
            if (rgb == null || width < 1 || height < 1 || width > 1024 || height > 1024 || rgb.Length != width * height * 3)
                throw new ArgumentException("Invalid1K RGB source");
            _rgb = rgb; _width = width; _height = height;
            double sum = 0;
            for (int i = 0; i < rgb.Length; i += 3) sum += rgb[i] * .2126 + rgb[i + 1] * .7152 + rgb[i + 2] * .0722;
            // Mean is the average Rec. 709 luminance in 0..1, floored at .03 so that Grain's
            // division stays bounded for near-black images.
            Mean = (float)Math.Max(.03, sum / (width * height * 255));
        }
        float Channel(int x, int y, int channel)
        {
            // Wraps out-of-range indices so that bilinear taps at the edges reach the opposite
            // side, keeping the tile seamless.
            x = ((x % _width) + _width) % _width; y = ((y % _height) + _height) % _height;
            return _rgb[(y * _width + x) * 3 + channel] / 255f;
        }
        internal void Sample(float x, float z, float period, out float r, out float g, out float b)
        {
            // u and v are the fractional tile position in [0,1), so negative world coordinates
            // also repeat correctly.
            float u = x / period - (float)Math.Floor(x / period), v = z / period - (float)Math.Floor(z / period);
            float px = u * _width - .5f, py = v * _height - .5f;
            int x0 = (int)Math.Floor(px), y0 = (int)Math.Floor(py); float fx = px - x0, fy = py - y0;
            r = Bilinear(x0, y0, fx, fy, 0); g = Bilinear(x0, y0, fx, fy, 1); b = Bilinear(x0, y0, fx, fy, 2);
        }
        float Bilinear(int x, int y, float fx, float fy, int channel)
        {
            float top = Channel(x, y, channel) * (1f - fx) + Channel(x + 1, y, channel) * fx;
            float bottom = Channel(x, y + 1, channel) * (1f - fx) + Channel(x + 1, y + 1, channel) * fx;
            return top * (1f - fy) + bottom * fy;
        }
        internal float Grain(float x, float z, float period, float contrast = 1f)
        {
            float r, g, b; Sample(x, z, period, out r, out g, out b);
            float luminance = r * .2126f + g * .7152f + b * .0722f;
            // Contrast scales the deviation from the mean; a texel at exactly Mean gives 1
            // regardless of contrast.
            float stable = 1f + (luminance / Mean - 1f) * contrast;
            // Clamps the factor to .38..1.65 and compresses it, so Grain always returns between
            // .628 and 1.39.
            return .40f + .60f * Math.Max(.38f, Math.Min(1.65f, stable));
        }
    }
}
