using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using System;
using System.Collections.Generic;

namespace WelvoVan.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private sealed partial class AdjustmentTargetData
    {
        /// <summary>
        /// Scale, opacity, contrast, saturation and gamma start at 1, the multiplicative identity,
        /// so a new adjustment leaves its targets unchanged.
        /// </summary>
        private double _scaleX = 1d;
        private double _scaleY = 1d;
        private double _opacity = 1d;
        private double _contrast = 1d;
        private double _saturation = 1d;
        private double _gamma = 1d;
        /// <summary>
        /// Intensity is on a 0 to 100 scale, unlike the 1-based factors above; 100 is the full
        /// default.
        /// </summary>
        private double _intensity = 100d;
        private readonly List<ClipEffect> _effects = new List<ClipEffect>();
        private string _name = string.Empty;
        /// <summary>
        /// A HashSet keeps each target layer id once, so adding the same layer twice is ignored.
        /// </summary>
        private readonly HashSet<Guid> _targetLayerIds = new HashSet<Guid>();
        private readonly List<TimelineClip> _targetClips = new List<TimelineClip>();
        private double _width = 800d;
        private double _angle = 60d;
        private double _radius = 50d;
        private double _reach = 800d;
        private bool _isEnabled = true;
        /// <summary>
        /// Starts true, so a new adjustment reaches every layer, not only the ones in the target
        /// sets.
        /// </summary>
        private bool _affectsAllLayers = true;
    }
}
