/*
 * Kinds of board tile, from the Start and Finish ends to effect tiles.
 */
namespace WelneLia.Core.Board;

public enum TileType
{
    Start,
    Finish,
    Question,
    JumpAhead,
    SpaceFreeze,
    SpaceWarp,
    HyperDrive,
    Stranded,
}
