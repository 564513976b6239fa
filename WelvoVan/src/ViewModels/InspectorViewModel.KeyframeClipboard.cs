/*
 * Routes the generic keyframe delete, copy, cut and paste commands to a single keyframe category
 * of the inspector. Delete, copy and cut check the categories in a fixed order (transformation,
 * camera, crop, deform, then effects, with delete also checking 3D space after camera), and only
 * the first category that has selected keys is acted on; selections in later categories are left
 * as they are. Paste ignores selections and uses the type recorded by KeyframeClipboardService,
 * pasting at that category's own edit time.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;
using Color  = System.Windows.Media.Color;
using Brush  = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Point  = System.Windows.Point;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        // -----------------------------------------------------------------------
        // Smart keyframe delete: targets transform keys if any are selected,
        // otherwise the camera, 3D, crop, deform or effect keys.
        // -----------------------------------------------------------------------
        public void DeleteSelectedKeyframes()
        {
            // When Transformation is null the lifted comparison null > 0 is false, so control
            // falls through to the camera check instead of throwing.
            if (Transformation?.SelectedTimes.Count > 0)
            {
                Transformation.DeleteSelectedKeys();
                return;
            }

            if (CameraSelectedTimes.Count > 0)
            {
                DeleteSelectedCameraKeys();
                return;
            }

            // Only delete checks 3D space keys; copy and cut go straight from camera to crop.
            if (Space3DSelectedTimes.Count > 0)
            {
                DeleteSelectedSpace3DKeys();
                return;
            }

            if (CropSelectedTimes.Count > 0)
            {
                DeleteSelectedCropKeys();
                return;
            }

            if (DeformSelectedTimes.Count > 0)
            {
                DeleteSelectedDeformKeys();
                return;
            }

            // Check the selected effect first, then scan the clip's effects and
            // ActiveVideoEffects for any effect that has selected keyframes.
            if (SelectedVideoEffect?.SelectedTimes?.Count > 0)
            {
                // The selected effect wins even if other effects also have selected keys, so only
                // its keys are deleted.
                DeleteSelectedEffectKeys(SelectedVideoEffect);
            }
            else
            {
                // TargetClip's effects are searched before ActiveVideoEffects; the second search
                // runs only when the first yields null, either because no effect matched or
                // because TargetClip or its Effects is null.
                var effect = TargetClip?.Effects?.FirstOrDefault(e => e.SelectedTimes?.Count > 0)
                             ?? ActiveVideoEffects?.FirstOrDefault(e => e.SelectedTimes?.Count > 0);
                // If no effect anywhere has selected keys, the command does nothing.
                if (effect != null)
                    DeleteSelectedEffectKeys(effect);
            }
        }

        // -----------------------------------------------------------------------
        // Smart keyframe copy: targets transform keys if any are selected,
        // otherwise the camera, crop, deform or effect keys.
        // -----------------------------------------------------------------------
        public void CopySelectedKeyframes()
        {
            if (Transformation?.SelectedTimes.Count > 0)
            {
                Transformation.CopySelectedKeys();
                return;
            }

            if (CameraSelectedTimes.Count > 0)
            {
                CopySelectedCameraKeys();
                return;
            }

            if (CropSelectedTimes.Count > 0)
            {
                CopySelectedCropKeys();
                return;
            }

            if (DeformSelectedTimes.Count > 0)
            {
                CopySelectedDeformKeys();
                return;
            }

            // Unlike delete, copy neither prefers SelectedVideoEffect nor searches TargetClip's
            // effects; it takes the first active effect with selected keys.
            if (ActiveVideoEffects != null)
            {
                var effect = ActiveVideoEffects.FirstOrDefault(e => e.SelectedTimes?.Count > 0);
                if (effect != null)
                    CopySelectedEffectKeys(effect);
            }
        }

        // -----------------------------------------------------------------------
        // Smart keyframe cut: copies then deletes the selected keys.
        // -----------------------------------------------------------------------
        public void CutSelectedKeyframes()
        {
            if (Transformation?.SelectedTimes.Count > 0)
            {
                // The transformation model does its own copy-then-delete, so no separate copy call
                // is made here.
                Transformation.CutSelectedKeys();
                return;
            }

            if (CameraSelectedTimes.Count > 0)
            {
                CutSelectedCameraKeys();
                return;
            }

            if (CropSelectedTimes.Count > 0)
            {
                CutSelectedCropKeys();
                return;
            }

            if (DeformSelectedTimes.Count > 0)
            {
                CutSelectedDeformKeys();
                return;
            }

            if (ActiveVideoEffects != null)
            {
                // The effect is chosen by the same rule as copy, so cut and copy act on the same
                // effect for a given selection.
                var effect = ActiveVideoEffects.FirstOrDefault(e => e.SelectedTimes?.Count > 0);
                if (effect != null)
                    CutSelectedEffectKeys(effect);
            }
        }

        // -----------------------------------------------------------------------
        // Paste availability: any keyframe clipboard data.
        // -----------------------------------------------------------------------
        public bool CanPasteAnyKeyframes()
        {
            // Reports only that the clipboard holds data, not that a target exists; for example,
            // transformation data with Transformation null still returns true, yet paste does
            // nothing.
            return KeyframeClipboardService.HasData;
        }

        // -----------------------------------------------------------------------
        // Smart paste: pastes whichever clipboard type is present, at the
        // current edit time.
        // -----------------------------------------------------------------------
        public void PasteSelectedKeyframes()
        {
            // Without data there is nothing to paste, so no category is touched.
            if (!KeyframeClipboardService.HasData) return;

            // A clipboard type not listed in this switch pastes nothing.
            switch (KeyframeClipboardService.CurrentType)
            {
                case KeyframeType.Transformation:
                    // The null-conditional call makes this a silent no-op when Transformation is
                    // null.
                    Transformation?.PasteKeysAt(Transformation.EditTime);
                    break;
                case KeyframeType.Crop:
                    PasteCropKeysAt(CropEditTime);
                    break;
                case KeyframeType.Deform:
                    PasteDeformKeysAt(DeformEditTime);
                    break;
                case KeyframeType.Camera:
                    PasteCameraKeysAt(CameraEditTime);
                    break;
                case KeyframeType.Effect:
                {
                    // Prefer the active effect with the same name as the clipboard
                    // source; fall back to the selected effect.
                    var clipEffect = ActiveVideoEffects?.FirstOrDefault(e =>
                        string.Equals(e.Name, KeyframeClipboardService.CopiedEffectName,
                                      StringComparison.OrdinalIgnoreCase))
                        ?? SelectedVideoEffect;
                    // With neither a name match nor a selected effect, the effect keys are not
                    // pasted.
                    if (clipEffect != null)
                        PasteEffectKeysAt(clipEffect, clipEffect.EditTime);
                    break;
                }
            }
        }
    }
}
