/*
 * Checks that the keyframe expressions the editor builds for export give the same values over
 * time, once ffmpeg runs them, as the editor's own curves and samplers. Every test makes keyframe
 * tracks by reflection through FilterGraphExportTests.New. The first three tests get an expression
 * from BuildKeyframeExpression or EffectAnimationCompiler.CompileRaw and pass it to Evaluate,
 * which yields one value per 0.05 s frame over 2 s. Those values are compared, within 1 unit,
 * against closed-form easings, EasingEquations or the track's own Sample. The last test checks
 * instead that keys added out of order end up in time order while another listener watches the
 * collection.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace WelvoVan.Tests.Export;

// The export's keyframe expressions, built by the editor's own build and evaluated by ffmpeg (geq,
// one frame every 0.05 s), against the curves the preview samples.
public class KeyframeExpressionTests
{
    /// <summary>
    /// Reuses the assembly FilterGraphExportTests loaded, so the types looked up here and the
    /// objects New makes share one load context.
    /// </summary>
    private static readonly Assembly Editor = FilterGraphExportTests.Editor;

    /// <summary>
    /// Returns the expression's value at each frame index i, for t = i/20 s from 0 to 1.95 s. That
    /// is 40 values, each a whole number held within -100..155 by the 8-bit grey it passes through.
    /// </summary>
    private static double[] Evaluate(string expr)
    {
        string script = Path.GetTempFileName();
        // The lookarounds turn only a lone t into geq's time variable T, leaving names such as
        // sqrt alone. Commas are escaped for the filter script, and the last Replace undoes the
        // doubling of a comma that was already escaped. The offset of 100 lets values down to -100
        // survive the clip to 0..255.
        File.WriteAllText(script, $"format=gray,geq=lum=clip(100+{Regex.Replace(expr, @"(?<![A-Za-z_])t(?![A-Za-z_(])", "T").Replace(",", "\\,").Replace("\\\\,", "\\,")}\\,0\\,255)");
        // A 2x2 black source at 20 fps for 2 s gives 40 frames of 4 grey bytes each, written raw
        // to standard output.
        byte[] frames = FilterGraphExportTests.Run($"-f lavfi -i color=black:s=2x2:r=20:d=2 -filter_script:v {script} -f rawvideo -pix_fmt gray -");
        File.Delete(script);
        // Keeps the first pixel of each frame; for example, a byte of 170 at index 80 is frame 20
        // with the value 70.
        return frames.Where((_, i) => i % 4 == 0).Select(b => b - 100.0).ToArray();
    }

    [Fact]
    public void MenuEasingsAndEffectKeys_ReachTheExportAsThePreviewSamplesThem()
    {
        // The keyframe menu's "Ease In" and "Ease In-Out" on a shift from 0 to 100, keyed at 0.2
        // and 1.2 s of a clip at 0.3 s, run the native preview's curves (TimelineSegment).
        var build = Editor.GetType("WelvoVan.Services.RenderPipeline.RenderPipelineOrchestrator", true)!.GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .First(m => m.Name == "BuildKeyframeExpression" && m.GetParameters()[0].ParameterType.Name == "MotionKeyframeTrack");
        // With the keys at 0.5 and 1.5 s of the export, t = 1.0 is progress 0.5. Ease In, a sine
        // ease, gives 100·sin(π/4) ≈ 70.7 there, and Ease In-Out gives 50.
        foreach (var (easing, expected) in new[] { ("Ease In", 100 * Math.Sin(Math.PI / 4)), ("Ease In-Out", 50.0) })
        {
            var track = FilterGraphExportTests.New("Models.MotionKeyframeTrack");
            var add = track.GetType().GetMethods().First(m => m.Name == "AddOrUpdate" && m.GetParameters().Length == 6);
            add.Invoke(track, [0.2, 0.0, 0.0, 1.0, 0.0, easing]);
            add.Invoke(track, [1.2, 100.0, 0.0, 1.0, 0.0, easing]);
            Func<object, double> x = k => (double)k.GetType().GetProperty("PositionX")!.GetValue(k)!;
            double[] v = Evaluate((string)build.Invoke(null, [track, x, 0.3, 0.0])!);
            Assert.Equal(expected, v[20], 1.0); // t 1.0: halfway
            // At t = 0.75, progress is 0.25: Ease In gives 100·sin(π/8) ≈ 38.3, and the cubic
            // first half of Ease In-Out gives 4·0.25³·100 = 6.25.
            Assert.Equal(easing == "Ease In" ? 100 * Math.Sin(Math.PI / 8) : 4 * 100 * Math.Pow(0.25, 3), v[15], 1.0); // t 0.75: a quarter in
        }

        // An effect's keys 0, 50, 100 at 0.2, 0.7 and 1.2 s hold before and after, and ease
        // between, as Sample does.
        var keys = FilterGraphExportTests.New("Models.EffectKeyframeTrack");
        var effect = FilterGraphExportTests.New("Models.ClipEffect", ("KeyframeTrack", keys));
        foreach (var (time, value) in new[] { (0.2, 0.0), (0.7, 50.0), (1.2, 100.0) })
            keys.GetType().GetMethod("AddOrUpdate")!.Invoke(keys, [time, new Dictionary<string, double> { ["Amount"] = value }, null, "Smooth"]);
        double[] fx = Evaluate((string)Editor.GetType("WelvoVan.Services.RenderPipeline.EffectAnimationCompiler", true)!.GetMethod("CompileRaw")!.Invoke(null, [effect, "Amount", 0.0, "t"])!);
        // Every third frame from 0 to 1.95 s is checked against Sample at the same time. The
        // effect has no clip offset, so frame i is t = i/20.
        for (int i = 0; i < 40; i += 3)
            Assert.Equal((double)keys.GetType().GetMethod("Sample")!.Invoke(keys, [i / 20.0, "Amount", 0.0])!, fx[i], 1.0);
    }

    [Fact]
    public void CubicKey_ReachesTheExportAsTheEditorsCubicEase()
    {
        // A "Cubic" shift from 0 to 100 keyed at 0.2 and 1.2 s of a clip at 0.3 s runs
        // EasingEquations' cubic ease, 1-(1-p)^3.
        var build = Editor.GetType("WelvoVan.Services.RenderPipeline.RenderPipelineOrchestrator", true)!.GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .First(m => m.Name == "BuildKeyframeExpression" && m.GetParameters()[0].ParameterType.Name == "MotionKeyframeTrack");
        var track = FilterGraphExportTests.New("Models.MotionKeyframeTrack");
        var add = track.GetType().GetMethods().First(m => m.Name == "AddOrUpdate" && m.GetParameters().Length == 6);
        add.Invoke(track, [0.2, 0.0, 0.0, 1.0, 0.0, "Cubic"]);
        add.Invoke(track, [1.2, 100.0, 0.0, 1.0, 0.0, "Cubic"]);
        Func<object, double> x = k => (double)k.GetType().GetProperty("PositionX")!.GetValue(k)!;
        double[] v = Evaluate((string)build.Invoke(null, [track, x, 0.3, 0.0])!);
        var cubic = Editor.GetType("WelvoVan.Services.EasingEquations", true)!.GetMethod("EaseCubicOut")!;
        // Keys at 0.5 and 1.5 s of the export span one second, so progress is t - 0.5. Frames 15,
        // 20 and 25 are progress 0.25, 0.5 and 0.75; for example, 100·(1 - 0.75³) ≈ 57.8 at
        // progress 0.25.
        foreach (int i in new[] { 15, 20, 25 })
            Assert.Equal(100 * (double)cubic.Invoke(null, [i / 20.0 - 0.5])!, v[i], 1.0);
    }

    [Fact]
    public void TwoKeysAtOneTimeBeforeMoreKeys_KeepTheLaterSegmentsAsSampleDoes()
    {
        // Keys 0, 50 and 100 at 0.52, 0.52 and 1.52 s (a jump, as a loaded project can hold) run
        // from 50 to 100 after the jump in the export of motion, camera and effect tracks alike.
        var builds = Editor.GetType("WelvoVan.Services.RenderPipeline.RenderPipelineOrchestrator", true)!.GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Where(m => m.Name == "BuildKeyframeExpression").ToDictionary(m => m.GetParameters()[0].ParameterType.Name);
        foreach (var (name, value) in new[] { ("Motion", "PositionX"), ("Camera", "PosX"), ("Effect", "Amount") })
        {
            var track = FilterGraphExportTests.New($"Models.{name}KeyframeTrack");
            var add = track.GetType().GetMethods().Where(m => m.Name == "AddOrUpdate").MinBy(m => m.GetParameters().Length)!;
            var keys = ((System.Collections.IList)track.GetType().GetProperty("Keyframes")!.GetValue(track)!).Cast<object>();
            // The shortest AddOrUpdate overload is filled by position. The time goes first, then
            // the key's value as a double or an Amount dictionary, then Smooth for a parameter
            // named easing, and each remaining parameter takes its default or 0.0.
            foreach (var (time, v) in new[] { (0.52, 0.0), (0.8, 50.0), (1.52, 100.0) })
                add.Invoke(track, add.GetParameters().Select((p, i) => i == 0 ? time : i == 1 && p.ParameterType == typeof(double) ? v
                    : p.ParameterType.Name.Contains("Dictionary") && i == 1 ? new Dictionary<string, double> { ["Amount"] = v }
                    : p.Name == "easing" ? "Smooth" : p.HasDefaultValue ? p.DefaultValue : 0.0).ToArray());
            // Setting the middle key's time after it is added makes two keys at 0.52 s. The
            // checked samples fall at 0.45 and 0.6 s, either side of it, so none lands on the jump
            // itself.
            keys.ElementAt(1).GetType().GetProperty("Time")!.SetValue(keys.ElementAt(1), 0.52);
            Func<object, double> score = k => (double)k.GetType().GetProperty(value)!.GetValue(k)!;
            string expr = name == "Effect"
                ? (string)Editor.GetType("WelvoVan.Services.RenderPipeline.EffectAnimationCompiler", true)!.GetMethod("CompileRaw")!.Invoke(null, [FilterGraphExportTests.New("Models.ClipEffect", ("KeyframeTrack", track)), "Amount", 0.0, "t"])!
                : (string)builds[name + "KeyframeTrack"].Invoke(null, [track, score, 0.0, 0.0])!;
            // Effect tracks sample one named value; the other tracks' Sample returns a key whose
            // property score reads.
            Func<double, double> sample = name == "Effect" ? t => (double)track.GetType().GetMethod("Sample")!.Invoke(track, [t, "Amount", 0.0])!
                : t => score(track.GetType().GetMethod("Sample")!.Invoke(track, [t])!);
            double[] fx = Evaluate(expr);
            for (int i = 0; i < 40; i += 3)
                Assert.True(Math.Abs(sample(i / 20.0) - fx[i]) <= 1.0, $"{name} at {i / 20.0} s: {fx[i]}, not {sample(i / 20.0)}");
        }
    }

    [Fact]
    public void KeysAddedOutOfOrder_WhileAListWatchesTheTrack_LandInTimeOrder()
    {
        // A list bound to Keyframes is a second CollectionChanged listener, so a track that
        // re-sorts inside that event throws instead of adding the key.
        foreach (string name in new[] { "Motion", "Camera", "Crop", "Deform", "Effect", "Space3D" })
        {
            var track = FilterGraphExportTests.New($"Models.{name}KeyframeTrack");
            var keys = (System.Collections.IList)track.GetType().GetProperty("Keyframes")!.GetValue(track)!;
            ((System.Collections.Specialized.INotifyCollectionChanged)keys).CollectionChanged += (_, _) => { };
            var add = track.GetType().GetMethods().Where(m => m.Name == "AddOrUpdate").MinBy(m => m.GetParameters().Length)!;
            // Adding 2.0 before 1.0 means the second key must go in front of the first. The
            // parameters after the time take their defaults, 0.0 or an empty dictionary.
            foreach (double time in new[] { 2.0, 1.0 })
                add.Invoke(track, add.GetParameters().Select((p, i) => i == 0 ? (object?)time
                    : p.HasDefaultValue ? p.DefaultValue : p.ParameterType == typeof(double) ? 0.0 : (object)new Dictionary<string, double>()).ToArray());
            Assert.Equal([1.0, 2.0], keys.Cast<object>().Select(k => (double)k.GetType().GetProperty("Time")!.GetValue(k)!));
        }
    }
}
