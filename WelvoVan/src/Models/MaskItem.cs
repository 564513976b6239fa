/*
 * Holds one editable mask shape whose fields become change-notifying properties through the
 * toolkit's ObservableProperty source generator. The X, Y, Width and Height bounds can be set
 * directly or recomputed from the point list, and Clone produces an independent copy under a fresh
 * Id.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

public partial class MaskItem : ObservableObject
{
    [ObservableProperty]
    private string _id = Guid.NewGuid().ToString(MaskItemDefaults.IdFormat);

    [ObservableProperty]
    private string _name = MaskItemDefaults.Name;

    [ObservableProperty]
    private MaskShapeType _shapeType;

    [ObservableProperty]
    private bool _isInverted;

    [ObservableProperty]
    private double _x;

    [ObservableProperty]
    private double _y;

    [ObservableProperty]
    private double _width = 200;

    [ObservableProperty]
    private double _height = 150;

    [ObservableProperty]
    private double _rotation;

    [ObservableProperty]
    private double _feather;

    [ObservableProperty]
    private double _cornerRadius;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isEditingName;

    [ObservableProperty]
    private List<MaskPoint> _points = new();

    /// <summary>
    /// Sets the bounding box from the points, counting a point's control coordinates too when
    /// HasControlPoint is set. For example, a point at X 10 with ControlX 40 widens the box to span
    /// 10 through 40.
    /// </summary>
    public void UpdateBoundsFromPoints()
    {
        // With no points, the existing bounds are kept rather than collapsing to zero.
        if (Points == null || Points.Count == 0)
            return;

        var minX = Points.Min(point => point.HasControlPoint ? Math.Min(point.X, point.ControlX) : point.X);
        var maxX = Points.Max(point => point.HasControlPoint ? Math.Max(point.X, point.ControlX) : point.X);
        var minY = Points.Min(point => point.HasControlPoint ? Math.Min(point.Y, point.ControlY) : point.Y);
        var maxY = Points.Max(point => point.HasControlPoint ? Math.Max(point.Y, point.ControlY) : point.Y);

        X = Math.Round(minX, 1);
        Y = Math.Round(minY, 1);
        // Each side is clamped to at least 1 before rounding to one decimal, so points stacked on
        // one X still give Width 1.
        Width = Math.Round(Math.Max(1, maxX - minX), 1);
        Height = Math.Round(Math.Max(1, maxY - minY), 1);
    }

    /// <summary>
    /// Copies every shape field except IsEditingName, which stays false on the copy. The copy gets
    /// a new Id so it never shares identity with the source.
    /// </summary>
    public MaskItem Clone()
    {
        var clone = new MaskItem
        {
            Id = Guid.NewGuid().ToString(MaskItemDefaults.IdFormat),
            Name = Name,
            ShapeType = ShapeType,
            IsInverted = IsInverted,
            X = X,
            Y = Y,
            Width = Width,
            Height = Height,
            Rotation = Rotation,
            Feather = Feather,
            CornerRadius = CornerRadius,
            IsSelected = IsSelected,
        };

        // Each point is cloned into a new list, and null Points becomes an empty list.
        clone.Points = Points?.Select(point => point.Clone()).ToList() ?? new List<MaskPoint>();
        return clone;
    }
}
