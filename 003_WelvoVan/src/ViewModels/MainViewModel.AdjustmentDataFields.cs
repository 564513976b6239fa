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
        private double hkb = 1d;
        private double hkc = 1d;
        private double hkd = 1d;
        private double hki = 1d;
        private double hku = 1d;
        private double hkv = 1d;
        /// <summary>
        /// Intensity is on a 0 to 100 scale, unlike the 1-based factors above; 100 is the full
        /// default.
        /// </summary>
        private double hlx = 100d;
        private readonly List<ClipEffect> hmd = new List<ClipEffect>();
        private string hme = string.Empty;
        /// <summary>
        /// A HashSet keeps each target layer id once, so adding the same layer twice is ignored.
        /// </summary>
        private readonly HashSet<Guid> hmf = new HashSet<Guid>();
        private readonly List<TimelineClip> hmg = new List<TimelineClip>();
        private double hmj = 800d;
        private double hmo = 60d;
        private double hmp = 50d;
        private double hmr = 800d;
        private bool hmt = true;
        /// <summary>
        /// Starts true, so a new adjustment reaches every layer, not only the ones in the target
        /// sets.
        /// </summary>
        private bool hmu = true;
    }
}
