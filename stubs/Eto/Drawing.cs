// Stand-in for Eto.Drawing: the value types the UI sets on controls (nothing is drawn).
namespace Eto.Drawing;

public readonly record struct Size(int Width, int Height);

public readonly record struct Padding(int Left, int Top, int Right, int Bottom)
{
    public Padding(int all) : this(all, all, all, all) { }

    public static implicit operator Padding(int all) => new(all);
}

/// <summary>
/// Components are ints from 0 to 255 here, while Eto's Color holds floats from 0 to 1.
/// </summary>
public readonly record struct Color(int R, int G, int B, int A)
{
    public static Color FromArgb(int red, int green, int blue, int alpha = 255) => new(red, green, blue, alpha);
}

public static class Colors
{
    public static Color White => Color.FromArgb(255, 255, 255);
    public static Color Gray => Color.FromArgb(128, 128, 128);
}

public enum SystemFont
{
    Default,
}

public class Font(SystemFont systemFont, float size)
{
    public SystemFont SystemFont { get; } = systemFont;
    public float Size { get; } = size;
}
