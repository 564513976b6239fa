namespace WelvoVan.Services.RenderPipeline;

/// <summary>
/// Snapshot of one top-level track's mute, solo and lock state, taken when a job is queued.
/// </summary>
public sealed class TrackExportState
{
    public Guid? TrackId { get; init; }
    public int TrackIndex { get; init; }
    public bool IsMuted { get; init; }
    public bool IsSolo { get; init; }
    public bool IsLocked { get; init; }
}
