/*
 * A labelled rectangle hit test; points on the right and bottom edges fall outside.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Rendering;

public class UiButton
{
    public required Rectangle Bounds { get; init; }
    public required string Label { get; init; }

    public bool Contains(Point point) => Bounds.Contains(point);
}
