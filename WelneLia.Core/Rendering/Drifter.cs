/*
 * Plain mutable value types for moving sprites. Drifter holds position, velocity, spin, scale and
 * alpha, and MenuStar holds position, size, alpha and speed.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Rendering;

public struct Drifter
{
    public Vector2 Position;
    public Vector2 Velocity;
    public float Rotation;
    public float RotationSpeed;
    public float Scale;
    public float Alpha;
}

public struct MenuStar
{
    public Vector2 Position;
    public float Size;
    public float Alpha;
    public float Speed;
}
