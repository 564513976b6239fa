/*
 * Builds the nested visual tree for each preview layer and works out how much of a graphic clip's
 * text shows at a given animation progress. CreateDynamicLayerSlot gets the layer model from
 * viewModel and binds every wrapper Grid, image and overlay rectangle to it through DataContext.
 * It adds the tree to DynamicLayerSlotsCanvas and records the slot's hosts by index.
 * OnGraphicClipDataPropertyChanged queues each changed GraphicClipData and refreshes the overlay
 * unless a drag or resize is in progress. GetAnimatedContent is static: from a progress value it
 * picks a revealed prefix by line, word or character and trims rich-text runs to the same length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WelvoVan.Controls;
using WelvoVan.Services;
using System.ComponentModel;
using System.Windows.Shapes;
using WelvoVan.Models;
using WelvoVan.ViewModels;


namespace WelvoVan.Views;

public partial class PreviewView : UserControl
{
    /// <summary>
    /// Builds one preview layer's visual tree bound to its PreviewVisualLayer. Slots are only
    /// appended: an index already below _dualBufferLayers.Count returns at once, so slots must be created in
    /// order for _dualBufferLayers to line up with indexes.
    /// </summary>
    private void CreateDynamicLayerSlot(int index)
    {
        if (index < _dualBufferLayers.Count) return;
        // Without viewModel no layer model exists to bind to, so no slot is made.
        if (viewModel == null) return;

        // The layer model is fetched, or created, before any visual exists, so every binding below
        // has a source to resolve against as soon as the tree is attached.
        PreviewVisualLayer visualLayer = viewModel.GetOrCreateLayer(index);

        // layer group
        var layerGroup = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        // Children inherit this DataContext, so every binding path below resolves against visualLayer.
        layerGroup.DataContext = visualLayer;
        // The same converter instance serves every Visibility binding in this slot: the layer
        // group, media image, ghost frame and copy rectangle.
        IValueConverter visibilityConverter = (IValueConverter)Resources[q.ahb.vbl()];
        layerGroup.SetBinding(UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(q.ahb.tik()) { Converter = visibilityConverter });
        // This z-index is set on a Grid whose parent, outerGroup, holds only this one child, so
        // the value that orders layers against each other is the copy bound on outerGroup.
        layerGroup.SetBinding(Panel.ZIndexProperty, new Binding(q.ahb.tze()));
        layerGroup.SetBinding(UIElement.OpacityProperty, new System.Windows.Data.Binding(q.ahb.tmm()));

        // MatrixTransform is not a FrameworkElement and has no SetBinding method of its own, so
        // BindingOperations attaches the binding. The path has no explicit source and resolves
        // through the DataContext reached from the element that uses the transform.
        var r = new System.Windows.Media.MatrixTransform();
        System.Windows.Data.BindingOperations.SetBinding(r,
            MatrixTransform.MatrixProperty, new System.Windows.Data.Binding(q.ahb.tzv()));
        layerGroup.RenderTransform = r;

        // content effect groups
        var bContent = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                  VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        // A UIElement holds only one Effect, so stacking several effects needs one wrapper Grid
        // per effect. bContent, cGroup, dGroup and eGroup nest outermost to innermost, and WPF
        // applies an outer wrapper's effect to the already-affected output of its inner wrappers.
        bContent.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.uag()));

        var cGroup = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        cGroup.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.udb()));
        var dGroup = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        dGroup.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.udc()));
        var eGroup = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        eGroup.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.udd()));

        // bitmap container
        var bitmapContainer = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                                    VerticalAlignment   = System.Windows.VerticalAlignment.Top };
        // bitmapContainer is aligned left and top with a bound Width and Height, so it fixes the
        // pixel box of everything nested inside it. Its clip and opacity mask cut that whole box.
        bitmapContainer.SetBinding(FrameworkElement.WidthProperty,  new Binding(q.ahb.txl()));
        bitmapContainer.SetBinding(FrameworkElement.HeightProperty, new Binding(q.ahb.txz()));
        bitmapContainer.SetBinding(UIElement.ClipProperty,          new Binding(q.ahb.uba()));
        bitmapContainer.SetBinding(UIElement.OpacityMaskProperty,   new Binding(q.ahb.uai()));

        // text animation wrapper
        var textAnimationWrapper = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                      VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        // This second bound matrix sits inside bitmapContainer, so whatever it moves is still
        // clipped and masked by the container's box.
        var h = new System.Windows.Media.MatrixTransform();
        System.Windows.Data.BindingOperations.SetBinding(h,
            MatrixTransform.MatrixProperty, new System.Windows.Data.Binding(q.ahb.tzu()));
        textAnimationWrapper.RenderTransform = h;

        // effect layers
        var lEffect = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                 VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        // lEffect through xEffect are eleven more single-effect wrappers, nested in the order they
        // are declared, with lEffect outermost. Only xEffect receives the media and overlay
        // rectangles directly.
        lEffect.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.uaq()));
        var mEffect = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                 VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        mEffect.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.ucv()));
        var nEffect = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                 VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        nEffect.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.ucw()));
        var oEffect = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                 VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        oEffect.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.ucx()));
        var pEffect = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                 VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        pEffect.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.ubp()));
        var rEffect = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                 VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        rEffect.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.ubn()));
        var sEffect = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                 VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        sEffect.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.uae()));
        var tEffect = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                 VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        tEffect.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.ubo()));
        var vEffect = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                 VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        vEffect.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.ucy()));
        var wEffect = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                 VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        wEffect.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.ucz()));
        var xEffect = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                 VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        xEffect.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.uda()));

        // media host
        var mediaHost = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                               VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };

        // media image
        var mediaImage = new Image { Stretch = System.Windows.Media.Stretch.Fill,
                                   HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                                   VerticalAlignment   = System.Windows.VerticalAlignment.Top };
        // The image is drawn with Stretch.Fill into a box whose size comes from bindings, so it is
        // often scaled. HighQuality scaling is chosen for that resampling.
        RenderOptions.SetBitmapScalingMode(mediaImage, BitmapScalingMode.HighQuality);
        mediaImage.SetBinding(Image.SourceProperty,                 new Binding(q.ahb.tzj()));
        mediaImage.SetBinding(UIElement.VisibilityProperty,         new Binding(q.ahb.tzh()) { Converter = visibilityConverter });
        // mediaHost is added to boundsGroup further down, so the image picks up boundsGroup's
        // margin.
        mediaHost.Children.Add(mediaImage);

        // ghost frame
        var ghostFrame = new ContentPresenter { HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                                              VerticalAlignment   = System.Windows.VerticalAlignment.Top };
        // Within boundsGroup, mediaHost keeps the default z-index of 0, so a z-index of 3 keeps
        // ghostFrame drawn above the media whatever the child order.
        Panel.SetZIndex(ghostFrame, 3);
        ghostFrame.SetBinding(UIElement.VisibilityProperty, new Binding(q.ahb.tzi()) { Converter = visibilityConverter });

        // color overlay rectangles
        var akColor = new System.Windows.Shapes.Rectangle { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                                             VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        // Hit testing is off on this and the other overlay rectangles so that mouse input passes
        // through them to whatever lies beneath.
        akColor.IsHitTestVisible = false;
        // The seven overlay rectangles take fixed z-indexes 4 to 10 inside xEffect, so they always
        // stack above boundsGroup (default 0), in the order akColor, alBlock, amBlur, anSel,
        // aoEffect, apBlur, aqMouse.
        Panel.SetZIndex(akColor, 4);
        akColor.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding(q.ahb.ubs()));
        akColor.SetBinding(UIElement.OpacityProperty,                 new Binding(q.ahb.ubt()));
        // Each overlay binds Margin to the same path as boundsGroup and copyRectangle, so all of
        // them cover exactly the area the media occupies.
        akColor.SetBinding(FrameworkElement.MarginProperty,            new Binding(q.ahb.udl()));

        var alBlock = new System.Windows.Shapes.Rectangle { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                                             VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        alBlock.IsHitTestVisible = false;
        Panel.SetZIndex(alBlock, 5);
        alBlock.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding(q.ahb.ubv()));
        alBlock.SetBinding(UIElement.OpacityProperty,                 new Binding(q.ahb.ubw()));
        alBlock.SetBinding(FrameworkElement.MarginProperty,            new Binding(q.ahb.udl()));

        var amBlur = new System.Windows.Shapes.Rectangle { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                                            VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        amBlur.IsHitTestVisible = false;
        Panel.SetZIndex(amBlur, 6);
        amBlur.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding(q.ahb.ubi()));
        amBlur.SetBinding(UIElement.OpacityProperty,                 new Binding(q.ahb.ubj()));
        amBlur.SetBinding(FrameworkElement.MarginProperty,            new Binding(q.ahb.udl()));

        var anSel = new System.Windows.Shapes.Rectangle { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                                            VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        anSel.IsHitTestVisible = false;
        Panel.SetZIndex(anSel, 7);
        anSel.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding(q.ahb.ubk()));
        anSel.SetBinding(UIElement.OpacityProperty,                 new Binding(q.ahb.ubl()));
        anSel.SetBinding(FrameworkElement.MarginProperty,            new Binding(q.ahb.udl()));

        var aoEffect = new System.Windows.Shapes.Rectangle { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                                              VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        aoEffect.IsHitTestVisible = false;
        Panel.SetZIndex(aoEffect, 8);
        aoEffect.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding(q.ahb.tzt()));
        aoEffect.SetBinding(UIElement.OpacityProperty,                 new Binding(q.ahb.ucu()));
        aoEffect.SetBinding(FrameworkElement.MarginProperty,            new Binding(q.ahb.udl()));

        var apBlur = new System.Windows.Shapes.Rectangle { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                                            VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        apBlur.IsHitTestVisible = false;
        Panel.SetZIndex(apBlur, 9);
        apBlur.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding(q.ahb.ube()));
        apBlur.SetBinding(UIElement.OpacityProperty,                 new Binding(q.ahb.ubd()));
        apBlur.SetBinding(FrameworkElement.MarginProperty,            new Binding(q.ahb.udl()));

        var aqMouse = new System.Windows.Shapes.Rectangle { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                                             VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        aqMouse.IsHitTestVisible = false;
        Panel.SetZIndex(aqMouse, 10);
        aqMouse.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding(q.ahb.ude()));
        aqMouse.SetBinding(UIElement.OpacityProperty,                 new Binding(q.ahb.udf()));
        aqMouse.SetBinding(FrameworkElement.MarginProperty,            new Binding(q.ahb.udl()));

        // top rectangle placed directly on the layer host
        var arTouch = new System.Windows.Shapes.Rectangle { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                                             VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        // Like the other rectangles it ignores hit testing, but it gets no bound Margin.
        arTouch.IsHitTestVisible = false;
        // This rectangle sits on DynamicLayerSlotsCanvas beside the slot, not inside it, so it is outside the layer's
        // transform, masks and effects; its z-index is bound separately.
        arTouch.SetBinding(Panel.ZIndexProperty, new Binding(q.ahb.tzf()));
        // Unlike the other rectangles this one takes no fixed z-index. Its stacking comes only
        // from the bound value on the canvas.
        arTouch.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding(q.ahb.uaz()));
        arTouch.SetBinding(UIElement.OpacityProperty,                 new Binding(q.ahb.uay()));

        // bounds group holding media and ghost frame
        var boundsGroup = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                   VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        // boundsGroup's margin is the reference that every margin-bound rectangle in the slot
        // repeats.
        boundsGroup.SetBinding(FrameworkElement.MarginProperty, new Binding(q.ahb.udl()));
        boundsGroup.Children.Add(mediaHost);
        boundsGroup.Children.Add(ghostFrame);

        // copy rectangle
        var copyRectangle = new System.Windows.Shapes.Rectangle { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                                              VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        copyRectangle.IsHitTestVisible = false;
        copyRectangle.SetBinding(FrameworkElement.MarginProperty, new Binding(q.ahb.udl()));
        copyRectangle.SetBinding(UIElement.VisibilityProperty, new Binding(q.ahb.ubc()) { Converter = visibilityConverter });
        // AttachOriginalCopy receives copyRectangle together with boundsGroup only after
        // boundsGroup already holds mediaHost and ghostFrame.
        AttachOriginalCopy(copyRectangle, boundsGroup);

        var maskGroup = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                   VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        // The opacity mask on maskGroup applies to the whole chain lEffect…xEffect beneath it,
        // including the overlay rectangles. copyRectangle is not covered by it.
        maskGroup.SetBinding(UIElement.OpacityMaskProperty, new Binding(q.ahb.ubb()));

        // Children are added innermost first: xEffect gets the content, then each wrapper is
        // placed inside the next outer one until lEffect ends up in maskGroup.
        xEffect.Children.Add(boundsGroup);
        xEffect.Children.Add(akColor);
        xEffect.Children.Add(alBlock);
        xEffect.Children.Add(amBlur);
        xEffect.Children.Add(anSel);
        xEffect.Children.Add(aoEffect);
        xEffect.Children.Add(apBlur);
        xEffect.Children.Add(aqMouse);
        wEffect.Children.Add(xEffect);
        vEffect.Children.Add(wEffect);
        tEffect.Children.Add(vEffect);
        sEffect.Children.Add(tEffect);
        rEffect.Children.Add(sEffect);
        pEffect.Children.Add(rEffect);
        oEffect.Children.Add(pEffect);
        nEffect.Children.Add(oEffect);
        mEffect.Children.Add(nEffect);
        lEffect.Children.Add(mEffect);
        maskGroup.Children.Add(lEffect);

        var effectGroup = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                     VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        // effectGroup's effect applies to both copyRectangle and maskGroup. copyRectangle is added
        // first, so with equal z-index maskGroup draws on top of it.
        effectGroup.SetBinding(UIElement.EffectProperty, new Binding(q.ahb.uah()));
        effectGroup.Children.Add(copyRectangle);
        effectGroup.Children.Add(maskGroup);

        var maskWrap = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                  VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        // This mask sits above effectGroup, so it cuts the result after effectGroup's effect has
        // been applied.
        maskWrap.SetBinding(UIElement.OpacityMaskProperty, new Binding(q.ahb.uak()));
        maskWrap.Children.Add(effectGroup);

        // This continues the innermost-first assembly: maskWrap goes into the text transform
        // wrapper, then bitmapContainer, then eGroup, dGroup, cGroup, bContent and finally
        // layerGroup.
        textAnimationWrapper.Children.Add(maskWrap);
        bitmapContainer.Children.Add(textAnimationWrapper);
        eGroup.Children.Add(bitmapContainer);
        dGroup.Children.Add(eGroup);
        cGroup.Children.Add(dGroup);
        bContent.Children.Add(cGroup);
        layerGroup.Children.Add(bContent);

        // outer slot group
        var outerGroup = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                    VerticalAlignment   = System.Windows.VerticalAlignment.Stretch };
        // DataContext inherits downward only, so the parent of layerGroup needs its own assignment
        // for its Opacity mask and z-index bindings to resolve.
        outerGroup.DataContext = visualLayer;
        // Being the outermost element, this mask cuts the layer after its transform, every effect
        // and every inner mask.
        outerGroup.SetBinding(UIElement.OpacityMaskProperty, new Binding(q.ahb.uaj()));
        // The outer group carries the same z-index as the inner group because it is the element
        // that is a child of DynamicLayerSlotsCanvas, where z-order is actually applied.
        outerGroup.SetBinding(Panel.ZIndexProperty, new Binding(q.ahb.tze()));
        outerGroup.Children.Add(layerGroup);

        // outerGroup is added before arTouch; both are direct children of DynamicLayerSlotsCanvas.
        DynamicLayerSlotsCanvas.Children.Add(outerGroup);
        // arTouch is added after outerGroup, so when both carry the same z-index, arTouch is drawn
        // above the slot.
        DynamicLayerSlotsCanvas.Children.Add(arTouch);

        // Register the slot
        _dynamicSourceHosts[index] = layerGroup;
        _dynamicGraphicHosts[index] = ghostFrame;
        _dynamicMediaHosts[index] = mediaHost;
        // _dualBufferLayers grows by one per call, which is what the index check at the top relies on.
        _dualBufferLayers.Add(new DualBufferSlot(index));
    }

    // ══════════════════════════════════════════════════════════════════════
    //  GraphicClip.Data property changed → UI refresh
    // ══════════════════════════════════════════════════════════════════════
    private void OnGraphicClipDataPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The changed clip is queued before the drag and resize check, so a change that arrives
        // mid-drag is still recorded for a later rebuild even though no refresh happens now.
        if (sender is GraphicClipData gcd)
            _graphicsPendingRebuild.Add(gcd);

        // While any of these flags is set or _geoDraggingHandle is pending, the overlay is not refreshed here.
        if (_isDraggingUniqueOverlayUI || _isResizingUniqueOverlayUI || _geoDraggingHandle != null)
            return;

        // When no drag, resize or handle drag is active, the overlay is refreshed directly from
        // this handler.
        UpdateGraphicOverlay(true);
    }

    /// <summary>
    /// Returns the part of a graphic clip's display text that is visible at a typing progress, plus
    /// rich-text runs cut to the same character count when the clip uses rich text. Progress at 1.0
    /// or above returns everything, and progress at 0.001 or below returns q.ahb.ujg() with an
    /// empty run list. Between those limits the mode decides whether whole lines, whole words or
    /// single characters are revealed. Once progress is above 0.001, at least one unit always
    /// shows.
    /// </summary>
    public static (string Text, List<TextRun>? TextRuns) GetAnimatedContent(
        GraphicClipData g, double progress)
    {
        string fullText = g.GetDisplayText();
        // An empty or null text, or finished progress, returns the text unchanged. Runs are passed
        // through Clone only when rich text is on and runs exist; otherwise the run list is null.
        if (string.IsNullOrEmpty(fullText) || progress >= 1.0)
            return (fullText, g.UseRichText && g.TextRuns.Count > 0
                ? g.TextRuns.Select(r => r.Clone()).ToList() : null);

        // For invisible (0 progress), show nothing
        if (progress <= 0.001)
            return (q.ahb.ujg(), new List<TextRun>());

        // A null TypingMode falls back to a default mode. Any mode string that matches neither
        // comparison below is treated per character.
        string typingMode = g.TypingMode ?? q.ahb.vbm();
        int revealedChars;

        if (typingMode == q.ahb.vbn())
        {
            // The line splitter uses three separator strings, so the loop below adds the length of
            // the separator actually found after each revealed line.
            string[] seps = { q.ahb.vbo(), q.ahb.vbp(), q.ahb.uoj() };
            string[] lines = fullText.Split(seps, StringSplitOptions.None);
            // Example: five lines at progress 0.5 gives floor(2.5) = 2 lines revealed. The minimum
            // of 1 applies when progress is small, such as 0.1 with five lines.
            int revealedLines = (int)Math.Floor(progress * lines.Length);
            if (revealedLines <= 0 && progress > 0) revealedLines = 1;
            revealedLines = Math.Clamp(revealedLines, 0, lines.Length);
            // Example: lines "ab","cde" at progress 0.6 gives floor(1.2)=1 line, 2 chars; at 1.0
            // would be handled above. Each separator between revealed lines is counted at its
            // true length.
            revealedChars = 0;
            for (int i = 0; i < revealedLines; i++)
            {
                revealedChars += lines[i].Length;
                // No separator is added after the last revealed line. The first separator in array
                // order that matches fullText at the current offset supplies the length, and 1 is
                // used if none matches.
                if (i < revealedLines - 1)
                    revealedChars += seps.FirstOrDefault(s => !string.IsNullOrEmpty(s)
                        && string.CompareOrdinal(fullText, revealedChars, s, 0, s.Length) == 0)?.Length ?? 1;
            }
        }
        else if (typingMode == q.ahb.vbq())
        {
            // The split is on single spaces, so consecutive spaces produce empty words. Each still
            // counts as a word and adds one space to the character total.
            string[] words = fullText.Split(new[] { '\u0020' });
            int revealedWords = (int)Math.Floor(progress * words.Length);
            if (revealedWords <= 0 && progress > 0) revealedWords = 1;
            revealedWords = Math.Clamp(revealedWords, 0, words.Length);
            // Revealed word lengths plus one space between each pair. Example: "hi there you" at
            // 0.7 gives floor(2.1) = 2 words, 2 + 5 + 1 = 8 chars, "hi there".
            revealedChars = words.Take(revealedWords).Sum(w => w.Length) + Math.Max(0, revealedWords - 1);
        }
        else
        {
            // Example: "hello" at progress 0.5 gives floor(2.5) = 2, so "he" is shown. At progress
            // 0.01 the floor is 0, and it is raised to 1 so one character is visible.
            revealedChars = (int)Math.Floor(progress * fullText.Length);
            if (revealedChars <= 0 && progress > 0) revealedChars = 1;
            revealedChars = Math.Clamp(revealedChars, 0, fullText.Length);
        }

        // The length check keeps Substring in range if a mode's count ever reaches or passes the
        // text length.
        string revealedText = fullText.Length <= revealedChars
            ? fullText : fullText.Substring(0, revealedChars);

        if (g.UseRichText && g.TextRuns.Count > 0)
        {
            var outputRuns = new List<TextRun>();
            int remaining = revealedChars;
            // Runs are consumed in order against the same revealed character count as the plain
            // text. Example: runs "Hel" and "lo" with 4 chars gives "Hel" whole, leaving 1, and
            // then "l" from the second run.
            foreach (var run in g.TextRuns)
            {
                if (remaining <= 0) break;
                // A run with null text counts as length 0, so it is cloned whole and leaves the
                // remaining count unchanged.
                int runLen = run.Text?.Length ?? 0;
                if (runLen <= remaining)
                {
                    outputRuns.Add(run.Clone());
                    remaining -= runLen;
                }
                else
                {
                    var partial = run.Clone();
                    // Only the run that straddles the cut is shortened. Runs after it are dropped
                    // by the break.
                    partial.Text = partial.Text?.Substring(0, remaining) ?? q.ahb.ujg();
                    outputRuns.Add(partial);
                    remaining = 0;
                    break;
                }
            }
            return (revealedText, outputRuns);
        }

        // Without rich text only the plain prefix is returned, and the run list is null.
        return (revealedText, null);
    }
}
