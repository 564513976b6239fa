using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

public partial class TimelineClip : ObservableObject, IDisposable
{
    /// <summary>
    /// Plain bound values. SetProperty raises a change only when the value differs.
    /// </summary>
    public double Pan
    {
        get => sdd;
        set => SetProperty(ref sdd, value, nameof(Pan));
    }

    public bool IsVideoMuted
    {
        get => sde;
        set => SetProperty(ref sde, value, nameof(IsVideoMuted));
    }

    public bool IsAudioMuted
    {
        get => sdf;
        set => SetProperty(ref sdf, value, nameof(IsAudioMuted));
    }

    public int ZIndex
    {
        get => sdg;
        set => SetProperty(ref sdg, value, nameof(ZIndex));
    }

    public DeformKeyframeTrack? DeformTrack
    {
        get => sdj;
        set
        {
            // The value is compared before any event is raised, so setting the same track again
            // raises no changing or changed events.
            if (EqualityComparer<DeformKeyframeTrack?>.Default.Equals(sdj, value))
                return;
            OnPropertyChanging(nameof(DeformTrack));
            OnPropertyChanging(nameof(HasDeformKeyframes));
            sdj = value;
            OnPropertyChanged(nameof(DeformTrack));
            OnPropertyChanged(nameof(HasDeformKeyframes));
        }
    }

    public CropKeyframeTrack? CropTrack
    {
        get => sdk;
        set
        {
            if (EqualityComparer<CropKeyframeTrack?>.Default.Equals(sdk, value))
                return;
            OnPropertyChanging(nameof(CropTrack));
            OnPropertyChanging(nameof(HasCropKeyframes));
            // HasCrop depends on both the track and the static values, so it is raised from here
            // and from every crop value setter.
            OnPropertyChanging(nameof(HasCrop));
            sdk = value;
            OnPropertyChanged(nameof(CropTrack));
            OnPropertyChanged(nameof(HasCropKeyframes));
            OnPropertyChanged(nameof(HasCrop));
        }
    }

