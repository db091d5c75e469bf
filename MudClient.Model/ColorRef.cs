namespace MudClient.Model;

/// <summary>
/// A foreground or background color as a source color reference: either a
/// palette index the destination palette maps (a named color is just its index)
/// or a literal RGB truecolor value. An index is stored exactly as the source
/// numbers it — re-mapping it through a different palette happens only at
/// conversion, never by editing the stored index.
/// </summary>
public readonly struct ColorRef : IEquatable<ColorRef>
{
    /// <summary>True for an RGB truecolor value, false for a palette index.</summary>
    public bool IsRgb { get; }
    /// <summary>The palette index; meaningful only when not <see cref="IsRgb"/>.</summary>
    public byte Index { get; }
    /// <summary>The red component; meaningful only when <see cref="IsRgb"/>.</summary>
    public byte R { get; }
    /// <summary>The green component; meaningful only when <see cref="IsRgb"/>.</summary>
    public byte G { get; }
    /// <summary>The blue component; meaningful only when <see cref="IsRgb"/>.</summary>
    public byte B { get; }

    /// <summary>
    /// The factories zero the fields a kind doesn't use, so equality and hashing can compare all
    /// five fields. Palette(3) and Rgb(0,0,3) still differ through IsRgb.
    /// </summary>
    private ColorRef(bool isRgb, byte index, byte r, byte g, byte b)
    {
        IsRgb = isRgb;
        Index = index;
        R = r;
        G = g;
        B = b;
    }

    /// <summary>A palette index, stored exactly as the source numbers it.</summary>
    public static ColorRef Palette(byte index) => new(false, index, 0, 0, 0);

    /// <summary>An RGB truecolor value.</summary>
    public static ColorRef Rgb(byte r, byte g, byte b) => new(true, 0, r, g, b);

    /// <inheritdoc />
    public bool Equals(ColorRef other) =>
        IsRgb == other.IsRgb && Index == other.Index && R == other.R && G == other.G && B == other.B;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is ColorRef other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(IsRgb, Index, R, G, B);

    /// <summary>
    /// Equality is value-based, so two Palette(7) values are equal. ToString renders Palette(5) as
    /// "#5" and Rgb(255,0,0) as "rgb(255,0,0)".
    /// </summary>
    public static bool operator ==(ColorRef a, ColorRef b) => a.Equals(b);
    public static bool operator !=(ColorRef a, ColorRef b) => !a.Equals(b);

    /// <inheritdoc />
    public override string ToString() => IsRgb ? $"rgb({R},{G},{B})" : $"#{Index}";
}
