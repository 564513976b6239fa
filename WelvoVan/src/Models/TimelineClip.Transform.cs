using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

/// <summary>
/// Represents a single clip/segment on a timeline track
/// </summary>
public partial class TimelineClip : ObservableObject, IDisposable
{
    #region Properties

    /// <summary>
    /// Center X of the clip for transform math
    /// </summary>
    public double CenterPointX
    {
        get => _centerPointX;
        set
        {
            if (_centerPointX != value)
            {
                // Changing events go out before the field is written so listeners still read the
                // old value; C3dOn is announced with it because it depends on the centre point.
                OnPropertyChanging(nameof(CenterPointX));
                OnPropertyChanging(nameof(C3dOn));
                _centerPointX = value;
                OnPropertyChanged(nameof(CenterPointX));
                OnPropertyChanged(nameof(C3dOn));
                // C3dAfter gets only a changed event here, never a changing one, so listeners see
                // no pre-change notice for it.
                OnPropertyChanged(nameof(C3dAfter));
            }
        }
    }

    /// <summary>
    /// Center Y of the clip for transform math
    /// </summary>
    public double CenterPointY
    {
        get => _centerPointY;
        set
        {
            if (_centerPointY != value)
            {
                OnPropertyChanging(nameof(CenterPointY));
                OnPropertyChanging(nameof(C3dOn));
                _centerPointY = value;
                OnPropertyChanged(nameof(CenterPointY));
                OnPropertyChanged(nameof(C3dOn));
                OnPropertyChanged(nameof(C3dAfter));
            }
        }
    }

    /// <summary>
    /// Uniform scale factor. Setting this syncs ScaleX and ScaleY
    /// when uniform scaling mode is active.
    /// </summary>
    public double Scale
    {
        get => _scale;
        set
        {
            if (_scale != value)
            {
                OnPropertyChanging(nameof(Scale));
                OnPropertyChanging(nameof(C3dOn));
                _scale = value;
                // In uniform mode all three fields are written together and ScaleX/ScaleY raise
                // changed events without matching changing events.
                if (_isUniformScale)
                {
                    _scaleX = value;
                    _scaleY = value;
                    OnPropertyChanged(nameof(ScaleX));
                    OnPropertyChanged(nameof(ScaleY));
                }
                OnPropertyChanged(nameof(Scale));
                OnPropertyChanged(nameof(C3dOn));
                OnPropertyChanged(nameof(C3dAfter));
            }
        }
    }

    /// <summary>
    /// Independent horizontal scale factor. Falls back to Scale
    /// while no positive value has been set.
    /// </summary>
    public double ScaleX
    {
        // A stored value of zero or below counts as unset, so this reads Scale instead; e.g.
        // _scaleX 0 and Scale 1.5 gives 1.5.
        get => _scaleX > 0 ? _scaleX : _scale;
        set
        {
            if (_scaleX != value)
            {
                OnPropertyChanging(nameof(ScaleX));
                OnPropertyChanging(nameof(C3dOn));
                _scaleX = value;
                // Writing ScaleX in uniform mode overwrites Scale and ScaleY, so the last of the
                // three setters to run wins.
                if (_isUniformScale)
                {
                    _scale = value;
                    _scaleY = value;
                    OnPropertyChanged(nameof(Scale));
                    OnPropertyChanged(nameof(ScaleY));
                }
                OnPropertyChanged(nameof(ScaleX));
                OnPropertyChanged(nameof(C3dOn));
                OnPropertyChanged(nameof(C3dAfter));
            }
        }
    }

    /// <summary>
    /// Independent vertical scale factor. Falls back to Scale
    /// while no positive value has been set.
    /// </summary>
    public double ScaleY
    {
        get => _scaleY > 0 ? _scaleY : _scale;
        set
        {
            if (_scaleY != value)
            {
                OnPropertyChanging(nameof(ScaleY));
                OnPropertyChanging(nameof(C3dOn));
                // Setting zero or a negative number here makes the getter fall back to Scale
                // rather than return the stored value.
                _scaleY = value;
                if (_isUniformScale)
                {
                    _scale = value;
                    _scaleX = value;
                    OnPropertyChanged(nameof(Scale));
                    OnPropertyChanged(nameof(ScaleX));
                }
                OnPropertyChanged(nameof(ScaleY));
                OnPropertyChanged(nameof(C3dOn));
                OnPropertyChanged(nameof(C3dAfter));
            }
        }
    }

