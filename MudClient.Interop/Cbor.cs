// The name-form CBOR the core and this wrapper trade: every record is a CBOR map keyed by field
// name in snake_case, in any key order (readers look keys up by name and skip the unknown).
//   value: text, integer, true/false, null, byte string, array or map; an absent key reads as
//          the field's default (text null, 0, false, an empty list; "enabled" true).
//   enum:  its member name in lower case ("alias", "trigger", "menu", ...).
//   settings tree:   { "items": [item, ...] }
//   settings item:   { "id", "kind", "enabled", "class_path": [text], ...its kind's fields }
//     class:    name                 alias:   name, script, regex
//     variable: name, value          script:  name
//     trigger:  pattern, script, regex, input, joined, name (text or null)
//     key:      key, is_macro        button:  slot (integer), is_status, is_gauge
//     menu:     caption
//   settings keys:   { item id: { "left", "full" }, ... }
//   string map:      { name: value, ... } (session variables); a string: one text value
//   characters:      [ { "id", "name", "host", "port", "settings_name", "last_played" }, ... ]
//                    (last_played: unix milliseconds, or null for never)
//   class states:    [ { "full_path", "name", "enabled" }, ... ]
// Maps have their own layout, in MapCbor.cs.
using System.Collections;
using System.Formats.Cbor;
using MudClient.Model;

namespace MudClient.Interop;

/// <summary>Encodes and decodes the core's name-form CBOR. Try* members answer null on malformed
/// data and never throw; Encode* members answer null for what they cannot encode.</summary>
public static unsafe class Cbor
{
    public static IReadOnlyDictionary<string, string>? TryDecodeStringMap(byte* p, int len) =>
        Decode(p, len, v => Map(v).ToDictionary(kv => kv.Key, kv => (string)kv.Value!));

    public static string? TryDecodeString(byte* p, int len) => Decode(p, len, v => (string)v!);

    public static SettingsTree? TryDecodeTree(byte* p, int len) =>
        Decode(p, len, v => new SettingsTree { Items = Map(v).List("items").Select(ToItem).ToList() });

    public static SettingsTree? TryDecodeTree(byte[] cbor)
    {
        fixed (byte* p = cbor)
        {
            return TryDecodeTree(p, cbor.Length);
        }
    }

    public static byte[]? EncodeTree(SettingsTree tree) =>
        Encode(tree, t => new Dictionary<string, object?> { ["items"] = t.Items.Select(ItemFields).ToList() });

    public static byte[]? EncodeItem(SettingsItem item) => Encode(item, ItemFields);

    public static IReadOnlyDictionary<string, SettingsKey>? TryDecodeSettingsKeys(byte* p, int len) =>
        Decode(p, len, v => Map(v).ToDictionary(kv => kv.Key,
            kv => new SettingsKey(Map(kv.Value).Text("left") ?? "", Map(kv.Value).Text("full") ?? "")));

    public static IReadOnlyList<CharacterSession>? TryDecodeCharacters(byte* p, int len) =>
        Decode(p, len, v => ((List<object?>)v!).Select(Map).Select(d => new CharacterSession
        {
            Id = d.Text("id") ?? "",
            CharName = d.Text("name") ?? "",
            Host = d.Text("host") ?? "",
            Port = (int)d.Long("port"),
            SettingsName = d.Text("settings_name"),
            LastPlayed = d.GetValueOrDefault("last_played") as long?,
        }).ToList());

    public static IReadOnlyList<ClassState>? TryDecodeClassStates(byte* p, int len) =>
        Decode(p, len, v => ((List<object?>)v!).Select(Map)
            .Select(d => new ClassState(d.Text("full_path") ?? "", d.Text("name") ?? "", d.Bool("enabled"))).ToList());

    private static Dictionary<string, object?> ItemFields(SettingsItem item)
    {
        var d = new Dictionary<string, object?>
        {
            ["id"] = item.Id,
            ["kind"] = Name(item.Kind),
            ["enabled"] = item.Enabled,
            ["class_path"] = item.ClassPath,
        };
        switch (item)
        {
            case ClassItem it: d["name"] = it.Name; break;
            case AliasItem it: (d["name"], d["script"], d["regex"]) = (it.Name, it.Script, it.Regex); break;
            case VariableItem it: (d["name"], d["value"]) = (it.Name, it.Value); break;
            case ScriptItem it: d["name"] = it.Name; break;
            case TriggerItem it:
                (d["pattern"], d["script"], d["regex"]) = (it.Pattern, it.Script, it.Regex);
                (d["input"], d["joined"], d["name"]) = (it.Input, it.Joined, it.Name);
                break;
            case KeyItem it: (d["key"], d["is_macro"]) = (it.Key, it.IsMacro); break;
            case ButtonItem it: (d["slot"], d["is_status"], d["is_gauge"]) = (it.Slot, it.IsStatus, it.IsGauge); break;
            case MenuItemSetting it: d["caption"] = it.Caption; break;
            default: throw new ArgumentException($"unknown settings item {item.GetType().Name}");
        }
        return d;
    }

