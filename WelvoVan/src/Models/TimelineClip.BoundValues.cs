/*
 * Holds a timeline clip's bindable state: crop, 3D group, 3D transform, camera and range-limit
 * values, plus the keyframe tracks that can drive them. Setters write a backing field and raise
 * PropertyChanged, and where another property is computed from that field they raise its name as
 * well, so bindings on those properties refresh. The three sampling methods (SampleCrop,
 * ResolveSpace3D, SampleCamera) share one rule: an enabled track with keyframes wins, otherwise
 * the static properties are packed into a sample. Range-limit properties store an absolute value
 * with a floor and report a default while the stored value is at or below a threshold.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

public partial class TimelineClip : ObservableObject, IDisposable
{
    /// <summary>
    /// Pan, the mute flags and ZIndex go through SetProperty, which writes the field and raises
    /// PropertyChanged only when the value differs; nothing here clamps them.
    /// </summary>
    public double Pan
    {
        get => _pan;
        set => SetProperty(ref _pan, value, nameof(Pan));
    }

    public bool IsVideoMuted
    {
        get => _isVideoMuted;
        set => SetProperty(ref _isVideoMuted, value, nameof(IsVideoMuted));
    }

    public bool IsAudioMuted
    {
        get => _isAudioMuted;
        set => SetProperty(ref _isAudioMuted, value, nameof(IsAudioMuted));
    }

    public int ZIndex
    {
        get => _zIndex;
        set => SetProperty(ref _zIndex, value, nameof(ZIndex));
    }

    public DeformKeyframeTrack? DeformTrack
    {
        get => _deformTrack;
        set
        {
            // The default comparer makes assigning the current track a no-op, so neither the
            // Changing nor the Changed events fire.
            if (EqualityComparer<DeformKeyframeTrack?>.Default.Equals(_deformTrack, value))
                return;
            // HasDeformKeyframes is announced in both phases with DeformTrack: Changing for both
            // names before the field is written, and Changed for both after.
            OnPropertyChanging(nameof(DeformTrack));
            OnPropertyChanging(nameof(HasDeformKeyframes));
            _deformTrack = value;
            OnPropertyChanged(nameof(DeformTrack));
            OnPropertyChanged(nameof(HasDeformKeyframes));
        }
    }

    public CropKeyframeTrack? CropTrack
    {
        get => _cropTrack;
        set
        {
            if (EqualityComparer<CropKeyframeTrack?>.Default.Equals(_cropTrack, value))
                return;
            // HasCropKeyframes and HasCrop are paired with CropTrack in the Changing and Changed
            // phases.
            OnPropertyChanging(nameof(CropTrack));
            OnPropertyChanging(nameof(HasCropKeyframes));
            OnPropertyChanging(nameof(HasCrop));
            _cropTrack = value;
            OnPropertyChanged(nameof(CropTrack));
            OnPropertyChanged(nameof(HasCropKeyframes));
            OnPropertyChanged(nameof(HasCrop));
        }
    }

    public double CropLeft
    {
        get => _cropLeft;
        set
        {
            // The value is clamped before comparison, so CropLeft = 120 stores 100, and a later
            // 150 also clamps to 100, compares equal and raises nothing, not even the HasCrop and
            // HasCropKeyframes follow-ups.
            if (SetProperty(ref _cropLeft, Math.Clamp(value, 0, 100), nameof(CropLeft)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropTop
    {
        get => _cropTop;
        set
        {
            if (SetProperty(ref _cropTop, Math.Clamp(value, 0, 100), nameof(CropTop)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropRight
    {
        get => _cropRight;
        set
        {
            if (SetProperty(ref _cropRight, Math.Clamp(value, 0, 100), nameof(CropRight)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropBottom
    {
        get => _cropBottom;
        set
        {
            if (SetProperty(ref _cropBottom, Math.Clamp(value, 0, 100), nameof(CropBottom)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropCornerRadius
    {
        get => _cropCornerRadius;
        set
        {
            // The corner radius uses the same 0–100 clamp as the four edges and also re-raises
            // HasCrop and HasCropKeyframes when it changes.
            if (SetProperty(ref _cropCornerRadius, Math.Clamp(value, 0, 100), nameof(CropCornerRadius)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropRotation
    {
        get => _cropRotation;
        set
        {
            // Rotation is the one crop value clamped to −360..360, so −400 is stored as −360.
            if (SetProperty(ref _cropRotation, Math.Clamp(value, -360, 360), nameof(CropRotation)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropFeather
    {
        get => _cropFeather;
        set
        {
            if (SetProperty(ref _cropFeather, Math.Clamp(value, 0, 100), nameof(CropFeather)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    /// <summary>
    /// The track is used only when it is non-null, has keyframes and is enabled; otherwise the
    /// seven static crop properties are packed in the order CropSample expects.
    /// </summary>
    public CropSample SampleCrop(double time)
    {
        // Reading CropTrack once into a local means the null check and the Sample call act on the
        // same instance.
        var track = CropTrack;
        if (track is { HasKeyframes: true, Enabled: true })
            return track.Sample(time);
        return new CropSample(CropLeft, CropTop, CropRight, CropBottom,
            CropCornerRadius, CropRotation, CropFeather);
    }

    public MotionKeyframeTrack? MotionTrack
    {
        get => _motionTrack;
        set
        {
            if (EqualityComparer<MotionKeyframeTrack?>.Default.Equals(_motionTrack, value))
                return;
            OnPropertyChanging(nameof(MotionTrack));
            OnPropertyChanging(nameof(HasMotionKeyframes));
            _motionTrack = value;
            // The attach hook runs after the field holds the new track and before any Changed
            // event, so it sees the new value; HasMotion gets a Changed event but no matching
            // Changing event.
            OnMotionTrackAttached(value);
            OnPropertyChanged(nameof(MotionTrack));
            OnPropertyChanged(nameof(HasMotionKeyframes));
            OnPropertyChanged(nameof(HasMotion));
        }
    }

    public GraphicClipData? GraphicData
    {
        get => _graphicData;
        set
        {
            if (EqualityComparer<GraphicClipData?>.Default.Equals(_graphicData, value))
                return;
            OnPropertyChanging(nameof(GraphicData));
            // Detaching from the old instance before the reference is replaced keeps
            // GraphicData_PropertyChanged subscribed only to the current GraphicData.
            if (_graphicData is not null)
                _graphicData.PropertyChanged -= GraphicData_PropertyChanged;
            _graphicData = value;
            if (_graphicData is not null)
                _graphicData.PropertyChanged += GraphicData_PropertyChanged;
            // The hook runs after the handler has moved, with the new value, which may be null.
            OnGraphicDataAttached(value);
            OnPropertyChanged(nameof(GraphicData));
        }
    }

    public bool IsAdjustmentClip
    {
        get => _isAdjustmentClip;
        set
        {
            if (EqualityComparer<bool>.Default.Equals(_isAdjustmentClip, value))
                return;
            // IsAdjustmentClip feeds IsAdjustmentGroupMember, so the group properties IsGrouped,
            // EffectiveGroupColor and HasSpace3DGroup are re-raised after the change.
            OnPropertyChanging(nameof(IsAdjustmentClip));
            OnPropertyChanging(nameof(HasMotion));
            _isAdjustmentClip = value;
            OnPropertyChanged(nameof(IsAdjustmentClip));
            OnPropertyChanged(nameof(HasMotion));
            OnPropertyChanged(nameof(IsGrouped));
            OnPropertyChanged(nameof(EffectiveGroupColor));
            OnPropertyChanged(nameof(HasSpace3DGroup));
        }
    }

    public ObservableCollection<Guid> ChildLayerIds
    {
        get => _childLayerIds;
        set
        {
            // Only a different collection instance passes this check; assigning the same
            // collection does not re-raise NotifyChildLayersChanged.
            if (ReferenceEquals(_childLayerIds, value))
                return;
            if (_childLayerIds is not null)
                _childLayerIds.CollectionChanged -= ChildLayerIdsCollectionChanged;
            // A null value becomes a new empty collection, so the getter never hands back null
            // after a set, and the handler is always attached to the stored collection.
            _childLayerIds = value ?? [];
            _childLayerIds.CollectionChanged += ChildLayerIdsCollectionChanged;
            NotifyChildLayersChanged();
        }
    }

    /// <summary>3D group color (#RRGGBB) shared across the group; set on each member.</summary>
    public string? Space3DGroupColor
    {
        get => _space3DGroupColor;
        set
        {
            // EffectiveGroupColor reads this value, and HasSpace3DGroup and IsGrouped are
            // re-raised with it so the group display refreshes when the color changes.
            if (SetProperty(ref _space3DGroupColor, value, nameof(Space3DGroupColor)))
            {
                OnPropertyChanged(nameof(EffectiveGroupColor));
                OnPropertyChanged(nameof(HasSpace3DGroup));
                OnPropertyChanged(nameof(IsGrouped));
            }
        }
    }

    /// <summary>Adjustment clip this visual clip gets latched to as a 3D child.</summary>
    public Guid? Space3DParentId
    {
        get => _space3DParentId;
        set
        {
            // A parent id alone makes IsAdjustmentGroupMember true, so changing it re-raises the
            // grouped state and color.
            if (SetProperty(ref _space3DParentId, value, nameof(Space3DParentId)))
            {
                OnPropertyChanged(nameof(HasSpace3DGroup));
                OnPropertyChanged(nameof(IsGrouped));
                OnPropertyChanged(nameof(EffectiveGroupColor));
            }
        }
    }

    /// <summary>True when this clip is inside a 3D group (as lift key or child).</summary>
    public bool IsAdjustmentGroupMember =>
        (IsAdjustmentClip && (HasChildLayers || IsSpace3D))
        || Space3DParentId.HasValue;

    /// <summary>
    /// Effective group color: the clip's stored color, or the default group color for
    /// members that don't carry an explicit one yet.
    /// </summary>
    public string EffectiveGroupColor =>
        IsAdjustmentGroupMember && !string.IsNullOrWhiteSpace(Space3DGroupColor)
            ? Space3DGroupColor!
            : FlexColors.ThreeDGroupDefaultHex;

    /// <summary>
    /// HasSpace3DGroup is a second name for IsGrouped, which is why every setter that raises one
    /// also raises the other.
    /// </summary>
    public bool HasSpace3DGroup => IsGrouped;

    public string Space3DGroupToolTip
    {
        get
        {
            // The checks run in order, so an adjustment clip that is a lift key and also has
            // Space3DParentId set gets the lift-key text; the empty string means no tooltip when
            // the clip is not grouped.
            if (IsAdjustmentClip && (HasChildLayers || IsSpace3D))
                return "3D group lift key: scale 5 % and position change apply to every clip latched under it";
            if (Space3DParentId.HasValue)
                return "Grouped with a 3D adjustment — scale and depth use the group motion on the lift key";
            if (IsGrouped)
                return "3D group member";
            return string.Empty;
        }
    }

    /// <summary>True when this clip can be a 3D group lift key (adjustment or media layer).</summary>
    public bool CanHaveSpace3D => HasVisualPresence || IsAdjustmentClip;

    /// <summary>Turns this clip into a 3D group lift key.</summary>
    public bool IsSpace3D
    {
        get => _isSpace3D;
        set
        {
            // For adjustment clips IsSpace3D is part of the lift-key test in
            // IsAdjustmentGroupMember, so switching it re-raises the 3D switch, HasMotion and the
            // group properties.
            if (SetProperty(ref _isSpace3D, value, nameof(IsSpace3D)))
            {
                OnPropertyChanged(nameof(Is3DSwitchOn));
                OnPropertyChanged(nameof(HasMotion));
                OnPropertyChanged(nameof(HasSpace3DGroup));
                OnPropertyChanged(nameof(IsGrouped));
                OnPropertyChanged(nameof(EffectiveGroupColor));
            }
        }
    }

    /// <summary>True when the clip shows a 3D group column in the inspector.</summary>
    public bool ShowSpace3DBadge => CanHaveSpace3D;

    /// <summary>
    /// Depth is an alias of Space3DPosY: the getter reads _space3DPosY, not _space3DDepth.
    /// </summary>
    public double Space3DDepth
    {
        get => _space3DPosY;
        set
        {
            // Setting Space3DDepth = 300 writes 300 to _space3DDepth, then the Space3DPosY setter
            // writes 300 to _space3DPosY, mirrors it back into _space3DDepth and raises
            // Space3DDepth.
            SetProperty(ref _space3DDepth, value, nameof(Space3DDepth));
            Space3DPosY = value;
        }
    }

    public double Space3DScale
    {
        get => _space3DScale;
        set => SetProperty(ref _space3DScale, value, nameof(Space3DScale));
    }

    public double Space3DPosX
    {
        get => _space3DPosX;
        set => SetProperty(ref _space3DPosX, value, nameof(Space3DPosX));
    }

    public double Space3DPosY
    {
        get => _space3DPosY;
        set
        {
            // The mirror runs only when PosY actually changed, so both backing fields end up
            // holding the same number after either setter.
            if (SetProperty(ref _space3DPosY, value, nameof(Space3DPosY)))
            {
                _space3DDepth = value;
                OnPropertyChanged(nameof(Space3DDepth));
            }
        }
    }

    public double Space3DPosZ
    {
        get => _space3DPosZ;
        set => SetProperty(ref _space3DPosZ, value, nameof(Space3DPosZ));
    }

    public double Space3DRotationX
    {
        get => _space3DRotationX;
        set => SetProperty(ref _space3DRotationX, value, nameof(Space3DRotationX));
    }

    public double Space3DRotationY
    {
        get => _space3DRotationY;
        set => SetProperty(ref _space3DRotationY, value, nameof(Space3DRotationY));
    }

    public double Space3DRotationZ
    {
        get => _space3DRotationZ;
        set => SetProperty(ref _space3DRotationZ, value, nameof(Space3DRotationZ));
    }

    public double Space3DDepthRangeLimit
    {
        // The depth limit has no field of its own; reads and writes pass through
        // Space3DPosYRangeLimit, including its floor of 100.
        get => Space3DPosYRangeLimit;
        set => Space3DPosYRangeLimit = value;
    }

    public double PositionXRangeLimit
    {
        // The setter stores max(10, |value|), and the getter reports 2000 unless the stored value
        // exceeds 10. Setting −5 stores 10, which is not above 10, so 2000 is reported; setting
        // −50 reports 50.
        get => _positionXRangeLimit > 10 ? _positionXRangeLimit : 2000;
        set => SetProperty(ref _positionXRangeLimit, Math.Max(10, Math.Abs(value)), nameof(PositionXRangeLimit));
    }

    public double PositionYRangeLimit
    {
        get => _positionYRangeLimit > 10 ? _positionYRangeLimit : 2000;
        set => SetProperty(ref _positionYRangeLimit, Math.Max(10, Math.Abs(value)), nameof(PositionYRangeLimit));
    }

    public double ScaleRangeLimit
    {
        // Scale limits store max(0.5, |value|) and fall back to 10.0 only while the field is at or
        // below 0.1, as it is before any set. Setting 0 stores 0.5, which is then reported as is.
        get => _scaleRangeLimit > 0.1 ? _scaleRangeLimit : 10.0;
        set => SetProperty(ref _scaleRangeLimit, Math.Max(0.5, Math.Abs(value)), nameof(ScaleRangeLimit));
    }

    public double ScaleXRangeLimit
    {
        get => _scaleXRangeLimit > 0.1 ? _scaleXRangeLimit : 10.0;
        set => SetProperty(ref _scaleXRangeLimit, Math.Max(0.5, Math.Abs(value)), nameof(ScaleXRangeLimit));
    }

    public double ScaleYRangeLimit
    {
        get => _scaleYRangeLimit > 0.1 ? _scaleYRangeLimit : 10.0;
        set => SetProperty(ref _scaleYRangeLimit, Math.Max(0.5, Math.Abs(value)), nameof(ScaleYRangeLimit));
    }

    public double RotationRangeLimit
    {
        // The rotation limits follow the position pattern: a floor of 10 on store, and 1000
        // reported while the stored value is 10 or less.
        get => _rotationRangeLimit > 10 ? _rotationRangeLimit : 1000.0;
        set => SetProperty(ref _rotationRangeLimit, Math.Max(10, Math.Abs(value)), nameof(RotationRangeLimit));
    }

    public double ScaleZRangeLimit
    {
        get => _scaleZRangeLimit > 0.1 ? _scaleZRangeLimit : 10.0;
        set => SetProperty(ref _scaleZRangeLimit, Math.Max(0.5, Math.Abs(value)), nameof(ScaleZRangeLimit));
    }

    public double RotationXRangeLimit
    {
        get => _rotationXRangeLimit > 10 ? _rotationXRangeLimit : 1000.0;
        set => SetProperty(ref _rotationXRangeLimit, Math.Max(10, Math.Abs(value)), nameof(RotationXRangeLimit));
    }

    public double RotationYRangeLimit
    {
        get => _rotationYRangeLimit > 10 ? _rotationYRangeLimit : 1000.0;
        set => SetProperty(ref _rotationYRangeLimit, Math.Max(10, Math.Abs(value)), nameof(RotationYRangeLimit));
    }

    public double RotationZRangeLimit
    {
        get => _rotationZRangeLimit > 10 ? _rotationZRangeLimit : 1000.0;
        set => SetProperty(ref _rotationZRangeLimit, Math.Max(10, Math.Abs(value)), nameof(RotationZRangeLimit));
    }

    public double Space3DScaleRangeLimit
    {
        // The 3D scale limit differs from the clip scale limits only in its default: 2.0 instead
        // of 10.0.
        get => _space3DScaleRangeLimit > 0.1 ? _space3DScaleRangeLimit : 2.0;
        set => SetProperty(ref _space3DScaleRangeLimit, Math.Max(0.5, Math.Abs(value)), nameof(Space3DScaleRangeLimit));
    }

    public double Space3DPosXRangeLimit
    {
        get => _space3DPosXRangeLimit > 10 ? _space3DPosXRangeLimit : 1920.0;
        set => SetProperty(ref _space3DPosXRangeLimit, Math.Max(10, Math.Abs(value)), nameof(Space3DPosXRangeLimit));
    }

    public double Space3DPosYRangeLimit
    {
        // The floor on store is 100 but the fallback threshold is 10, so any set value is reported
        // as stored: setting 3 stores and reports 100, while 5000 appears only before the first
        // set.
        get => _space3DPosYRangeLimit > 10 ? _space3DPosYRangeLimit : 5000.0;
        set => SetProperty(ref _space3DPosYRangeLimit, Math.Max(100, Math.Abs(value)), nameof(Space3DPosYRangeLimit));
    }

    public double Space3DPosZRangeLimit
    {
        get => _space3DPosZRangeLimit > 10 ? _space3DPosZRangeLimit : 5000.0;
        set => SetProperty(ref _space3DPosZRangeLimit, Math.Max(100, Math.Abs(value)), nameof(Space3DPosZRangeLimit));
    }

    public double Space3DRotationXRangeLimit
    {
        get => _space3DRotationXRangeLimit > 10 ? _space3DRotationXRangeLimit : 1000.0;
        set => SetProperty(ref _space3DRotationXRangeLimit, Math.Max(10, Math.Abs(value)), nameof(Space3DRotationXRangeLimit));
    }

    public double Space3DRotationYRangeLimit
    {
        get => _space3DRotationYRangeLimit > 10 ? _space3DRotationYRangeLimit : 1000.0;
        set => SetProperty(ref _space3DRotationYRangeLimit, Math.Max(10, Math.Abs(value)), nameof(Space3DRotationYRangeLimit));
    }

    public double Space3DRotationZRangeLimit
    {
        get => _space3DRotationZRangeLimit > 10 ? _space3DRotationZRangeLimit : 1000.0;
        set => SetProperty(ref _space3DRotationZRangeLimit, Math.Max(10, Math.Abs(value)), nameof(Space3DRotationZRangeLimit));
    }

    public Space3DKeyframeTrack? Space3DTrack
    {
        get => _space3DTrack;
        set
        {
            // Replacing the track affects both HasMotion and HasSpace3DKeyframes, so both are
            // re-raised after a successful set.
            if (SetProperty(ref _space3DTrack, value, nameof(Space3DTrack)))
            {
                OnPropertyChanged(nameof(HasMotion));
                OnPropertyChanged(nameof(HasSpace3DKeyframes));
            }
        }
    }

    /// <summary>
    /// This check ignores Enabled, so a disabled track with keyframes still counts;
    /// HasSpace3DAnimated below also requires Enabled.
    /// </summary>
    public bool HasSpace3DKeyframes
    {
        get
        {
            var t = Space3DTrack;
            return t is not null && t.HasKeyframes;
        }
    }

    public bool HasSpace3DAnimated
    {
        get
        {
            var t = Space3DTrack;
            return t is not null && t.HasKeyframes && t.Enabled;
        }
    }

    /// <summary>
    /// The track path uses the same test as HasSpace3DAnimated. In the static fallback a
    /// non-positive scale is replaced with 1.0, so Space3DScale = 0 or −2 samples as 1.0, while
    /// position and rotation pass through unchanged.
    /// </summary>
    public Space3DSample ResolveSpace3D(double localSeconds)
    {
        var track = Space3DTrack;
        if (track is not null && track.HasKeyframes && track.Enabled)
            return track.Sample(localSeconds);
        return new Space3DSample(
            Space3DPosX,
            Space3DPosY,
            Space3DPosZ,
            Space3DScale > 0 ? Space3DScale : 1.0,
            Space3DRotationX,
            Space3DRotationY,
            Space3DRotationZ);
    }

    /// <summary>
    /// A reassigned identical track compares equal in SetProperty and raises nothing; this method
    /// raises the track, HasMotion and HasSpace3DKeyframes notifications directly so bindings
    /// refresh after a track changes without being replaced.
    /// </summary>
    public void NotifySpace3DTrackChanged()
    {
        OnPropertyChanged(nameof(Space3DTrack));
        OnPropertyChanged(nameof(HasMotion));
        OnPropertyChanged(nameof(HasSpace3DKeyframes));
    }

    public double ScenePitchRangeLimit
    {
        get => _scenePitchRangeLimit > 10 ? _scenePitchRangeLimit : 1000.0;
        // The scene and camera angle limits use the rotation pattern, and the camera position
        // limits below use the 3D position pattern (floor 100, default 5000).
        set => SetProperty(ref _scenePitchRangeLimit, Math.Max(10, Math.Abs(value)), nameof(ScenePitchRangeLimit));
    }

    public double SceneYawRangeLimit
    {
        get => _sceneYawRangeLimit > 10 ? _sceneYawRangeLimit : 1000.0;
        set => SetProperty(ref _sceneYawRangeLimit, Math.Max(10, Math.Abs(value)), nameof(SceneYawRangeLimit));
    }

    public double SceneRollRangeLimit
    {
        get => _sceneRollRangeLimit > 10 ? _sceneRollRangeLimit : 1000.0;
        set => SetProperty(ref _sceneRollRangeLimit, Math.Max(10, Math.Abs(value)), nameof(SceneRollRangeLimit));
    }

    public double CameraPitchRangeLimit
    {
        get => _cameraPitchRangeLimit > 10 ? _cameraPitchRangeLimit : 1000.0;
        set => SetProperty(ref _cameraPitchRangeLimit, Math.Max(10, Math.Abs(value)), nameof(CameraPitchRangeLimit));
    }

    public double CameraYawRangeLimit
    {
        get => _cameraYawRangeLimit > 10 ? _cameraYawRangeLimit : 1000.0;
        set => SetProperty(ref _cameraYawRangeLimit, Math.Max(10, Math.Abs(value)), nameof(CameraYawRangeLimit));
    }

    public double CameraRollRangeLimit
    {
        get => _cameraRollRangeLimit > 10 ? _cameraRollRangeLimit : 1000.0;
        set => SetProperty(ref _cameraRollRangeLimit, Math.Max(10, Math.Abs(value)), nameof(CameraRollRangeLimit));
    }

    public double CameraPosX
    {
        get => _cameraPosX;
        // The camera and scene values are stored raw; the matching range-limit properties are
        // separate and are not applied in these setters.
        set => SetProperty(ref _cameraPosX, value, nameof(CameraPosX));
    }

    public double CameraPosXRangeLimit
    {
        get => _cameraPosXRangeLimit > 10 ? _cameraPosXRangeLimit : 5000.0;
        set => SetProperty(ref _cameraPosXRangeLimit, Math.Max(100, Math.Abs(value)), nameof(CameraPosXRangeLimit));
    }

    public double CameraPosY
    {
        get => _cameraPosY;
        set => SetProperty(ref _cameraPosY, value, nameof(CameraPosY));
    }

    public double CameraPosYRangeLimit
    {
        get => _cameraPosYRangeLimit > 10 ? _cameraPosYRangeLimit : 5000.0;
        set => SetProperty(ref _cameraPosYRangeLimit, Math.Max(100, Math.Abs(value)), nameof(CameraPosYRangeLimit));
    }

    public double CameraPosZ
    {
        get => _cameraPosZ;
        set => SetProperty(ref _cameraPosZ, value, nameof(CameraPosZ));
    }

    public double CameraPosZRangeLimit
    {
        get => _cameraPosZRangeLimit > 10 ? _cameraPosZRangeLimit : 5000.0;
        set => SetProperty(ref _cameraPosZRangeLimit, Math.Max(100, Math.Abs(value)), nameof(CameraPosZRangeLimit));
    }

    public double CameraPitch
    {
        get => _cameraPitch;
        set => SetProperty(ref _cameraPitch, value, nameof(CameraPitch));
    }

    public double CameraYaw
    {
        get => _cameraYaw;
        set => SetProperty(ref _cameraYaw, value, nameof(CameraYaw));
    }

    public double CameraRoll
    {
        get => _cameraRoll;
        set => SetProperty(ref _cameraRoll, value, nameof(CameraRoll));
    }

    public double ScenePitch
    {
        get => _scenePitch;
        set => SetProperty(ref _scenePitch, value, nameof(ScenePitch));
    }

    public double SceneYaw
    {
        get => _sceneYaw;
        set => SetProperty(ref _sceneYaw, value, nameof(SceneYaw));
    }

    public double SceneRoll
    {
        get => _sceneRoll;
        set => SetProperty(ref _sceneRoll, value, nameof(SceneRoll));
    }

    public double CameraAnchorPoint
    {
        get => _cameraAnchorPoint;
        set => SetProperty(ref _cameraAnchorPoint, value, nameof(CameraAnchorPoint));
    }

    public double CameraFov
    {
        get => _cameraFov;
        set => SetProperty(ref _cameraFov, value, nameof(CameraFov));
    }

    public double CameraFocalLength
    {
        // The focal length is stored as given, but a stored value of 0 or less reads back as 50,
        // and the fallback camera sample gets 50 through this getter.
        get => _cameraFocalLength > 0 ? _cameraFocalLength : 50;
        set => SetProperty(ref _cameraFocalLength, value, nameof(CameraFocalLength));
    }

    public bool CameraAutoCenter
    {
        get => _cameraAutoCenter;
        set => SetProperty(ref _cameraAutoCenter, value, nameof(CameraAutoCenter));
    }

    public bool CameraDofEnabled
    {
        get => _cameraDofEnabled;
        set => SetProperty(ref _cameraDofEnabled, value, nameof(CameraDofEnabled));
    }

    public double CameraFocusDistance
    {
        get => _cameraFocusDistance;
        set => SetProperty(ref _cameraFocusDistance, value, nameof(CameraFocusDistance));
    }

    public double CameraBlurAmount
    {
        get => _cameraBlurAmount;
        set => SetProperty(ref _cameraBlurAmount, value, nameof(CameraBlurAmount));
    }

    public bool CameraApertureChangeBlur
    {
        get => _cameraApertureChangeBlur;
        set => SetProperty(ref _cameraApertureChangeBlur, value, nameof(CameraApertureChangeBlur));
    }

    public bool CameraApertureChangeLight
    {
        get => _cameraApertureChangeLight;
        set => SetProperty(ref _cameraApertureChangeLight, value, nameof(CameraApertureChangeLight));
    }

    public bool IsFocusOnTargetObject
    {
        get => _isFocusOnTargetObject;
        set => SetProperty(ref _isFocusOnTargetObject, value, nameof(IsFocusOnTargetObject));
    }

    public Guid? CameraFocusTargetId
    {
        get => _cameraFocusTargetId;
        set => SetProperty(ref _cameraFocusTargetId, value, nameof(CameraFocusTargetId));
    }

    public CameraKeyframeTrack? CameraTrack
    {
        get => _cameraTrack;
        set
        {
            if (EqualityComparer<CameraKeyframeTrack?>.Default.Equals(_cameraTrack, value))
                return;
            OnPropertyChanging(nameof(CameraTrack));
            OnPropertyChanging(nameof(HasCameraKeyframes));
            _cameraTrack = value;
            OnPropertyChanged(nameof(CameraTrack));
            OnPropertyChanged(nameof(HasCameraKeyframes));
        }
    }

    /// <summary>
    /// True only for a non-null track with keyframes; unlike the test in SampleCamera, Enabled is
    /// not checked.
    /// </summary>
    public bool HasCameraKeyframes => CameraTrack?.HasKeyframes == true;

    /// <summary>
    /// An enabled track with keyframes supplies the animated sample; otherwise the static camera
    /// and scene properties are used.
    /// </summary>
    public CameraSample SampleCamera(double clipLocalSeconds)
    {
        var track = CameraTrack;
        if (track is not null && track.HasKeyframes && track.Enabled)
        {
            var sample = track.Sample(clipLocalSeconds);
            // The depth-of-field and aperture fields are overwritten from the clip's static
            // properties after sampling, so those five values come from the clip on both paths,
            // whatever the track sampled for them.
            sample.DofEnabled = CameraDofEnabled;
            sample.FocusDistance = CameraFocusDistance;
            sample.BlurAmount = CameraBlurAmount;
            sample.ChangeBlur = CameraApertureChangeBlur;
            sample.ChangeLight = CameraApertureChangeLight;
            return sample;
        }

        // The constructor is positional, so this argument order has to match CameraSample's
        // parameters; the scene angles come only from the static Scene properties on this path.
        return new CameraSample(
            CameraPosX, CameraPosY, CameraPosZ,
            CameraPitch, CameraYaw, CameraRoll,
            CameraFov, CameraAnchorPoint, CameraAutoCenter,
            CameraDofEnabled, CameraFocusDistance, CameraBlurAmount,
            CameraFocalLength,
            CameraApertureChangeBlur, CameraApertureChangeLight,
            ScenePitch, SceneYaw, SceneRoll);
    }
}
