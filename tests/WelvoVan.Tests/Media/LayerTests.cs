/*
 * Exercises the timeline layer model: occlusion classes of a segment on a 1920x1080 canvas, fade
 * and transition opacity, the scheduler's input checks, and the compositor's lane grouping and
 * rebuild rule. Segment builds a clip on a given track whose source span equals its timeline span.
 * Each test starts from that clip and then sets the property under test.
 */
using WelvoVan.Media;
using Xunit;

namespace WelvoVan.Tests.Media;

public class LayerTests
{
    internal static TimelineSegment Segment(double inSec, double outSec, int track = 0) => new()
    {
        Id = 1, FilePath = "clip.mp4", SourceInSeconds = 0, SourceOutSeconds = outSec - inSec,
        TimelineInSeconds = inSec, TimelineOutSeconds = outSec, TrackIndex = track,
    };

    [Fact]
    public void Classify_FindsOccludersTransparentAndHiddenLayers()
    {
        var full = Segment(0, 5);
        // An untouched full-frame clip covers the canvas and occludes what lies below; its
        // rectangle is given in canvas fractions from 0 to 1.
        Assert.Equal(LayerOcclusion.Kind.Occluder, LayerOcclusion.Classify(full, 1920, 1080, out var dest));
        Assert.Equal(0f, dest.X0);
        Assert.Equal(1f, dest.X1);

        var moved = Segment(0, 5);
        // 192 px is a tenth of 1920, so the centre moves from 0.5 to 0.6 and part of the canvas is
        // left uncovered.
        moved.PositionX = 192;
        Assert.Equal(LayerOcclusion.Kind.Transparent, LayerOcclusion.Classify(moved, 1920, 1080, out dest));
        Assert.Equal(0.6f, (dest.X0 + dest.X1) / 2, 4);

        var blended = Segment(0, 5);
        // A blend other than normal makes even a canvas-filling layer transparent, and "Normal"
        // with a capital still counts as normal.
        blended.BlendMode = "multiply";
        Assert.Equal(LayerOcclusion.Kind.Transparent, LayerOcclusion.Classify(blended, 1920, 1080, out _));
        blended.BlendMode = "Normal";
        Assert.Equal(LayerOcclusion.Kind.Occluder, LayerOcclusion.Classify(blended, 1920, 1080, out _));

        var offCanvas = Segment(0, 5);
        // Shifted by a full canvas width, the clip lies wholly off screen; zero opacity below
        // hides a clip too.
        offCanvas.PositionX = 1920;
        Assert.Equal(LayerOcclusion.Kind.Hidden, LayerOcclusion.Classify(offCanvas, 1920, 1080, out _));
        var clear = Segment(0, 5);
        clear.Opacity = 0;
        Assert.Equal(LayerOcclusion.Kind.Hidden, LayerOcclusion.Classify(clear, 1920, 1080, out _));
    }

    [Fact]
    public void ComputeOpacity_RampsFadesAndCrossfades()
    {
        var fade = Segment(10, 20);
        fade.FadeInDuration = 2;
        fade.FadeInEasing = "linear";
        fade.FadeOutDuration = 4;
        fade.FadeOutEasing = "linear";
        // A linear 2 s fade in gives 0.5 one second in. The 4 s fade out runs from 16 to 20, so at
        // 19 a quarter of it remains: 0.25.
        Assert.Equal(0.5f, fade.ComputeOpacity(11), 4);
        Assert.Equal(1f, fade.ComputeOpacity(15), 4);
        Assert.Equal(0.25f, fade.ComputeOpacity(19), 4);
        Assert.True(fade.HasFadeOrTransition);

        var crossfade = Segment(10, 20);
        crossfade.HeadOverlapDuration = 1;
        crossfade.HeadTransitionKind = "crossfade";
        // The incoming clip is still at 0 a quarter into its 1 s head overlap, reaches 0.5 at
        // three quarters, and is full by 12 s.
        Assert.Equal(0f, crossfade.ComputeOpacity(10.25), 4);
        Assert.Equal(0.5f, crossfade.ComputeOpacity(10.75), 4);
        Assert.Equal(1f, crossfade.ComputeOpacity(12), 4);

        var wipe = Segment(10, 20);
        wipe.FadeInDuration = 2;
        wipe.HeadTransitionKind = "wipeleft";
        // With a wipe as the head transition, the 2 s fade in is not applied, so half a second in
        // the opacity is already full.
        Assert.Equal(1f, wipe.ComputeOpacity(10.5), 4);
    }

