/*
 * Backs the clip inspector's bindings: it maps the tab strip to an index, derives slider ranges
 * from their range limits, and drives text editing, break/join, and per-component transforms for
 * text clips. Text edits and transform edits go to one of three targets. The selected broken
 * component is used when there is one on the Text tab, then the selected text range, and otherwise
 * the clip itself. Edits that change structure are wrapped between RecordSnapshotBeforeEdit and
 * CommitSnapshotAfterEdit so each forms one undo step. The OnPropertyChanged override passes
 * changes from the backing properties on to the computed proxies, so bindings stay in step without
 * each setter raising them.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using EditorTransitionKind = WelvoVan.Models.TransitionKind;
using WelvoVan.Services;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>Tab strip order.</summary>
        public ObservableCollection<InspectorTab> TabOrder => _tabOrder;

        /// <summary>Numeric index for tab selection.</summary>
        public int SelectedTabIndex
        {
            get
            {
                // IndexOf returns -1 when SelectedTab is not in TabOrder, for example after the
                // tab strip was reordered without it; that case reports the first tab (index 0)
                // rather than an invalid index.
                var i = TabOrder.IndexOf(SelectedTab);
                return i >= 0 ? i : 0;
            }
            set
            {
                // Out-of-range indexes are ignored rather than clamped: with three tabs, setting 3
                // or -1 leaves SelectedTab unchanged.
                if (value < 0 || value >= TabOrder.Count)
                    return;
                SelectedTab = TabOrder[value];
            }
        }

        public void CollapseAllEffects()
        {
            // Collapses both the clip's own effect list and the four category lists, because an
            // effect can appear in either place. A null clip, a null Effects list or a null
            // category is skipped rather than throwing.
            if (TargetClip?.Effects != null)
                foreach (var effect in TargetClip.Effects)
                    effect.IsExpanded = false;

            var cats = new[] { ActiveVideoEffects, ActiveColorEffects, ActiveMotionEffects, ActiveAudioEffects };
            foreach (var cat in cats)
                if (cat != null)
                    foreach (var effect in cat)
                        effect.IsExpanded = false;
        }

        /// <summary>
        /// Read-only view of the timeline reference held by this view model. It is null when no
        /// timeline was supplied, which AddNewText treats as "do nothing".
        /// </summary>
        public TimelineViewModel? Timeline => _timeline;

        /// <summary>Label for the scale row: "Scale" in uniform mode, "Scale X" in non-uniform mode.</summary>
        public string ScaleLabel => IsUniformScale ? "Scale" : "Scale X";

        /// <summary>
        /// Inverse of <see cref="IsCropBeforeTransform"/> — true when the crop should be
        /// applied after the transforms.
        /// </summary>
        public bool IsCropAfterTransform
        {
            // Two-way inverse of IsCropBeforeTransform, so a radio button bound here and one bound
            // to the original property stay opposite without extra state.
            get => !IsCropBeforeTransform;
            set => IsCropBeforeTransform = !value;
        }

        /// <summary>Indicates whether the clip has any rotation.</summary>
        public bool HasRotation => Math.Abs(Rotation) > 0.01;

        // ── Slider range limits ──────────────
        public double PositionXMin => -Math.Max(10, Math.Abs(PositionXRangeLimit));
        /// <summary>
        /// Every symmetric range uses the absolute value of its limit with a floor. A
        /// PositionXRangeLimit of 4 gives -10..10, and a limit of -250 gives -250..250, so the sign
        /// of the stored limit never flips the slider.
        /// </summary>
        public double PositionXMax =>  Math.Max(10, Math.Abs(PositionXRangeLimit));
        public double PositionYMin => -Math.Max(10, Math.Abs(PositionYRangeLimit));
        public double PositionYMax =>  Math.Max(10, Math.Abs(PositionYRangeLimit));
        /// <summary>
        /// Scale sliders start at a fixed 0.01 so the value can never reach zero or go negative.
        /// Their maximum is the limit's magnitude, never less than 0.5.
        /// </summary>
        public double ScaleMin     =>  0.01;
        public double ScaleMax     =>  Math.Max(0.5, Math.Abs(ScaleRangeLimit));
        /// <summary>ScaleX slider uses independent limit — NOT linked to scale uniform.</summary>
        public double ScaleXMin    =>  0.01;
        /// <summary>
        /// Derived from ScaleXRangeLimit alone, so changing the uniform ScaleRangeLimit does not
        /// move this slider's maximum.
        /// </summary>
        public double ScaleXMax    =>  Math.Max(0.5, Math.Abs(ScaleXRangeLimit));
        public double ScaleYMin    =>  0.01;
        public double ScaleYMax    =>  Math.Max(0.5, Math.Abs(ScaleYRangeLimit));
        /// <summary>
        /// Rotation sliders share the floor of 10 used for position X and Y. A RotationRangeLimit
        /// of 0 therefore still gives a usable -10..10 range.
        /// </summary>
        public double RotationMin  => -Math.Max(10, Math.Abs(RotationRangeLimit));
        public double RotationMax  =>  Math.Max(10, Math.Abs(RotationRangeLimit));
        public double ScaleZMin    =>  0.01;
        public double ScaleZMax    =>  Math.Max(0.5, Math.Abs(ScaleZRangeLimit));
        public double RotationXMin => -Math.Max(10, Math.Abs(RotationXRangeLimit));
        public double RotationXMax =>  Math.Max(10, Math.Abs(RotationXRangeLimit));
        public double RotationYMin => -Math.Max(10, Math.Abs(RotationYRangeLimit));
        public double RotationYMax =>  Math.Max(10, Math.Abs(RotationYRangeLimit));
        public double RotationZMin => -Math.Max(10, Math.Abs(RotationZRangeLimit));
        public double RotationZMax =>  Math.Max(10, Math.Abs(RotationZRangeLimit));
        /// <summary>
        /// Depth uses a larger floor of 100 than the X and Y position sliders. A
        /// PositionZRangeLimit of 30 therefore still gives -100..100.
        /// </summary>
        public double PositionZMin => -Math.Max(100, Math.Abs(PositionZRangeLimit));
        public double PositionZMax =>  Math.Max(100, Math.Abs(PositionZRangeLimit));
        public bool IsCropAnimateChecked
        {
            // Plain alias of IsCropAnimated, so the checkbox and the crop animation flag always
            // read and write the same state.
            get => IsCropAnimated;
            set => IsCropAnimated = value;
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        public void ToggleCropSectionExpanded()
        {
            // Exposed as ToggleCropSectionExpandedCommand through the RelayCommand source
            // generator. It only flips the flag.
            IsCropSectionExpanded = !IsCropSectionExpanded;
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        public void Toggle3DSectionExpanded()
        {
            // Exposed as Toggle3DSectionExpandedCommand. It only flips the flag, which the bound
            // 3D section follows.
            Is3DSectionExpanded = !Is3DSectionExpanded;
        }

        /// <summary>
        /// True when the user has expressed intent to animate any transform channel —
        /// either via the explicit checkboxes or via an existing transform keyframe track.
        /// </summary>
        public bool IsAnyTransformAnimateChecked =>
            IsBasicAnimateChecked || Is3DAnimateChecked || IsCropAnimated
            || (TargetClip?.MotionTrack is { HasKeyframes: true, Enabled: true });

        /// <summary>
        /// Same value as IsAnyTransformAnimateChecked. An existing motion track counts only when it
        /// is non-null, has keyframes and is enabled, so a disabled track with keyframes hides the
        /// keyframe row unless a checkbox is ticked.
        /// </summary>
        public bool IsTransformKeyframeTrackVisible => IsAnyTransformAnimateChecked;

        // ── Transform ──
        public event Action<double?, double?, double?, double?>? RequestApplySelectedTextTransform;

        /// <summary>The broken component currently targeted by inspector editing/transforms.</summary>
        public TextComponent? SelectedBrokenComponent
        {
            get
            {
                // A broken component is only reported on the Text tab with a text clip selected.
                // Switching tabs makes every proxy below fall back to the selected-text or
                // whole-clip target.
                if (!IsTextClipSelected || SelectedTab != InspectorTab.Text)
                    return null;
                // Returns whatever FindComponent gives for the graphic's SelectedComponentId, and
                // only when the graphic is broken. An intact graphic yields null even if a stale
                // id remains.
                var gc = TargetClip?.GraphicData;
                return gc is { IsBroken: true } ? gc.FindComponent(gc.SelectedComponentId) : null;
            }
        }

        /// <summary>True when the character-click Transform section is active: either a broken component is
        /// selected or a text range is selected.</summary>
        public bool IsSelectedTextTransformActive =>
            IsTextClipSelected && (SelectedBrokenComponent != null || HasTextSelection);

        /// <summary>
        /// Null graphic data is passed through when no clip is selected. The service decides
        /// enablement for that case, as it does for CanJoinSelectedText.
        /// </summary>
        public bool CanBreakSelectedText =>
            TextBreakJoinService.CanBreak(TargetClip?.GraphicData);

        public bool CanJoinSelectedText =>
            TextBreakJoinService.CanJoin(TargetClip?.GraphicData);

        public bool CanNavigateBrokenComponents
        {
            get
            {
                var gc = TargetClip?.GraphicData;
                // Navigation needs at least two leaf components. With a single leaf, previous and
                // next would reselect the same one.
                return gc is { IsBroken: true } && gc.GetLeafComponents().Count > 1;
            }
        }

        /// <summary>
        /// Binding target for the Text inspector's text box. Reads and writes the selected broken
        /// component's text when one is selected, otherwise the whole clip's text.
        /// </summary>
        public string ActiveTextContent
        {
            get
            {
                var gc = TargetClip?.GraphicData;
                // Non-text graphics, and a missing clip, show an empty box rather than null, so
                // the binding never receives null.
                if (gc?.Kind != GraphicKind.Text) return string.Empty;
                var broken = SelectedBrokenComponent;
                return broken is not null ? broken.GetDisplayText() : gc.GetDisplayText();
            }
            set
            {
                // While NotifyBrokenComponentSelectionChanged is updating SelectedTextPreview, any
                // write reaching this setter is dropped. The preview refresh therefore cannot push
                // text back into the model.
                if (_suppressBrokenComponentSelectionRaise) return;
                var gc = TargetClip?.GraphicData;
                if (gc?.Kind != GraphicKind.Text) return;
                var safe = value ?? string.Empty;

                var broken = SelectedBrokenComponent;
                if (broken is not null)
                {
                    // An unchanged value returns before anything is touched, so no redraw or
                    // change notifications are raised for echo writes.
                    if (broken.GetDisplayText() == safe) return;

                    broken.Text = safe;
                    // All runs are replaced by one run cloned from the first, so the first run's
                    // styling wins. Two runs, one bold and one italic, become a single run styled
                    // like the first. Without a first run, a run is built from the graphic's font
                    // settings, using "Arial", size 54 and colour "E8E0D0" where those are blank
                    // or non-positive.
                    var template = broken.Runs.FirstOrDefault()?.Clone() ?? new TextRun
                    {
                        FontFamily   = string.IsNullOrWhiteSpace(gc.FontFamily) ? "Arial" : gc.FontFamily,
                        FontSize     = gc.FontSize > 0 ? gc.FontSize : 54,
                        FontColorHex = string.IsNullOrWhiteSpace(gc.FontColorHex) ? "E8E0D0" : gc.FontColorHex,
                        IsBold       = gc.IsBold,
                        IsItalic     = gc.IsItalic,
                    };
                    template.Text = safe;
                    broken.Runs.Clear();
                    broken.Runs.Add(template);
                    gc.NotifyBrokenComponentsChanged();
                }
                else
                {
                    // The whole-clip path skips only when both the display text and TextContent
                    // already match. Differing runs and content are therefore still rebuilt into
                    // one run.
                    if (gc.GetDisplayText() == safe && gc.TextContent == safe) return;
                    gc.TextContent = safe;
                    var template = gc.TextRuns.FirstOrDefault()?.Clone() ?? new TextRun
                    {
                        FontFamily   = string.IsNullOrWhiteSpace(gc.FontFamily) ? "Arial" : gc.FontFamily,
                        FontSize     = gc.FontSize > 0 ? gc.FontSize : 54,
                        FontColorHex = string.IsNullOrWhiteSpace(gc.FontColorHex) ? "E8E0D0" : gc.FontColorHex,
                        IsBold       = gc.IsBold,
                        IsItalic     = gc.IsItalic,
                    };
                    template.Text = safe;
                    gc.TextRuns.Clear();
                    gc.TextRuns.Add(template);
                    // The rebuilt run becomes the text's source of truth. The clip is also renamed
                    // after the trimmed text, for example "  Hello " becomes "Hello", and blank
                    // text gives the name "Text".
                    gc.UseRichText = true;
                    if (TargetClip != null)
                        TargetClip.Name = string.IsNullOrWhiteSpace(safe) ? "Text" : safe.Trim();
                    gc.NotifyTextRunsChanged();
                }

                // Both branches end with a redraw and refreshes of the text bindings.
                // BreakTextCommand is re-queried because break availability can depend on the text
                // just written.
                RequestGraphicRedraw?.Invoke();
                OnPropertyChanged(nameof(ActiveTextContent));
                OnPropertyChanged(nameof(BrokenTextDisplay));
                BreakTextCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>Re-syncs every computed Break/Join enablement + visibility binding when the broken-component
        /// selection changes.</summary>
        public void NotifyBrokenComponentSelectionChanged()
        {
            // The preview shows the component's Level and its trimmed text, so a component whose
            // text is " Hi " previews as "<Level>: Hi". When a text range is selected and no
            // component is, the preview is left as it was.
            var broken = SelectedBrokenComponent;
            if (broken is not null)
            {
                // The suppression flag is cleared in finally so that an exception from the preview
                // setter cannot leave ActiveTextContent permanently ignoring writes.
                _suppressBrokenComponentSelectionRaise = true;
                try
                {
                    SelectedTextPreview = $"{broken.Level}: {broken.GetDisplayText().Trim()}";
                }
                finally
                {
                    _suppressBrokenComponentSelectionRaise = false;
                }
            }
            else if (!HasTextSelection)
            {
                _suppressBrokenComponentSelectionRaise = true;
                try
                {
                    SelectedTextPreview = "All text selected";
                }
                finally
                {
                    _suppressBrokenComponentSelectionRaise = false;
                }
            }

            // Raises every property that depends on the selected component, then re-queries all
            // four command CanExecute states, so buttons and proxies reflect the new selection in
            // one pass.
            OnPropertyChanged(nameof(SelectedBrokenComponent));
            OnPropertyChanged(nameof(ActiveTextContent));
            OnPropertyChanged(nameof(IsSelectedTextTransformActive));
            OnPropertyChanged(nameof(HasTextSelection));
            OnPropertyChanged(nameof(ActiveTransformPosX));
            OnPropertyChanged(nameof(ActiveTransformPosY));
            OnPropertyChanged(nameof(ActiveTransformScale));
            OnPropertyChanged(nameof(ActiveTransformRotation));
            OnPropertyChanged(nameof(BrokenTextDisplay));
            OnPropertyChanged(nameof(CanBreakSelectedText));
            OnPropertyChanged(nameof(CanJoinSelectedText));

            BreakTextCommand.NotifyCanExecuteChanged();
            JoinTextCommand.NotifyCanExecuteChanged();
            SelectPreviousBrokenComponentCommand.NotifyCanExecuteChanged();
            SelectNextBrokenComponentCommand.NotifyCanExecuteChanged();
        }

        // ── Break / Join / Text menu commands ──────────────────────────────────

        /// <summary>Selects the previous leaf in traversal order, wrapping at the first leaf back to the last.</summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand(CanExecute = nameof(CanNavigateBrokenComponents))]
        public void SelectPreviousBrokenComponent()
        {
            var gc = TargetClip?.GraphicData;
            if (gc is null || !gc.IsBroken) return;
            var leaves = gc.GetLeafComponents();
            if (leaves.Count == 0) return;

            // currentIdx stays -1 when the selected id is not among the leaves, for example when
            // nothing is selected.
            int currentIdx = -1;
            for (int i = 0; i < leaves.Count; i++)
                if (leaves[i].Id == gc.SelectedComponentId) { currentIdx = i; break; }

            // Both index 0 and "not found" wrap to the last leaf. With 4 leaves, index 0 gives 3
            // and index 2 gives 1.
            int prev = currentIdx <= 0 ? leaves.Count - 1 : currentIdx - 1;
            SelectBrokenComponent(leaves[prev].Id);
        }

        /// <summary>Selects the next leaf in traversal order, wrapping at the last leaf back to the first.</summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand(CanExecute = nameof(CanNavigateBrokenComponents))]
        public void SelectNextBrokenComponent()
        {
            var gc = TargetClip?.GraphicData;
            if (gc is null || !gc.IsBroken) return;
            var leaves = gc.GetLeafComponents();
            if (leaves.Count == 0) return;

            int currentIdx = -1;
            for (int i = 0; i < leaves.Count; i++)
                if (leaves[i].Id == gc.SelectedComponentId) { currentIdx = i; break; }

            // The modulo wraps past the end, and "not found" (-1) gives 0. With 4 leaves, index 3
            // gives 0 and -1 gives 0.
            int next = (currentIdx + 1) % leaves.Count;
            SelectBrokenComponent(leaves[next].Id);
        }

        /// <summary>
        /// Adds a new text clip. When a text clip is selected, the new clip goes on a new track
        /// created above the selected clip's track.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        public void AddNewText()
        {
            // Without a timeline there is nowhere to add the clip, so the command silently does
            // nothing.
            if (_timeline is null) return;
            var clip = TargetClip;
            if (clip is not null && clip.IsTextGraphic)
            {
                // The track is found by searching every timeline track for the selected clip. If
                // the clip sits on no track, the code falls through to the default AddTextClip
                // placement.
                var track = _timeline.Tracks.FirstOrDefault(t => t.Clips.Contains(clip));
                if (track is not null)
                {
                    var newTrack = _timeline.CreateTrackAbove(track);
                    _timeline.AddTextClip(newTrack, null, null);
                    return;
                }
            }
            _timeline.AddTextClip();
        }

        /// <summary>
        /// Splits the text graphic into broken components, with an undo step recorded around the change.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand(CanExecute = nameof(CanBreakSelectedText))]
        public void BreakText()
        {
            // Redraw, notification and the undo commit happen only when Break reports a change.
            // When it returns false, the snapshot recorded just before is not committed.
            var gc = TargetClip?.GraphicData;
            if (gc is null || gc.Kind != GraphicKind.Text) return;
            RecordSnapshotBeforeEdit();
            if (TextBreakJoinService.Break(gc))
            {
                RequestGraphicRedraw?.Invoke();
                NotifyBrokenComponentSelectionChanged();
                CommitSnapshotAfterEdit(EditorStrings.UndoLabelBreakText, false);
            }
        }

        /// <summary>
        /// Mirror of <see cref="BreakText"/>. Joins the broken components back into a single text,
        /// with an undo step recorded around the change.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand(CanExecute = nameof(CanJoinSelectedText))]
        public void JoinText()
        {
            // Uses the same guarded sequence as BreakText. The undo step is committed only when
            // Join reports a change.
            var gc = TargetClip?.GraphicData;
            if (gc is null || gc.Kind != GraphicKind.Text) return;
            RecordSnapshotBeforeEdit();
            if (TextBreakJoinService.Join(gc))
            {
                RequestGraphicRedraw?.Invoke();
                NotifyBrokenComponentSelectionChanged();
                CommitSnapshotAfterEdit(EditorStrings.UndoLabelJoinText, false);
            }
        }

        /// <summary>
        /// Resets the clip's text layout. Works regardless of whether the clip is broken or intact;
        /// when the result is not broken, the clip's position, scale and rotation go back to identity.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        public void ResetTextLayout()
        {
            var gc = TargetClip?.GraphicData;
            if (gc is null || gc.Kind != GraphicKind.Text) return;
            // Unlike Break and Join, the undo step is committed unconditionally, because
            // ResetLayout returns nothing to test.
            RecordSnapshotBeforeEdit();
            TextBreakJoinService.ResetLayout(gc);
            if (!gc.IsBroken)
            {
                // These setters go through the OnPropertyChanged override, so the ActiveTransform
                // proxies refresh as the values return to identity.
                PositionX = 0d;
                PositionY = 0d;
                Scale     = 1d;
                ScaleX    = 1d;
                ScaleY    = 1d;
                Rotation  = 0d;
            }
            RequestGraphicRedraw?.Invoke();
            NotifyBrokenComponentSelectionChanged();
            CommitSnapshotAfterEdit(EditorStrings.UndoLabelResetTextLayout, false);
        }

        /// <summary>
        /// A null id clears the component selection. Reselecting the current id returns early to
        /// avoid a redundant redraw and notification round. Selection changes are not recorded as
        /// undo steps.
        /// </summary>
        public void SelectBrokenComponent(Guid? componentId)
        {
            var gc = TargetClip?.GraphicData;
            if (gc is null || gc.Kind != GraphicKind.Text) return;
            if (gc.SelectedComponentId == componentId) return;

            gc.SelectedComponentId = componentId;
            gc.NotifyBrokenComponentsChanged();
            RequestGraphicRedraw?.Invoke();
            NotifyBrokenComponentSelectionChanged();
        }

        /// <summary>
        /// Unlike the ActiveTextContent setter, this always records an undo step, even for
        /// unchanged text. It also looks the component up by id directly, so it works whatever tab
        /// is selected.
        /// </summary>
        public void ApplyInlineTextEdit(Guid? componentId, string newText)
        {
            var gc = TargetClip?.GraphicData;
            if (gc is null || gc.Kind != GraphicKind.Text) return;

            RecordSnapshotBeforeEdit();

            // A null id, or an id that no longer matches a component, falls back to editing the
            // whole clip's text.
            var comp = componentId.HasValue ? gc.FindComponent(componentId) : null;
            if (comp != null)
            {
                comp.Text = newText;
                // Collapses the component's runs into one run styled like the first, with the same
                // defaults as ActiveTextContent, so inline and text-box edits produce identical
                // run layouts.
                var template = comp.Runs.FirstOrDefault()?.Clone() ?? new TextRun
                {
                    FontFamily   = string.IsNullOrWhiteSpace(gc.FontFamily) ? "Arial" : gc.FontFamily,
                    FontSize     = gc.FontSize > 0 ? gc.FontSize : 54,
                    FontColorHex = string.IsNullOrWhiteSpace(gc.FontColorHex) ? "E8E0D0" : gc.FontColorHex,
                    IsBold       = gc.IsBold,
                    IsItalic     = gc.IsItalic,
                };
                template.Text = newText;
                comp.Runs.Clear();
                comp.Runs.Add(template);
                gc.NotifyBrokenComponentsChanged();
            }
            else
            {
                // Non-broken or no live component — single clip edit
                gc.TextContent = newText;
                // The whole-clip branch mirrors the ActiveTextContent setter: one rebuilt run,
                // rich text enabled, and the clip renamed from the trimmed text or to "Text" when
                // blank.
                var t = gc.TextRuns.FirstOrDefault()?.Clone() ?? new TextRun
                {
                    FontFamily   = string.IsNullOrWhiteSpace(gc.FontFamily) ? "Arial" : gc.FontFamily,
                    FontSize     = gc.FontSize > 0 ? gc.FontSize : 54,
                    FontColorHex = string.IsNullOrWhiteSpace(gc.FontColorHex) ? "E8E0D0" : gc.FontColorHex,
                    IsBold       = gc.IsBold,
                    IsItalic     = gc.IsItalic,
                };
                t.Text = newText;
                gc.TextRuns.Clear();
                gc.TextRuns.Add(t);
                gc.UseRichText = true;
                if (TargetClip != null)
                    TargetClip.Name = string.IsNullOrWhiteSpace(newText) ? "Text" : newText.Trim();
                gc.NotifyTextRunsChanged();
            }

            // The commit uses the generic edit label because the same path serves both component
            // edits and whole-clip edits.
            RequestGraphicRedraw?.Invoke();
            NotifyBrokenComponentSelectionChanged();
            CommitSnapshotAfterEdit(EditorStrings.UndoLabelEdit, false);
        }

        // ── Active transform proxies (character-click) ─────────────────────────

        public double ActiveTransformPosX
        {
            // Reads the first applicable target in order: broken component, then the selected text
            // range's offset, then the clip's PositionX.
            get
            {
                var broken = SelectedBrokenComponent;
                if (broken != null) return broken.PositionX;
                return IsSelectedTextTransformActive ? SelectedTextOffsetX : PositionX;
            }
            set
            {
                // Component positions are rounded to two decimals, so 12.3456 is stored as 12.35.
                // The change is raised here because component properties are not routed through
                // the OnPropertyChanged switch.
                var broken = SelectedBrokenComponent;
                if (broken is not null)
                {
                    var gc = TargetClip?.GraphicData;
                    if (gc is not null)
                    {
                        broken.PositionX = Math.Round(value, 2);
                        gc.NotifyBrokenComponentsChanged();
                        RequestGraphicRedraw?.Invoke();
                        OnPropertyChanged(nameof(ActiveTransformPosX));
                        return;
                    }
                }
                // The other targets are set unrounded. Their own change notifications reach this
                // proxy through the OnPropertyChanged override.
                if (IsSelectedTextTransformActive) SelectedTextOffsetX = value;
                else                               PositionX = value;
            }
        }

        public double ActiveTransformPosY
        {
            get
            {
                // Follows the same three-way routing as ActiveTransformPosX, for the Y axis.
                var broken = SelectedBrokenComponent;
                if (broken != null) return broken.PositionY;
                return IsSelectedTextTransformActive ? SelectedTextOffsetY : PositionY;
            }
            set
            {
                var broken = SelectedBrokenComponent;
                if (broken is not null)
                {
                    var gc = TargetClip?.GraphicData;
                    if (gc is not null)
                    {
                        // Rounded to two decimals like X before the component change is broadcast
                        // and redrawn.
                        broken.PositionY = Math.Round(value, 2);
                        gc.NotifyBrokenComponentsChanged();
                        RequestGraphicRedraw?.Invoke();
                        OnPropertyChanged(nameof(ActiveTransformPosY));
                        return;
                    }
                }
                if (IsSelectedTextTransformActive) SelectedTextOffsetY = value;
                else                               PositionY = value;
            }
        }

        /// <summary>
        /// For the whole clip this reads ScaleX, not Scale, so the proxy follows the X axis when
        /// scaling is non-uniform.
        /// </summary>
        public double ActiveTransformScale
        {
            get
            {
                var broken = SelectedBrokenComponent;
                if (broken != null) return broken.Scale;
                return IsSelectedTextTransformActive ? SelectedTextScale : ScaleX;
            }
            set
            {
                var broken = SelectedBrokenComponent;
                if (broken is not null)
                {
                    var gc = TargetClip?.GraphicData;
                    if (gc is not null)
                    {
                        // Component scale is rounded to three decimals, then clamped between
                        // MinScaleValue and 10, so 12.34567 is stored as 10.
                        broken.Scale = Math.Clamp(Math.Round(value, 3), MinScaleValue, 10.0);
                        gc.NotifyBrokenComponentsChanged();
                        RequestGraphicRedraw?.Invoke();
                        OnPropertyChanged(nameof(ActiveTransformScale));
                        return;
                    }
                }
                // Selected text is clamped but not rounded. The whole clip writes both Scale and
                // ScaleX with no clamp here, which keeps the uniform and X values equal.
                if (IsSelectedTextTransformActive) SelectedTextScale = Math.Clamp(value, MinScaleValue, 10.0);
                else { Scale = value; ScaleX = value; }
            }
        }


        /// <summary>
        /// Routes rotation the same way as the position and scale proxies.
        /// </summary>
        public double ActiveTransformRotation
        {
            get
            {
                var broken = SelectedBrokenComponent;
                if (broken != null) return broken.Rotation;
                return IsSelectedTextTransformActive ? SelectedTextRotation : Rotation;
            }
            set
            {
                var broken = SelectedBrokenComponent;
                if (broken is not null)
                {
                    var gc = TargetClip?.GraphicData;
                    if (gc is not null)
                    {
                        // Component rotation is rounded to one decimal, so 45.67 is stored as
                        // 45.7.
                        broken.Rotation = Math.Round(value, 1);
                        gc.NotifyBrokenComponentsChanged();
                        RequestGraphicRedraw?.Invoke();
                        OnPropertyChanged(nameof(ActiveTransformRotation));
                        return;
                    }
                }
                if (IsSelectedTextTransformActive) SelectedTextRotation = value;
                else                               Rotation = value;
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // The base class raises first, so bindings see the backing property before the
            // dependent proxies. Raising a proxy re-enters this method but matches no case label,
            // so the recursion stops there.
            base.OnPropertyChanged(e);
            switch (e.PropertyName)
            {
                case nameof(PositionX):
                case nameof(SelectedTextOffsetX):
                    OnPropertyChanged(nameof(ActiveTransformPosX)); break;
                case nameof(PositionY):
                case nameof(SelectedTextOffsetY):
                    OnPropertyChanged(nameof(ActiveTransformPosY)); break;
                case nameof(ScaleX):
                case nameof(SelectedTextScale):
                    OnPropertyChanged(nameof(ActiveTransformScale)); break;
                case nameof(Rotation):
                case nameof(SelectedTextRotation):
                    OnPropertyChanged(nameof(ActiveTransformRotation)); break;
                // A new target clip can change every text-dependent value: component selection,
                // text, break/join availability and all four transform proxies.
                case nameof(TargetClip):
                    OnPropertyChanged(nameof(SelectedBrokenComponent));
                    OnPropertyChanged(nameof(ActiveTextContent));
                    OnPropertyChanged(nameof(BrokenTextDisplay));
                    OnPropertyChanged(nameof(CanBreakSelectedText));
                    BreakTextCommand.NotifyCanExecuteChanged();
                    JoinTextCommand.NotifyCanExecuteChanged();
                    OnPropertyChanged(nameof(SelectedBrokenComponent));
                    OnPropertyChanged(nameof(IsSelectedTextTransformActive));
                    OnPropertyChanged(nameof(ActiveTransformPosX));
                    OnPropertyChanged(nameof(ActiveTransformPosY));
                    OnPropertyChanged(nameof(ActiveTransformScale));
                    OnPropertyChanged(nameof(ActiveTransformRotation));
                    break;
                // Tab, text-clip and range-selection changes alter which target the proxies route
                // to, so the selection and all four proxies are refreshed.
                case nameof(SelectedTab):
                case nameof(IsTextClipSelected):
                case nameof(HasTextSelection):
                    OnPropertyChanged(nameof(SelectedBrokenComponent));
                    OnPropertyChanged(nameof(IsSelectedTextTransformActive));
                    OnPropertyChanged(nameof(ActiveTransformPosX));
                    OnPropertyChanged(nameof(ActiveTransformPosY));
                    OnPropertyChanged(nameof(ActiveTransformScale));
                    OnPropertyChanged(nameof(ActiveTransformRotation));
                    break;
            }
        }

        // ── 3D Space Mode (Camera vs Layer) ──

        /// <summary>True when the selected clip is an Adjustment Clip (Camera space mode).</summary>
        public bool IsCameraSpaceMode => TargetClip?.IsAdjustmentClip ?? false;

        /// <summary>True when a clip is selected and it is not an Adjustment Clip.</summary>
        public bool IsLayerSpaceMode => TargetClip is not null && !TargetClip.IsAdjustmentClip;

        // ── Slider range limit dependent props ──
        public double Space3DDepthMin    => -Math.Max(100, Math.Abs(Space3DDepthRangeLimit));
        /// <summary>
        /// The 3D-space ranges use the same magnitude-with-floor rule as the clip transform
        /// sliders. Depth, position Y and position Z have a floor of 100, while position X has a
        /// floor of 10.
        /// </summary>
        public double Space3DDepthMax    =>  Math.Max(100, Math.Abs(Space3DDepthRangeLimit));
        /// <summary>
        /// Unlike the clip scale sliders, 3D-space scale may reach 0.0, and its maximum is never
        /// below 1.1.
        /// </summary>
        public double Space3DScaleMin    =>  0.0;
        public double Space3DScaleMax    =>  Math.Max(1.1, Math.Abs(Space3DScaleRangeLimit));
        public double Space3DPosXMin     => -Math.Max(10, Math.Abs(Space3DPosXRangeLimit));
        public double Space3DPosXMax     =>  Math.Max(10, Math.Abs(Space3DPosXRangeLimit));
        public double Space3DPosYMin     => -Math.Max(100, Math.Abs(Space3DPosYRangeLimit));
        public double Space3DPosYMax     =>  Math.Max(100, Math.Abs(Space3DPosYRangeLimit));
        public double Space3DPosZMin     => -Math.Max(100, Math.Abs(Space3DPosZRangeLimit));
        public double Space3DPosZMax     =>  Math.Max(100, Math.Abs(Space3DPosZRangeLimit));
        /// <summary>
        /// The 3D-space rotation ranges share the floor of 10 used by the clip rotation sliders.
        /// </summary>
        public double Space3DRotationXMin => -Math.Max(10, Math.Abs(Space3DRotationXRangeLimit));
        public double Space3DRotationXMax =>  Math.Max(10, Math.Abs(Space3DRotationXRangeLimit));
        public double Space3DRotationYMin => -Math.Max(10, Math.Abs(Space3DRotationYRangeLimit));
        public double Space3DRotationYMax =>  Math.Max(10, Math.Abs(Space3DRotationYRangeLimit));
        public double Space3DRotationZMin => -Math.Max(10, Math.Abs(Space3DRotationZRangeLimit));
        public double Space3DRotationZMax =>  Math.Max(10, Math.Abs(Space3DRotationZRangeLimit));
        /// <summary>
        /// The camera X position range has a floor of 100, so a CameraPosXRangeLimit of 20 still
        /// gives a minimum of -100.
        /// </summary>
        public double CameraPosXMin       => -Math.Max(100, Math.Abs(CameraPosXRangeLimit));
    }
}
