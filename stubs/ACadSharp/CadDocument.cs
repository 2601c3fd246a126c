/*
 * Stand-in for the ACadSharp library (see README), written only for what CadPreview calls. A
 * CadDocument holds the model-space entities that DxfReader read, with its layers and blocks
 * looked up by name, created on first mention so that the file's section order does not matter.
 * Color is an AutoCAD colour index (0 by block, 256 by layer) or a true colour; R, G and B of an
 * index come from the standard 256-colour palette, computed from its hue and shade.
 */
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace ACadSharp;

public sealed class CadDocument
{
    public List<Entity> Entities { get; } = [];
    private readonly Dictionary<string, Layer> _layers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BlockRecord> _blocks = new(StringComparer.OrdinalIgnoreCase);

    internal Layer Layer(string name) =>
        _layers.TryGetValue(name, out var layer) ? layer : _layers[name] = new Layer();

    internal BlockRecord Block(string name) =>
        _blocks.TryGetValue(name, out var block) ? block : _blocks[name] = new BlockRecord();
}

public readonly struct Color
{
    private readonly int _rgb;

    internal Color(short index) => Index = index;

    private Color(int rgb, bool trueColor) => (_rgb, IsTrueColor) = (rgb & 0xFFFFFF, trueColor);

    internal static Color FromTrueColor(int rgb) => new(rgb, true);

    public short Index { get; }
    public bool IsTrueColor { get; }
    public bool IsByBlock => !IsTrueColor && Index == 0;
    public bool IsByLayer => !IsTrueColor && Index == 256;
    public byte R => (byte)(Rgb >> 16);
    public byte G => (byte)(Rgb >> 8);
    public byte B => (byte)Rgb;

    private int Rgb => IsTrueColor ? _rgb : Index switch
    {
        >= 1 and <= 6 => Hsv(60 * (Index - 1), 1, 1),
        8 => 0x808080,
        9 => 0xC0C0C0,
        // 10..249: 24 hues 15° apart; even indices full, odd half saturation, five shades each.
        >= 10 and <= 249 => Hsv(Index / 10 * 15 - 15, Index % 2 == 0 ? 1 : 0.5, new[] { 1, 0.65, 0.5, 0.3, 0.15 }[Index % 10 / 2]),
        >= 250 and <= 255 => (int)(51 + (Index - 250) * 40.8) * 0x010101,
        _ => 0xFFFFFF,
    };

    private static int Hsv(double h, double s, double v)
    {
        int Channel(double n)
        {
            var k = (n + h / 60) % 6;
            return (int)(255 * v * (1 - s * Math.Max(0, Math.Min(k, Math.Min(4 - k, 1)))));
        }
        return Channel(5) << 16 | Channel(3) << 8 | Channel(1);
    }
}