    [Fact]
    public void ComputeOpacity_ReadsTheTimelinesEasingAndDipNames()
    {
        // The timeline's easing menu stores "Ease In-Out" and "Ease In"; its dip menu "Fade to Black".
        var fade = Segment(10, 20);
        fade.FadeInDuration = 2;
        fade.FadeInEasing = "Ease In-Out";
        fade.FadeOutDuration = 2;
        fade.FadeOutEasing = "Ease In";
        // Ease In-Out a quarter into the fade gives 4 * 0.25^3 = 0.0625. Ease In on the fade out
        // at 18.5 s, a quarter of the way through, gives 1 - sin(0.25 * pi / 2), about 0.62.
        Assert.Equal(4 * 0.25 * 0.25 * 0.25, fade.ComputeOpacity(10.5), 4);
        Assert.Equal(1 - Math.Sin(0.25 * Math.PI * 0.5), fade.ComputeOpacity(18.5), 4);

        var dip = Segment(10, 20);
        dip.FadeInDuration = 2;
        dip.FadeInEasing = "Linear";
        // A dip such as "Fade to Black" keeps the ordinary fade, unlike the wipe: 1 s into a 2 s
        // linear fade gives 0.5.
        dip.HeadTransitionKind = "Fade to Black";
        Assert.Equal(0.5f, dip.ComputeOpacity(11), 4);
    }

    [Fact]
    public void Scheduler_RejectsEmptyAndInvalidSegments()
    {
        // An empty list is rejected, and so is a segment whose in and out points are both 5 s.
        Assert.Throws<ArgumentException>(() => new TimelineClipScheduler(Array.Empty<TimelineSegment>()));
        Assert.Throws<ArgumentException>(() => new TimelineClipScheduler(new[] { Segment(5, 5) }));
    }

    [Fact]
    public void Compositor_GroupsLanesAndFindsBoundaries()
    {
        // Two clips back to back on track 0 and one on track 1 overlapping both; the latest out
        // point is 9 s.
        using var compositor = new LayerVideoCompositor(new[] { Segment(0, 4, track: 0), Segment(4, 9, track: 0), Segment(2, 6, track: 1) });
        Assert.Equal(9, compositor.MaxSegmentEnd);
        // 6.01 is 0.01 from the track 1 clip's end at 6, inside the 0.02 tolerance; 5 is at least
        // 1 s from every in and out point (0, 2, 4, 6, 9).
        Assert.True(compositor.IsNearSegmentBoundary(6.01, 0.02));
        Assert.False(compositor.IsNearSegmentBoundary(5, 0.02));
    }

    [Fact]
    public void Compositor_RebuildsWhenAClipMovesToAnotherTrack()
    {
        TimelineSegment Clip(long id, int track) => new()
        {
            Id = id, FilePath = "clip.mp4", SourceInSeconds = 0, SourceOutSeconds = 4,
            TimelineInSeconds = 0, TimelineOutSeconds = 4, TrackIndex = track,
        };
        using var compositor = new LayerVideoCompositor(new[] { Clip(1, 0), Clip(2, 1) });
        // The same ids on the same tracks can be updated in place. Moving clip 1 to track 1
        // returns false, which leaves the caller to rebuild the compositor.
        Assert.True(compositor.TryUpdateVisualProperties(new[] { Clip(1, 0), Clip(2, 1) }));
        Assert.False(compositor.TryUpdateVisualProperties(new[] { Clip(1, 1), Clip(2, 1) }));
    }
}
