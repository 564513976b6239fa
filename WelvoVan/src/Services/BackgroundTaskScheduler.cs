using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace WelvoVan.Services;

/// <summary>
/// Governs where and how much CPU the editor is permitted to consume while doing background work.
///
/// Background maintenance (waveform regeneration, thumbnail decoding, metadata scanning and similar)
/// is queued here rather than starting its own task, so the total background load stays bounded.
///
/// Design goals:
///   - a hard ceiling on how many tasks may run at once,
///   - queued work starts in order as running work finishes,
///   - failures in one item are logged and never stop the queue.
///
/// Two pools are exposed:
///   - <see cref="Media"/>: heavy media/preview work. Concurrency is capped at 2 so a burst of
///     queued work can never spike CPU for long.
///   - <see cref="Visuals"/>: lightweight background work. Each item first yields to the UI
///     dispatcher before it runs.
/// </summary>
public sealed class BackgroundTaskScheduler
{
    /// <summary>
    /// Pairs the queued delegate with its label so a failure can be logged with the label after the
    /// delegate has run.
    /// </summary>
    private readonly record struct WorkItem(Func<Task> Work, string Label);

    /// <summary>
    /// CPU ceiling for heavy media / preview / thumbnail work. Hard-capped at two concurrent
    /// items so a big queue of media tasks can never push the machine into a sustained load spike.
    /// </summary>
    public static BackgroundTaskScheduler Media { get; } = new(
        maxConcurrent: 2,
        keepUiResponsive: false);

    /// <summary>
    /// Pool for lightweight cosmetic work. Allows up to four items at once, each of which
    /// yields to the UI dispatcher before running.
    /// </summary>
    public static BackgroundTaskScheduler Visuals { get; } = new(
        maxConcurrent: 4,
        keepUiResponsive: true);

    public int MaxConcurrent { get; }

    public int PendingCount => _queue.Count;

/// <summary>
/// Producers enqueue without taking the gate. Only the take-and-count step in TryScheduleNext runs
/// under _scheduleGate.
/// </summary>
private readonly ConcurrentQueue<WorkItem> _queue = new();
    private readonly object _scheduleGate = new();
    private readonly bool _keepUiResponsive;
    /// <summary>
    /// Number of items started and not yet finished. It is changed only under _scheduleGate and
    /// stays between 0 and MaxConcurrent.
    /// </summary>
    private int _activeCount;

    private BackgroundTaskScheduler(int maxConcurrent, bool keepUiResponsive)
    {
        MaxConcurrent = maxConcurrent;
        _keepUiResponsive = keepUiResponsive;
    }

    /// <summary>
    /// Queue work for execution on the pool. <paramref name="label"/> is only used for diagnostics.
    /// </summary>
    public void Enqueue(Func<Task> work, string label = "")
    {
        // A null delegate is dropped silently rather than queued, so ExecuteAsync never has to
        // check for one.
        if (work is null) return;
        _queue.Enqueue(new WorkItem(work, label));
        // Each enqueue starts at most one item. Items that cannot start now are started by the
        // finally block of a running item.
        TryScheduleNext();
    }

    public void EnqueueMany(IEnumerable<Func<Task>> works, string label = "")
    {
        // Each item is queued and scheduled on its own, so with a cap of 2 the first two start
        // before the rest are even queued.
        if (works is null) return;
        foreach (var work in works)
            Enqueue(work, label);
    }

    /// <summary>Drop any work that has not started executing yet (already-running work is not interrupted).</summary>
    public void Clear()
    {
        // This only empties the queue. _activeCount is untouched, so running items still finish
        // and then find nothing to start.
        while (_queue.TryDequeue(out _))
        {
        }
    }

    private void TryScheduleNext()
    {
        WorkItem item;
        lock (_scheduleGate)
        {
            // The cap check, the dequeue and the increment must share one lock. Otherwise two
            // callers could both pass the check and exceed MaxConcurrent.
            if (_activeCount >= MaxConcurrent) return;
            if (!_queue.TryDequeue(out item)) return;
            _activeCount++;
        }

        // Task.Run keeps the caller from running the work inline. On the Media pool this means
        // Enqueue from the UI thread never blocks on media work.
        _ = Task.Run(() => ExecuteAsync(item));
    }

    private async Task ExecuteAsync(WorkItem item)
    {
        try
        {
            // With no WPF Application, for example during shutdown or in tests, the yield is
            // skipped and the work runs at once.
            if (_keepUiResponsive && Application.Current is { } app)
            {
                // Awaiting an empty dispatcher callback makes the item wait until the UI thread
                // has handled the messages queued ahead of it.
                await app.Dispatcher.InvokeAsync(static () => { });
            }

            // A delegate that returns a null Task throws here. The catch logs that like any other
            // failure.
            await item.Work();
        }
        catch (Exception ex)
        {
            AppLogger.LogError("BackgroundTaskScheduler task failed" + (string.IsNullOrEmpty(item.Label) ? "." : ": " + item.Label), nameof(BackgroundTaskScheduler), ex);
        }
        finally
        {
            // The slot is released before scheduling again. Each finished item then starts at most
            // one waiting item, which keeps the count at or under the cap.
            lock (_scheduleGate) { _activeCount--; }
            TryScheduleNext();
        }
    }
}
