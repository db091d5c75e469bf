namespace MudClient.Model;

/// <summary>
/// A room in a map zone. The <see cref="Script"/> is the room's "All" script;
/// <see cref="KindId"/> identifies the room's kind.
/// </summary>
public sealed record MapRoom(
    long Id, long ZoneId, string Name, string Vnum, string Desc,
    int X, int Y, int Z, int Dx, int Dy,
    MapColor? Color, bool Enabled, int Cost, long KindId)
{
    public string ShortName { get; init; }
    /// <summary>
    /// Defaults to empty, so a room built without a script never holds null here.
    /// </summary>
    public string Script { get; init; } = "";
    public string Param { get; init; } = "";
}

/// <summary>
/// A room's scripts, stored encoded inside its flags record.
///
/// The decoded flags string is <c>\x1d</c>-separated records, each record is
/// <c>Name + \x1e + Param</c>, and a record named <c>All</c> or <c>Walk</c>
/// carries a room script.
/// </summary>
public static class RoomScript
{
    /// <summary>
    /// Decodes a room's flags record into its <c>All</c> and <c>Walk</c>
    /// scripts. Empty when the room has none, or the record is empty.
    /// Reading is case-insensitive on the record name.
    /// </summary>
    public static (string All, string Walk) Decode(string record)
    {
        // Null and empty input both give two empty strings without splitting.
        if (string.IsNullOrEmpty(record)) return ("", "");
        string? all = null, walk = null;
        foreach (var rec in record.Split('\x1d'))
        {
            // A record with no \x1e separator is all name and its param is empty, so "Walk" alone
            // yields an empty walk script.
            var sep = rec.IndexOf('\x1e');
            var name = sep < 0 ? rec : rec[..sep];
            var param = sep < 0 ? "" : rec[(sep + 1)..];
            // Only the first record with each name counts; a later duplicate "All" or "Walk" is
            // ignored, because the null check stops it overwriting.
            if (all is null && name.Equals("All", StringComparison.OrdinalIgnoreCase)) all = param;
            else if (walk is null && name.Equals("Walk", StringComparison.OrdinalIgnoreCase)) walk = param;
        }
        // A script whose record is absent comes back as an empty string, never null.
        return (all ?? "", walk ?? "");
    }
}

/// <summary>
/// One exit from one room to another.
/// </summary>
public sealed record MapExit(
    long Id, long FromId, long ToId, Direction Dir, ExitKind Kind,
    string Name, string Param, string Label, int Distance,
    MapColor? Color, string Script, bool Tested);

/// <summary>
/// One line of a map's legend.
/// </summary>
public sealed record MapLegendEntry(MapColor? Color, string Label);
