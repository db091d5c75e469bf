// The name-form CBOR of maps, with the value rules of Cbor.cs (maps keyed by snake_case field
// name in any order, enums as lower-case member names, absent keys read as defaults).
//   colour:  an integer 0x00BBGGRR (blue high, red low, as MapColor.FromBgr reads it), or null
//   map:     { "name", "source_path", "zones": [zone], "rooms": [room], "exits": [exit],
//              "legend": [legend entry], "config": config }
//   zone:    { "id", "name", "desc", "min_x", "min_y", "min_z", "max_x", "max_y", "max_z",
//              "grid_x_inc", "grid_y_inc", "color" }
//   room:    { "id", "zone_id", "name", "short_name", "vnum", "desc", "x", "y", "z", "dx", "dy",
//              "color", "enabled", "cost", "kind_id", "script", "param" }
//   exit:    { "id", "from_id", "to_id", "dir" ("n" ... "nw", "u", "d", "out", "special"),
//              "kind" ("normal"), "name", "param", "label", "distance", "color", "script", "tested" }
//   legend entry: { "color", "label" }
//   config:  { "room_name_pattern", "exits_pattern", "prompt_pattern", "use_description",
//              "require_exits", "match_exits", "failure_patterns": [text], "ignore_patterns": [text],
//              "look_command", "move_prefixes": [text] }
//   zones:   [zone, ...]            path: { "rooms": [room id], "commands": [text] }
//   set rooms' zone: { "zone_id", "room_ids": [room id], "dx", "dy", "auto_offset" }
// Text fields may be null where the record holds null.
using MudClient.Model;

namespace MudClient.Interop;

/// <summary>Encodes and decodes maps in the core's name-form CBOR; Try* members answer null on
/// malformed data and never throw.</summary>
public static unsafe class MapCbor
{
    public static byte[]? EncodeMap(MapData map) => Cbor.Encode(map, m => new Dictionary<string, object?>
    {
        ["name"] = m.Name,
        ["source_path"] = m.SourcePath,
        ["zones"] = m.Zones.Select(ZoneFields).ToList(),
        ["rooms"] = m.Rooms.Select(r => new Dictionary<string, object?>
        {
            ["id"] = r.Id, ["zone_id"] = r.ZoneId, ["name"] = r.Name, ["short_name"] = r.ShortName,
            ["vnum"] = r.Vnum, ["desc"] = r.Desc, ["x"] = r.X, ["y"] = r.Y, ["z"] = r.Z, ["dx"] = r.Dx, ["dy"] = r.Dy,
            ["color"] = Color(r.Color), ["enabled"] = r.Enabled, ["cost"] = r.Cost, ["kind_id"] = r.KindId,
            ["script"] = r.Script, ["param"] = r.Param,
        }).ToList(),
        ["exits"] = m.Exits.Select(e => new Dictionary<string, object?>
        {
            ["id"] = e.Id, ["from_id"] = e.FromId, ["to_id"] = e.ToId, ["dir"] = Cbor.Name(e.Dir),
            ["kind"] = Cbor.Name(e.Kind), ["name"] = e.Name, ["param"] = e.Param, ["label"] = e.Label,
            ["distance"] = e.Distance, ["color"] = Color(e.Color), ["script"] = e.Script, ["tested"] = e.Tested,
        }).ToList(),
        ["legend"] = LegendFields(m.Legend),
        ["config"] = ConfigFields(m.Config),
    });

    public static MapData? TryDecodeMap(byte* p, int len) => Cbor.Decode(p, len, v =>
    {
        var d = Cbor.Map(v);
        var config = ToConfig(Cbor.Map(d.GetValueOrDefault("config") ?? new Dictionary<string, object?>()));
        return new MapData
        {
            Name = d.Text("name") ?? "",
            SourcePath = d.Text("source_path"),
            Zones = d.List("zones").Select(ToZone).ToList(),
            Rooms = d.List("rooms").Select(Cbor.Map).Select(r => new MapRoom(
                r.Long("id"), r.Long("zone_id"), r.Text("name")!, r.Text("vnum")!, r.Text("desc")!,
                (int)r.Long("x"), (int)r.Long("y"), (int)r.Long("z"), (int)r.Long("dx"), (int)r.Long("dy"),
                ToColor(r), r.Bool("enabled"), (int)r.Long("cost"), r.Long("kind_id"))
            {
                ShortName = r.Text("short_name")!,
                Script = r.Text("script")!,
                Param = r.Text("param")!,
            }).ToList(),
            Exits = d.List("exits").Select(Cbor.Map).Select(e => new MapExit(
                e.Long("id"), e.Long("from_id"), e.Long("to_id"), Cbor.Parse<Direction>(e.Text("dir")),
                Cbor.Parse<ExitKind>(e.Text("kind")), e.Text("name")!, e.Text("param")!, e.Text("label")!,
                (int)e.Long("distance"), ToColor(e), e.Text("script")!, e.Bool("tested"))).ToList(),
            Legend = ToLegend(d.List("legend")),
            RoomNamePattern = config.RoomNamePattern,
            ExitsPattern = config.ExitsPattern,
            PromptPattern = config.PromptPattern,
            UseDescription = config.UseDescription,
            RequireExits = config.RequireExits,
            MatchExits = config.MatchExits,
            FailurePatterns = config.FailurePatterns,
            IgnorePatterns = config.IgnorePatterns,
            LookCommand = config.LookCommand,
            MovePrefixes = config.MovePrefixes,
        };
    });

