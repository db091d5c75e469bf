/*
 * Wraps a native core library behind ICore: most public calls pin or encode their managed
 * arguments, call the matching native function on the handle in _core, and turn any returned blob
 * into model objects before releasing the native memory. Blobs arrive as CBOR that the Cbor and
 * MapCbor helpers decode, and each blob is freed only after it is decoded or copied, because the
 * decoders read native memory directly. Output flows the other way: the core raises Wakeup, after
 * which the UI calls Drain to pull one event batch and forward it to an ICoreSink. Construct
 * first, call SetDataDir before any connection, and Dispose last to destroy the handle and free
 * the self-handle.
 */
using System.Runtime.InteropServices;
using System.Text;
using MudClient.Interop.Native;
using MudClient.Model;

namespace MudClient.Interop;

/// <summary>Rust-core-backed <see cref="ICore"/>. The core runs on its own
/// thread; <c>Drain</c> is the only thread that mutates client state.</summary>
public sealed unsafe class RustCore : ICore, IDisposable
{
    private nint _core; // 0 once disposed (or the handle failed to open)
    /// <summary>
    /// Weak handle to this wrapper, passed to the core as the wakeup context; it is allocated only
    /// when create succeeds and is released in Dispose.
    /// </summary>
    private GCHandle _self;
    private const uint Abi = 35;
    private const long NoRoom = long.MinValue; // "current room unknown" sentinel (mudcore_map_get_current_room)

    /// <summary>"Paint me" — raised off the iced core thread when events are queued; the app
    /// must marshal this into its UI framework (iced: an Animation subscription requesting a
    /// frame; the GUI thread → Drain → emit redraws on its very next frame).</summary>
    public event Action? Wakeup;

    /// <summary>Creates the core at this wrapper's <see cref="Abi"/> and registers the wakeup. A
    /// failed create leaves the handle at 0.</summary>
    public RustCore()
    {
        // When create returns 0, no wakeup is registered and _self stays unallocated, so Dispose
        // skips both releases; later calls still pass the 0 handle to the native functions.
        _core = NativeMethods.mudcore_create(Abi);
        if (_core == 0)
        {
            return;
        }
        // Weak: the core must not keep this wrapper alive; the trampoline checks the target.
        _self = GCHandle.Alloc(this, GCHandleType.Weak);
        // The address of the static trampoline is the callback, and the handle's IntPtr is the
        // context it gets back, so no managed delegate has to be kept alive for the core.
        NativeMethods.mudcore_set_wakeup(_core, &WakeTrampoline, GCHandle.ToIntPtr(_self));
    }

    /// <summary>Tell the core where the platform user-data directory lives (sqlite cache
    /// rows: remembered characters, weapons) — run once at startup, before the first
    /// connection.</summary>
    public void SetDataDir(string path)
    {
        // Unlike most calls here, which report failure as false or null, a failed data-directory
        // set throws.
        if (NativeMethods.mudcore_set_data_dir(_core, path) != MudStatus.Ok)
        {
            throw new InvalidOperationException("mudcore_set_data_dir failed");
        }
    }

    /// <summary>
    /// UnmanagedCallersOnly with cdecl is what lets &amp;WakeTrampoline be taken as a native
    /// function pointer; it runs on whatever thread the core calls it from, not the UI thread.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static void WakeTrampoline(nint ctx)
    {
        var handle = GCHandle.FromIntPtr(ctx);
        // Once the wrapper has been collected, Target is null and the wakeup is dropped without
        // error.
        if (handle.Target is RustCore rc)
        {
            rc.Wakeup?.Invoke();
        }
    }

    /// <summary>Opens a session. The passed settings <b>name</b> keys the core's per-name
    /// state — which the UI repoints: set automation / auto-attach read THAT character's
    /// settings.</summary>
    public ulong Connect(string host, ushort port, string settingsName, PromptMode promptMode = PromptMode.Standard)
    {
        // GA prompt mode sends flag value 2; every other mode sends 0.
        var flags = promptMode == PromptMode.Ga ? 2u : 0u;
        return NativeMethods.mudcore_session_open(_core, host, port, flags, settingsName);
    }

    public void Disconnect(ulong session) => NativeMethods.mudcore_session_close(_core, session);

