/*
 * Holds state shared by every MainViewModel instance. This state is a case-insensitive bitmap
 * cache with a queue of keys, a lock-guarded set of keys being loaded, several fixed string sets
 * built from q.ahb calls, and a nested holder for one target's adjustment values. The static
 * fields are set up once, in declaration order, when the type is first used. The bitmap dictionary
 * and queue are separate collections, so code that adds or removes cache entries has to update
 * both to keep them matching. AdjustmentTargetData only stores values and computes nothing itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Thread-safe map from key to bitmap, shared by all instances. The OrdinalIgnoreCase comparer
    /// makes keys that differ only in letter case, such as "A.PNG" and "a.png", resolve to the same
    /// entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> BitmapCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// First-in, first-out record of keys in the order they were enqueued. It has no comparer, so
    /// the same key queued in two casings becomes two queue items while mapping to one cache entry.
    /// </summary>
    private static readonly ConcurrentQueue<string> BitmapCacheOrder = new();
    /// <summary>
    /// Keys currently being loaded, matched case-insensitively like the cache. HashSet is not
    /// thread-safe, so every read or write must happen inside a lock on BitmapsLoadingLock.
    /// </summary>
    private static readonly HashSet<string> BitmapsLoading = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Dedicated lock object for BitmapsLoading; because it is private, no outside code can take
    /// the same lock and block these sections.
    /// </summary>
    private static readonly object BitmapsLoadingLock = new();
    /// <summary>
    /// Fixed set of seven q.ahb strings where Contains ignores case. The collection initializer
    /// calls Add, which skips duplicates without error, so if two calls return equal strings the
    /// set simply has fewer members. If any q.ahb call throws here, static initialization fails and
    /// MainViewModel cannot be used at all.
    /// </summary>
    private static readonly HashSet<string> hhp = new(StringComparer.OrdinalIgnoreCase)
    {
        q.ahb.wyx(),
        q.ahb.vsx(),
        q.ahb.wyy(),
        q.ahb.wyz(),
        q.ahb.wza(),
        q.ahb.wzb(),
        q.ahb.wzc()
    };
    /// <summary>
    /// Large case-sensitive set: Ordinal compares raw characters, so a lookup must match casing
    /// exactly, and equal strings from different calls collapse into one member.
    /// </summary>
    private static readonly HashSet<string> hhq = new(StringComparer.Ordinal)
    {
        q.ahb.tdw(),
        q.ahb.wzd(),
        q.ahb.wze(),
        q.ahb.tir(),
        q.ahb.wzf(),
        q.ahb.teg(),
        q.ahb.wzg(),
        q.ahb.wzh(),
        q.ahb.tgp(),
        q.ahb.tgq(),
        q.ahb.tgr(),
        q.ahb.tlg(),
        q.ahb.tlh(),
        q.ahb.tlc(),
        q.ahb.tlt(),
        q.ahb.tgf(),
        q.ahb.tlp(),
        q.ahb.tlq(),
        q.ahb.tlr(),
        q.ahb.tls(),
        q.ahb.tmn(),
        q.ahb.tmo(),
        q.ahb.tmm(),
        q.ahb.ucr(),
        q.ahb.uap(),
        q.ahb.tpn(),
        q.ahb.tpo(),
        q.ahb.tpl(),
        q.ahb.tpm(),
        q.ahb.wzi(),
        q.ahb.wzj(),
        q.ahb.tze(),
        q.ahb.tki(),
        q.ahb.wzk(),
        q.ahb.wzl(),
        q.ahb.uam(),
        q.ahb.ubh(),
        q.ahb.tqs(),
        q.ahb.tqq(),
        q.ahb.tqr(),
        q.ahb.tqz(),
        q.ahb.tqt(),
        q.ahb.tqu(),
        q.ahb.tqv(),
        q.ahb.tqw(),
        q.ahb.trc(),
        q.ahb.trd(),
        q.ahb.trb(),
        q.ahb.tra(),
        q.ahb.tsw(),
        q.ahb.tqx(),
        q.ahb.tqy(),
        q.ahb.trg(),
        q.ahb.wzm(),
        q.ahb.wzn(),
        q.ahb.trj(),
        q.ahb.wzo(),
        q.ahb.wzp(),
        q.ahb.trm(),
        q.ahb.wzq(),
        q.ahb.wzr(),
        q.ahb.trp(),
        q.ahb.wzs(),
        q.ahb.wzt(),
        q.ahb.trs(),
        q.ahb.trt(),
        q.ahb.tru(),
        q.ahb.trv(),
        q.ahb.trw(),
        q.ahb.trx(),
        q.ahb.trz(),
        q.ahb.tsa(),
        q.ahb.tsb(),
        q.ahb.tsc(),
        q.ahb.tsd(),
        q.ahb.tsq(),
        q.ahb.tsr(),
        q.ahb.tss(),
        q.ahb.tso(),
        q.ahb.tsp(),
        q.ahb.tst(),
        q.ahb.tsu(),
        q.ahb.tsv(),
        q.ahb.ucl(),
        q.ahb.ucm(),
        q.ahb.ucn(),
        q.ahb.uco(),
        q.ahb.ucp(),
        q.ahb.ucq(),
        q.ahb.tqp(),
        q.ahb.tue(),
        q.ahb.tuf(),
        q.ahb.tug(),
        q.ahb.tuh(),
        q.ahb.tui(),
        q.ahb.tuj(),
        q.ahb.uat(),
        q.ahb.uau(),
        q.ahb.uav(),
        q.ahb.uaw(),
        q.ahb.wzu(),
        q.ahb.wzv(),
        q.ahb.wzw(),
        q.ahb.wzx(),
        q.ahb.wzy(),
        q.ahb.wzz(),
        q.ahb.xaa(),
        q.ahb.xab(),
        q.ahb.xac(),
        q.ahb.xad(),
        q.ahb.xae(),
        q.ahb.xaf(),
        q.ahb.xag(),
        q.ahb.xah(),
        q.ahb.xai(),
        q.ahb.xaj(),
        q.ahb.xak(),
        q.ahb.tno(),
        q.ahb.tnp(),
        q.ahb.tnq(),
        q.ahb.tnr(),
        q.ahb.tnt(),
        q.ahb.tnv(),
        q.ahb.tnx(),
        q.ahb.tnw(),
        q.ahb.tny(),
        q.ahb.tnz(),
        q.ahb.tob(),
        q.ahb.tod(),
        q.ahb.xal(),
        q.ahb.xam(),
        q.ahb.tof(),
        q.ahb.toh(),
        q.ahb.toj(),
        q.ahb.tog(),
        q.ahb.toi(),
        q.ahb.tok(),
        q.ahb.tol(),
        q.ahb.ton(),
        q.ahb.toq(),
        q.ahb.tos(),
        q.ahb.tou(),
        q.ahb.tow(),
        q.ahb.toz(),
        q.ahb.tpb(),
        q.ahb.tpa(),
        q.ahb.tpc(),
        q.ahb.tpd(),
        q.ahb.tpe(),
        q.ahb.tpf(),
        q.ahb.tpg(),
        q.ahb.tph(),
        q.ahb.wcw(),
        q.ahb.xan(),
        q.ahb.xao(),
        q.ahb.xap(),
        q.ahb.xaq(),
        q.ahb.udg(),
        q.ahb.xar(),
        q.ahb.xas(),
        q.ahb.xat(),
        q.ahb.xau(),
        q.ahb.xav(),
        q.ahb.tzl(),
        q.ahb.uuw()
    };
    /// <summary>
    /// Case-sensitive set of eight q.ahb strings; tdw, teg and tki are also called for hhq, so
    /// being in this set does not rule out being in that one.
    /// </summary>
    private static readonly HashSet<string> hhr = new(StringComparer.Ordinal)
    {
        q.ahb.tdw(),
        q.ahb.teg(),
        q.ahb.tkf(),
        q.ahb.tge(),
        q.ahb.tkh(),
        q.ahb.tki(),
        q.ahb.tkj(),
        q.ahb.tjx()
    };
    /// <summary>
    /// Case-sensitive set built from three q.ahb calls.
    /// </summary>
    private static readonly HashSet<string> hhs = new(StringComparer.Ordinal)
    {
        q.ahb.ufj(),
        q.ahb.ufm(),
        q.ahb.ufn()
    };
    /// <summary>
    /// Case-sensitive set of twenty-three q.ahb strings; tir and tgf also feed hhq and tge also
    /// feeds hhr, so these sets overlap.
    /// </summary>
    private static readonly HashSet<string> hht = new(StringComparer.Ordinal)
    {
        q.ahb.tiq(),
        q.ahb.tjh(),
        q.ahb.tji(),
        q.ahb.tjd(),
        q.ahb.tin(),
        q.ahb.tio(),
        q.ahb.til(),
        q.ahb.tim(),
        q.ahb.tip(),
        q.ahb.tir(),
        q.ahb.tgd(),
        q.ahb.tge(),
        q.ahb.tjc(),
        q.ahb.tgf(),
        q.ahb.tjm(),
        q.ahb.tjn(),
        q.ahb.tjk(),
        q.ahb.tjl(),
        q.ahb.tjt(),
        q.ahb.tis(),
        q.ahb.tit(),
        q.ahb.tjo(),
        q.ahb.tjr()
    };
    /// <summary>
    /// Single-entry set holding the q.ahb.tdw string, so Contains is an exact, case-sensitive match
    /// against that one value.
    /// </summary>
    private static readonly HashSet<string> hhu = new(StringComparer.Ordinal)
    {
        q.ahb.tdw()
    };
    /// <summary>
    /// Holds the same single tdw entry as hhu but is a separate instance, so adding to one would
    /// not change the other.
    /// </summary>
    private static readonly HashSet<string> hhv = new(StringComparer.Ordinal)
    {
        q.ahb.tdw()
    };

    private sealed partial class AdjustmentTargetData
    {
        /// <summary>
        /// Mutable holder for one target's transform, crop, opacity, motion, colour, effect and 3D
        /// values. Auto-properties start at 0, false or null. The multiplier properties use
        /// explicit backing fields, so their starting values come from those fields instead.
        /// </summary>
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }
        public double ScaleMultiplier { get => _scaleMultiplier; set => _scaleMultiplier = value; }
        public double ScaleXMultiplier { get => _scaleXMultiplier; set => _scaleXMultiplier = value; }
        public double ScaleYMultiplier { get => _scaleYMultiplier; set => _scaleYMultiplier = value; }
        public double Rotation { get; set; }
        public double RotationX { get; set; }
        public double RotationY { get; set; }
        public double RotationZ { get; set; }
        public double ScaleZ { get => _scaleZ; set => _scaleZ = value; }
        public double PositionZ { get; set; }
        /// <summary>
        /// These keyframe flags are independent of the numeric fields below; nothing in this class
        /// keeps a flag and its values in step.
        /// </summary>
        public bool HasKeyframedTransform { get; set; }
        public bool HasKeyframedDeform { get; set; }
        public bool HasKeyframedCrop { get; set; }
        public double CropLeft { get; set; }
        public double CropTop { get; set; }
        public double CropRight { get; set; }
        public double CropBottom { get; set; }
        public double CropCornerRadius { get; set; }
        public double CropRotation { get; set; }
        /// <summary>
        /// Nullable, so every reader must handle a missing track.
        /// </summary>
        public CropKeyframeTrack? CropTrack { get; set; }
        public double OpacityMultiplier { get => _opacityMultiplier; set => _opacityMultiplier = value; }
        public double MotionScaleMultiplier { get => _motionScaleMultiplier; set => _motionScaleMultiplier = value; }
        public double MotionTranslateX { get; set; }
        public double MotionTranslateY { get; set; }
        public double MotionRotation { get; set; }
        public double MotionBlurRadius { get; set; }
        public double Exposure { get; set; }
        public double Brightness { get; set; }
        public double Contrast { get; set; }
        public double Saturation { get; set; }
        public double Gamma { get; set; }
        public double Highlights { get; set; }
        public double Midtones { get; set; }
        public double Shadows { get; set; }
        public double Temperature { get; set; }
        public double Tint { get; set; }
        public double Hue { get; set; }
        public double Vibrance { get; set; }
        public double Whites { get; set; }
        public double Blacks { get; set; }
        public double Grayscale { get; set; }
        public double Sepia { get; set; }
        public double ColorBalanceRed { get; set; }
        public double ColorBalanceGreen { get; set; }
        public double ColorBalanceBlue { get; set; }
        public double ColorizeHue { get; set; }
        public double ColorizeSaturation { get; set; }
        public double ColorizeAmount { get; set; }
        /// <summary>
        /// CreativeLook, LutPath and Filter have no initializer, so they are null until assigned
        /// even though declared non-nullable.
        /// </summary>
        public string CreativeLook { get; set; }
        public double CreativeLookIntensity { get => _creativeLookIntensity; set => _creativeLookIntensity = value; }
        public string LutPath { get; set; }
        public string Filter { get; set; }
        public bool InvertColors { get; set; }
        public bool FlipH { get; set; }
        public bool FlipV { get; set; }
        /// <summary>
        /// Effects, AppliedAdjustmentClipIds and AppliedClips are get-only, so callers can add or
        /// remove items but cannot swap in a new collection, and every reader sees the same
        /// instance.
        /// </summary>
        public List<ClipEffect> Effects => _effects;
        public string CacheSignature { get => _cacheSignature; set => _cacheSignature = value; }
        /// <summary>
        /// HashSet&lt;Guid&gt; ignores a repeated Add, so each clip id is recorded once.
        /// AppliedClips is a List and keeps duplicates, so the two counts can differ.
        /// </summary>
        public HashSet<Guid> AppliedAdjustmentClipIds => _appliedAdjustmentClipIds;
        public List<TimelineClip> AppliedClips => _appliedClips;

        // 3D Camera
        public bool HasCamera3D { get; set; }
        /// <summary>
        /// CameraPosY, CameraFov, CameraFocalLength, CameraFocusDistance, CameraChangeBlur and
        /// CameraChangeLight go through explicit backing fields, so unlike the auto-properties
        /// around them their initial values need not be zero or false.
        /// </summary>
        public double CameraPosX { get; set; }
        public double CameraPosY { get => _cameraPosY; set => _cameraPosY = value; }
        public double CameraPosZ { get; set; }
        public double CameraPitch { get; set; }
        public double CameraYaw { get; set; }
        public double CameraRoll { get; set; }
        public double CameraFov { get => _cameraFov; set => _cameraFov = value; }
        public double CameraFocalLength { get => _cameraFocalLength; set => _cameraFocalLength = value; }
        public bool CameraDofEnabled { get; set; }
        public double CameraFocusDistance { get => _cameraFocusDistance; set => _cameraFocusDistance = value; }
        public double CameraBlurAmount { get; set; }
        public bool CameraChangeBlur { get => _cameraChangeBlur; set => _cameraChangeBlur = value; }
        public bool CameraChangeLight { get => _cameraChangeLight; set => _cameraChangeLight = value; }

        // 3D Scene
        public double ScenePitch { get; set; }
        /// <summary>
        /// SceneYaw and SceneRoll, with ScenePitch, hold scene-level rotation kept apart from the
        /// camera angles above; all three start at 0.
        /// </summary>
        public double SceneYaw { get; set; }
        public double SceneRoll { get; set; }
    }
}
