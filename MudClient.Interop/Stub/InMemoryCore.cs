// Null core for dev/test: an in-memory scripted session that emits a welcome, a room, a
// prompt, and a drip of lines, so the UI works with no real core running. It satisfies the
// same ICore contract, raises Wakeup whenever it queues an event, and needs no native library.
using System.Collections.Concurrent;
using MudClient.Model;

namespace MudClient.Interop.Stub;

public sealed class InMemoryCore : ICore, IDisposable
{
    /// <summary>
    /// Holds pending sink callbacks. Emit fills it from any thread, including the drip timers'
    /// threads, and Drain empties it in first-in, first-out order on whatever thread calls Drain.
    /// </summary>
    private readonly ConcurrentQueue<Action<ICoreSink>> _queue = new();
    /// <summary>
    /// A single tree shared by GetSettings and ImportSettings, so every settings name and every
    /// imported path sees the same sample items.
    /// </summary>
    private readonly SettingsTree _tree = SampleTree();
    /// <summary>
    /// Maps keyed by name. Each edit below builds a new record with `with` and stores it back under
    /// the same key, rather than changing lists in place.
    /// </summary>
    private readonly Dictionary<string, MapData> _maps = new();
    /// <summary>
    /// The current room id per map name. MergeMapRooms also moves this when it absorbs the room
    /// stored here.
    /// </summary>
    private readonly Dictionary<string, long> _currentRoom = new();
    private long _lineId;
    private ulong _session;
    /// <summary>
    /// One repeating timer per session id. Connect adds an entry, and Disconnect and Dispose stop
    /// the timers.
    /// </summary>
    private readonly Dictionary<ulong, Timer> _drips = new();

    public event Action? Wakeup;

    public void SetDataDir(string path) { }

    public ulong Connect(string host, ushort port, string settingsName, PromptMode promptMode = PromptMode.Ga)
    {
        // The pre-increment makes session ids start at 1 and rise with each Connect call.
        var s = ++_session;
        // Connecting is queued before Connected, and Drain replays the queue in that order.
        Emit(sink => sink.OnState(s, ConnectionState.Connecting));
        Emit(sink => sink.OnState(s, ConnectionState.Connected, $"{host}:{port}"));

        EmitLine(s, Span("== Welcome to the (stub) MUD ==", ColorRef.Palette(14), bold: true));
        EmitLine(s,
            Span("You are standing in a ", ColorRef.Palette(3)),
            Span("glowing clearing", ColorRef.Palette(10)),
            Span(".", ColorRef.Palette(3)));
        EmitLine(s,
            Span("Exits: ", ColorRef.Palette(7)),
            Span("north, east, down", ColorRef.Palette(15)));
        EmitPrompt(s,
            Span("HP:", ColorRef.Palette(1)),
            Span("100", ColorRef.Palette(9)),
            Span(" >", ColorRef.Palette(2)));

        // Each session has its own timer, which its Disconnect disposes. The counter shown is read
        // without incrementing, so it gives the id of the last line emitted.
        _drips[s] = new Timer(_ =>
            EmitLine(s, Span($"A wandering monster shuffles past. (#{Interlocked.Read(ref _lineId)})", ColorRef.Palette(5))),
            null, 1000, 1000);
        // The timer's first tick is one second after Connect, and it then ticks every second until
        // Disconnect.
        return s;
    }

    public void Disconnect(ulong session)
    {
        // Closed is still queued when the session had no timer, such as an unknown or already
        // closed session.
        if (_drips.Remove(session, out var drip))
            drip.Dispose();
        Emit(sink => sink.OnState(session, ConnectionState.Closed));
    }

    public void Send(ulong session, string line)
    {
        // The typed line is queued first as a Command-kind line, then as a plain output line with
        // the "» " marker. Both take new ids from the shared counter.
        EmitCommand(session, line);
        EmitLine(session, Span("» " + line, ColorRef.Palette(8)));
    }

    public void SetTriggerDebug(ulong session, bool on) { }

    public void SetTriggersEnabled(ulong session, bool on) { }

    public bool MenuClick(ulong session, string itemId, string selWord, string selLine) => false;

