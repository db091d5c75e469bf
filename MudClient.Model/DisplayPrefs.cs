namespace MudClient.Model;

/// <summary>Display preferences: per-surface font/color and the ANSI/MUD-code palette.</summary>
public sealed record DisplayPrefs
{
    public SurfacePrefs Output { get; init; } = new();
    public SurfacePrefs Input { get; init; } = new();
    public SurfacePrefs Chat { get; init; } = new();
    /// <summary>Color used for client-echoed commands (hex).</summary>
    public string? CommandColor { get; init; }
    /// <summary>Color used for ##echo client messages (hex).</summary>
    public string? EchoColor { get; init; }
    /// <summary>Optional user override of the ANSI/MUD-code palette (hex).</summary>
    public string[]? Ansi { get; init; }
    /// <summary>
    /// Null leaves the status-bar font size unset.
    /// </summary>
    public double? BarFontSize { get; init; }
    public string? UnseenDotColor { get; init; }
    /// <summary>
    /// Spell-check is on unless turned off.
    /// </summary>
    public bool SpellcheckInput { get; init; } = true;
    /// <summary>Custom input spell-check language code (e.g. "en-US").</summary>
    public string? SpellcheckLanguage { get; init; }
    public bool MergeGameOutputOntoPrompt { get; init; }
    /// <summary>
    /// Returns null for a negative or out-of-range index, or when no palette override is set; the
    /// uint casts fold both bound checks into one compare.
    /// </summary>
    public string? AnsiOverride(int i) => Ansi is { } a && (uint)i < (uint)a.Length ? a[i] : null;
}
