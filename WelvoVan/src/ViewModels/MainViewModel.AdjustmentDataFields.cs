/*
 * Holds one adjustment target's state inside MainViewModel, with every multiplier field starting
 * at 1, which leaves a value unchanged when multiplied.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using System;
using System.Collections.Generic;

namespace WelvoVan.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private sealed partial class AdjustmentTargetData
    {
        private double _scaleMultiplier = 1d;
        private double _scaleXMultiplier = 1d;
        private double _scaleYMultiplier = 1d;
        private double _scaleZ = 1d;
        private double _opacityMultiplier = 1d;
        private double _motionScaleMultiplier = 1d;
        private double _creativeLookIntensity = 100d;
        /// <summary>
        /// Readonly fixes only the list reference, so its contents can still be added to or
        /// cleared.
        /// </summary>
        private readonly List<ClipEffect> _effects = new List<ClipEffect>();
        private string _cacheSignature = string.Empty;
        /// <summary>
        /// A set keeps each clip id at most once, so adding a repeated id changes nothing.
        /// </summary>
        private readonly HashSet<Guid> _appliedAdjustmentClipIds = new HashSet<Guid>();
        private readonly List<TimelineClip> _appliedClips = new List<TimelineClip>();
        private double _cameraPosY = 800d;
        private double _cameraFov = 60d;
        private double _cameraFocalLength = 50d;
        /// <summary>
        /// Takes its default from CameraKeyframe, so it matches that type's own default focus
        /// distance.
        /// </summary>
        private double _cameraFocusDistance = CameraKeyframe.DefaultFocusDistance;
        private bool _cameraChangeBlur = true;
        private bool _cameraChangeLight = true;
    }
}