    // Per-connection session variables would live in the running connection; the stub has none.
    public IReadOnlyDictionary<string, string>? GetSessionVariables(ulong session) => null;

    /// <summary>
    /// The template comes back unchanged, so nothing in it is expanded.
    /// </summary>
    public string? ExpandTemplate(ulong session, string template) => template;

    public SettingsTree? GetSessionItems(ulong session) => null;

    public ImportResult? ImportSettings(string path) =>
        new(Path.GetFileNameWithoutExtension(path), _tree);

    public SettingsTree? GetSettings(string name) => _tree;

    public void AttachSettings(ulong session, string name) { }

    public void UpdateSetting(string name, SettingsItem item) =>
        Emit(sink => sink.OnSettingsItem(name, item));

    public void LoadSettings(string name, byte[] cbor) { }

    public byte[]? ExportSettings(string name) => null;

    public SettingsTree? DecodeSettings(byte[] cbor) => Cbor.TryDecodeTree(cbor);

    public byte[] EncodeSettings(SettingsTree tree) => Cbor.EncodeTree(tree);

    /// <summary>
    /// The own tree is returned as is, and the base tree is ignored.
    /// </summary>
    public SettingsTree? MergeSettings(SettingsTree baseTree, SettingsTree ownTree) => ownTree;

    /// <summary>
    /// For each item, builds two strings. The left part holds the kind tag, the class path joined
    /// by "|" and the fields that identify the item. The full part adds the item's printed form
    /// with Id blanked, plus the enabled flag. Two items that differ only in Id therefore get equal
    /// keys. The result is indexed by Id, so a duplicate Id keeps only the last item.
    /// </summary>
    public IReadOnlyDictionary<string, SettingsKey> SettingsKeys(SettingsTree tree)
    {
        var map = new Dictionary<string, SettingsKey>();
        foreach (var item in tree.Items)
        {
            var ctx = string.Join("|", item.ClassPath);
            // Tags: c class, a alias, v variable, sc script, t trigger, macro or key for keys,
            // s/g/b for status, gauge or plain buttons, m menu items. Any other type falls back to
            // "Unknown" plus its Id.
            var left = item switch
            {
                ClassItem it => $"c|{ctx}|{it.Name}",
                AliasItem it => it.Regex ? $"a|{ctx}|{it.Name}|regex" : $"a|{ctx}|{it.Name}",
                VariableItem it => $"v|{ctx}|{it.Name}",
                ScriptItem it => $"sc|{ctx}|{it.Name}",
                TriggerItem it =>
                    $"t|{ctx}|{it.Pattern}{(it.Regex ? "|regex" : "")}{(it.Input ? "|input" : "")}{(it.Joined ? "|joined" : "")}{(it.Name is { } n ? "|name:" + n : "")}",
                KeyItem it => it.IsMacro ? $"macro|{ctx}|{it.Key}" : $"key|{ctx}|{it.Key}",
                ButtonItem it => $"{(it.IsStatus ? "s" : it.IsGauge ? "g" : "b")}|{ctx}|{it.Slot}",
                MenuItemSetting it => $"m|{ctx}|{it.Caption}",
                _ => $"Unknown|{ctx}|{item.Id}",
            };
            // Blanking Id before printing the record keeps the Id out of the full string.
            var withoutId = item with { Id = "" };
            map[item.Id] = new SettingsKey(left, $"{left}|{withoutId}|en:{item.Enabled}");
        }
        return map;
    }

    public int PhoneTransferStart(string character, byte[] settings, byte[] map) => 0;

    public int PhoneTransferStartBundle(string label, byte[] bundle) => 0;

    public string? PhoneTransferUrl(string host) => null;

    public void PhoneTransferStop() { }

    public IReadOnlyList<CharacterSession> ListCharacters() => SampleCharacters();

    public IReadOnlyList<ClassState>? ReadClassStates(byte[] mudBytes) => null;

    public bool ImportMapFile(string path, string name) => false;

    public void LoadMap(string name, MapData map) => _maps[name] = map;

    public void LoadMapCbor(string name, byte[] cbor) { }

