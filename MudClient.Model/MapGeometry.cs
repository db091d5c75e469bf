namespace MudClient.Model;

/// <summary>
/// <see cref="Direction"/>'s unit vectors, abbreviation, full name, and opposite.
/// </summary>
public static class MapGeometry
{
    /// <summary>The unit vector for a direction (x east, y south, z up).  Named exits have no vector (0,0,0).</summary>
    public static (int X, int Y, int Z) UnitVector(this Direction dir) => dir switch
    {
        Direction.N => (0, -200, 0),
        Direction.NE => (200, -200, 0),
        Direction.E => (200, 0, 0),
        Direction.SE => (200, 200, 0),
        Direction.S => (0, 200, 0),
        Direction.SW => (-200, 200, 0),
        Direction.W => (-200, 0, 0),
        Direction.NW => (-200, -200, 0),
        Direction.U => (0, 0, 100),
        Direction.D => (0, 0, -100),
        _ => (0, 0, 0)
    };

    /// <summary>The exit-name abbreviation for a direction.</summary>
    public static string Abbrev(this Direction dir) => dir switch
    {
        Direction.N => "n",
        Direction.NE => "ne",
        Direction.E => "e",
        Direction.SE => "se",
        Direction.S => "s",
        Direction.SW => "sw",
        Direction.W => "w",
        Direction.NW => "nw",
        Direction.U => "u",
        Direction.D => "d",
        Direction.Out => "out",
        _ => ""
    };

    /// <summary>The human-readable name for a direction.</summary>
    public static string FullName(this Direction dir) => dir switch
    {
        Direction.N => "north",
        Direction.NE => "northeast",
        Direction.E => "east",
        Direction.SE => "southeast",
        Direction.S => "south",
        Direction.SW => "southwest",
        Direction.W => "west",
        Direction.NW => "northwest",
        Direction.U => "up",
        Direction.D => "down",
        Direction.Out => "out",
        _ => "named"
    };

    /// <summary>The reciprocal of a travel direction, or <c>null</c> when there is none.</summary>
    public static Direction? Opposite(this Direction dir) => dir switch
    {
        Direction.N => Direction.S,
        Direction.NE => Direction.SW,
        Direction.E => Direction.W,
        Direction.SE => Direction.NW,
        Direction.S => Direction.N,
        Direction.SW => Direction.NE,
        Direction.W => Direction.E,
        Direction.NW => Direction.SE,
        Direction.U => Direction.D,
        Direction.D => Direction.U,
        _ => null
    };
}
