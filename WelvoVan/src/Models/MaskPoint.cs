/*
 * Holds one vertex of a freeform mask outline and an optional control point that curves the edge
 * leaving it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

public class MaskPoint
{
    public double X { get; set; }
    public double Y { get; set; }
    public bool HasControlPoint { get; set; }
    public double ControlX { get; set; }
    public double ControlY { get; set; }

    public MaskPoint() { }
    public MaskPoint(double x, double y) { X = x; Y = y; }
    /// <summary>
    /// Giving control coordinates also turns HasControlPoint on.
    /// </summary>
    public MaskPoint(double x, double y, double cx, double cy)
    {
        X = x; Y = y;
        HasControlPoint = true;
        ControlX = cx; ControlY = cy;
    }

    /// <summary>
    /// Clone copies all five values into a new instance, so later edits leave the original
    /// unchanged.
    /// </summary>
    public MaskPoint Clone() => new()
    {
        X = X, Y = Y, HasControlPoint = HasControlPoint,
        ControlX = ControlX, ControlY = ControlY
    };
}
