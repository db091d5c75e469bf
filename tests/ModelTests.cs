/*
 * Unit tests for the model types, each building values in place and asserting on them. They cover
 * the keys a CharacterSession derives from its slug and sharing flags, how it round-trips through
 * JSON, color equality and BGR decoding, preference lookups, MapConfig equality, direction
 * geometry, room script decoding, settings summaries, spell tokenizing and binary-file sniffing.
 * Only the Row helper is shared between tests.
 */
using System.Text.Json;
using MudClient.Model;

namespace MudClient.Tests;

public class ModelTests
{
    /// <summary>
    /// Id is "a1" so the tests can see where a key falls back to the Id when no usable slug is
    /// given.
    /// </summary>
    private static CharacterSession Row(string? slug = null) => new() { Id = "a1", Host = "h", Port = 1, Slug = slug };

    [Fact]
    public void CharacterSessionKeysFollowSlugAndInheritance()
    {
        // A slug of only whitespace counts as absent, so EffectiveSlug falls back to the Id "a1".
        Assert.Equal("a1", Row("  ").EffectiveSlug);
        var row = Row("aria");
        Assert.Equal(("aria", "aria"), (row.CoreSettingsKey, row.CoreMapKey));
        // With the shared map switched on but given a blank name, the map key is null rather than
        // falling back to the slug.
        Assert.Null((row with { UseSharedMap = true, SharedMapName = " " }).CoreMapKey);
        Assert.Equal("shared", (row with { UseSharedMap = true, SharedMapName = "shared" }).CoreMapKey);
        // An empty shared settings name likewise gives no base settings.
        Assert.Null((row with { UseSharedSettings = true, SharedSettingsName = "" }).BaseSettingsName);
        var inherits = row with { UseSharedSettings = true, SharedSettingsName = "base" };
        // Inheriting shared settings names the base separately while the character keeps its own
        // settings key.
        Assert.Equal(("base", "aria"), (inherits.BaseSettingsName, inherits.CoreSettingsKey));
    }

    [Fact]
    public void CharacterSessionJsonKeepsDefaultsAndLeavesDerivedValuesOut()
    {
        // Only three properties are present, so everything else must come from the type's
        // defaults, including nested Display.
        var row = JsonSerializer.Deserialize<CharacterSession>("""{"Id":"a1","Host":"h","Port":1}""")!;
        Assert.True(row.AutoOpenCaptureWindows && row.FloatOnTop && row.Display.SpellcheckInput);
        Assert.Equal(PromptMode.Standard, row.PromptMode);
        var json = JsonSerializer.Serialize(Row("aria") with { UseSharedSettings = true, SharedSettingsName = "b" });
        // Derived properties are left out of the JSON, and CoreSettingsKey is rebuilt from Slug
        // after the round trip.
        Assert.DoesNotContain("EffectiveSlug", json);
        Assert.DoesNotContain("BaseSettingsName", json);
        Assert.Equal("aria", JsonSerializer.Deserialize<CharacterSession>(json)!.CoreSettingsKey);
    }

    [Fact]
    public void ColorsCompareByKindAndDecodeBgr()
    {
        // Palette 3 and rgb(0,0,3) carry the same number but differ in kind, so they must not
        // compare equal.
        Assert.NotEqual(ColorRef.Palette(3), ColorRef.Rgb(0, 0, 3));
        Assert.True(ColorRef.Palette(7) == ColorRef.Palette(7));
        Assert.Equal(("#5", "rgb(255,0,0)"), (ColorRef.Palette(5).ToString(), ColorRef.Rgb(255, 0, 0).ToString()));
        // BGR puts red in the low byte: 0x030201 gives red 1, green 2, blue 3.
        Assert.Equal(new MapColor(255, 0, 0), MapColor.FromBgr(0x0000FF));
        Assert.Equal(new MapColor(1, 2, 3), MapColor.FromBgr(0x030201));
        // Any bit above the low 24 gives null, even bit 24 alone as in 0x01000000.
        Assert.Null(MapColor.FromBgr(0x1FFFFFFF));
        Assert.Null(MapColor.FromBgr(0x01000000));
    }

    [Fact]
    public void DisplayAndFontPrefsReadTheirOverrides()
    {
        // Two overrides: index 1 reads back, while index 2 (past the end), -1 and a default prefs
        // object all give null.
        var prefs = new DisplayPrefs { Ansi = ["#000", "#111"] };
        Assert.Equal("#111", prefs.AnsiOverride(1));
        Assert.Null(prefs.AnsiOverride(2));
        Assert.Null(prefs.AnsiOverride(-1));
        Assert.Null(new DisplayPrefs().AnsiOverride(0));
        // A family of only whitespace counts as empty, and setting Size, even to 0, makes the font
        // non-empty.
        Assert.True(new FontPref { Family = " " }.IsEmpty);
        Assert.False(new FontPref { Size = 0 }.IsEmpty);
        Assert.False(new FontPref { Family = "Mono" }.IsEmpty);
    }

