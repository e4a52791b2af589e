using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Board;

/// <summary>
/// Per-tile data built by the loader; Index equals the tile's position in the playing order and in
/// BoardLayout.
/// </summary>
public class TileDefinition
{
    public required int Index { get; init; }
    public required TileType Type { get; init; }
    public string Label { get; init; } = "";
    public string TileName { get; init; } = "";
    /// <summary>
    /// Factors are 0 on tiles that received no fact, including Start, Finish and the other action
    /// tiles.
    /// </summary>
    public int FactorA { get; init; }
    public int FactorB { get; init; }
    /// <summary>
    /// Only JumpAhead (3) and SpaceWarp (4) set a non-zero distance.
    /// </summary>
    public int JumpDistance { get; init; }
    /// <summary>
    /// Optional planet/icon texture for the tile. Null falls back to the flat-colored tile.
    /// </summary>
    public Texture2D? SpriteTexture { get; init; }
    /// <summary>
    /// Optional sub-region inside <see cref="SpriteTexture"/>. Null = full texture.
    /// </summary>
    public Rectangle? SpriteSourceRect { get; init; }
    /// <summary>
    /// Render-size multiplier taken from the board file. 1.0 = default size.
    /// </summary>
    public float SpriteScale { get; init; } = 1f;

    /// <summary>
    /// True for Question tiles placed as belt anchors.
    /// </summary>
    public bool IsBeltAnchor { get; init; }

    /// <summary>
    /// Non-null when this tile is a moon tile orbiting its nearest planet; radius, phase and
    /// speed describe the orbit. Null for planets, belt anchors, and all functional tiles.
    /// </summary>
    public Vector2? MoonOrbitCenter { get; init; }
    /// <summary>
    /// Distance from the orbit centre at load time; zero whenever MoonOrbitCenter is null.
    /// </summary>
    public float MoonOrbitRadius { get; init; }
    /// <summary>
    /// Starting angle in radians from Atan2, in the range -π..π.
    /// </summary>
    public float MoonOrbitPhase { get; init; }
    /// <summary>
    /// Signed: the sign gives the turning direction, the magnitude lies between 0.3 and 0.7.
    /// </summary>
    public float MoonOrbitSpeed { get; init; }
}
