/*
 * Runs three project-lifecycle commands for the main view model: resetting to a fresh project in
 * place, exporting a self-contained copy for sharing, and creating a project from settings and
 * saving it straight to disk. NewProjectAsync offers to save unsaved work and stops playback. It
 * then clears the timeline, media pool, background queues and undo history while
 * _isResettingProject is raised, and finally calls CreateNewProject. SaveProjectForSharingAsync
 * walks the user through relinking missing media, choosing collect options and picking a target
 * file, then hands the copy to ProjectCollectorService while IsSavingProject is set.
 * CreateAndSaveProjectAsync builds a .flex path from the settings, sets the project path, name and
 * proxy root, then saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;
using Microsoft.Win32;

namespace WelvoVan.ViewModels
{
    /// <summary>
    /// Main ViewModel for the editor - coordinates all components
    /// </summary>
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        private async Task NewProjectAsync()
        {
            // Work counts as unsaved when the modified flag is set, or when the project was never
            // saved but already holds media or at least one clip, so an empty untitled project
            // resets without a prompt.
            bool hasUnsavedContent = IsProjectModified
                || (string.IsNullOrEmpty(ProjectFilePath)
                    && (MediaPool.MediaItems.Count > 0 || Timeline.Tracks.Any(t => t.Clips.Count > 0)));
            if (hasUnsavedContent)
            {
                // Yes saves first, using Save As when there is no file path yet; No falls out of
                // the switch and discards the changes; Cancel leaves everything untouched.
                switch (AppDialog.Show(Application.Current?.MainWindow, "Save changes to \"" + ProjectName + "\"?", "New Project", MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
                {
                    case MessageBoxResult.Cancel:
                        return;
                    case MessageBoxResult.Yes:
                        if (string.IsNullOrEmpty(ProjectFilePath))
                        {
                            await SaveProjectAsAsync();
                        }
                        else
                        {
                            await SaveProjectAsync();
                        }
                        // A cancelled or failed save keeps the current project as it is.
                        if (IsProjectModified || string.IsNullOrEmpty(ProjectFilePath))
                        {
                            return;
                        }
                        break;
                }
            }

            // Pausing the preview comes first; the flags are then forced off and audio paused as
            // well, so no playback state carries into the new project.
            if (Preview.IsPlaying || Timeline.IsPlaying)
            {
                Preview.Pause();
            }
            StopFreePlay();
            Timeline.IsPlaying = false;
            Preview.IsPlaying = false;
            _audioPlayback.Pause();
            ClearSecondaryLayers();
            // The flag stays raised for the whole bulk clear and is lowered in finally, even if
            // clearing or CreateNewProject throws.
            _isResettingProject = true;
            try
            {
                Timeline.Tracks.Clear();
                Timeline.Markers.Clear();
                BackgroundTaskScheduler.Media.Clear();
                BackgroundTaskScheduler.Visuals.Clear();
                Timeline.HasLoopRegion = false;
                Timeline.LoopInPosition = TimeSpan.Zero;
                Timeline.LoopOutPosition = TimeSpan.Zero;
                // The empty timeline gets a three-minute duration and the playhead returns to
                // zero.
                Timeline.TimelineDuration = TimeSpan.FromMinutes(3.0);
                Timeline.SetPlayhead(TimeSpan.Zero, true);
                Timeline.NotifyClipModified();
                MediaPool.MediaItems.Clear();
                MediaPool.ClearBins();
                UndoRedo?.Clear();
                // The new project keeps the current width, height and frame rate, so only content
                // is reset, not output format.
                CreateNewProject(new ProjectSettings
                {
                    Width = ProjectWidth,
                    Height = ProjectHeight,
                    FrameRate = ProjectFps
                });
            }
            finally
            {
                _isResettingProject = false;
            }
            InvalidateNativeSignature(false);
            StatusMessage = "New project \"" + ProjectName + "\" created";
            AppLogger.LogInfo("ProjectSettings", "NewProject");
            ResetFirstClipAutoSave(0);
        }

        private async Task SaveProjectForSharingAsync()
        {
            Window ownerWindow = Application.Current?.MainWindow;
            // Missing media is checked before the collect dialog opens, so the user can relink it
            // while it can still be copied.
            List<MediaItem> missingItems = ProjectCollectorService.GetMissingMediaItems(this);
            if (missingItems.Count > 0)
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine($"공유할 파일 {missingItems.Count}개가 현재 PC에서 찾을 수 없습니다.");
                stringBuilder.AppendLine();
                // At most 15 names are listed. With 20 missing files the message shows 15 names
                // plus a line reporting the other 5.
                foreach (MediaItem item in missingItems.Take(15))
                {
                    string fileName = string.IsNullOrWhiteSpace(item.FileName) ? item.FilePath : item.FileName;
                    stringBuilder.AppendLine("• " + fileName);
                }
                if (missingItems.Count > 15)
                {
                    stringBuilder.AppendLine($"... 외 {missingItems.Count - 15}개");
                }
                stringBuilder.AppendLine();
                stringBuilder.Append("찾지 못한 파일은 프로젝트에서 직접 연결한 뒤 F.lex와 PC 파일을 공유할 수 있습니다. 지금 연결하시겠습니까?");
                MessageBoxResult messageBoxResult = AppDialog.Show(ownerWindow, stringBuilder.ToString(), "파일 연결 필요", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                if (messageBoxResult == MessageBoxResult.Cancel)
                {
                    return;
                }
                // Yes relinks each missing item in turn; No continues the export with those items
                // still missing.
                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    foreach (MediaItem item in missingItems)
                    {
                        MediaPool.RelinkMedia(item);
                    }
                }
            }

            // The options dialog is built from the project analysis, and closing it without
            // confirming ends the export.
            CollectProjectDialog dialog = new CollectProjectDialog(ProjectCollectorService.AnalyzeProject(this));
            if (ownerWindow != null)
            {
                dialog.Owner = ownerWindow;
            }
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            // OverwritePrompt is off because overwriting is confirmed by the app's own dialog
            // below, and that choice is passed to the collector as the overwrite flag.
            SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "공유용 FLEX 프로젝트 내보내기",
                Filter = "FLEX 프로젝트|*.flex|All Files|*.*",
                DefaultExt = ".flex",
                FileName = (string.IsNullOrWhiteSpace(ProjectName) ? "CollectedProject" : ProjectName),
                OverwritePrompt = false
            };
            // The picker opens in the current project's folder, but only when that folder still
            // exists.
            if (!string.IsNullOrWhiteSpace(ProjectFilePath))
            {
                string directoryName = Path.GetDirectoryName(ProjectFilePath);
                if (!string.IsNullOrWhiteSpace(directoryName) && Directory.Exists(directoryName))
                {
                    dlg.InitialDirectory = directoryName;
                }
            }
            bool? result = (ownerWindow != null) ? dlg.ShowDialog(ownerWindow) : dlg.ShowDialog();
            if (!result.GetValueOrDefault())
            {
                return;
            }

            bool overwrite = false;
            if (File.Exists(dlg.FileName))
            {
                if (AppDialog.Show(ownerWindow, "선택한 위치에 같은 이름의 파일이 이미 있습니다.\n덮어쓰시겠습니까?", "파일 교체 확인", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                {
                    return;
                }
                overwrite = true;
            }

            // IsSavingProject covers the whole collect. The finally waits 250 ms before clearing
            // it, whether the copy succeeded or failed.
            IsSavingProject = true;
            try
            {
                try
                {
                    CollectProjectResult collectResult = await ProjectCollectorService.CollectProjectAsync(this, dlg.FileName, dialog.Options, overwrite);
                    // The recent list records the target path reported by the collector, not the
                    // file name picked in the dialog.
                    AddToRecentProjects(collectResult.TargetProjectPath, ProjectName);
                    StatusMessage = $"공유용 프로젝트 저장 완료: {ProjectName}.flex / 파일 {collectResult.CopiedMediaCount}개, 프록시 {collectResult.CopiedProxyCount}개, Nest {collectResult.CollectedNestCount}개";
                    // Files that could not be copied are reported after the save completes. The
                    // list is capped at MaxPreviewLayers entries, with a line counting the rest.
                    if (collectResult.Warnings.Count > 0)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine($"자료 모음 폴더: {collectResult.TargetProjectPath}");
                        stringBuilder.AppendLine();
                        stringBuilder.AppendLine($"복사 완료 - 파일 {collectResult.CopiedMediaCount}개 / 프록시 {collectResult.CopiedProxyCount}개 / Nest {collectResult.CollectedNestCount}개");
                        stringBuilder.AppendLine();
                        stringBuilder.AppendLine($"다음 항목은 복사하지 못했습니다 ({collectResult.Warnings.Count}개):");
                        foreach (string warning in collectResult.Warnings.Take(MaxPreviewLayers))
                        {
                            stringBuilder.AppendLine("• " + warning);
                        }
                        if (collectResult.Warnings.Count > MaxPreviewLayers)
                        {
                            stringBuilder.AppendLine($"... 외 {collectResult.Warnings.Count - MaxPreviewLayers}개");
                        }
                        AppDialog.Show(ownerWindow, stringBuilder.ToString(), "공유용 저장 완료, 일부 파일 확인 필요", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from collection is reported in the status bar, the log and a
                    // dialog, and is not rethrown to the caller.
                    StatusMessage = "공유용 저장 실패: " + ex.Message;
                    AppLogger.LogError("Failed to collect and save project", "ProjectSettings", ex);
                    AppDialog.Show(ownerWindow, "공유용 저장에 실패했습니다.\n" + ex.Message, "공유용 저장 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                await Task.Delay(250);
                IsSavingProject = false;
            }
        }

        /// <summary>
        /// Sets up the in-memory project from the settings first, then derives the target file path
        /// and saves. A blank name becomes "Untitled", and a blank location falls back to
        /// DefaultProjectFolder.
        /// </summary>
        public async Task CreateAndSaveProjectAsync(ProjectSettings settings)
        {
            CreateNewProject(settings);
            string projectName = !string.IsNullOrWhiteSpace(settings.ProjectName)
                ? settings.ProjectName.Trim()
                : "Untitled";
            string projectFolder = !string.IsNullOrWhiteSpace(settings.ProjectLocation)
                ? settings.ProjectLocation.Trim()
                : DefaultProjectFolder();
            if (string.IsNullOrEmpty(projectFolder))
            {
                projectFolder = DefaultProjectFolder();
            }
            try
            {
                if (!Directory.Exists(projectFolder))
                {
                    Directory.CreateDirectory(projectFolder);
                }
            }
            catch (Exception exception)
            {
                // If the folder cannot be created, the method logs the error and returns. The
                // project created above stays in memory, unsaved and with no file path set.
                AppLogger.LogError("프로젝트 폴더 생성 실패: " + projectFolder, "NewProject", exception);
                return;
            }
            // The extension is added only when it is absent: "Demo" becomes Demo.flex, while
            // "Demo.FLEX" is kept as typed.
            string projectPath = projectName.EndsWith(".flex", StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(projectFolder, projectName)
                : Path.Combine(projectFolder, projectName + ".flex");
            ProjectFilePath = projectPath;
            // ProjectName is taken again from the final path, so a name typed with the .flex
            // extension shows without it.
            ProjectName = Path.GetFileNameWithoutExtension(projectPath);
            // The proxy root is set from the new path before saving, so the save sees this
            // project's location.
            ProxyService.SetProjectRoot(projectPath);
            await SaveProjectAsync();
        }
    }
}
