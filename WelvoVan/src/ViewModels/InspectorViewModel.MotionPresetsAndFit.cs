/*
 * Manages motion keyframes, per-effect playhead sync, transformation presets, the font list,
 * position slider ranges and fit-to-project state for the inspector. Toggling a keyframe works out
 * a clip-local time, edits the clip's motion track, then forces animation on and refreshes
 * dependent views and the preview. Applying a preset goes to the selected timeline clips, or to
 * TargetClip when none are selected. It writes the preset's earliest keyframe into each clip's
 * transformation effect and then rebuilds the inspector's effect lists. Fit state comes from
 * GetClipFitScales, whose per-axis scales RefreshFitToProjectState turns into the fit flag, label
 * and tooltip.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using WelvoVan.Models;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Linq;
using WelvoVan.Services;
using WelvoVan.Views;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Toggles a keyframe at the current clip-local time: an existing keyframe within 0.02 s is
        /// removed, otherwise one is added holding every current position, rotation and scale
        /// value.
        /// </summary>
        private void ToggleKeyframeForProperty()
        {
            if (TargetClip == null || _timelineViewModel == null)
                return;

            var clip = TargetClip;
            // A null track ends the toggle before anything is changed.
            var track = _timelineViewModel.EnsureMotionTrack(clip);
            if (track == null)
                return;

            // Prefers the Transformation editor's edit time and otherwise uses playhead minus clip
            // start, clamped to the clip length; the 0.0001 floor keeps the range valid for
            // zero-length clips. Example: playhead 12.5 s, clip start 10 s, duration 2 s gives
            // 2.5, clamped to 2.0.
            double localTime = Transformation != null
                ? Math.Clamp(Transformation.EditTime, 0.0, Math.Max(0.0001, clip.Duration.TotalSeconds))
                : (_timelineViewModel != null
                    ? Math.Clamp((_timelineViewModel.PlayheadPosition - clip.StartTime).TotalSeconds, 0.0, Math.Max(0.0001, clip.Duration.TotalSeconds))
                    : 0.0);

            // Uses the same 0.02 s tolerance as RefreshInlineKeyframeProperties, so the indicators
            // and the toggle agree on what counts as "at" a keyframe.
            if (track.KeyframeNear(localTime, 0.02) != null)
            {
                track.RemoveNear(localTime, 0.02);
            }
            else
            {
                // Non-positive scales are stored as 1, so a keyframe never records a zero or
                // negative scale.
                double scale  = Scale  <= 0 ? 1 : Scale;
                double scaleZ = ScaleZ <= 0 ? 1 : ScaleZ;
                track.AddOrUpdate(localTime, PositionX, PositionY, scale, Rotation, RotationX, RotationY, RotationZ, scaleZ, PositionZ);
            }

            track.Enabled   = true; // sync gate + preview render share the same switch
            IsAnimateChecked = true;
            IsBasicAnimateChecked = true;
            OnPropertyChanged(nameof(IsBasicAnimateChecked));

            // The effect is enabled and the clip notified before the editors and keyframe lists
            // refresh, so those refreshes read the updated track.
            AutoEnableTransformationEffect(clip);
            clip.NotifyMotionTrackChanged();
            Transformation?.Refresh();
            RefreshInlineKeyframeProperties();
            RefreshMotionKeyframeItems();

            // Re-render the preview so the keyframe edit appears immediately,
            // even when the transport is paused.
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Refreshes the four inline per-property keyframe indicator booleans based on
        /// whether the current track has a keyframe near the playhead position.
        /// </summary>
        public void RefreshInlineKeyframeProperties()
        {
            // With no motion track or no timeline, every indicator is cleared rather than left
            // stale.
            if (TargetClip?.MotionTrack == null || _timelineViewModel == null)
            {
                IsPositionXKeyframed = false;
                IsPositionYKeyframed = false;
                IsScaleKeyframed = false;
                IsRotationKeyframed = false;
                return;
            }

            var track = TargetClip.MotionTrack;
            // Reads only the playhead, unlike ToggleKeyframeForProperty, which prefers the
            // Transformation editor's edit time; the clamp is the same.
            double localTime = Math.Clamp(
                (_timelineViewModel.PlayheadPosition - TargetClip.StartTime).TotalSeconds,
                0.0,
                Math.Max(0.0001, TargetClip.Duration.TotalSeconds));

            bool hasKeyframeNear = track.KeyframeNear(localTime, 0.02) != null;

            // The lookup is by time only, so all four indicators always carry the same value.
            IsPositionXKeyframed = hasKeyframeNear;
            IsPositionYKeyframed = hasKeyframeNear;
            IsScaleKeyframed     = hasKeyframeNear;
            IsRotationKeyframed  = hasKeyframeNear;
        }

        /// <summary>
        /// Returns true if the given effect should automatically snap the timeline playhead
        /// to any of its keyframes when selected.
        /// </summary>
        public bool ShouldSyncEffectPlayhead(ClipEffect? eff)
        {
            if (eff == null)
                return false;

            // The first matching category wins, with Transformation checked first, then Deform, 3D
            // Space and Crop. Names are compared case-insensitively alongside the flags; for
            // example, an unflagged effect named "masking" uses IsCropSyncPlayhead.
            if (WelvoVan.Models.TimelineClip.IsTransformationEffect(eff) ||
                eff.IsTransformation ||
                string.Equals(eff.Name, "Transformation", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(eff.Name, "Transform", StringComparison.OrdinalIgnoreCase))
            {
                return IsTransformSyncPlayhead;
            }

            if (eff.IsDeformEffect || string.Equals(eff.Name, "Deform", StringComparison.OrdinalIgnoreCase))
            {
                return IsDeformSyncPlayhead;
            }

            if (eff.Is3DTransform ||
                string.Equals(eff.Name, "3D Space", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(eff.Name, "3DSpace", StringComparison.OrdinalIgnoreCase))
            {
                return IsSpace3DSyncPlayhead;
            }

            if (eff.IsCropEffect ||
                string.Equals(eff.Name, "Crop", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(eff.Name, "Masking", StringComparison.OrdinalIgnoreCase))
            {
                return IsCropSyncPlayhead;
            }

            // Any effect outside the four categories uses the general effect toggle.
            return IsEffectSyncPlayhead;
        }

        /// <summary>
        /// Backwards compatible alias for the old Transform sync toggle.
        /// </summary>
        public bool IsSyncTimelinePlayhead
        {
            // Reads and writes the Transform toggle directly, so both names always hold the same
            // value.
            get => IsTransformSyncPlayhead;
            set => IsTransformSyncPlayhead = value;
        }

        /// <summary>
        /// Ensures the clip has an enabled Transformation effect so keyframing / presets
        /// actually influence the rendered preview.
        /// </summary>
        private void EnsureTransformationEnabled()
        {
            if (TargetClip == null) return;
            // Only the first transformation-like effect is considered; enabling it also clears the
            // clip's transform bypass and raises an Effects change.
            var te = TargetClip.Effects?.FirstOrDefault(e => e.IsTransformation ||
                string.Equals(e.Name, "Transformation", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(e.Name, "Transform", StringComparison.OrdinalIgnoreCase));
            if (te != null)
            {
                if (!te.IsEnabled) { te.IsEnabled = true; TargetClip.IsTransformBypassed = false; TargetClip.RaisePropertyChanged(nameof(TargetClip.Effects)); }
            }
            // Checked independently of the clip lookup, so a disabled selected transformation
            // effect is enabled even when the clip's list gave no match.
            if (SelectedVideoEffect is { } selectedEffect &&
                (selectedEffect.IsTransformation ||
                 string.Equals(selectedEffect.Name, "Transformation", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(selectedEffect.Name, "Transform", StringComparison.OrdinalIgnoreCase)) &&
                !selectedEffect.IsEnabled)
            {
                selectedEffect.IsEnabled = true; // triggers Effects rebuild
            }
        }

        /// <summary>
        /// Keeps thumbnails at 16:9; a width of 160 gives a height of 90.
        /// </summary>
        public double PresetThumbnailHeight => Math.Round(PresetThumbnailWidth * 9.0 / 16.0);

        /// <summary>
        /// Returns the entered name, or null when the dialog is not confirmed or throws; exceptions
        /// are logged. The predicate passed is the negation of IsValidName, so it reports a name as
        /// invalid.
        /// </summary>
        private string AskForPresetName(string suggestedName, bool isRename = false)
        {
            try
            {
                var dialog = new WelvoVan.Views.PresetNameDialog(
                    isRename ? $"Rename '{suggestedName}'" : $"Save '{suggestedName}'",
                    isRename ? "New name:" : "Name (letters, numbers, spaces, - and _):",
                    isRename ? "Rename Preset" : "Save Preset",
                    suggestedName,
                    n => !WelvoVan.Services.TransformationPresetService.IsValidName(n),
                    isRename)
                {
                    Owner = System.Windows.Application.Current?.MainWindow
                };

                bool? result = dialog.ShowDialog();
                // Only an explicit true result returns text; false or null both yield null.
                return result == true ? dialog.NameText : null;
            }
            catch (Exception ex)
            {
                WelvoVan.Services.AppLogger.LogError($"AskForPresetName Error: {ex.Message}", "InspectorViewModel", ex);
                return null;
            }
        }

        [RelayCommand]
        public void ApplyMotionPreset(TransformationPreset? preset)
        {
            if (preset == null) return;
            
            // Determine which clips to target
            var targetClips = _timelineViewModel?.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
            // Clips are collected from every track by IsSelected; with none selected and no
            // TargetClip, the method returns before changing anything.
            if (targetClips == null || targetClips.Count == 0)
            {
                // Fallback to current target clip if none selected in timeline (e.g. opened from context menu)
                if (TargetClip != null)
                    targetClips = new List<TimelineClip> { TargetClip };
                else
                    return;
            }
            
            // The Transformation editor gets the preset as well.
            Transformation.ApplyPreset(preset.Name, fillSelection: false);

            // Apply to all targeted clips
            foreach (var clip in targetClips)
            {
                // Ensure clip has a transformation effect before applying preset.
                clip.EnsureDefaultTransformationEffect();

                // Remove a disabled Transformation effect that carries no keyframes.
                {
                    // After the default effect is ensured, one disabled transformation effect with
                    // no keyframes is removed, so the lookup below finds a remaining one.
                    var dupEffect = clip.Effects?.FirstOrDefault(e =>
                        (e.IsTransformation ||
                         string.Equals(e.Name, "Transformation", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(e.Name, "Transform", StringComparison.OrdinalIgnoreCase))
                        && !e.IsEnabled // Only remove disabled duplicates
                        && (e.KeyframeTrack == null || e.KeyframeTrack.Keyframes.Count == 0));
                    if (dupEffect != null)
                        clip.Effects?.Remove(dupEffect);
                }
                
                var transEffect = clip.Effects?.FirstOrDefault(e => e.IsTransformation ||
                    string.Equals(e.Name, "Transformation", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Transform", StringComparison.OrdinalIgnoreCase));
                
                if (transEffect != null)
                {
                    transEffect.IsEnabled = true;  // Must be enabled for preset to render
                    transEffect.IsExpanded = true;
                    
                    // A preset with no keys only enables and expands the effect and leaves its
                    // parameter values unchanged.
                    if (preset.Keys.Count > 0)
                    {
                        // Use the first keyframe's values as the static transformation
                        var firstKey = preset.Keys.OrderBy(k => k.TimeFraction).First();
                        
                        // Keys are ordered by TimeFraction and the earliest one is used. Size is a
                        // percentage: preset Scale 0 becomes 100 and Scale 1.5 becomes 150.
                        transEffect.SetParamValue("PositionX", firstKey.PositionX);
                        transEffect.SetParamValue("PositionY", firstKey.PositionY);
                        // Scale: preset value 0.0 means 100% (default, no scaling), >0 means explicit scale
                        transEffect.SetParamValue("Size", (firstKey.Scale <= 0 ? 1.0 : firstKey.Scale) * 100.0);
                        transEffect.SetParamValue("Rotation", firstKey.Rotation);
                    }
                }
                
                // Each clip is notified inside the loop, so every targeted clip raises its own
                // change.
                clip.NotifyEffectsChanged();
            }
            
            // Sync Inspector model
            if (TargetClip != null)
            {
                // The lists are rebuilt from TargetClip after all clips are edited, so the
                // inspector shows the updated effects before its transform entry is enabled and
                // the Effects tab selected.
                RebuildEffectsLists(TargetClip);
                var transformEffect = ActiveVideoEffects.FirstOrDefault(e => e.IsTransformation ||
                    string.Equals(e.Name, "Transformation", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Transform", StringComparison.OrdinalIgnoreCase));
                if (transformEffect != null)
                {
                    transformEffect.IsEnabled = true;
                    transformEffect.IsExpanded = true;
                }
                SelectedTab = InspectorTab.Effects;
            }
            
            // Trigger preview refresh to show the preset immediately
            _requestPreviewUpdate();
        }

        [RelayCommand]
        public void RenameMotionPreset(TransformationPreset? preset)
        {
            if (preset == null) return;
            // Renaming is delegated to the Transformation editor's command, which owns the name
            // prompt.
            Transformation.RenamePresetCommand.Execute(preset);
        }

        [RelayCommand]
        public void DeleteMotionPreset(TransformationPreset? preset)
        {
            if (preset == null) return;
            // Deletion goes by preset name through the preset service.
            _presetService.Delete(preset.Name);
        }

        private void PopulateFonts()
        {
            // The fixed names are added first so they lead the list. Installed fonts are appended
            // afterwards with duplicates skipped, and any exception from the font service is
            // swallowed, keeping whatever was already added.
            var fonts = new[]
            {
                "Arial", "Arial Black", "Bahnschrift", "Calibri", "Cambria", "Candara",
                "Cascadia Code", "Cascadia Mono", "Comic Sans MS", "Consolas", "Constantia",
                "Corbel"
            };
            foreach (var f in fonts) AvailableFonts.Add(f);
            
            // Populate with installed system fonts
            try 
            {
                foreach (var f in WelvoVan.Services.FontService.AllFontNames)
                {
                    if (!AvailableFonts.Contains(f))
                        AvailableFonts.Add(f);
                }
            } 
            catch { }
        }

        /// <summary>
        /// A range limit above 10 wins; otherwise the canvas width is used, else 1920. The minimum
        /// mirrors it, so a limit of 0 on a 3840-wide canvas gives -3840 to 3840.
        /// </summary>
        public double PositionSliderMaxX => PositionXRangeLimit > 10 ? PositionXRangeLimit : (_getCanvasResolution?.Invoke().Item1 ?? 1920);
        public double PositionSliderMinX => -PositionSliderMaxX;

        public double PositionSliderMaxY => PositionYRangeLimit > 10 ? PositionYRangeLimit : (_getCanvasResolution?.Invoke().Item2 ?? 1080);
        public double PositionSliderMinY => -PositionSliderMaxY;

        /// <summary>
        /// Notify that sliders should refresh when project resolution changes.
        /// Called externally when a new project session is created.
        /// </summary>
        public void NotifyProjectSizeChanged()
        {
            // These are computed properties without backing fields, so they must be raised by hand
            // for bound sliders to re-read them.
            OnPropertyChanged(nameof(PositionSliderMinX));
            OnPropertyChanged(nameof(PositionSliderMaxX));
            OnPropertyChanged(nameof(PositionSliderMinY));
            OnPropertyChanged(nameof(PositionSliderMaxY));

            if (TargetClip != null)
                RefreshFitToProjectState(TargetClip);
        }

        /// <summary>
        /// Returns per-axis fit scales where X starts at 1.0 and Y is the smaller aspect ratio
        /// divided by the larger. Example: a 1920x1080 project (1.7778) and a 1080x1920 clip
        /// (0.5625) give Y = 0.5625 / 1.7778 = 0.3164.
        /// </summary>
        private (double X, double Y) GetClipFitScales(TimelineClip? clip)
        {
            // A missing resolver or non-positive size falls back to 1920x1080; a null clip then
            // yields (1, 1).
            var (projW, projH) = _getCanvasResolution?.Invoke() ?? (1920, 1080);
            if (projW <= 0 || projH <= 0)
            {
                projW = 1920; projH = 1080;
            }
            if (clip is null)
                return (1.0, 1.0);

            double projectAspect = (double)projW / projH;

            // A missing dimension stays 0 here so the lookups below can fill it in before the
            // project size is used as the last fallback.
            double sourceW = clip.MediaItem is { } item && item.Width > 0 ? item.Width : 0;
            double sourceH = clip.MediaItem is { } mi  && mi.Height  > 0 ? mi.Height  : 0;

            // Adjustment clips are virtual and have no media source, so their
            // dimensions fall back to the project size. Use the underlying video
            // clip's actual dimensions instead.
            if (clip.IsAdjustmentClip && (sourceW <= 0 || sourceH <= 0))
            {
                // Picks the non-adjustment clip with the lowest track index below this clip that
                // overlaps it in time; the strict comparisons mean clips that only touch do not
                // count.
                var belowClip = _timelineViewModel?.Tracks
                        .Where(t => t.TrackIndex < clip.TrackIndex)
                        .SelectMany(t => t.Clips)
                        .Where(c => !c.IsAdjustmentClip &&
                                    clip.StartTime < c.EndTime &&
                                    c.StartTime < clip.EndTime)
                        .OrderBy(c => c.TrackIndex)
                        .FirstOrDefault();
                if (belowClip?.MediaItem is { } belowItem && belowItem.Width > 0 && belowItem.Height > 0)
                {
                    sourceW = belowItem.Width;
                    sourceH = belowItem.Height;
                }
            }

            if (sourceW <= 0 || sourceH <= 0)
            {
                // Only when the size is still unknown, the preview layers from the main window's
                // view model are searched, matching by clip reference or by id string.
                if (System.Windows.Application.Current?.MainWindow?.DataContext is MainViewModel mainVm
                    && mainVm.Preview?.VisualLayers is { } visualLayers)
                {
                    var previewLayer = visualLayers.FirstOrDefault(l =>
                        ReferenceEquals(l.TimelineClip, clip)
                        || string.Equals(l.ClipId, clip.Id.ToString(), StringComparison.OrdinalIgnoreCase));

                    if (previewLayer is { MediaWidth: > 0, MediaHeight: > 0 })
                    {
                        sourceW = previewLayer.MediaWidth;
                        sourceH = previewLayer.MediaHeight;
                    }
                }
            }

            // The project size is the last fallback, which gives the clip the project's aspect
            // ratio.
            if (sourceW <= 0 || sourceH <= 0)
            {
                sourceW = projW;
                sourceH = projH;
            }

            // Rotations within 1° of 90 or 270 swap width and height: -90 gives 90 % 180 = 90 and
            // swaps, 180 gives 0 and does not, 89.5 swaps.
            bool swapRotatedDimensions = Math.Abs((Math.Abs(clip.Rotation) % 180.0) - 90.0) < 1.0;
            double renderedWidth = swapRotatedDimensions ? sourceH : sourceW;
            double renderedHeight = swapRotatedDimensions ? sourceW : sourceH;
            double clipAspect;
            if (renderedWidth > 0 && renderedHeight > 0)
            {
                clipAspect = renderedWidth / renderedHeight;
            }
            else if (clip.AspectRatio > 0)
            {
                clipAspect = clip.AspectRatio;
            }
            else
            {
                clipAspect = projectAspect;
            }

            double baseFitX = 1.0;
            double baseFitY = projectAspect >= clipAspect
                ? clipAspect / projectAspect
                : projectAspect / clipAspect;

            // Both scales are clamped to MinScaleValue..10 and rounded to four decimals, so later
            // comparisons use stable values.
            baseFitX = Math.Round(Math.Clamp(baseFitX, MinScaleValue, 10.0), 4);
            baseFitY = Math.Round(Math.Clamp(baseFitY, MinScaleValue, 10.0), 4);

            return (baseFitX, baseFitY);
        }

        private void RefreshFitToProjectState(TimelineClip? clip)
        {
            if (clip is null) return;

            // Scales count as the same within 0.01, which happens when the clip's aspect ratio
            // nearly matches the project's.
            var (fitScaleX, fitScaleY) = GetClipFitScales(clip);
            bool sameScale = Math.Abs(fitScaleX - fitScaleY) < 0.01;

            // Determine the target fit state from the active transformation effect
            var transEffect = ActiveTransformationEffect;
            bool isFitted;
            // For a secondary transformation effect, the Size percent divided by 100 is compared
            // against the fit scale within 0.01. Example: Size 31.64 gives 0.3164, which matches Y
            // = 0.3164 and counts as fitted. Otherwise the clip's own flag is used.
            if (IsActiveTransformationSecondary && transEffect is { } te)
            {
                // Read current scale percent from the secondary effect
                double scalePct = te.GetParamValue("Size", 100.0) / 100.0;
                double targetScale = sameScale ? fitScaleX : fitScaleY;
                isFitted = Math.Abs(scalePct - targetScale) < 0.01;
            }
            else
            {
                isFitted = clip.IsFittedToProject;
            }

            CanFitToProject = true;
            IsFittedToProject = isFitted;
            // With equal scales the label shows the X value when fitted and plain "FIT" otherwise;
            // with differing scales it shows X when fitted and Y when not.
            FitToggleLabel = sameScale
                ? (isFitted ? $"✓ FIT ({fitScaleX:F2})" : "FIT")
                : (isFitted ? $"✓ FIT ({fitScaleX:F2})" : $"✓ FIT ({fitScaleY:F2})");
            FitToggleToolTip = sameScale
                ? "Entfernt die Skalierung, die den Clip passend zur Projektgröße macht."
                : (isFitted
                    ? "Entfernt die achsenspezifische Skalierung, die den Clip am Projekt ausrichtet."
                    : $"Skaliert den Clip passend zur Projektgröße (Scale X/Y = 100 x {fitScaleY:F2})");
        }

        private TimelineClip? ResolveActiveTransformationClip()
        {
            // Always resolves to the inspector's current TargetClip.
            return TargetClip;
        }
    }
}
