/*
 * Stand-in for ACadSharp's readers (see README). DxfReader reads an ASCII DXF: group code and
 * value lines in pairs, text as UTF-8 or else in the ANSI code page the header names, \U+XXXX
 * escapes decoded. From the TABLES section it takes the LAYER table (a negative colour means off,
 * flag 1 frozen, 420 a true colour); from BLOCKS each block's base point and entities; from
 * ENTITIES the model-space entities (67 = 1 marks paper space). LINE, CIRCLE, ARC, LWPOLYLINE,
 * TEXT, MTEXT and INSERT with its following ATTRIBs become their entity types; ATTDEF, VERTEX and
 * SEQEND give none, and any other type a plain Entity. DwgReader does not read binary DWG: it
 * throws NotSupportedException, whose message the preview shows.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO;

public sealed class DxfReader(Stream stream)
{
    public CadDocument Read()
    {
        var pairs = Pairs(Decode(stream));
        var doc = new CadDocument();
        var section = "";
        BlockRecord? block = null;
        Insert? owner = null;
        for (var i = 0; i < pairs.Count;)
        {
            if (pairs[i].Code != 0)
            {
                i++;
                continue;
            }
            var type = pairs[i].Value;
            var start = ++i;
            while (i < pairs.Count && pairs[i].Code != 0)
                i++;
            var r = pairs.GetRange(start, i - start);
            switch (type)
            {
                case "SECTION":
                    section = Text(r, 2) ?? "";
                    break;
                case "ENDSEC":
                    section = "";
                    break;
                case "LAYER" when section == "TABLES":
                    var layer = doc.Layer(Text(r, 2) ?? "0");
                    var index = (short)Number(r, 62, 7);
                    layer.IsOn = index >= 0;
                    layer.Color = ColorOf(r, Math.Abs(index));
                    layer.Flags = (LayerFlags)(int)Number(r, 70);
                    break;
                case "BLOCK" when section == "BLOCKS":
                    block = doc.Block(Text(r, 2) ?? "");
                    block.BasePoint = Point(r, 10);
                    break;
                case "ENDBLK":
                    block = null;
                    break;
                case "SEQEND":
                    owner = null;
                    break;
                default:
                    if (section is not ("ENTITIES" or "BLOCKS") || EntityOf(doc, type, r) is not { } e)
                        break;
                    if (e is AttributeEntity attr)
                        owner?.Attributes.Add(attr);
                    else if (block is not null)
                        block.Entities.Add(e);
                    else if (section == "ENTITIES" && Number(r, 67) == 0)
                        doc.Entities.Add(e);
                    if (e is Insert insert)
                        owner = insert;
                    break;
            }
        }
        return doc;
    }

    private static Entity? EntityOf(CadDocument doc, string type, List<(int Code, string Value)> r)
    {
        Entity? e = type switch
        {
            "LINE" => new Line { StartPoint = Point(r, 10), EndPoint = Point(r, 11) },
            "CIRCLE" => new Circle { Center = Point(r, 10), Radius = Number(r, 40) },
            "ARC" => new Arc { Center = Point(r, 10), Radius = Number(r, 40), StartAngle = Radians(r, 50), EndAngle = Radians(r, 51) },
            "LWPOLYLINE" => Polyline(r),
            "TEXT" => TextOf(new TextEntity(), r, 73),
            "ATTRIB" => TextOf(new AttributeEntity(), r, 74),
            "MTEXT" => new MText
            {
                InsertPoint = Point(r, 10),
                Height = Number(r, 40),
                // An x-axis direction (11, 21), when given, overrides the rotation angle.
                Rotation = Text(r, 11) is null ? Radians(r, 50) : Math.Atan2(Number(r, 21), Number(r, 11)),
                // Long texts come in 3-chunks before the final 1.
                Value = string.Concat(r.Where(p => p.Code is 1 or 3).Select(p => p.Value)),
            },
            "INSERT" => new Insert
            {
                Block = doc.Block(Text(r, 2) ?? ""),
                InsertPoint = Point(r, 10),
                XScale = Number(r, 41, 1),
                YScale = Number(r, 42, 1),
                Rotation = Radians(r, 50),
            },
            "ATTDEF" or "VERTEX" => null,
            _ => new Entity(),
        };
        e?.CopyFrom(new Entity
        {
            Layer = doc.Layer(Text(r, 8) ?? "0"),
            Color = ColorOf(r, (short)Number(r, 62, 256)),
            // 60 = 1 hides any entity; an attribute is also hidden by its flag 1.
            IsInvisible = Number(r, 60) == 1 || e is AttributeEntity && ((int)Number(r, 70) & 1) == 1,
        });
        return e;
    }

    private static TextEntity TextOf(TextEntity t, List<(int Code, string Value)> r, int verticalCode)
    {
        t.Value = Text(r, 1) ?? "";
        (t.InsertPoint, t.AlignmentPoint) = (Point(r, 10), Point(r, 11));
        (t.Height, t.Rotation) = (Number(r, 40), Radians(r, 50));
        t.HorizontalAlignment = (TextHorizontalAlignment)(int)Number(r, 72);
        t.VerticalAlignment = (TextVerticalAlignmentType)(int)Number(r, verticalCode);
        return t;
    }

    /// <summary>Each vertex starts at its 10; the 20 and 42 (bulge) after it belong to it.</summary>
    private static LwPolyline Polyline(List<(int Code, string Value)> r)
    {
        var p = new LwPolyline { IsClosed = ((int)Number(r, 70) & 1) == 1 };
        foreach (var (code, value) in r)
        {
            if (code == 10)
                p.Vertices.Add(new Vertex { Location = new XYZ(Parse(value), 0, 0) });
            else if (code == 20 && p.Vertices.Count > 0)
                p.Vertices[^1].Location = p.Vertices[^1].Location with { Y = Parse(value) };
            else if (code == 42 && p.Vertices.Count > 0)
                p.Vertices[^1].Bulge = Parse(value);
        }
        return p;
    }

    private static Color ColorOf(List<(int Code, string Value)> r, short index) =>
        Text(r, 420) is { } rgb ? Color.FromTrueColor((int)(long)Parse(rgb)) : new Color(index);

    private static string? Text(List<(int Code, string Value)> r, int code) =>
        r.FirstOrDefault(p => p.Code == code).Value;

    private static double Number(List<(int Code, string Value)> r, int code, double fallback = 0) =>
        Text(r, code) is { } value ? Parse(value) : fallback;

    private static double Radians(List<(int Code, string Value)> r, int code) => Number(r, code) * Math.PI / 180;

    private static XYZ Point(List<(int Code, string Value)> r, int code) =>
        new(Number(r, code), Number(r, code + 10), Number(r, code + 20));

    private static double Parse(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static List<(int Code, string Value)> Pairs(string text)
    {
        var lines = text.Split('\n');
        var pairs = new List<(int Code, string Value)>(lines.Length / 2);
        for (var i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i], out var code))
                throw new InvalidDataException($"不是文本格式的 DXF：第 {i + 1} 行应为组码，却是“{lines[i].Trim()}”。");
            var value = Regex.Replace(lines[i + 1].TrimEnd('\r'), @"\\U\+([0-9A-Fa-f]{4})",
                m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            // Text values (1, 3) keep their spaces; names and numbers are trimmed.
            pairs.Add((code, code is 1 or 3 ? value : value.Trim()));
        }
        return pairs;
    }

    private static string Decode(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        var latin = Encoding.Latin1.GetString(bytes);
        if (latin.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
            throw new NotSupportedException("暂不能预览二进制 DXF，请在 CAD 里另存为文本（ASCII）DXF。");
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Before DXF 2007 text is written in the drawing's ANSI code page ($DWGCODEPAGE).
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var page = Regex.Match(latin, @"\$DWGCODEPAGE\s+3\s+ANSI_(\d+)");
            return Encoding.GetEncoding(page.Success ? int.Parse(page.Groups[1].Value) : 1252).GetString(bytes);
        }
    }
}

/// <summary>Binary DWG is not read: Read always throws, and the preview shows the message.</summary>
public sealed class DwgReader
{
    public DwgReader(Stream stream)
    {
    }

    public CadDocument Read() =>
        throw new NotSupportedException("这个版本不预览 DWG 图纸，请用 CAD 打开。");
}