    public void SetTriggerDebug(ulong session, bool on) => NativeMethods.mudcore_session_set_trigger_debug(_core, session, on ? (byte)1 : (byte)0);

    public void SetTriggersEnabled(ulong session, bool on) => NativeMethods.mudcore_session_set_triggers_enabled(_core, session, on ? (byte)1 : (byte)0);

    public bool MenuClick(ulong session, string itemId, string selWord, string selLine) =>
        NativeMethods.mudcore_session_menu_click(_core, session, itemId, selWord, selLine) == MudStatus.Ok;

    /// <summary>The session's confirmed %VAR table — the UI polls this for Aardwolf's
    /// charstat fields (name/class/position/exp/level). Null when the session is gone or export fails.</summary>
    public IReadOnlyDictionary<string, string>? GetSessionVariables(ulong session)
    {
        var status = NativeMethods.mudcore_session_export_vars(_core, session, out var blob);
        if (status != MudStatus.Ok)
        {
            return null;
        }
        // The decoder reads straight from native memory, so the free has to follow the decode; a
        // decode failure yields null, the same as a failed export.
        var vars = Cbor.TryDecodeStringMap((byte*)blob.ptr, (int)blob.len);
        NativeMethods.mudcore_blob_free(ref blob);
        return vars;
    }

    public string? ExpandTemplate(ulong session, string template)
    {
        // The template goes over as a UTF-8 pointer plus length, so it needs no terminator; an
        // empty string pins as a null pointer with length 0.
        var bytes = Encoding.UTF8.GetBytes(template);
        fixed (byte* p = bytes)
        {
            if (NativeMethods.mudcore_session_expand(_core, session, p, (nuint)bytes.Length, out var blob) != MudStatus.Ok)
            {
                return null;
            }
            // The expansion comes back as a CBOR string; a blob that does not decode as one gives
            // null, like a failed call.
            var text = Cbor.TryDecodeString((byte*)blob.ptr, (int)blob.len);
            NativeMethods.mudcore_blob_free(ref blob);
            return text;
        }
    }

    public SettingsTree? GetSessionItems(ulong session)
    {
        // Same export-then-decode-then-free pattern as the variable table, decoding to a settings
        // tree.
        if (NativeMethods.mudcore_session_export_items(_core, session, out var blob) != MudStatus.Ok)
        {
            return null;
        }
        var tree = Cbor.TryDecodeTree((byte*)blob.ptr, (int)blob.len);
        NativeMethods.mudcore_blob_free(ref blob);
        return tree;
    }

    public void AttachSettings(ulong session, string name) => NativeMethods.mudcore_session_attach(_core, session, name);

    public void Send(ulong session, string line)
    {
        // The line is sent as raw UTF-8 bytes with an explicit length and is pinned only for the
        // duration of the native call.
        var bytes = Encoding.UTF8.GetBytes(line);
        fixed (byte* p = bytes)
        {
            NativeMethods.mudcore_session_send(_core, session, p, (nuint)bytes.Length);
        }
    }

