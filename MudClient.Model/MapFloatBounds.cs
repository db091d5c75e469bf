namespace MudClient.Model;

/// <summary>Axis-aligned rectangle in float64 coordinate space.</summary>
public sealed record MapFloatBounds(double X, double Y, double Width, double Height);
