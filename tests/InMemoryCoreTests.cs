/*
 * Drives InMemoryCore through its ICore surface and pins down its observable rules: how session
 * events reach a sink on Drain, what settings keys contain, and how zone, room, exit, config,
 * legend, path and merge edits change a sample map. The map tests load Samples.Map under the name
 * "world" and depend on the room, zone and exit ids it holds.
 */
using MudClient.Interop.Stub;
using MudClient.Model;

namespace MudClient.Tests;

public class InMemoryCoreTests
{
    private static InMemoryCore WithMap()
    {
        var core = new InMemoryCore();
        core.LoadMap("world", Samples.Map());
        return core;
    }

    [Fact]
    public void SessionOutputSendAndDisconnectReachTheSink()
    {
        using var core = new InMemoryCore();
        var wakes = 0;
        // Wakeup may be raised on another thread, so the count is taken atomically.
        core.Wakeup += () => Interlocked.Increment(ref wakes);
        var sink = new RecordingSink();
        var s = core.Connect("mud.example", 4000, "aria");
        core.Send(s, "look");
        core.Disconnect(s);
        core.Drain(sink);

        // Every event the sink receives is expected to have raised exactly one Wakeup.
        Assert.Equal(sink.Events.Count, wakes);
        Assert.Equal(["state 1 Connecting ", "state 1 Connected mud.example:4000"], sink.Events.Take(2));
        Assert.True(sink.Lines[3].IsPrompt);
        Assert.Equal(LineKind.Command, sink.Lines.Single(l => l.Text == "look").Kind);
        Assert.Contains("line 1 Output » look", sink.Events);
        Assert.Equal("state 1 Closed ", sink.Events[^1]);
        // Line ids must reach the sink in ascending order.
        Assert.Equal(sink.Lines.Select(l => l.Id).Order(), sink.Lines.Select(l => l.Id));
        // Session ids count up from 1, so the second Connect on this core answers 2.
        Assert.Equal(2UL, core.Connect("h", 1, "b"));
    }

    [Fact]
    public void DisconnectStopsOnlyItsOwnSessionsDrip()
    {
        using var core = new InMemoryCore();
        var first = core.Connect("h", 1, "a");
        var second = core.Connect("h", 1, "b");
        core.Disconnect(first);
        var sink = new RecordingSink();
        bool Drip(ulong s) => sink.Events.Any(e => e.StartsWith($"line {s} ") && e.Contains("monster"));
        // The second session's output arrives over time, so the test polls for up to 50 rounds of
        // 100 ms before deciding that the first, disconnected session produced none.
        for (var i = 0; i < 50 && !Drip(second); i++)
        {
            Thread.Sleep(100);
            core.Drain(sink);
        }
        Assert.True(Drip(second));
        Assert.False(Drip(first));
    }

    [Fact]
    public void SettingsKeysNameTheSlotAndCoverContentButNotId()
    {
        using var core = new InMemoryCore();
        var tree = Samples.Tree();
        // Keys are expected per item id: Left names the item's slot and Full adds its content.
        var keys = core.SettingsKeys(tree);
        Assert.Equal("c||fishing", keys["c1"].Left);
        Assert.Equal("a|fishing|dofish|regex", keys["a1"].Left);
        Assert.Equal("t||^You|regex|input|joined|name:you", keys["t1"].Left);
        Assert.Equal(("macro||F1", "g||3", "m|a|b|Look"), (keys["k1"].Left, keys["b1"].Left, keys["m1"].Left));
        // Two copies of one variable under different ids must share Full, so the id is not part of
        // it, while changing only Enabled must change Full.
        var moved = core.SettingsKeys(new SettingsTree { Items = [tree.Items[2] with { Id = "zz" }, tree.Items[2] with { Id = "on", Enabled = true }] });
        Assert.Equal(keys["v1"].Full, moved["zz"].Full);
        Assert.EndsWith("|en:False", keys["v1"].Full);
        Assert.NotEqual(moved["zz"].Full, moved["on"].Full);
    }

