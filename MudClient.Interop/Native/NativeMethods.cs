/*
 * Binds the managed side to the native mudcore library through source-generated LibraryImport
 * stubs, and mirrors its C structs with sequential layouts. A core handle from mudcore_create is
 * the first argument of every call except mudcore_abi_version, mudcore_create itself and
 * mudcore_blob_free. Most calls report a MudStatus and hand variable-size results back as a
 * MudBlob, which the caller then releases with mudcore_blob_free. mudcore_drain instead returns a
 * batch of events whose spans and text live in shared arrays. Text crosses either as
 * NUL-terminated UTF-8 strings or as a pinned byte pointer plus an explicit length.
 */
using System.Runtime.InteropServices;

namespace MudClient.Interop.Native;

/// <summary>Result status per the header.</summary>
internal enum MudStatus : byte
{
    /// <summary>
    /// The enum is byte-backed, so each status return is a single byte; the numeric values have to
    /// equal the header's, because the runtime reinterprets the raw byte without checking it.
    /// </summary>
    Ok          = 0,
    BadHandle   = 1,
    BadArg      = 2,
    NotFound    = 3,
    ImportFailed = 4,
    Panic       = 5,
    Truncated   = 6,
}

/// <summary>Owned byte buffer. Free with <c>mudcore_blob_free</c>.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MudBlob
{
    /// <summary>
    /// Only the first len bytes at ptr are data; cap travels with them so that passing the same
    /// struct back to mudcore_blob_free by ref hands over the whole record the library filled in.
    /// </summary>
    public nint  ptr;
    public nuint len;
    public nuint cap;
}

/// <summary>One drained closed line.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MudEvent
{
    /// <summary>
    /// With sequential layout and default packing, fields sit at kind 0, session 8 (after 7 padding
    /// bytes), span_first 16, span_count 20, text_off 24, text_len 28, line_id 32 and flags 40, for
    /// 48 bytes; reordering or retyping any field shifts these offsets away from the C struct.
    /// </summary>
    public byte   kind;        // MudEventKind
    public ulong  session;
    /// <summary>
    /// An event's styling is span_count consecutive MudSpan entries starting at span_first in the
    /// batch's spans array; for example span_first 5 with span_count 3 covers spans[5], spans[6]
    /// and spans[7].
    /// </summary>
    public uint   span_first;  // index into MudEventBatch.spans
    public ushort span_count;
    /// <summary>
    /// text_off and text_len pick the event's bytes out of the batch's single text buffer, so
    /// events share one allocation rather than owning strings.
    /// </summary>
    public uint   text_off;    // byte offset into MudEventBatch.text
    public uint   text_len;
    public ulong  line_id;
    public byte   flags;
}

/// <summary>Drained batch; pointers valid until the next drain on this core.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MudEventBatch
{
    /// <summary>
    /// events points at event_count MudEvent records, spans at span_count MudSpan records and text
    /// at text_len bytes; each pointer is paired with its own count, and reading past that count
    /// leaves the batch.
    /// </summary>
    public nint   events;
    public nuint  event_count;
    public nint   spans;
    public nuint  span_count;
    public nint   text;
    public nuint  text_len;
}

/// <summary>A styled run with foreground and background colours.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MudSpan
{
    public uint     text_off;
    public uint     text_len;
    /// <summary>
    /// MudColor has 1-byte alignment, so fg starts at offset 8, bg at 13 and attrs at 18; the
    /// struct is then padded to 20 bytes to keep the uint fields of the next array element aligned.
    /// </summary>
    public MudColor fg;
    public MudColor bg;
    public byte     attrs;
}

/// <summary>
/// Colour: tag selects mud (idx = xterm-16 ordinal) or rgb (r,g,b).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MudColor
{
    /// <summary>
    /// All five bytes are present whichever form tag selects, so the struct is always 5 bytes and
    /// sits unpadded inside MudSpan.
    /// </summary>
    public byte tag;
    public byte idx;
    public byte r, g, b;
}

internal static unsafe partial class NativeMethods
{
    /// <summary>
    /// The runtime's native library probing adds the platform's prefix and extension to this bare
    /// name, such as mudcore.dll on Windows or libmudcore.so on Linux.
    /// </summary>
    private const string Lib = "mudcore";

    [LibraryImport(Lib)]
    internal static partial uint mudcore_abi_version();

    /// <summary>
    /// Returns the opaque handle that every later call except mudcore_blob_free takes as its first
    /// argument; mudcore_destroy releases it.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial nint mudcore_create(uint abiVersion);

    [LibraryImport(Lib)]
    internal static partial void mudcore_destroy(nint core);

    /// <summary>
    /// The callback must be an unmanaged Cdecl function taking one nint, which in C# means the
    /// address of a static method marked UnmanagedCallersOnly; ctx is a pointer-sized value passed
    /// alongside it.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial void mudcore_set_wakeup(nint core, delegate* unmanaged[Cdecl]<nint, void> wake, nint ctx);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_session_close(nint core, ulong session);

    /// <summary>
    /// The bytes need no terminating NUL because len gives their count; the caller has to keep them
    /// pinned, for example with fixed, for the duration of the call.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_session_send(nint core, ulong session, byte* utf8, nuint len);

