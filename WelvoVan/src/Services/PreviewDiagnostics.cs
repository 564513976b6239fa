/*
 * Builds one-line text summaries of preview and timeline state for diagnostic logs.
 * DescribePlayhead walks up to ten tracks and calls DescribeClip for the visible clip under the
 * position. DescribeComposition summarizes the preview view model and appends DescribeLayer for
 * each layer that is active or holds a current or next source. CompositionSignature produces a
 * terse string over the same preview state, so two calls can be compared to notice a change.
 * ShortName cuts media paths down to file names in the descriptions, and the methods only read the
 * objects they are given.
 */
using System;
using System.IO;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

/// <summary>Pulizzia corta de trajectes (només nom del fitxer) per als diagnòstics de previsualització.</summary>
public static class PreviewDiagnostics
{
    /// <summary>
    /// Returns a dash for null or empty input; if the path cannot be parsed, the raw string is
    /// returned unchanged, so callers always get printable text.
    /// </summary>
    /// <summary>A timeline position as the diagnostics print it: seconds with three decimals.</summary>
    public static string FormatTime(TimeSpan position) => position.TotalSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + "s";

    public static string ShortName(string? path)
    {
        // Example: a path ending in \media\clip01.mp4 yields 'clip01.mp4', while null and an empty
        // string both yield the dash.
        if (string.IsNullOrEmpty(path)) return "—";
        try { return Path.GetFileName(path); } catch { return path; }
    }

    /// <summary>Descripció d'un clip a la posició donada (pista, nom, fonts, fil, fusions).</summary>
    public static string DescribeClip(TimelineClip? clip, TimeSpan position)
    {
        if (clip is null) return "(res)";
        // Graphic clips are tagged 'graph', other visible visuals 'vid' and the rest 'audio'.
        // Non-graphic clips then get '/peu' or '/sí' for muted or live video, and any clip gets
        // '/mut' for muted audio. A visible clip with both muted reads 'vid/peu/mut'.
        string kind = clip.IsGraphic ? "graph" : clip.IsVisibleVisual ? "vid" : "audio";
        if (!clip.IsGraphic) kind += clip.IsVideoMuted ? "/peu" : "/sí";
        if (clip.IsAudioMuted) kind += "/mut";
        TimeSpan src;
        // A failing source-offset lookup is printed as 0 ms instead of aborting the whole
        // description.
        try { src = clip.GetSourceOffset(position); } catch { src = TimeSpan.Zero; }

        var sb = new System.Text.StringBuilder();
        sb.Append('\'').Append(clip.Name).Append("' [pista ").Append(clip.TrackIndex).Append(' ').Append(kind).Append(']');
        // Timeline start and end are formatted with the current culture's decimal separator,
        // unlike FormatTime, which is fixed to the invariant culture.
        sb.Append(" tl=").Append(clip.StartTime.TotalSeconds.ToString("0.000")).Append('-').Append(clip.EndTime.TotalSeconds.ToString("0.000")).Append('s');
        sb.Append(" font=").Append(src.TotalMilliseconds.ToString("F0")).Append("ms");
        sb.Append(" media=").Append(ShortName(clip.MediaItem?.FilePath));
        if (clip.FadeInDuration > TimeSpan.Zero)
            sb.Append(" fadeIn=").Append(clip.FadeInDuration.TotalSeconds.ToString("0.000")).Append("s(").Append(clip.FadeInTransition).Append(')');
        if (clip.FadeOutDuration > TimeSpan.Zero)
            sb.Append(" fadeOut=").Append(clip.FadeOutDuration.TotalSeconds.ToString("0.000")).Append("s(").Append(clip.FadeOutTransition).Append(')');
        if (clip.HeadOverlapSpan > TimeSpan.Zero)
            sb.Append(" xfade=").Append(clip.HeadOverlapSpan.TotalSeconds.ToString("0.000")).Append("s(").Append(clip.HeadCrossfadeTransition).Append(')');
        // Speeds within 0.001 of 1.0 count as normal and are omitted; a speed of 1.5 prints '
        // vel=1.50'.
        if (Math.Abs(clip.Speed - 1.0) > 0.001) sb.Append(" vel=").Append(clip.Speed.ToString("F2"));
        if (clip.IsReversed) sb.Append(" inv");
        if (clip.Effects.Count > 0) sb.Append(" efx=").Append(clip.Effects.Count);
        return sb.ToString();
    }

