/*
 * Tests of the editor's TransformationEditorViewModel and a graphic clip's change notifications,
 * all run through dynamic and reflection on the editor's build. EditorOn builds the editor from
 * delegates that return no timeline and the given clip, with a 1920 by 1080 frame size, a no-op
 * callback and three null arguments. ResetKey must set the rotation and depth of a keyframe back
 * to zero, and ResetAll must clear the clip's own depth. Changing a graphic's text alignment must
 * raise both edge flags on the clip that holds the graphic.
 */
using System.Linq.Expressions;
using System.Reflection;
using Xunit;
using WelvoVan.Tests.Export;
using static WelvoVan.Tests.Export.FilterGraphExportTests;

namespace WelvoVan.Tests.Editor;

// The Transformation editor's key and clip resets (TransformationEditorViewModel) on the editor's build,
// and a graphic clip's alignment flags, which an inspector edit of its text alignment refreshes.
public class TransformationEditorTests
{
    private static readonly Assembly Editor = FilterGraphExportTests.Editor;

    /// <summary>The editor working on one clip, with no timeline, as the inspector builds it.</summary>
    private static dynamic EditorOn(object clip)
    {
        // The constructor takes Func delegates over editor types that cannot be named at compile
        // time, so an expression tree builds a Func<T> of the runtime type that returns a
        // constant.
        Delegate Returning(Type type, object? value) =>
            Expression.Lambda(typeof(Func<>).MakeGenericType(type), Expression.Constant(value, type)).Compile();
        return Activator.CreateInstance(Editor.GetType("WelvoVan.ViewModels.TransformationEditorViewModel", true)!,
            [Returning(Editor.GetType("WelvoVan.ViewModels.TimelineViewModel", true)!, null), Returning(clip.GetType(), clip),
             (Func<(double, double)>)(() => (1920, 1080)), (Action)(() => { }), null, null, null])!;
    }

    [Fact]
    public void ResetKey_ReturnsAKeyTurnedOnlyIn3DToNeutral()
    {
        dynamic clip = New("Models.TimelineClip", ("Duration", TimeSpan.FromSeconds(4)), ("MotionTrack", New("Models.MotionKeyframeTrack")));
        // Both the key and ResetKey use time 1.0, so the reset finds this key.
        dynamic key = clip.MotionTrack.AddOrUpdate(1.0, 0.0, 0.0, 1.0, 0.0);
        key.RotationX = 30.0;
        key.PositionZ = 40.0;

        EditorOn(clip).ResetKey(1.0);

        Assert.Equal(0.0, (double)key.RotationX);
        Assert.Equal(0.0, (double)key.PositionZ);
    }

    [Fact]
    public void ResetAll_ClearsTheClipsDepth()
    {
        dynamic clip = New("Models.TimelineClip", ("Duration", TimeSpan.FromSeconds(4)), ("PositionZ", 40.0));

        EditorOn(clip).ResetAll();

        Assert.Equal(0.0, (double)clip.PositionZ);
    }

    [Fact]
    public void GraphicAlignmentChange_RaisesTheLeftAndRightFlags()
    {
        dynamic data = New("Models.GraphicClipData");
        // The cast to INotifyPropertyChanged lets the test subscribe with a normal lambda, which a
        // dynamic receiver does not allow.
        var clip = (System.ComponentModel.INotifyPropertyChanged)New("Models.TimelineClip", ("GraphicData", (object)data));
        var raised = new List<string?>();
        clip.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // The alignment is set on the graphic data, not on the clip, so the clip must pass the
        // change on as its own notifications.
        data.TextAlignment = "Left";

        Assert.Contains("IsGraphicContentLeft", raised);
        Assert.Contains("IsGraphicContentRight", raised);
    }
}
