/*
 * Holds one racer's identity, chosen ship and flame indices, and mutable race state: board tile,
 * fuel starting at 12, freeze and finish flags, and heading.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Gameplay;

public class Player
{
    public required string Name { get; init; }
    public required bool IsAi { get; init; }
    public required Color Color { get; init; }
    public int ShipIndex { get; set; }
    public int FlameIndex { get; set; }

    public int TileIndex { get; set; }
    public bool FrozenNextTurn { get; set; }
    public int Fuel { get; set; } = 12;
    public bool HasFinished { get; set; }
    public float Heading { get; set; }
}
