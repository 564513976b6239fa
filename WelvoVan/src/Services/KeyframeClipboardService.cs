/*
 * Keeps one process-wide keyframe clipboard in static fields. Each Copy method stores a
 * time-ordered list of cloned keyframes for one keyframe kind and marks that kind as current.
 * CanPaste reports whether a requested kind matches the last copy, and for effects whether the
 * effect name matches too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services;

/// <summary>
/// Lightweight in-memory holder for copied keyframes. Intentionally singleton-style static.
/// </summary>
public static class KeyframeClipboardService
{
    /// <summary>
    /// The last copied kind; it stays null until the first copy, and HasData checks exactly that.
    /// </summary>
    private static KeyframeType? _currentType;
    private static List<MotionKeyframe>? _copiedTransformationKeys;
    private static List<CropKeyframe>? _copiedCropKeys;
    private static List<DeformKeyframe>? _copiedDeformKeys;
    private static List<EffectKeyframe>? _copiedEffectKeys;
    private static List<CameraKeyframe>? _copiedCameraKeys;
    private static List<Space3DKeyframe>? _copiedSpace3DKeys;
    /// <summary>
    /// Set only by CopyEffect, and CanPaste checks it only for the Effect kind.
    /// </summary>
    private static string? _copiedEffectName;

    public static KeyframeType? CurrentType
    {
        get => _currentType;
        private set => _currentType = value;
    }

    public static bool HasData => CurrentType.HasValue;

    public static List<MotionKeyframe>? CopiedTransformationKeys
    {
        get => _copiedTransformationKeys;
        private set => _copiedTransformationKeys = value;
    }

    public static List<CropKeyframe>? CopiedCropKeys
    {
        get => _copiedCropKeys;
        private set => _copiedCropKeys = value;
    }

    public static List<DeformKeyframe>? CopiedDeformKeys
    {
        get => _copiedDeformKeys;
        private set => _copiedDeformKeys = value;
    }

    public static List<EffectKeyframe>? CopiedEffectKeys
    {
        get => _copiedEffectKeys;
        private set => _copiedEffectKeys = value;
    }

    public static List<CameraKeyframe>? CopiedCameraKeys
    {
        get => _copiedCameraKeys;
        private set => _copiedCameraKeys = value;
    }

    public static List<Space3DKeyframe>? CopiedSpace3DKeys
    {
        get => _copiedSpace3DKeys;
        private set => _copiedSpace3DKeys = value;
    }

    public static string? CopiedEffectName
    {
        get => _copiedEffectName;
        private set => _copiedEffectName = value;
    }

    public static void CopyTransformation(IEnumerable<MotionKeyframe> keys)
    {
        // Copying one kind leaves the lists of the other kinds in place; only CurrentType decides
        // which of them CanPaste accepts.
        CopiedTransformationKeys = keys.Select(k => k.Clone()).OrderBy(k => k.Time).ToList();
        CurrentType = KeyframeType.Transformation;
    }

    public static void CopyCrop(IEnumerable<CropKeyframe> keys)
    {
        CopiedCropKeys = keys.Select(k => k.Clone()).OrderBy(k => k.Time).ToList();
        CurrentType = KeyframeType.Crop;
    }

    public static void CopyDeform(IEnumerable<DeformKeyframe> keys)
    {
        CopiedDeformKeys = keys.Select(k => k.Clone()).OrderBy(k => k.Time).ToList();
        CurrentType = KeyframeType.Deform;
    }

    public static void CopyEffect(string effectName, IEnumerable<EffectKeyframe> keys)
    {
        // The effect name is stored with the keys so that a paste can be limited to the same
        // effect.
        CopiedEffectName = effectName;
        CopiedEffectKeys = keys.Select(k => k.Clone()).OrderBy(k => k.Time).ToList();
        CurrentType = KeyframeType.Effect;
    }

    public static void CopyCamera(IEnumerable<CameraKeyframe> keys)
    {
        CopiedCameraKeys = keys.Select(k => k.Clone()).OrderBy(k => k.Time).ToList();
        CurrentType = KeyframeType.Camera;
    }

    public static void CopySpace3D(IEnumerable<Space3DKeyframe> keys)
    {
        CopiedSpace3DKeys = keys.Select(k => k.Clone()).OrderBy(k => k.Time).ToList();
        CurrentType = KeyframeType.Space3D;
    }

    public static bool CanPaste(KeyframeType type, string? effectName = null)
    {
        // Only the most recently copied kind can be pasted. For example, after CopyCrop and then
        // CopyDeform, CanPaste(Crop) is false even though the crop list is still held.
        if (CurrentType != type)
            return false;

        // For effects the name must match ignoring case, so "Blur" pastes onto "blur". Passing a
        // null effectName skips the name check entirely.
        if (type == KeyframeType.Effect && effectName != null &&
            !string.Equals(CopiedEffectName, effectName, StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }
}
