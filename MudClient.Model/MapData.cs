namespace MudClient.Model;

/// <summary>
/// A loaded map: its zones, rooms, named exits, legend, and the recognition settings.
/// </summary>
public sealed record MapData
{
    /// <summary>Zones in file order.</summary>
    public IReadOnlyList<MapZone> Zones { get; init; } = Array.Empty<MapZone>();

    /// <summary>Every room across all zones.</summary>
    public IReadOnlyList<MapRoom> Rooms { get; init; } = Array.Empty<MapRoom>();

    /// <summary>Named exits.</summary>
    public IReadOnlyList<MapExit> Exits { get; init; } = Array.Empty<MapExit>();

    public string Name { get; init; } = "";
    public string? SourcePath { get; init; }

    /// <summary>
    /// These defaults match MapConfig's own, so a map that sets none of them yields a Config equal
    /// to a default MapConfig.
    /// </summary>
    public string RoomNamePattern { get; init; } = @"^(?<name>.+?) OuO$";
    public string ExitsPattern { get; init; } = @"(?<name>[a-z_]+):\[(?<gate>[+\-])(?<room>\d+)\]";
    public string PromptPattern { get; init; } = @"^.*>$";
    public bool UseDescription { get; init; } = true;
    public bool RequireExits { get; init; } = true;
    public bool MatchExits { get; init; } = true;
    /// <summary>
    /// Config passes these list instances through as they are rather than copying them, and each
    /// Config access builds a new MapConfig, so compare results with Equals, not by reference.
    /// </summary>
    public IReadOnlyList<string> FailurePatterns { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> IgnorePatterns { get; init; } = Array.Empty<string>();
    public string LookCommand { get; init; } = "look";
    public IReadOnlyList<string> MovePrefixes { get; init; } = Array.Empty<string>();

    /// <summary>The symbol/color legend, when the file defines one.</summary>
    public IReadOnlyList<MapLegendEntry> Legend { get; init; } = Array.Empty<MapLegendEntry>();

    /// <summary>The recognition subset of the settings.</summary>
    public MapConfig Config => new()
    {
        RoomNamePattern = RoomNamePattern,
        ExitsPattern = ExitsPattern,
        PromptPattern = PromptPattern,
        UseDescription = UseDescription,
        RequireExits = RequireExits,
        MatchExits = MatchExits,
        FailurePatterns = FailurePatterns,
        IgnorePatterns = IgnorePatterns,
        MovePrefixes = MovePrefixes,
        LookCommand = LookCommand
    };
}
