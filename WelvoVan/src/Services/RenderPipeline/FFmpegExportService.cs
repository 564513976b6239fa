/*
 * Holds the observable state of one render job for a UI. RenderProgressInfo carries a progress
 * snapshot, and RenderJobEntry stores it, derives labels, elapsed time and a remaining-time
 * estimate, and raises change notifications. Most state properties have plain internal setters
 * that raise nothing themselves. SetStatus, SetProgress and SetJob therefore write the fields and
 * then raise PropertyChanged for the stored and derived properties they touch, followed by
 * StatusChanged or ProgressChanged. SetJob clears every progress field and ends by calling
 * SetStatus(Queued). All timestamps use UTC.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelvoVan.Services.RenderPipeline
{
    /// <summary>
    /// Progress information from FFmpeg.
    /// </summary>
    public sealed class RenderProgressInfo
    {
        /// <summary>Overall progress 0–100%.</summary>
        public double Percentage { get; init; }

        /// <summary>Current frame number being encoded.</summary>
        public long CurrentFrame { get; init; }

        /// <summary>Total frames expected (0 = unknown).</summary>
        public long TotalFrames { get; init; }

        /// <summary>Encoding frames per second.</summary>
        public double Fps { get; init; }

        /// <summary>Encoding speed multiplier (e.g. "2.3x").</summary>
        public string? Speed { get; init; }

        /// <summary>Current pipeline stage (e.g. Rendering, Encoding).</summary>
        public string? Stage { get; init; }

        /// <summary>Video time processed so far.</summary>
        public TimeSpan? TimeProcessed { get; init; }
    }

    /// <summary>
    /// Tracks a queued/running/completed render job.
    /// </summary>
    public sealed class RenderJobEntry : INotifyPropertyChanged
    {
        public RenderJob Job
        {
            get => _job;
            internal set
            {
                // Skips notification when the value equals the current job. Otherwise it also
                // notifies IsFileOutput, because that is derived from Job.OutputPath.
                if (_job == value)
                {
                    return;
                }

                _job = value;
                OnPropertyChanged(nameof(Job));
                OnPropertyChanged(nameof(IsFileOutput));
            }
        }

        /// <summary>
        /// These auto-properties raise no notification when written; SetStatus, SetProgress and
        /// SetJob raise it for them after writing.
        /// </summary>
        public RenderJobStatus Status { get; internal set; } = RenderJobStatus.Queued;
        public double Progress { get; internal set; }
        public long CurrentFrame { get; internal set; }
        public long TotalFrames { get; internal set; }
        public double Fps { get; internal set; }
        public string? Speed { get; internal set; }
        public string? Stage { get; internal set; }
        public TimeSpan? TimeProcessed { get; internal set; }
        public string? ErrorMessage { get; internal set; }

        public DateTime QueuedAt => _queuedAt;
        public DateTime? StartedAt { get; internal set; }
        public DateTime? FinishedAt { get; internal set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Time elapsed since rendering started, up to when it finished.
        /// </summary>
        public TimeSpan? ElapsedTime => StartedAt is null ? null : (FinishedAt ?? DateTime.UtcNow) - StartedAt.Value;

        /// <summary>
        /// Any enum value not listed falls back to its own name.
        /// </summary>
        public string StatusLabel => Status switch
        {
            RenderJobStatus.Queued => "Queued",
            RenderJobStatus.Rendering => "Rendering",
            RenderJobStatus.Completed => "Completed",
            RenderJobStatus.Failed => "Failed",
            RenderJobStatus.Cancelled => "Cancelled",
            _ => Status.ToString()
        };

        public bool IsRenderActive => Status is RenderJobStatus.Queued or RenderJobStatus.Rendering;

        public bool IsRendering => Status == RenderJobStatus.Rendering;

        public bool IsCompleted => Status == RenderJobStatus.Completed;

        public string StatusDetailText
        {
            get
            {
                // Empty unless Rendering. Frame counts are shown only when both are known. For
                // example, frame 120 of 900 at Fps 29.97 and Speed "1.2x" gives "Frame 120/900 @
                // 30.0 fps @ 1.2x". Otherwise it falls back to Stage, then "Encoding".
                if (Status != RenderJobStatus.Rendering)
                    return string.Empty;

                if (CurrentFrame > 0 && TotalFrames > 0)
                {
                    string speedText = !string.IsNullOrEmpty(Speed) ? $" @ {Speed}" : "";
                    string fpsText = Fps > 0 ? $" @ {Fps:F1} fps" : "";
                    return $"Frame {CurrentFrame}/{TotalFrames}{fpsText}{speedText}";
                }
                if (!string.IsNullOrEmpty(Stage))
                    return Stage;
                return "Encoding";
            }
        }

        /// <summary>
        /// Starts true from the field initialiser. SetStatus(Completed) clears it through the field
        /// and notifies it by hand.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsTaskSelected
        {
            get => _isTaskSelected;
            set
            {
                if (_isTaskSelected == value)
                {
                    return;
                }

                _isTaskSelected = value;
                OnPropertyChanged(nameof(IsTaskSelected));
            }
        }

        public bool IsFileOutput => !string.IsNullOrEmpty(Job.OutputPath);

        /// <summary>
        /// Estimated time remaining, blending the frame rate estimate with elapsed time.
        /// </summary>
        public TimeSpan? EstimatedRemaining
        {
            get
            {
                // No estimate until progress passes 0.5%, since the next line divides by Progress
                // and tiny values extrapolate wildly.
                if (StartedAt is null || Progress <= 0.5)
                    return null;
                TimeSpan elapsed = DateTime.UtcNow - StartedAt.Value;

                // Linear extrapolation: 60 s elapsed at 25% gives 60 * 75 / 25 = 180 s.
                double basedOnElapsed = elapsed.TotalSeconds * ((100.0 - Progress) / Progress);

                double remainingSeconds;
                // When frame data is usable, the frame-based figure is weighted 75% and the
                // elapsed-based figure 25%. For example, 600 frames left at 30 fps is 20 s, and
                // blending that with 180 s gives 15 + 45 = 60 s.
                if (Fps > 0.05 && TotalFrames > CurrentFrame && CurrentFrame > 0)
                {
                    double fromFrames = (TotalFrames - CurrentFrame) / Fps;
                    remainingSeconds = fromFrames * 0.75 + basedOnElapsed * 0.25;
                }
                else
                {
                    remainingSeconds = basedOnElapsed;
                }

                // Clamps to zero, so a negative blend never yields a negative span.
                return TimeSpan.FromSeconds(Math.Max(0, remainingSeconds));
            }
        }

        /// <summary>
        /// StatusChanged fires at the end of every SetStatus call. ProgressChanged carries the
        /// clamped percentage.
        /// </summary>
        public event Action<RenderJobEntry>? StatusChanged;
        public event Action<RenderJobEntry, double>? ProgressChanged;

        private RenderJob _job = new();
        /// <summary>
        /// Captured once at construction; SetJob does not reset it.
        /// </summary>
        private readonly DateTime _queuedAt = DateTime.UtcNow;
        private bool _isSelected = true;
        private bool _isTaskSelected;

        /// <summary>
        /// Status starts as Queued from its initialiser, so construction raises no StatusChanged.
        /// </summary>
        internal RenderJobEntry(RenderJob job)
        {
            Job = job;
        }

        internal void SetStatus(RenderJobStatus status)
        {
            Status = status;
            if (status == RenderJobStatus.Rendering)
            {
                // StartedAt restarts on every call with Rendering. The total that follows falls
                // back to 30 fps when FrameRate is not positive, e.g. 12.5 s gives 375 frames.
                StartedAt = DateTime.UtcNow;
                // Seed the total from the expected timeline; progress reports overwrite it.
                TotalFrames = (long)Math.Round(Job.TotalSeconds * (Job.FrameRate > 0 ? Job.FrameRate : 30.0));
            }
            // Any terminal state stamps FinishedAt, which freezes ElapsedTime.
            if (status is RenderJobStatus.Completed or RenderJobStatus.Failed or RenderJobStatus.Cancelled)
            {
                FinishedAt = DateTime.UtcNow;
            }
            if (status == RenderJobStatus.Completed)
            {
                // A completed job is deselected and shown as full. CurrentFrame is raised to
                // TotalFrames so the frame display ends complete.
                _isSelected = false;
                Progress = 100;
                if (TotalFrames > 0 && CurrentFrame < TotalFrames)
                    CurrentFrame = TotalFrames;
                OnPropertyChanged(nameof(IsSelected));
                OnPropertyChanged(nameof(Progress));
                OnPropertyChanged(nameof(CurrentFrame));
                OnPropertyChanged(nameof(EstimatedRemaining));
            }
            // These notifications fire for every status change, whether or not each value actually
            // changed.
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(ErrorMessage));
            OnPropertyChanged(nameof(StartedAt));
            OnPropertyChanged(nameof(FinishedAt));
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(IsRenderActive));
            OnPropertyChanged(nameof(IsRendering));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(StatusDetailText));
            StatusChanged?.Invoke(this);
        }

        internal void SetProgress(double progress)
        {
            // Wraps a bare percentage in a snapshot that repeats the current values, so only
            // Progress changes.
            SetProgress(new RenderProgressInfo
            {
                Percentage = progress,
                CurrentFrame = CurrentFrame,
                TotalFrames = TotalFrames,
                Fps = Fps,
                Speed = Speed,
                Stage = Stage,
                TimeProcessed = TimeProcessed
            });
        }

        internal void SetProgress(RenderProgressInfo progress)
        {
            // The percentage is clamped, e.g. 104.2 becomes 100. Each other field is written only
            // when the snapshot holds a positive or non-empty value, so a partial report never
            // erases earlier data. It also means these fields can only be cleared through SetJob.
            Progress = Math.Clamp(progress.Percentage, 0, 100);
            if (progress.CurrentFrame > 0) CurrentFrame = progress.CurrentFrame;
            if (progress.TotalFrames > 0) TotalFrames = progress.TotalFrames;
            if (progress.Fps > 0) Fps = progress.Fps;
            if (!string.IsNullOrEmpty(progress.Speed)) Speed = progress.Speed;
            if (!string.IsNullOrEmpty(progress.Stage)) Stage = progress.Stage;
            if (progress.TimeProcessed is { } tp) TimeProcessed = tp;

            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(CurrentFrame));
            OnPropertyChanged(nameof(TotalFrames));
            OnPropertyChanged(nameof(Fps));
            OnPropertyChanged(nameof(Speed));
            OnPropertyChanged(nameof(Stage));
            OnPropertyChanged(nameof(TimeProcessed));
            OnPropertyChanged(nameof(EstimatedRemaining));
            OnPropertyChanged(nameof(StatusDetailText));
            ProgressChanged?.Invoke(this, Progress);
        }

        /// <summary>
        /// Reuses the entry for a new job by clearing the progress, error and time fields.
        /// IsSelected, IsTaskSelected and QueuedAt keep their values.
        /// </summary>
        internal void SetJob(RenderJob job)
        {
            Job = job;
            Progress = 0;
            CurrentFrame = 0;
            TotalFrames = 0;
            Fps = 0;
            Speed = null;
            Stage = null;
            TimeProcessed = null;
            ErrorMessage = null;
            StartedAt = null;
            FinishedAt = null;
            OnPropertyChanged(nameof(Job));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(CurrentFrame));
            OnPropertyChanged(nameof(TotalFrames));
            OnPropertyChanged(nameof(Fps));
            OnPropertyChanged(nameof(Speed));
            OnPropertyChanged(nameof(Stage));
            OnPropertyChanged(nameof(TimeProcessed));
            OnPropertyChanged(nameof(StatusDetailText));
            OnPropertyChanged(nameof(ElapsedTime));
            // Raises the status-derived notifications and StatusChanged. Because the status is
            // Queued, StartedAt and FinishedAt stay null.
            SetStatus(RenderJobStatus.Queued);
        }
    }
}
