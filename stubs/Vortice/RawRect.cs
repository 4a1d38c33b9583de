// Stand-in for Vortice's RawRect (the desktop coordinates of a DXGI output).
namespace Vortice;

public struct RawRect
{
    public int Left, Top, Right, Bottom;
}
