using System.Diagnostics;

namespace WelvoVan.Services;

/// <summary>
/// Wraps an <see cref="IProgress{T}"/> so a hot loop can report unconditionally while only actual
/// changes reach the UI: a new percentage always goes through, a stage/detail change goes through
/// at most every <see cref="MinIntervalMs"/>, and anything identical to the last report is dropped.
/// </summary>
public sealed class ThrottledProgress
{
    private const int MinIntervalMs = 80;

    private readonly IProgress<WorkProgress>? _inner;
    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _lastReportMs;
    private int _lastPercent = -1;
    private string _lastStage = string.Empty;
    private string _lastDetail = string.Empty;

    public ThrottledProgress(IProgress<WorkProgress>? inner)
    {
        _inner = inner;
    }

    public void Report(int percent, string stage, string detail = "")
    {
        if (_inner is null)
        {
            return;
        }
        // Clamping before the comparison means values outside 0–100 collapse onto the bounds, so a
        // negative (indeterminate) value is reported as 0 and repeats of it are dropped.
        percent = Math.Clamp(percent, 0, 100);

        lock (_gate)
        {
            // Read inside the lock so the interval check and the timestamp update below see one
            // consistent time.
            long now = _clock.ElapsedMilliseconds;
            bool percentChanged = percent != _lastPercent;
            bool stageChanged = !string.Equals(stage, _lastStage, StringComparison.Ordinal)
                                || !string.Equals(detail, _lastDetail, StringComparison.Ordinal);

            // A percent change always goes through; a text change only after the interval.
            if (!percentChanged && (!stageChanged || now - _lastReportMs < MinIntervalMs))
            {
                return;
            }

            _lastPercent = percent;
            // Null stage or detail is stored as empty, so a later empty report compares equal and
            // is dropped.
            _lastStage = stage ?? string.Empty;
            _lastDetail = detail ?? string.Empty;
            _lastReportMs = now;
        }
        // Reported outside the lock so a slow or synchronous handler never blocks other reporting
        // threads.
        _inner.Report(new WorkProgress(percent, _lastStage, _lastDetail));
    }
}
