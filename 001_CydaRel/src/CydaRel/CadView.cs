/*
 * Shows a DwgDrawing as a read-only preview that can be panned and zoomed. Setting Drawing builds
 * one frozen geometry per path colour and then calls Fit, which picks a scale and offsets that
 * centre the drawing's bounds in the control. OnRender draws the paths under a y-flipping matrix
 * and then places the text through ToScreen. Both use the same _scale, _offsetX and _offsetY, so
 * the two mappings must stay identical. Wheel zoom, left-drag pan and double-click refit each only
 * change those three fields and redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CydaRel.Core;

namespace CydaRel;

/// <summary>
/// Read-only CAD preview: vector paths first, then capped text.
/// </summary>
public sealed class CadView : FrameworkElement
{
    // Matches the app's dark surfaces.
    private static readonly Brush Background = Frozen(new SolidColorBrush(Color.FromRgb(0x21, 0x26, 0x2E)));
    private static readonly Brush HintBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x9A, 0xA4, 0xB2)));
    private static readonly Typeface Font = new("Microsoft YaHei UI");

    private DwgDrawing? _drawing;
    /// <summary>
    /// One stroke brush and one combined geometry per distinct path colour. BuildGeometry replaces
    /// the whole list each time the drawing changes.
    /// </summary>
    private List<(Brush Brush, Geometry Data)> _layers = new();
    /// <summary>
    /// Frozen brushes keyed by packed colour, shared by path layers and text. The cache is cleared
    /// whenever the drawing changes.
    /// </summary>
    private readonly Dictionary<uint, Brush> _brushes = new();
    /// <summary>
    /// _scale is screen pixels per world unit. The offsets are where world (0,0) lands on screen,
    /// with _offsetY applied after y is negated.
    /// </summary>
    private double _scale = 1, _offsetX, _offsetY;
    /// <summary>
    /// Last pointer position while dragging; null when no drag is in progress.
    /// </summary>
    private Point? _dragFrom;
    private string _message = "";
    /// <summary>
    /// Shown only when there is no drawing; an empty drawing shows its own fixed hint instead.
    /// </summary>
    public string Message { get => _message; set { _message = value; InvalidateVisual(); } }

    public DwgDrawing? Drawing
    {
        get => _drawing;
        // The geometry must be rebuilt before Fit, because Fit only sets the view and requests a
        // redraw.
        set { _drawing = value; BuildGeometry(); Fit(); }
    }

    public CadView()
    {
        ClipToBounds = true; Focusable = true; Cursor = Cursors.SizeAll;
        SizeChanged += (_, e) =>
        {
            // Fit does nothing useful at zero size, so the first real size after layout triggers
            // it. Later resizes keep the current zoom and pan.
            if (e.PreviousSize.Width <= 0 || e.PreviousSize.Height <= 0) Fit(); else InvalidateVisual();
        };
    }

    private void BuildGeometry()
    {
        _layers = new();
        _brushes.Clear();
        if (_drawing is null) return;

        foreach (var group in _drawing.Paths.GroupBy(p => p.ColorRgb))
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                foreach (var path in group)
                {
                    var p = path.Points;
                    // Points holds flat x,y pairs, so fewer than 4 values means no segment. For
                    // example, [0,0,10,5] starts at (0,0) and draws a line to (10,5).
                    if (p.Length < 4) continue;
                    ctx.BeginFigure(new Point(p[0], p[1]), isFilled: false, isClosed: path.Closed);
                    var pts = new List<Point>(p.Length / 2);
                    // The i + 1 bound drops a trailing odd value instead of reading past the
                    // array.
                    for (int i = 2; i + 1 < p.Length; i += 2) pts.Add(new Point(p[i], p[i + 1]));
                    ctx.PolyLineTo(pts, isStroked: true, isSmoothJoin: false);
                }
            }
            geometry.Freeze();
            _layers.Add((BrushOf(group.Key), geometry));
        }
    }

    private Brush BrushOf(uint rgb)
    {
        if (!_brushes.TryGetValue(rgb, out var brush))
        {
            // Colours are packed as 0xRRGGBB, and each byte cast keeps the low 8 bits. For
            // example, 0xFF8000 gives R=255, G=128, B=0.
            brush = Frozen(new SolidColorBrush(
                Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)));
            _brushes[rgb] = brush;
        }
        return brush;
    }

    /// <summary>Whole drawing visible, centred.</summary>
    public void Fit()
    {
        if (_drawing is null || ActualWidth <= 0 || ActualHeight <= 0) { InvalidateVisual(); return; }
        // The minimum extent keeps a single point or an axis-aligned line from dividing by zero.
        double w = Math.Max(_drawing.MaxX - _drawing.MinX, 1e-6);
        double h = Math.Max(_drawing.MaxY - _drawing.MinY, 1e-6);
        // The smaller ratio makes both axes fit. For an 800×600 control and a drawing spanning
        // 0..100 by 0..50, scale = min(8, 12) = 8, offsetX = 0 and offsetY = 500. World y=0 then
        // maps to 500 and y=50 to 100, centred vertically.
        _scale = Math.Min(ActualWidth / w, ActualHeight / h);
        _offsetX = (ActualWidth - w * _scale) / 2 - _drawing.MinX * _scale;
        _offsetY = (ActualHeight + h * _scale) / 2 + _drawing.MinY * _scale;
        InvalidateVisual();
    }

    // CAD world is y-up; screen is y-down.
    private Point ToScreen(double x, double y) => new(x * _scale + _offsetX, -y * _scale + _offsetY);

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

        // A null drawing shows Message; an empty one shows a fixed hint.
        if (_drawing is null || _drawing.IsEmpty)
        {
            var t = new FormattedText(_drawing?.IsEmpty == true ? "图纸里没有可显示的内容" : _message,
                System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                Font, 13, HintBrush, 1.0);
            // The position is clamped to 4 px so the hint stays visible in a control smaller than
            // the text.
            dc.DrawText(t, new Point(Math.Max((ActualWidth - t.Width) / 2, 4), Math.Max((ActualHeight - t.Height) / 2, 4)));
            return;
        }

        // Scale x, flip y and offset, the same mapping as ToScreen. Geometry is therefore in world
        // units here.
        dc.PushTransform(new MatrixTransform(_scale, 0, 0, -_scale, _offsetX, _offsetY));
        // The pen is sized in world units, so dividing by scale keeps strokes 1 pixel wide at any
        // zoom.
        double penWidth = 1.0 / _scale;
        foreach (var (brush, data) in _layers)
            dc.DrawGeometry(null, new Pen(brush, penWidth), data);
        dc.Pop();

        // Text last, on top of the geometry, skipping ones too small to be legible.
        var viewport = new Rect(-200, -50, ActualWidth + 400, ActualHeight + 100);
        int drawn = 0;
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var text in _drawing.Texts)
        {
            double pixelHeight = text.Height * _scale * 1.25;   // cap height → em size
            if (pixelHeight < 4) continue;                      // unreadable: skip entirely
            var at = ToScreen(text.X, text.Y);
            // Only the anchor point is tested. The viewport is widened by 200 px to each side and
            // 50 px above and below, so text anchored just off-screen can still reach into view.
            if (!viewport.Contains(at)) continue;

            var ft = new FormattedText(text.Text,
                System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                Font, Math.Min(pixelHeight, 400), BrushOf(text.ColorRgb), dpi);

            // Text is anchored at its baseline and may be rotated; match the DWG frame.
            double angleDeg = -text.Rotation * 180 / Math.PI;   // world y-up → screen y-down
            if (Math.Abs(angleDeg) > 0.01)
                dc.PushTransform(new RotateTransform(angleDeg, at.X, at.Y));
            // DrawText positions the top-left corner, so the baseline height is subtracted to put
            // the text's baseline on the anchor.
            dc.DrawText(ft, new Point(at.X, at.Y - ft.Baseline));
            if (Math.Abs(angleDeg) > 0.01) dc.Pop();

            // Caps the work per frame at about 4000 drawn texts; skipped texts don't count toward
            // the limit.
            if (++drawn > 4000) break;
        }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (_drawing is null) return;
        var at = e.GetPosition(this);
        // 1.25 and 0.8 are reciprocals, so one notch in followed by one notch out returns to the
        // same scale.
        double factor = e.Delta > 0 ? 1.25 : 0.8;
        // Keeps the world point under the cursor fixed. With the cursor at x=100, offsetX=0 and
        // factor 1.25, offsetX becomes 100 − 125 = −25.
        _offsetX = at.X - (at.X - _offsetX) * factor;
        _offsetY = at.Y - (at.Y - _offsetY) * factor;
        _scale *= factor;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        // The first click of the pair has already started a drag, which the button-up then ends.
        if (e.ClickCount == 2) { Fit(); return; }
        _dragFrom = e.GetPosition(this);
        // Capture keeps moves outside the control feeding the drag and guarantees that the
        // button-up arrives.
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // A lost mouse capture stops the pan even if _dragFrom is still set.
        if (_dragFrom is not { } from || !IsMouseCaptured) return;
        var now = e.GetPosition(this);
        _offsetX += now.X - from.X;
        _offsetY += now.Y - from.Y;
        _dragFrom = now;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        _dragFrom = null;
        ReleaseMouseCapture();
    }

    private static Brush Frozen(Brush brush) { brush.Freeze(); return brush; }
}
