// Plays a UI's part and no more: creates a core, drains its events into a console sink on each
// Wakeup, and sends every line read from standard input to one session.
// Usage: [--memory] [host] [port] (default localhost 4000); --memory uses InMemoryCore instead of
// RustCore over the native core (here the stand-in that the build puts beside this program).
using MudClient.Interop;
using MudClient.Interop.Stub;
using MudClient.Model;

var memory = args.Contains("--memory");
var rest = args.Where(a => a != "--memory").ToArray();
var host = rest.Length > 0 ? rest[0] : "localhost";
var port = rest.Length > 1 ? ushort.Parse(rest[1]) : (ushort)4000;

using ICore core = memory ? new InMemoryCore() : new RustCore();
var sink = new ConsoleSink();
var drainGuard = new object();
// Wakeup may come on any thread; the lock keeps two drains from running at once.
void DrainNow()
{
    lock (drainGuard)
    {
        core.Drain(sink);
    }
}
core.Wakeup += DrainNow;

var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MudClient");
Directory.CreateDirectory(dataDir);
core.SetDataDir(dataDir);

var session = core.Connect(host, port, "example");
while (Console.ReadLine() is { } line)
{
    core.Send(session, line);
}
core.Disconnect(session);
DrainNow();

/// <summary>Prints each event the core hands over: lines as their text, the rest one line each.</summary>
internal sealed class ConsoleSink : ICoreSink
{
    public void OnLines(ulong session, IReadOnlyList<OutputLine> lines)
    {
        foreach (var line in lines)
        {
            Console.WriteLine((line.IsPrompt ? "[prompt] " : line.Kind == LineKind.Command ? "> " : "") + line.Text);
        }
    }

    public void OnTail(ulong session, OutputLine? tail) => Console.WriteLine($"[tail] {tail?.Text}");
    public void OnState(ulong session, ConnectionState state, string? reason = null) =>
        Console.WriteLine($"* session {session}: {state}{(reason is null ? "" : $" ({reason})")}");
    public void OnSound(ulong session, string? file, int? volume, int? priority) => Console.WriteLine($"* sound {file}");
    public void OnCaptureWindow(ulong session, byte window, string text) => Console.WriteLine($"* window {window}: {text}");
    public void OnTriggersToggled(ulong session, bool enabled) => Console.WriteLine($"* triggers {(enabled ? "on" : "off")}");
    public void OnClassToggled(ulong session, string className, bool enabled) => Console.WriteLine($"* class {className} {(enabled ? "on" : "off")}");
    public void OnMapEdited(ulong session, string map, long roomId) => Console.WriteLine($"* map {map} edited (room {roomId})");
    public void OnLocationChanged(ulong session, long roomId) => Console.WriteLine($"* now in room {roomId}");
    public void OnSettingsItem(string name, SettingsItem item) => Console.WriteLine($"* settings {name}: {item.Kind} {item.Id}");
}
