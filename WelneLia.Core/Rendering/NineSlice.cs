/*
 * Draws a texture into any rectangle as nine pieces. The four corners keep their source size, the
 * edge strips stretch along one axis and the center stretches both ways, so the borders stay sharp
 * while the box grows. All nine pieces share one inset and one tint.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Rendering;

public static class NineSlice
{
    public static void Draw(SpriteBatch spriteBatch, Texture2D texture, Rectangle dest, int cornerInset,
                            Color? tint = null)
    {
        // A null tint becomes white, which leaves the texture's colors unchanged.
        var color = tint ?? Color.White;
        var texWidth = texture.Width;
        var texHeight = texture.Height;

        // Clamp the inset so corners + center always fit in the source and destination.
        var inset = Math.Min(cornerInset, Math.Min(texWidth, texHeight) / 2);
        // Example: a 32x32 texture with inset 20 is cut to 16, and a 40x20 destination then cuts
        // it to 10. That leaves a 12x12 middle in the source and a 20x0 middle in the destination.
        inset = Math.Min(inset, Math.Min(dest.Width, dest.Height) / 2);

        // With a non-negative inset, the halving clamps keep these middle sizes at zero or more; a
        // width of 5 gives inset 2 and a middle of 1.
        var midWidth = texWidth - inset * 2;
        var midHeight = texHeight - inset * 2;
        var destMidWidth = dest.Width - inset * 2;
        var destMidHeight = dest.Height - inset * 2;

        // Source rects within the texture.
        var srcTopLeft = new Rectangle(0, 0, inset, inset);
        // The right and bottom pieces are measured back from the far edge, so they stay
        // inset-sized whatever the texture size.
        var srcTopRight = new Rectangle(texWidth - inset, 0, inset, inset);
        var srcBottomLeft = new Rectangle(0, texHeight - inset, inset, inset);
        var srcBottomRight = new Rectangle(texWidth - inset, texHeight - inset, inset, inset);
        var srcTopMiddle = new Rectangle(inset, 0, midWidth, inset);
        var srcBottomMiddle = new Rectangle(inset, texHeight - inset, midWidth, inset);
        var srcMiddleLeft = new Rectangle(0, inset, inset, midHeight);
        var srcMiddleRight = new Rectangle(texWidth - inset, inset, inset, midHeight);
        var srcCenter = new Rectangle(inset, inset, midWidth, midHeight);

        // Destination rects.
        var dstTopLeft = new Rectangle(dest.X, dest.Y, inset, inset);
        var dstTopRight = new Rectangle(dest.Right - inset, dest.Y, inset, inset);
        var dstBottomLeft = new Rectangle(dest.X, dest.Bottom - inset, inset, inset);
        var dstBottomRight = new Rectangle(dest.Right - inset, dest.Bottom - inset, inset, inset);
        var dstTopMiddle = new Rectangle(dest.X + inset, dest.Y, destMidWidth, inset);
        var dstBottomMiddle = new Rectangle(dest.X + inset, dest.Bottom - inset, destMidWidth, inset);
        var dstMiddleLeft = new Rectangle(dest.X, dest.Y + inset, inset, destMidHeight);
        var dstMiddleRight = new Rectangle(dest.Right - inset, dest.Y + inset, inset, destMidHeight);
        var dstCenter = new Rectangle(dest.X + inset, dest.Y + inset, destMidWidth, destMidHeight);

        // The nine destination pieces sit side by side without overlapping, so the drawing order
        // does not change the result.
        spriteBatch.Draw(texture, dstTopLeft, srcTopLeft, color);
        spriteBatch.Draw(texture, dstTopRight, srcTopRight, color);
        spriteBatch.Draw(texture, dstBottomLeft, srcBottomLeft, color);
        spriteBatch.Draw(texture, dstBottomRight, srcBottomRight, color);

        spriteBatch.Draw(texture, dstTopMiddle, srcTopMiddle, color);
        spriteBatch.Draw(texture, dstBottomMiddle, srcBottomMiddle, color);
        spriteBatch.Draw(texture, dstMiddleLeft, srcMiddleLeft, color);
        spriteBatch.Draw(texture, dstMiddleRight, srcMiddleRight, color);
        spriteBatch.Draw(texture, dstCenter, srcCenter, color);
    }
}
