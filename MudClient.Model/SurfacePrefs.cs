namespace MudClient.Model;

/// <summary>Per-surface (output / input / chat popup) display preferences.</summary>
public sealed record SurfacePrefs
{
    /// <summary>Font family/size.</summary>
    public FontPref Font { get; init; } = new();
    /// <summary>Hex foreground color (e.g. "#RRGGBB").</summary>
    public string? Fg { get; init; }
    /// <summary>Hex background color.</summary>
    public string? Bg { get; init; }
}