    /// <summary>
    /// LibraryImport will not marshal bool without an explicit MarshalAs, so on/off flags here
    /// cross as a single byte chosen by the caller.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_session_set_trigger_debug(nint core, ulong session, byte on);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_session_set_triggers_enabled(nint core, ulong session, byte on);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_session_set_keepalive(nint core, ulong session, ushort secs);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_phone_stop(nint core);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_map_set_confirm(nint core, ulong session, byte on);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_session_set_mapping(nint core, ulong session, byte on);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_session_map_undo(nint core, ulong session);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_session_set_map_always_create(nint core, ulong session, byte on);

    [LibraryImport(Lib)]
    internal static partial ulong mudcore_test_session_open(nint core);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_test_feed(nint core, ulong session, byte* ptr, nuint len);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_test_attach_tree(nint core, ulong session, byte* cbor, nuint len);

    /// <summary>
    /// Unlike the length-taking calls, string parameters like this one are marshalled as
    /// NUL-terminated UTF-8, which is what the core reads.
    /// </summary>
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_set_data_dir(nint core, string path);

    /// <summary>
    /// Returns the new session id directly instead of a MudStatus; host and settingsName are
    /// NUL-terminated UTF-8 like the other string parameters.
    /// </summary>
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial ulong mudcore_session_open(nint core, string host, ushort port, uint flags, string settingsName);

    /// <summary>
    /// On an Ok status the filled MudBlob belongs to the caller, who copies out what it needs and
    /// then passes the same struct to mudcore_blob_free once.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_session_export_vars(nint core, ulong session, out MudBlob outVars);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_session_export_items(nint core, ulong session, out MudBlob outItems);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_session_expand(nint core, ulong session, byte* utf8, nuint len, out MudBlob outText);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_session_attach(nint core, ulong session, string settingsName);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_session_menu_click(nint core, ulong session, string itemId, string selword, string selline);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_settings_import_file(nint core, string path, out MudBlob outTree);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_classstates_read(nint core, byte* bytes, nuint len, out MudBlob outStates);

    /// <summary>
    /// Two independent pointer-and-length pairs, both pinned for the call, go in, and one merged
    /// tree blob comes out.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_settings_merge(
        nint core, byte* baseCbor, nuint baseLen, byte* ownCbor, nuint ownLen, out MudBlob outTree);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_settings_keys(nint core, byte* cbor, nuint len, out MudBlob outKeys);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int mudcore_phone_start(
        nint core, string character, byte* settings, nuint settingsLen, byte* map, nuint mapLen);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int mudcore_phone_start_bundle(nint core, string label, byte* bundle, nuint bundleLen);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_phone_url(nint core, string host, out MudBlob outUrl);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_settings_load(nint core, string name, byte* cbor, nuint len);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_settings_query(nint core, string name, out MudBlob outTree);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_settings_update_item(nint core, string name, byte* cbor, nuint len);

    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_characters_list(nint core, out MudBlob outList);

    /// <summary>
    /// Takes only the blob by ref, with no core handle; the struct passed must be the one an
    /// earlier out MudBlob call produced, unchanged.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial void mudcore_blob_free(ref MudBlob blob);

    /// <summary>
    /// The batch is not a MudBlob and no binding here frees it, so its memory stays with the core.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial MudStatus mudcore_drain(nint core, out MudEventBatch outBatch);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_import_file(nint core, string path, string name);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_load(nint core, string name, byte* cbor, nuint len);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_get(nint core, string name, out MudBlob outMap);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_get_zone(nint core, string name, long zoneId, out MudBlob outMap);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_list_zones(nint core, string name, out MudBlob outZones);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_add_zone(nint core, string map, string name, out long outId);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_rename_zone(nint core, string map, long zoneId, string name);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_delete_zone(nint core, string map, long zoneId);

    /// <summary>
    /// Only the map name and one CBOR buffer go in, so the zone, room ids and offsets of
    /// ICore.SetRoomsZone have no separate parameter; a nuint comes back in outMoved where ICore
    /// returns int.
    /// </summary>
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_set_rooms_zone(nint core, string map, byte* cbor, nuint len, out nuint outMoved);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_attach(nint core, ulong session, string name);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_get_current_room(nint core, string name, out long outRoom);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_set_current_room(nint core, string name, long roomId);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_find_path(nint core, string name, long from, long to, out MudBlob outPath);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_set_room_name(
        nint core, string map, long roomId, string shortName);

    /// <summary>
    /// Colour crosses as one int, not as the 5-byte MudColor struct used in spans.
    /// </summary>
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_set_room_color(nint core, string map, long roomId, int color);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_set_config(nint core, string map, byte* cbor, nuint len);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_set_legend(nint core, string map, byte* cbor, nuint len);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_delete_room(nint core, string map, long roomId);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_move_room(nint core, string map, long roomId, int x, int y, int z);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_merge_rooms(nint core, string map, long keepId, long absorbId);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_set_exit_command(
        nint core, string map, long exitId, string command);

    /// <summary>
    /// Flags in these map calls cross as int, unlike the byte flags of the session setters; each
    /// width has to match its C declaration.
    /// </summary>
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_set_exit_target(
        nint core, string map, long exitId, long toId, int twoWay);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_delete_exit(nint core, string map, long exitId, int bothWays, out nuint removed);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial MudStatus mudcore_map_set_room_script(nint core, string map, long roomId, string all, string walk);
}