    public byte[]? ExportMap(string name) => null;

    public MapData? DecodeMap(byte[] cbor) => null;

    public MapData? GetMap(string name) => _maps.GetValueOrDefault(name);

    public MapData? GetZone(string name, long zoneId)
    {
        if (!_maps.TryGetValue(name, out var map))
            return null;
        // Keeps the zone itself and its rooms. It also keeps every exit that leaves a room in the
        // zone, including exits that point at rooms in other zones.
        return map with
        {
            Zones = map.Zones.Where(z => z.Id == zoneId).ToList(),
            Rooms = map.Rooms.Where(r => r.ZoneId == zoneId).ToList(),
            Exits = map.Exits.Where(e => map.Rooms.Any(r => r.Id == e.FromId && r.ZoneId == zoneId)).ToList(),
        };
    }

    public IReadOnlyList<MapZone> ListZones(string name) =>
        _maps.TryGetValue(name, out var map) ? map.Zones : Array.Empty<MapZone>();

    public void AttachMap(ulong session, string name) { }

    public long? GetCurrentRoom(string name) =>
        _currentRoom.TryGetValue(name, out var id) ? id : null;

    public void SetCurrentRoom(string name, long roomId) => _currentRoom[name] = roomId;

    public bool SetRoomName(string map, long roomId, string shortName)
    {
        if (!_maps.TryGetValue(map, out var m))
            return false;
        var room = m.Rooms.FirstOrDefault(r => r.Id == roomId);
        if (room is null)
            return false;
        var trimmed = shortName.Trim();
        // A name that is empty or only whitespace clears the short name to null. Other names are
        // stored trimmed.
        var updated = room with { ShortName = trimmed.Length == 0 ? null : trimmed };
        _maps[map] = m with { Rooms = m.Rooms.Select(r => r.Id == roomId ? updated : r).ToList() };
        return true;
    }

    public bool SetRoomColor(string map, long roomId, MapColor? color)
    {
        if (!_maps.TryGetValue(map, out var m))
            return false;
        var room = m.Rooms.FirstOrDefault(r => r.Id == roomId);
        if (room is null)
            return false;
        var updated = room with { Color = color };
        _maps[map] = m with { Rooms = m.Rooms.Select(r => r.Id == roomId ? updated : r).ToList() };
        return true;
    }

    public bool SetMapConfig(string map, MapConfig config)
    {
        // Blank or whitespace patterns become null, and other patterns are trimmed.
        static string? Pattern(string? p) => string.IsNullOrWhiteSpace(p) ? null : p.Trim();
        // Trims each entry and drops the ones left empty, so ["  a ", " "] becomes ["a"].
        static IReadOnlyList<string> CleanList(IReadOnlyList<string> ps) =>
            ps.Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();

        if (!_maps.TryGetValue(map, out var m))
            return false;
        _maps[map] = m with
        {
            RoomNamePattern = Pattern(config.RoomNamePattern),
            ExitsPattern = Pattern(config.ExitsPattern),
            PromptPattern = Pattern(config.PromptPattern),
            UseDescription = config.UseDescription,
            RequireExits = config.RequireExits,
            MatchExits = config.MatchExits,
            FailurePatterns = CleanList(config.FailurePatterns),
            IgnorePatterns = CleanList(config.IgnorePatterns),
        };
        return true;
    }

    public bool SetMapLegend(string map, IReadOnlyList<MapLegendEntry> legend)
    {
        if (!_maps.TryGetValue(map, out var m))
            return false;
        _maps[map] = m with { Legend = legend };
        return true;
    }

    public bool SetMapConfirm(ulong session, bool on) => true;

    public void SetMapping(ulong session, bool on) { }

    public bool MapUndo(ulong session) => false;

    public bool DeleteMapRoom(string map, long roomId)
    {
        if (!_maps.TryGetValue(map, out var m))
            return false;
        // Removing a room also drops every exit into or out of it, so no exit is left pointing at
        // a missing id.
        if (!m.Rooms.Any(r => r.Id == roomId))
            return false;
        _maps[map] = m with
        {
            Rooms = m.Rooms.Where(r => r.Id != roomId).ToList(),
            Exits = m.Exits.Where(e => e.FromId != roomId && e.ToId != roomId).ToList(),
        };
        return true;
    }