    private static SettingsItem ToItem(object? v)
    {
        var d = Map(v);
        SettingsItem item = Parse<SettingsKind>(d.Text("kind")) switch
        {
            SettingsKind.Class => new ClassItem { Name = d.Text("name") ?? "" },
            SettingsKind.Alias => new AliasItem { Name = d.Text("name") ?? "", Script = d.Text("script") ?? "", Regex = d.Bool("regex") },
            SettingsKind.Variable => new VariableItem { Name = d.Text("name") ?? "", Value = d.Text("value") ?? "" },
            SettingsKind.Script => new ScriptItem { Name = d.Text("name") ?? "" },
            SettingsKind.Trigger => new TriggerItem
            {
                Pattern = d.Text("pattern") ?? "",
                Script = d.Text("script") ?? "",
                Regex = d.Bool("regex"),
                Input = d.Bool("input"),
                Joined = d.Bool("joined"),
                Name = d.Text("name"),
            },
            SettingsKind.Key => new KeyItem { Key = d.Text("key") ?? "", IsMacro = d.Bool("is_macro") },
            SettingsKind.Button => new ButtonItem { Slot = (int)d.Long("slot"), IsStatus = d.Bool("is_status"), IsGauge = d.Bool("is_gauge") },
            _ => new MenuItemSetting { Caption = d.Text("caption") ?? "" },
        };
        return item with { Id = d.Text("id") ?? "", Enabled = d.Bool("enabled", true), ClassPath = d.Texts("class_path") };
    }

    // --- the layout's values, shared with MapCbor ---

    internal static string Name<T>(T member) where T : struct, Enum => member.ToString().ToLowerInvariant();

    internal static T Parse<T>(string? name) where T : struct, Enum =>
        Enum.TryParse<T>(name, ignoreCase: true, out var v) && Enum.IsDefined(v) ? v : throw new FormatException($"bad {typeof(T).Name}: {name}");

    internal static Dictionary<string, object?> Map(object? v) => (Dictionary<string, object?>)v!;

    internal static string? Text(this Dictionary<string, object?> d, string key) => (string?)d.GetValueOrDefault(key);

    internal static long Long(this Dictionary<string, object?> d, string key) => (long)(d.GetValueOrDefault(key) ?? 0L);

    internal static bool Bool(this Dictionary<string, object?> d, string key, bool absent = false) =>
        (bool)(d.GetValueOrDefault(key) ?? absent);

    internal static List<object?> List(this Dictionary<string, object?> d, string key) =>
        (List<object?>?)d.GetValueOrDefault(key) ?? [];

    internal static string[] Texts(this Dictionary<string, object?> d, string key) =>
        d.List(key).Select(x => (string)x!).ToArray();

    /// <summary>Reads one whole CBOR value into text, long, bool, null, byte[], a list or a map,
    /// then builds the result from it; anything malformed or left over gives null.</summary>
    internal static T? Decode<T>(byte* p, int len, Func<object?, T> build) where T : class
    {
        try
        {
            var reader = new CborReader(new ReadOnlySpan<byte>(p, len).ToArray(), CborConformanceMode.Lax);
            var value = Read(reader);
            return reader.BytesRemaining == 0 ? build(value) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static byte[]? Encode<T>(T value, Func<T, object?> fields)
    {
        try
        {
            var writer = new CborWriter(CborConformanceMode.Lax, convertIndefiniteLengthEncodings: true);
            Write(writer, fields(value));
            return writer.Encode();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static object? Read(CborReader r)
    {
        switch (r.PeekState())
        {
            case CborReaderState.TextString: return r.ReadTextString();
            case CborReaderState.UnsignedInteger or CborReaderState.NegativeInteger: return r.ReadInt64();
            case CborReaderState.Boolean: return r.ReadBoolean();
            case CborReaderState.ByteString: return r.ReadByteString();
            case CborReaderState.Null: r.ReadNull(); return null;
            case CborReaderState.StartArray:
                var list = new List<object?>();
                r.ReadStartArray();
                while (r.PeekState() != CborReaderState.EndArray)
                {
                    list.Add(Read(r));
                }
                r.ReadEndArray();
                return list;
            case CborReaderState.StartMap:
                var map = new Dictionary<string, object?>();
                r.ReadStartMap();
                while (r.PeekState() != CborReaderState.EndMap)
                {
                    map[r.ReadTextString()] = Read(r);
                }
                r.ReadEndMap();
                return map;
            default: throw new FormatException($"unexpected CBOR {r.PeekState()}");
        }
    }

    private static void Write(CborWriter w, object? v)
    {
        switch (v)
        {
            case null: w.WriteNull(); break;
            case string s: w.WriteTextString(s); break;
            case bool b: w.WriteBoolean(b); break;
            case int or long: w.WriteInt64(Convert.ToInt64(v)); break;
            case byte[] bytes: w.WriteByteString(bytes); break;
            case IDictionary<string, object?> map:
                w.WriteStartMap(map.Count);
                foreach (var (key, x) in map)
                {
                    w.WriteTextString(key);
                    Write(w, x);
                }
                w.WriteEndMap();
                break;
            case IEnumerable list:
                w.WriteStartArray(null);
                foreach (var x in list)
                {
                    Write(w, x);
                }
                w.WriteEndArray();
                break;
            default: throw new ArgumentException($"cannot encode {v.GetType().Name}");
        }
    }
}
