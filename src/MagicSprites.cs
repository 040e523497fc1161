/*
 * Builds a small mipmapped white RGBA texture whose alpha is sampled from a caller-supplied
 * function over a normalized square.
 */
using System;
using UnityEngine;

namespace ValsaFen;

internal static class MagicSprites
{
    // White 64x64 texture whose alpha follows opacity(x, y), with x and y in -1..1.
    internal static Texture2D Create(string name, Func<float, float, float> opacity)
    {
        const int size = 64;
        var pixels = new Color32[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Samples pixel centres, so x 0 maps to -0.984 and x 63 to 0.984; the function
                // never sees exactly ±1.
                var u = (2f * x + 1f) / size - 1f;
                var v = (2f * y + 1f) / size - 1f;
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(255f * opacity(u, v)));
            }
        }

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixels32(pixels);
        texture.Apply(true, true);
        return texture;
    }
}
