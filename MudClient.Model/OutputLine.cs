namespace MudClient.Model;

/// <summary>One line of session output, as a UI shows it.</summary>
public sealed record OutputLine
{
    public long Id { get; init; }
    public IReadOnlyList<StyledSpan> Spans { get; init; } = [];
    public string Text { get; init; } = "";
    public bool IsPrompt { get; init; }
    public LineKind Kind { get; init; }
    /// <summary>The capture window (0-7) the line goes to.</summary>
    public byte CaptureWindow { get; init; }
    /// <summary>Shown in the chat window only, not in the main output.</summary>
    public bool ChatOnly { get; init; }
}

/// <summary>A styled run of text; a null colour is the surface's default.</summary>
public sealed record StyledSpan(string Text, ColorRef? Fg, ColorRef? Bg, SpanAttrs Attrs);

[Flags]
public enum SpanAttrs : byte
{
    None = 0,
    Bold = 1,
}

/// <summary>Where a line came from: the game's output, or a command the user sent.</summary>
public enum LineKind
{
    Output = 0,
    Command = 1,
}

public enum ConnectionState
{
    Connecting,
    Connected,
    Reconnecting,
    Disconnected,
    Closed,
}
