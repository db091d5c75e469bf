/*
 * Drives RustCore the way a UI would: each test calls the core, then drains its queued events into
 * a RecordingSink and checks them as text. xUnit builds a new instance per test, so every test
 * gets its own core, sink, wakeup counter and temporary data directory, all torn down in Dispose.
 * Several tests check the result against InMemoryCore, so the two ICore implementations must agree
 * on settings keys, merges and map edits. Connecting before loading or attaching is allowed, and
 * the order of those calls decides which session receives the events.
 */
using System.Text;
using MudClient.Interop;
using MudClient.Interop.Stub;
using MudClient.Model;

namespace MudClient.Tests;

/// <summary>RustCore as a UI drives it, over the stand-in core that the build puts beside the tests.</summary>
public sealed class RustCoreTests : IDisposable
{
    private readonly RustCore _core = new();
    private readonly RecordingSink _sink = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("mudcore-tests").FullName;
    /// <summary>
    /// Counted with Interlocked so that wakeups raised on any thread are all kept.
    /// </summary>
    private int _wakes;

    /// <summary>
    /// Wakeup only signals that events are waiting; they reach the sink only through Drain.
    /// </summary>
    public RustCoreTests() => _core.Wakeup += () => Interlocked.Increment(ref _wakes);

    /// <summary>
    /// The directory is removed recursively, along with any files the test or the core wrote under
    /// it.
    /// </summary>
    public void Dispose()
    {
        _core.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Clears the list first, so each call returns only what was queued since the last drain. It
    /// returns the sink's live list, so the next call empties what an earlier caller holds.
    /// </summary>
    private List<string> Drained()
    {
        _sink.Events.Clear();
        _core.Drain(_sink);
        return _sink.Events;
    }

    /// <summary>
    /// Latin-1 maps each char to one byte, so tests can place exact bytes such as NUL, 0xFF or a
    /// ZIP header in a file.
    /// </summary>
    private string File(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        System.IO.File.WriteAllText(path, text, Encoding.Latin1);
        return path;
    }

    [Fact]
    public void ConnectSendAndDisconnectComeBackThroughDrain()
    {
        _core.SetDataDir(_dir);
        // Once a data directory is set, an empty path is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _core.SetDataDir(""));
        var s = _core.Connect("localhost", 4000, "aria", PromptMode.Ga);
        _core.Send(s, "look ünder");
        _core.SetTriggersEnabled(s, false);
        _core.Disconnect(s);
        // Session ids start at 1. The sent command comes back as a Command line, and the Connected
        // reason carries host:port.
        Assert.Equal(["state 1 Connecting ", "state 1 Connected localhost:4000", "line 1 Command look ünder", "triggers 1 False", "state 1 Disconnected "], Drained());
        // Five events but four wakeups, so wakeups do not map one-to-one onto events.
        Assert.Equal(4, _wakes);
        // Non-ASCII text survives the trip through the core as a single span.
        Assert.Equal("look ünder", _sink.Lines.Single().Spans.Single().Text);
        Assert.Empty(Drained());
        // Ids are not reused after a disconnect, so the next session is 2.
        Assert.Equal(2UL, _core.Connect("localhost", 4000, "bob"));
    }

    [Fact]
    public void RemembersConnectedCharacters()
    {
        // LastPlayed is in Unix milliseconds and is checked to fall within a minute of the
        // connect.
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _core.Connect("mud.test", 23, "aria");
        var aria = Assert.Single(_core.ListCharacters());
        // The settings name defaults to the character name.
        Assert.Equal(("aria", "mud.test", 23, "aria"), (aria.CharName, aria.Host, aria.Port, aria.SettingsName));
        Assert.InRange(aria.LastPlayed!.Value, before, before + 60_000);
    }

    [Fact]
    public void SessionVariablesExpandAndItemsFollowTheAttachedSettings()
    {
        // Settings loaded before connecting are picked up by a session whose character name
        // matches.
        _core.LoadSettings("aria", Cbor.EncodeTree(Samples.Tree())!);
        var s = _core.Connect("localhost", 4000, "aria");
        Assert.Equal("100", _core.GetSessionVariables(s)!["hp"]);
        // @hp expands even though variable v1 is disabled, while the unknown @max stays literal.
        Assert.Equal("hp 100/@max", _core.ExpandTemplate(s, "hp @hp/@max"));
        Assert.Equal(8, _core.GetSessionItems(s)!.Items.Count);
        // Attaching a name that was never loaded gives null items but an empty, non-null variable
        // map; an unknown session gives null.
        _core.AttachSettings(s, "none");
        Assert.Null(_core.GetSessionItems(s));
        Assert.Empty(_core.GetSessionVariables(s)!);
        Assert.Null(_core.GetSessionVariables(99));
        Assert.False(_core.MenuClick(s, "m1", "w", "line"));
        Assert.False(_core.MapUndo(s));
    }

    [Fact]
    public void ImportProposesAZmudTextExportAndLoadsItUnderItsName()
    {
        // A zMud text export with a class block, an alias, a trigger and a variable after the
        // class is closed. The import is named after the file, and Applied is false.
        var path = File("fishing.txt", "#CLASS {fishing}\n#ALIAS dofish {bait rod;cast rod}\n#TRIGGER {^You catch {a|an} %w} {#beep}\n#CLASS 0\n#VAR hp {100}\n");
        var result = _core.ImportSettings(path);
        Assert.Equal(("fishing", null, false), (result.Name, result.Error, result.Applied));
        // Keys are kind|class|name; the variable has no class, and the "|" inside the trigger
        // pattern is kept verbatim.
        Assert.Equal(["c||fishing", "a|fishing|dofish", "t|fishing|^You catch {a|an} %w", "v||hp"],
            new InMemoryCore().SettingsKeys(result.Tree!).Values.Select(k => k.Left));
        Assert.Equal("bait rod;cast rod", ((AliasItem)result.Tree!.Items[1]).Script);
        // Although Applied is false, the import is already stored under "fishing".
        Assert.Equal(4, _core.GetSettings("fishing")!.Items.Count);
        // Plain text with no commands is reported as a failed import.
        Assert.Equal("import failed", _core.ImportSettings(File("notes.txt", "just some notes\n")).Error);
    }

    [Fact]
    public void ImportRefusesDatabasesPackagesAndBinaryFiles()
    {
        // Extensions are matched case-insensitively (.MUD), a PK\3\4 header is detected as ZIP,
        // and a NUL anywhere marks the file as binary.
        Assert.Contains("(.mud)", _core.ImportSettings(File("a.MUD", "x")).Error);
        Assert.Contains("map (.mdb)", _core.ImportSettings(File("a.mdb", "x")).Error);
        Assert.Contains("(.mpackage)", _core.ImportSettings(File("a.mpackage", "x")).Error);
        Assert.Contains("ZIP", _core.ImportSettings(File("a.txt", "PK\u0003\u0004rest")).Error);
        Assert.Contains("binary", _core.ImportSettings(File("b.txt", "#VAR a {1}\0")).Error);
        // UTF-16 text with a byte-order mark yields no name, and nothing is stored under "c".
        Assert.Null(_core.ImportSettings(File("c.txt", "\u00FF\u00FE#\0V\0")).Name);
        Assert.Null(_core.GetSettings("c"));
    }

    [Fact]
    public void SettingsLoadUpdateExportMergeAndKeys()
    {
        // Connecting first makes session 1 receive the class-toggle event; Skip(2) drops its two
        // connection-state events.
        var s = _core.Connect("localhost", 4000, "aria");
        _core.LoadSettings("aria", _core.EncodeSettings(Samples.Tree())!);
        _core.UpdateSetting("aria", new ClassItem { Id = "c1", Name = "fishing", Enabled = false });
        _core.UpdateSetting("aria", new AliasItem { Id = "a2", Name = "x" });
        // Disabling class c1 raises an event, while adding alias a2 raises none.
        Assert.Equal(["class 1 fishing False"], Drained().Skip(2));
        var tree = _core.DecodeSettings(_core.ExportSettings("aria")!)!;
        // An updated item keeps its place and a new one is appended.
        Assert.Equal(["c1", "a1", "v1", "s1", "t1", "k1", "b1", "m1", "a2"], tree.Items.Select(i => i.Id));
        Assert.False(tree.Items[0].Enabled);
        Assert.Null(_core.ExportSettings("nobody"));

        var own = new SettingsTree { Items = [new AliasItem { Id = "o1", Name = "dofish", Regex = true, ClassPath = ["fishing"] }, new VariableItem { Id = "o2", Name = "sp" }] };
        // Own alias o1 has the same name, class and regex flag as base a1, so it replaces a1. Base
        // items keep their order and own items follow.
        Assert.Equal(["c1", "v1", "s1", "t1", "k1", "b1", "m1", "o1", "o2"], _core.MergeSettings(Samples.Tree(), own)!.Items.Select(i => i.Id));
        Assert.Same(own, _core.MergeSettings(null, own));

        var keys = _core.SettingsKeys(Samples.Tree());
        // Both cores produce the same keys; Order() makes the comparison ignore enumeration order.
        Assert.Equal(new InMemoryCore().SettingsKeys(Samples.Tree()).Select(k => (k.Key, k.Value.Left)).Order(), keys.Select(k => (k.Key, k.Value.Left)).Order());
        // Both copies of v1 differ only in Id and Enabled. The Full key ignores the Id but changes
        // with Enabled.
        var moved = _core.SettingsKeys(new SettingsTree { Items = [Samples.Tree().Items[2] with { Id = "x" }, Samples.Tree().Items[2] with { Id = "y", Enabled = true }] });
        Assert.Equal(keys["v1"].Full, moved["x"].Full);
        Assert.NotEqual(moved["x"].Full, moved["y"].Full);
    }

    /// <summary>
    /// Pins the array so Cbor.Decode can read it through a pointer as a top-level map.
    /// </summary>
    private static unsafe Dictionary<string, object?> Decode(byte[] body)
    {
        fixed (byte* p = body)
        {
            return Cbor.Decode(p, body.Length, Cbor.Map)!;
        }
    }

    [Fact]
    public async Task PhoneTransferServesThePayloadUntilStopped()
    {
        // There is no URL before a transfer starts, and Start returns 0 on success.
        Assert.Null(_core.PhoneTransferUrl("127.0.0.1"));
        Assert.Equal(0, _core.PhoneTransferStart("aria", [1, 2], [3]));
        var url = _core.PhoneTransferUrl("127.0.0.1")!;
        Assert.StartsWith("http://127.0.0.1:", url);
        using var http = new HttpClient();
        var body = await http.GetByteArrayAsync(url);
        // A single transfer is served as a CBOR map holding the character name and the settings
        // and map bytes.
        var sent = Decode(body);
        Assert.Equal("aria", sent["character"]);
        Assert.Equal([1, 2], (byte[])sent["settings"]!);
        Assert.Equal([3], (byte[])sent["map"]!);
        // Starting a bundle replaces the payload at the same URL, and it is served as raw bytes.
        Assert.Equal(0, _core.PhoneTransferStartBundle("all", [9, 8, 7]));
        Assert.Equal([9, 8, 7], await http.GetByteArrayAsync(url));
        _core.PhoneTransferStop();
        Assert.Null(_core.PhoneTransferUrl("127.0.0.1"));
        // After Stop the URL is gone and the server no longer answers.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetByteArrayAsync(url));
    }

    [Fact]
    public void MapsLoadExportImportAndListZones()
    {
        _core.LoadMap("world", Samples.Map());
        var bytes = _core.ExportMap("world")!;
        System.IO.File.WriteAllBytes(Path.Combine(_dir, "w.map"), bytes);
        // The exported bytes, written to a file, import back under a new name; a text file is
        // refused and nothing is stored.
        Assert.True(_core.ImportMapFile(Path.Combine(_dir, "w.map"), "copy"));
        Assert.False(_core.ImportMapFile(File("w.txt", "not a map"), "bad"));
        Assert.Null(_core.GetMap("bad"));
        var copy = _core.GetMap("copy")!;
        Assert.Equal(Samples.Map().Rooms, copy.Rooms);
        Assert.Equal(Samples.Map().Config, _core.DecodeMap(bytes)!.Config);
        // Exported bytes also load directly, without going through a file.
        _core.LoadMapCbor("again", bytes);
        Assert.Equal(Samples.Map().Exits, _core.GetMap("again")!.Exits);
        Assert.Equal(["Town", "Forest"], _core.ListZones("world").Select(z => z.Name));
        Assert.Empty(_core.ListZones("nowhere"));
        var zone = _core.GetZone("world", 1)!;
        // All five sample rooms and all six exits belong to zone 1.
        Assert.Equal((1, 5, 6), (zone.Zones.Count, zone.Rooms.Count, zone.Exits.Count));
        Assert.Null(_core.GetZone("world", 9));
    }

    [Fact]
    public void CurrentRoomAndPathsFollowTheAttachedMap()
    {
        _core.LoadMap("world", Samples.Map());
        var s = _core.Connect("localhost", 4000, "aria");
        _core.AttachMap(s, "world");
        // Attaching does not set a current room; setting one sends a location event to the
        // attached session.
        Assert.Null(_core.GetCurrentRoom("world"));
        _core.SetCurrentRoom("world", 3);
        Assert.Equal(3, _core.GetCurrentRoom("world"));
        Assert.Equal("location 1 3", Drained()[^1]);
        Assert.Equal(["e", "e"], _core.FindPath("world", 1, 3)!.Commands);
        Assert.Equal([1L, 4], _core.FindPath("world", 1, 4)!.Rooms);
        // The special exit's name "open hatch; d" is split on ';' and trimmed into two commands.
        Assert.Equal(["open hatch", "d"], _core.FindPath("world", 1, 4)!.Commands);
        // Room 5 is disabled, and room 4 has no exits leading out, so neither path exists.
        Assert.Null(_core.FindPath("world", 3, 5));
        Assert.Null(_core.FindPath("world", 4, 1));
    }

    [Fact]
    public void MapEditsMatchInMemoryCoreAndTellAttachedSessions()
    {
        // Runs the same edit sequence on both cores, then compares the returned values and the
        // resulting maps.
        var mem = new InMemoryCore();
        var s = _core.Connect("localhost", 4000, "aria");
        // The session attaches by name before the map exists, and Drained() throws away its
        // connection events.
        _core.AttachMap(s, "world");
        Drained();
        var results = new List<(object, object)>();
        foreach (var core in new ICore[] { _core, mem })
        {
            core.LoadMap("world", Samples.Map() with { Exits = [.. Samples.Map().Exits, Samples.Exit(7, 1, 4, Direction.N)] });
            core.SetCurrentRoom("world", 3);
            results.Add((core.AddMapZone("world", "Cave"), core.RenameMapZone("world", 3, "Deep")));
            results.Add((core.DeleteMapZone("world", 1), core.DeleteMapZone("world", 2)));
            results.Add((core.SetRoomsZone("world", 3, [4, 9], 5, 5, true), core.SetRoomName("world", 1, " Plaza ")));
            results.Add((core.SetRoomColor("world", 2, new MapColor(9, 8, 7)), core.SetRoomColor("world", 1, null)));
            results.Add((core.SetMapConfig("world", new MapConfig { ExitsPattern = " ", IgnorePatterns = [" a ", " "], LookCommand = "l" }),
                core.SetMapLegend("world", [new MapLegendEntry(new MapColor(1, 1, 1), "x")])));
            results.Add((core.MoveMapRoom("world", 4, 1, 2, 3), core.SetRoomScript("world", 4, "", "walk on")));
            results.Add((core.SetMapExitCommand("world", 5, " "), core.SetMapExitTarget("world", 1, 3, true)));
            results.Add((core.MergeMapRooms("world", 1, 3), core.MergeMapRooms("world", 2, 2)));
            results.Add((core.DeleteMapExit("world", 2, true), core.DeleteMapRoom("world", 5)));
            results.Add((core.GetCurrentRoom("world")!, core.SetRoomName("world", 3, "gone")));
        }
        // The first ten pairs come from RustCore and the next ten from InMemoryCore.
        Assert.Equal(results.Take(10), results.Skip(10));
        var (got, want) = (_core.GetMap("world")!, mem.GetMap("world")!);
        Assert.Equal(want.Zones, got.Zones);
        Assert.Equal(want.Rooms, got.Rooms);
        Assert.Equal(want.Exits, got.Exits);
        Assert.Equal(want.Legend, got.Legend);
        Assert.Equal(want.Config, got.Config);
        // One map-edited event per edit that took, with the room it touched (0 for none).
        Assert.Equal("location 1 3;0;0;0;0;1;2;1;0;0;4;4;1;1;1;2;5", string.Join(";", Drained()).Replace("map 1 world ", ""));
        // Edits on an unknown map report false, or 0 for a new zone id.
        Assert.False(_core.SetRoomName("nowhere", 1, "x"));
        Assert.Equal(0, _core.AddMapZone("nowhere", "x"));
    }
}