    public ImportResult ImportSettings(string path)
    {
        // A directory skips every extension and content check and goes straight to the core
        // importers.
        if (Directory.Exists(path))
        {
            return ImportViaCore(path);
        }

        // The extension is lowered first, so "char.MUD" and "char.mud" both hit the same
        // rejection.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".mud")
        {
            return new(null, null, "That file is a zMUD character database (.mud), not a settings export. In zMUD use File → Export to save your settings as text (.txt), then import that file.", false);
        }
        if (ext == ".mdb")
        {
            return new(null, null, "That file is a zMUD map (.mdb), not a settings export. Import it with the character's map buttons (or File → Open Map) instead.", false);
        }
        if (ext == ".mpackage")
        {
            return new(null, null, "That file is a Mudlet package (.mpackage) — a ZIP archive this importer can't open yet. In Mudlet, export the individual triggers/aliases/scripts as XML instead, then import that file.", false);
        }
        // Content sniff: a ZIP body means a package by another name; other binary means the
        // wrong thing entirely — never feed those to the importers.
        try
        {
            // Only the first 4096 bytes are sniffed; a zero byte later in the file is not seen
            // here.
            var head = new byte[4096];
            int read;
            using (var fs = File.OpenRead(path)) { read = fs.Read(head, 0, head.Length); }
            // A ZIP signature needs at least four bytes read: "P", "K", then 0x03, 0x05 or 0x07;
            // for example, a renamed package "x.xml" starting 50 4B 03 04 gets the package message
            // instead of a parse error.
            if (read >= 4 && head[0] == 0x50 && head[1] == 0x4B && head[2] is 0x03 or 0x05 or 0x07)
            {
                return new(null, null, "That file is a Mudlet package (.mpackage) — a ZIP archive this importer can't open yet. In Mudlet, export the individual triggers/aliases/scripts as XML instead, then import that file.", false);
            }
            // UTF-16 text carries a zero byte in every ASCII character, so a UTF-16 byte-order
            // mark exempts the file from the zero-byte test; without one, any zero byte in the
            // sniffed prefix counts as binary. An empty file reads 0 bytes, finds no zero, and
            // goes to the core.
            var bom16 = read >= 2 && ((head[0] == 0xFF && head[1] == 0xFE) || (head[0] == 0xFE && head[1] == 0xFF));
            if (!bom16 && Array.IndexOf(head, (byte)0, 0, read) >= 0)
            {
                return new(null, null, "That file looks binary, not a settings export. Export settings as text from zMUD (File → Export) or as XML from Mudlet, then import that file.", false);
            }
        }
        catch
        {
            // unreadable: let the Rust importers produce their own error
        }
        // Reached both after a clean sniff and after a swallowed read error.
        return ImportViaCore(path);
    }

    private ImportResult ImportViaCore(string path)
    {
        // Cores probe in order: zMUD export, then Mudlet XML. The blob is the normalized
        // name-form CBOR tree the UI shows and the emulation DSL consumes.
        var status = NativeMethods.mudcore_settings_import_file(_core, path, out var blob);
        // Failure carries only this fixed message; no detail from the native side is passed on.
        if (status != MudStatus.Ok)
        {
            return new(null, null, "import failed", false);
        }
        // The proposed name is the file name without its extension, e.g. "exports/warrior.txt"
        // becomes "warrior".
        var name = Path.GetFileNameWithoutExtension(path);
        // Import only PROPOSES: load the tree into core state under the proposed name (the
        // UI's edits then flow through mudcore_settings_update_item), but apply to nothing
        // ("import doesn't apply by itself").
        NativeMethods.mudcore_settings_load(_core, name, (byte*)blob.ptr, blob.len);
        var tree = Cbor.TryDecodeTree((byte*)blob.ptr, (int)blob.len);
        NativeMethods.mudcore_blob_free(ref blob);
        // A successful import returns the name and decoded tree with no error text; the tree may
        // still be null if the blob does not decode.
        return new(name, tree, null, false);
    }

    public SettingsTree? GetSettings(string name)
    {
        // Both GetSettings and ExportSettings use this same query; this one decodes, the other
        // copies raw bytes.
        if (NativeMethods.mudcore_settings_query(_core, name, out var blob) != MudStatus.Ok)
        {
            return null;
        }
        var tree = Cbor.TryDecodeTree((byte*)blob.ptr, (int)blob.len);
        NativeMethods.mudcore_blob_free(ref blob);
        return tree;
    }

    public void UpdateSetting(string name, SettingsItem item)
    {
        // If the item cannot be encoded, the update is dropped silently and nothing reaches the
        // core.
        var bytes = Cbor.EncodeItem(item);
        if (bytes is null)
        {
            return;
        }
        fixed (byte* p = bytes)
        {
            NativeMethods.mudcore_settings_update_item(_core, name, p, (nuint)bytes.Length);
        }
    }

    public void LoadSettings(string name, byte[] cbor)
    {
        // The caller's bytes go to the core as is; no decoding or validation happens on this side.
        fixed (byte* p = cbor)
        {
            NativeMethods.mudcore_settings_load(_core, name, p, (nuint)cbor.Length);
        }
    }

