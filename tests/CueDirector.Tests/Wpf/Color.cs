namespace System.Windows.Media;

// Test-side stand-in for WPF's Color (src/Models/LightingDmx.cs names it; WPF can't load on Linux).
public struct Color
{
    public byte A, R, G, B;
    /// <summary>
    /// FromRgb always yields an opaque colour, with alpha fixed at 255.
    /// </summary>
    public static Color FromRgb(byte r, byte g, byte b) => new() { A = 255, R = r, G = g, B = b };
}