    public static IReadOnlyList<MapZone>? TryDecodeZones(byte* p, int len) =>
        Cbor.Decode(p, len, v => ((List<object?>)v!).Select(ToZone).ToList());

    public static MapPath? TryDecodePath(byte* p, int len) => Cbor.Decode(p, len, v =>
    {
        var d = Cbor.Map(v);
        return new MapPath(d.List("rooms").Select(x => (long)x!).ToList(), d.Texts("commands"));
    });

    public static byte[]? EncodeConfig(MapConfig config) => Cbor.Encode(config, ConfigFields);

    public static byte[]? EncodeLegend(IReadOnlyList<MapLegendEntry> legend) => Cbor.Encode(legend, LegendFields);

    public static byte[]? EncodeSetRoomsZone(long zoneId, IReadOnlyList<long> roomIds, int dx, int dy, bool autoOffset) =>
        Cbor.Encode(roomIds, ids => new Dictionary<string, object?>
        {
            ["zone_id"] = zoneId, ["room_ids"] = ids, ["dx"] = dx, ["dy"] = dy, ["auto_offset"] = autoOffset,
        });

    private static Dictionary<string, object?> ZoneFields(MapZone z) => new()
    {
        ["id"] = z.Id, ["name"] = z.Name, ["desc"] = z.Desc,
        ["min_x"] = z.MinX, ["min_y"] = z.MinY, ["min_z"] = z.MinZ, ["max_x"] = z.MaxX, ["max_y"] = z.MaxY, ["max_z"] = z.MaxZ,
        ["grid_x_inc"] = z.GridXInc, ["grid_y_inc"] = z.GridYInc, ["color"] = Color(z.Color),
    };

    private static MapZone ToZone(object? v)
    {
        var z = Cbor.Map(v);
        return new MapZone(z.Long("id"), z.Text("name")!, z.Text("desc")!,
            (int)z.Long("min_x"), (int)z.Long("min_y"), (int)z.Long("min_z"),
            (int)z.Long("max_x"), (int)z.Long("max_y"), (int)z.Long("max_z"),
            (int)z.Long("grid_x_inc"), (int)z.Long("grid_y_inc"), ToColor(z));
    }

    private static List<Dictionary<string, object?>> LegendFields(IReadOnlyList<MapLegendEntry> legend) =>
        legend.Select(l => new Dictionary<string, object?> { ["color"] = Color(l.Color), ["label"] = l.Label }).ToList();

    private static List<MapLegendEntry> ToLegend(List<object?> legend) =>
        legend.Select(Cbor.Map).Select(l => new MapLegendEntry(ToColor(l), l.Text("label")!)).ToList();

    private static Dictionary<string, object?> ConfigFields(MapConfig c) => new()
    {
        ["room_name_pattern"] = c.RoomNamePattern,
        ["exits_pattern"] = c.ExitsPattern,
        ["prompt_pattern"] = c.PromptPattern,
        ["use_description"] = c.UseDescription,
        ["require_exits"] = c.RequireExits,
        ["match_exits"] = c.MatchExits,
        ["failure_patterns"] = c.FailurePatterns,
        ["ignore_patterns"] = c.IgnorePatterns,
        ["look_command"] = c.LookCommand,
        ["move_prefixes"] = c.MovePrefixes,
    };

    private static MapConfig ToConfig(Dictionary<string, object?> c) => new()
    {
        RoomNamePattern = c.Text("room_name_pattern")!,
        ExitsPattern = c.Text("exits_pattern")!,
        PromptPattern = c.Text("prompt_pattern")!,
        UseDescription = c.Bool("use_description"),
        RequireExits = c.Bool("require_exits"),
        MatchExits = c.Bool("match_exits"),
        FailurePatterns = c.Texts("failure_patterns"),
        IgnorePatterns = c.Texts("ignore_patterns"),
        LookCommand = c.Text("look_command")!,
        MovePrefixes = c.Texts("move_prefixes"),
    };

    private static int? Color(MapColor? c) => c is null ? null : RustCore.ToBgr(c);

    private static MapColor? ToColor(Dictionary<string, object?> d) =>
        d.GetValueOrDefault("color") is long bgr ? MapColor.FromBgr((int)bgr) : null;
}