    public byte[]? ExportSettings(string name)
    {
        if (NativeMethods.mudcore_settings_query(_core, name, out var blob) != MudStatus.Ok)
        {
            return null;
        }
        // The blob is copied into a managed array before the free, so the returned bytes outlive
        // the native buffer.
        var bytes = new ReadOnlySpan<byte>((void*)blob.ptr, (int)blob.len).ToArray();
        NativeMethods.mudcore_blob_free(ref blob);
        return bytes;
    }

    /// <summary>
    /// Decode and encode here are purely managed and never touch the core handle.
    /// </summary>
    public SettingsTree? DecodeSettings(byte[] cbor) => Cbor.TryDecodeTree(cbor);
    public byte[]? EncodeSettings(SettingsTree tree) => Cbor.EncodeTree(tree);

    public SettingsTree? MergeSettings(SettingsTree? baseTree, SettingsTree ownTree)
    {
        // With no base items, the own tree itself is returned unchanged and no native merge runs.
        if (baseTree is null || baseTree.Items.Count == 0)
        {
            return ownTree;
        }
        var b = Cbor.EncodeTree(baseTree);
        // The own tree is encoded only when the base encoded; any encoding failure falls back to
        // the own tree.
        var o = b is null ? null : Cbor.EncodeTree(ownTree);
        if (b is null || o is null)
        {
            return ownTree;
        }
        fixed (byte* bp = b)
        fixed (byte* op = o)
        {
            if (NativeMethods.mudcore_settings_merge(_core, bp, (nuint)b.Length, op, (nuint)o.Length, out var blob) != MudStatus.Ok)
            {
                return ownTree;
            }
            // The finally frees the blob even if decoding throws, and a blob that does not decode
            // also falls back to the own tree.
            try { return Cbor.TryDecodeTree((byte*)blob.ptr, (int)blob.len) ?? ownTree; }
            finally { NativeMethods.mudcore_blob_free(ref blob); }
        }
    }

    public IReadOnlyDictionary<string, SettingsKey> SettingsKeys(SettingsTree tree)
    {
        // Each call builds its own empty dictionary, returned whenever encoding, the native call
        // or decoding fails.
        IReadOnlyDictionary<string, SettingsKey> empty = new Dictionary<string, SettingsKey>();
        var cbor = Cbor.EncodeTree(tree);
        if (cbor is null)
        {
            return empty;
        }
        fixed (byte* p = cbor)
        {
            if (NativeMethods.mudcore_settings_keys(_core, p, (nuint)cbor.Length, out var blob) != MudStatus.Ok)
            {
                return empty;
            }
            try { return Cbor.TryDecodeSettingsKeys((byte*)blob.ptr, (int)blob.len) ?? empty; }
            finally { NativeMethods.mudcore_blob_free(ref blob); }
        }
    }

    public int PhoneTransferStart(string character, byte[] settings, byte[] map)
    {
        fixed (byte* sp = settings)
        fixed (byte* mp = map)
        {
            // Both arrays stay pinned for the whole call; the native int result is returned
            // unchanged, with its meaning defined by the core.
            return NativeMethods.mudcore_phone_start(_core, character, sp, (nuint)settings.Length, mp, (nuint)map.Length);
        }
    }

    public int PhoneTransferStartBundle(string label, byte[] bundle)
    {
        fixed (byte* bp = bundle)
        {
            // Same pinning and pass-through result as the two-array start, but with a single
            // bundle buffer and a label.
            return NativeMethods.mudcore_phone_start_bundle(_core, label, bp, (nuint)bundle.Length);
        }
    }

    public string? PhoneTransferUrl(string host)
    {
        if (NativeMethods.mudcore_phone_url(_core, host, out var blob) != MudStatus.Ok)
        {
            return null;
        }
        // The URL arrives as a CBOR string; the finally frees the blob whichever way decoding
        // ends.
        try { return Cbor.TryDecodeString((byte*)blob.ptr, (int)blob.len); }
        finally { NativeMethods.mudcore_blob_free(ref blob); }
    }

    public void PhoneTransferStop() => NativeMethods.mudcore_phone_stop(_core);

    public IReadOnlyList<CharacterSession> ListCharacters()
    {
        if (NativeMethods.mudcore_characters_list(_core, out var blob) != MudStatus.Ok)
        {
            return [];
        }
        // A failed call or an undecodable blob both yield an empty list, never null.
        var list = Cbor.TryDecodeCharacters((byte*)blob.ptr, (int)blob.len) ?? [];
        NativeMethods.mudcore_blob_free(ref blob);
        return list;
    }

