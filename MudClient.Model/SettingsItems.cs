namespace MudClient.Model;

/// <summary>A settings tree: every item of one settings name, classes included, in file order.</summary>
public sealed record SettingsTree
{
    public IReadOnlyList<SettingsItem> Items { get; set; } = [];
}

/// <summary>The kind of a <see cref="SettingsItem"/>; one member per item record.</summary>
public enum SettingsKind
{
    Class,
    Alias,
    Variable,
    Script,
    Trigger,
    Key,
    Button,
    Menu,
}

/// <summary>One settings item. <see cref="ClassPath"/> names the classes it sits in, outermost first.</summary>
public abstract record SettingsItem
{
    public string Id { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public IReadOnlyList<string> ClassPath { get; init; } = [];
    public abstract SettingsKind Kind { get; }
}

public sealed record ClassItem : SettingsItem
{
    public string Name { get; init; } = "";
    public override SettingsKind Kind => SettingsKind.Class;
}

public sealed record AliasItem : SettingsItem
{
    public string Name { get; init; } = "";
    public string Script { get; init; } = "";
    public bool Regex { get; init; }
    public override SettingsKind Kind => SettingsKind.Alias;
}

public sealed record VariableItem : SettingsItem
{
    public string Name { get; init; } = "";
    public string Value { get; init; } = "";
    public override SettingsKind Kind => SettingsKind.Variable;
}

public sealed record ScriptItem : SettingsItem
{
    public string Name { get; init; } = "";
    public override SettingsKind Kind => SettingsKind.Script;
}

public sealed record TriggerItem : SettingsItem
{
    public string Pattern { get; init; } = "";
    public string Script { get; init; } = "";
    public bool Regex { get; init; }
    /// <summary>Matches what the user types rather than what the game sends.</summary>
    public bool Input { get; init; }
    /// <summary>Matches across wrapped lines joined into one.</summary>
    public bool Joined { get; init; }
    public string? Name { get; init; }
    public override SettingsKind Kind => SettingsKind.Trigger;
}

public sealed record KeyItem : SettingsItem
{
    public string Key { get; init; } = "";
    public bool IsMacro { get; init; }
    public override SettingsKind Kind => SettingsKind.Key;
}

public sealed record ButtonItem : SettingsItem
{
    public int Slot { get; init; }
    public bool IsStatus { get; init; }
    public bool IsGauge { get; init; }
    public override SettingsKind Kind => SettingsKind.Button;
}

public sealed record MenuItemSetting : SettingsItem
{
    public string Caption { get; init; } = "";
    public override SettingsKind Kind => SettingsKind.Menu;
}

/// <summary>An item's keys: <paramref name="Left"/> names its slot, <paramref name="Full"/> adds its content.</summary>
public sealed record SettingsKey(string Left, string Full);

/// <summary>An import's outcome: the proposed name and tree, or an error for the user.</summary>
public sealed record ImportResult(string? Name, SettingsTree? Tree, string? Error = null, bool Applied = false);
