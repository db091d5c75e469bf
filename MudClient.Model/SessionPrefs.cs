namespace MudClient.Model;

/// <summary>How the prompt is shown. Standard comes first, so a session row defaults to it.</summary>
public enum PromptMode
{
    Standard,
    /// <summary>Prompts end at a telnet GA.</summary>
    Ga,
    /// <summary>Whatever the connect call picks.</summary>
    Connect,
}

/// <summary>Where chat/capture output appears.</summary>
public enum ChatWindowMode
{
    Default,
}

/// <summary>Map window preferences; a session row holds one per character.</summary>
public sealed record MapPrefs;
