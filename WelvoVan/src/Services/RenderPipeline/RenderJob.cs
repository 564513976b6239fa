using System.IO;
using WelvoVan.Media;
using WelvoVan.Services.RenderPipeline.Stages;

namespace WelvoVan.Services.RenderPipeline;

/// <summary>
/// Immutable description of one render to process. Created from the Export
/// panel and consumed by <see cref="RenderQueue"/> / <see cref="RenderWorker"/>.
/// </summary>
public sealed record RenderJob
{
    /// <summary>
    /// Each job gets a fresh Id unless one is set in the initializer; a `with` copy keeps the
    /// source Id.
    /// </summary>
    public Guid   Id         { get; init; } = Guid.NewGuid();
    public string JobName    { get; init; } = "Render Job";
    public string OutputPath { get; init; } = string.Empty;

    // What to render
    public RenderOutputFormat Format   { get; init; }
    public ExportTaskType     TaskType { get; init; }
    /// <summary>
    /// With both range ends left at zero, TotalSeconds is still 0.01, so FrameCount covers a
    /// minimal duration rather than zero.
    /// </summary>
    public TimeSpan           RangeStart { get; init; } = TimeSpan.Zero;
    public TimeSpan           RangeEnd   { get; init; } = TimeSpan.Zero;

    /// <summary>Off-frame progress sink; reports 0..1.</summary>
    public IProgress<double>? Progress { get; init; }
    /// <summary>
    /// Defaults to CancellationToken.None, so a job built without a token cannot be cancelled.
    /// </summary>
    public CancellationToken CancellationToken { get; init; }

    /// <summary>Total seconds of the render range (RangeEnd - RangeStart, clamped positive).</summary>
    public double TotalSeconds => Math.Max(0.01, (RangeEnd - RangeStart).TotalSeconds);

    // Geometry
    public int    CanvasWidth  { get; set; } = 1920;
    /// <summary>
    /// Unlike the init-only members, the canvas sizes stay settable after construction, so the
    /// record is not fully immutable.
    /// </summary>
    public int    CanvasHeight { get; set; } = 1080;
    /// <summary>
    /// Full composition canvas in pixels. <see cref="CanvasWidth"/>/<see cref="CanvasHeight"/>
    /// may be a reduced <b>interactive preview</b> raster (proxy); always composite onto this size.
    /// Values ≤ 0 mean “same as <see cref="CanvasWidth"/>/<see cref="CanvasHeight"/>”.
    /// </summary>
    public int ProjectCanvasWidth { get; set; } = -1;
    public int ProjectCanvasHeight { get; set; } = -1;
    /// <summary>
    /// Falls back to the possibly reduced canvas size, so a job with no project size composites at
    /// CanvasWidth, e.g. 1920 when ProjectCanvasWidth is -1.
    /// </summary>
    public int ResolvedProjectCanvasWidth =>
        ProjectCanvasWidth > 0 ? ProjectCanvasWidth : CanvasWidth;
    public int ResolvedProjectCanvasHeight =>
        ProjectCanvasHeight > 0 ? ProjectCanvasHeight : CanvasHeight;
    /// <summary>
    /// A zero or negative rate is not rejected here; it reaches FrameGrid.FromFps unchanged.
    /// </summary>
    public double FrameRate { get; init; } = 30.0;
    /// <summary>
    /// Recomputed on every access from FrameRate; FrameRateStr, FrameCount and GridDuration all
    /// derive from it.
    /// </summary>
    public FrameGrid Grid => FrameGrid.FromFps(FrameRate);
    /// <summary>FFmpeg <c>-r</c> / <c>-framerate</c> — exact (e.g. <c>30000/1001</c>).</summary>
    public string FrameRateStr => Grid.FfmpegRate;

    /// <summary>Exact grid frame count covering <see cref="TotalSeconds"/> — use this for FFmpeg loops.</summary>
    public long FrameCount => Grid.FrameCountForDuration(TotalSeconds);

    /// <summary>Duration after snapping to the grid; must equal the timeline <see cref="FrameGrid.TimeAt"/>.</summary>
    public double GridDuration => Grid.DurationForFrameCount(FrameCount);

    // Quality / codec
    public RenderQuality Quality    { get; init; } = RenderQuality.Normal;
    /// <summary>
    /// Empty strings here stand for "not specified"; no default is substituted in this record.
    /// </summary>
    public string        Bitrate    { get; init; } = string.Empty;
    public string        AudioCodec { get; init; } = string.Empty;
    public string        VideoCodec { get; init; } = string.Empty;
    /// <summary>
    /// Only the flag is stored; where it applies depends on the consumer.
    /// </summary>
    public bool          RetimeAudio { get; init; } = true;
    public RenderGpuMode GpuMode    { get; init; }

    /// <summary>
    /// When true, the GPU per-frame render path is used (the external-ffmpeg
    /// fallback is bypassed). Use this to A/B throughput in the soak rig.
    /// </summary>
    public bool UseUnifiedRenderer { get; init; } = true;

    /// <summary>Whether to generate and mux the project audio into video exports.</summary>
    public bool IncludeAudio { get; init; } = true;

    // Timeline data snapshot at queue time.
    public IReadOnlyList<Models.TimelineClip> AllClips        { get; init; } = [];
    public IReadOnlyList<Models.TimelineClip> VideoClips      { get; init; } = [];
    public IReadOnlyList<Models.TimelineClip> AudioClips      { get; init; } = [];
    public IReadOnlyList<Models.TimelineClip> AdjustmentClips { get; init; } = [];
    public IReadOnlyList<MotionClipData>      MotionClips     { get; init; } = [];

