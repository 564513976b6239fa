/*
 * Plain data classes hold a parsed editing timeline: a sequence owns video tracks, audio tracks
 * and markers; each track holds clip and transition items; and each clip keeps source points,
 * timeline points and resolved media details. Timeline positions use -1 to mean unset, and the
 * Has... properties test for that value. Media kind and transition alignment come from
 * case-insensitive string comparisons against texts returned by Localization.S, so they follow
 * whatever those keys yield.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using WelvoVan.Services;

namespace WelvoVan.Models;

/// <summary>A single media clip on a track.</summary>
public sealed class XmemlClipItem : XmemlTrackItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string MasterClipId { get; set; } = string.Empty;
    /// <summary>Source media in-point.</summary>
    public double In { get; set; }
    /// <summary>Source media out-point.</summary>
    public double Out { get; set; }
    /// <summary>Timeline in-point inside the containing sequence.</summary>
    public double Start { get; set; } = -1;
    /// <summary>Timeline out-point inside the containing sequence.</summary>
    public double End { get; set; } = -1;
    public double Duration { get; set; }
    public XmemlRate? Rate { get; set; }
    /// <summary>"video" or "audio".</summary>
    public string SourceTrackType { get; set; } = string.Empty;
    public string FileId { get; set; } = string.Empty;
    public string ResolvedPath { get; set; } = string.Empty;
    public List<string> LinkRefs { get; } = new();
    public List<XmemlEffect> Effects { get; } = new();
    public XElement? WelvoVanNode { get; set; }
    /// <summary>
    /// Defaults to -1, the same unset value used by Start and End.
    /// </summary>
    public double ResolvedStart { get; set; } = -1;
    public double ResolvedEnd { get; set; } = -1;

    /// <summary>
    /// Audio is tested before video, and any other text, including empty, gives Unknown.
    /// </summary>
    public XmemlMediaKind MediaKind => string.Equals(
        SourceTrackType, Localization.S("common.audio"), System.StringComparison.OrdinalIgnoreCase)
        ? XmemlMediaKind.Audio
        : string.Equals(SourceTrackType, Localization.S("common.video"), System.StringComparison.OrdinalIgnoreCase)
            ? XmemlMediaKind.Video
            : XmemlMediaKind.Unknown;

    /// <summary>Source-frame length: out minus in, else the duration, else -1.</summary>
    public double SourceFrames
    {
        get
        {
            // For example, In 10 and Out 40 give 30; In 40 and Out 40 give a span of 0, so a
            // positive Duration is returned instead, and -1 when Duration is not positive either.
            double span = Out - In;
            if (span > 0)
                return span;
            return Duration > 0 ? Duration : -1;
        }
    }

    public bool HasExplicitStart => Start >= 0;
    public bool HasExplicitEnd => End >= 0;
    /// <summary>
    /// Both points must be set and End must be strictly after Start, so Start 10 with End 10 is not
    /// a range.
    /// </summary>
    public bool HasExplicitRange => HasExplicitStart && HasExplicitEnd && End > Start;
}

/// <summary>A transition spanning the boundary between two clips on the same track.</summary>
public sealed class XmemlTransitionItem : XmemlTrackItem
{
    /// <summary>"center", "end-black" or "start-black".</summary>
    public string Alignment { get; set; } = Localization.S("common.center");
    public double Start { get; set; } = -1;
    public double End { get; set; } = -1;
    public XmemlRate? Rate { get; set; }
    public XmemlEffect? Effect { get; set; }

    /// <summary>
    /// Start 100 and End 112 give 12; a zero or negative span, including both points left at -1,
    /// gives -1.
    /// </summary>
    public double DurationFrames => End - Start > 0 ? End - Start : -1;
    public XmemlMediaKind MediaKind
    {
        get
        {
            // A missing effect or a null media type becomes empty text and ends as Unknown.
            string type = Effect?.MediaType ?? string.Empty;
            if (string.Equals(type, Localization.S("common.audio"), System.StringComparison.OrdinalIgnoreCase))
                return XmemlMediaKind.Audio;
            if (string.Equals(type, Localization.S("common.video"), System.StringComparison.OrdinalIgnoreCase))
                return XmemlMediaKind.Video;
            return XmemlMediaKind.Unknown;
        }
    }

    /// <summary>
    /// These are prefix tests against the looked-up texts, and the three flags are checked
    /// independently, so none or several of them may be true.
    /// </summary>
    public bool IsCenter => Alignment.StartsWith(Localization.S("common.center"), System.StringComparison.OrdinalIgnoreCase);
    public bool IsStartBlack => Alignment.StartsWith(Localization.S("common.start"), System.StringComparison.OrdinalIgnoreCase);
    public bool IsEndBlack => Alignment.StartsWith(Localization.S("common.end"), System.StringComparison.OrdinalIgnoreCase);
}

/// <summary>One video or audio track of a sequence.</summary>
public sealed class XmemlTrack
{
    public int DocumentOrder { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public bool IsLocked { get; set; }
    public XmemlMediaKind Kind { get; set; } = XmemlMediaKind.Video;

    public List<XmemlClipItem> ClipItems { get; } = new();
    public List<XmemlTransitionItem> Transitions { get; } = new();
    /// <summary>Clips and transitions together, in document order.</summary>
    public List<XmemlTrackItem> Items { get; } = new();

    /// <summary>
    /// Walks Items rather than ClipItems, so only clips that were also added to Items appear, in
    /// Items' order.
    /// </summary>
    public IEnumerable<XmemlClipItem> OrderedClips()
    {
        foreach (var item in Items)
            if (item is XmemlClipItem clip)
                yield return clip;
    }

    /// <summary>
    /// Like OrderedClips, this reads only Items, so transitions kept only in Transitions are
    /// skipped.
    /// </summary>
    public IEnumerable<XmemlTransitionItem> OrderedTransitions()
    {
        foreach (var item in Items)
            if (item is XmemlTransitionItem transition)
                yield return transition;
    }
}

/// <summary>A sequence: its tracks and any sequence markers.</summary>
public sealed class XmemlSequence
{
    public string Name { get; set; } = Localization.S("common.sequence");
    public double DurationFrames { get; set; }
    public XmemlRate? Rate { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double TimecodeFrame { get; set; }
    public List<XmemlTrack> VideoTracks { get; } = new();
    public List<XmemlTrack> AudioTracks { get; } = new();
    public List<XmemlMarker> Markers { get; } = new();

    /// <summary>
    /// Falls back to 25 when Rate is null or its Fps is zero or negative.
    /// </summary>
    public double FrameRate => Rate is { Fps: > 0 } r ? r.Fps : 25.0;

    /// <summary>
    /// Yields every video track first, then every audio track, each group in list order.
    /// </summary>
    public IEnumerable<XmemlTrack> AllTracks()
    {
        foreach (var track in VideoTracks)
            yield return track;
        foreach (var track in AudioTracks)
            yield return track;
    }
}

/// <summary>A sequence marker.</summary>
public sealed class XmemlMarker
{
    public double When { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string Type { get; set; } = Localization.S("common.standard");

    /// <summary>
    /// Comment takes precedence over Name, text that is only whitespace counts as missing, and the
    /// localized default is used when both are blank.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Comment)
        ? Comment
        : !string.IsNullOrWhiteSpace(Name) ? Name : Localization.S("editor.xmeml_marker");
}
