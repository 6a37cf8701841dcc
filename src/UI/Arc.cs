/*
 * Draws an open ring arc as a Path. Each assignment to SweepAngle clamps the value and rebuilds
 * Data from the current size, StrokeThickness and StartAngle. The constructor also builds it once.
 */
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace ObraNia.UI;

/// <summary>
/// Arco de anillo según un ángulo de barrido. Un barrido casi nulo no dibuja nada para arrancar del cero puro.
/// </summary>
public sealed class Arc : Path
{
    private double _sweep;

    public double SweepAngle
    {
        get => _sweep;
        // The cap below 360 keeps the start and end points apart. At a full 360 they would
        // coincide, and an arc segment between identical points draws nothing.
        set { _sweep = Math.Clamp(value, 0, 359.999); Redraw(); }
    }

    /// <summary>
    /// In degrees, with 0 pointing right. Screen y grows downward, so -90 starts the ring at the
    /// top.
    /// </summary>
    public double StartAngle { set; get; } = -90;

    public Arc() => Redraw();

    private void Redraw()
    {
        // An unset Width or Height is NaN and fails the > 0 test, so a 150 box is assumed.
        double width = Width > 0 ? Width : 150, height = Height > 0 ? Height : 150;
        // The radius is inset by half the stroke so the stroke stays inside the box: a 150 box
        // with stroke 10 gives r = 70.
        double r = Math.Min(width, height) / 2 - StrokeThickness / 2;
        double cx = width / 2, cy = height / 2;

        // A near-zero sweep clears Data so nothing is drawn, not even a dot.
        if (_sweep <= 0.01) { Data = null; return; }

        double a1 = StartAngle * Math.PI / 180.0, a2 = (StartAngle + _sweep) * Math.PI / 180.0;
        var p1 = new Point(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1));
        var p2 = new Point(cx + r * Math.Cos(a2), cy + r * Math.Sin(a2));
        // Two endpoints allow a short or a long arc, and this flag picks the long one. For
        // example, a sweep of 270 sets large to true.
        bool large = _sweep > 180;

        var fig = new PathFigure { StartPoint = p1, IsClosed = false };
        // Clockwise matches increasing angles on a screen whose y axis points down.
        fig.Segments!.Add(new ArcSegment { Point = p2, Size = new Size(r, r), IsLargeArc = large, SweepDirection = SweepDirection.Clockwise });

        var geom = new PathGeometry();
        geom.Figures!.Add(fig);
        Data = geom;
    }
}