    public bool SetMapAlwaysCreate(ulong session, bool on) => true;

    public long AddMapZone(string map, string name)
    {
        if (!_maps.TryGetValue(map, out var m))
            return 0;
        // The new id is one above the highest existing id, not the count. For zones 1 and 3 the
        // next id is 4. With no zones the id is 1.
        var id = m.Zones.Count == 0 ? 1 : m.Zones.Max(z => z.Id) + 1;
        // Grid spacing is copied from the first zone when it is nonzero. Otherwise it is 200.
        var xInc = m.Zones.Count > 0 && m.Zones[0].GridXInc != 0 ? m.Zones[0].GridXInc : 200;
        var yInc = m.Zones.Count > 0 && m.Zones[0].GridYInc != 0 ? m.Zones[0].GridYInc : 200;
        _maps[map] = m with
        {
            Zones = m.Zones.Append(new MapZone(id, name, null, 0, 0, 0, 0, 0, 0, xInc, yInc))
                .ToList(),
        };
        return id;
    }

    public bool RenameMapZone(string map, long zoneId, string name)
    {
        if (!_maps.TryGetValue(map, out var m))
            return false;
        if (!m.Zones.Any(z => z.Id == zoneId))
            return false;
        _maps[map] = m with
        {
            Zones = m.Zones.Select(z => z.Id == zoneId ? z with { Name = name } : z).ToList(),
        };
        return true;
    }

    public bool DeleteMapZone(string map, long zoneId)
    {
        if (!_maps.TryGetValue(map, out var m))
            return false;
        if (!m.Zones.Any(z => z.Id == zoneId))
            return false;
        // A zone that still holds rooms is not deleted. Its rooms must be moved first, for example
        // with SetRoomsZone.
        if (m.Rooms.Any(r => r.ZoneId == zoneId))
            return false;
        _maps[map] = m with { Zones = m.Zones.Where(z => z.Id != zoneId).ToList() };
        return true;
    }

    public int SetRoomsZone(
        string map, long zoneId, IReadOnlyList<long> roomIds, int dx, int dy, bool autoOffset)
    {
        if (!_maps.TryGetValue(map, out var m))
            return 0;
        if (!m.Zones.Any(z => z.Id == zoneId))
            return 0;
        // The HashSet collapses duplicate ids, so the count returned is the number of distinct
        // existing rooms moved. Ids that match no room are ignored.
        var wanted = new HashSet<long>(roomIds);
        var hits = m.Rooms.Count(r => wanted.Contains(r.Id));
        if (hits == 0)
            return 0;
        _maps[map] = m with
        {
            Rooms = m.Rooms
                .Select(r => wanted.Contains(r.Id)
                    ? r with { ZoneId = zoneId, X = r.X + dx, Y = r.Y + dy }
                    : r)
                .ToList(),
        };
        return hits;
    }

    public bool MoveMapRoom(string map, long id, int x, int y, int z)
    {
        if (!_maps.TryGetValue(map, out var m))
            return false;
        if (!m.Rooms.Any(r => r.Id == id))
            return false;
        _maps[map] = m with
        {
            Rooms = m.Rooms.Select(r => r.Id == id ? r with { X = x, Y = y, Z = z } : r).ToList(),
        };
        return true;
    }