    /// <summary>Estat d'una capa de composició de vídeo de preview.</summary>
    public static string DescribeLayer(PreviewVisualLayer layer)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append('L').Append(layer.LayerIndex).Append('[');
        sb.Append(layer.IsActive ? "active" : "inactiu");
        if (layer.IsVideo) sb.Append(" vídeo");
        if (layer.IsImage) sb.Append(" imatge");
        if (layer.IsGraphic) sb.Append(" gràfic");
        sb.Append(" op=").Append(layer.Opacity.ToString("F2"));
        sb.Append(" z=").Append(layer.ZIndex);
        if (!string.IsNullOrEmpty(layer.VideoSourceUri))
        {
            sb.Append(" font=").Append(layer.VideoSeekOffset.TotalMilliseconds.ToString("F0")).Append("ms");
            sb.Append(" media=").Append(ShortName(layer.VideoSourceUri));
        }
        // A transition is listed only while it has a name and its progress is still under 0.999,
        // so one that has finished at 1.0 drops out of the line. '(out)' marks the outgoing layer.
        if (!string.IsNullOrEmpty(layer.ActiveTransitionKind) && layer.TransitionProgress < 0.999)
        {
            sb.Append(" xfade=").Append(layer.ActiveTransitionKind).Append('@').Append(layer.TransitionProgress.ToString("F2"));
            if (layer.IsTransitionOutgoing) sb.Append("(out)");
        }
        if (!string.IsNullOrEmpty(layer.NextVideoSourceUri))
        {
            sb.Append(" next=").Append(layer.NextVideoSeekOffset.TotalMilliseconds.ToString("F0")).Append("ms");
            sb.Append(" media=").Append(ShortName(layer.NextVideoSourceUri));
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>Composició de previsualització a una posició: capa visual activa, clips superiors, estat.</summary>
    public static string DescribePlayhead(MainViewModel vm, TimeSpan position)
    {
        var parts = new System.Text.StringBuilder();
        var timeline = vm.Timeline;
        var preview = vm.Preview;
        // A project without a positive frame rate is treated as 25 fps, so a position of 2.04 s
        // prints frame 51.
        double fps = vm.ProjectFps > 0 ? vm.ProjectFps : 25.0;

        parts.Append("@plVM=").Append(position.TotalSeconds.ToString("0.000")).Append("s(").Append(Math.Round(position.TotalSeconds * fps).ToString("F0")).Append(')');
        parts.Append(" play=").Append(preview.IsPlaying);
        parts.Append(" scrub=").Append(preview.IsUserScrubPending);
        parts.Append(" drag=").Append(timeline.IsClipDragInProgress);
        parts.Append(" visual=").Append(preview.HasActiveVisual).Append(" native=").Append(preview.NativeEngineEngaged).Append(" vis:");

        // Despite its name, first records whether any listed track had a visible clip under the
        // position. If none did, ' (cap)' is appended.
        bool first = false;
        // Only the first ten tracks are described, which keeps the line bounded on large
        // timelines.
        int trackLimit = Math.Min(10, timeline.Tracks.Count);
        for (int t = 0; t < trackLimit; t++)
        {
            var layer = timeline.Tracks[t];
            // Muted tracks are not searched. A clip must cover the position with a
            // start-inclusive, end-exclusive range, so a clip ending exactly at the position is
            // not chosen, and a clip starting there is.
            TimelineClip? c = layer.IsMuted ? null : layer.Clips.FirstOrDefault(k => k.IsVisibleVisual && k.StartTime <= position && position < k.EndTime);
            if (c is not null) first = true;
            parts.Append(" T").Append(t).Append('=');
            parts.Append(layer.IsMuted ? "—mut" : DescribeClip(c, position));
        }
        if (!first) parts.Append(" (cap)");
        return parts.ToString();
    }

    /// <summary>Estat de la preview actual (font efectiva al playhead).</summary>
    public static string DescribeComposition(PreviewViewModel preview)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(" activeVis=").Append(preview.HasActiveVisual)
          .Append(" vid=").Append(preview.HasActiveVideo)
          .Append(" aud=").Append(preview.HasActiveAudio)
          .Append(" media=").Append(preview.HasActiveMedia)
          .Append(" clip='").Append(preview.ActiveClipName).Append('\'');
        sb.Append(" play=").Append(preview.IsPlaying)
          .Append(" scrub=").Append(preview.IsUserScrubPending)
          .Append(" pos=").Append(preview.CurrentTime.TotalSeconds.ToString("0.000")).Append('s');
        sb.Append(" native=").Append(preview.UseNativeEngine)
          .Append(" avail=").Append(preview.NativeEngineAvailable)
          .Append(" enc=").Append(preview.NativeEngineEngaged)
          .Append(" segments=").Append(preview.NativeSegments?.Count ?? 0).Append(']');
        var layers = preview.VisualLayers;
        for (int i = 0; i < layers.Count; i++)
        {
            var l = layers[i];
            // Layers with nothing active, current or queued are skipped to keep the output short.
            if (l.IsActive || !string.IsNullOrEmpty(l.NextVideoSourceUri) || !string.IsNullOrEmpty(l.VideoSourceUri))
                sb.Append(" | ").Append(DescribeLayer(l));
        }
        return sb.ToString();
    }

    /// <summary>Firma compacta del que es mostrarà en aquest moment (per detectar canvis d'estat).</summary>
    public static string CompositionSignature(PreviewViewModel preview)
    {
        var sb = new System.Text.StringBuilder();
        // Four characters encode visual, native engine, playing and scrubbing as 1 or 0, followed
        // by the active clip name.
        sb.Append(preview.HasActiveVisual ? '1' : '0').Append(preview.NativeEngineEngaged ? '1' : '0')
          .Append(preview.IsPlaying ? '1' : '0').Append(preview.IsUserScrubPending ? '1' : '0')
          .Append('|').Append(preview.ActiveClipName);
        var layers = preview.VisualLayers;
        for (int i = 0; i < layers.Count; i++)
        {
            var l = layers[i];
            // Each layer adds its index, activity, video flag, opacity as a rounded percent (0.5
            // gives 50), seek offset in whole milliseconds and both source URIs. Null URIs are
            // written as empty so that strings from separate calls stay comparable.
            sb.Append('|').Append(i).Append(l.IsActive ? '1' : '0').Append(l.IsVideo ? 'v' : '-')
              .Append(Math.Round(l.Opacity * 100).ToString("F0")).Append('@').Append(Math.Round(l.VideoSeekOffset.TotalMilliseconds).ToString("F0")).Append(':')
              .Append(l.VideoSourceUri ?? string.Empty).Append('>').Append(l.NextVideoSourceUri ?? string.Empty);
        }
        return sb.ToString();
    }
}
