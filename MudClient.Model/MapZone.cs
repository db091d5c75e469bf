/*
 * Defines map zone records whose optional color is unpacked from a packed integer.
 */
namespace MudClient.Model;

public readonly record struct MapColor(byte R, byte G, byte B)
{
    /// <summary>
    /// Low byte is red, then green, then blue: 0x00336699 gives R=0x99, G=0x66, B=0x33; 0x1FFFFFFF,
    /// negatives or any set top byte yield null.
    /// </summary>
    public static MapColor? FromBgr(int color)
        => color == 0x1FFFFFFF ? null
         : (uint)color is var bgr && (bgr & 0xFF000000u) == 0
            ? new MapColor((byte)(bgr & 0xFF), (byte)(bgr >> 8 & 0xFF), (byte)(bgr >> 16 & 0xFF))
            : null;
}
public sealed record MapZone(long Id, string Name, string Desc,
    int MinX, int MinY, int MinZ, int MaxX, int MaxY, int MaxZ,
    int GridXInc, int GridYInc, MapColor? Color = null);
