/*
 * Builds new white circle textures on the CPU, one with a soft one-pixel edge and one with a hard
 * edge. The caller owns each returned texture and disposes it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Rendering;

public static class Sprites
{
    public static Texture2D CreateCircle(GraphicsDevice device, int diameter)
    {
        var texture = new Texture2D(device, diameter, diameter);
        var data = new Color[diameter * diameter];
        var radius = diameter / 2f;
        var center = new Vector2(radius, radius);

        for (var y = 0; y < diameter; y++)
        {
            for (var x = 0; x < diameter; x++)
            {
                // Distance is measured from pixel centers; for diameter 4, pixel (1,0) lies about
                // 1.58 from the center, so its alpha is about 0.42.
                var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center);
                var alpha = MathHelper.Clamp(radius - distance, 0f, 1f);
                // Multiplying white by alpha scales all four channels, which gives premultiplied
                // transparency.
                data[y * diameter + x] = Color.White * alpha;
            }
        }

        texture.SetData(data);
        return texture;
    }

    public static Texture2D CreateDisc(GraphicsDevice device, int diameter)
    {
        var texture = new Texture2D(device, diameter, diameter);
        var data = new Color[diameter * diameter];
        var radius = diameter / 2f;
        var center = new Vector2(radius, radius);

        for (var y = 0; y < diameter; y++)
        {
            for (var x = 0; x < diameter; x++)
            {
                var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center);
                // Each pixel is either fully inside or fully outside, with no blending at the rim.
                data[y * diameter + x] = distance <= radius ? Color.White : Color.Transparent;
            }
        }

        texture.SetData(data);
        return texture;
    }
}