    // --- maps ---

    public bool ImportMapFile(string path, string name) =>
        NativeMethods.mudcore_map_import_file(_core, path, name) == MudStatus.Ok;

    public IReadOnlyList<ClassState>? ReadClassStates(byte[] mudBytes)
    {
        fixed (byte* bp = mudBytes)
        {
            // The raw bytes are parsed by the core; a non-Ok status gives null, while an
            // undecodable result also decodes to null.
            if (NativeMethods.mudcore_classstates_read(_core, bp, (nuint)mudBytes.Length, out var blob) != MudStatus.Ok)
            {
                return null;
            }
            try { return Cbor.TryDecodeClassStates((byte*)blob.ptr, (int)blob.len); }
            finally { NativeMethods.mudcore_blob_free(ref blob); }
        }
    }

    public void LoadMap(string name, MapData map)
    {
        // A map that cannot be encoded is not loaded, and the caller is not told.
        var bytes = MapCbor.EncodeMap(map);
        if (bytes is null)
        {
            return;
        }
        fixed (byte* p = bytes)
        {
            NativeMethods.mudcore_map_load(_core, name, p, (nuint)bytes.Length);
        }
    }

    public void LoadMapCbor(string name, byte[] cbor)
    {
        fixed (byte* p = cbor)
        {
            // Raw CBOR takes the same native load path as LoadMap but skips the managed encode
            // step.
            NativeMethods.mudcore_map_load(_core, name, p, (nuint)cbor.Length);
        }
    }

    public byte[]? ExportMap(string name)
    {
        // Same native read as GetMap, but this returns the raw bytes copied out before the free.
        if (NativeMethods.mudcore_map_get(_core, name, out var blob) != MudStatus.Ok)
        {
            return null;
        }
        var bytes = new ReadOnlySpan<byte>((void*)blob.ptr, (int)blob.len).ToArray();
        NativeMethods.mudcore_blob_free(ref blob);
        return bytes;
    }

    public MapData? GetMap(string name)
    {
        if (NativeMethods.mudcore_map_get(_core, name, out var blob) != MudStatus.Ok)
        {
            return null;
        }
        var map = MapCbor.TryDecodeMap((byte*)blob.ptr, (int)blob.len);
        NativeMethods.mudcore_blob_free(ref blob);
        return map;
    }

    /// <summary>
    /// Pure managed decode of caller bytes; the pin lets the pointer-based decoder read the array.
    /// </summary>
    public MapData? DecodeMap(byte[] cbor)
    {
        fixed (byte* p = cbor)
        {
            return MapCbor.TryDecodeMap(p, cbor.Length);
        }
    }

    public MapData? GetZone(string name, long zoneId)
    {
        if (NativeMethods.mudcore_map_get_zone(_core, name, zoneId, out var blob) != MudStatus.Ok)
        {
            return null;
        }
        // The zone comes back in the same map shape as a full map, holding only that zone's part.
        var partial = MapCbor.TryDecodeMap((byte*)blob.ptr, (int)blob.len);
        NativeMethods.mudcore_blob_free(ref blob);
        return partial;
    }

    public IReadOnlyList<MapZone> ListZones(string name)
    {
        if (NativeMethods.mudcore_map_list_zones(_core, name, out var blob) != MudStatus.Ok)
        {
            return [];
        }
        // A failed call or undecodable blob gives an empty zone list.
        var zones = MapCbor.TryDecodeZones((byte*)blob.ptr, (int)blob.len) ?? [];
        NativeMethods.mudcore_blob_free(ref blob);
        return zones;
    }

    public void AttachMap(ulong session, string name) => NativeMethods.mudcore_map_attach(_core, session, name);

    /// <summary>
    /// Null covers both a failed call and the long.MinValue "unknown" answer, so any returned value
    /// is a real room id.
    /// </summary>
    public long? GetCurrentRoom(string name) =>
        NativeMethods.mudcore_map_get_current_room(_core, name, out var id) == MudStatus.Ok && id != NoRoom ? id : null;

