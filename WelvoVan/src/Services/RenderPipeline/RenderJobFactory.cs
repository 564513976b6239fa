/*
 * Turns the editor's current project into export settings and render jobs. It works out the canvas
 * size and frame rate, decides whether the project is audio-only, picks a default folder and file
 * name, and keeps output paths from clashing with files on disk or with jobs already in the render
 * queue. Settings come from CreateQuickSettings, or from ResolveQueueSettings, which merges the
 * shared PendingSettings with the project canvas. They then pass to BuildJobs or BuildSingleJob,
 * which resolve the output path, create its directory, filter clips to the render range and pack
 * everything into a RenderJob. Both builders return null and set an error message when the
 * directory cannot be created or the range has no visible or audible clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services.RenderPipeline;

public static class RenderJobFactory
{
	/// <summary>
	/// Any non-positive project value falls back to 1920x1080 at 25 fps before the sizes are made
	/// even.
	/// </summary>
	public static (int Width, int Height, double Fps) GetProjectCanvas(MainViewModel vm)
	{
		int width = vm.ProjectWidth > 0 ? vm.ProjectWidth : 1920;
		int height = vm.ProjectHeight > 0 ? vm.ProjectHeight : 1080;
		double fps = vm.ProjectFps > 0 ? vm.ProjectFps : 25.0;
		// Clearing the low bit rounds down to an even size, so 1281x721 becomes 1280x720; a size
		// of 1 would become 0, which Math.Max raises to 2.
		width = Math.Max(2, width & ~1);
		height = Math.Max(2, height & ~1);
		return (width, height, fps);
	}

	/// <summary>
	/// Adjustment clips count as visual, so a project with only adjustment layers and audio is not
	/// treated as audio-only. A timeline with no clips at all is not audio-only either, because
	/// hasAudio is false. Nests count by the clips they hold, as the export reads them.
	/// </summary>
	public static bool IsAudioOnlyProject(MainViewModel vm) =>
		new NestedTimelineExpander().Expand(vm.Timeline.Tracks, vm.Timeline.Timelines).SelectMany(t => t.Clips).ToList() is var clips &&
		clips.Any(c => c.HasVisualPresence || c.IsAdjustmentClip) is var hasVisual &&
		clips.Any(c => c.HasAudioPresence) is var hasAudio &&
		!hasVisual && hasAudio;

	/// <summary>
	/// Gives a string such as "8000k" only when the target-bitrate option is on and the default is
	/// positive; it gives an empty string otherwise, including when Settings is null.
	/// </summary>
	private static string GetResolvedBitrate(MainViewModel vm) =>
		vm.Settings?.ExportUseTargetBitrate == true && vm.Settings.DefaultExportBitrateKbps > 0
			? $"{vm.Settings.DefaultExportBitrateKbps}k"
			: string.Empty;

	/// <summary>
	/// Trims and lowercases the codec, so " AAC " becomes "aac"; null settings or a blank codec
	/// give an empty string.
	/// </summary>
	private static string GetResolvedAudioCodec(MainViewModel vm) =>
		vm.Settings?.DefaultExportAudioCodec is { } codec && !string.IsNullOrWhiteSpace(codec)
			? codec.Trim().ToLowerInvariant()
			: string.Empty;

	/// <summary>
	/// With no settings at all, audio retiming defaults to on.
	/// </summary>
	private static bool GetResolvedRetimeAudio(MainViewModel vm) =>
		vm.Settings?.ExportRetimeAudio ?? true;

	/// <summary>
	/// Uses the same normalisation as the audio codec: trimmed and lowercase, or an empty string
	/// when unset.
	/// </summary>
	private static string GetResolvedVideoCodec(MainViewModel vm) =>
		vm.Settings?.DefaultExportVideoCodec is { } codec && !string.IsNullOrWhiteSpace(codec)
			? codec.Trim().ToLowerInvariant()
			: string.Empty;

	/// <summary>
	/// An audio-only project gets MP3 output and every other project gets H.264 MP4, at the project
	/// canvas and frame rate with audio included. UseLoopRegion is only a request: BuildJobs
	/// honours it only when the timeline has a valid loop.
	/// </summary>
	public static ExportSettings CreateQuickSettings(MainViewModel vm)
	{
		var (w, h, fps) = GetProjectCanvas(vm);
		bool audioOnly = IsAudioOnlyProject(vm);
		return new ExportSettings
		{
			Format = audioOnly ? RenderOutputFormat.Mp3Audio : RenderOutputFormat.Mp4H264,
			CanvasWidth = w,
			CanvasHeight = h,
			FrameRate = fps,
			Quality = RenderQuality.High,
			GpuMode = RenderGpuMode.Auto,
			IncludeAudio = true,
			UseLoopRegion = true,
			AudioOnly = audioOnly,
		};
	}

	/// <summary>
	/// Tries the saved project's folder first, then Videos, Documents and Pictures, keeping the
	/// first candidate that exists. If GetDirectoryName throws on a malformed project path, the
	/// exception is swallowed and treated as no folder.
	/// </summary>
	public static string GetDefaultOutputFolder(MainViewModel vm)
	{
		string? folder = null;
		try
		{
			if (!string.IsNullOrEmpty(vm.ProjectFilePath))
			{
				folder = System.IO.Path.GetDirectoryName(vm.ProjectFilePath);
			}
		}
		catch { }
		if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
		{
			folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
			if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
		}
		return folder;
	}

	/// <summary>
	/// With more than one timeline and both names set, the name is "Project_Timeline". Otherwise it
	/// uses the project name, then the timeline name, then Constants.DEFAULT_FILE_NAMING. A null
	/// timeline count counts as 1, so the combined form needs a known count above 1.
	/// </summary>
	public static string GetBaseName(MainViewModel vm)
	{
		string? timelineName = vm.Timeline?.ActiveTimeline?.Name;
		string? projectName = vm.ProjectName;
		string combined;
		int? timelinesCount = vm.Timeline?.Timelines?.Count;
		if (timelinesCount.GetValueOrDefault(1) > 1 && !string.IsNullOrWhiteSpace(timelineName) && !string.IsNullOrWhiteSpace(projectName))
		{
			combined = projectName + "_" + timelineName;
		}
		else if (!string.IsNullOrWhiteSpace(projectName))
		{
			combined = projectName;
		}
		else if (!string.IsNullOrWhiteSpace(timelineName))
		{
			combined = timelineName;
		}
		else
		{
			combined = Constants.DEFAULT_FILE_NAMING;
		}
		string safe = SanitizeFileName(combined);
		// Sanitising can empty the name, for example one made only of dots, so the default name is
		// the last fallback.
		return !string.IsNullOrWhiteSpace(safe) ? safe : Constants.DEFAULT_FILE_NAMING;
	}

	/// <summary>
	/// Replaces control characters and platform-invalid file-name characters with underscores,
	/// trims the result, and strips trailing dots and spaces. It adds a leading underscore when the
	/// stem is CON, PRN, AUX or NUL in any case. For example, "a/b." becomes "a_b" and "nul.txt"
	/// becomes "_nul.txt". Blank input gives an empty string.
	/// </summary>
	public static string SanitizeFileName(string name)
	{
		if (string.IsNullOrWhiteSpace(name)) return string.Empty;
		char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
		var sb = new System.Text.StringBuilder(name.Length);
		foreach (char c in name)
		{
			if (c < 32 || Array.IndexOf(invalidChars, c) >= 0)
			{
				sb.Append('_');
			}
			else
			{
				sb.Append(c);
			}
		}
		// Trim runs first, so "abc . " becomes "abc ." and TrimEnd then reduces it to "abc".
		string result = sb.ToString().Trim().TrimEnd('.', ' ');
		if (result.Length == 0) return string.Empty;
		string withoutExt = System.IO.Path.GetFileNameWithoutExtension(result);
		if (withoutExt.Equals("CON", StringComparison.OrdinalIgnoreCase)
			|| withoutExt.Equals("PRN", StringComparison.OrdinalIgnoreCase)
			|| withoutExt.Equals("AUX", StringComparison.OrdinalIgnoreCase)
			|| withoutExt.Equals("NUL", StringComparison.OrdinalIgnoreCase))
		{
			result = "_" + result;
		}
		return result;
	}

	/// <summary>
	/// A path counts as taken if any queued job has the same output path or the same job name (file
	/// name), compared case-insensitively. A missing queue, or any exception while reading it,
	/// counts as free.
	/// </summary>
	private static bool PathTakenInCurrentQueue(string path)
	{
		try
		{
            var jobs = RenderQueueProvider.Queue?.Jobs;
            if (jobs == null) return false;
            string fileName = System.IO.Path.GetFileName(path);
            return jobs.Any(e =>
				string.Equals(e.Job?.OutputPath, path, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(e.Job?.JobName, fileName, StringComparison.OrdinalIgnoreCase)
			);
        }
		catch { return false; }
	}

	/// <summary>
	/// Tries "name.ext", then "name_1.ext", "name_2.ext" and so on, returning the first path that
	/// neither exists as a file or directory nor clashes with the queue. The loop has no upper
	/// bound and stops only at the first free counter. An empty ext, as used for PNG sequences,
	/// yields a folder-style name.
	/// </summary>
	public static string BuildUniquePath(string folder, string baseName, string ext)
	{
		string safe = SanitizeFileName(baseName);
		if (string.IsNullOrWhiteSpace(safe))
		{
			safe = Constants.DEFAULT_FILE_NAMING;
		}
		string path = System.IO.Path.Combine(folder, safe + ext);
		if (!PathExists(path) && !PathTakenInCurrentQueue(path))
		{
			return path;
		}
		int counter = 1;
		while (true)
		{
			path = System.IO.Path.Combine(folder, $"{safe}_{counter}{ext}");
			if (!PathExists(path) && !PathTakenInCurrentQueue(path))
			{
				return path;
			}
			counter++;
		}
	}

	/// <summary>
	/// Null, blank or free paths are returned unchanged. A taken path is rebuilt from its folder,
	/// stem and extension through BuildUniquePath, which sanitises the stem again. A path with no
	/// directory or no stem is returned as is, even when it is taken.
	/// </summary>
	public static string? ResolveCollision(string? path)
	{
		if (string.IsNullOrWhiteSpace(path)) return path;
		if (!PathExists(path) && !PathTakenInCurrentQueue(path)) return path;
        string dir = System.IO.Path.GetDirectoryName(path);
        string baseName = System.IO.Path.GetFileNameWithoutExtension(path);
        string ext = System.IO.Path.GetExtension(path);
        if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(baseName))
            return path;
		return BuildUniquePath(dir, baseName, ext ?? string.Empty);
    }

	/// <summary>
	/// Checks directories as well as files, because PNG sequence targets are folders; any exception
	/// reads as not existing.
	/// </summary>
	private static bool PathExists(string? path)
	{
		if (string.IsNullOrEmpty(path)) return false;
		try { return System.IO.File.Exists(path) || System.IO.Directory.Exists(path); } catch { return false; }
	}

	/// <summary>
	/// Returns only the file name, not the full path. PNG sequences get no extension because they
	/// render into a folder.
	/// </summary>
	public static string GetSuggestedOutputName(MainViewModel vm, ExportSettings settings)
	{
		string folder = GetDefaultOutputFolder(vm);
		string baseName = GetBaseName(vm);
		if (settings.Format == RenderOutputFormat.PngSequence)
		{
			return System.IO.Path.GetFileName(BuildUniquePath(folder, baseName, string.Empty));
		}
		return System.IO.Path.GetFileName(BuildUniquePath(folder, baseName, RenderJob.ExtensionFor(settings.Format)));
	}

	/// <summary>
	/// Formats not listed here, including PngSequence, fall back to the MP4 filter.
	/// </summary>
	public static string GetSaveFileFilter(RenderOutputFormat fmt)
	{
		return fmt switch
		{
			RenderOutputFormat.Mp4H264 => Constants.FILE_FILTER_MP4,
			RenderOutputFormat.Mp4H265 => Constants.FILE_FILTER_MP4,
			RenderOutputFormat.Mp4Av1 => Constants.FILE_FILTER_MP4,
			RenderOutputFormat.MovH264 => Constants.FILE_FILTER_MOV,
			RenderOutputFormat.MovProRes422 => Constants.FILE_FILTER_MOV_PRORES,
			RenderOutputFormat.MovDnxhd => Constants.FILE_FILTER_MOV,
			RenderOutputFormat.WebmVp9 => Constants.FILE_FILTER_WEBM,
			RenderOutputFormat.WebmAv1 => Constants.FILE_FILTER_WEBM,
			RenderOutputFormat.Mp3Audio => Constants.FILE_FILTER_MP3,
			RenderOutputFormat.WavAudio => Constants.FILE_FILTER_WAV,
			RenderOutputFormat.FlacAudio => Constants.FILE_FILTER_FLAC,
			RenderOutputFormat.GifAnimation => Constants.FILE_FILTER_GIF,
			RenderOutputFormat.ApngAnimation => Constants.FILE_FILTER_APNG,
			RenderOutputFormat.VobMpeg2 => Constants.FILE_FILTER_VOB,
			_ => Constants.FILE_FILTER_MP4,
		};
	}

	/// <summary>
	/// Any value not listed is shown by its enum name.
	/// </summary>
	public static string GetFormatLabel(RenderOutputFormat fmt)
	{
		return fmt switch
		{
			RenderOutputFormat.Mp4H264 => Constants.OUTPUT_FORMAT_H264,
			RenderOutputFormat.Mp4H265 => Constants.OUTPUT_FORMAT_H265,
			RenderOutputFormat.Mp4Av1 => Constants.OUTPUT_FORMAT_AV1,
			RenderOutputFormat.MovH264 => Constants.OUTPUT_FORMAT_MOV_H264,
			RenderOutputFormat.MovProRes422 => Constants.OUTPUT_FORMAT_PRORES,
			RenderOutputFormat.MovDnxhd => Constants.OUTPUT_FORMAT_DNXHD,
			RenderOutputFormat.WebmVp9 => Constants.OUTPUT_FORMAT_WEBM_VP9,
			RenderOutputFormat.WebmAv1 => Constants.OUTPUT_FORMAT_WEBM_AV1,
			RenderOutputFormat.Mp3Audio => Constants.OUTPUT_FORMAT_MP3,
			RenderOutputFormat.WavAudio => Constants.OUTPUT_FORMAT_WAV,
			RenderOutputFormat.FlacAudio => Constants.OUTPUT_FORMAT_FLAC,
			RenderOutputFormat.GifAnimation => Constants.OUTPUT_FORMAT_GIF,
			RenderOutputFormat.ApngAnimation => Constants.OUTPUT_FORMAT_APNG,
			RenderOutputFormat.PngSequence => Constants.OUTPUT_FORMAT_PNG_SEQUENCE,
			RenderOutputFormat.VobMpeg2 => Constants.OUTPUT_FORMAT_VOB,
			_ => fmt.ToString(),
		};
	}

	/// <summary>
	/// Shared static state read by ResolveQueueSettings; while it is null, queue settings fall back
	/// to CreateQuickSettings.
	/// </summary>
	public static ExportSettings? PendingSettings { get; set; }

	/// <summary>
	/// Keeps the pending settings but fills any non-positive canvas size or frame rate from the
	/// project. For example, pending 0x0 at 30 fps on a 1280x720 project gives 1280x720 at 30 fps.
	/// The with expression builds a new record, so PendingSettings itself is not modified.
	/// AudioOnly is set only when the project is audio-only and the format is MP3, WAV or FLAC.
	/// </summary>
	public static ExportSettings ResolveQueueSettings(MainViewModel vm)
	{
		if (PendingSettings == null) return CreateQuickSettings(vm);
		var (width, height, fps) = GetProjectCanvas(vm);
		bool audioOnly = IsAudioOnlyProject(vm);
		return PendingSettings with
		{
			CanvasWidth = PendingSettings.CanvasWidth > 0 ? PendingSettings.CanvasWidth : width,
			CanvasHeight = PendingSettings.CanvasHeight > 0 ? PendingSettings.CanvasHeight : height,
			FrameRate = PendingSettings.FrameRate > 0.0 ? PendingSettings.FrameRate : fps,
			UseLoopRegion = true,
			AudioOnly = audioOnly && PendingSettings.Format is (RenderOutputFormat.Mp3Audio or RenderOutputFormat.WavAudio or RenderOutputFormat.FlacAudio),
		};
	}

	/// <summary>
	/// A blank output path gets a unique default name in the default folder; a given path goes
	/// through ResolveCollision. The result is a list holding one job, or null with error set.
	/// </summary>
	public static List<RenderJob>? BuildJobs(MainViewModel vm, ExportSettings settings, string outputPath, IProgress<double> progress, System.Threading.CancellationToken ct, out string error)
	{
        error = string.Empty;
		var format = settings.Format;
		string ext = RenderJob.ExtensionFor(format);
		bool isSequence = format == RenderOutputFormat.PngSequence;
        string path;
        if (string.IsNullOrWhiteSpace(outputPath))
		{
			string folder = GetDefaultOutputFolder(vm);
			string baseName = GetBaseName(vm);
			path = isSequence ? BuildUniquePath(folder, baseName, string.Empty) : BuildUniquePath(folder, baseName, ext);
		}
		else
		{
			path = ResolveCollision(outputPath);
		}

		// For a PNG sequence the path itself is the output folder; otherwise it is the path's
		// parent, or the default folder when GetDirectoryName returns null.
		string? outDir = isSequence ? path : System.IO.Path.GetDirectoryName(path) ?? GetDefaultOutputFolder(vm);
		string jobName = System.IO.Path.GetFileName(path);
		// A loop region counts only when its out point lies after its in point.
		bool hasLoopRegion = vm.Timeline.HasLoopRegion && vm.Timeline.LoopOutPosition > vm.Timeline.LoopInPosition;
		try
		{
			if (isSequence)
			{
				System.IO.Directory.CreateDirectory(path);
			}
			else
			{
				System.IO.Directory.CreateDirectory(outDir);
			}
		}
		catch (Exception ex)
		{
			error = $"Cannot create output directory:\n{ex.Message}";
			return null;
		}

		TimeSpan start, end;
		// The loop region is used only when it is both requested and valid. Otherwise the range
		// runs from zero to the latest clip end on the top-level tracks, or to the timeline
		// duration when that end is zero. For example, clips ending at 12.5 s and 40 s give a
		// range of 0 to 40 s.
		if (settings.UseLoopRegion && hasLoopRegion)
		{
			start = vm.Timeline.LoopInPosition;
			end = vm.Timeline.LoopOutPosition;
		}
		else
		{
			start = TimeSpan.Zero;
			// With no clips, DefaultIfEmpty yields a single null so Max does not throw on an empty
			// sequence, and that null maps to 0.
			double maxEnd = vm.Timeline.Tracks.SelectMany(t => t.Clips).DefaultIfEmpty().Max(c => c?.EndTime.TotalSeconds ?? 0.0);
			end = maxEnd > 0.0 ? TimeSpan.FromSeconds(maxEnd) : vm.Timeline.TimelineDuration;
		}
		if (end <= start)
		{
			error = Constants.ERROR_RENDER_NO_CLIPS;
			return null;
		}

		vm.InvalidateTrackCaches();
		var expandedTracks = vm.GetExpandedTracks();
		var allClips = new List<TimelineClip>();
		var videoClips = new List<TimelineClip>();
		var audioClips = new List<TimelineClip>();
		var adjustmentClips = new List<TimelineClip>();
		var motionClips = new List<MotionClipData>();
		var trackStates = new List<TrackExportState>();
		foreach (var expandedTrack in expandedTracks)
		{
			var track = expandedTrack.Track;
			bool trackMuted = expandedTrack.IsMuted;
			// Track states are recorded only for top-level tracks, muted ones included. Clips on
			// nested tracks still join the clip lists below.
			if (!expandedTrack.IsNested)
			{
				trackStates.Add(new TrackExportState
				{
					TrackId = track.Id,
					TrackIndex = track.TrackIndex,
					IsMuted = trackMuted,
					IsSolo = track.IsSolo,
					IsLocked = track.IsLocked,
				});
			}
			// A muted track adds nothing to any clip list.
			if (trackMuted) continue;
			foreach (var clip in expandedTrack.Clips)
			{
				// Keeps clips that overlap the half-open range: a clip ending exactly at start, or
				// starting exactly at end, is dropped. One clip can land in several lists.
				if (clip.EndTime <= start || clip.StartTime >= end) continue;
				allClips.Add(clip);
				if (clip.IsVisibleVisual) videoClips.Add(clip);
				if (clip.HasAudioPresence) audioClips.Add(clip);
				// Adjustment clips with muted video are left out. Each enabled motion effect on a
				// kept adjustment clip becomes its own MotionClipData, using defaults of zoom 30,
				// centre 0,0 and area 100 when a parameter is absent. It stores effect.Clone()
				// rather than the live effect.
				if (clip.IsAdjustmentClip && !clip.IsVideoMuted)
				{
					adjustmentClips.Add(clip);
					if (clip.HasEffects)
					{
						foreach (var effect in clip.Effects.Where(e => e.IsEnabled && e.IsMotionEffect))
						{
							motionClips.Add(new MotionClipData
							{
								SourceMotionTrackIndex = track.TrackIndex,
								StartTime = clip.StartTime,
								Duration = clip.Duration,
								EffectName = effect.Name ?? string.Empty,
								ZoomIntensity = effect.GetParamValue(Constants.EFFECT_PARAM_ZOOM, 30.0),
								CenterX = effect.GetParamValue(Constants.EFFECT_PARAM_CENTER_X, 0.0),
								CenterY = effect.GetParamValue(Constants.EFFECT_PARAM_CENTER_Y, 0.0),
								EffectiveArea = effect.GetParamValue(Constants.EFFECT_PARAM_EFFECTIVE_AREA, 100.0),
								Curve = MainViewModel.GetEasingCurveName(effect),
								Effect = effect.Clone(),
							});
						}
					}
				}
			}
		}
		// A range holding only adjustment clips fails, because at least one visible visual clip or
		// audio clip is required.
		if (videoClips.Count == 0 && audioClips.Count == 0)
		{
			error = Constants.ERROR_RENDER_NO_CLIPS;
			return null;
		}

		// The job carries both the export canvas from settings and the project canvas, so the two
		// sizes can differ.
		List<RenderJob> job = [new RenderJob
		{
			JobName = jobName,
			OutputPath = path,
			Format = format,
			RangeStart = start,
			RangeEnd = end,
			CanvasWidth = settings.CanvasWidth,
			CanvasHeight = settings.CanvasHeight,
			ProjectCanvasWidth = GetProjectCanvas(vm).Width,
			ProjectCanvasHeight = GetProjectCanvas(vm).Height,
			FrameRate = settings.FrameRate,
			Quality = settings.Quality,
			Bitrate = GetResolvedBitrate(vm),
			AudioCodec = GetResolvedAudioCodec(vm),
			RetimeAudio = GetResolvedRetimeAudio(vm),
			VideoCodec = GetResolvedVideoCodec(vm),
			GpuMode = settings.GpuMode,
			IncludeAudio = settings.IncludeAudio,
			AllClips = allClips,
			VideoClips = videoClips,
			AudioClips = audioClips,
			AdjustmentClips = adjustmentClips,
			MotionClips = motionClips,
			TrackStates = trackStates,
			Progress = progress,
			CancellationToken = ct,
		}];
        return job;
	}

	/// <summary>
	/// Builds one job for an explicit range and task type; there is no loop-region logic or
	/// default-path fallback. Empty or reversed ranges are rejected before any directory is
	/// created. Progress and cancellation are not set on this job.
	/// </summary>
	public static RenderJob? BuildSingleJob(MainViewModel vm, ExportSettings settings, string outputPath, TimeSpan rangeStart, TimeSpan rangeEnd, ExportTaskType taskType, out string error)
	{
		error = string.Empty;
		if (rangeEnd <= rangeStart) { error = "Invalid range (empty range)."; return null; }
		var format = settings.Format;
		string ext = RenderJob.ExtensionFor(format);
		bool isSequence = format == RenderOutputFormat.PngSequence;
		// ResolveCollision returns a blank path unchanged, so the caller must supply a real output
		// path.
		string path = ResolveCollision(outputPath);

		string? singleOutDir = isSequence ? path : System.IO.Path.GetDirectoryName(path) ?? GetDefaultOutputFolder(vm);
		string singleJobName = System.IO.Path.GetFileName(path);
		try
		{
			if (isSequence)
			{
				System.IO.Directory.CreateDirectory(path);
			}
			else
			{
				System.IO.Directory.CreateDirectory(singleOutDir);
			}
		}
		catch (Exception ex)
		{
			error = $"Cannot create output directory:\n{ex.Message}";
			return null;
		}

		// Clip selection follows the same rules as in BuildJobs, applied to the given range.
		var (allClips, videoClips, audioClips, adjustmentClips, motionClips, trackStates) = BuildClipLists(vm, rangeStart, rangeEnd);

		if (videoClips.Count == 0 && audioClips.Count == 0)
		{
			error = Constants.ERROR_RENDER_NO_CLIPS;
			return null;
		}

		return new RenderJob
		{
			JobName = singleJobName,
			OutputPath = path,
			Format = format,
			TaskType = taskType,
			RangeStart = rangeStart,
			RangeEnd = rangeEnd,
			CanvasWidth = settings.CanvasWidth,
			CanvasHeight = settings.CanvasHeight,
			ProjectCanvasWidth = GetProjectCanvas(vm).Width,
			ProjectCanvasHeight = GetProjectCanvas(vm).Height,
			FrameRate = settings.FrameRate,
			Quality = settings.Quality,
			Bitrate = GetResolvedBitrate(vm),
			AudioCodec = GetResolvedAudioCodec(vm),
			RetimeAudio = GetResolvedRetimeAudio(vm),
			VideoCodec = GetResolvedVideoCodec(vm),
			GpuMode = settings.GpuMode,
			IncludeAudio = settings.IncludeAudio,
			AllClips = allClips,
			VideoClips = videoClips,
			AudioClips = audioClips,
			AdjustmentClips = adjustmentClips,
			MotionClips = motionClips,
			TrackStates = trackStates,
		};
	}

	/// <summary>
	/// Returns the six lists for the half-open range [start, end). It invalidates the track caches
	/// before reading expanded tracks, records state for top-level tracks only, skips muted tracks
	/// and collects motion data from enabled motion effects on adjustment clips whose video is not
	/// muted.
	/// </summary>
	private static (List<TimelineClip> AllClips, List<TimelineClip> VideoClips, List<TimelineClip> AudioClips, List<TimelineClip> AdjustmentClips, List<MotionClipData> MotionClips, List<TrackExportState> TrackStates) BuildClipLists(MainViewModel vm, TimeSpan start, TimeSpan end)
	{
		var allClips = new List<TimelineClip>();
		var videoClips = new List<TimelineClip>();
		var audioClips = new List<TimelineClip>();
		var adjustmentClips = new List<TimelineClip>();
		var motionClips = new List<MotionClipData>();
		var trackStates = new List<TrackExportState>();

		vm.InvalidateTrackCaches();
		var expandedTracks = vm.GetExpandedTracks();
		foreach (var expandedTrack in expandedTracks)
		{
			TimelineLayer layer = expandedTrack.Track;
			bool muted = expandedTrack.IsMuted;
			if (!expandedTrack.IsNested)
			{
				trackStates.Add(new TrackExportState
				{
					TrackId = layer.Id,
					TrackIndex = layer.TrackIndex,
					IsMuted = muted,
					IsSolo = layer.IsSolo,
					IsLocked = layer.IsLocked,
				});
			}
			if (muted) continue;
			foreach (var clip in expandedTrack.Clips)
			{
				// Clips touching the range only at an edge are excluded, the same as in BuildJobs.
				if (clip.EndTime <= start || clip.StartTime >= end) continue;
				allClips.Add(clip);
				if (clip.IsVisibleVisual) videoClips.Add(clip);
				if (clip.HasAudioPresence) audioClips.Add(clip);
				if (clip.IsAdjustmentClip && !clip.IsVideoMuted)
				{
					adjustmentClips.Add(clip);
					if (clip.HasEffects)
						foreach (var effect in clip.Effects.Where(e => e.IsEnabled && e.IsMotionEffect))
							motionClips.Add(new MotionClipData
							{
								SourceMotionTrackIndex = layer.TrackIndex,
								StartTime = clip.StartTime,
								Duration = clip.Duration,
								EffectName = effect.Name ?? string.Empty,
								ZoomIntensity = effect.GetParamValue(Constants.EFFECT_PARAM_ZOOM, 30.0),
								CenterX = effect.GetParamValue(Constants.EFFECT_PARAM_CENTER_X, 0.0),
								CenterY = effect.GetParamValue(Constants.EFFECT_PARAM_CENTER_Y, 0.0),
								EffectiveArea = effect.GetParamValue(Constants.EFFECT_PARAM_EFFECTIVE_AREA, 100.0),
								Curve = WelvoVan.ViewModels.MainViewModel.GetEasingCurveName(effect),
								Effect = effect.Clone(),
							});
				}
			}
		}
		return (allClips, videoClips, audioClips, adjustmentClips, motionClips, trackStates);
	}
}
