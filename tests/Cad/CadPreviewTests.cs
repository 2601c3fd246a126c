/*
 * Each test builds DXF text from group-code/value pairs, writes it to its own temporary folder and
 * reads it back through CadPreview.Load. The assertions then check the paths, texts, bounds,
 * colours and skipped-entity count of the resulting DwgDrawing. Dxf always puts layer "0" with
 * colour 7 ahead of any layers the test adds, so entities on layer "0" always resolve. Load has to
 * write the file before CadPreview.Load reads it from that path.
 */
using System.Globalization;
using CydaRel.Core;

namespace CydaRel.Tests.Cad;

/// <summary>CadPreview.Load on DXF files written by each test (read through the ACadSharp stand-in).</summary>
public sealed class CadPreviewTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own "cad-" folder and no
    /// two tests share a file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cad-").FullName;

    /// <summary>
    /// The delete is recursive, so every DXF written by Load goes with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Group code / value pairs, one per line.</summary>
    private static string G(params object[] p) =>
        string.Concat(p.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture) + "\n"));

    /// <summary>
    /// The record gives the name (2), flags (70) and index colour (62). A negative colour marks the
    /// layer as off, and flag 1 marks it as frozen. The extra text goes after these, so a caller
    /// can add a true colour (420).
    /// </summary>
    private static string Layer(string name, int color, int flags = 0, string extra = "") =>
        G(0, "LAYER", 2, name, 70, flags, 62, color) + extra;

    /// <summary>
    /// The LAYER table always holds layer "0" with colour 7 ahead of the caller's layers, and the
    /// file ends with EOF after the ENTITIES section.
    /// </summary>
    private static string Dxf(string entities, string layers = "", string blocks = "") =>
        G(0, "SECTION", 2, "HEADER", 9, "$ACADVER", 1, "AC1027", 0, "ENDSEC")
        + G(0, "SECTION", 2, "TABLES", 0, "TABLE", 2, "LAYER") + Layer("0", 7) + layers + G(0, "ENDTAB", 0, "ENDSEC")
        + G(0, "SECTION", 2, "BLOCKS") + blocks + G(0, "ENDSEC")
        + G(0, "SECTION", 2, "ENTITIES") + entities + G(0, "ENDSEC", 0, "EOF");

    /// <summary>
    /// The extra text goes between the layer and the coordinates, so tests can give an entity its
    /// own colour (62) or visibility (60); z is always 0.
    /// </summary>
    private static string Line(double x1, double y1, double x2, double y2, string layer = "0", string extra = "") =>
        G(0, "LINE", 8, layer) + extra + G(10, x1, 20, y1, 30, 0, 11, x2, 21, y2, 31, 0);

    private DwgDrawing Load(string dxf, string name = "a.dxf")
    {
        var path = Path.Combine(_dir, name);
        // Each \n becomes \r\n, so the loader reads files with CRLF line ends.
        File.WriteAllText(path, dxf.Replace("\n", "\r\n"));
        return CadPreview.Load(path);
    }

    /// <summary>
    /// The comparison is to 6 decimal places, because arc and rotation points come from
    /// trigonometry and are not exact.
    /// </summary>
    private static void Near(double expected, double actual) => Assert.Equal(expected, actual, 6);

    [Fact]
    public void Load_Line_GivesOpenPathAndPaddedBounds_UnknownEntitySkipped()
    {
        // The POINT has no drawn form, so it adds nothing to Paths and only raises SkippedEntities
        // to 1.
        var d = Load(Dxf(Line(0, 0, 500, 0) + G(0, "POINT", 8, "0", 10, 3, 20, 3)));

        var path = Assert.Single(d.Paths);
        Assert.Equal([0, 0, 500, 0], path.Points);
        Assert.False(path.Closed);
        // The line takes colour 7 from layer "0", which is drawn white.
        Assert.Equal(0xFFFFFFu, path.ColorRgb);
        Assert.Equal(1, d.SkippedEntities);
        Assert.False(d.IsEmpty);
        // 4% of the 500 span on x, at least 1 unit on the flat y.
        (double, double, double, double) bounds = (d.MinX, d.MaxX, d.MinY, d.MaxY);
        Assert.Equal((-20.0, 520.0, -1.0, 1.0), bounds);
    }

    [Fact]
    public void Load_NothingVisible_IsEmptyWithUnitBounds()
    {
        // The text is a single space, so nothing is drawn and the bounds fall back to 0..1 on both
        // axes.
        var d = Load(Dxf(G(0, "TEXT", 8, "0", 10, 5, 20, 5, 40, 2, 1, " ")));

        Assert.True(d.IsEmpty);
        Assert.Equal((0.0, 1.0, 0.0, 1.0), (d.MinX, d.MaxX, d.MinY, d.MaxY));
    }

    [Fact]
    public void Load_ManyPoints_BoundsTakeQuantilesSoAnOutlierDoesNotStretchThem()
    {
        var vertices = string.Concat(Enumerable.Range(0, 300).Select(x => G(10, x, 20, 0)));
        // Group 90 gives 300 vertices and flag 0 leaves the polyline open. The zero-length line
        // adds two x values and two y values of 1e6 at the top of the sort.
        var d = Load(Dxf(G(0, "LWPOLYLINE", 8, "0", 90, 300, 70, 0) + vertices + Line(1e6, 1e6, 1e6, 1e6)));

        // 302 x values: sorted indices round(0.01·301) = 3 and round(0.99·301) = 298.
        var pad = (298 - 3) * 0.04;
        Near(3 - pad, d.MinX);
        Near(298 + pad, d.MaxX);
        // 300 of the 302 sorted y values are 0, so both quantiles are 0; the span is 0 and the
        // minimum pad of 1 applies.
        Assert.Equal((-1.0, 1.0), (d.MinY, d.MaxY));
    }

    [Fact]
    public void Load_ClosedPolylineWithBulge_InterpolatesTheArcAndCloses()
    {
        // A 10×10 square whose right side is a bulge-1 semicircle bulging out to x = 15.
        var d = Load(Dxf(G(0, "LWPOLYLINE", 8, "0", 90, 4, 70, 1,
            10, 0, 20, 0, 10, 10, 20, 0, 42, 1, 10, 10, 20, 10, 10, 0, 20, 10)));

        var path = Assert.Single(d.Paths);
        Assert.True(path.Closed);
        // Start, 3 corners, 7 points inside the semicircle and the wrap back to the start.
        Assert.Equal(12 * 2, path.Points.Length);
        Assert.Equal([0, 0, 10, 0], path.Points[..4]);
        // Points[10..11] hold point 5, the 4th of the 7 interior points and so the middle of the
        // arc. That is angle 0 from the centre (10,5) with radius 5, giving (15,5).
        Near(15, path.Points[10]);
        Near(5, path.Points[11]);
        Assert.Equal([10, 10, 0, 10, 0, 0], path.Points[^6..]);
    }

    [Fact]
    public void Load_ArcAndCircle_SegmentsFollowLength()
    {
        var d = Load(Dxf(
            G(0, "CIRCLE", 8, "0", 10, 0, 20, 0, 30, 0, 40, 100)
            + G(0, "ARC", 8, "0", 10, 0, 20, 0, 30, 0, 40, 10, 50, 0, 51, 90)
            + G(0, "ARC", 8, "0", 10, 0, 20, 0, 30, 0, 40, 1000, 50, 270, 51, 90)));

        var circle = d.Paths[0];
        Assert.True(circle.Closed);
        // The circle of radius 100 gives 31 points, starting at angle 0.
        Assert.Equal(31 * 2, circle.Points.Length);
        Assert.Equal([100, 0], circle.Points[..2]);
        // Length 15.7 gives the minimum of 8 segments, 9 points from 0° to 90°.
        var arc = d.Paths[1];
        Assert.False(arc.Closed);
        Assert.Equal(9 * 2, arc.Points.Length);
        // The arc starts at (10,0) at 0° and ends at (0,10) at 90°.
        Near(10, arc.Points[0]);
        Near(10, arc.Points[^1]);
        Near(0, arc.Points[^2]);
        // 270° to 90° runs counterclockwise through 0°; its length caps the segments at 96.
        var big = d.Paths[2];
        Assert.Equal(97 * 2, big.Points.Length);
        // Point 48 of the 97 is halfway along the 180° sweep, which is at 0°, so it lies at (1000,
        // 0).
        Near(1000, big.Points[96]);
        Near(0, big.Points[97]);
    }

    [Fact]
    public void Load_TextAndMText_PlaceEachLine()
    {
        var d = Load(Dxf(
            G(0, "TEXT", 8, "0", 10, 1, 20, 2, 30, 0, 40, 2.5, 50, 90, 1, "台面")
            + G(0, "TEXT", 8, "0", 10, 0, 20, 0, 30, 0, 40, 3, 1, "居中", 72, 1, 11, 50, 21, 5, 31, 0)
            + G(0, "MTEXT", 8, "0", 10, 0, 20, 100, 30, 0, 40, 10, 3, @"{\fSimSun|b0;\C1;第一行}\P\P")
            + G(1, @"第三\~行 \S1^2; \U+4E2D")));

        Assert.Equal(4, d.Texts.Count);
        var left = d.Texts[0];
        Assert.Equal((1.0, 2.0, 2.5, "台面"), (left.X, left.Y, left.Height, left.Text));
        Near(Math.PI / 2, left.Rotation);
        // Any other alignment is placed at the alignment point.
        Assert.Equal((50.0, 5.0, "居中"), (d.Texts[1].X, d.Texts[1].Y, d.Texts[1].Text));
        // Line i sits (i + 1)·1.4 heights below the insert point; the blank second line is dropped.
        Assert.Equal((0.0, 86.0, "第一行"), (d.Texts[2].X, d.Texts[2].Y, d.Texts[2].Text));
        Assert.Equal("第三 行 1/2 中", d.Texts[3].Text);
        // The third line has i = 2, so y = 100 − 3·1.4·10 = 58.
        Near(100 - 42, d.Texts[3].Y);
    }

    [Fact]
    public void Load_Insert_PlacesBlockByPointScaleAndRotation_WithVisibleAttributes()
    {
        // The block's base point is (5,0). Its ATTDEF is only a definition and never becomes a
        // text.
        var block = G(0, "BLOCK", 8, "0", 2, "B", 70, 0, 10, 5, 20, 0, 30, 0)
            + Line(5, 0, 15, 0) + G(0, "ATTDEF", 8, "0", 10, 0, 20, 0, 40, 1, 1, "定义", 2, "NO") + G(0, "ENDBLK");
        var d = Load(Dxf(
            G(0, "INSERT", 8, "0", 66, 1, 2, "B", 10, 100, 20, 50, 30, 0, 41, 2, 42, 2, 50, 90)
            + G(0, "ATTRIB", 8, "0", 10, 1, 20, 1, 40, 2, 1, "A-01", 2, "NO", 70, 0)
            + G(0, "ATTRIB", 8, "0", 10, 1, 20, 1, 40, 2, 1, "隐藏", 2, "X", 70, 1)
            + G(0, "SEQEND"),
            blocks: block));

        var line = Assert.Single(d.Paths).Points;
        // (5,0) is the base point; (15,0) is 10 from it, doubled and turned 90°.
        Near(100, line[0]);
        Near(50, line[1]);
        Near(100, line[2]);
        Near(70, line[3]);
        // The second ATTRIB has flag 70 = 1, so it is hidden and left out. The visible one keeps
        // its own position (1,1); the insert's scale and rotation are not applied to it.
        var attr = Assert.Single(d.Texts);
        Assert.Equal((1.0, 1.0, "A-01"), (attr.X, attr.Y, attr.Text));
    }

    [Fact]
    public void Load_BlockInsertingItself_StopsAtTheDepthLimit()
    {
        // The block holds a line and an insert of itself one unit up. Without the depth limit the
        // nesting would never end.
        var block = G(0, "BLOCK", 8, "0", 2, "R", 70, 0, 10, 0, 20, 0, 30, 0) + Line(0, 0, 1, 0)
            + G(0, "INSERT", 8, "0", 2, "R", 10, 0, 20, 1, 30, 0) + G(0, "ENDBLK");
        var d = Load(Dxf(G(0, "INSERT", 8, "0", 2, "R", 10, 0, 20, 0, 30, 0), blocks: block));

        // Depths 1..8 each add a line one unit higher; the insert at depth 8 is skipped.
        Assert.Equal(8, d.Paths.Count);
        Assert.Equal([0, 7, 1, 7], d.Paths[^1].Points);
        Assert.Equal(1, d.SkippedEntities);
    }

    [Theory]
    [InlineData(-1, 0, 0)] // layer off
    [InlineData(1, 1, 0)]  // layer frozen
    [InlineData(1, 0, 1)]  // entity invisible
    public void Load_HiddenLayerOrEntity_IsLeftOut_WithTheChildrenOfItsInsert(int layerColor, int layerFlags, int invisible)
    {
        var block = G(0, "BLOCK", 8, "0", 2, "B", 70, 0, 10, 0, 20, 0, 30, 0) + Line(0, 0, 1, 1) + G(0, "ENDBLK");
        // The insert on layer H holds a line on layer "0". That line is still dropped, because its
        // insert is hidden. Only the line on "0" outside the insert is kept.
        var d = Load(Dxf(
            Line(0, 0, 9, 9) + Line(0, 0, 2, 2, "H", G(60, invisible))
            + G(0, "INSERT", 8, "H", 60, invisible, 2, "B", 10, 5, 20, 5, 30, 0),
            Layer("H", layerColor, layerFlags), block));

        Assert.Equal([0, 0, 9, 9], Assert.Single(d.Paths).Points);
    }

    [Theory]
    [InlineData("", 1, "", 0xFF0000u)]                     // by layer: the layer's index colour
    [InlineData("", 1, "420\n1193046\n", 0x123456u)]       // by layer: the layer's true colour
    [InlineData("62\n3\n", 1, "", 0x00FF00u)]              // own index colour
    [InlineData("62\n0\n", 1, "", 0xFFFFFFu)]              // by block is drawn white
    [InlineData("62\n7\n", 1, "", 0xFFFFFFu)]              // index 7 is drawn white
    public void Load_Colours_ResolveByLayerIndexAndTrueColour(string entityColor, int layerColor, string layerTrue, uint expected)
    {
        // In the second case the layer's true colour 420 is chosen over its index colour 1.
        var d = Load(Dxf(Line(0, 0, 1, 1, "L", entityColor), Layer("L", layerColor, 0, layerTrue)));

        Assert.Equal(expected, Assert.Single(d.Paths).ColorRgb);
    }

    [Theory]
    [InlineData("missing.dxf", null, typeof(FileNotFoundException))]
    [InlineData("a.dwg", "AC1032 binary", typeof(NotSupportedException))]
    public void Load_MissingOrDwgFile_Throws(string name, string? content, Type expected)
    {
        var path = Path.Combine(_dir, name);
        // The .dwg case writes a file, so the error comes from the format and not from a missing
        // file.
        if (content is not null)
            File.WriteAllText(path, content);

        Assert.IsType(expected, Record.Exception(() => CadPreview.Load(path)));
    }
}
