/*
 * Stand-in for ACadSharp's entities (see README), with only the members CadPreview calls. Angles
 * are in radians. Arc and circle outlines, the plain lines of an MTEXT and the entities of an
 * exploded INSERT are computed from the data DxfReader read. Explode places each block entity
 * through one affine map: minus the block's base point, scale, rotation, plus the insert point,
 * then the map of any insert it is nested in. Under a non-uniform scale a circle or arc becomes a
 * polyline through its mapped outline, and a mirrored polyline's bulges change sign. Entity types
 * the reader does not produce are kept as small as compiles.
 */
using System.Text.RegularExpressions;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>An entity of a type the stand-in does not convert; CadPreview counts it as skipped.</summary>
public class Entity
{
    public Layer? Layer { get; internal set; }
    public Color Color { get; internal set; } = new(256);
    public bool IsInvisible { get; internal set; }

    internal virtual Entity Transformed(Affine m) => (Entity)MemberwiseClone();

    internal Entity CopyFrom(Entity e)
    {
        (Layer, Color, IsInvisible) = (e.Layer, e.Color, e.IsInvisible);
        return this;
    }
}

public class Line : Entity
{
    public XYZ StartPoint { get; internal set; }
    public XYZ EndPoint { get; internal set; }

    internal override Entity Transformed(Affine m)
    {
        var c = (Line)MemberwiseClone();
        (c.StartPoint, c.EndPoint) = (m.Map(StartPoint), m.Map(EndPoint));
        return c;
    }
}

public class Circle : Entity
{
    internal XYZ Center { get; set; }
    public double Radius { get; internal set; }

    /// <summary>precision 个等分点，不重复起点（闭合由调用方处理）。</summary>
    public virtual List<XYZ> PolygonalVertexes(int precision) =>
        Enumerable.Range(0, precision).Select(i => At(2 * Math.PI * i / precision)).ToList();

    private protected XYZ At(double angle) =>
        new(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z);

    internal override Entity Transformed(Affine m)
    {
        if (!m.Conformal)
        {
            var flat = (LwPolyline)new LwPolyline { IsClosed = this is not Arc }.CopyFrom(this);
            flat.Vertices.AddRange(PolygonalVertexes(64).Select(p => new Vertex { Location = m.Map(p) }));
            return flat;
        }
        var c = (Circle)MemberwiseClone();
        (c.Center, c.Radius) = (m.Map(Center), Radius * m.Scale);
        return c;
    }
}

public class Arc : Circle
{
    internal double StartAngle { get; set; }
    internal double EndAngle { get; set; }

    /// <summary>从起始角逆时针到终止角的张角，(0, 2π]。</summary>
    public double Sweep
    {
        get
        {
            var sweep = (EndAngle - StartAngle) % (2 * Math.PI);
            return sweep <= 0 ? sweep + 2 * Math.PI : sweep;
        }
    }

    /// <summary>precision 段，precision + 1 个点，含两端。</summary>
    public override List<XYZ> PolygonalVertexes(int precision) =>
        Enumerable.Range(0, precision + 1).Select(i => At(StartAngle + Sweep * i / precision)).ToList();

    internal override Entity Transformed(Affine m)
    {
        var t = base.Transformed(m);
        if (t is not Arc c)
            return t;
        // A mirror turns the counterclockwise run around, so the mapped angles swap.
        (c.StartAngle, c.EndAngle) = m.Det < 0
            ? (m.Angle(EndAngle), m.Angle(StartAngle))
            : (m.Angle(StartAngle), m.Angle(EndAngle));
        return c;
    }
}

public sealed class Vertex
{
    public XYZ Location { get; internal set; }
    public double Bulge { get; internal set; }
}

public class LwPolyline : Entity
{
    public List<Vertex> Vertices { get; private set; } = [];
    public bool IsClosed { get; internal set; }

    internal override Entity Transformed(Affine m)
    {
        var c = (LwPolyline)MemberwiseClone();
        c.Vertices = Vertices.Select(v => new Vertex { Location = m.Map(v.Location), Bulge = m.Det < 0 ? -v.Bulge : v.Bulge }).ToList();
        return c;
    }
}

public enum TextHorizontalAlignment { Left, Center, Right, Aligned, Middle, Fit }

public enum TextVerticalAlignmentType { Baseline, Bottom, Middle, Top }

public class TextEntity : Entity
{
    public string Value { get; internal set; } = "";
    public XYZ InsertPoint { get; internal set; }
    public XYZ AlignmentPoint { get; internal set; }
    public double Height { get; internal set; }
    public double Rotation { get; internal set; }
    public TextHorizontalAlignment HorizontalAlignment { get; internal set; }
    public TextVerticalAlignmentType VerticalAlignment { get; internal set; }

    internal override Entity Transformed(Affine m)
    {
        var c = (TextEntity)MemberwiseClone();
        (c.InsertPoint, c.AlignmentPoint) = (m.Map(InsertPoint), m.Map(AlignmentPoint));
        (c.Height, c.Rotation) = (Height * m.Scale, m.Angle(Rotation));
        return c;
    }
}

/// <summary>An INSERT's attribute (ATTRIB), placed like a text.</summary>
public class AttributeEntity : TextEntity;

