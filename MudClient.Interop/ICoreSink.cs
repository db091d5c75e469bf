using MudClient.Model;

namespace MudClient.Interop;

/// <summary>
/// What <see cref="ICore.Drain"/> hands each queued event to. The UI implements it; every call
/// comes on the thread that called Drain, in the order the core queued the events.
/// </summary>
public interface ICoreSink
{
    /// <summary>Closed output lines of one session, in order.</summary>
    void OnLines(ulong session, IReadOnlyList<OutputLine> lines);
    /// <summary>The session's open tail line (a prompt, say); null removes the current tail.</summary>
    void OnTail(ulong session, OutputLine? tail);
    void OnState(ulong session, ConnectionState state, string? reason = null);
    /// <summary>A sound to play; volume and priority are null when the core resolved none.</summary>
    void OnSound(ulong session, string? file, int? volume, int? priority);
    void OnCaptureWindow(ulong session, byte window, string text);
    void OnTriggersToggled(ulong session, bool enabled);
    void OnClassToggled(ulong session, string className, bool enabled);
    /// <summary>The named map changed; roomId is the room the edit touched, 0 for none.</summary>
    void OnMapEdited(ulong session, string map, long roomId);
    void OnLocationChanged(ulong session, long roomId);
    void OnSettingsItem(string name, SettingsItem item);
}
