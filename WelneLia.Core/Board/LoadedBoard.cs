/*
 * Bundles a board definition with its layout, background texture, system bounds and scene
 * decorations. Each decoration carries a texture, an optional source rectangle, a scale, a
 * rotation, and orbit and wobble parameters.
 */
using WelneLia.Core.Board;
using WelneLia.Core.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Board;

public readonly record struct SceneDecoration(
    Texture2D Texture,
    Rectangle? SourceRect,
    float Scale,
    float RotationDegrees,
    bool IsMoon,
    Vector2 OrbitCenter,
    float OrbitRadius,
    float BasePhase,
    float AngularSpeed,
    float WobbleAmplitude,
    float WobblePhase);

public class LoadedBoard
{
    public required BoardDefinition Board { get; init; }
    public required BoardLayout Layout { get; init; }
    public required IReadOnlyList<SceneDecoration> Decorations { get; init; }
    public required Texture2D Background { get; init; }
    /// <summary>
    /// This is the only member that may be omitted at initialization, in which case it stays null.
    /// </summary>
    public Rectangle? BackgroundWorldRect { get; init; }
    public required Rectangle SystemBounds { get; init; }
}