    /// <summary>
    /// Preferred per-video-layer visibility snapshot tied to track ids. When empty,
    /// the render pipeline falls back to deriving from <see cref="AllClips"/>.
    /// </summary>
    public IReadOnlyList<TrackExportState> LayerStates { get; init; } = [];

    /// <summary>
    /// Both names read and write one backing list: the getter prefers LayerStates when it is
    /// non-empty, else the compat field.
    /// </summary>
    public IReadOnlyList<TrackExportState> TrackStates
    {
        get => LayerStates.Count > 0 ? LayerStates : trackStatesCompat;
        // Setting TrackStates also overwrites LayerStates, so in an initializer whichever of the
        // two is assigned last wins.
        init
        {
            LayerStates = value;
            trackStatesCompat = value;
        }
    }

    private IReadOnlyList<TrackExportState> trackStatesCompat = [];

    /// <summary>True when the chosen format is audio-only.</summary>
    public bool IsAudioOnly => Format is RenderOutputFormat.Mp3Audio
                                       or RenderOutputFormat.WavAudio
                                       or RenderOutputFormat.FlacAudio;

    /// <summary>True when the user chose to render video without audio.</summary>
    public bool IsVideoOnly => !IncludeAudio;

    /// <summary>True when the chosen format writes numbered image files into a folder.</summary>
    public bool IsImageSequence => Format is RenderOutputFormat.PngSequence or RenderOutputFormat.JpegSequence
                                         or RenderOutputFormat.TiffSequence
                                         or RenderOutputFormat.Exr16Sequence;

    // Stages that belong to the job; RenderPipelineOrchestrator.ExecuteAsync runs them in order.
    public DecodeAndCacheStage DecodeAndCacheStage { get; init; } = new();
    public PrecomputeStage     PrecomputeStage     { get; init; } = new();
    public LutBakeStage        LutBakeStage        { get; init; } = new();
    public TheaterMaskStage    TheaterMaskStage    { get; init; } = new();

    /// <summary>Full-frame PNG masks (theater bars) laid over the finished picture.</summary>
    public IReadOnlyList<string> TheaterMaskAssets { get; init; } = [];

    /// <summary>Reports pipeline progress (0..1), and stops the pipeline here once the job is cancelled.</summary>
    public Task ReportProgress(double fraction)
    {
        CancellationToken.ThrowIfCancellationRequested();
        Progress?.Report(fraction);
        return Task.CompletedTask;
    }

    /// <summary>Start of the encode: the output folder exists, a stale output is gone, the render flag is up.</summary>
    public Task BeginEncode(RenderJob job)
    {
        job.CancellationToken.ThrowIfCancellationRequested();
        var state = RenderJobState.Of(job);
        if (!job.IsImageSequence)
        {
            if (Path.GetDirectoryName(job.OutputPath) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
            if (File.Exists(job.OutputPath)) File.Delete(job.OutputPath);
        }
        else Directory.CreateDirectory(job.OutputPath);
        q.RenderFlags.IsVideoRenderInProgress = !job.IsAudioOnly;
        AppLogger.LogInfo($"[RenderPipeline] Composing {job.JobName}: {state.VisualContexts.Count} visual, {state.AudioContexts.Count} audio clips, encoder {state.Encoder?.Name}", "Render");
        return Task.CompletedTask;
    }

    /// <summary>End of the encode: the output must exist; the job's temporary folder is removed.</summary>
    public Task FinishEncode(RenderJob job)
    {
        var state = RenderJobState.Of(job);
        bool written = File.Exists(job.OutputPath) || (Directory.Exists(job.OutputPath) && Directory.EnumerateFiles(job.OutputPath).Any());
        state.DeleteTempDirectory();
        if (!written) throw new InvalidOperationException($"The render produced no output at {job.OutputPath}.");
        Progress?.Report(1.0);
        return Task.CompletedTask;
    }

    // -----------------------------------------------------------------
    // Extension helper
    // -----------------------------------------------------------------

    public static string ExtensionFor(RenderOutputFormat fmt) => fmt switch
    {
        RenderOutputFormat.Mp4H264      => q.ahb.yef(),
        RenderOutputFormat.Mp4H265      => q.ahb.yef(),
        RenderOutputFormat.Mp4Av1       => q.ahb.yef(),
        RenderOutputFormat.MovH264      => q.ahb.yeg(),
        RenderOutputFormat.MovProRes422 => q.ahb.yeg(),
        RenderOutputFormat.MovDnxhd     => q.ahb.yeg(),
        RenderOutputFormat.WebmVp9      => q.ahb.yen(),
        RenderOutputFormat.WebmAv1      => q.ahb.yen(),
        RenderOutputFormat.WebmVp8      => q.ahb.yen(),
        RenderOutputFormat.Mp3Audio     => q.ahb.aamh(),
        RenderOutputFormat.WavAudio     => q.ahb.zdv(),
        RenderOutputFormat.FlacAudio    => q.ahb.aami(),
        RenderOutputFormat.GifAnimation => q.ahb.yek(),
        RenderOutputFormat.ApngAnimation => q.ahb.aamj(),
        RenderOutputFormat.PngSequence  => q.ahb.ujg(),
        RenderOutputFormat.JpegSequence => q.ahb.ujg(),
        RenderOutputFormat.TiffSequence => q.ahb.ujg(),
        RenderOutputFormat.Exr16Sequence => q.ahb.ujg(),
        RenderOutputFormat.VobMpeg2     => q.ahb.zvq(),
        _                               => q.ahb.yef()
    };
}
