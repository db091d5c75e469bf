namespace MudClient.Model;

// An optional font family + size. Each part is independently optional.
public sealed record FontPref
{
    /// <summary>
    /// A whitespace-only family counts as unset for IsEmpty.
    /// </summary>
    public string? Family { get; init; }
    /// <summary>
    /// A size of 0 is still recorded; only null counts as unset.
    /// </summary>
    public double? Size { get; init; }

    // Family and size both blank = no font recorded (the common case).
    public bool IsEmpty => string.IsNullOrWhiteSpace(Family) && Size is null;
}
