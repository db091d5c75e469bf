/*
 * A recording sink and fixed sample data shared by the tests. RecordingSink turns each callback
 * into a "kind session fields" string, so tests can compare a whole event sequence as a list of
 * strings, and it also keeps the output lines themselves. Samples builds a small map and a
 * settings tree with one item of every kind, making new objects on each call.
 */
using MudClient.Interop;
using MudClient.Model;

namespace MudClient.Tests;

/// <summary>A UI's sink: writes every event down as one line of text, lines as their text.</summary>
public sealed class RecordingSink : ICoreSink
{
    /// <summary>
    /// Events are kept in arrival order; tests clear the list before each drain.
    /// </summary>
    public List<string> Events { get; } = [];
    public List<OutputLine> Lines { get; } = [];

    /// <summary>
    /// Each line adds one event and is also kept whole, so tests can check its spans.
    /// </summary>
    public void OnLines(ulong session, IReadOnlyList<OutputLine> lines)
    {
        Lines.AddRange(lines);
        Events.AddRange(lines.Select(l => $"line {session} {l.Kind} {l.Text}"));
    }

    public void OnTail(ulong session, OutputLine? tail) => Events.Add($"tail {session} {tail?.Text}");
    public void OnState(ulong session, ConnectionState state, string? reason = null) => Events.Add($"state {session} {state} {reason}");
    /// <summary>
    /// Only the file name is recorded; volume and priority are dropped.
    /// </summary>
    public void OnSound(ulong session, string? file, int? volume, int? priority) => Events.Add($"sound {session} {file}");
    public void OnCaptureWindow(ulong session, byte window, string text) => Events.Add($"capture {session} {window} {text}");
    public void OnTriggersToggled(ulong session, bool enabled) => Events.Add($"triggers {session} {enabled}");
    public void OnClassToggled(ulong session, string className, bool enabled) => Events.Add($"class {session} {className} {enabled}");
    public void OnMapEdited(ulong session, string map, long roomId) => Events.Add($"map {session} {map} {roomId}");
    public void OnLocationChanged(ulong session, long roomId) => Events.Add($"location {session} {roomId}");
    public void OnSettingsItem(string name, SettingsItem item) => Events.Add($"item {name} {item.Id}");
}

/// <summary>
/// Each member builds new objects per call, so a test can edit one copy and still compare it
/// against a fresh one.
/// </summary>
public static class Samples
{
    /// <summary>Zone 1 holds rooms 1-3 in a row (1 e 2 e 3, each way back w) and room 4 off room 1
    /// through a special exit; zone 2 is empty. Room 5 sits disabled in zone 1.</summary>
    public static MapData Map() => new()
    {
        Name = "world",
        Zones = [Zone(1, "Town"), Zone(2, "Forest") with { GridXInc = 100 }],
        Rooms = [Room(1, "Square"), Room(2, "Lane"), Room(3, "Gate"), Room(4, "Cellar") with { Script = "Other\u001Ekeep" },
            Room(5, "Shut") with { Enabled = false }],
        Exits =
        [
            Exit(1, 1, 2, Direction.E), Exit(2, 2, 1, Direction.W), Exit(3, 2, 3, Direction.E), Exit(4, 3, 2, Direction.W),
            Exit(5, 1, 4, Direction.Special) with { Name = "open hatch; d" }, Exit(6, 3, 5, Direction.N),
        ],
        Legend = [new MapLegendEntry(new MapColor(255, 0, 0), "shop")],
        FailurePatterns = ["You can't go"],
        MovePrefixes = ["go "],
    };

    public static MapZone Zone(long id, string name) => new(id, name, "", 0, 0, 0, 10, 10, 0, 200, 200);

    public static MapRoom Room(long id, string name) =>
        new(id, 1, name, $"v{id}", "", (int)id * 200, 0, 0, 0, 0, null, true, 1, 0) { ShortName = name };

    /// <summary>
    /// Every sample exit is a Normal exit with empty text fields; tests change the name or
    /// direction with "with".
    /// </summary>
    public static MapExit Exit(long id, long from, long to, Direction dir) =>
        new(id, from, to, dir, ExitKind.Normal, "", "", "", 1, null, "", false);

    /// <summary>One item of every kind, each with its fields away from their defaults.</summary>
    public static SettingsTree Tree() => new()
    {
        Items =
        [
            new ClassItem { Id = "c1", Name = "fishing" },
            new AliasItem { Id = "a1", Name = "dofish", Script = "cast rod", Regex = true, ClassPath = ["fishing"] },
            new VariableItem { Id = "v1", Name = "hp", Value = "100", Enabled = false },
            new ScriptItem { Id = "s1", Name = "boot" },
            new TriggerItem { Id = "t1", Pattern = "^You", Script = "#beep", Regex = true, Input = true, Joined = true, Name = "you" },
            new KeyItem { Id = "k1", Key = "F1", IsMacro = true },
            new ButtonItem { Id = "b1", Slot = 3, IsGauge = true },
            new MenuItemSetting { Id = "m1", Caption = "Look", ClassPath = ["a", "b"] },
        ],
    };
}
