using System.Windows;
using System.Windows.Media;

namespace WelvoVan.Controls;

/// <summary>The keyframe diamond the track controls draw, centred on (0, 0) and shared frozen.</summary>
public static class KeyframeTiles
{
    public static readonly Geometry SharedGeometry = CreateDiamond(5.0);

    private static Geometry CreateDiamond(double half)
    {
        var figure = new PathFigure { StartPoint = new Point(0, -half), IsClosed = true, IsFilled = true };
        figure.Segments.Add(new PolyLineSegment(new[] { new Point(half, 0), new Point(0, half), new Point(-half, 0) }, true));
        var geometry = new PathGeometry(new[] { figure });
        geometry.Freeze();
        return geometry;
    }
}
