/*
 * Stabilises a timeline clip's media through a stabiliser effect. It checks the selection and the
 * source file, then clamps the effect's parameters and runs the stabiliser service, writing
 * progress into the effect. The output is then imported into the media pool and swapped into the
 * clip as one undoable step. The effect's IsStabilizing flag blocks a second run and is cleared on
 * every exit once set. A separate list item class lets its pin state drive its context-menu
 * header.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;

namespace WelvoVan.ViewModels;

public partial class InspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Stabilises the target clip's source file with the given stabiliser effect (or the clip's
    /// first stabiliser effect), imports the result into the media pool and swaps it into the clip.
    /// </summary>
    private async Task StabilizeClipAsync(ClipEffect? effect)
    {
        // Counts selected clips across all tracks; a null timeline or track list yields 0, so the
        // multi-select check passes.
        int selectedCount = _timelineViewModel?.Tracks?
            .SelectMany(t => t.Clips)
            .Count(c => c.IsSelected) ?? 0;

        // Only TargetClip is processed, so more than one selected clip stops the run with a dialog
        // instead.
        if (selectedCount > 1)
        {
            AppDialog.Show(AppStrings.StabilizeMultiSelectBlocked, AppStrings.StabilizeDialogTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        TimelineClip? clip = TargetClip;
        if (clip == null || clip.MediaItem == null || string.IsNullOrEmpty(clip.MediaItem.FilePath))
        {
            AppDialog.Show(AppStrings.StabilizeNoClip, AppStrings.StabilizeDialogTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // With no effect passed, falls back to the clip's first stabiliser; a clip without one
        // returns silently, with no dialog.
        effect ??= clip.Effects?.FirstOrDefault(e => e.IsStabilizer);
        if (effect == null)
            return;

        // Ignores a request while this effect already has a run in progress.
        if (effect.IsStabilizing)
            return;

        // A repeat run reads the saved original file rather than the clip's current, already
        // stabilised media. For example, after a first run the clip points at the output, but
        // OriginalMediaFilePath still holds the source.
        string sourcePath = !string.IsNullOrEmpty(effect.OriginalMediaFilePath)
            ? effect.OriginalMediaFilePath
            : clip.MediaItem.FilePath;
        if (!File.Exists(sourcePath))
        {
            AppDialog.Show(AppStrings.StabilizeSourceMissing + sourcePath, AppStrings.StabilizeDialogTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Stored values are clamped, and the int cast truncates fractions: a shakiness of 7.8
        // becomes 7, and an accuracy of 40 becomes 15.
        int shakiness = (int)Math.Clamp(effect.GetParamValue(StabilizerParams.Shakiness, 5), 1, 10);
        int accuracy = (int)Math.Clamp(effect.GetParamValue(StabilizerParams.Accuracy, 15), 1, 15);
        int smoothing = (int)Math.Clamp(effect.GetParamValue(StabilizerParams.Smoothing, 30), 1, 100);
        double zoom = Math.Clamp(effect.GetParamValue(StabilizerParams.Zoom, 5), 0, 20);

        ClipEffect stabilizerEffect = effect;
        // Set before the try so the finally block always clears it.
        stabilizerEffect.IsStabilizing = true;
        stabilizerEffect.StabilizeProgress = 0;
        stabilizerEffect.StabilizeStatus = AppStrings.StabilizeStatusAnalyzing;
        try
        {
            VideoStabilizerService stabilizer = new();
            Progress<StabilizationProgress> progress = new(p => stabilizerEffect.StabilizeProgress = p.Percent);
            StabilizationResult result = await stabilizer.StabilizeVideoAsync(
                sourcePath, null, shakiness, accuracy, smoothing, zoom, progress, CancellationToken.None);

            // Without a MainViewModel the output file is still produced, but it is not imported
            // and the clip stays unchanged, with no message.
            MediaPoolViewModel? mediaPool = (Application.Current?.MainWindow?.DataContext as MainViewModel)?.MediaPool;
            if (mediaPool != null)
            {
                await mediaPool.AddFilesAsync(new[] { result.OutputPath }, null);

                // Matches by exact path; if no pool item has the output path, the clip is left
                // unchanged.
                MediaItem? stabilizedItem = mediaPool.MediaItems.FirstOrDefault(m => m.FilePath == result.OutputPath);
                if (stabilizedItem != null)
                {
                    MediaItem originalItem = clip.MediaItem;
                    // Captured before any effect or clip change, so undo restores the effect's
                    // original path, status and stabilised flag together.
                    ClipSnapshot before = ClipSnapshot.Capture(clip);
                    // Only the first successful run records the original path; later runs keep it.
                    if (string.IsNullOrEmpty(stabilizerEffect.OriginalMediaFilePath))
                        stabilizerEffect.OriginalMediaFilePath = originalItem.FilePath;

                    stabilizerEffect.IsStabilized = true;
                    stabilizerEffect.StabilizeStatus = AppStrings.StabilizeStatusComplete;
                    clip.MediaItem = stabilizedItem;

                    (Application.Current?.MainWindow?.DataContext as MainViewModel)?.InvalidateEffectiveVideoSource(clip.Id);
                    // Source start time is passed unchanged for both sides, so the swap assumes
                    // the stabilised file keeps the source's timing. The effect's stabilised state
                    // is undone and redone with the swap, in the same step.
                    _timelineViewModel?.RecordCompound(new List<IUndoableAction>
                    {
                        new SwapMediaAction(_timelineViewModel, clip, originalItem, clip.SourceStartTime, stabilizedItem, clip.SourceStartTime),
                        new ModifyClipFullStateAction(clip, before, ClipSnapshot.Capture(clip), _timelineViewModel.NotifyClipModified)
                    }, "Stabilize");
                    _timelineViewModel?.NotifyClipModified();
                }
            }
        }
        catch (Exception ex)
        {
            // Marks the status failed, logs the error and shows the exception message to the user.
            stabilizerEffect.StabilizeStatus = AppStrings.StabilizeStatusFailed;
            AppLogger.LogError(AppStrings.StabilizeFailed, "InspectorViewModel.StabilizeClipAsync", ex);
            AppDialog.Show(AppStrings.StabilizeFailedPrefix + ex.Message, AppStrings.StabilizeDialogTitle,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success, failure and the early-skip paths inside the try alike.
            stabilizerEffect.IsStabilizing = false;
        }
    }
}

/// <summary>
/// IsMotionEffect raises no change notification, unlike IsPinned.
/// </summary>
public class AvailableEffectItem : ObservableObject
{
    private bool isMotionEffect;
    private bool isPinned;

    public string Name { get; set; } = string.Empty;

    public bool IsMotionEffect
    {
        get => isMotionEffect;
        set => isMotionEffect = value;
    }

    public bool IsPinned
    {
        get => isPinned;
        set
        {
            // SetProperty returns true only on an actual change, so the header notification fires
            // only when the pin state flips.
            if (SetProperty(ref isPinned, value))
                OnPropertyChanged(nameof(PinMenuHeader));
        }
    }

    public string PinMenuHeader => IsPinned ? AppStrings.ContextMenuUnpin : AppStrings.ContextMenuPin;
}