    public bool MergeMapRooms(string map, long keepId, long absorbId)
    {
        // Merging a room into itself is refused before any lookup.
        if (keepId == absorbId)
            return false;
        if (!_maps.TryGetValue(map, out var m))
            return false;
        if (!m.Rooms.Any(r => r.Id == keepId) || !m.Rooms.Any(r => r.Id == absorbId))
            return false;
        // Directions keep already uses for real exits. Its exits to absorb are left out because
        // they become self-loops below and are dropped, so absorb's exit in that direction can
        // take their place.
        var keepDirs = m.Exits.Where(e => e.FromId == keepId && e.ToId != absorbId
                && e.Dir != Direction.Special)
            .Select(e => e.Dir).ToHashSet();
        var exits = new List<MapExit>();
        foreach (var e in m.Exits)
        {
            var touches = e.FromId == absorbId || e.ToId == absorbId;
            if (!touches)
            {
                exits.Add(e);
                continue;
            }
            // Every exit that touches absorb is redirected to keep. For example, an exit from room
            // 7 into absorb now leads from 7 into keep.
            var retarget = e with
            {
                FromId = e.FromId == absorbId ? keepId : e.FromId,
                ToId = e.ToId == absorbId ? keepId : e.ToId,
            };
            // Exits that ran between keep and absorb now start and end at keep, so they are
            // dropped.
            if (retarget.FromId == keepId && retarget.ToId == keepId)
                continue;
            // When keep and absorb both have a north exit, keep's north exit stays and absorb's is
            // dropped. Absorb's east exit, if keep has none, becomes keep's east exit. Special
            // exits are always moved over.
            if (e.FromId == absorbId && retarget.Dir != Direction.Special && keepDirs.Contains(retarget.Dir))
                continue;
            exits.Add(retarget);
        }
        _maps[map] = m with
        {
            Rooms = m.Rooms.Where(r => r.Id != absorbId).ToList(),
            Exits = exits,
        };
        // A current room that pointed at the absorbed room now points at keep.
        if (_currentRoom.TryGetValue(map, out var cur) && cur == absorbId)
            _currentRoom[map] = keepId;
        return true;
    }

    public bool SetMapExitCommand(string map, long exitId, string command)
    {
        if (!_maps.TryGetValue(map, out var m))
            return false;
        if (!m.Exits.Any(e => e.Id == exitId))
            return false;
        var trimmed = command.Trim();
        _maps[map] = m with
        {
            Exits = m.Exits.Select(e => e.Id == exitId
                ? e with { Name = trimmed.Length == 0 ? null : trimmed }
                : e).ToList(),
        };
        return true;
    }

    public bool SetMapExitTarget(string map, long exitId, long toId, bool twoWay)
    {
        if (!_maps.TryGetValue(map, out var m))
            return false;
        var edge = m.Exits.FirstOrDefault(e => e.Id == exitId);
        // Refuses an unknown exit, a target equal to the exit's own room and a target room that
        // does not exist.
        if (edge is null || edge.FromId == toId || !m.Rooms.Any(r => r.Id == toId))
            return false;
        var exits = m.Exits.Select(e => e.Id == exitId ? e with
            {
                ToId = toId,
            } : e).ToList();
        // Only when the direction has an opposite: first removes the target room's existing exits
        // in that opposite direction. Then it adds a normal exit back to the source. For example,
        // retargeting room 5's east exit to room 9 replaces room 9's west exits with one west exit
        // to 5.
        if (twoWay && Opposite(edge.Dir) is { } back)
        {
            exits.RemoveAll(e => e.FromId == toId && e.Dir == back);
            // The new id is one above the highest id left after the removal, or 1 when no exits
            // remain.
            exits.Add(new MapExit(
                exits.Count == 0 ? 1 : exits.Max(e => e.Id) + 1,
                toId,
                edge.FromId,
                back,
                ExitKind.Normal,
                null, null, null, 0, null, null, false));
        }
        _maps[map] = m with { Exits = exits };
        return true;
    }

    public int DeleteMapExit(string map, long exitId, bool bothWays)
    {
        if (!_maps.TryGetValue(map, out var m))
            return 0;
        var exit = m.Exits.FirstOrDefault(e => e.Id == exitId);
        if (exit is null)
            return 0;
        MapExit? partner = null;
        // The partner must run back the other way in the opposite direction. A target id of zero
        // skips the search.
        if (bothWays && exit.ToId != 0 && Opposite(exit.Dir) is { } back)
        {
            partner = m.Exits.FirstOrDefault(e => e.Id != exitId && e.FromId == exit.ToId
                && e.ToId == exit.FromId && e.Dir == back);
        }
        _maps[map] = m with
        {
            Exits = m.Exits.Where(e => e.Id != exitId && (partner is null || e.Id != partner.Id)).ToList(),
        };
        // The return value is the number of exits removed: 1, or 2 when a partner was found.
        return partner is null ? 1 : 2;
    }