    [Fact]
    public void MapConfigEqualityComparesListsByContent()
    {
        Assert.Equal(new MapConfig(), new MapData().Config);
        // The lists are built two different ways, as List<string> and as a collection expression,
        // so equality and hash codes must go by content.
        var a = new MapData { FailurePatterns = new List<string> { "x" }, MovePrefixes = ["go "] }.Config;
        var b = new MapConfig { FailurePatterns = ["x"], MovePrefixes = new List<string> { "go " } };
        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.NotEqual(a, b with { MovePrefixes = ["walk "] });
        Assert.NotEqual(a, b with { LookCommand = "l" });
    }

    [Fact]
    public void MapGeometryGivesVectorsNamesAndOpposites()
    {
        // Horizontal steps are 200 and vertical ones 100; NE has y -200, so north is negative y.
        Assert.Equal((200, -200, 0), Direction.NE.UnitVector());
        Assert.Equal((0, 0, -100), Direction.D.UnitVector());
        Assert.Equal((0, 0, 0), Direction.Special.UnitVector());
        Assert.Equal(("sw", "southwest"), (Direction.SW.Abbrev(), Direction.SW.FullName()));
        Assert.Equal(("out", "named"), (Direction.Out.Abbrev(), Direction.Special.FullName()));
        Assert.Equal(Direction.SE, Direction.NW.Opposite());
        Assert.Equal(Direction.D, Direction.U.Opposite());
        Assert.Null(Direction.Out.Opposite());
    }

    [Fact]
    public void RoomScriptDecodesFirstAllAndWalkRecords()
    {
        Assert.Equal(("", ""), RoomScript.Decode(""));
        // The unknown kind "x" is ignored, and "Walk" with no text separator yields an empty walk.
        Assert.Equal(("say hi", ""), RoomScript.Decode("x\u001Ey\u001Dall\u001Esay hi\u001DWalk"));
        // Kinds match case-insensitively, and the first All record wins over the later "b".
        Assert.Equal(("a", "w"), RoomScript.Decode("All\u001Ea\u001DWALK\u001Ew\u001DAll\u001Eb"));
    }

    [Fact]
    public void SummarizeCountsKindsInNameOrder()
    {
        // A second ClassItem is appended to the sample tree, so "class" counts 2 while the keys
        // still come out sorted by name.
        var counts = Settings.Summarize(Samples.Tree() with { Items = [.. Samples.Tree().Items, new ClassItem()] });
        Assert.Equal(["alias", "button", "class", "key", "menu", "script", "trigger", "variable"], counts.Keys);
        Assert.Equal(2, counts["class"]);
    }

    [Fact]
    public void SpellTokenizerSkipsFirstWordsSigilsCapsAndCommands()
    {
        // "Cast" and "use" begin their lines, "ORC" is all capitals, "@target" has a sigil, the
        // "#cast" line is a command and "mana2" holds a digit, so none of them is reported.
        var text = "Cast fireball at ORC, @target and don't\n  #cast heal now\nuse mana2 shield";
        var tokens = SpellTokenizer.Tokenize(text);
        Assert.Equal(["fireball", "and", "don't", "shield"], tokens.Select(t => t.Text));
        var shield = tokens[^1];
        // Start is an offset into the whole text, not into the line.
        Assert.Equal(text.IndexOf("shield"), shield.Start);
        // The apostrophe counts toward the length: "don't" is 5.
        Assert.Equal(5, tokens[2].Length);
        Assert.Empty(SpellTokenizer.Tokenize(""));
    }

    [Fact]
    public void BinaryMudNeedsNulAndMarkerWithinSixteenBytes()
    {
        static byte[] Bytes(string s) => System.Text.Encoding.Latin1.GetBytes(s);
        // The input starts with NUL and has the "#;@!%" marker inside the first 16 bytes.
        Assert.True(ClassStates.IsBinaryMud(Bytes("\0abc#;@!%xxxxxxxxxx")));
        Assert.False(ClassStates.IsBinaryMud(Bytes("Xabc#;@!%xxxxxxxxxx")));
        // Here the marker begins at byte 16, just past the window.
        Assert.False(ClassStates.IsBinaryMud(Bytes("\0abcdefghijklmno#;@!%x")));
        // A six-byte input with the marker right after the NUL is still rejected.
        Assert.False(ClassStates.IsBinaryMud(Bytes("\0#;@!%")));
    }
}
