namespace MudClient.Model;

// One script module, loaded or queued to load.
public sealed record ClassState(string FullPath, string Name, bool Enabled);

// Validation for module uploads.
public static class ClassStates
{
    // A binary module starts with a nul byte, followed within the next 15 bytes
    // by the "#;@!%" marker.
    public static bool IsBinaryMud(byte[] buf) =>
        buf.Length > 16 && buf[0] == 0x00 && System.Text.Encoding.Latin1.GetString(buf, 1, 15).Contains("#;@!%");
}
