/*
 * Undoable reset of transforms on a set of clips. The constructor copies each clip's position,
 * scale, rotation, opacity, transform bypass flag, motion track and filter into a tuple list.
 * Execute delegates to each clip's ResetTransforms, and Undo writes the copied values back field
 * by field. Both then run the optional change callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    /// <summary>
    /// Snapshot-based undoable action that resets clip transforms and snaps them back.
    /// </summary>
    public class ResetClipTransformAction : IUndoableAction
    {
        private readonly List<(TimelineClip Clip, double PosX, double PosY, double Scale, double Rotation,
            double Opacity, bool TransformBypassed, MotionKeyframeTrack? Motion, string Filter)> _entries;
        private readonly Action? _onChanged;

        public string Description => "Reset Transform";

        public ResetClipTransformAction(IEnumerable<TimelineClip> clips, Action? onChanged = null)
        {
            // The copy is taken when the action is built, so it must be constructed before the
            // reset runs; building it afterwards would record the already reset values.
            _entries = clips.Select(c =>
                (c,
                 c.PositionX,
                 c.PositionY,
                 c.Scale,
                 c.Rotation,
                 c.Opacity,
                 c.IsTransformBypassed,
                 c.MotionTrack,
                 c.Filter
                )
            ).ToList();
            _onChanged = onChanged;
        }

        public void Execute()
        {
            foreach (var e in _entries)
                e.Clip.ResetTransforms();
            _onChanged?.Invoke();
        }

        public void Undo()
        {
            foreach (var e in _entries)
            {
                var (clip, px, py, scale, rot, opacity, bypassed, motion, filter) = e;
                clip.PositionX = px;
                clip.PositionY = py;
                clip.Scale = scale;
                clip.Rotation = rot;
                clip.Opacity = opacity;
                clip.IsTransformBypassed = bypassed;
                clip.MotionTrack = motion;
                clip.NotifyMotionTrackChanged();
                clip.Filter = filter;
            }
            _onChanged?.Invoke();
        }
    }
}