    private static Direction? Opposite(Direction d) => MapGeometry.Opposite(d);

    public bool SetRoomScript(string map, long roomId, string all, string walk)
    {
        if (!_maps.TryGetValue(map, out var m))
            return false;
        var room = m.Rooms.FirstOrDefault(r => r.Id == roomId);
        if (room is null)
            return false;
        // Rebuilds the script with the All and Walk slots first, then every other non-empty entry
        // in its old order. Entries are split by U+001D, and the label and text of an entry are
        // split by U+001E. An empty argument leaves its slot out, so it clears that slot.
        var entries = new List<string>();
        if (all.Length > 0)
            entries.Add("All\u001E" + all);
        if (walk.Length > 0)
            entries.Add("Walk\u001E" + walk);
        entries.AddRange(room.Script.Split('\u001D')
            .Where(e => e.Length > 0 && !IsSlotEntry(e)));
        var updated = room with { Script = string.Join('\u001D', entries) };
        _maps[map] = m with { Rooms = m.Rooms.Select(r => r.Id == roomId ? updated : r).ToList() };
        return true;
    }

    internal static bool IsSlotEntry(string entry)
    {
        // The label is the text before the first U+001E, or the whole entry when there is none. It
        // is compared without regard to case.
        var sep = entry.IndexOf('\u001E');
        var label = sep >= 0 ? entry[..sep] : entry;
        return label.Equals("All", StringComparison.OrdinalIgnoreCase)
            || label.Equals("Walk", StringComparison.OrdinalIgnoreCase);
    }

    private static string ExitCommand(MapExit e)
    {
        // This is also the test FindPath uses to decide whether an exit can be walked. An exit
        // whose command comes out empty is skipped.
        return string.IsNullOrEmpty(e.Name) ? MapGeometry.Abbrev(e.Dir) : e.Name!;
    }

    private static IEnumerable<string> ExitSendCommands(MapExit e)
    {
        // A special exit may carry several commands separated by ";". For example, "open door;
        // north" sends "open door" and then "north", with blank parts dropped. Other exits always
        // send their direction's abbreviation, even when they are named.
        if (e.Dir == Direction.Special)
            return ExitCommand(e).Split(';').Select(p => p.Trim()).Where(p => p.Length > 0);
        return [MapGeometry.Abbrev(e.Dir)];
    }

    /// <summary>
    /// Finds the shortest path with Dijkstra's algorithm. The start room must exist, but it may be
    /// disabled. The target must exist and be enabled. Rooms passed through must be enabled. No
    /// route gives null.
    /// </summary>
    public MapPath? FindPath(string name, long from, long to)
    {
        if (!_maps.TryGetValue(name, out var map))
            return null;
        var rooms = map.Rooms.ToDictionary(r => r.Id);
        if (!rooms.ContainsKey(from))
            return null;
        if (!rooms.TryGetValue(to, out var target) || !target.Enabled)
            return null;
        if (from == to)
            return new MapPath(new List<long> { from }, new List<string>());

        var dist = new Dictionary<long, long> { [from] = 0 };
        var prev = new Dictionary<long, (long From, MapExit Edge)>();
        var queue = new PriorityQueue<long, long>();
        queue.Enqueue(from, 0);
        while (queue.TryDequeue(out var cur, out var d))
        {
            if (cur == to)
                break;
            // Stale queue entries are skipped: entries left behind when a shorter distance to the
            // same room was queued later.
            if (d > dist.GetValueOrDefault(cur, long.MaxValue))
                continue;
            // Self-loop exits are ignored.
            foreach (var e in map.Exits.Where(e => e.FromId == cur && e.ToId != cur))
            {
                if (!rooms.TryGetValue(e.ToId, out var dst) || !dst.Enabled
                    || string.IsNullOrEmpty(ExitCommand(e)))
                    continue;
                // Each step costs at least 1, so exits with a distance of zero or less still count
                // 1.
                var nd = d + Math.Max(e.Distance, 1);
                if (nd >= dist.GetValueOrDefault(e.ToId, long.MaxValue))
                    continue;
                dist[e.ToId] = nd;
                prev[e.ToId] = (cur, e);
                queue.Enqueue(e.ToId, nd);
            }
        }
        if (!prev.ContainsKey(to))
            return null;

        var roomIds = new List<long> { to };
        var cmds = new List<string>();
        // Walks back from the target through prev, inserting at the front. For a route 1→2→3 this
        // yields rooms [1,2,3] and the commands of the 1→2 exit followed by those of the 2→3 exit.
        for (var cur = to; cur != from;)
        {
            var p = prev[cur];
            cmds.InsertRange(0, ExitSendCommands(p.Edge));
            roomIds.Insert(0, p.From);
            cur = p.From;
        }
        return new MapPath(roomIds, cmds);
    }

