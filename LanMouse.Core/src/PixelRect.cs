/*
 * Integer pixel rectangle whose containment includes the left and top edges but excludes the right
 * and bottom.
 */
namespace LanMouse.Core;

public sealed record PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    public bool Contains(double x, double y)
    {
        return x >= X && x < Right && y >= Y && y < Bottom;
    }
}
