/*
 * Reads a DWG or DXF file with ACadSharp and flattens its model-space entities into plain
 * polylines, stored as alternating x,y coordinates, and positioned text, each with a packed RGB
 * color. Load parses the whole file, then passes each top-level entity to Add. Add recurses into
 * block inserts and dimension blocks up to a fixed depth. ComputeBounds then sets the view extent
 * from everything collected. Entities that are unsupported, nested too deep or that throw during
 * conversion are not fatal and only raise SkippedEntities, while cancellation always propagates.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace CydaRel.Core;

/// <summary>一段折线：x,y 交替的模型坐标，颜色为最终显示用的 RGB。</summary>
public sealed record DwgPath(double[] Points, uint ColorRgb, bool Closed);

/// <summary>文字：插入点 + 字高 + 旋转角（弧度）+ 显示颜色。</summary>
public sealed record DwgText(double X, double Y, double Height, double Rotation, string Text, uint ColorRgb);

public sealed class DwgDrawing
{
    public List<DwgPath> Paths { get; } = [];
    public List<DwgText> Texts { get; } = [];

    /// <summary>模型空间范围（任何一个对象都没有时给 0,0,1,1）。</summary>
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MaxX { get; set; } = 1;
    public double MaxY { get; set; } = 1;

    public int SkippedEntities { get; set; }

    public bool IsEmpty => Paths.Count == 0 && Texts.Count == 0;
}

/// <summary>DWG/DXF 预览：把图纸里的对象拆成折线和文字，供绘制端直接画。</summary>
public static class CadPreview
{
    public const long MaxFileBytes = 60L * 1024 * 1024;
    /// <summary>
    /// Recursion limit for inserts and dimension blocks; a child at this depth is counted as
    /// skipped instead of expanded, so recursion stays bounded however blocks nest.
    /// </summary>
    private const int MaxDepth = 8;
    /// <summary>
    /// Soft cap on paths plus texts, checked only between top-level entities, so one large insert
    /// can push the total past it before the loop stops.
    /// </summary>
    private const int MaxPrimitives = 400000;

    public static DwgDrawing Load(string path, CancellationToken cancel = default)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("找不到文件", path);
        if (info.Length > MaxFileBytes)
            throw new InvalidOperationException($"文件太大（{info.Length / 1024 / 1024} MB），不做预览，请用 CAD 打开。");

        CadDocument doc;
        // Read-only with ReadWrite and Delete sharing, so a drawing held open by another program
        // can still be previewed; the stream is closed before any entity is converted.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            doc = string.Equals(info.Extension, ".dxf", StringComparison.OrdinalIgnoreCase)
                ? new DxfReader(stream).Read()
                : new DwgReader(stream).Read();
        }

        var drawing = new DwgDrawing();
        foreach (var entity in doc.Entities)
        {
            cancel.ThrowIfCancellationRequested();
            Add(drawing, entity, 0, cancel);
            if (drawing.Paths.Count + drawing.Texts.Count > MaxPrimitives)
                break;
        }
        ComputeBounds(drawing);
        return drawing;
    }

    private static void Add(DwgDrawing d, Entity e, int depth, CancellationToken cancel)
    {
        // Returning here for an off or frozen layer also hides every child of a hidden insert,
        // because the children are only reached through this call.
        if (e.IsInvisible || !Visible(e.Layer))
            return;
        var color = ColorOf(e);
        try
        {
            switch (e)
            {
                case Line line:
                    d.Paths.Add(new DwgPath(
                        [line.StartPoint.X, line.StartPoint.Y, line.EndPoint.X, line.EndPoint.Y], color, false));
                    break;
                case LwPolyline lw:
                    d.Paths.Add(new DwgPath(LwPoints(lw), color, lw.IsClosed));
                    break;
                case Arc arc:
                    // Segment count follows arc length, radius times absolute sweep, so larger
                    // arcs get smoother outlines within the 8 to 96 range.
                    d.Paths.Add(Poly(arc.PolygonalVertexes(Segments(arc.Radius * Math.Abs(arc.Sweep))), color, false));
                    break;
                case Circle circle:
                    d.Paths.Add(Poly(circle.PolygonalVertexes(Segments(circle.Radius * 2 * Math.PI)), color, true));
                    break;
                case Ellipse ellipse:
                    d.Paths.Add(Poly(ellipse.PolygonalVertexes(64), color, ellipse.IsFullEllipse));
                    break;
                case Spline spline:
                    if (spline.TryPolygonalVertexes(64, out var splinePoints))
                        d.Paths.Add(Poly(splinePoints, color, false));
                    break;
                case IPolyline poly:
                    d.Paths.Add(Poly(poly.Vertices.Select(v => ToXyz(v.Location)).ToList(), color, poly.IsClosed));
                    break;
                case Leader leader:
                    d.Paths.Add(Poly(leader.Vertices.ToList(), color, false));
                    break;
                case Solid solid:
                    // Corners are visited first, second, fourth, third, so the closed outline runs
                    // around the quad rather than across it.
                    d.Paths.Add(Poly(new List<XYZ> { solid.FirstCorner, solid.SecondCorner, solid.FourthCorner, solid.ThirdCorner }, color, true));
                    break;
                case TextEntity text:
                    if (string.IsNullOrWhiteSpace(text.Value))
                        break;
                    var at = text.HorizontalAlignment == TextHorizontalAlignment.Left
                             && text.VerticalAlignment == TextVerticalAlignmentType.Baseline
                        ? text.InsertPoint
                        : text.AlignmentPoint;
                    d.Texts.Add(new DwgText(at.X, at.Y, text.Height, text.Rotation, text.Value, color));
                    break;
                case MText mtext:
                    var lines = mtext.GetPlainTextLines();
                    for (var i = 0; i < lines.Length; i++)
                    {
                        if (string.IsNullOrWhiteSpace(lines[i]))
                            continue;
                        var offset = mtext.Height * (i + 1) * 1.4;
                        var cos = Math.Cos(mtext.Rotation);
                        var sin = Math.Sin(mtext.Rotation);
                        d.Texts.Add(new DwgText(mtext.InsertPoint.X + offset * sin, mtext.InsertPoint.Y - offset * cos,
                            mtext.Height, mtext.Rotation, lines[i], color));
                    }
                    break;
                case Dimension dim:
                    // Dimensions are drawn from their block's entities; with no block, or at the
                    // depth limit, the dimension only counts as skipped.
                    if (dim.Block is null || depth >= MaxDepth)
                    {
                        d.SkippedEntities++;
                        break;
                    }
                    foreach (var child in dim.Block.Entities)
                        Add(d, child, depth + 1, cancel);
                    break;
                case Insert insert:
                    if (depth >= MaxDepth)
                    {
                        d.SkippedEntities++;
                        break;
                    }
                    cancel.ThrowIfCancellationRequested();
                    foreach (var child in insert.Explode())
                        Add(d, child, depth + 1, cancel);
                    foreach (var attr in insert.Attributes)
                    {
                        if (!attr.IsInvisible && !string.IsNullOrWhiteSpace(attr.Value))
                            d.Texts.Add(new DwgText(attr.InsertPoint.X, attr.InsertPoint.Y, attr.Height, attr.Rotation, attr.Value, ColorOf(attr)));
                    }
                    break;
                case Hatch hatch:
                    foreach (var boundary in hatch.Paths)
                    {
                        var points = boundary.GetPoints(32).ToList();
                        if (points.Count > 1)
                            d.Paths.Add(Poly(points.Select(p => new XYZ(p.X, p.Y, 0)).ToList(), color, true));
                    }
                    break;
                case RasterImage image:
                    var origin = image.InsertPoint;
                    // Draws only the image's frame, the pixel size stretched along its U and V
                    // vectors, never its contents.
                    var u = image.UVector * image.Size.X;
                    var v = image.VVector * image.Size.Y;
                    d.Paths.Add(Poly(new List<XYZ> { origin, origin + u, origin + u + v, origin + v }, color, true));
                    break;
                default:
                    d.SkippedEntities++;
                    break;
            }
        }
        catch (Exception) when (!cancel.IsCancellationRequested)
        {
            // Reached only while cancellation has not been requested, so a failing entity is
            // counted and the walk continues. Once cancellation is requested the filter fails, and
            // any exception, including the cancellation itself, leaves Load.
            d.SkippedEntities++;
        }
    }

    private static bool Visible(Layer? layer) =>
        layer is null || layer.IsOn && !layer.Flags.HasFlag(LayerFlags.Frozen);

    /// <summary>随层取图层色；随块、未定色、索引 0/7（黑/白）统一按白色画。</summary>
    private static uint ColorOf(Entity e)
    {
        // ByLayer is resolved through the entity's layer once. A color still ByLayer or ByBlock
        // after that, or index 0 or 7, is drawn white. Otherwise R, G, B are packed into one
        // value, e.g. 255, 128, 0 gives 0xFF8000.
        var color = e.Color;
        if (color.IsByLayer && e.Layer is not null)
            color = e.Layer.Color;
        if (color.IsByBlock || color.IsByLayer || (!color.IsTrueColor && color.Index is 0 or 7))
            return 0xFFFFFF;
        return (uint)color.R << 16 | (uint)color.G << 8 | color.B;
    }

    private static XYZ ToXyz(object location) => location switch
    {
        XYZ xyz => xyz,
        XY xy => new XYZ(xy.X, xy.Y, 0),
        _ => default,
    };

    /// <summary>
    /// One segment per 20 drawing units, clamped to 8..96: a circle of radius 100 (length ≈ 628)
    /// gets 31, one of radius 10 (≈ 63) gets 3, raised to 8.
    /// </summary>
    private static int Segments(double length) => Math.Clamp((int)(length / 20), 8, 96);

    private static DwgPath Poly(IReadOnlyList<XYZ> points, uint color, bool closed)
    {
        var coords = new double[points.Count * 2];
        for (var i = 0; i < points.Count; i++)
        {
            coords[i * 2] = points[i].X;
            coords[i * 2 + 1] = points[i].Y;
        }
        return new DwgPath(coords, color, closed);
    }

    /// <summary>轻量多段线的顶点；带凸度（bulge）的段插值成圆弧。</summary>
    private static double[] LwPoints(LwPolyline p)
    {
        var vertices = p.Vertices;
        var result = new List<double>(vertices.Count * 2);
        var count = vertices.Count;
        // An open polyline with n vertices has n-1 segments; a closed one has n, the last wrapping
        // back to vertex 0 through the modulo below.
        var segmentCount = p.IsClosed ? count : count - 1;
        if (count == 0)
            return [];
        result.Add(vertices[0].Location.X);
        result.Add(vertices[0].Location.Y);
        for (var i = 0; i < segmentCount; i++)
        {
            var start = vertices[i].Location;
            var end = vertices[(i + 1) % count].Location;
            var bulge = vertices[i].Bulge;
            if (Math.Abs(bulge) > 1e-9)
            {
                // Bulge is the tangent of a quarter of the included angle, so 4·atan(bulge) is the
                // signed sweep; positive sweeps counterclockwise, and a bulge of 1 gives π, a
                // semicircle.
                var angle = 4 * Math.Atan(bulge);
                var chord = Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y));
                // Coincident endpoints would divide by zero below, so such a segment is skipped
                // entirely and its end point is not appended.
                if (chord < 1e-12)
                    continue;
                // Example: a bulge of 1 with a chord of 10 gives radius 10/(2·sin(π/2)) = 5 and
                // toCenter 5/tan(π/2) ≈ 0. The center is then the chord midpoint, otherwise offset
                // along the chord's left normal by the signed toCenter.
                var radius = chord / (2 * Math.Abs(Math.Sin(angle / 2)));
                var toCenter = chord / 2 / Math.Tan(angle / 2);
                var cx = (start.X + end.X) / 2 - (end.Y - start.Y) / chord * toCenter;
                var cy = (start.Y + end.Y) / 2 + (end.X - start.X) / chord * toCenter;
                var startAngle = Math.Atan2(start.Y - cy, start.X - cx);
                // Adds interior points only, s from 1 to steps-1, since the end point is appended
                // after the loop; the semicircle above (length ≈ 15.7) gets 8 steps and 7 interior
                // points.
                for (int steps = Segments(radius * Math.Abs(angle)), s = 1; s < steps; s++)
                {
                    var a = startAngle + angle * s / steps;
                    result.Add(cx + radius * Math.Cos(a));
                    result.Add(cy + radius * Math.Sin(a));
                }
            }
            result.Add(end.X);
            result.Add(end.Y);
        }
        return result.ToArray();
    }

    /// <summary>点多时按 1%/99% 分位取范围（个别离群点不把图压小），四周再留 4% 边。</summary>
    private static void ComputeBounds(DwgDrawing d)
    {
        var xs = new List<double>();
        var ys = new List<double>();
        foreach (var path in d.Paths)
        {
            for (var i = 0; i + 1 < path.Points.Length; i += 2)
            {
                xs.Add(path.Points[i]);
                ys.Add(path.Points[i + 1]);
            }
        }
        foreach (var text in d.Texts)
        {
            xs.Add(text.X);
            ys.Add(text.Y);
        }
        if (xs.Count == 0)
        {
            d.MinX = d.MinY = 0;
            d.MaxX = d.MaxY = 1;
            return;
        }
        xs.Sort();
        ys.Sort();
        // Up to 200 values use the exact min and max; above that, the 1% and 99% quantiles. With
        // 1001 values, Q picks sorted indices round(0.01·1000) = 10 and 990.
        var (lo, hi) = xs.Count <= 200 ? (0.0, 1.0) : (0.01, 0.99);
        d.MinX = Q(xs, lo);
        d.MaxX = Q(xs, hi);
        d.MinY = Q(ys, lo);
        d.MaxY = Q(ys, hi);
        // Padding is 4% of the span but at least 1 unit: a span of 500 gets 20 on each side, a
        // single point gets 1.
        var padX = Math.Max((d.MaxX - d.MinX) * 0.04, 1);
        var padY = Math.Max((d.MaxY - d.MinY) * 0.04, 1);
        d.MinX -= padX;
        d.MaxX += padX;
        d.MinY -= padY;
        d.MaxY += padY;

        static double Q(List<double> list, double q) =>
            list[(int)Math.Clamp(Math.Round(q * (list.Count - 1)), 0, list.Count - 1)];
    }
}
