namespace MudClient.Model;

/// <summary>An exit's travel direction; <see cref="Special"/> is a named exit with no vector.</summary>
public enum Direction
{
    N,
    NE,
    E,
    SE,
    S,
    SW,
    W,
    NW,
    U,
    D,
    Out,
    Special,
}

/// <summary>What sort of exit a <see cref="MapExit"/> is.</summary>
public enum ExitKind
{
    Normal,
}
