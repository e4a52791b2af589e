/*
 * Picks a square frame from a horizontal strip by elapsed time.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Rendering;

public static class SpriteStripAnimator
{
    public static Rectangle FrameRect(int frameCount, int frameSize, float elapsedSeconds, float framesPerSecond)
    {
        var index = (int)(elapsedSeconds * framesPerSecond) % frameCount;
        // Wraps the negative remainder from a negative time: -1 with 4 frames becomes 3.
        if (index < 0) index += frameCount;
        return new Rectangle(index * frameSize, 0, frameSize, frameSize);
    }
}