    public void SetCurrentRoom(string name, long roomId) => NativeMethods.mudcore_map_set_current_room(_core, name, roomId);

    public MapPath? FindPath(string name, long from, long to)
    {
        if (NativeMethods.mudcore_map_find_path(_core, name, from, to, out var blob) != MudStatus.Ok)
        {
            return null;
        }
        var path = MapCbor.TryDecodePath((byte*)blob.ptr, (int)blob.len);
        NativeMethods.mudcore_blob_free(ref blob);
        return path;
    }

    public bool SetRoomName(string map, long roomId, string shortName) =>
        NativeMethods.mudcore_map_set_room_name(_core, map, roomId, shortName) == MudStatus.Ok;

    /// <summary>
    /// A null colour sends the clearing value; otherwise R=0x12, G=0x34, B=0x56 goes out as
    /// 0x563412.
    /// </summary>
    public bool SetRoomColor(string map, long roomId, MapColor? color) =>
        NativeMethods.mudcore_map_set_room_color(_core, map, roomId, ToBgr(color)) == MudStatus.Ok;

    public bool SetMapConfig(string map, MapConfig config)
    {
        // An unencodable config returns false without calling the core.
        var cbor = MapCbor.EncodeConfig(config);
        if (cbor is null)
        {
            return false;
        }
        fixed (byte* p = cbor)
        {
            return NativeMethods.mudcore_map_set_config(_core, map, p, (nuint)cbor.Length) == MudStatus.Ok;
        }
    }

    public bool SetMapLegend(string map, IReadOnlyList<MapLegendEntry> legend)
    {
        var cbor = MapCbor.EncodeLegend(legend);
        if (cbor is null)
        {
            return false;
        }
        fixed (byte* p = cbor)
        {
            return NativeMethods.mudcore_map_set_legend(_core, map, p, (nuint)cbor.Length) == MudStatus.Ok;
        }
    }

    /// <summary>
    /// A failed add returns 0, so callers must treat 0 as "no zone created".
    /// </summary>
    public long AddMapZone(string map, string name) =>
        NativeMethods.mudcore_map_add_zone(_core, map, name, out var id) == MudStatus.Ok ? id : 0;
    public bool RenameMapZone(string map, long zoneId, string name) =>
        NativeMethods.mudcore_map_rename_zone(_core, map, zoneId, name) == MudStatus.Ok;
    public bool DeleteMapZone(string map, long zoneId) =>
        NativeMethods.mudcore_map_delete_zone(_core, map, zoneId) == MudStatus.Ok;

    public int SetRoomsZone(string map, long zoneId, IReadOnlyList<long> roomIds, int dx, int dy, bool autoOffset)
    {
        // An empty id list returns 0 at once, without encoding or a native call.
        if (roomIds.Count == 0)
        {
            return 0;
        }
        var cbor = MapCbor.EncodeSetRoomsZone(zoneId, roomIds, dx, dy, autoOffset);
        if (cbor is null)
        {
            return 0;
        }
        fixed (byte* p = cbor)
        {
            // On success the core's moved-room count is returned; any failure, including encoding,
            // reads as 0 moved.
            return NativeMethods.mudcore_map_set_rooms_zone(_core, map, p, (nuint)cbor.Length, out var moved) == MudStatus.Ok
                ? (int)moved
                : 0;
        }
    }

    // MapColor is 0xRRGGBB; the wire field is bgr u32 (0x00BBGGRR) — also NO_COLOR (0x1FFFFFFF)
    // clears. Wire conventions, converted at the boundary (same as the read side does for span
    // colors).
    internal static int ToBgr(MapColor? c) => c is { } k ? (k.B << 16) | (k.G << 8) | k.R : 0x1FFFFFFF;

    public bool SetMapConfirm(ulong session, bool on) =>
        NativeMethods.mudcore_map_set_confirm(_core, session, on ? (byte)1 : (byte)0) == MudStatus.Ok;

    public void SetMapping(ulong session, bool on) =>
        NativeMethods.mudcore_session_set_mapping(_core, session, on ? (byte)1 : (byte)0);

    public bool MapUndo(ulong session) => NativeMethods.mudcore_session_map_undo(_core, session) == MudStatus.Ok;

