/*
 * Round-trips a settings tree and a map through Cbor and MapCbor, and checks the null contract of
 * the Try* and Encode* members: truncated, padded, empty, unknown-kind or wrongly shaped input
 * decodes to null, and an item record the encoder has no case for encodes to null instead of
 * throwing.
 */
using System.Formats.Cbor;
using MudClient.Interop;
using MudClient.Model;

namespace MudClient.Tests;

public unsafe class CborTests
{
    /// <summary>
    /// ItemFields matches on the record type, not on Kind, so this type reaches its default branch;
    /// Encode catches the exception and answers null.
    /// </summary>
    private sealed record OddItem : SettingsItem
    {
        public override SettingsKind Kind => SettingsKind.Script;
    }

    /// <summary>
    /// Pointer types cannot be generic type arguments, so the pinned pointer travels as nint and
    /// each caller casts it back to byte*.
    /// </summary>
    private static T? Decode<T>(byte[] bytes, Func<nint, int, T?> decode)
    {
        fixed (byte* p = bytes)
        {
            return decode((nint)p, bytes.Length);
        }
    }

    [Fact]
    public void TreeRoundTripKeepsEveryItemKindAndField()
    {
        var tree = Samples.Tree();
        var back = Cbor.TryDecodeTree(Cbor.EncodeTree(tree)!)!;
        Assert.Equal(tree.Items.Count, back.Items.Count);
        foreach (var (sent, got) in tree.Items.Zip(back.Items))
        {
            // Record equality would compare the ClassPath lists by reference, and the decoder
            // builds a new array, so the paths are blanked here and compared element by element on
            // the next line.
            Assert.Equal(sent with { ClassPath = [] }, got with { ClassPath = [] });
            Assert.Equal(sent.ClassPath, got.ClassPath);
        }
        // A bare trigger checks the defaults: a null Name is written as CBOR null and read back as
        // null, and Enabled stays true.
        var item = Cbor.TryDecodeTree(Cbor.EncodeTree(new SettingsTree { Items = [new TriggerItem { Id = "t" }] })!)!.Items[0];
        Assert.Null(((TriggerItem)item).Name);
        Assert.True(item.Enabled);
    }

    [Fact]
    public void MapRoundTripKeepsZonesRoomsExitsLegendAndConfig()
    {
        // SourcePath, a false flag and a legend entry with no colour make the null and optional
        // branches of MapCbor part of the round trip.
        var map = Samples.Map() with { SourcePath = "/m.mdb", UseDescription = false, Legend = [new(null, "none")] };
        var back = Decode(MapCbor.EncodeMap(map)!, (p, n) => MapCbor.TryDecodeMap((byte*)p, n))!;
        Assert.Equal((map.Name, map.SourcePath), (back.Name, back.SourcePath));
        Assert.Equal(map.Zones, back.Zones);
        Assert.Equal(map.Rooms, back.Rooms);
        Assert.Equal(map.Exits, back.Exits);
        Assert.Equal(map.Legend, back.Legend);
        Assert.Equal(map.Config, back.Config);
    }

    [Fact]
    public void MalformedOrForeignDataDecodesToNull()
    {
        var tree = Cbor.EncodeTree(Samples.Tree())!;
        // A missing last byte makes the reader throw, while an extra byte leaves BytesRemaining
        // above zero; both give null.
        Assert.Null(Cbor.TryDecodeTree(tree[..^1]));
        Assert.Null(Cbor.TryDecodeTree([.. tree, 0x00]));
        Assert.Null(Cbor.TryDecodeTree([0xFF]));
        Assert.Null(Cbor.TryDecodeTree([]));
        // A well-formed tree whose only item has an unknown kind, so Parse throws FormatException
        // inside the decode.
        var writer = new CborWriter();
        writer.WriteStartMap(1);
        writer.WriteTextString("items");
        writer.WriteStartArray(1);
        writer.WriteStartMap(1);
        writer.WriteTextString("kind");
        writer.WriteTextString("gizmo");
        writer.WriteEndMap();
        writer.WriteEndArray();
        writer.WriteEndMap();
        Assert.Null(Cbor.TryDecodeTree(writer.Encode()));
        // Each of these decodes a well-formed value of the wrong shape, so a cast fails and the
        // decode gives null.
        Assert.Null(Decode(tree, (p, n) => Cbor.TryDecodeString((byte*)p, n)));
        Assert.Null(Decode(MapCbor.EncodeLegend([])!, (p, n) => MapCbor.TryDecodeMap((byte*)p, n)));
        Assert.Null(Decode(tree, (p, n) => MapCbor.TryDecodeZones((byte*)p, n)));
        Assert.Null(Cbor.EncodeItem(new OddItem()));
        Assert.Null(Cbor.EncodeTree(new SettingsTree { Items = [new OddItem()] }));
    }
}
