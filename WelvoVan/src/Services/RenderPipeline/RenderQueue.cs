using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;

namespace WelvoVan.Services.RenderPipeline;

/// <summary>
/// Lightweight render queue for the Render Queue UI.
/// Processes jobs sequentially; integrates with the existing RenderPipelineOrchestrator.
/// </summary>
public sealed class RenderQueue : IDisposable
{
    private readonly ObservableCollection<RenderJobEntry> _jobs = new();
    private RenderJobEntry? _currentJob;
    private CancellationTokenSource? _currentCts;
    private readonly CancellationTokenSource _disposeCts = new();
    private bool _disposed;
    /// <summary>Raised when a new job is added to the queue.</summary>
    public event Action<RenderJobEntry>? JobQueued;
    /// <summary>Raised when job processing starts.</summary>
    public event Action<RenderJobEntry>? JobStarted;
    /// <summary>Raised when a job completes successfully.</summary>
    public event Action<RenderJobEntry>? JobCompleted;
    /// <summary>Raised when a job fails with an error.</summary>
    public event Action<RenderJobEntry, string>? JobFailed;
    /// <summary>Raised when a job is cancelled.</summary>
    public event Action<RenderJobEntry>? JobCancelled;
    /// <summary>Raised when pipeline progress is reported for a job.</summary>
    public event Action<RenderJobEntry, double>? JobProgress;
    /// <summary>Raised when queue processing is complete (all jobs done or cancelled).</summary>
    public event Action? QueueCompleted;
    /// <summary>Raised when any queue state changes (add, remove, reorder, status).</summary>
    public event Action? QueueChanged;
    /// <summary>Whether processing is currently running.</summary>
    public bool IsProcessing => Interlocked.CompareExchange(ref _isProcessing, 1, 1) == 1;
    /// <summary>
    /// The flag is 1 while a run loop is active and 0 otherwise. IsProcessing reads it atomically
    /// using a compare with equal values, which never changes it.
    /// </summary>
    private int _isProcessing;
    /// <summary>All jobs in the queue (read-only snapshot view).</summary>
    public ObservableCollection<RenderJobEntry> Jobs => _jobs;
    /// <summary>The currently rendering job, if any.</summary>
    public RenderJobEntry? CurrentJob
    {
        get
        {
            lock (_lock) { return _currentJob; }
        }
    }
    /// <summary>Number of pending (not yet started) jobs.</summary>
    public IReadOnlyList<RenderJobEntry> PendingJobs
    {
        get
        {
            lock (_lock)
            {
                return _jobs.Where(a => a.Status == RenderJobStatus.Queued).ToList();
            }
        }
    }
    /// <summary>Whether the queue is idle (no job running and no pending jobs).</summary>
    public bool IsIdle => CurrentJob == null && _jobs.All(a => a.Status != RenderJobStatus.Queued);
    private readonly object _lock = new();
    /// <summary>
    /// Enqueues a render job. The job is added to the bottom of the queue.
    /// </summary>
    /// <param name="job">The render job definition.</param>
    /// <param name="atFront">If true, insert at the front of the pending list (renders before other queued jobs).</param>
    /// <returns>The queue entry for the job.</returns>
    public RenderJobEntry Enqueue(RenderJob job, bool atFront = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // New entries start ticked, so the next RenderCheckedAsync run includes them.
        var entry = new RenderJobEntry(job) { IsSelected = true };
        if (atFront)
        {
            // Index 0 is ahead of finished history entries as well, which has no effect on order
            // because only queued entries are picked.
            _jobs.Insert(0, entry);
        }
        else
        {
            _jobs.Add(entry);
        }
        JobQueued?.Invoke(entry);
        QueueChanged?.Invoke();
        AppLogger.LogInfo($"[RenderQueue] Enqueued render job: {job.JobName} (Id={job.Id})", "Services");
        return entry;
    }
    /// <summary>
    /// Updates the output path of a pending (Queued) job entry.
    /// If the job is already Rendering or Completed, this returns false.
    /// </summary>
    /// <returns>True if the entry was updated; false if the entry is not found or is not Queued.</returns>
    public bool UpdateJobOutputPath(RenderJobEntry entry, string newOutputPath)
    {
        lock (_lock)
        {
            if (entry.Status != RenderJobStatus.Queued)
            {
                return false;
            }
            int index = _jobs.IndexOf(entry);
            if (index < 0)
            {
                return false;
            }
            // Create a fresh job entry with updated output path (RenderJob is a record).
            var oldJob = entry.Job;
            // The entry is replaced by a new object at the same index. References to the old entry
            // no longer point at an item in the queue. Progress and error state are not copied,
            // only the two selection flags.
            var newJob = oldJob with { OutputPath = newOutputPath };
            var newEntry = new RenderJobEntry(newJob)
            {
                IsSelected = entry.IsSelected,
                IsTaskSelected = entry.IsTaskSelected,
            };
            _jobs[index] = newEntry;
            AppLogger.LogInfo($"[RenderQueue] Updated output path for queued job: {entry.Job.JobName} -> {newOutputPath}", "Services");
            return true;
        }
    }