    public bool DeleteMapRoom(string map, long roomId) =>
        NativeMethods.mudcore_map_delete_room(_core, map, roomId) == MudStatus.Ok;

    public bool SetMapAlwaysCreate(ulong session, bool on) =>
        NativeMethods.mudcore_session_set_map_always_create(_core, session, on ? (byte)1 : (byte)0) == MudStatus.Ok;

    public bool MoveMapRoom(string map, long id, int x, int y, int z) =>
        NativeMethods.mudcore_map_move_room(_core, map, id, x, y, z) == MudStatus.Ok;

    public bool MergeMapRooms(string map, long keepId, long absorbId) =>
        NativeMethods.mudcore_map_merge_rooms(_core, map, keepId, absorbId) == MudStatus.Ok;

    public bool SetMapExitCommand(string map, long exitId, string command) =>
        NativeMethods.mudcore_map_set_exit_command(_core, map, exitId, command) == MudStatus.Ok;

    public bool SetMapExitTarget(string map, long exitId, long toId, bool twoWay) =>
        NativeMethods.mudcore_map_set_exit_target(_core, map, exitId, toId, twoWay ? 1 : 0) == MudStatus.Ok;

    /// <summary>
    /// Returns how many exits the core removed, or 0 when the call fails.
    /// </summary>
    public int DeleteMapExit(string map, long exitId, bool bothWays) =>
        NativeMethods.mudcore_map_delete_exit(_core, map, exitId, bothWays ? 1 : 0, out var removed) == MudStatus.Ok
            ? (int)removed
            : 0;

    public bool SetRoomScript(string map, long roomId, string all, string walk) =>
        NativeMethods.mudcore_map_set_room_script(_core, map, roomId, all, walk) == MudStatus.Ok;

    public void Drain(ICoreSink sink)
    {
        // A failed drain and an empty batch both return without touching the sink.
        if (NativeMethods.mudcore_drain(_core, out var batch) != MudStatus.Ok || batch.event_count == 0)
        {
            return;
        }
        // These spans view native batch memory that this method does not free; every text offset
        // in events and spans indexes the one shared text buffer.
        var events = new ReadOnlySpan<MudEvent>((void*)batch.events, (int)batch.event_count);
        var spans = new ReadOnlySpan<MudSpan>((void*)batch.spans, (int)batch.span_count);
        var text = (byte*)batch.text;

        // Lines coalesce into OnLines batches: consecutive same-session single/body events
        // until any other event kind — consumers see the same line order, fewer calls.
        List<OutputLine>? pending = null;
        var curSession = 0UL;
        // Flush hands the current list to the sink and drops it, so the next run starts a fresh
        // list and the sink may keep the one it got.
        void Flush()
        {
            if (pending is { Count: > 0 })
            {
                sink.OnLines(curSession, pending);
            }
            pending = null;
        }

        foreach (var ev in events)
        {
            switch (ev.kind)
            {
                case 0: // single line
                case 1: // line body
                    // A new run starts on the first line or when the session changes: lines for
                    // s1, s1, s2, then a state event, then s2 give OnLines(s1, 2 lines),
                    // OnLines(s2, 1), OnState, OnLines(s2, 1).
                    if (pending is null || curSession != ev.session)
                    {
                        Flush();
                        curSession = ev.session;
                        pending = [];
                    }
                    pending.Add(BuildLine(ev, spans, text));
                    break;
                case 8: // line tail; empty text, no spans and no prompt flag = cancel
                    Flush();
                    // Pending lines are flushed before the tail so order is kept; a tail with no
                    // text, no spans and no prompt flag reaches the sink as null.
                    sink.OnTail(ev.session, ev.text_len == 0 && ev.span_count == 0 && (ev.flags & 1) == 0 ? null : BuildLine(ev, spans, text));
                    break;
                case 2: // connection state
                    Flush();
                    // The state code rides in line_id; any value above 2 maps to Disconnected.
                    var state = ev.line_id switch
                    {
                        0 => ConnectionState.Connecting,
                        1 => ConnectionState.Connected,
                        2 => ConnectionState.Reconnecting,
                        _ => ConnectionState.Disconnected,
                    };
                    var reason = ReadText(text, ev.text_off, ev.text_len);
                    // An empty reason string reaches the sink as null.
                    sink.OnState(ev.session, state, reason is { Length: > 0 } ? reason : null);
                    break;
                case 3: // sound request
                    Flush();
                    var file = ReadText(text, ev.text_off, ev.text_len);
                    int? vol = null, pri = null;
                    if ((ev.flags & 1) != 0)
                    {
                        // Volume is the low byte of line_id and priority the next byte minus 100;
                        // for line_id 0x7A50, volume is 80 and priority 122 − 100 = 22. Without
                        // flag bit 0 both stay null.
                        vol = (int)(ev.line_id & 0xFF);            // core-resolved volume
                        pri = (int)((ev.line_id >> 8) & 0xFF) - 100; // priority, 100 added
                    }
                    // An empty file name is passed as null.
                    sink.OnSound(ev.session, string.IsNullOrEmpty(file) ? null : file, vol, pri);
                    break;
                case 9: // capture window
                    Flush();
                    // The window number is the low byte of line_id, and the window text is read
                    // from the shared buffer.
                    sink.OnCaptureWindow(ev.session, (byte)ev.line_id, ReadText(text, ev.text_off, ev.text_len));
                    break;
                case 10: // triggers toggled
                    Flush();
                    sink.OnTriggersToggled(ev.session, ev.line_id != 0);
                    break;
                case 12: // class toggled
                    Flush();
                    sink.OnClassToggled(ev.session, ReadText(text, ev.text_off, ev.text_len), ev.line_id != 0);
                    break;
                case 11: // map edited
                    Flush();
                    sink.OnMapEdited(ev.session, ReadText(text, ev.text_off, ev.text_len), (long)ev.line_id);
                    break;
                case 7: // location changed
                    Flush();
                    sink.OnLocationChanged(ev.session, (long)ev.line_id);
                    // Event kinds with no case here fall through without a flush, so lines on
                    // either side of them still join one batch.
                    break;
            }
        }
        // The final flush sends any run still open when the batch ends.
        Flush();
    }

