/*
 * Holds the per-frame state for the 3D viewport as plain settable properties over private fields,
 * with defaults that give a new message a type tag, a camera object and an empty layer list before
 * any property is assigned.
 */
using System;
using System.Collections.Generic;

namespace WelvoVan.Services
{
    /// <summary>
    /// Frame update message for the 3D viewport. Carries the camera and
    /// per-layer 3D data for the frame at the given time.
    /// </summary>
    public class Space3DUpdateFrameMessage
    {
        /// <summary>
        /// Type is preset through its field, so a newly built message already carries the
        /// frame-update tag unless a caller overwrites it.
        /// </summary>
        public string Type    { get => _type; set => _type = value; }
        public double Time    { get => _time; set => _time = value; }
        public long   FrameToken  { get => _frameToken; set => _frameToken = value; }
        public int    CanvasW     { get => _canvasW; set => _canvasW = value; }
        public int    CanvasH     { get => _canvasH; set => _canvasH = value; }
        public bool   HasCamera3D { get => _hasCamera3D; set => _hasCamera3D = value; }
        public bool   IsAdjustmentSelected { get => _isAdjustmentSelected; set => _isAdjustmentSelected = value; }

        public Space3DCameraPayload             Camera { get => _camera; set => _camera = value; }
        public IReadOnlyList<Layer3DData>       Layers { get => _layers; set => _layers = value; }

        private string _type = "3dUpdateFrame";
        private double _time;
        private long   _frameToken;
        private int    _canvasW;
        private int    _canvasH;
        private bool   _hasCamera3D;
        private bool   _isAdjustmentSelected;
        /// <summary>
        /// Each instance creates its own camera payload, so two default messages never share one
        /// camera object.
        /// </summary>
        private Space3DCameraPayload _camera = new();
        /// <summary>
        /// Layers starts as an empty array rather than null; the setter stores the caller's list
        /// reference as given.
        /// </summary>
        private IReadOnlyList<Layer3DData> _layers = Array.Empty<Layer3DData>();
    }
}
