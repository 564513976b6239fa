/*
 * Handles the project file flows of the main view model: Premiere XML export and import, timed
 * autosave, opening a saved or recent project, and attaching a file to a clip. Each user-facing
 * entry point shows a file dialog when no path is given, runs the heavy work through a project,
 * import or export service, and then updates the shared view model state (StatusMessage,
 * ProjectFilePath, ProjectName, IsProjectModified, the timeline) on the caller's context. Autosave
 * reads the same path and modified flag that import and open set. After a project is loaded or
 * imported, the playhead is moved before the preview is refreshed for its position.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Localization;
using WelvoVan.Services;
using WelvoVan.Views;
using Microsoft.Win32;
using System.Windows;

namespace WelvoVan.ViewModels
{
    /// <summary>
    /// 主应用视图模型
    /// </summary>
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// If the dialog is cancelled, the method returns without touching the status. Export
        /// failures are caught, logged and shown in an error dialog. A clipboard failure is caught
        /// in its own block, so a file that was written is never reported as a failed export.
        /// </summary>
        private async Task ExportXmemlAsync(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                var dialog = new SaveFileDialog
                {
                    Title = "导出 Premiere XML",
                    Filter = "Premiere XML (*.xml;*.prproj)|*.xml;*.prproj",
                    DefaultExt = ".xml",
                    FileName = string.IsNullOrWhiteSpace(ProjectName) ? "Untitled.xml" : ProjectName + ".xml"
                };
                if (dialog.ShowDialog() != true)
                    return;
                filePath = dialog.FileName;
            }

            try
            {
                StatusMessage = "正在导出 Premiere XML...";
                // Export runs off the UI thread.
                await Task.Run(() => XmemlExportService.Export(filePath, this));
                StatusMessage = $"已导出: {Path.GetFileName(filePath)}";
                AppLogger.LogInfo($"导出 Premiere XML: {filePath}", "XMEML");

                if (AppDialog.Show(
                        Application.Current?.MainWindow,
                        $"已导出到：{filePath}\n是否将 XML 内容复制到剪贴板？",
                        "导出 Premiere XML",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Reads the written file back from disk as UTF-8 rather than keeping the
                        // XML in memory, so the clipboard gets exactly what was saved.
                        var xml = File.ReadAllText(filePath, Encoding.UTF8);
                        Clipboard.SetText(xml);
                        StatusMessage = $"已复制到剪贴板: {Path.GetFileName(filePath)}";
                        AppLogger.LogInfo($"已将导出的 XML 复制到剪贴板，共 {xml.Length} 个字符", "XMEML");
                    }
                    catch (Exception copyEx)
                    {
                        AppLogger.LogWarning($"复制到剪贴板失败: {copyEx.Message}", "XMEML", copyEx);
                        AppDialog.Show(
                            Application.Current?.MainWindow,
                            $"复制到剪贴板失败：{copyEx.Message}",
                            "复制失败",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"导出 XMEML 失败: {filePath}", "XMEML", ex);
                StatusMessage = $"导出失败: {ex.Message}";
                AppDialog.Show(Application.Current?.MainWindow, ex.Message, "导出失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task ImportXmemlAsync(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                var dialog = new OpenFileDialog
                {
                    Title = "导入 Premiere XML",
                    Filter = "Premiere XML (*.xml;*.prproj)|*.xml;*.prproj",
                    DefaultExt = ".xml"
                };
                if (dialog.ShowDialog() != true)
                    return;
                filePath = dialog.FileName;
            }

            // A path that does not exist stops here with only a status message. Nothing is parsed
            // and no dialog is shown.
            if (!File.Exists(filePath))
            {
                StatusMessage = $"文件不存在";
                return;
            }

            StatusMessage = "正在读取 Premiere XML...";
            // Progress<T> captures the synchronization context at construction, so reports raised
            // inside Task.Run are posted back to the UI thread before they touch bound properties.
            var importProgress = new Progress<WorkProgress>(p =>
            {
                StatusMessage = $"[{p.Percent}%] {p.Stage}";
                ImportProgressHint = p.Detail;
            });

            XmemlImportResult result;
            try
            {
                // Parsing runs off the UI thread; applying the model stays on the caller's context
                // because it changes bound collections and reports progress. An import with no
                // tracks is not applied, so the open project stays as it is.
                result = await Task.Run(() => XmemlImportService.Import(filePath, importProgress));
                if (result.Project.Tracks.Count > 0)
                    await ProjectService.ApplyProjectModelAsync(result.Project, this, importProgress);
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"导入 XMEML 失败: {filePath}", "XMEML", ex);
                StatusMessage = $"导入失败: {ex.Message}";
                AppDialog.Show(Application.Current?.MainWindow, ex.Message, "导入失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // This count is shown even when the check below then replaces it with the no-clips
            // message.
            StatusMessage = $"已提取 {result.Report.ClipCount} 个片段";

            // An import with no tracks leaves the project, its file path, name and modified flag untouched.
            if (result.Project.Tracks.Count == 0)
            {
                StatusMessage = "未识别出任何剪辑片段";
                return;
            }

            // The imported project is treated as new and unsaved. An empty path makes the next
            // autosave go to the AutoSaved folder. The modified flag makes it eligible for
            // autosave. The proxy root is cleared because there is no project file to anchor it.
            ProjectFilePath = string.Empty;
            ProjectName = Path.GetFileNameWithoutExtension(filePath);
            IsProjectModified = true;
            ProxyService.SetProjectRoot(null);
            InvalidateNativeSignature();
            ProjectTitle = ProjectName ?? "FLEX Editor";
            Timeline.MovePlayheadToClipsCenter();
            UpdatePreviewForPlayhead(Timeline.PlayheadPosition);

            StatusMessage = $"已导入 {result.Report.ClipCount} 个片段：{ProjectName}";
            AppLogger.LogInfo($"导入 Premiere XML: {filePath} → {result.Report.ClipCount} 片段, {result.Report.MediaItemCount} 去重媒体, {result.Project.Tracks.Count} 轨道", "XMEML");
            // The current total clip count across all timeline tracks is passed on, so the
            // first-clip autosave logic starts from the imported state.
            ResetFirstClipAutoSave(Timeline.Tracks.Sum(t => t.Clips.Count));
            ShowImportReport(filePath, result);
        }

        /// <summary>
        /// Async void timer callback; sender defaults to null so it can also be called directly.
        /// Only the save step is inside try, so the early checks and the directory creation above
        /// it are not guarded.
        /// </summary>
        private async void AutoSaveTick(object? sender = null)
        {
            if (!IsProjectModified)
                return;
            if (BlockingDialogService.IsAnyDialogOpen)
            {
                // While a blocking dialog is open, the tick is retried every five seconds. The
                // retry is marshalled through the dispatcher so the property reads run on the UI
                // thread again. The discarded task means nobody awaits the retry.
                _ = Task.Delay(5000).ContinueWith(_ => Application.Current?.Dispatcher.Invoke(() => AutoSaveTick(sender)));
                return;
            }

            var existingProjectPath = ProjectFilePath;
            // Doubles as a flag: non-null means the project has never been saved and the
            // timestamped path built below is used as is.
            string? originalProjectName = null;

            // A project that was never saved has no folder of its own, so each autosave goes to a
            // new timestamped file in the Projects folder's AutoSaved folder, where the lists read.
            if (string.IsNullOrEmpty(existingProjectPath))
            {
                var tempDir = Path.Combine(FLEXStorageService.ProjectsDirectory, "AutoSaved");
                Directory.CreateDirectory(tempDir);
                existingProjectPath = Path.Combine(tempDir, $"autosave_{DateTime.Now:yyyyMMdd_HHmmss}{AppResources.ProjectFileExtension}");
                originalProjectName = ProjectName ?? "未保存的项目";
            }

            var now = DateTime.Now;
            // The setting is clamped to 1–120 minutes, and a save is allowed half a minute early.
            // For example, 10 gives a 9.5-minute threshold. 1 gives Max(1, 0.5) = 1 minute.
            var configuredIntervalMinutes = Math.Clamp(_settingsService.CurrentSettings.AutoSaveIntervalMinutes, 1, 120);
            if ((now - _lastAutoSaveTime).TotalMinutes < Math.Max(1, configuredIntervalMinutes - 0.5))
                return;

            try
            {
                // The time is recorded before saving, so a save that throws still waits a full
                // interval before the next attempt.
                _lastAutoSaveTime = now;
                string? autoSaveBackupDir = null;
                string autoSavePath;

                if (originalProjectName != null)
                {
                    autoSavePath = existingProjectPath;
                }
                else
                {
                    // For a saved project, the backup goes to an AutoSaved folder beside the
                    // project file. For project "Trip" it is named "Trip_auto_<yyyyMMdd_HHmmss>"
                    // plus the project extension. ProjectFilePath itself is never overwritten
                    // here.
                    var parentDir = Path.GetDirectoryName(ProjectFilePath);
                    autoSaveBackupDir = Path.Combine(parentDir ?? string.Empty, "AutoSaved");
                    Directory.CreateDirectory(autoSaveBackupDir);
                    var timestamp = now.ToString("yyyyMMdd_HHmmss");
                    var baseName = string.IsNullOrWhiteSpace(ProjectName) ? Path.GetFileNameWithoutExtension(ProjectFilePath) : ProjectName;
                    autoSavePath = Path.Combine(autoSaveBackupDir, $"{baseName}_auto_{timestamp}{AppResources.ProjectFileExtension}");
                }

                // The display name is the remembered name for unsaved projects, otherwise
                // ProjectName, with a fixed fallback when both are null.
                await ProjectService.SaveProjectAsync(autoSavePath, this, originalProjectName ?? ProjectName ?? "未保存的项目");

                // The AutoSaved folder the backup went to is pruned down to 20 backups.
                PruneAutoSaveBackups(Path.GetDirectoryName(autoSavePath)!, 20);
                // Raised by hand so any view bound to the autosave list re-reads it after the new
                // file and the pruning.
                OnPropertyChanged(nameof(AutoSavedProjectsForDisplay));
                StatusMessage = $"自动保存: {Path.GetFileName(autoSavePath)}";
                AppLogger.LogInfo($"项目已自动保存: {autoSavePath}", "Autosave");
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"自动保存失败: {ex.Message}", "Autosave", ex);
            }
        }

        [RelayCommand]
        public async Task OpenProjectAsync(string? filePath = null)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                var dialog = new OpenFileDialog
                {
                    Title = "打开项目",
                    Filter = $"FLEX 项目 (*{AppResources.ProjectFileExtension})|*{AppResources.ProjectFileExtension}",
                    DefaultExt = AppResources.ProjectFileExtension
                };
                if (dialog.ShowDialog() != true)
                    return;
                filePath = dialog.FileName;
            }

            try
            {
                // Set before loading and cleared in finally, so the flag is reset on both success
                // and failure.
                _isRestoringSession = true;
                StatusMessage = "正在读取项目...";
                await ProjectService.LoadProjectAsync(filePath, this);
                // Must follow the load, because the load is what fills ProjectFilePath for the
                // proxy root.
                ProxyService.SetProjectRoot(ProjectFilePath);
            ProjectTitle = ProjectName ?? "FLEX Editor";
                StatusMessage = ProjectName ?? "FLEX Editor";
                // A freshly opened project starts unmodified with an empty undo history, so
                // autosave skips it until it is edited.
                IsProjectModified = false;
                UndoRedo?.Clear();
                AddToRecentProjects(filePath, ProjectName);
                InvalidateNativeSignature();
                Timeline.MovePlayheadToClipsCenter();
                UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
                // Each clip whose media is an image with a file path gets its preview source
                // preloaded. The result of each call is not awaited.
                foreach (var clip in Timeline.Tracks.SelectMany(t => t.Clips))
                {
                    if (clip.MediaItem?.Type == MediaType.Image && !string.IsNullOrEmpty(clip.MediaItem.FilePath))
                        PreloadImageAsync(ResolveImagePreviewSource(clip.MediaItem), null);
                }
                ResetFirstClipAutoSave(Timeline.Tracks.Sum(t => t.Clips.Count));
            }
            catch (Exception ex)
            {
                StatusMessage = $"打开失败: {ex.Message}";
                AppLogger.LogError($"打开项目失败: {filePath}", "Autosave", ex);
                // The message box call is wrapped so an error while showing it cannot escape the
                // catch block.
                try
                {
                    _messageService?.ShowMessage($"无法打开此项目：{ex.Message}\n文件可能缺失或话盘上已卸载。", "打开失败");
                }
                catch { }
            }
            finally
            {
                _isRestoringSession = false;
            }
        }

        [RelayCommand]
        public async Task OpenRecentProjectAsync(string filePath)
        {
            // A missing or empty path returns silently, with no status message and no dialog.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            await OpenProjectAsync(filePath);
        }

        /// <summary>
        /// A null clip, a blank path or a missing file returns silently. Re-attaching the clip's
        /// current file is detected with a case-insensitive path comparison. The clip is only
        /// replaced once the file resolves to a media item.
        /// </summary>
        private async Task AttachFileAsync(Models.TimelineClip? toClip, string? path)
        {
            if (toClip == null || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;
            if (toClip.MediaItem != null && string.Equals(toClip.MediaItem.FilePath, path, StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = "片段已使用该文件";
                return;
            }

            var media = await ResolveOrImportMediaAsync(path);
            if (media == null)
            {
                StatusMessage = "该文件无法识别为可用素材";
                return;
            }

            ReplaceClipWithMediaItem(toClip, media);
        }
    }
}
