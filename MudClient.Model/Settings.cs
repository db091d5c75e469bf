namespace MudClient.Model;

/// <summary>
/// Vocabulary for the layered settings system.
/// </summary>
public static class Settings
{
    public enum Provenance
    {
        Local,
        Inherited,
        Override,
    }

    /// <summary>Counts of settings by kind.</summary>
    public static IReadOnlyDictionary<string, int> Summarize(SettingsTree tree)
    {
        // The sorted dictionary returns kinds in key order, so the display order stays stable
        // whatever the item order.
        var counts = new SortedDictionary<string, int>();
        foreach (SettingsItem item in tree.Items)
        {
            // Kinds are lower-cased so that names differing only in case count as one key.
            string kind = item.Kind.ToString().ToLowerInvariant();
            // The first item of a kind reads the default 0 and stores 1.
            counts[kind] = counts.GetValueOrDefault(kind) + 1;
        }

        return counts;
    }
}
