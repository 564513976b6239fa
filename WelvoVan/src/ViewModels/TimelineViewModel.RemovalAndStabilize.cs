using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Services.BackgroundRemoval;
using WelvoVan.Views;

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel : ObservableObject
{
    public enum RippleOperationKind
    {
        CloseGapToAnchor = 0,
        JoinAfterMovedClip = 1,
        Ripple,
        Shift,
        ExtendEnd,
        TrimEnd,
    }

    /// <summary>
    /// Background removal on the selected timeline clip.
    ///   image → dedicated image matting model, falling back to RVM when only that model is installed;
    ///   video → RVM.
    /// When no model is found the download dialog is offered. The alpha result is added to the
    /// media pool and the clip is swapped onto it as one undoable step.
    /// Surfaces the busy overlay with progress while running.
    /// </summary>
    public async Task StartBackgroundRemovalAsync()
    {
        if (IsBusy)
        {
            AppDialog.Show(LocalizationService.Get("TL.WaitForCurrent"),
                LocalizationService.Get("Busy.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var selected = GetSelectedClips();
        if (selected.Count != 1)
        {
            AppDialog.Show(LocalizationService.Get("TL.ClipRequired"),
                LocalizationService.Get("Busy.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var clip = selected[0];
        var mediaItem = clip.MediaItem;
        if (mediaItem == null || clip.IsGraphic || clip.IsAdjustmentClip || mediaItem.Type == MediaType.Audio)
        {
            AppDialog.Show(LocalizationService.Get("TL.BgRemNeedsVideoOrImage"),
                LocalizationService.Get("Busy.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A reversed clip would need its frames baked in reverse order. It is refused, and
        // IsReversed is cleared on swap, which only holds because of this guard.
        if (clip.IsReversed)
        {
            AppDialog.Show(LocalizationService.Get("TL.BgRemNoReverse"),
                LocalizationService.Get("Busy.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Matting processes source frames one-to-one, so only 100% speed is accepted. The
        // tolerance absorbs floating-point drift around 1.0.
        if (Math.Abs(clip.Speed - 1.0) > 0.0001)
        {
            AppDialog.Show(LocalizationService.Get("TL.BgRemSpeedNeeds100"),
                LocalizationService.Get("Busy.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Resolve the matting model: images prefer the dedicated image model, videos use RVM.
        var isImage = mediaItem.Type == MediaType.Image;
        MattingEngine engine;
        string? modelPath;
        // Image fallback order is the dedicated image model first, then RVM if only that is
        // installed, then the download dialog. When the dialog is used, the engine comes from the
        // model the user picked.
        if (isImage)
        {
            engine = MattingEngine.BiRefNet;
            modelPath = RvmBackgroundRemovalService.FindImageModel();
            // FindImageModel takes any model when no image model is named; the RVM one goes to the RVM engine.
            if (string.IsNullOrEmpty(modelPath) || Path.GetFileName(modelPath).Contains("rvm", StringComparison.OrdinalIgnoreCase))
            {
                modelPath = RvmBackgroundRemovalService.FindModel();
                if (!string.IsNullOrEmpty(modelPath))
                {
                    engine = MattingEngine.Rvm;
                }
                else
                {
                    var dlg = new ModelDownloadDialog(true, Application.Current?.MainWindow);
                    var dlgResult = dlg.ShowDialog();
                    if (dlgResult != true || string.IsNullOrEmpty(dlg.DownloadedFilePath))
                    {
                        return;
                    }
                    modelPath = dlg.DownloadedFilePath;
                    engine = dlg.SelectedModel.Engine;
                }
            }
        }
        else
        {
            engine = MattingEngine.Rvm;
            modelPath = RvmBackgroundRemovalService.FindModel();
            if (string.IsNullOrEmpty(modelPath))
            {
                var dlg = new ModelDownloadDialog(false, Application.Current?.MainWindow);
                var dlgResult = dlg.ShowDialog();
                if (dlgResult != true || string.IsNullOrEmpty(dlg.DownloadedFilePath))
                {
                    return;
                }
                modelPath = dlg.DownloadedFilePath;
                engine = MattingEngine.Rvm;
            }
        }

        var sourceW = mediaItem.EffectiveWidth;
        var sourceH = mediaItem.EffectiveHeight;
        // Zero or negative dimensions mean the media was never probed, and the request cannot size
        // the model input or the output.
        if (sourceW <= 0 || sourceH <= 0)
        {
            AppDialog.Show(LocalizationService.Get("TL.BgRemNoDimensions"),
                LocalizationService.Get("Busy.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var frameRate = mediaItem.FrameRate > 0 ? mediaItem.FrameRate : 25.0;
        var start = clip.SourceStartTime;
        // Duration is timeline time, so multiplying by Speed gives the span of source media to
        // process. Speed is already held at 1.0 above, so this is clip.Duration in practice. The
        // 0.001 floor keeps the span from going to zero or negative.
        var duration = TimeSpan.FromSeconds(clip.Duration.TotalSeconds * Math.Max(0.001, clip.Speed));

        // Output goes in a BgRemove folder beside the source file, or under the storage root when
        // the source path has no directory. The timestamp suffix keeps repeated runs from
        // overwriting earlier mattes that may still be referenced by undo history.
        var bakeDir = Path.Combine(Path.GetDirectoryName(mediaItem.FilePath) ?? FLEXStorageService.RootDirectory, "BgRemove");
        FLEXStorageService.EnsureDirectory(bakeDir);
        var ts = DateTime.Now.ToString("yyyyMMddHHmmss");
        var srcBase = Path.GetFileNameWithoutExtension(mediaItem.FilePath);
        var ext = isImage ? ".png" : Services.RenderPipeline.AppConstants.ProresFourFourFourFourExtension;
        var outputPath = Path.Combine(bakeDir, $"{srcBase}_alpha_{ts}{ext}");

        var request = new BackgroundRemovalRequest
        {
            InputPath = mediaItem.FilePath,
            ModelPath = modelPath,
            OutputPath = outputPath,
            SourceWidth = sourceW,
            SourceHeight = sourceH,
            FrameRate = frameRate,
            Start = start,
            Duration = duration,
            HasAudio = mediaItem.HasAudioStream,
            IsImage = isImage,
            Engine = engine
        };

        // Progress<T> captures the UI context here, so the BusyProgress updates run on the UI
        // thread.
        var progress = new Progress<BackgroundRemovalProgress>(p => { BusyProgress = p.Percent; });
        using var cts = new System.Threading.CancellationTokenSource();

        // IsBusy is set only after every early return, so the finally below is the single place
        // that clears it.
        IsBusy = true;
        BusyProgress = 0;
        AppLogger.LogInfo(string.Format(
            LocalizationService.Get("Log.BgRem.Start"),
            clip.Name, sourceW, sourceH, frameRate, duration.TotalSeconds, engine), LocalizationService.Get("Log.Tag.Timeline"));
        try
        {
            var result = await RvmBackgroundRemovalService.BakeAsync(request, progress, cts.Token);

            AppLogger.LogInfo(LocalizationService.Get("Log.BgRem.Done"), LocalizationService.Get("Log.Tag.Timeline"));

            var mainVm = Application.Current?.MainWindow?.DataContext as MainViewModel;
            var mediaPool = mainVm?.MediaPool
                ?? throw new InvalidOperationException(LocalizationService.Get("TL.MediaPoolUnavailable"));

            await mediaPool.AddFilesAsync(new[] { result.OutputPath });

            // The lookup is case-insensitive so a path normalized differently by the pool still
            // matches. If the file did not land in the pool, this throws into the error dialog,
            // and the clip is left untouched.
            var newMediaItem = mediaPool.MediaItems.FirstOrDefault(m => string.Equals(m.FilePath, result.OutputPath, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException(LocalizationService.Get("TL.AddedMatteUnavailable"));
            if (result.Width > 0) newMediaItem.Width = result.Width;
            if (result.Height > 0) newMediaItem.Height = result.Height;
            if (result.FrameRate > 0) newMediaItem.FrameRate = result.FrameRate;
            // The baked output covers exactly the clip's span. Its media duration is set to the
            // clip duration so trimming cannot reach past what was rendered.
            newMediaItem.Duration = clip.Duration;
            if (isImage)
            {
                // Image mattes are written as PNG with alpha. These 8-bit alpha defaults apply
                // only when probing left the fields empty.
                if (string.IsNullOrEmpty(newMediaItem.PixelFormat)) newMediaItem.PixelFormat = "yuva420p";
                if (newMediaItem.BitDepth <= 0) newMediaItem.BitDepth = 8;
            }
            else
            {
                // A probed format is kept if there is one. Otherwise the alpha-capable 10-bit
                // formats are recorded so later stages treat the matte as carrying transparency.
                newMediaItem.PixelFormat = string.IsNullOrEmpty(newMediaItem.PixelFormat) ? "yuv444p10le|yuv420p10le" : newMediaItem.PixelFormat;
                if (newMediaItem.BitDepth <= 0) newMediaItem.BitDepth = 10;
            }
            AppLogger.LogInfo(LocalizationService.Get("Log.BgRem.PoolAdded"), LocalizationService.Get("Log.Tag.Timeline"));

            var oldMediaItem = clip.MediaItem;
            var oldSourceStart = clip.SourceStartTime;
            var oldIsReversed = clip.IsReversed;

            clip.MediaItem = newMediaItem;
            // The baked file starts at the clip's old in-point, so the source offset is reset to
            // zero. The undo action records the old offset so it can be restored.
            clip.SourceStartTime = TimeSpan.Zero;
            clip.IsReversed = false;
            if (isImage || newMediaItem.Type == MediaType.Image)
            {
                newMediaItem.ThumbnailPath = result.OutputPath;
                // The clip shows the item's thumbnail, the output itself: a clip thumbnail path is
                // deleted by InvalidateAlphaThumbnails below, which would delete the baked image.
                clip.ClipThumbnailPath = null;
                clip.ClipFilmstripPath = null;
            }
            clip.InvalidateAlphaThumbnails();
            clip.NotifyThumbnailModeChanged(TimelineThumbnailMode);
            // Both the local MainViewModel reference and the window's DataContext are invalidated,
            // so the effective source refreshes whichever instance is live.
            MainViewModel?.InvalidateEffectiveVideoSource(clip.Id);
            (Application.Current?.MainWindow?.DataContext as MainViewModel)?.InvalidateEffectiveVideoSource(clip.Id);

            // The undo record is written after the swap is complete. Undo restores the old media
            // item, its source offset and the reversed flag in one step.
            UndoRedoService?.Record(new SwapMediaAction(this, clip, oldMediaItem, oldSourceStart, newMediaItem, TimeSpan.Zero, oldIsReversed));
            NotifyClipModified();
            AppLogger.LogInfo(string.Format(
                LocalizationService.Get("Log.BgRem.ClipReplaced"), clip.Name, newMediaItem.FileName), LocalizationService.Get("Log.Tag.Timeline"));
        }
        catch (OperationCanceledException)
        {
            AppLogger.LogInfo(LocalizationService.Get("Log.BgRem.Cancelled"), LocalizationService.Get("Log.Tag.Timeline"));
        }
        catch (Exception ex)
        {
            AppLogger.LogError(LocalizationService.Get("Log.BgRem.Error"), LocalizationService.Get("Log.Tag.Timeline"), ex);
            AppDialog.Show(LocalizationService.Format("TL.BgRemFailed", ex.Message), LocalizationService.Get("Busy.Title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            BusyProgress = 0;
        }
    }

    /// <summary>
    /// Video stabilization on the selected clip. Reuses the same StabilizeEffect the
    /// inspector shows: the clip's own effect parameters (Shakiness/Accuracy/Smoothing/Zoom)
    /// drive the stabilization.
    ///
    /// Media-pool-first: the stabilized file is added to the media pool before the clip
    /// references it. The original file is kept on the effect (OriginalMediaFilePath) and
    /// the swap is one undo step.
    /// </summary>
    public async Task StartVideoStabilizeAsync()
    {
        if (IsBusy)
        {
            AppDialog.Show(LocalizationService.Get("TL.WaitForCurrent"),
                LocalizationService.Get("Busy.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var selected = GetSelectedClips();
        if (selected.Count != 1)
        {
            AppDialog.Show(LocalizationService.Get("TL.ClipRequired"),
                LocalizationService.Get("Busy.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var clip = selected[0];
        var mediaItem = clip.MediaItem;
        if (mediaItem == null || clip.IsGraphic || clip.IsAdjustmentClip
            || mediaItem.Type != MediaType.Video || string.IsNullOrEmpty(mediaItem.FilePath))
        {
            AppDialog.Show(LocalizationService.Get("TL.StabilizeNeedsVideo"),
                LocalizationService.Get("Busy.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Ensure the effect exists: the inspector panel may never have been opened for
        // this clip, and the stabilizer reads parameters from this very object.
        clip.Effects ??= [];
        // Only the first stabilizer effect on the clip is used. If the catalog cannot create one,
        // the hard-coded defaults below drive the run instead.
        var existingStab = clip.Effects.FirstOrDefault(e => e.IsStabilizer);
        bool stabAdded = existingStab == null;
        if (existingStab == null)
        {
            existingStab = ClipEffectCatalog.CreateEffect(LocalizationService.Get("Effect.Stabilize"));
            if (existingStab is not null)
                clip.Effects.Add(existingStab);
        }

        // The effect's own values drive the stabilization passes.
        int shakiness = existingStab != null ? (int)Math.Clamp(existingStab.GetParamValue(StabilizerParams.Shakiness, 5), 1, 10) : 5;
        int accuracy = existingStab != null ? (int)Math.Clamp(existingStab.GetParamValue(StabilizerParams.Accuracy, 15), 1, 15) : 15;
        int smoothing = existingStab != null ? (int)Math.Clamp(existingStab.GetParamValue(StabilizerParams.Smoothing, 30), 1, 100) : 30;
        double zoom = existingStab != null ? Math.Clamp(existingStab.GetParamValue(StabilizerParams.Zoom, 5), 0, 20) : 5;

        if (existingStab != null)
        {
            existingStab.IsStabilizing = true;
            existingStab.StabilizeProgress = 0;
            existingStab.StabilizeStatus = LocalizationService.Get("Stab.Starting");
        }

        IsBusy = true;
        BusyProgress = 0;
        AppLogger.LogInfo(string.Format(
            LocalizationService.Get("Log.Stab.Start"), clip.Name, mediaItem.FilePath), LocalizationService.Get("Log.Tag.Stabilize"));

        using var cts = new CancellationTokenSource();
        try
        {
            var stabilizer = new VideoStabilizerService();
            var progress = new Progress<StabilizationProgress>(p =>
            {
                if (existingStab != null)
                {
                    existingStab.StabilizeProgress = p.Percent;
                    existingStab.StabilizeStatus = p.Stage;
                }
                BusyProgress = p.Percent;
            });

            var result = await stabilizer.StabilizeVideoAsync(
                string.IsNullOrEmpty(existingStab?.OriginalMediaFilePath) ? mediaItem.FilePath : existingStab.OriginalMediaFilePath,
                null, shakiness, accuracy, smoothing, zoom, progress, cts.Token);

            MediaPoolViewModel mediaPool = (Application.Current?.MainWindow?.DataContext as MainViewModel)?.MediaPool
                ?? throw new InvalidOperationException(LocalizationService.Get("TL.MediaPoolUnavailable"));

            // Add the stabilized file to the media pool first; the pool item is what
            // lets rewrite/render trace a clip back to its source.
            await mediaPool.AddFilesAsync(new[] { result.OutputPath });

            // Unlike background removal, this match is an exact, case-sensitive path comparison.
            var newMediaItem = mediaPool.MediaItems.FirstOrDefault(m => m.FilePath == result.OutputPath)
                ?? throw new InvalidOperationException(LocalizationService.Get("TL.AddedStabUnavailable"));

            var oldMediaItem = clip.MediaItem;
            // The undo state is taken now, without the effect this job added, so undo takes that
            // effect off again along with the stabilised state.
            var before = ClipSnapshot.Capture(clip);
            if (stabAdded) before.Effects?.RemoveAll(e => e.Id == existingStab?.Id);
            if (existingStab != null)
            {
                // The original path is written only once. Re-stabilizing an already stabilized
                // clip keeps pointing at the first unstabilized file, not at an intermediate
                // result.
                if (string.IsNullOrEmpty(existingStab.OriginalMediaFilePath))
                    existingStab.OriginalMediaFilePath = oldMediaItem.FilePath;
                existingStab.IsStabilized = true;
                existingStab.StabilizeStatus = LocalizationService.Get("Stab.Done");
            }

            clip.MediaItem = newMediaItem;
            // Both sources start at the original first frame, so SourceStartTime doesn't
            // need re-mapping.
            MainViewModel?.InvalidateEffectiveVideoSource(clip.Id);
            (Application.Current?.MainWindow?.DataContext as MainViewModel)?.InvalidateEffectiveVideoSource(clip.Id);

            // The source offset is the same before and after the swap, because the stabilized file
            // is frame-aligned with the original. The effect's state is undone with the swap.
            RecordCompound(new List<IUndoableAction>
            {
                new SwapMediaAction(this, clip, oldMediaItem, clip.SourceStartTime, newMediaItem, clip.SourceStartTime),
                new ModifyClipFullStateAction(clip, before, ClipSnapshot.Capture(clip), NotifyClipModified)
            }, "Stabilize");
            NotifyClipModified();

            AppLogger.LogInfo(string.Format(
                LocalizationService.Get("Log.Stab.ClipReplaced"), clip.Name, newMediaItem.FileName), LocalizationService.Get("Log.Tag.Stabilize"));
        }
        catch (OperationCanceledException)
        {
            if (existingStab != null) existingStab.StabilizeStatus = LocalizationService.Get("Stab.Cancelled");
            AppLogger.LogInfo(LocalizationService.Get("Log.Stab.Cancelled"), LocalizationService.Get("Log.Tag.Stabilize"));
        }
        catch (Exception ex)
        {
            if (existingStab != null) existingStab.StabilizeStatus = LocalizationService.Get("Stab.Failed");
            AppLogger.LogError(LocalizationService.Get("Stab.Failed"), LocalizationService.Get("Log.Tag.Stabilize"), ex);
            AppDialog.Show(LocalizationService.Format("TL.StabilizeFailed", ex.Message),
                LocalizationService.Get("Busy.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // IsStabilizing is cleared on success, cancel and failure alike, so the inspector
            // never stays stuck in its running state.
            if (existingStab != null)
                existingStab.IsStabilizing = false;
            IsBusy = false;
            BusyProgress = 0;
        }
    }
}
