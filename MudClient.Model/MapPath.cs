namespace MudClient.Model;

/// <summary>
/// A path result: the room ids along the way and the commands to send.
/// </summary>
public sealed record MapPath(IReadOnlyList<long> Rooms, IReadOnlyList<string> Commands);
