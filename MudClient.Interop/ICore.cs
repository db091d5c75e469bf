/*
 * Declares the managed surface of the core as one disposable interface covering sessions,
 * settings, maps, phone transfer and event delivery. Connect returns a ulong session id, and the
 * session-scoped members take that id. Settings and maps are addressed by string name. Settings
 * and maps move either as model objects (SettingsTree, MapData) or as byte arrays that the
 * parameter names mark as CBOR. Output reaches the caller through Drain with an ICoreSink,
 * alongside a Wakeup event that carries no arguments.
 */
using MudClient.Model;

namespace MudClient.Interop;

/// <summary>
/// The managed core surface.
/// </summary>
public interface ICore : IDisposable
{
    void SetDataDir(string path);

    /// <summary>
    /// Returns the session id that Disconnect, Send and the other ulong-keyed members take;
    /// promptMode defaults to PromptMode.Connect when omitted.
    /// </summary>
    ulong Connect(string host, ushort port, string settingsName, PromptMode promptMode = PromptMode.Connect);
    void Disconnect(ulong session);
    void Send(ulong session, string line);
    void SetTriggerDebug(ulong session, bool on);
    void SetTriggersEnabled(ulong session, bool on);
    bool MenuClick(ulong session, string itemId, string selWord, string selLine);
    IReadOnlyDictionary<string, string> GetSessionVariables(ulong session);
    string ExpandTemplate(ulong session, string template);
    SettingsTree GetSessionItems(ulong session);

    ImportResult ImportSettings(string path);
    SettingsTree GetSettings(string name);
    void UpdateSetting(string name, SettingsItem item);
    void AttachSettings(ulong session, string name);
    /// <summary>
    /// LoadSettings, ExportSettings, DecodeSettings and EncodeSettings are the byte-level side of
    /// settings; DecodeSettings and EncodeSettings take no settings name, so they convert between
    /// CBOR and a tree without touching a named set.
    /// </summary>
    void LoadSettings(string name, byte[] cbor);
    byte[] ExportSettings(string name);
    SettingsTree DecodeSettings(byte[] cbor);
    SettingsTree MergeSettings(SettingsTree baseTree, SettingsTree ownTree);
    IReadOnlyDictionary<string, SettingsKey> SettingsKeys(SettingsTree tree);
    int PhoneTransferStart(string character, byte[] settings, byte[] map);
    int PhoneTransferStartBundle(string label, byte[] bundle);
    string PhoneTransferUrl(string host);
    void PhoneTransferStop();
    byte[] EncodeSettings(SettingsTree tree);
    IReadOnlyList<CharacterSession> ListCharacters();
    IReadOnlyList<ClassState> ReadClassStates(byte[] mudBytes);

    bool ImportMapFile(string path, string name);
    void LoadMap(string name, MapData map);
    void LoadMapCbor(string name, byte[] cbor);
    byte[] ExportMap(string name);
    MapData DecodeMap(byte[] cbor);
    MapData GetMap(string name);
    MapData GetZone(string name, long zoneId);         // one-zone view
    IReadOnlyList<MapZone> ListZones(string name);
    long AddMapZone(string map, string name);
    bool RenameMapZone(string map, long zoneId, string name);
    bool DeleteMapZone(string map, long zoneId);
    int SetRoomsZone(string map, long zoneId, IReadOnlyList<long> roomIds, int dx, int dy, bool autoOffset);
    void AttachMap(ulong session, string name);
    /// <summary>
    /// Nullable, so a map with no current room can be reported without a sentinel id.
    /// </summary>
    long? GetCurrentRoom(string name);
    void SetCurrentRoom(string name, long roomId);
    MapPath FindPath(string name, long from, long to);
    bool SetRoomName(string map, long roomId, string shortName);   // dot-rename
    bool SetRoomColor(string map, long roomId, MapColor? color);
    bool SetMapConfig(string map, MapConfig config);
    bool SetMapLegend(string map, IReadOnlyList<MapLegendEntry> legend);
    bool SetMapConfirm(ulong session, bool on);                     // confirm-on-relink

    void SetMapping(ulong session, bool on);
    bool MapUndo(ulong session);
    // build-mode primitives
    bool DeleteMapRoom(string map, long roomId);
    bool SetMapAlwaysCreate(ulong session, bool on);
    bool MoveMapRoom(string map, long id, int x, int y, int z);
    bool MergeMapRooms(string map, long keepId, long absorbId);
    bool SetMapExitCommand(string map, long exitId, string command);
    bool SetMapExitTarget(string map, long exitId, long toId, bool twoWay);
    int DeleteMapExit(string map, long exitId, bool bothWays);
    bool SetRoomScript(string map, long roomId, string all, string walk);

    /// <summary>
    /// The native batch behind draining stays valid only until the next drain on the same core, so
    /// anything the sink receives from it has to be used or copied before Drain runs again.
    /// </summary>
    void Drain(ICoreSink sink);
    event Action? Wakeup;
}