    public void Drain(ICoreSink sink)
    {
        // Callbacks run on the caller's thread, with the given sink. Items queued while this loop
        // runs are also drained in the same call.
        while (_queue.TryDequeue(out var apply))
            apply(sink);
    }

    public void Dispose()
    {
        foreach (var drip in _drips.Values)
            drip.Dispose();
    }

    private void Emit(Action<ICoreSink> apply)
    {
        _queue.Enqueue(apply);
        // The callback is queued before Wakeup is raised, so a Drain started by the handler
        // already sees it.
        Wakeup?.Invoke();
    }

    private static StyledSpan Span(string text, ColorRef? fg = null, bool bold = false) =>
        new(text, fg, null, bold ? SpanAttrs.Bold : SpanAttrs.None);

    private void EmitLine(ulong session, params StyledSpan[] spans) =>
        EmitOutput(session, spans, prompt: false);

    private void EmitPrompt(ulong session, params StyledSpan[] spans) =>
        EmitOutput(session, spans, prompt: true);

    private void EmitOutput(ulong session, StyledSpan[] spans, bool prompt)
    {
        // The increment is atomic because the drip timers call this from their own threads while
        // other calls run at the same time. Ids rise by one per line across all sessions.
        var line = new OutputLine
        {
            Id = Interlocked.Increment(ref _lineId),
            Spans = spans,
            Text = string.Concat(spans.Select(s => s.Text)),
            IsPrompt = prompt,
        };
        // Each line is sent as its own batch of one line.
        Emit(sink => sink.OnLines(session, new[] { line }));
    }

    private void EmitCommand(ulong session, string text)
    {
        var line = new OutputLine
        {
            Id = Interlocked.Increment(ref _lineId),
            Spans = new[] { Span(text, ColorRef.Palette(11)) },
            Text = text,
            Kind = LineKind.Command,
        };
        Emit(sink => sink.OnLines(session, new[] { line }));
    }

    // A proper settings tree, enough rows to drive the editor's inspector form.
    private static SettingsTree SampleTree()
    {
        var tree = new SettingsTree();
        tree.Items =
        [
            new ClassItem { Id = "c1", Name = "Personal", Enabled = true },
            new AliasItem { Id = "a1", Name = "dofish", Script = "bait rod;cast rod", ClassPath = ["Personal"] },
            new ClassItem { Id = "c2", Name = "fishing", Enabled = true },
            new TriggerItem { Id = "t1", Pattern = "You have recovered balance", Script = "#beep", ClassPath = ["fishing"] },
            new VariableItem { Id = "v1", Name = "hp", Value = "100", ClassPath = ["Personal"] },
            new ClassItem { Id = "c3", Name = "Automapper", Enabled = false },
        ];
        return tree;
    }

    private static IReadOnlyList<CharacterSession> SampleCharacters() =>
    [
        new CharacterSession
        {
            // Only the first sample character names a settings file.
            Id = "1",
            Title = "Aria",
            CharName = "Aria",
            Host = "new.akanbar.com",
            Port = 8553,
            SettingsFile = "Aria.mud",
        },
        new CharacterSession { Id = "2", Title = "Test", CharName = "Test", Host = "127.0.0.1", Port = 4040 },
    ];
}
