/*
 * Undoable change of the timeline's loop region, holding the in point, out point and region flag
 * both before and after the edit. Execute writes the new triple and Undo the old one, in the order
 * in, out, flag. The Description reads "Clear Loop Region" whenever the new state has no region,
 * regardless of the stored positions.
 */
using System;
using WelvoVan.ViewModels;

namespace WelvoVan.Services
{
    /// <summary>
    /// Undoable snapshot of the timeline's loop region. Used for Set In / Set Out
    /// and Clear edits.
    /// </summary>
    public class SetLoopRegionAction : IUndoableAction
    {
        private readonly TimelineViewModel _timeline;
        private readonly TimeSpan _oldIn;
        private readonly TimeSpan _oldOut;
        private readonly bool _oldHasRegion;
        private readonly TimeSpan _newIn;
        private readonly TimeSpan _newOut;
        private readonly bool _newHasRegion;

        public string Description => _newHasRegion ? "Set Loop Region" : "Clear Loop Region";

        public SetLoopRegionAction(
            TimelineViewModel timeline,
            TimeSpan oldIn, TimeSpan oldOut, bool oldHasRegion,
            TimeSpan newIn, TimeSpan newOut, bool newHasRegion)
        {
            _timeline = timeline;
            _oldIn = oldIn;
            _oldOut = oldOut;
            _oldHasRegion = oldHasRegion;
            _newIn = newIn;
            _newOut = newOut;
            _newHasRegion = newHasRegion;
        }

        public void Execute()
        {
            _timeline.LoopInPosition = _newIn;
            _timeline.LoopOutPosition = _newOut;
            // Positions are assigned even when the new flag is false, so a clear keeps whatever in
            // and out values the caller passed.
            _timeline.HasLoopRegion = _newHasRegion;
        }

        public void Undo()
        {
            _timeline.LoopInPosition = _oldIn;
            _timeline.LoopOutPosition = _oldOut;
            _timeline.HasLoopRegion = _oldHasRegion;
        }
    }
}