    /// <summary>
    /// Controls whether ScaleX and ScaleY are synchronized (uniform scaling).
    /// When true, changing either scale value updates the other to maintain proportion.
    /// </summary>
    public bool IsUniformScale
    {
        get => _isUniformScale;
        set
        {
            if (_isUniformScale != value)
            {
                OnPropertyChanging(nameof(IsUniformScale));
                _isUniformScale = value;
                // Turning uniform mode on discards any separate X/Y values and copies Scale into
                // both; turning it off leaves the fields as they are.
                if (value)
                {
                    _scaleX = _scale;
                    _scaleY = _scale;
                    OnPropertyChanged(nameof(ScaleX));
                    OnPropertyChanged(nameof(ScaleY));
                }
                OnPropertyChanged(nameof(IsUniformScale));
            }
        }
    }

    /// <summary>
    /// Controls whether crop is applied BEFORE rotation in the render pipeline.
    /// </summary>
    public bool IsCropBeforeTransform
    {
        get => _isCropBeforeTransform;
        set
        {
            if (_isCropBeforeTransform != value)
            {
                // Unlike the other setters, no changing events are raised here;
                // IsCropAfterTransform is notified too because its getter just inverts this field.
                _isCropBeforeTransform = value;
                OnPropertyChanged(nameof(IsCropBeforeTransform));
                OnPropertyChanged(nameof(IsCropAfterTransform));
                OnPropertyChanged(nameof(C3dOn));
                OnPropertyChanged(nameof(C3dAfter));
            }
        }
    }

    /// <summary>
    /// Controls whether crop is applied AFTER rotation in the render pipeline.
    /// Inverse of IsCropBeforeTransform.
    /// </summary>
    public bool IsCropAfterTransform
    {
        get => !_isCropBeforeTransform;
        // Routed through IsCropBeforeTransform so that both names always read as opposites and
        // share one set of notifications.
        set => IsCropBeforeTransform = !value;
    }

    /// <summary>
    /// Controls whether the 3D transform is applied before the mask in the render pipeline.
    /// </summary>
    public bool Is3DTransformBeforeMask
    {
        get => _is3DTransformBeforeMask;
        set
        {
            if (_is3DTransformBeforeMask != value)
            {
                // No changing events are raised for this order switch, only changed ones.
                _is3DTransformBeforeMask = value;
                OnPropertyChanged(nameof(Is3DTransformBeforeMask));
                OnPropertyChanged(nameof(C3dOn));
                OnPropertyChanged(nameof(C3dAfter));
            }
        }
    }

    /// <summary>
    /// Local position offset for 3D transform
    /// </summary>
    public double PositionZ
    {
        get => _positionZ;
        set
        {
            if (_positionZ != value)
            {
                OnPropertyChanging(nameof(PositionZ));
                OnPropertyChanging(nameof(C3dOn));
                _positionZ = value;
                // Unlike the centre and scale setters, this raises no event for C3dAfter.
                OnPropertyChanged(nameof(PositionZ));
                OnPropertyChanged(nameof(C3dOn));
            }
        }
    }

    /// <summary>
    /// Whether horizontal flip is applied, either via IsFlippedHorizontally
    /// or a FlipH filter.
    /// </summary>
    public bool IsFlipH => IsFlippedHorizontally || string.Equals(Filter, "FlipH", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether vertical flip is applied, either via IsFlippedVertically
    /// or a FlipV filter.
    /// </summary>
    public bool IsFlipV => IsFlippedVertically || string.Equals(Filter, "FlipV", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Combined flip flags for view bindings: 'H'/'V'/'HV' from actual values.
    /// </summary>
    public string FlipFlags
    {
        // H always comes before V, giving "", "H", "V" or "HV"; this is computed on each read and
        // raises no change event of its own.
        get => (IsFlipH ? "H" : "") + (IsFlipV ? "V" : "");
    }

    #endregion
}
