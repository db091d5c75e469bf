namespace MudClient.Model;

/// <summary>
/// Recognition settings for the map engine.
/// </summary>
public sealed record MapConfig
{
    /// <summary>Pattern that matches the room name line.</summary>
    public string RoomNamePattern { get; init; } = @"^(?<name>.+?) OuO$";

    /// <summary>Exit line grammar; the match is iterated to extract every exit.</summary>
    public string ExitsPattern { get; init; } = @"(?<name>[a-z_]+):\[(?<gate>[+\-])(?<room>\d+)\]";

    /// <summary>Prompt/block terminator.</summary>
    public string PromptPattern { get; init; } = @"^.*>$";

    /// <summary>Whether the room description is used for recognition.</summary>
    public bool UseDescription { get; init; } = true;

    /// <summary>A block without an exits line is not a room.</summary>
    public bool RequireExits { get; init; } = true;

    /// <summary>Whether a room must carry exactly the observed exit set.</summary>
    public bool MatchExits { get; init; } = true;

    /// <summary>Regexes that mark a move as not having happened.</summary>
    public IReadOnlyList<string> FailurePatterns { get; init; } = Array.Empty<string>();

    /// <summary>Patterns for response lines that are ignored.</summary>
    public IReadOnlyList<string> IgnorePatterns { get; init; } = Array.Empty<string>();

    /// <summary>Command sent to re-identify the room.</summary>
    public string LookCommand { get; init; } = "look";

    /// <summary>Prefixes used for move commands.</summary>
    public IReadOnlyList<string> MovePrefixes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Lists are compared by content and in order, so two configs built from separate but identical
    /// lists are equal, which default record equality would not give.
    /// </summary>
    public bool Equals(MapConfig? other) =>
        other is not null
        && RoomNamePattern == other.RoomNamePattern
        && ExitsPattern == other.ExitsPattern
        && PromptPattern == other.PromptPattern
        && UseDescription == other.UseDescription
        && RequireExits == other.RequireExits
        && MatchExits == other.MatchExits
        && FailurePatterns.SequenceEqual(other.FailurePatterns)
        && IgnorePatterns.SequenceEqual(other.IgnorePatterns)
        && MovePrefixes.SequenceEqual(other.MovePrefixes)
        && LookCommand == other.LookCommand;

    /// <summary>
    /// Hashes only the lists' counts, not their items, which still agrees with Equals because equal
    /// sequences always have equal counts; LookCommand and MovePrefixes are left out of the hash
    /// but still checked by Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(RoomNamePattern, ExitsPattern, PromptPattern, UseDescription, RequireExits, MatchExits,
            FailurePatterns.Count, IgnorePatterns.Count);
}
