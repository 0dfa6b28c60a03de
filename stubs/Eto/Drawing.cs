// Stand-in for Eto.Drawing: the value types the Parametric Blocks UI uses; nothing is drawn.
// Written for Parametric Blocks; not Picoe's code.
namespace Eto.Drawing;

public struct Size
{
    public Size(int width, int height) { Width = width; Height = height; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public struct Point
{
    public Point(int x, int y) { X = x; Y = y; }
    public int X { get; set; }
    public int Y { get; set; }
}

public struct Padding
{
    public Padding(int all) : this(all, all, all, all) { }
    public Padding(int horizontal, int vertical) : this(horizontal, vertical, horizontal, vertical) { }
    public Padding(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    public int Left { get; }
    public int Top { get; }
    public int Right { get; }
    public int Bottom { get; }
}

/// <summary>A colour of 0–1 components.</summary>
public struct Color
{
    public float R { get; set; }
    public float G { get; set; }
    public float B { get; set; }
    public float A { get; set; }
    public int Rb => (int)Math.Round(R * 255);
    public int Gb => (int)Math.Round(G * 255);
    public int Bb => (int)Math.Round(B * 255);
    public int Ab => (int)Math.Round(A * 255);

    public static Color FromArgb(int red, int green, int blue, int alpha = 255)
        => new() { R = red / 255f, G = green / 255f, B = blue / 255f, A = alpha / 255f };
}

public static class Colors
{
    public static Color Transparent => Color.FromArgb(0, 0, 0, 0);
}

public class Font
{
    public Font(float size, bool bold) { Size = size; Bold = bold; }
    public float Size { get; }
    public bool Bold { get; }
}

public static class SystemFonts
{
    /// <summary>
    /// Fixed at 9 points and regular here; Eto gives the platform's own default font.
    /// </summary>
    public static Font Default() => new(9, false);
    public static Font Bold(float size = 9) => new(size, true);
}

public class Image
{
    public Image(string name) { Name = name; }
    public string Name { get; }
}

public class Graphics
{
    /// <summary>
    /// An empty body, so nothing is painted; Eto's Graphics fills the rectangle on its drawing
    /// surface.
    /// </summary>
    public void FillRectangle(Color color, float x, float y, float width, float height) { }
}

public class PaintEventArgs : EventArgs
{
    public PaintEventArgs(Graphics graphics) { Graphics = graphics; }
    public Graphics Graphics { get; }
}