    public double CropLeft
    {
        get => sdl;
        set
        {
            // Crop edges, radius and feather are clamped to 0..100. Setting 150 stores 100, and
            // setting -5 stores 0. SetProperty compares against the clamped value, so setting 150
            // again when 100 is stored raises nothing.
            if (SetProperty(ref sdl, Math.Clamp(value, 0, 100), nameof(CropLeft)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropTop
    {
        get => sdm;
        set
        {
            if (SetProperty(ref sdm, Math.Clamp(value, 0, 100), nameof(CropTop)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropRight
    {
        get => sdn;
        set
        {
            if (SetProperty(ref sdn, Math.Clamp(value, 0, 100), nameof(CropRight)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropBottom
    {
        get => sdo;
        set
        {
            if (SetProperty(ref sdo, Math.Clamp(value, 0, 100), nameof(CropBottom)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropCornerRadius
    {
        get => sdp;
        set
        {
            if (SetProperty(ref sdp, Math.Clamp(value, 0, 100), nameof(CropCornerRadius)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropRotation
    {
        get => sdq;
        set
        {
            // Rotation is clamped to -360..360, so 400 is stored as 360 and not wrapped to 40.
            if (SetProperty(ref sdq, Math.Clamp(value, -360, 360), nameof(CropRotation)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public double CropFeather
    {
        get => sji;
        set
        {
            if (SetProperty(ref sji, Math.Clamp(value, 0, 100), nameof(CropFeather)))
            {
                OnPropertyChanged(nameof(HasCrop));
                OnPropertyChanged(nameof(HasCropKeyframes));
            }
        }
    }

    public CropSample SampleCrop(double time)
    {
        var track = CropTrack;
        // An empty or disabled track is ignored, and the static crop values are used instead. A
        // disabled track keeps its keyframes but has no effect on sampling.
        if (track is { HasKeyframes: true, Enabled: true })
            return track.Sample(time);
        return new CropSample(CropLeft, CropTop, CropRight, CropBottom,
            CropCornerRadius, CropRotation, CropFeather);
    }

    public MotionKeyframeTrack? MotionTrack
    {
        get => sdi;
        set
        {
            if (EqualityComparer<MotionKeyframeTrack?>.Default.Equals(sdi, value))
                return;
            OnPropertyChanging(nameof(MotionTrack));
            OnPropertyChanging(nameof(HasMotionKeyframes));
            sdi = value;
            // Called after the field is assigned but before the change notifications, so the
            // attach step sees the new track and listeners see its result.
            OnMotionTrackAttached(value);
            OnPropertyChanged(nameof(MotionTrack));
            OnPropertyChanged(nameof(HasMotionKeyframes));
            OnPropertyChanged(nameof(HasMotion));
        }
    }

    public GraphicClipData? GraphicData
    {
        get => sdr;
        set
        {
            if (EqualityComparer<GraphicClipData?>.Default.Equals(sdr, value))
                return;
            OnPropertyChanging(nameof(GraphicData));
            // Unhooks from the old instance before replacing it. Without this, the old object
            // would keep raising changes into this clip and keep it alive.
            if (sdr is not null)
                sdr.PropertyChanged -= GraphicData_PropertyChanged;
            sdr = value;
            if (sdr is not null)
                sdr.PropertyChanged += GraphicData_PropertyChanged;
            // Runs after the handler is attached and before GraphicData's change is raised, so
            // listeners see the new data already wired up.
            OnGraphicDataAttached(value);
            OnPropertyChanged(nameof(GraphicData));
        }
    }

    public bool IsAdjustmentClip
    {
        get => sds;
        set
        {
            if (EqualityComparer<bool>.Default.Equals(sds, value))
                return;
            OnPropertyChanging(nameof(IsAdjustmentClip));
            OnPropertyChanging(nameof(HasMotion));
            sds = value;
            OnPropertyChanged(nameof(IsAdjustmentClip));
            OnPropertyChanged(nameof(HasMotion));
            // These derived values depend on IsAdjustmentClip, but they have no OnPropertyChanging
            // pair, so only their after-change events are raised.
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
            // Reference equality is used because two different collections holding the same ids
            // still need the handler moved over.
            if (ReferenceEquals(_childLayerIds, value))
                return;
            if (_childLayerIds is not null)
                _childLayerIds.CollectionChanged -= ChildLayerIdsCollectionChanged;
            // Null is replaced by an empty collection, so ChildLayerIds is never null once it has
            // been set. The handler is moved to the new collection, so changes to the old one are
            // no longer observed.
            _childLayerIds = value ?? [];
            _childLayerIds.CollectionChanged += ChildLayerIdsCollectionChanged;
            NotifyChildLayersChanged();
        }
    }

    /// <summary>3D group color (#RRGGBB) shared across the group; set on each member.</summary>
    public string? Space3DGroupColor
    {
        get => sfz;
        set
        {
            if (SetProperty(ref sfz, value, nameof(Space3DGroupColor)))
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
        get => sga;
        set
        {
            if (SetProperty(ref sga, value, nameof(Space3DParentId)))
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
    /// Kept as a second name for IsGrouped. Setters that change grouping raise both names.
    /// </summary>
    public bool HasSpace3DGroup => IsGrouped;

    public string Space3DGroupToolTip
    {
        get
        {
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
        get => sdt;
        set
        {
            if (SetProperty(ref sdt, value, nameof(IsSpace3D)))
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

    public double Space3DDepth
    {
        get => sdx;
        set
        {
            // Depth has no field of its own for reading: the getter returns the Space3DPosY field,
            // and this setter forwards the value to Space3DPosY, so Depth and PosY always read the
            // same number.
            SetProperty(ref sdu, value, nameof(Space3DDepth));
            Space3DPosY = value;
        }
    }

    public double Space3DScale
    {
        get => sdv;
        set => SetProperty(ref sdv, value, nameof(Space3DScale));
    }

    public double Space3DPosX
    {
        get => sdw;
        set => SetProperty(ref sdw, value, nameof(Space3DPosX));
    }

    public double Space3DPosY
    {
        get => sdx;
        set
        {
            if (SetProperty(ref sdx, value, nameof(Space3DPosY)))
            {
                // Keeps the depth field in step with PosY and raises Depth's change as well, so
                // bindings on either name refresh when only one is set.
                sdu = value;
                OnPropertyChanged(nameof(Space3DDepth));
            }
        }
    }

    public double Space3DPosZ
    {
        get => sep;
        set => SetProperty(ref sep, value, nameof(Space3DPosZ));
    }

    public double Space3DRotationX
    {
        get => sdy;
        set => SetProperty(ref sdy, value, nameof(Space3DRotationX));
    }

    public double Space3DRotationY
    {
        get => sdz;
        set => SetProperty(ref sdz, value, nameof(Space3DRotationY));
    }

    public double Space3DRotationZ
    {
        get => sea;
        set => SetProperty(ref sea, value, nameof(Space3DRotationZ));
    }

    public double Space3DDepthRangeLimit
    {
        get => Space3DPosYRangeLimit;
        // Forwards to Space3DPosYRangeLimit, so the depth slider and the Y slider share one range
        // and one change notification.
        set => Space3DPosYRangeLimit = value;
    }

    public double PositionXRangeLimit
    {
        // The setter stores at least 10, but the getter treats 10 or less as unset. Setting 5 or
        // -5 stores 10 and reads back as 2000, while setting 11 reads back as 11. An unset field
        // (0) also reads as 2000.
        get => seb > 10 ? seb : 2000;
        set => SetProperty(ref seb, Math.Max(10, Math.Abs(value)), nameof(PositionXRangeLimit));
    }

    public double PositionYRangeLimit
    {
        get => sec > 10 ? sec : 2000;
        set => SetProperty(ref sec, Math.Max(10, Math.Abs(value)), nameof(PositionYRangeLimit));
    }

    public double ScaleRangeLimit
    {
        // The setter stores at least 0.5, and anything above 0.1 is kept, so setting 0.2 reads
        // back as 0.5. Only an unset field (0) falls back to 10.0. Negative input is made positive
        // first: -3 stores 3.
        get => sed > 0.1 ? sed : 10.0;
        set => SetProperty(ref sed, Math.Max(0.5, Math.Abs(value)), nameof(ScaleRangeLimit));
    }

    public double ScaleXRangeLimit
    {
        get => see > 0.1 ? see : 10.0;
        set => SetProperty(ref see, Math.Max(0.5, Math.Abs(value)), nameof(ScaleXRangeLimit));
    }

    public double ScaleYRangeLimit
    {
        get => sef > 0.1 ? sef : 10.0;
        set => SetProperty(ref sef, Math.Max(0.5, Math.Abs(value)), nameof(ScaleYRangeLimit));
    }

    public double RotationRangeLimit
    {
        get => seg > 10 ? seg : 1000.0;
        set => SetProperty(ref seg, Math.Max(10, Math.Abs(value)), nameof(RotationRangeLimit));
    }

    public double ScaleZRangeLimit
    {
        get => seh > 0.1 ? seh : 10.0;
        set => SetProperty(ref seh, Math.Max(0.5, Math.Abs(value)), nameof(ScaleZRangeLimit));
    }

    public double RotationXRangeLimit
    {
        get => sei > 10 ? sei : 1000.0;
        set => SetProperty(ref sei, Math.Max(10, Math.Abs(value)), nameof(RotationXRangeLimit));
    }

    public double RotationYRangeLimit
    {
        get => sej > 10 ? sej : 1000.0;
        set => SetProperty(ref sej, Math.Max(10, Math.Abs(value)), nameof(RotationYRangeLimit));
    }

    public double RotationZRangeLimit
    {
        get => sek > 10 ? sek : 1000.0;
        set => SetProperty(ref sek, Math.Max(10, Math.Abs(value)), nameof(RotationZRangeLimit));
    }

    public double Space3DScaleRangeLimit
    {
        get => sel > 0.1 ? sel : 2.0;
        set => SetProperty(ref sel, Math.Max(0.5, Math.Abs(value)), nameof(Space3DScaleRangeLimit));
    }

    public double Space3DPosXRangeLimit
    {
        get => sem > 10 ? sem : 1920.0;
        set => SetProperty(ref sem, Math.Max(10, Math.Abs(value)), nameof(Space3DPosXRangeLimit));
    }

    public double Space3DPosYRangeLimit
    {
        get => sen > 10 ? sen : 5000.0;
        // The minimum stored here is 100, above the fallback threshold of 10, so small inputs read
        // back as 100, not 5000. Setting 50 stores and returns 100. Only an unset field returns
        // 5000.
        set => SetProperty(ref sen, Math.Max(100, Math.Abs(value)), nameof(Space3DPosYRangeLimit));
    }

    public double Space3DPosZRangeLimit
    {
        get => seo > 10 ? seo : 5000.0;
        set => SetProperty(ref seo, Math.Max(100, Math.Abs(value)), nameof(Space3DPosZRangeLimit));
    }

    public double Space3DRotationXRangeLimit
    {
        get => ser > 10 ? ser : 1000.0;
        set => SetProperty(ref ser, Math.Max(10, Math.Abs(value)), nameof(Space3DRotationXRangeLimit));
    }

    public double Space3DRotationYRangeLimit
    {
        get => ses > 10 ? ses : 1000.0;
        set => SetProperty(ref ses, Math.Max(10, Math.Abs(value)), nameof(Space3DRotationYRangeLimit));
    }

    public double Space3DRotationZRangeLimit
    {
        get => seu > 10 ? seu : 1000.0;
        set => SetProperty(ref seu, Math.Max(10, Math.Abs(value)), nameof(Space3DRotationZRangeLimit));
    }

    public Space3DKeyframeTrack? Space3DTrack
    {
        get => sgc;
        set
        {
            if (SetProperty(ref sgc, value, nameof(Space3DTrack)))
            {
                OnPropertyChanged(nameof(HasMotion));
                OnPropertyChanged(nameof(HasSpace3DKeyframes));
            }
        }
    }

    public bool HasSpace3DKeyframes
    {
        get
        {
            // Ignores Enabled. See HasSpace3DAnimated for the value that matches sampling.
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

    public Space3DSample ResolveSpace3D(double localSeconds)
    {
        var track = Space3DTrack;
        // Keyframes only take effect when the track exists, has keyframes and is enabled.
        // HasSpace3DKeyframes ignores Enabled, so it can be true while this method still returns
        // the static values.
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
    /// Call this after changing keyframes inside the existing Space3DTrack. The reference does not
    /// change, so the setter would not raise anything.
    /// </summary>
    public void NotifySpace3DTrackChanged()
    {
        OnPropertyChanged(nameof(Space3DTrack));
        OnPropertyChanged(nameof(HasMotion));
        OnPropertyChanged(nameof(HasSpace3DKeyframes));
    }

    public double ScenePitchRangeLimit
    {
        get => sev > 10 ? sev : 1000.0;
        set => SetProperty(ref sev, Math.Max(10, Math.Abs(value)), nameof(ScenePitchRangeLimit));
    }

    public double SceneYawRangeLimit
    {
        get => sew > 10 ? sew : 1000.0;
        set => SetProperty(ref sew, Math.Max(10, Math.Abs(value)), nameof(SceneYawRangeLimit));
    }

    public double SceneRollRangeLimit
    {
        get => sex > 10 ? sex : 1000.0;
        set => SetProperty(ref sex, Math.Max(10, Math.Abs(value)), nameof(SceneRollRangeLimit));
    }

    public double CameraPitchRangeLimit
    {
        get => sey > 10 ? sey : 1000.0;
        set => SetProperty(ref sey, Math.Max(10, Math.Abs(value)), nameof(CameraPitchRangeLimit));
    }

    public double CameraYawRangeLimit
    {
        get => sez > 10 ? sez : 1000.0;
        set => SetProperty(ref sez, Math.Max(10, Math.Abs(value)), nameof(CameraYawRangeLimit));
    }

    public double CameraRollRangeLimit
    {
        get => sfa > 10 ? sfa : 1000.0;
        set => SetProperty(ref sfa, Math.Max(10, Math.Abs(value)), nameof(CameraRollRangeLimit));
    }

    public double CameraPosX
    {
        get => sfb;
        set => SetProperty(ref sfb, value, nameof(CameraPosX));
    }

    public double CameraPosXRangeLimit
    {
        get => sfc > 10 ? sfc : 5000.0;
        set => SetProperty(ref sfc, Math.Max(100, Math.Abs(value)), nameof(CameraPosXRangeLimit));
    }

    public double CameraPosY
    {
        get => sfd;
        set => SetProperty(ref sfd, value, nameof(CameraPosY));
    }

    public double CameraPosYRangeLimit
    {
        get => sfe > 10 ? sfe : 5000.0;
        set => SetProperty(ref sfe, Math.Max(100, Math.Abs(value)), nameof(CameraPosYRangeLimit));
    }

    public double CameraPosZ
    {
        get => sff;
        set => SetProperty(ref sff, value, nameof(CameraPosZ));
    }

    public double CameraPosZRangeLimit
    {
        get => sfg > 10 ? sfg : 5000.0;
        set => SetProperty(ref sfg, Math.Max(100, Math.Abs(value)), nameof(CameraPosZRangeLimit));
    }

    public double CameraPitch
    {
        get => sfh;
        set => SetProperty(ref sfh, value, nameof(CameraPitch));
    }

    public double CameraYaw
    {
        get => sfi;
        set => SetProperty(ref sfi, value, nameof(CameraYaw));
    }

    public double CameraRoll
    {
        get => sfj;
        set => SetProperty(ref sfj, value, nameof(CameraRoll));
    }

    public double ScenePitch
    {
        get => sfk;
        set => SetProperty(ref sfk, value, nameof(ScenePitch));
    }

    public double SceneYaw
    {
        get => sfl;
        set => SetProperty(ref sfl, value, nameof(SceneYaw));
    }

    public double SceneRoll
    {
        get => sfm;
        set => SetProperty(ref sfm, value, nameof(SceneRoll));
    }

    public double CameraAnchorPoint
    {
        get => sfn;
        set => SetProperty(ref sfn, value, nameof(CameraAnchorPoint));
    }

    public double CameraFov
    {
        get => sfo;
        set => SetProperty(ref sfo, value, nameof(CameraFov));
    }

    public double CameraFocalLength
    {
        // Stored 0 or negative reads as 50. The setter accepts any value, so a negative stored
        // value is hidden by this fallback.
        get => sfp > 0 ? sfp : 50;
        set => SetProperty(ref sfp, value, nameof(CameraFocalLength));
    }

    public bool CameraAutoCenter
    {
        get => sfq;
        set => SetProperty(ref sfq, value, nameof(CameraAutoCenter));
    }

    public bool CameraDofEnabled
    {
        get => sfr;
        set => SetProperty(ref sfr, value, nameof(CameraDofEnabled));
    }

    public double CameraFocusDistance
    {
        get => sfs;
        set => SetProperty(ref sfs, value, nameof(CameraFocusDistance));
    }

    public double CameraBlurAmount
    {
        get => sft;
        set => SetProperty(ref sft, value, nameof(CameraBlurAmount));
    }

    public bool CameraApertureChangeBlur
    {
        get => sfu;
        set => SetProperty(ref sfu, value, nameof(CameraApertureChangeBlur));
    }

    public bool CameraApertureChangeLight
    {
        get => sfv;
        set => SetProperty(ref sfv, value, nameof(CameraApertureChangeLight));
    }

    public bool IsFocusOnTargetObject
    {
        get => sfw;
        set => SetProperty(ref sfw, value, nameof(IsFocusOnTargetObject));
    }

    public Guid? CameraFocusTargetId
    {
        get => sfx;
        set => SetProperty(ref sfx, value, nameof(CameraFocusTargetId));
    }

    public CameraKeyframeTrack? CameraTrack
    {
        get => sgb;
        set
        {
            if (EqualityComparer<CameraKeyframeTrack?>.Default.Equals(sgb, value))
                return;
            OnPropertyChanging(nameof(CameraTrack));
            OnPropertyChanging(nameof(HasCameraKeyframes));
            sgb = value;
            OnPropertyChanged(nameof(CameraTrack));
            OnPropertyChanged(nameof(HasCameraKeyframes));
        }
    }

    /// <summary>
    /// True only when a track exists with keyframes. A disabled track still counts, unlike in
    /// SampleCamera.
    /// </summary>
    public bool HasCameraKeyframes => CameraTrack?.HasKeyframes == true;

    public CameraSample SampleCamera(double clipLocalSeconds)
    {
        var track = CameraTrack;
        if (track is not null && track.HasKeyframes && track.Enabled)
        {
            // With an active track, position, angles, focal length and scene rotation come from
            // the keyframes. The depth-of-field and aperture settings are always taken from the
            // clip's current values and are never animated.
            var sample = track.Sample(clipLocalSeconds);
            sample.DofEnabled = CameraDofEnabled;
            sample.FocusDistance = CameraFocusDistance;
            sample.BlurAmount = CameraBlurAmount;
            sample.ChangeBlur = CameraApertureChangeBlur;
            sample.ChangeLight = CameraApertureChangeLight;
            return sample;
        }

        // Without an enabled track that has keyframes, every value comes from the static
        // properties. CameraFocalLength reads 50 here when it is stored as 0 or less.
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
