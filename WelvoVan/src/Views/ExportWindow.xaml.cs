/*
 * Runs a WPF export dialog that mirrors a shared render queue, lets the user choose format,
 * resolution, frame rate, quality, GPU mode and output location, and starts rendering of the
 * checked jobs. Construction fills the combo boxes from the project canvas, then overlays stored
 * pending settings or the user's export defaults. It also subscribes to queue events that post
 * RefreshQueue to the dispatcher, which rebuilds the active and completed lists. Control changes
 * republish the selections into RenderJobFactory.PendingSettings, so the next window opens with
 * them. Export requeues checked finished rows, writes the current settings and per-job output
 * names into the pending jobs, and renders the checked ones; progress and ETA come from queue
 * events and a one-second timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Services.RenderPipeline;
using WelvoVan.ViewModels;
using Microsoft.Win32;

namespace WelvoVan.Views
{
    public partial class ExportWindow : Window
    {
        /// <summary>
        /// Passed to RenderJobFactory for the project canvas, base file name, default output folder
        /// and user settings.
        /// </summary>
        private readonly MainViewModel mainViewModel;
        /// <summary>
        /// Rows of the main queue list: the current job, then pending jobs, plus finished jobs as
        /// RefreshQueue decides. Changed only through SyncList, so an unchanged list is not reset.
        /// </summary>
        private readonly ObservableCollection<RenderJobEntry> activeItems = new();
        /// <summary>
        /// Finished rows shown in the collapsible completed section.
        /// </summary>
        private readonly ObservableCollection<RenderJobEntry> completedItems = new();
        /// <summary>
        /// Rolling diagnostic lines that OnCopyLogClicked copies; AppendRenderLog keeps at most 400
        /// entries.
        /// </summary>
        private readonly List<string> renderLog = new();
        /// <summary>
        /// Runs while a job is current; RefreshQueue starts and stops it.
        /// </summary>
        private readonly DispatcherTimer etaTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Expanded state of the completed section; sweeping and exporting reset it to collapsed.
        /// </summary>
        private bool isCompletedExpanded;
        /// <summary>
        /// When true, RefreshQueue moves finished jobs into the completed section; when false they
        /// stay in the active list after the running and pending ones.
        /// </summary>
        private bool sweepFinishedToCompleted = true;
        /// <summary>
        /// True while OnExportClicked requeues finished rows, so the JobQueued events raised by
        /// that loop do not start a sweep in the middle of it.
        /// </summary>
        private bool isRequeueing;
        /// <summary>
        /// Row whose output name and folder the two boxes show; SetSelectedTask keeps its
        /// IsTaskSelected flag in step.
        /// </summary>
        private RenderJobEntry? selectedTask;
        /// <summary>
        /// File name (no extension) and folder entered for a job, keyed by job Id, so edits survive
        /// switching rows until ApplyOutputOverridesToQueue writes them into the queue.
        /// </summary>
        private readonly Dictionary<Guid, (string FileName, string Folder)> outputOverrides = new();
        /// <summary>
        /// Ids of the jobs that were checked and queued when Export was pressed. They form the
        /// denominator of overall progress and are cleared once no job is current.
        /// </summary>
        private readonly HashSet<Guid> exportBatchIds = new();
        /// <summary>
        /// Output path of the last completed job seen by RefreshQueue; Open Folder reveals it.
        /// </summary>
        private string? lastOutputPath;
        /// <summary>
        /// Set on close so dispatcher callbacks and the hint timer that fire afterwards leave the
        /// window alone.
        /// </summary>
        private bool isClosed;
        /// <summary>
        /// True while code writes the output boxes, so the TextChanged handler does not store those
        /// writes as user overrides.
        /// </summary>
        private bool isUpdatingOutputBoxes;
        /// <summary>
        /// Timer that restores the status line after ShowQueueHint; each hint replaces it.
        /// </summary>
        private DispatcherTimer? hintTimer;

        public ExportWindow(MainViewModel mainVm, IFFmpegService ffmpegService)
        {
            mainViewModel = mainVm;
            // Named controls exist only after InitializeComponent, so every control access below
            // must follow it.
            InitializeComponent();

            // The lists are bound before the first RefreshQueue, so the items SyncList adds appear
            // at once.
            QueueItems.ItemsSource = activeItems;
            CompletedItems.ItemsSource = completedItems;

            InitializeDefaults();
            etaTimer.Tick += OnEtaTick;

            // Fire-and-forget; ProbeGpuAsync catches its own exceptions and writes its result to
            // the status text after the await.
            _ = ProbeGpuAsync();

            // Live queue mirror while this window is open.
            var queue = RenderQueueProvider.Queue;
            // Runs the sweep synchronously on the raising thread, unless OnExportClicked is
            // requeueing. The sweep collapses the completed section and refreshes.
            Action<RenderJobEntry> onJobQueued = _ =>
            {
                if (!isRequeueing)
                {
                    SweepFinishedIntoCompleted();
                }
            };
            // Posted to the dispatcher, so RefreshQueue runs on the UI thread whichever thread
            // raised the event.
            Action<RenderJobEntry> onJobChanged = _ => Dispatcher.BeginInvoke(new Action(RefreshQueue));
            Action<RenderJobEntry, string> onJobFailed = (_, _) => Dispatcher.BeginInvoke(new Action(RefreshQueue));
            Action onQueueCompleted = () => Dispatcher.BeginInvoke(new Action(RefreshQueue));
            // Progress of any entry other than the current job is ignored; for the current job the
            // entry is passed along to UpdateProgressUi.
            Action<RenderJobEntry, double> onJobProgress = (entry, _) =>
            {
                if (ReferenceEquals(RenderQueueProvider.Queue.CurrentJob, entry))
                {
                    Dispatcher.BeginInvoke(new Action<RenderJobEntry>(UpdateProgressUi), entry);
                }
            };

            // JobQueued gets two handlers: the synchronous sweep first, then a posted refresh.
            queue.JobQueued += onJobQueued;
            queue.JobQueued += onJobChanged;
            queue.JobStarted += onJobChanged;
            queue.JobCompleted += onJobChanged;
            queue.JobFailed += onJobFailed;
            queue.JobCancelled += onJobChanged;
            queue.QueueCompleted += onQueueCompleted;
            queue.JobProgress += onJobProgress;
            // Settings are published first so a later window restores them. isClosed is set before
            // the handlers are removed, so a RefreshQueue already posted returns early. Removing
            // each lambda stops the shared queue from calling into this window.
            Closed += (_, _) =>
            {
                PublishPendingSettings();
                isClosed = true;
                etaTimer.Stop();
                hintTimer?.Stop();
                queue.JobQueued -= onJobQueued;
                queue.JobQueued -= onJobChanged;
                queue.JobStarted -= onJobChanged;
                queue.JobCompleted -= onJobChanged;
                queue.JobFailed -= onJobFailed;
                queue.JobCancelled -= onJobChanged;
                queue.QueueCompleted -= onQueueCompleted;
                queue.JobProgress -= onJobProgress;
            };
            // Escape follows the same path as the Cancel button, which closes the window.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    OnCancelClicked(this, new RoutedEventArgs());
                }
            };

            // First fill of both lists, the headers and the progress panel.
            RefreshQueue();
        }

        private void InitializeDefaults()
        {
            (int canvasW, int canvasH, double fps) = RenderJobFactory.GetProjectCanvas(mainViewModel);

            // Example: a 1920x1080 project at 29.97 fps shows "1920x1080 - 29.97 fps".
            ProjectInfoText.Text = $"{canvasW}x{canvasH} - {fps:0.###} fps";

            PopulateResolutionComboBox(canvasW, canvasH);
            PopulateFpsComboBox(fps);
            PopulateQualityComboBox();
            // High is the starting quality; ApplyPendingSettings below may replace it.
            SelectByTag(QualityComboBox, RenderQuality.High.ToString());
            GpuComboBox.SelectedIndex = 0;

            // Audio-only projects start on the item tagged WavAudio; if no such item exists, the
            // format selection is left unchanged.
            if (RenderJobFactory.IsAudioOnlyProject(mainViewModel))
            {
                for (int i = 0; i < FormatComboBox.Items.Count; i++)
                {
                    if (FormatComboBox.Items[i] is ComboBoxItem item
                        && item.Tag as string == RenderOutputFormat.WavAudio.ToString())
                    {
                        FormatComboBox.SelectedIndex = i;
                        break;
                    }
                }
            }
            else
            {
                // Video projects start on the format that matches the codec preference, or index
                // 0.
                FormatComboBox.SelectedIndex = FindFormatIndexForCodecPreference();
            }

            // Loads the boxes before any task is selected, so they show the project base name and
            // default folder.
            RefreshOutputBoxes();
            // Must follow the Populate calls, because it selects by tag among the items just
            // added.
            ApplyPendingSettings();
            // Publishes the combined result, so PendingSettings is current even if the user
            // changes nothing.
            PublishPendingSettings();
        }

        private int FindFormatIndexForCodecPreference()
        {
            // Maps the preferred export codec setting to the first matching output format.
            string? raw = mainViewModel.Settings?.DefaultExportVideoCodec;
            // Missing Settings or a blank preference selects the first format.
            if (string.IsNullOrWhiteSpace(raw)) return 0;
            // Example: " HEVC " becomes "hevc", which maps to the Mp4H265 name; the result is the
            // index of the item tagged "Mp4H265". A codec not in the map, or a format with no
            // matching item, falls back to 0.
            string key = raw.Trim().ToLowerInvariant();
            Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase)
            {
                ["h264"] = nameof(RenderOutputFormat.Mp4H264),
                ["libx264"] = nameof(RenderOutputFormat.Mp4H264),
                ["avc"] = nameof(RenderOutputFormat.Mp4H264),
                ["hevc"] = nameof(RenderOutputFormat.Mp4H265),
                ["h265"] = nameof(RenderOutputFormat.Mp4H265),
                ["av1"] = nameof(RenderOutputFormat.Mp4Av1),
                ["vp8"] = nameof(RenderOutputFormat.WebmVp8),
                ["vp9"] = nameof(RenderOutputFormat.WebmVp9),
                ["prores"] = nameof(RenderOutputFormat.MovProRes422),
            };
            if (!map.TryGetValue(key, out string? format)) return 0;
            for (int i = 0; i < FormatComboBox.Items.Count; i++)
            {
                if (FormatComboBox.Items[i] is ComboBoxItem item && item.Tag as string == format) return i;
            }
            return 0;
        }

        private void PopulateQualityComboBox()
        {
            // Quality items are tagged with enum names, so SelectByTag and GetSelectedQuality
            // match them by name; the visible text comes from RenderQualityTiers.
            QualityComboBox.Items.Clear();
            foreach (RenderQuality quality in new[]
                     {
                         RenderQuality.Draft,
                         RenderQuality.Normal,
                         RenderQuality.High,
                         RenderQuality.Lossless
                     })
            {
                QualityComboBox.Items.Add(new ComboBoxItem
                {
                    Content = RenderQualityTiers.LabelFor(quality),
                    Tag = quality.ToString()
                });
            }
        }

        private void PopulateResolutionComboBox(int pW, int pH)
        {
            ResolutionComboBox.Items.Clear();
            var common = new (string Label, string Tag)[]
            {
                ("1080p (1920x1080)", "1920:1080"),
                ("720p (1280x720)", "1280:720"),
                ("1440p (2560x1440)", "2560:1440"),
                ("4K (3840x2160)", "3840:2160"),
                ("UHD (2160x3840)", "2160:3840")
            };

            // The first entry is always the project canvas, tagged "W:H", with a custom suffix
            // when it matches none of the five presets.
            string label = !common.Any(p => p.Tag == $"{pW}:{pH}")
                ? $"Project default ({pW}x{pH}, custom)"
                : $"Project default ({pW}x{pH})";
            ResolutionComboBox.Items.Add(new ComboBoxItem { Content = label, Tag = $"{pW}:{pH}" });
            // Presets equal to the project size are skipped to avoid a duplicate. Example: a
            // 1280x720 project lists its default, then 1080p, 1440p, 4K and UHD. A 1000x1000
            // project gets the custom label and all five presets.
            foreach ((string name, string resTag) in common)
            {
                if (resTag != $"{pW}:{pH}")
                {
                    ResolutionComboBox.Items.Add(new ComboBoxItem { Content = name, Tag = resTag });
                }
            }
            ResolutionComboBox.SelectedIndex = 0;
        }

        private void PopulateFpsComboBox(double pFps)
        {
            FpsComboBox.Items.Clear();
            var common = new (string Label, string Tag)[]
            {
                ("23.976 fps (Film)", "23.976"),
                ("24 fps (Cinema / AAA)", "24"),
                ("25 fps (PAL Broadcast)", "25"),
                ("30 fps (NTSC / HD)", "30"),
                ("60 fps (Smooth HD)", "60")
            };

            // Tags use the invariant culture, so GetSelectedFps and ApplyPendingSettings parse and
            // match them the same way in any locale.
            string projectTag = pFps.ToString("0.###", CultureInfo.InvariantCulture);
            // Example: 23.976 gives the tag "23.976", matches the film preset, gets no custom
            // suffix, and that preset is left out. 29.97 is custom and all five presets follow.
            // The culture-formatted check only adds a match where the current culture writes the
            // same digits.
            string label = !common.Any(p => p.Tag == projectTag || p.Tag == $"{pFps:0.###}")
                ? $"Project default ({pFps:0.###} fps, custom)"
                : $"Project default ({pFps:0.###} fps)";
            FpsComboBox.Items.Add(new ComboBoxItem { Content = label, Tag = projectTag });
            foreach ((string name, string fpsTag) in common)
            {
                if (fpsTag != projectTag && fpsTag != $"{pFps:0.###}")
                {
                    FpsComboBox.Items.Add(new ComboBoxItem { Content = name, Tag = fpsTag });
                }
            }
            FpsComboBox.SelectedIndex = 0;
        }

        private void ApplyUserExportDefaults()
        {
            AppSettings? settings = mainViewModel.Settings;
            // Used only when no pending settings exist; without Settings the populated defaults
            // stay.
            if (settings == null) return;

            // DefaultExportFormat is compared with the format tags; when nothing matches, the
            // current format stays.
            SelectByHeader(FormatComboBox, settings.DefaultExportFormat);

            // "Project default" keeps index 0. Any other value is turned into a "W:H" tag; an
            // unknown or unlisted tag also falls back to index 0.
            if (!settings.DefaultExportResolution.Equals(
                    "Project default", StringComparison.OrdinalIgnoreCase))
            {
                string? resTag = ResolutionTagForPreference(settings.DefaultExportResolution);
                if (resTag == null || !SelectByHeader(ResolutionComboBox, resTag))
                {
                    ResolutionComboBox.SelectedIndex = 0;
                }
            }

            // Frame-rate preferences are compared directly with the fps tags, such as "25" or
            // "23.976"; an unlisted rate falls back to the project default.
            if (!settings.DefaultExportFrameRate.Equals(
                    "Project default", StringComparison.OrdinalIgnoreCase)
                && !SelectByHeader(FpsComboBox, settings.DefaultExportFrameRate))
            {
                FpsComboBox.SelectedIndex = 0;
            }
        }

        internal static bool SelectByHeader(ComboBox box, string tag)
        {
            // Compares item Tag values, not displayed text, case-insensitively against the trimmed
            // argument. The first match is selected and true returned; a blank argument or no
            // match leaves the selection unchanged and returns false.
            if (string.IsNullOrWhiteSpace(tag)) return false;
            for (int i = 0; i < box.Items.Count; i++)
            {
                if (box.Items[i] is ComboBoxItem item
                    && string.Equals(item.Tag as string, tag.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    box.SelectedIndex = i;
                    return true;
                }
            }
            return false;
        }

        private static string? ResolutionTagForPreference(string preference)
        {
            if (string.IsNullOrWhiteSpace(preference)) return null;
            string trimmed = preference.Trim();
            // Accepts three forms. "1920:1080" is returned as is. "1080p (1920x1080)" yields the
            // text between the last parentheses with x turned into a colon. A bare name goes
            // through the switch below.
            if (trimmed.Contains(':')) return trimmed; // raw "WIDTH:HEIGHT" tag
            int open = trimmed.LastIndexOf('(');
            int close = trimmed.LastIndexOf(')');
            if (open >= 0 && close > open)
            {
                // Example: for "1080p (1920x1080)", open is 6 and close is 16, so Substring(7, 9)
                // gives "1920x1080", then "1920:1080".
                string inside = trimmed.Substring(open + 1, close - open - 1).Replace("x", ":").Replace("X", ":");
                if (inside.Contains(':')) return inside;
            }
            // Names not in this list, such as "Full HD", give null. The 480p tag "720:480" is only
            // selectable when the project itself is 720x480, since no preset carries it.
            return trimmed switch
            {
                "4K" => "3840:2160",
                "2K" => "2560:1440",
                "1080p" => "1920:1080",
                "720p" => "1280:720",
                "480p" => "720:480",
                _ => null
            };
        }

        /* ---------------- Pending export settings ---------------- */

        private void ApplyPendingSettings()
        {
            // PendingSettings holds the choices published by a previous window, so they override
            // the user defaults. When none exist, the user defaults are applied instead.
            ExportSettings? pending = RenderJobFactory.PendingSettings;
            if (pending == null)
            {
                ApplyUserExportDefaults();
                return;
            }

            IncludeAudioCheckBox.IsChecked = pending.IncludeAudio;
            // Each SelectByTag keeps the current item when the stored tag is absent. A stored
            // 2560:1440 in a 2560x1440 project selects the project-default entry, because that
            // entry carries the same tag.
            SelectByTag(FormatComboBox, pending.Format.ToString());
            SelectByTag(QualityComboBox, pending.Quality.ToString());
            SelectByTag(GpuComboBox, pending.GpuMode.ToString());
            SelectByTag(ResolutionComboBox, $"{pending.CanvasWidth}:{pending.CanvasHeight}");
            // Formatted with the same invariant "0.###" as the fps tags, so a stored 23.976 finds
            // its item again.
            SelectByTag(FpsComboBox, pending.FrameRate.ToString("0.###", CultureInfo.InvariantCulture));
        }

        private static void SelectByTag(ComboBox combo, string tag)
        {
            // Exact, case-sensitive tag match, unlike SelectByHeader; with no match the selection
            // is left as it is.
            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Tag as string == tag)
                {
                    combo.SelectedItem = cbi;
                    return;
                }
            }
        }

        private void PublishPendingSettings()
        {
            RenderOutputFormat format = GetSelectedFormat();
            // Snapshot of the current controls; a missing audio checkbox counts as unchecked, and
            // UseLoopRegion is always set to true here.
            ExportSettings settings = new ExportSettings
            {
                Format = format,
                CanvasWidth = GetSelectedCanvasWidth(),
                CanvasHeight = GetSelectedCanvasHeight(),
                FrameRate = GetSelectedFps(),
                Quality = GetSelectedQuality(),
                GpuMode = GetSelectedGpuMode(),
                IncludeAudio = IncludeAudioCheckBox?.IsChecked == true,
                UseLoopRegion = true
            };
            RenderJobFactory.PendingSettings = settings;
        }

        /* ---------------- Output name / folder ---------------- */

        private void RefreshOutputBoxes()
        {
            // Show the selected job's own output name and folder.
            isUpdatingOutputBoxes = true;
            // The guard is cleared in finally, so an exception while reading paths cannot leave
            // TextChanged permanently ignored.
            try
            {
                string fileName;
                string folder;
                // Priority: an override stored for the selected job, then the job's own
                // OutputPath, then the project base name and default output folder.
                if (selectedTask != null && outputOverrides.TryGetValue(selectedTask.Job.Id, out var saved))
                {
                    fileName = saved.FileName;
                    folder = saved.Folder;
                }
                else if (selectedTask != null)
                {
                    string? outputPath = selectedTask.Job.OutputPath;
                    // Example: C:\Out\clip.mp4 shows "clip" in C:\Out. A path whose directory
                    // cannot be determined falls back to the default folder.
                    fileName = string.IsNullOrEmpty(outputPath)
                        ? RenderJobFactory.GetBaseName(mainViewModel)
                        : Path.GetFileNameWithoutExtension(outputPath);
                    folder = !string.IsNullOrEmpty(outputPath)
                        ? Path.GetDirectoryName(outputPath) ?? RenderJobFactory.GetDefaultOutputFolder(mainViewModel)
                        : RenderJobFactory.GetDefaultOutputFolder(mainViewModel);
                }
                else
                {
                    fileName = RenderJobFactory.GetBaseName(mainViewModel);
                    folder = RenderJobFactory.GetDefaultOutputFolder(mainViewModel);
                }
                OutputFileNameBox.Text = fileName;
                OutputFolderBox.Text = folder;
            }
            finally
            {
                isUpdatingOutputBoxes = false;
            }
        }

        private void SaveCurrentOutputBoxes()
        {
            // Writes made by code and edits with no selected row are not stored. With no
            // selection, ApplyOutputOverridesToQueue reads the boxes directly instead.
            if (isUpdatingOutputBoxes) return;
            if (selectedTask == null) return;
            // Both boxes are saved together, trimmed, so the override always holds a name and a
            // folder.
            outputOverrides[selectedTask.Job.Id] = (OutputFileNameBox.Text.Trim(), OutputFolderBox.Text.Trim());
        }

        private void OnOutputFileNameChanged(object sender, TextChangedEventArgs e) =>
            SaveCurrentOutputBoxes();

        private void OnBrowseOutputClicked(object sender, RoutedEventArgs e)
        {
            RenderOutputFormat format = GetSelectedFormat();
            string ext = RenderJob.ExtensionFor(format);
            string currentName = OutputFileNameBox.Text.Trim();
            string currentFolder = OutputFolderBox.Text.Trim();

            // Only PngSequence picks a folder and keeps the current name; every other format,
            // including the JPEG and TIFF sequences, uses the save-file dialog.
            if (format == RenderOutputFormat.PngSequence)
            {
                OpenFolderDialog folderDialog = new OpenFolderDialog
                {
                    Title = "Select PNG Sequence Folder",
                    InitialDirectory = Directory.Exists(currentFolder) ? currentFolder : RenderJobFactory.GetDefaultOutputFolder(mainViewModel)
                };
                // Cancelling either dialog returns before anything is saved.
                if (folderDialog.ShowDialog(this) != true)
                {
                    return;
                }
                OutputFolderBox.Text = folderDialog.FolderName;
            }
            else
            {
                SaveFileDialog saveDialog = new SaveFileDialog
                {
                    Title = "Select Export Location",
                    Filter = RenderJobFactory.GetSaveFileFilter(format),
                    InitialDirectory = Directory.Exists(currentFolder) ? currentFolder : RenderJobFactory.GetDefaultOutputFolder(mainViewModel),
                    FileName = string.IsNullOrWhiteSpace(currentName) ? RenderJobFactory.GetBaseName(mainViewModel) : currentName,
                    DefaultExt = ext,
                    OverwritePrompt = false
                };
                if (saveDialog.ShowDialog() != true)
                {
                    return;
                }
                string picked = saveDialog.FileName;
                // The guard keeps the file-name TextChanged from saving the new name with the old
                // folder. The single save after both writes stores the pair.
                isUpdatingOutputBoxes = true;
                OutputFileNameBox.Text = Path.GetFileNameWithoutExtension(picked);
                OutputFolderBox.Text = Path.GetDirectoryName(picked) ?? OutputFolderBox.Text;
                isUpdatingOutputBoxes = false;
            }
            // For the PNG folder branch this call is what records the new folder as the selected
            // job's override.
            SaveCurrentOutputBoxes();
        }

        private void OnBrowseFolderClicked(object sender, RoutedEventArgs e)
        {
            string currentFolder = OutputFolderBox.Text.Trim();
            OpenFolderDialog dialog = new OpenFolderDialog
            {
                Title = "Select Export Folder",
                InitialDirectory = Directory.Exists(currentFolder) ? currentFolder : RenderJobFactory.GetDefaultOutputFolder(mainViewModel)
            };
            // Changes only the folder and keeps the typed name; cancelling changes nothing.
            if (dialog.ShowDialog(this) == true)
            {
                OutputFolderBox.Text = dialog.FolderName;
                SaveCurrentOutputBoxes();
            }
        }

        /* ---------------- Hardware encoder auto-detection ---------------- */

        private async Task ProbeGpuAsync()
        {
            // Runs on the UI thread, and the code after the await returns there, so writing the
            // text blocks is valid. Any failure, including one from the detector, only changes the
            // status text, and the GPU warning is then left as it was.
            try
            {
                GpuStatusText.Text = "Probing FFmpeg for hardware encoders...";
                string ffmpeg = FFmpegService.FFmpegExecutablePath;
                // Without an FFmpeg path the probe stops, and the warning is not recomputed.
                if (string.IsNullOrEmpty(ffmpeg))
                {
                    GpuStatusText.Text = "FFmpeg binary not found";
                    return;
                }

                var encoders = await HardwareEncoderDetector.GetAllAsync(ffmpeg);
                // Only hardware encoders count, both for the status line and for the warning.
                List<DetectedEncoder> hardwareEncoders = encoders.Where(e => e.IsHardware).ToList();

                if (hardwareEncoders.Count > 0)
                {
                    GpuStatusText.Text = "Detected Hardware Acceleration: " + string.Join(", ", hardwareEncoders.Select(e => e.DisplayName));
                }
                else
                {
                    GpuStatusText.Text = "No hardware GPU encoders detected. Falling back to CPU.";
                }

                UpdateSelectedGpuWarning(hardwareEncoders);
            }
            catch
            {
                GpuStatusText.Text = "Failed to probe FFmpeg encoders";
            }
        }

        private void UpdateSelectedGpuWarning(List<DetectedEncoder> hwEncoders)
        {
            // Returns when the warning text control is not available.
            if (GpuWarningText == null) return;
            RenderGpuMode selectedMode = GetSelectedGpuMode();
            // Auto and CpuOnly never show the warning.
            if (selectedMode == RenderGpuMode.Auto || selectedMode == RenderGpuMode.CpuOnly)
            {
                GpuWarningText.Visibility = Visibility.Collapsed;
                GpuWarningText.Text = string.Empty;
                return;
            }

            // Example: with Nvidia selected and hardware encoders reporting only the Intel mode,
            // the NVIDIA warning appears.
            bool isAvailable = hwEncoders.Any(e => e.GpuMode == selectedMode);
            if (isAvailable)
            {
                GpuWarningText.Visibility = Visibility.Collapsed;
                GpuWarningText.Text = string.Empty;
            }
            else
            {
                string gpuName = selectedMode switch
                {
                    RenderGpuMode.Nvidia => "NVIDIA",
                    RenderGpuMode.Amd => "AMD",
                    RenderGpuMode.Intel => "Intel",
                    _ => selectedMode.ToString()
                };
                GpuWarningText.Text = $"{gpuName} GPU encoders are not available in your FFmpeg. Will automatically fall back to CPU.";
                GpuWarningText.Visibility = Visibility.Visible;
            }
        }

        /* ---------------- Selected settings helpers ---------------- */

        private RenderOutputFormat GetSelectedFormat()
        {
            // The tag is parsed as an enum name; no selection or an unknown tag gives Mp4H264.
            string? tag = (FormatComboBox?.SelectedItem as ComboBoxItem)?.Tag as string;
            return Enum.TryParse(tag, out RenderOutputFormat f) ? f : RenderOutputFormat.Mp4H264;
        }

        private RenderQuality GetSelectedQuality()
        {
            string? tag = (QualityComboBox?.SelectedItem as ComboBoxItem)?.Tag as string;
            // Normal has no arm of its own and is reached through the default, which also covers a
            // missing selection.
            return tag switch
            {
                nameof(RenderQuality.Draft) => RenderQuality.Draft,
                nameof(RenderQuality.High) => RenderQuality.High,
                nameof(RenderQuality.Lossless) => RenderQuality.Lossless,
                _ => RenderQuality.Normal
            };
        }

        private RenderGpuMode GetSelectedGpuMode()
        {
            string? tag = (GpuComboBox?.SelectedItem as ComboBoxItem)?.Tag as string;
            // Auto is the default arm, which covers the "Auto" tag, any unknown tag and no
            // selection.
            return tag switch
            {
                nameof(RenderGpuMode.CpuOnly) => RenderGpuMode.CpuOnly,
                nameof(RenderGpuMode.Nvidia) => RenderGpuMode.Nvidia,
                nameof(RenderGpuMode.Amd) => RenderGpuMode.Amd,
                nameof(RenderGpuMode.Intel) => RenderGpuMode.Intel,
                _ => RenderGpuMode.Auto
            };
        }

        private (int W, int H) GetSelectedCanvas()
        {
            (int canvasW, int canvasH, _) = RenderJobFactory.GetProjectCanvas(mainViewModel);
            // Parses the "W:H" tag; each half falls back to the project dimension on its own.
            // Example: "3840:2160" gives (3840, 2160), and "abc:720" in a 1920x1080 project gives
            // (1920, 720).
            string tag = (ResolutionComboBox?.SelectedItem as ComboBoxItem)?.Tag as string ?? $"{canvasW}:{canvasH}";
            string[] parts = tag.Split(':');
            int w = parts.Length == 2 && int.TryParse(parts[0], out int tw) ? tw : canvasW;
            int h = parts.Length == 2 && int.TryParse(parts[1], out int th) ? th : canvasH;
            return (w, h);
        }

        /// <summary>
        /// Each accessor reads the project canvas and parses the tag again.
        /// </summary>
        private int GetSelectedCanvasWidth() => GetSelectedCanvas().W;
        private int GetSelectedCanvasHeight() => GetSelectedCanvas().H;

        private double GetSelectedFps()
        {
            double defaultFps = RenderJobFactory.GetProjectCanvas(mainViewModel).Fps;
            string tag = (FpsComboBox?.SelectedItem as ComboBoxItem)?.Tag as string ?? defaultFps.ToString(CultureInfo.InvariantCulture);
            // Invariant parsing reads "23.976" the same in every locale; an unparsable tag gives
            // the project fps.
            return double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out double f) ? f : defaultFps;
        }

        /* ---------------- Queue list / task selection ---------------- */

        private void RefreshQueue()
        {
            // Returns after close or while the list control is not yet available.
            if (isClosed || QueueItems == null) return;

            RenderQueue queue = RenderQueueProvider.Queue;
            var finished = queue.Jobs
                .Where(j => j.Status is RenderJobStatus.Completed or RenderJobStatus.Failed or RenderJobStatus.Cancelled)
                .ToList();

            var queueOrder = new List<RenderJobEntry>();
            if (queue.CurrentJob != null) queueOrder.Add(queue.CurrentJob);
            // The active order is always the current job first, then pending jobs in queue order.
            queueOrder.AddRange(queue.PendingJobs);

            // While anything is running or pending, every finished job goes to the completed
            // section. When nothing is active, the last finished job in Jobs order stays in the
            // active list and the earlier ones move. Example: A and B completed, C failed, nothing
            // pending gives active [C] and completed [A, B].
            if (sweepFinishedToCompleted)
            {
                if (finished.Count > 0)
                {
                    if (queueOrder.Count > 0)
                    {
                        SyncList(completedItems, finished);
                    }
                    else
                    {
                        var lastFinished = finished.Last();
                        var earlierFinished = finished.Take(finished.Count - 1).ToList();
                        queueOrder.Add(lastFinished);
                        SyncList(completedItems, earlierFinished);
                    }
                }
                else
                {
                    SyncList(completedItems, new List<RenderJobEntry>());
                }
            }
            else
            {
                // With sweeping off, finished jobs follow the active ones and the completed
                // section is emptied.
                queueOrder.AddRange(finished);
                SyncList(completedItems, new List<RenderJobEntry>());
            }

            SyncList(activeItems, queueOrder);

            // The queue header is only needed when both sections have rows.
            QueueHeaderPanel.Visibility = (completedItems.Count > 0 && activeItems.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            QueueCountText.Text = activeItems.Count > 0 ? $"({activeItems.Count})" : string.Empty;
            CompletedHeaderButton.Visibility = completedItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CompletedCountText.Text = completedItems.Count > 0 ? $"({completedItems.Count})" : string.Empty;
            ApplyCompletedSectionVisibility();
            EmptyQueuePanel.Visibility = (activeItems.Count == 0 && completedItems.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

            // The selection is kept while its row is still in either list. Otherwise the first
            // active row is chosen, then the first completed row, then none, which resets the
            // boxes to project defaults.
            if (selectedTask == null || (!activeItems.Contains(selectedTask) && !completedItems.Contains(selectedTask)))
            {
                SetSelectedTask(activeItems.FirstOrDefault() ?? completedItems.FirstOrDefault());
            }

            // Counts span all jobs, whatever list they appear in. Example: 5 jobs, 2 completed, 1
            // pending gives "5 jobs" and "2 done, 1 pending out of 5". Any refresh overwrites a
            // hint from ShowQueueHint.
            int total = queue.Jobs.Count;
            int done = queue.Jobs.Count(j => j.Status == RenderJobStatus.Completed);
            int todo = queue.PendingJobs.Count;
            JobCountText.Text = total == 1 ? "1 job" : $"{total} jobs";
            QueueStatusText.Text = total > 0 ? $"{done} done, {todo} pending out of {total}" : "Ready to export";

            // The last completed job in list order that has a path becomes the Open Folder target.
            // The value is kept even when a later refresh finds no such job.
            RenderJobEntry? lastDone = queue.Jobs.LastOrDefault(j => j.Status == RenderJobStatus.Completed);
            if (lastDone != null && !string.IsNullOrEmpty(lastDone.Job.OutputPath))
            {
                lastOutputPath = lastDone.Job.OutputPath;
            }

            // A current job shows the panel, starts the ETA timer and updates at once. When idle,
            // the batch Ids are cleared, so the next progress computation uses the live checked
            // jobs.
            RenderJobEntry? current = queue.CurrentJob;
            if (current != null)
            {
                ProgressPanel.Visibility = Visibility.Visible;
                etaTimer.Start();
                UpdateProgressUi(current);
            }
            else
            {
                ProgressPanel.Visibility = Visibility.Collapsed;
                EtaText.Text = string.Empty;
                etaTimer.Stop();
                exportBatchIds.Clear();
            }
        }

        private static void SyncList(ObservableCollection<RenderJobEntry> target, List<RenderJobEntry> source)
        {
            // Rebuilds only when the count or any entry differs by reference, so unchanged lists
            // raise no change notifications. When something differs, the whole collection is
            // cleared and refilled.
            bool unchanged = target.Count == source.Count;
            if (unchanged)
            {
                for (int i = 0; i < source.Count; i++)
                {
                    if (!ReferenceEquals(target[i], source[i]))
                    {
                        unchanged = false;
                        break;
                    }
                }
            }
            if (unchanged) return;

            target.Clear();
            foreach (RenderJobEntry entry in source)
            {
                target.Add(entry);
            }
        }

        private void ApplyCompletedSectionVisibility()
        {
            // Returns when the completed list control is not available.
            if (CompletedItems == null) return;
            CompletedItems.Visibility = isCompletedExpanded ? Visibility.Visible : Visibility.Collapsed;
            if (CompletedChevron != null)
            {
                // The chevron geometry is looked up as a resource by key each time the section is
                // shown or hidden.
                CompletedChevron.Data = (Geometry)FindResource(
                    isCompletedExpanded ? "FlexGlyph_ChevronDown" : "FlexGlyph_ChevronRight");
            }
        }

        private void OnToggleCompletedSection(object sender, RoutedEventArgs e)
        {
            // Only the expanded state changes; the contents come from RefreshQueue.
            isCompletedExpanded = !isCompletedExpanded;
            ApplyCompletedSectionVisibility();
        }

        private void SweepFinishedIntoCompleted()
        {
            // Turns sweeping on and collapses the section, then refreshes synchronously, on the
            // thread that raised JobQueued.
            sweepFinishedToCompleted = true;
            isCompletedExpanded = false;
            RefreshQueue();
        }

        private void SetSelectedTask(RenderJobEntry? task)
        {
            // Choosing the same row returns early, so the boxes are not reloaded over what they
            // already show.
            if (ReferenceEquals(selectedTask, task)) return;
            if (selectedTask != null) selectedTask.IsTaskSelected = false;
            selectedTask = task;
            if (selectedTask != null) selectedTask.IsTaskSelected = true;
            // The boxes reload for the new row, showing its stored override first; the guard
            // inside keeps this load out of the overrides.
            RefreshOutputBoxes();
        }

        private void OnTaskItemClicked(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the row's CheckBox, or on an element whose parent is a CheckBox, go to the
            // checkbox and do not change the selected task.
            if (e.OriginalSource is CheckBox || (e.OriginalSource as FrameworkElement)?.Parent is CheckBox) return;
            // Rows are Borders whose Tag is the entry; marking the event handled stops it from
            // bubbling further.
            if (sender is Border border && border.Tag is RenderJobEntry entry)
            {
                SetSelectedTask(entry);
                e.Handled = true;
            }
        }

        /* ---------------- Progress / ETA ---------------- */

        private void UpdateProgressUi(RenderJobEntry active)
        {
            // Progress is measured over the batch captured at Export. Without a batch it uses jobs
            // that are rendering or checked and queued; an empty set returns with nothing updated.
            RenderQueue queue = RenderQueueProvider.Queue;

            HashSet<Guid> selectedIds = exportBatchIds.Count > 0
                ? exportBatchIds
                : queue.Jobs
                    .Where(j => j.Status == RenderJobStatus.Rendering
                                || (j.IsSelected && j.Status == RenderJobStatus.Queued))
                    .Select(j => j.Job.Id)
                    .ToHashSet();

            int totalSelected = selectedIds.Count;
            if (totalSelected == 0) return;

            // Finished jobs of this batch, excluding the one in flight
            // (counted as its own fractional progress below).
            int finishedSelected = queue.Jobs.Count(j =>
                selectedIds.Contains(j.Job.Id)
                && (j.Status == RenderJobStatus.Completed
                    || j.Status == RenderJobStatus.Failed
                    || j.Status == RenderJobStatus.Cancelled)
                && !ReferenceEquals(j, queue.CurrentJob));

            RenderJobEntry? currentSel = queue.CurrentJob;
            double activeProgress = currentSel != null && selectedIds.Contains(currentSel.Job.Id)
                ? currentSel.Progress
                : 0;

            // Example: a batch of 4 with 2 finished and the current job at 50% gives (200 + 50) /
            // 4 = 62.5%; the clamp keeps the result within 0 to 100.
            double overall = Math.Clamp(
                ((finishedSelected * 100.0) + activeProgress) / totalSelected, 0, 100);

            ExportProgressBar.Value = overall;
            ProgressPercentText.Text = $"{overall:0.0}%";

            // The job's own Stage text wins; GetProgressMessage is used only when Stage is empty.
            string text = currentSel != null && !string.IsNullOrEmpty(currentSel.Stage)
                ? currentSel.Stage
                : GetProgressMessage(activeProgress);
            if (totalSelected > 1)
            {
                // The ordinal is the finished count plus one for a current job in the batch,
                // capped at the batch size; the example above shows "Job 3/4 - ...".
                int queueIndex = Math.Min(finishedSelected + (currentSel != null && selectedIds.Contains(currentSel.Job.Id) ? 1 : 0), totalSelected);
                ProgressStageText.Text = $"Job {queueIndex}/{totalSelected} - {text}";
            }
            else
            {
                ProgressStageText.Text = text;
            }

            // Example: frame 1200 of 4800 at 60 fps shows "Frame 1,200 / 4,800 - 60 fps" under
            // en-US separators, with the speed text appended when present.
            if (currentSel != null && currentSel.CurrentFrame > 0 && currentSel.TotalFrames > 0)
            {
                string speedTail = !string.IsNullOrEmpty(currentSel.Speed)
                    ? " - " + currentSel.Speed
                    : string.Empty;
                string fpsTail = currentSel.Fps > 0 ? $" - {currentSel.Fps:0.#} fps" : string.Empty;
                ProgressDetailText.Text = $"Frame {currentSel.CurrentFrame:N0} / {currentSel.TotalFrames:N0}{fpsTail}{speedTail}";
            }
            else if (currentSel != null && !string.IsNullOrEmpty(currentSel.Stage))
            {
                ProgressDetailText.Text = currentSel.Stage;
            }
            else
            {
                ProgressDetailText.Text = string.Empty;
            }

            // No estimate before 0.5%, which keeps the division by progress from exploding.
            // Example: 30 s elapsed at 20% gives 120 s by elapsed time; 3,600 frames left at 60
            // fps give 60 s. The blend is 60 × 0.75 + 120 × 0.25 = 75 s. OnEtaTick rewrites
            // EtaText every second using the percentage formula alone.
            if (currentSel is { StartedAt: { } started } && activeProgress > 0.5)
            {
                TimeSpan elapsed = DateTime.UtcNow - started;
                double etaSeconds;
                // Prefer frame-based extrapolation when FFmpeg is reporting a
                // real fps; otherwise fall back to the percentage heuristic.
                if (currentSel.Fps > 0.05
                    && currentSel.TotalFrames > currentSel.CurrentFrame
                    && currentSel.CurrentFrame > 0)
                {
                    double framesLeft = currentSel.TotalFrames - currentSel.CurrentFrame;
                    double byFrames = framesLeft / currentSel.Fps;
                    // Blend with the elapsed-based estimate.
                    double byElapsed = elapsed.TotalSeconds * ((100.0 - activeProgress) / activeProgress);
                    etaSeconds = byFrames * 0.75 + byElapsed * 0.25;
                }
                else
                {
                    // Without usable frame data, remaining time is elapsed × (100 − p) / p.
                    etaSeconds = elapsed.TotalSeconds * ((100.0 - activeProgress) / activeProgress);
                }
                EtaText.Text = $"Elapsed: {elapsed:c}  |  Remaining: {TimeSpan.FromSeconds(Math.Max(0, etaSeconds)):c}";
            }
        }

        /* ---------------- Export / queue actions ---------------- */

        private void OnExportClicked(object sender, RoutedEventArgs e)
        {
            // Only one export runs at a time; while a job is current, a hint is shown and nothing
            // else happens.
            RenderQueue queue = RenderQueueProvider.Queue;
            if (queue.CurrentJob != null)
            {
                ShowQueueHint("Export is already running. Cancel the current export to start queued jobs.");
                return;
            }

            // Iterates a copy of Jobs, and the isRequeueing guard keeps the JobQueued handler from
            // sweeping during the loop. The finally block clears the guard even if requeueing
            // throws.
            isRequeueing = true;
            try
            {
                // Checked finished rows are requeued so they export again.
                foreach (RenderJobEntry row in queue.Jobs.ToList())
                {
                    if (row.IsSelected
                        && row.Status is RenderJobStatus.Completed or RenderJobStatus.Failed
                            or RenderJobStatus.Cancelled)
                    {
                        queue.RequeueFinished(row);
                    }
                }
            }
            finally
            {
                isRequeueing = false;
            }

            // Stops only when nothing at all is pending after requeueing; unchecked pending jobs
            // still let the export continue.
            if (queue.PendingJobs.Count == 0)
            {
                AppDialog.Show(this, "No Selected Tasks to Export",
                    "All checked tasks are finished. Check one or more tasks to export again.",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The batch is captured before settings are applied; the later `with` copies keep each
            // job's Id, so these Ids stay valid.
            exportBatchIds.Clear();
            foreach (RenderJobEntry sel in queue.Jobs.Where(j => j.IsSelected && j.Status == RenderJobStatus.Queued))
            {
                exportBatchIds.Add(sel.Job.Id);
            }

            // Settings go first and may change each job's format; the overrides step then builds
            // extensions from each pending entry's Job.Format.
            ApplyCurrentSettingsToQueue();
            ApplyOutputOverridesToQueue();

            // A new export collapses the completed section and turns sweeping back on.
            sweepFinishedToCompleted = true;
            isCompletedExpanded = false;
            ApplyCompletedSectionVisibility();

            AppLogger.LogInfo($"Starting export queue with {exportBatchIds.Count} selected job(s).", "ExportWindow");
            // Not awaited; the handler returns while rendering continues, and progress reaches the
            // window through the queue events.
            queue.RenderCheckedAsync();
            RefreshQueue();
        }

        private void ApplyCurrentSettingsToQueue()
        {
            // Also published as PendingSettings, so the export settings are the ones the next
            // window restores.
            ExportSettings settings = new ExportSettings
            {
                Format = GetSelectedFormat(),
                CanvasWidth = GetSelectedCanvasWidth(),
                CanvasHeight = GetSelectedCanvasHeight(),
                FrameRate = GetSelectedFps(),
                Quality = GetSelectedQuality(),
                GpuMode = GetSelectedGpuMode(),
                IncludeAudio = IncludeAudioCheckBox?.IsChecked == true,
                UseLoopRegion = true
            };
            RenderJobFactory.PendingSettings = settings;

            RenderQueue queue = RenderQueueProvider.Queue;
            foreach (RenderJobEntry entry in queue.PendingJobs.ToList())
            {
                // Unchecked pending jobs keep their existing settings and output path.
                if (!entry.IsSelected)
                {
                    continue;
                }

                RenderJob job = entry.Job;
                string? outputPath = job.OutputPath;
                // Only the extension changes. Example: C:\Out\clip.mp4 becomes C:\Out\clip plus
                // the extension RenderJob.ExtensionFor returns for the new format. A path with no
                // directory part becomes just the name and extension; an empty base name leaves
                // the path as it was.
                if (!string.IsNullOrEmpty(outputPath))
                {
                    string dir = Path.GetDirectoryName(outputPath) ?? string.Empty;
                    string baseName = Path.GetFileNameWithoutExtension(outputPath);
                    string ext = RenderJob.ExtensionFor(settings.Format);
                    if (!string.IsNullOrEmpty(baseName))
                    {
                        outputPath = string.IsNullOrEmpty(dir)
                            ? baseName + ext
                            : Path.Combine(dir, baseName + ext);
                    }
                }

                // A record copy: all properties not listed here, including the Id, carry over from
                // the old job.
                RenderJob updated = job with
                {
                    Format = settings.Format,
                    CanvasWidth = settings.CanvasWidth,
                    CanvasHeight = settings.CanvasHeight,
                    FrameRate = settings.FrameRate,
                    Quality = settings.Quality,
                    GpuMode = settings.GpuMode,
                    IncludeAudio = settings.IncludeAudio,
                    OutputPath = outputPath
                };

                // Logged only when ReplaceJob reports success; on failure the entry keeps its
                // previous job.
                if (queue.ReplaceJob(entry, updated))
                {
                    AppLogger.LogInfo(
                        $"Updated queued job '{updated.JobName}' -> ({updated.Format}, {updated.CanvasWidth}x{updated.CanvasHeight} @ {updated.FrameRate:0.###} fps, {updated.Quality}, {updated.GpuMode})",
                        "ExportWindow");
                }
            }
        }

        private void ApplyOutputOverridesToQueue()
        {
            RenderQueue queue = RenderQueueProvider.Queue;
            var jobs = queue.PendingJobs.ToList();
            // With no selected row, the boxes' name and folder apply to every checked pending job.
            // With a row selected, only jobs that have a stored override change, and the rest keep
            // their paths.
            bool renderAll = selectedTask == null;
            string currentName = OutputFileNameBox?.Text?.Trim() ?? string.Empty;
            string currentFolder = OutputFolderBox?.Text?.Trim() ?? string.Empty;

            foreach (RenderJobEntry entry in jobs)
            {
                if (!entry.IsSelected) continue;

                string fileName;
                string folder;
                if (renderAll)
                {
                    fileName = currentName;
                    folder = currentFolder;
                }
                else if (outputOverrides.TryGetValue(entry.Job.Id, out var mapped))
                {
                    fileName = mapped.FileName.Trim();
                    folder = mapped.Folder.Trim();
                }
                else
                {
                    continue;
                }

                // A blank name skips the job. A missing folder is created first, and a folder that
                // cannot be created (an empty string included) skips the job without a message.
                if (string.IsNullOrWhiteSpace(fileName)) continue;
                if (!Directory.Exists(folder))
                {
                    try
                    {
                        Directory.CreateDirectory(folder);
                    }
                    catch
                    {
                        continue;
                    }
                }

                // The extension comes from the job's current format, and BuildUniquePath forms the
                // final path from folder, name and extension.
                string ext = RenderJob.ExtensionFor(entry.Job.Format);
                string uniquePath = RenderJobFactory.BuildUniquePath(folder, fileName, ext);
                queue.UpdateJobOutputPath(entry, uniquePath);
            }
        }

        private void ShowQueueHint(string message)
        {
            // Stopping the old timer means only the latest hint restores the status line.
            hintTimer?.Stop();
            QueueStatusText.Text = message;
            QueueStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0, 210, 255));
            hintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // The handler stops whatever timer the field holds when it fires; that is this one,
            // because any earlier timer was stopped when the new hint began. After four seconds it
            // restores the accent brush and refreshes, which rewrites the status text.
            hintTimer.Tick += (_, _) =>
            {
                hintTimer.Stop();
                if (isClosed) return;
                QueueStatusText.Foreground = (Brush)FindResource("FlexAccentBlueBrush");
                RefreshQueue();
            };
            hintTimer.Start();
        }

        private void OnCancelQueueItemClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: RenderJobEntry entry })
            {
                RenderQueue queue = RenderQueueProvider.Queue;
                // The running row is cancelled through CancelCurrent, and any other row through
                // CancelPending; the refresh runs at once instead of waiting for the posted event.
                if (ReferenceEquals(queue.CurrentJob, entry))
                {
                    queue.CancelCurrent();
                }
                else
                {
                    queue.CancelPending(entry);
                }
                RefreshQueue();
            }
        }

        private void OnOpenQueueItemClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: RenderJobEntry entry })
            {
                // A missing path does nothing; see OpenOutputPath for the fallbacks.
                OpenOutputPath(entry.Job.OutputPath);
            }
        }

        private void OnClearFinishedClicked(object sender, RoutedEventArgs e)
        {
            // The queue removes finished jobs itself; the refresh updates both lists and the
            // counts.
            RenderQueueProvider.Queue.ClearFinished();
            RefreshQueue();
        }

        /* ---------------- Settings changes ---------------- */

        private void OnFormatSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns when the format control is not available.
            if (FormatComboBox == null) return;
            RenderOutputFormat format = GetSelectedFormat();
            // Image sequences disable quality and audio. The isCeiling group (WAV, FLAC, MP3) also
            // disables resolution and frame rate; for example, FlacAudio disables all four
            // controls.
            bool isImageSeq = format is RenderOutputFormat.PngSequence or RenderOutputFormat.JpegSequence or RenderOutputFormat.TiffSequence;
            bool isCeiling = format is RenderOutputFormat.WavAudio or RenderOutputFormat.FlacAudio or RenderOutputFormat.Mp3Audio;

            if (ResolutionComboBox != null) ResolutionComboBox.IsEnabled = !isCeiling;
            if (FpsComboBox != null) FpsComboBox.IsEnabled = !isCeiling;
            if (QualityComboBox != null) QualityComboBox.IsEnabled = !isCeiling && !isImageSeq;
            if (IncludeAudioCheckBox != null) IncludeAudioCheckBox.IsEnabled = !isCeiling && !isImageSeq;

            // Publishes the new format, but unlike OnExportSettingChanged it does not re-probe GPU
            // encoders.
            PublishPendingSettings();
        }

        /// <summary>
        /// Both overloads have event-handler signatures, one for routed events and one for
        /// selection changes, and both lead to OnExportSettingChanged.
        /// </summary>
        private void OnPendingSettingChanged(object sender, RoutedEventArgs e) =>
            OnExportSettingChanged();

        private void OnPendingSettingChanged(object sender, SelectionChangedEventArgs e) =>
            OnExportSettingChanged();

        private void OnExportSettingChanged()
        {
            // Each change publishes settings and re-runs the encoder probe, which rewrites the GPU
            // status line and recomputes the warning for the newly chosen GPU mode.
            PublishPendingSettings();
            if (GpuComboBox != null && GpuWarningText != null)
            {
                _ = ProbeGpuAsync();
            }
        }

        /* ---------------- ETA + detail ticker ---------------- */

        private void OnEtaTick(object? sender, EventArgs e)
        {
            RenderJobEntry? active = RenderQueueProvider.Queue.CurrentJob;
            // Shows nothing until the current job has started and reached 1%, keeping the division
            // stable.
            if (active is not { StartedAt: { } started } || active.Progress < 1)
            {
                EtaText.Text = string.Empty;
                return;
            }

            TimeSpan elapsed = DateTime.UtcNow - started;
            // Example: 90 s elapsed at 30% gives 90 × 70 / 30 = 210 s, shown as 00:03:30.
            double etaSeconds = elapsed.TotalSeconds * ((100.0 - active.Progress) / active.Progress);
            EtaText.Text = $"Elapsed: {elapsed:c}  |  Remaining: {TimeSpan.FromSeconds(Math.Max(0, etaSeconds)):c}";
        }

        /// <summary>
        /// Thresholds are tested in order. Example: 0 gives "Preparing render scene...", 11.5 gives
        /// "Opening output file..." and 97 gives "Finalizing...".
        /// </summary>
        private static string GetProgressMessage(double pct) => pct switch
        {
            < 3 => "Preparing render scene...",
            < 10 => "Initializing audio and video pipelines...",
            < 12 => "Opening output file...",
            < 50 => "Encoding and rendering...",
            < 85 => "Almost done, assembling output...",
            < 95 => "Cleaning up temporary files...",
            _ => "Finalizing..."
        };

        /* ---------------- Common dialog buttons ---------------- */

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the button is down, because WPF rejects it otherwise.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Closing raises the Closed handler, which publishes settings and detaches from the queue.
        /// </summary>
        private void OnCancelClicked(object sender, RoutedEventArgs e) => Close();

        private void OnOpenFolderClicked(object sender, RoutedEventArgs e)
        {
            // The last completed output is revealed first; otherwise the default folder opens in
            // Explorer when it exists, and nothing happens when it does not.
            if (!string.IsNullOrEmpty(lastOutputPath))
            {
                RevealInExplorer(lastOutputPath);
                return;
            }

            string targetFolder = RenderJobFactory.GetDefaultOutputFolder(mainViewModel);
            if (!string.IsNullOrEmpty(targetFolder) && Directory.Exists(targetFolder))
            {
                System.Diagnostics.Process.Start("explorer.exe", targetFolder);
            }
        }

        /// <summary>
        /// Opens the job's output file or folder, falling back to its parent
        /// folder when the output no longer exists.
        /// </summary>
        private static void OpenOutputPath(string? path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // A directory is opened in Explorer, and an existing file is opened by the shell
                // through UseShellExecute. A missing path falls back to its parent folder when
                // that exists. Any failure is logged, not thrown.
                if (Directory.Exists(path))
                {
                    System.Diagnostics.Process.Start("explorer.exe", path);
                    return;
                }
                if (File.Exists(path))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = true
                    });
                    return;
                }
                string? parent = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                {
                    System.Diagnostics.Process.Start("explorer.exe", parent);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Failed to open export output.", "ExportWindow", ex);
            }
        }

        private static void RevealInExplorer(string path) =>
            FileSystemNavigation.RevealInExplorer(path, "ExportWindow.OpenFolder");

        /* ---------------- Diagnostics ---------------- */

        private void AppendRenderLog(string message, string level = "INFO")
        {
            // Each line carries a local-time HH:mm:ss stamp and the level.
            renderLog.Add($"[{DateTime.Now:HH:mm:ss}] {level}: {message}");
            // Past 400 lines the oldest is dropped, so the log holds the most recent 400.
            if (renderLog.Count > 400)
            {
                renderLog.RemoveAt(0);
            }
        }

        private async void OnCopyLogClicked(object sender, RoutedEventArgs e)
        {
            // An empty log copies nothing.
            if (renderLog.Count == 0) return;
            string combined = string.Join(Environment.NewLine, renderLog);
            // The clipboard can be held by another process, which makes SetDataObject throw. It is
            // tried up to five times with a 50 ms wait after each failure; passing true keeps the
            // data after the application exits. If all five attempts fail, nothing is reported.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(combined, true);
                    break;
                }
                catch
                {
                    await Task.Delay(50);
                }
            }
        }
    }
}
