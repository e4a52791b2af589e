/*
 * Seeds 110 stars in three depth bands whose size, brightness and speed rise together. Each Update
 * moves every star in one fixed down-right direction at its own speed and wraps it across the
 * screen edges.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Rendering;

/// <summary>Parallax scatter of stars drifting down and to the right, wrapping around the screen edges.</summary>
public class MenuStarfield
{
    private const int StarCount = 110;
    /// <summary>
    /// The direction is normalized so that Speed alone sets units per second.
    /// </summary>
    private static readonly Vector2 Direction = Vector2.Normalize(new Vector2(0.4f, 1f));

    private readonly int _width;
    private readonly int _height;
    private readonly MenuStar[] _stars;

    public MenuStarfield(int width, int height, int seed = 7)
    {
        _width = width;
        _height = height;
        var random = new Random(seed);
        _stars = new MenuStar[StarCount];

        for (var i = 0; i < StarCount; i++)
        {
            // Discrete layer index 0..2 gives distinct parallax bands.
            var layer = (i % 3) / 2f;
            // The layer value is 0, 0.5 or 1, so the bands get size 1, 2 and 3, alpha 0.25, 0.525
            // and 0.8, and speed 12, 31 and 50.
            _stars[i] = new MenuStar
            {
                Position = new Vector2(random.Next(width), random.Next(height)),
                Size = 1f + layer * 2f,
                Alpha = 0.25f + layer * 0.55f,
                Speed = 12f + layer * 38f
            };
        }
    }

    public IReadOnlyList<MenuStar> Stars => _stars;

    public void Update(float deltaSeconds)
    {
        for (var i = 0; i < _stars.Length; i++)
        {
            _stars[i].Position += Direction * _stars[i].Speed * deltaSeconds;
            _stars[i].Position.X = Wrap(_stars[i].Position.X, _width);
            _stars[i].Position.Y = Wrap(_stars[i].Position.Y, _height);
        }
    }

    /// <summary>
    /// Shifts by one span; a star at Y = 605 on a 600-high screen reappears at 5.
    /// </summary>
    private static float Wrap(float value, float max)
    {
        if (value < 0) return value + max;
        if (value > max) return value - max;
        return value;
    }
}
