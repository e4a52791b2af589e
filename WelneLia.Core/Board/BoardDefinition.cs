/*
 * Holds a board's title, subtitle and tile list, each required and set once.
 */
namespace WelneLia.Core.Board;

public class BoardDefinition
{
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public required IReadOnlyList<TileDefinition> Tiles { get; init; }
}