    [Fact]
    public void ZonesAreAddedRenamedListedAndDeletedWhenEmpty()
    {
        using var core = WithMap();
        // An unknown map answers 0 instead of a new zone id; the sample map already holds zones 1
        // and 2, so the new zone gets 3.
        Assert.Equal(0, core.AddMapZone("nowhere", "x"));
        Assert.Equal(3, core.AddMapZone("world", "Cave"));
        Assert.True(core.RenameMapZone("world", 3, "Deep cave"));
        Assert.False(core.RenameMapZone("world", 9, "x"));
        // Zone 1 still holds rooms and may not be deleted; zone 2 can be.
        Assert.False(core.DeleteMapZone("world", 1));
        Assert.True(core.DeleteMapZone("world", 2));
        Assert.Equal([(1L, "Town"), (3L, "Deep cave")], core.ListZones("world").Select(z => (z.Id, z.Name)));
        Assert.Equal(200, core.ListZones("world")[1].GridXInc);

        // The duplicate 3 and the unknown 99 are skipped, so only rooms 2 and 3 move and the count
        // is 2; moving them shifts them by dx 10 and dy -10.
        Assert.Equal(2, core.SetRoomsZone("world", 3, [2, 3, 3, 99], 10, -10, autoOffset: false));
        var zone = core.GetZone("world", 3)!;
        Assert.Equal([(2L, 410, -10), (3L, 610, -10)], zone.Rooms.Select(r => (r.Id, r.X, r.Y)));
        Assert.Equal([2L, 3, 4, 6], zone.Exits.Select(e => e.Id));
        // A zone id that does not exist moves nothing.
        Assert.Equal(0, core.SetRoomsZone("world", 7, [1], 0, 0, false));
    }

    [Fact]
    public void FindPathWalksTheCheapestEnabledRoute()
    {
        using var core = WithMap();
        // No room is current until one is set.
        Assert.Null(core.GetCurrentRoom("world"));
        core.SetCurrentRoom("world", 2);
        Assert.Equal(2, core.GetCurrentRoom("world"));

        var path = core.FindPath("world", 1, 3)!;
        Assert.Equal([1L, 2, 3], path.Rooms);
        Assert.Equal(["e", "e"], path.Commands);
        Assert.Equal(["open hatch", "d"], core.FindPath("world", 1, 4)!.Commands);
        // A path from a room to itself holds just that room and no commands.
        Assert.Equal([1L], core.FindPath("world", 1, 1)!.Rooms);
        Assert.Empty(core.FindPath("world", 1, 1)!.Commands);
        // Unreachable targets and unknown maps give null rather than an empty path.
        Assert.Null(core.FindPath("world", 3, 5));
        Assert.Null(core.FindPath("world", 4, 1));
        Assert.Null(core.FindPath("nowhere", 1, 2));
    }

    [Fact]
    public void RoomEditsChangeOnlyTheirRoom()
    {
        using var core = WithMap();
        // Names are trimmed, and a name that is only spaces clears ShortName to null.
        Assert.True(core.SetRoomName("world", 1, "  Plaza "));
        Assert.True(core.SetRoomName("world", 2, " "));
        Assert.True(core.SetRoomColor("world", 3, new MapColor(1, 2, 3)));
        Assert.True(core.MoveMapRoom("world", 3, 5, 6, 7));
        Assert.True(core.SetRoomScript("world", 4, "say hi", ""));
        Assert.False(core.SetRoomName("world", 42, "x"));
        Assert.False(core.SetRoomColor("nowhere", 1, null));

        var rooms = core.GetMap("world")!.Rooms;
        Assert.Equal(["Plaza", null, "Gate"], rooms.Take(3).Select(r => r.ShortName));
        Assert.Equal((new MapColor(1, 2, 3), 5, 6, 7), (rooms[2].Color, rooms[2].X, rooms[2].Y, rooms[2].Z));
        Assert.Equal("All\u001Esay hi\u001DOther\u001Ekeep", rooms[3].Script);
        Assert.Equal(("say hi", ""), RoomScript.Decode(rooms[3].Script));

        // Deleting a room also removes the exits that touch it, and deleting it a second time
        // fails.
        Assert.True(core.DeleteMapRoom("world", 2));
        Assert.False(core.DeleteMapRoom("world", 2));
        Assert.Equal([5L, 6], core.GetMap("world")!.Exits.Select(e => e.Id));
    }