    private static OutputLine BuildLine(in MudEvent e, ReadOnlySpan<MudSpan> spans, byte* text)
    {
        // A line's spans are contiguous in the batch: span_count entries starting at span_first.
        var parsed = new StyledSpan[e.span_count];
        for (var i = 0; i < e.span_count; i++)
        {
            var s = spans[(int)e.span_first + i];
            parsed[i] = new StyledSpan(ReadText(text, s.text_off, s.text_len), Color(s.fg), Color(s.bg), (SpanAttrs)s.attrs);
        }
        // Flag bits decode as bit 0 prompt, bits 1–2 kind, bits 3–5 capture window, bit 6
        // chat-only; flags 0x4B give prompt true, kind 1, window 1, chat-only true.
        return new OutputLine
        {
            Id = (long)e.line_id,
            Spans = parsed,
            Text = ReadText(text, e.text_off, e.text_len),
            IsPrompt = (e.flags & 1) != 0,
            Kind = (LineKind)((e.flags >> 1) & 0x3),
            CaptureWindow = (byte)((e.flags >> 3) & 0x7),
            ChatOnly = ((e.flags >> 6) & 1) != 0,
        };
    }

    // MUD_COLOR_*: 0 = default, 1 = 256-palette index, 2 = 24-bit RGB.
    private static ColorRef? Color(in MudColor c) => c.tag switch
    {
        1 => ColorRef.Palette(c.idx),
        2 => ColorRef.Rgb(c.r, c.g, c.b),
        _ => null,
    };

    /// <summary>
    /// A zero length returns "" without touching the pointer; otherwise the UTF-8 slice at the
    /// offset is decoded into a new managed string.
    /// </summary>
    private static string ReadText(byte* text, uint off, uint len) =>
        len == 0 ? "" : Encoding.UTF8.GetString(new ReadOnlySpan<byte>(text + off, (int)len));

    public void Dispose()
    {
        // Zeroing the handle after destroy makes a second Dispose skip the native call, and
        // IsAllocated guards the handle free the same way.
        if (_core != 0)
        {
            NativeMethods.mudcore_destroy(_core);
            _core = 0;
        }
        if (_self.IsAllocated)
        {
            _self.Free();
        }
    }
}