    /// <summary>
    /// Replaces the render job configuration for a pending (Queued) job entry.
    /// </summary>
    /// <returns>True if the entry was updated; false if the entry is not found or is not Queued.</returns>
    public bool ReplaceJob(RenderJobEntry entry, RenderJob updatedJob)
    {
        lock (_lock)
        {
            if (entry.Status != RenderJobStatus.Queued)
            {
                return false;
            }
            if (_jobs.IndexOf(entry) < 0)
            {
                return false;
            }
            // Unlike UpdateJobOutputPath, this keeps the same entry object and only swaps its job.
            entry.Job = updatedJob;
            return true;
        }
    }

    /// <summary>
    /// Re-enqueues a finished (completed/cancelled/failed) job: updates the
    /// <see cref="RenderJobEntry"/> with the same configuration, a new job ID
    /// and a new auto-increment output filename, and puts it back in the queue.
    /// </summary>
    /// <param name="entry">The finished entry to re-queue.</param>
    /// <returns>True if the job was successfully re-enqueued; false otherwise.</returns>
    public bool RequeueFinished(RenderJobEntry entry)
    {
        lock (_lock)
        {
            if (entry.Status is not (RenderJobStatus.Completed or RenderJobStatus.Failed or RenderJobStatus.Cancelled))
            {
                return false;
            }
            if (!_jobs.Contains(entry))
            {
                return false;
            }
            bool isPng = entry.Job.Format == RenderOutputFormat.PngSequence;
            string newOutputPath = ComputeNextAutoIncrementPath(entry.Job.OutputPath, isPng);
            // Trailing separators are stripped so a PNG-sequence folder path still yields its
            // folder name. An empty result keeps the previous job name.
            string newJobName = Path.GetFileName(newOutputPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var newJob = entry.Job with
            {
                Id = Guid.NewGuid(),
                OutputPath = newOutputPath,
                JobName = string.IsNullOrEmpty(newJobName) ? entry.Job.JobName : newJobName,
            };
            entry.SetJob(newJob);
            JobQueued?.Invoke(entry);
            QueueChanged?.Invoke();
            AppLogger.LogInfo($"[RenderQueue] Re-queued job as: {newJob.JobName}", "Services");
            return true;
        }
    }
    /// <summary>
    /// Computes the next available numeric auto-increment path.
    /// E.g. "C:\Renders\Title" with extension -> "C:\Renders\Title1", then "Title2", etc.
    /// For PNG sequences, the folder is incremented instead.
    /// </summary>
    private static string ComputeNextAutoIncrementPath(string path, bool isFolder)
    {
        // A null path is treated as empty. That yields no directory and the name "render", so the
        // result is "render1" relative to the working directory.
        string trimmed = (path ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string directory;
        string name;
        string extension;
        if (isFolder)
        {
            directory = Path.GetDirectoryName(trimmed) ?? string.Empty;
            name = Path.GetFileName(trimmed);
            extension = string.Empty;
        }
        else
        {
            directory = Path.GetDirectoryName(trimmed) ?? string.Empty;
            name = Path.GetFileNameWithoutExtension(trimmed);
            extension = Path.GetExtension(trimmed);
        }
        // Names that are empty or whitespace after stripping the extension also fall back to
        // "render".
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "render";
        }
        // The lazy prefix needs at least one character and the trailing digits are taken greedily.
        // For example, "Title12" gives base "Title" and number 12, so the next candidate is
        // "Title13". A bare "12" gives base "1" and number 2, so the next candidate is "13".
        var match = Regex.Match(name, @"^(.+?)(\d+)$");
        string baseName;
        int currentNum;
        if (match.Success)
        {
            baseName = match.Groups[1].Value;
            // A digit run too large for int fails to parse. Numbering then restarts at 0, which
            // appends "1" after the digit run kept in the base.
            currentNum = int.TryParse(match.Groups[2].Value, out var n) ? n : 0;
        }
        else
        {
            baseName = name;
            currentNum = 0;
        }
        // A whitespace-only base such as " " from " 5" falls back to the whole name, but the
        // parsed number is kept, so the next candidate becomes " 56".
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = name;
        }
        // The do-loop increments at least once, so the result never equals the input path, even
        // when the input does not exist on disk.
        string candidate = trimmed;
        do
        {
            currentNum++;
            candidate = isFolder
                ? Path.Combine(directory, $"{baseName}{currentNum}")
                : Path.Combine(directory, $"{baseName}{currentNum}{extension}");
            // After 10001 tries the loop returns the last candidate even if it already exists.
            if (currentNum > 10000)
            {
                break;
            }
        } while (isFolder ? Directory.Exists(candidate) : File.Exists(candidate));
        return candidate;
    }
    /// <summary>
    /// Cancels the currently active job. The job entry is marked as cancelled
    /// and the next queued job proceeds.
    /// </summary>
    public void CancelCurrent()
    {
        lock (_lock)
        {
            var cts = _currentCts;
            if (cts == null) { return; }
            // This only signals cancellation. The run loop's OperationCanceledException handler
            // marks the entry Cancelled and moves on to the next job.
            cts.Cancel();
        }
    }
    /// <summary>
    /// Cancels a job entry and removes it from the queue.
    /// </summary>
    public bool CancelPending(RenderJobEntry entry)
    {
        lock (_lock)
        {
            // Removal happens before the status change, so a missing entry returns false without
            // being touched.
            if (!_jobs.Remove(entry)) { return false; }
            entry.SetStatus(RenderJobStatus.Cancelled);
            JobCancelled?.Invoke(entry);
            QueueChanged?.Invoke();
            return true;
        }
    }
    /// <summary>
    /// Cancels the active job and all queued (pending) jobs.
    /// </summary>
    public void CancelAll()
    {
        lock (_lock)
        {
            _currentCts?.Cancel();
            // The snapshot allows statuses to change while iterating. Cancelled entries stay in
            // the list as history until they are cleared.
            foreach (var entry in _jobs.Where(a => a.Status == RenderJobStatus.Queued).ToList())
            {
                entry.SetStatus(RenderJobStatus.Cancelled);
            }
            QueueChanged?.Invoke();
        }
    }
    /// <summary>
    /// Removes a finished (completed/cancelled/failed) entry from the queue.
    /// </summary>
    public bool RemoveFinished(RenderJobEntry entry)
    {
        lock (_lock)
        {
            var status = entry.Status;
            if (status is not (RenderJobStatus.Completed or RenderJobStatus.Failed or RenderJobStatus.Cancelled))
            {
                return false;
            }
            if (!_jobs.Remove(entry))
            {
                return false;
            }
            QueueChanged?.Invoke();
            return true;
        }
    }
    /// <summary>
    /// Clears all finished (history) entries.
    /// </summary>
    public int ClearFinished()
    {
        lock (_lock)
        {
            var toRemove = _jobs.Where(a => a.Status is RenderJobStatus.Completed or RenderJobStatus.Failed or RenderJobStatus.Cancelled).ToList();
            foreach (var entry in toRemove)
            {
                _jobs.Remove(entry);
            }
            if (toRemove.Count > 0) { QueueChanged?.Invoke(); }
            return toRemove.Count;
        }
    }
    /// <summary>
    /// Starts processing the queue: renders all checked queued jobs sequentially.
    /// Only one call may run at a time.
    /// </summary>
    public async Task RenderCheckedAsync()
    {
        // Only one run loop may exist at a time. A second call while one is active returns at once
        // and does not wait for the first to finish.
        if (Interlocked.Exchange(ref _isProcessing, 1) != 0) { return; }
        try
        {
            while (true)
            {
                RenderJobEntry? entry;
                lock (_lock)
                {
                    // This picks the topmost entry that is both queued and ticked, so list order
                    // decides render order. The status changes to Rendering inside the same lock.
                    // Concurrent UpdateJobOutputPath or ReplaceJob calls then see a non-Queued
                    // entry and refuse the edit.
                    entry = _jobs.FirstOrDefault(a => a.Status == RenderJobStatus.Queued && a.IsSelected);
                    if (entry != null)
                    {
                        entry.SetStatus(RenderJobStatus.Rendering);
                    }
                }
                if (entry == null) { break; }
                // The token is linked to the dispose token, so disposing the queue also cancels
                // the render in progress.
                var localCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
                lock (_lock)
                {
                    _currentJob = entry;
                    _currentCts = localCts;
                }
                JobStarted?.Invoke(entry);
                AppLogger.LogInfo($"[RenderQueue] Starting render job: {entry.Job.JobName} (Id={entry.Job.Id})", "Services");
                // Progress<T> captures the synchronization context when it is created. When this
                // method is called on the UI thread, the callbacks and JobProgress run there too.
                var progress = new Progress<RenderProgressInfo>(a =>
                {
                    entry.SetProgress(a);
                    JobProgress?.Invoke(entry, a.Percentage);
                });
                try
                {
                    // The record copy carries the token. entry.Job itself never holds a
                    // cancellation token.
                    var jobWithToken = entry.Job with { CancellationToken = localCts.Token };
                    await RenderPipelineOrchestrator.ExecuteAsync(jobWithToken, progress, null);
                    // Progress is forced to 100 whatever the pipeline last reported, so a
                    // completed job always shows as full.
                    entry.SetProgress(new RenderProgressInfo { Percentage = 100, Stage = "Complete" });
                    entry.SetStatus(RenderJobStatus.Completed);
                    // The entry is unticked so a later RenderCheckedAsync run does not pick it up
                    // again. Requeueing sets the ticked state explicitly.
                    entry.IsSelected = false;
                    JobCompleted?.Invoke(entry);
                    AppLogger.LogInfo($"[RenderQueue] Render job completed: {entry.Job.JobName}", "Services");
                }
                catch (OperationCanceledException)
                {
                    entry.SetStatus(RenderJobStatus.Cancelled);
                    entry.IsSelected = false;
                    JobCancelled?.Invoke(entry);
                }
                catch (Exception ex)
                {
                    entry.ErrorMessage = ex.Message;
                    entry.SetStatus(RenderJobStatus.Failed);
                    RenderFailureLog.Write(entry.Job.JobName, ex);
                    entry.IsSelected = false;
                    // Only the failure path deletes the output file. A cancelled job goes through
                    // the catch above and leaves its file in place.
                    try { if (File.Exists(entry.Job.OutputPath)) { File.Delete(entry.Job.OutputPath); } }
                    catch
                    {
                        /* Best effort: ignore cleanup errors */
                    }
                    JobFailed?.Invoke(entry, ex.Message);
                }
                finally
                {
                    // The current job and token are cleared under the lock, so CancelCurrent after
                    // this point finds no token and does nothing.
                    localCts.Dispose();
                    lock (_lock)
                    {
                        _currentJob = null;
                        _currentCts = null;
                    }
                }
            }
        }
        finally
        {
            // The flag is reset before QueueCompleted is raised, so a handler can start a new run
            // from inside the event.
            Interlocked.Exchange(ref _isProcessing, 0);
            QueueCompleted?.Invoke();
        }
    }
    /// <inheritdoc />
    public void Dispose()
    {
        // A second Dispose does nothing, because the token source is already disposed.
        if (_disposed) { return; }
        _disposed = true;
        _disposeCts.Cancel();
        _disposeCts.Dispose();
    }
}
/// <summary>
/// Singleton render queue accessible throughout the app.
/// </summary>
public static class RenderQueueProvider
{
    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe creation, so exactly one queue is created for the
    /// process.
    /// </summary>
    private static readonly Lazy<RenderQueue> _instance = new(() => new RenderQueue());
    /// <summary>Gets the application-wide render queue.</summary>
    public static RenderQueue Queue => _instance.Value;
}