    [Fact]
    public void ConfigAndLegendReplaceTheMapsOwn()
    {
        using var core = WithMap();
        // Patterns are trimmed, a blank one becomes null, and blank entries are dropped from
        // lists; MovePrefixes is expected to come back as "go " even though this config sets none.
        Assert.True(core.SetMapConfig("world", new MapConfig { PromptPattern = " ", FailurePatterns = [" no ", ""] }));
        Assert.True(core.SetMapLegend("world", [new MapLegendEntry(null, "inn")]));
        var map = core.GetMap("world")!;
        Assert.Null(map.PromptPattern);
        Assert.Equal(["no"], map.FailurePatterns);
        Assert.Equal(["go "], map.MovePrefixes);
        Assert.Equal("inn", map.Legend.Single().Label);
        Assert.False(core.SetMapLegend("nowhere", []));
    }

    [Fact]
    public void ExitEditsRetargetRenameAndDeleteBothWays()
    {
        using var core = WithMap();
        // The command is trimmed and stored as the exit's Name.
        Assert.True(core.SetMapExitCommand("world", 1, "  push gate "));
        // A two-way retarget also adds a return exit, which receives the next free id, 7.
        Assert.True(core.SetMapExitTarget("world", 3, 4, twoWay: true));
        Assert.False(core.SetMapExitTarget("world", 3, 2, false));
        Assert.False(core.SetMapExitTarget("world", 3, 77, false));
        var exits = core.GetMap("world")!.Exits;
        Assert.Equal("push gate", exits[0].Name);
        Assert.Equal(4, exits.Single(e => e.Id == 3).ToId);
        Assert.Equal((4L, 2L, Direction.W, 7L), exits.Select(e => (e.FromId, e.ToId, e.Dir, e.Id)).Last());

        // Deleting both ways removes the exit and its reverse; a repeat on an already removed exit
        // removes nothing.
        Assert.Equal(2, core.DeleteMapExit("world", 1, bothWays: true));
        Assert.Equal(1, core.DeleteMapExit("world", 3, bothWays: false));
        Assert.Equal(0, core.DeleteMapExit("world", 3, true));
        Assert.Equal([4L, 5, 6, 7], core.GetMap("world")!.Exits.Select(e => e.Id));
    }

    [Fact]
    public void MergeMovesExitsAndCurrentRoomToTheKeptRoom()
    {
        using var core = new InMemoryCore();
        // Exit 7 duplicates room 3's north exit on room 1, so the merge has a clash to resolve.
        core.LoadMap("world", Samples.Map() with { Exits = [.. Samples.Map().Exits, Samples.Exit(7, 1, 4, Direction.N)] });
        core.SetCurrentRoom("world", 3);
        // A room cannot be merged into itself.
        Assert.False(core.MergeMapRooms("world", 1, 1));
        Assert.True(core.MergeMapRooms("world", 1, 3));
        var map = core.GetMap("world")!;
        Assert.DoesNotContain(map.Rooms, r => r.Id == 3);
        // 3's north exit clashes with 1's own and goes; the rest now leave from or lead to 1.
        Assert.Equal([(1L, 1L, 2L), (2, 2, 1), (3, 2, 1), (4, 1, 2), (5, 1, 4), (7, 1, 4)],
            map.Exits.Select(e => (e.Id, e.FromId, e.ToId)));
        Assert.Equal(1, core.GetCurrentRoom("world"));
    }
}
