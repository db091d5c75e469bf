using System.Text.Json.Serialization;

namespace MudClient.Model;

// One row in the per-user "sessions" index: a saved connection the user can
// log in to with one click.
//
// Two kinds of fields:
//   • the routing pair: slug (names the per-character files) +
//     inheritance (which shared bases it draws from); and
//   • the operating set, "what it currently is": settings/layout/map names,
//     autoConnect, promptMode, showTriggerActivations and the display/map prefs.
// They are independent: a session keeps whatever settings filename it
// currently loads, even if a shared base is later applied.
public sealed record CharacterSession
{
    // --- Identity and connection ---
    public required string Id { get; init; }

    // Superseded by CharName (connect username).
    public string Title { get; init; } = "";
    public string CharName { get; init; } = "";
    public required string Host { get; init; }
    public required int Port { get; init; }
    public string? SettingsFile { get; init; }      // settings save-name
    public string? Folder { get; init; }            // sub-folder grouping
    public string? LayoutName { get; init; }        // layout save-name
    public string? Notes { get; init; }
    /// <summary>
    /// Milliseconds, not seconds, so compare against a millisecond clock.
    /// </summary>
    public long? LastPlayed { get; init; }          // unix ms; null = never
    public string? WorldId { get; init; }           // world this character is entering

    // --- Legacy appearance tag ---
    public string? Tag { get; init; }
    public string? TagColor { get; init; }

    // --- Operating set ---

    // On-disk filenames the session currently loads. Independent of inheritance
    // (SharedSettingsName/SharedMapName).
    public string? SettingsName { get; init; }      // settings filename
    public string? MapName { get; init; }           // map filename

    public bool MapOpen { get; init; }

    // The one-click behaviour: connect this row without the connect dialog.
    public bool AutoConnect { get; init; }

    // How the prompt is shown.
    public PromptMode PromptMode { get; init; }

    // Whether each trigger that fires is announced in the output.
    public bool ShowTriggerActivations { get; init; }

    // Where chat/capture output appears.
    public ChatWindowMode ChatWindowMode { get; init; }

    // Whether capture windows open automatically, and whether they're kept
    // above the app window while open. Both default true so session rows saved
    // before the fields existed keep their behavior.
    public bool AutoOpenCaptureWindows { get; init; } = true;
    /// <summary>
    /// The true default also applies when the property is absent from stored JSON.
    /// </summary>
    public bool FloatOnTop { get; init; } = true;

    // Output display facets. See DisplayPrefs.
    public DisplayPrefs Display { get; init; } = new();

    // Map window preferences. See MapPrefs.
    public MapPrefs Map { get; init; } = new();

    // Button bars the user closed.
    public IReadOnlyList<string> ClosedButtonBars { get; init; } = [];

    // --- Routing: slug + inheritance ---
    //
    // Slug identifies this character's own settings and map keys, independent
    // of the display name (CharName). A character with no Slug falls back to Id.
    public string? Slug { get; init; }

    // Independent axes: UseShared* = "use a shared base for this axis";
    // SharedSettingsName / SharedMapName name the base. The base supplies an axis
    // only while UseShared* is true.
    public bool UseSharedMap { get; init; }
    /// <summary>
    /// This is read only while UseSharedMap is true.
    /// </summary>
    public string? SharedMapName { get; init; }       // shared map save-name inherited

    /// <summary>
    /// Turning this off drops the base while keeping SharedSettingsName, so turning it back on
    /// restores the same base.
    /// </summary>
    public bool UseSharedSettings { get; init; }
    public string? SharedSettingsName { get; init; }  // shared settings save-name inherited

    /// <summary>
    /// Both conditions are required, so a true flag with a blank name inherits nothing. These
    /// derived values are excluded from JSON so they are never saved alongside their inputs.
    /// </summary>
    [JsonIgnore]
    public bool InheritsBase => UseSharedSettings && !string.IsNullOrWhiteSpace(SharedSettingsName);
    [JsonIgnore]
    public string? BaseSettingsName => InheritsBase ? SharedSettingsName : null;

    /// <summary>
    /// A slug that is empty or only whitespace counts as absent. For example, Slug "  " with Id
    /// "a1" gives "a1".
    /// </summary>
    [JsonIgnore]
    public string EffectiveSlug => !string.IsNullOrWhiteSpace(Slug) ? Slug! : Id;
    /// <summary>
    /// Settings keys always follow the character's own slug. Inheritance is exposed separately
    /// through BaseSettingsName, not by changing this key.
    /// </summary>
    [JsonIgnore]
    public string CoreSettingsKey => EffectiveSlug;
    /// <summary>
    /// A shared map with a blank name yields null rather than falling back to the slug, so callers
    /// must handle a missing map key. Without UseSharedMap the key is always the character's own
    /// EffectiveSlug.
    /// </summary>
    [JsonIgnore]
    public string? CoreMapKey => !UseSharedMap ? EffectiveSlug
                                : !string.IsNullOrWhiteSpace(SharedMapName) ? SharedMapName : null;
}
