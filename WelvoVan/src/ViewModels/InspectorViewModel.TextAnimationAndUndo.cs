namespace WelvoVan.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text.Json;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;
    using System.Windows.Input;
    using System.Windows.Threading;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using WelvoVan.Media;
    using WelvoVan.Models;
    using WelvoVan;
    using WelvoVan.Services;
    using DrawingColor = System.Drawing.Color;

    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        ///     Toggle Out animation selection.
        /// </summary>
        [RelayCommand]
        public void ToggleOutAnimation()
        {
            this.IsOutAnimationSelected = !this.IsOutAnimationSelected;
        }

        [RelayCommand]
        public void ApplyTextAnimationPreset(string? presetName)
        {
            // A null or empty preset leaves both animation types unchanged.
            if (string.IsNullOrEmpty(presetName))
            {
                return;
            }

            // Ensure at least one side (In / Out) is selected; default to In.
            if (!this.IsInAnimationSelected && !this.IsOutAnimationSelected)
            {
                this.IsInAnimationSelected = true;
            }

            // Apply the chosen preset to all active sides.
            if (this.IsInAnimationSelected)
            {
                this.AnimationType = presetName;
            }

            // With both sides selected, the same preset is applied to entry and exit.
            if (this.IsOutAnimationSelected)
            {
                this.AnimationExitType = presetName;
            }

            // Propagate changes to the currently selected graphic clip (if any).
            this.UpdateSelectedGraphicIfAny();

            // Notify so the UI can refresh.
            this.OnPropertyChanged(q.ahb.thl());
            this.OnPropertyChanged(q.ahb.thm());
        }

        [RelayCommand]
        public void SelectTextAnimationCategory(string? category)
        {
            // A blank category falls back to the default category, which shows the full preset
            // list.
            if (string.IsNullOrWhiteSpace(category))
            {
                category = q.ahb.vwx();
            }

            this.SelectedTextAnimationCategory = category;
        }

        public static string GetCategoryForPreset(string preset)
        {
            // A preset not listed in any group maps to the default category.
            return preset switch
            {
                _ when preset == q.ahb.vrb() || preset == q.ahb.vrc() || preset == q.ahb.vrd() || preset == q.ahb.vre()
                    || preset == q.ahb.vxa() || preset == q.ahb.vxc() || preset == q.ahb.vxd() || preset == q.ahb.vxf()
                    || preset == q.ahb.vxi() => q.ahb.vxx(),
                _ when preset == q.ahb.vwy() || preset == q.ahb.vwz() || preset == q.ahb.vxg() || preset == q.ahb.vxj()
                    || preset == q.ahb.vxk() || preset == q.ahb.vxl() || preset == q.ahb.vxm() || preset == q.ahb.vxp() => q.ahb.vxy(),
                _ when preset == q.ahb.vbu() || preset == q.ahb.vxb() || preset == q.ahb.vxe() || preset == q.ahb.vbt()
                    || preset == q.ahb.vbr() || preset == q.ahb.vxr() || preset == q.ahb.vbw() || preset == q.ahb.uhq() => q.ahb.vxz(),
                _ when preset == q.ahb.vbz() || preset == q.ahb.vxh() || preset == q.ahb.vxn() || preset == q.ahb.vxo()
                    || preset == q.ahb.vxq() || preset == q.ahb.vxs() || preset == q.ahb.vxt() || preset == q.ahb.vxu()
                    || preset == q.ahb.vxv() || preset == q.ahb.vxw() => q.ahb.vya(),
                _ => q.ahb.vwx()
            };
        }

        public string[] TextAnimationPresets
            => !string.IsNullOrEmpty(this.SelectedTextAnimationCategory) && this.SelectedTextAnimationCategory != q.ahb.vwx()
                ? AllTextAnimationPresets.Where(p => p == q.ahb.vex() || GetCategoryForPreset(p) == this.SelectedTextAnimationCategory).ToArray()
                : AllTextAnimationPresets;

        public bool IsTypingModeCharacters
        {
            get => this.TypingMode == q.ahb.vbm();
            // Setting false does nothing; the mode changes only when another mode's flag is set
            // true, which suits radio-button binding.
            set
            {
                if (value)
                {
                    this.TypingMode = q.ahb.vbm();
                }
            }
        }

        public bool IsTypingModeWords
        {
            get => this.TypingMode == q.ahb.vbq();
            set
            {
                if (value)
                {
                    this.TypingMode = q.ahb.vbq();
                }
            }
        }

        public bool IsTypingModeLines
        {
            get => this.TypingMode == q.ahb.vbn();
            set
            {
                if (value)
                {
                    this.TypingMode = q.ahb.vbn();
                }
            }
        }

        public bool IsTypingAnimationSelected
        {
            // An empty type or the one excluded value counts as no typing animation.
            get => !string.IsNullOrEmpty(this.AnimationType) && this.AnimationType != q.ahb.vex();
        }

        /// <summary>Gets whether the selected shape type is Box (for showing corner radius).</summary>
        public bool IsShapeBox => this.ShapeType == GraphicShapeType.Box;

        public ObservableCollection<string> AvailableFonts => this._availableFonts;
        public IUndoRedoService? UndoRedoService
        {
            get => this._undoService;
            set => this._undoService = value;
        }

        /// <summary>True while a knob/slider drag is in progress; used to record one undo for the whole drag.</summary>
        public bool IsSliderDragging => this._isSliderDragging;

        /// <summary>Capture snapshot of the clip(s) about to be modified (call before applying changes).</summary>
        public void RecordSnapshotBeforeEdit()
        {
            foreach (var clip in this.GetClipsToEdit())
            {
                if (clip is null)
                {
                    continue;
                }

                // A clip already in the map keeps its first snapshot, so repeated drag-start calls
                // during one drag never move the "before" state forward; undo returns to the value
                // from before the drag began.
                if (!this._clipSnapshots.ContainsKey(clip))
                {
                    this._clipSnapshots[clip] = ClipSnapshot.Capture(clip);
                }
            }
        }

        /// <summary>After modification, create undo actions comparing current state to snapshot(s) and clear.</summary>
        /// <remarks>Every commit is its own undo step and raises no event of its own, which is what the
        /// coalesce, raiseClipEdited and captureSnapshotAfter flags of the callers ask for.</remarks>
        public void CommitSnapshotAfterEdit(string description = "Modify Clip", bool force = false, bool coalesce = false,
            bool coalesceTransformRecords = false, bool raiseClipEdited = false, bool captureSnapshotAfter = true,
            IEnumerable<IUndoableAction>? withActions = null)
        {
            // With no undo service the captured snapshots are dropped rather than kept, so a later
            // commit cannot pair them with unrelated changes.
            if (this.UndoRedoService == null || this._clipSnapshots.Count == 0)
            {
                this._clipSnapshots.Clear();
                return;
            }

            // While a slider/knob is actively dragging, defer the snapshot commit until the drag ends.
            // This avoids creating an undo entry for every slider value change and instead records
            // just one entry when the drag is released. If a drag interaction never
            // generates DragCompleted (e.g. a click on the knob), the safety timer will commit the
            // snapshot after a short period so the change is still undoable.
            if (!force && this._isSliderDragging)
            {
                this.EnsureSliderCommitTimer();
                return;
            }

            // Actions the edit made beside the snapshots (e.g. a media swap) are undone in the same step.
            var actions = new List<IUndoableAction>(withActions ?? []);
            foreach (var pair in this._clipSnapshots)
            {
                var clip = pair.Key;
                var before = pair.Value;
                var after = ClipSnapshot.Capture(clip);
                // The callback runs on undo and redo so the timeline and selection state refresh
                // after the clip state is swapped.
                actions.Add(new ModifyClipFullStateAction(clip, before, after, () =>
                {
                    this._timelineViewModel.NotifyClipModified();
                    this._requestPreviewUpdate();
                    this.UpdateSelectionState();
                }, description));
            }

            // The map is cleared before recording, so the next edit always starts with fresh
            // before-snapshots even if recording throws.
            this._clipSnapshots.Clear();
            // Reset the undo description after using it
            this._pendingEditDescription = q.ahb.vyb();

            if (actions.Count == 0)
            {
                return;
            }

            // Single action (e.g. one clip) as-is; multiple actions (e.g. 3 clips) as compound so one undo reverts all.
            IUndoableAction toRecord = actions.Count == 1
                ? actions[0]
                : new CompoundAction(actions, description);
            this.UndoRedoService.Record(toRecord);
        }

        /// <summary>Called when any slider thumb drag ends (thumb released).</summary>
        public void ResetSliderDragging()
        {
            this._isSliderDragging = false;
            this._sliderCommitTimer?.Stop();
        }

        public void OnSliderDragStart()
        {
            // Don't record operations while timeline is playing
            if (this._timelineViewModel?.IsPlaying == true)
            {
                return;
            }

            // Only the first start of a drag captures snapshots; later starts only restart the
            // settle timer.
            if (!this._isSliderDragging)
            {
                this._isSliderDragging = true;
                this.RecordSnapshotBeforeEdit();
            }

            this.EnsureSliderCommitTimer();
        }

        public void BeginEdit(string description)
        {
            this._pendingEditDescription = description;
            // The description stored here is the one the settle timer commits with; a normal drag
            // end passes its own description instead.
            this.OnSliderDragStart();
        }

        public void OnSliderDragEnd(string description = "Modify Clip")
        {
            this._isSliderDragging = false;
            this._previewUpdateThrottler?.FlushImmediately();
            // force: true is needed because the commit skips itself while a drag flag is set;
            // clearing the flag first keeps the two paths consistent, and the flush before it
            // pushes pending value writes into the clips so the after-snapshot sees the final
            // values.
            this.CommitSnapshotAfterEdit(description, force: true);
            this._sliderCommitTimer?.Stop();
        }

        /// <summary>
        /// The timer is created once and reused; each call pushes the commit back by the full
        /// interval, so a drag with ticks every few tens of ms never commits partway through.
        /// </summary>
        private void EnsureSliderCommitTimer()
        {
            if (this._sliderCommitTimer == null)
            {
                // Timer that waits for the drag to "settle" and then commits a single
                // undo entry. Each mouse movement generates lots of PropertyChanged
                // notifications on Slider; we don't want undo actions recorded for each.
                this._sliderCommitTimer = new DispatcherTimer
                {
                    // Long enough for a continuous drag (tens of ms per tick) to finish
                    // without triggering intermediate commits, but short enough that
                    // subsequent actions are still undone as a separate step.
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                this._sliderCommitTimer.Tick += (_, _) =>
                {
                    // Stopping first makes the timer fire only once per settle period.
                    this._sliderCommitTimer!.Stop();
                    this._previewUpdateThrottler?.FlushImmediately();
                    // The check skips a commit when the drag end already committed and cleared the
                    // map.
                    if (this._clipSnapshots.Count > 0)
                    {
                        this.CommitSnapshotAfterEdit(this._pendingEditDescription, force: true);
                    }
                };
            }

            // Restart timer each time so the undo entry
            // is recorded at the end of the drag, not for every mouse move.
            this._sliderCommitTimer.Stop();
            this._sliderCommitTimer.Start();
        }

        // Handle drag-start when a slider's thumb is pressed
        private void OnAnySliderDragStarted(Slider? slider)
        {
            if (!IsInspectorSlider(slider))
            {
                return;
            }

            this.OnSliderDragStart();
        }

        // Handle drag-end when a slider's thumb is released
        private void OnAnySliderDragEnded(Slider? slider)
        {
            if (!IsInspectorSlider(slider))
            {
                return;
            }

            this.OnSliderDragEnd(q.ahb.vyb());
        }

        private static bool IsInspectorSlider(Slider? slider)
        {
            // The tree walk is wrapped so any failure while walking the tree counts as "not an
            // inspector slider".
            try
            {
                DependencyObject? current = slider;
                while (current != null)
                {
                    // A slider counts when any ancestor has this view model type as its
                    // DataContext, so sliders under other panels do not start or end undo grouping
                    // here.
                    if (current is FrameworkElement fe && fe.DataContext is InspectorViewModel)
                    {
                        return true;
                    }
                    // GetParent for the visual tree only accepts visuals; other elements fall back
                    // to the logical parent.
                    current = current is Visual || current is Visual3D
                        ? VisualTreeHelper.GetParent(current)
                        : LogicalTreeHelper.GetParent(current);
                }
            }
            catch { }

            return false;
        }
    }
}
