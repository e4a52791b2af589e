/*
 * Holds the sun's screen center and its own copied array of tile centers. It also offers a
 * Catmull-Rom helper for curves through such points.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Rendering;

public class BoardLayout
{
    public const int TileSize = 120;
    public const float SunRadius = 130f;

    private readonly Vector2 _origin;
    private readonly Vector2[] _positions;

    public BoardLayout(Vector2 origin, IReadOnlyList<Vector2> positions)
    {
        _origin = origin;
        _positions = positions.ToArray();
    }

    public Vector2 SunCenter => _origin;

    public Vector2 TileCenter(int tileIndex) => _positions[tileIndex];

    /// <summary>Uniform Catmull-Rom interpolation; coincides with p1 at t=0 and p2 at t=1.</summary>
    public static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        // At t = 0.5 the weights for p0 to p3 are -0.0625, 0.5625, 0.5625 and -0.0625, so the
        // midpoint falls between p1 and p2.
        return 0.5f * ((2f * p1) + (-p0 + p2) * t +
            (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
            (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
    }
}
