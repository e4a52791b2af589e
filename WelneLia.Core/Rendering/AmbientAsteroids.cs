/*
 * Keeps six menu asteroids with seeded random position, drift, spin, scale and alpha. Each Update
 * moves and spins them, and an asteroid that leaves one edge comes back at the opposite edge.
 * Callers read Drifters to draw them.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Rendering;

/// <summary>Slowly drifting, rotating asteroids for the menu that wrap around the screen edges.</summary>
public class AmbientAsteroids
{
    private const int DrifterCount = 6;

    private readonly Random _random;
    private readonly int _width;
    private readonly int _height;
    private readonly List<Drifter> _drifters = new();

    public AmbientAsteroids(int width, int height, int seed = 1)
    {
        // A fixed seed makes the same layout come back for the same screen size; seed 1 is the
        // default.
        _random = new Random(seed);
        _width = width;
        _height = height;

        for (var i = 0; i < DrifterCount; i++)
        {
            // Speed is 4 to 12 units per second in a random direction, spin is -0.3 to 0.3 per
            // second, scale is 0.15 to 0.35 and alpha is 0.25 to 0.5.
            _drifters.Add(new Drifter
            {
                Position = new Vector2(_random.Next(width), _random.Next(height)),
                Velocity = RandomOnCircle(4f + (float)_random.NextDouble() * 8f),
                Rotation = (float)(_random.NextDouble() * MathHelper.TwoPi),
                RotationSpeed = ((float)_random.NextDouble() - 0.5f) * 0.6f,
                Scale = 0.15f + (float)_random.NextDouble() * 0.2f,
                Alpha = 0.25f + (float)_random.NextDouble() * 0.25f
            });
        }
    }

    public IReadOnlyList<Drifter> Drifters => _drifters;

    public void Update(float deltaSeconds)
    {
        for (var i = 0; i < _drifters.Count; i++)
        {
            var drifter = _drifters[i];
            drifter.Position += drifter.Velocity * deltaSeconds;
            drifter.Rotation += drifter.RotationSpeed * deltaSeconds;
            drifter.Position.X = Wrap(drifter.Position.X, _width);
            drifter.Position.Y = Wrap(drifter.Position.Y, _height);
            _drifters[i] = drifter;
        }
    }

    private Vector2 RandomOnCircle(float magnitude)
    {
        var angle = (float)(_random.NextDouble() * MathHelper.TwoPi);
        return magnitude * new Vector2(MathF.Cos(angle), MathF.Sin(angle));
    }

    /// <summary>
    /// Shifts by one span only, so a single step must stay under the screen size; X = -3 with width
    /// 800 becomes 797.
    /// </summary>
    private static float Wrap(float value, float max)
    {
        if (value < 0) return value + max;
        if (value > max) return value - max;
        return value;
    }
}