public partial class MText : Entity
{
    internal string Value { get; set; } = "";
    public XYZ InsertPoint { get; internal set; }
    public double Height { get; internal set; }
    public double Rotation { get; internal set; }

    /// <summary>
    /// The text without its inline format codes, split at paragraph breaks (\P): escaped \\, \{ and
    /// \} stay as characters, \~ is a space, a stacked fraction \S1^2; reads 1/2, and font, height,
    /// colour and other codes up to their ';', underline/overline toggles and braces are dropped.
    /// </summary>
    public string[] GetPlainTextLines() => Codes().Replace(Value, m => m.Value switch
    {
        @"\P" => "\n",
        @"\~" => " ",
        _ when m.Groups[1].Success => m.Groups[1].Value,
        _ when m.Groups[2].Success => m.Groups[2].Value + "/" + m.Groups[3].Value,
        _ => "",
    }).Split('\n');

    [GeneratedRegex(@"\\([\\{}])|\\P|\\~|\\S([^;^/#]*)[\^/#]([^;]*);|\\[fFHCcTQWAp][^;]*;|\\[LlOoKkN]|[{}]")]
    private static partial Regex Codes();

    internal override Entity Transformed(Affine m)
    {
        var c = (MText)MemberwiseClone();
        (c.InsertPoint, c.Height, c.Rotation) = (m.Map(InsertPoint), Height * m.Scale, m.Angle(Rotation));
        return c;
    }
}

public class Insert : Entity
{
    internal BlockRecord? Block { get; set; }
    internal XYZ InsertPoint { get; set; }
    internal double XScale { get; set; } = 1;
    internal double YScale { get; set; } = 1;
    internal double Rotation { get; set; }
    /// <summary>Map of the inserts this one is nested in, identity at the top level.</summary>
    private Affine _outer = Affine.Identity;

    public List<AttributeEntity> Attributes { get; private set; } = [];

    /// <summary>The block's entities, copied into this insert's place (nested inserts stay inserts).</summary>
    public List<Entity> Explode()
    {
        if (Block is null)
            return [];
        var (cos, sin, b) = (Math.Cos(Rotation), Math.Sin(Rotation), Block.BasePoint);
        var m = new Affine(XScale * cos, XScale * sin, -YScale * sin, YScale * cos, 0, 0);
        m = (m with { E = InsertPoint.X - m.Map(b).X, F = InsertPoint.Y - m.Map(b).Y }).Then(_outer);
        return Block.Entities.Select(e => e.Transformed(m)).ToList();
    }

    internal override Entity Transformed(Affine m)
    {
        var c = (Insert)MemberwiseClone();
        c._outer = _outer.Then(m);
        c.Attributes = Attributes.Select(a => (AttributeEntity)a.Transformed(m)).ToList();
        return c;
    }
}

public interface IPolyline
{
    IEnumerable<Vertex> Vertices { get; }
    bool IsClosed { get; }
}

public class Ellipse : Entity
{
    public bool IsFullEllipse { get; }
    public List<XYZ> PolygonalVertexes(int precision) => [];
}

public class Spline : Entity
{
    public bool TryPolygonalVertexes(int precision, out List<XYZ> points)
    {
        points = [];
        return false;
    }
}

public class Leader : Entity
{
    public List<XYZ> Vertices { get; } = [];
}

public class Solid : Entity
{
    public XYZ FirstCorner { get; }
    public XYZ SecondCorner { get; }
    public XYZ ThirdCorner { get; }
    public XYZ FourthCorner { get; }
}

public class Dimension : Entity
{
    public BlockRecord? Block { get; }
}

public class Hatch : Entity
{
    public List<BoundaryPath> Paths { get; } = [];

    public sealed class BoundaryPath
    {
        public List<XY> GetPoints(int precision) => [];
    }
}

public class RasterImage : Entity
{
    public XYZ InsertPoint { get; }
    public XYZ UVector { get; }
    public XYZ VVector { get; }
    public XY Size { get; }
}

/// <summary>x' = A·x + C·y + E, y' = B·x + D·y + F.</summary>
internal readonly record struct Affine(double A, double B, double C, double D, double E, double F)
{
    public static readonly Affine Identity = new(1, 0, 0, 1, 0, 0);

    public double Det => A * D - B * C;
    public double Scale => Math.Sqrt(Math.Abs(Det));
    /// <summary>Angles and circles survive the map: equal-length, perpendicular column vectors.</summary>
    public bool Conformal =>
        Math.Abs(A * A + B * B - C * C - D * D) < 1e-9 * (A * A + B * B) && Math.Abs(A * C + B * D) < 1e-9 * (A * A + B * B);

    public XYZ Map(XYZ p) => new(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F, p.Z);

    /// <summary>The direction an angle's unit vector points to after the map.</summary>
    public double Angle(double a) => Math.Atan2(B * Math.Cos(a) + D * Math.Sin(a), A * Math.Cos(a) + C * Math.Sin(a));

    /// <summary>This map, then <paramref name="o"/>.</summary>
    public Affine Then(Affine o) => new(o.A * A + o.C * B, o.B * A + o.D * B, o.A * C + o.C * D, o.B * C + o.D * D,
        o.A * E + o.C * F + o.E, o.B * E + o.D * F + o.F);
}
