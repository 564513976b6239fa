/*
 * Plain settable data classes carry camera, layer and message state for a 3D space view, with
 * per-property defaults. Camera3DData and Space3DCameraPayload hold overlapping camera fields
 * under partly different names and defaults. Each message class presets a Type string naming its
 * kind. None of these classes contain logic, and no value is range-checked here.
 */
using System;

namespace WelvoVan.Services
{
    /// <summary>
    /// Camera defaults: Z 800 with focus distance also 800, field of view 60, focal length 50 and
    /// blur 2.8, with blur and light changes enabled.
    /// </summary>
    public class Camera3DData
    {
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double PosZ { get; set; } = 800;
        public double Pitch { get; set; }
        public double Yaw { get; set; }
        public double Roll { get; set; }
        public double ScenePitch { get; set; }
        public double SceneYaw { get; set; }
        public double SceneRoll { get; set; }
        public double Fov { get; set; } = 60;
        public double FocalLength { get; set; } = 50;
        public double AnchorPoint { get; set; }
        public bool HasCamera3D { get; set; }
        public bool IsAdjustmentSelected { get; set; }
        public bool AutoCenter { get; set; }
        public bool DofEnabled { get; set; }
        public double FocusDistance { get; set; } = 800;
        public double BlurAmount { get; set; } = 2.8;
        public bool ChangeBlur { get; set; } = true;
        public bool ChangeLight { get; set; } = true;
    }

    /// <summary>
    /// Per-layer 3D placement and content. The defaults give a 1920 by 1080 image at scale 1 and
    /// full opacity, and unset strings are empty or null.
    /// </summary>
    public class Layer3DData
    {
        public string Id { get; set; } = string.Empty;
        public int TrackIndex { get; set; }
        public double DepthZ { get; set; }
        public double Scale { get; set; } = 1.0;
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double RotX { get; set; }
        public double RotY { get; set; }
        public double RotZ { get; set; }
        public double Opacity { get; set; } = 1.0;
        public double Width { get; set; } = 1920;
        public double Height { get; set; } = 1080;
        public string Type { get; set; } = "image";
        public string? SourceUri { get; set; }
        public double VideoOffset { get; set; }
        public bool IsPlaying { get; set; }
        public bool IsSelected { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Base position and scale are kept apart from PosX, PosY and Scale. BaseScale starts at
        /// 1.0 like Scale, so the two agree until one is set.
        /// </summary>
        public double BasePosX { get; set; }
        public double BasePosY { get; set; }
        public double BaseScale { get; set; } = 1.0;

        /// <summary>
        /// Grafik layer mi (media degil)?
        /// </summary>
        public bool IsGraphic { get; set; }

        /// <summary>Grafik tipi: "text", "shape", "solidcolor", "adjustment" veya null (media).</summary>
        public string? GraphicKind { get; set; }

        // === Grafik-spesifik alanlar ===
        public string? TextContent { get; set; }
        public string? FontFamily { get; set; }
        /// <summary>
        /// FontSize is the only graphic field with a non-zero default. The other graphic fields
        /// start null, false or 0.
        /// </summary>
        public double FontSize { get; set; } = 54;
        public string? FontColor { get; set; }
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public string? TextAlignment { get; set; }
        public string? ShapeType { get; set; }
        public string? ShapeFillColor { get; set; }
        public string? ShapeStrokeColor { get; set; }
        public double ShapeStrokeThickness { get; set; }
        public double ShapeCornerRadius { get; set; }
    }

    /// <summary>
    /// Each message class fixes its Type string at construction, so a new instance already names
    /// its kind. Here Mode starts as front.
    /// </summary>
    public class Space3DViewModeMessage
    {
        public string Type { get; set; } = "setViewMode";
        public string Mode { get; set; } = "front";
    }

    public class Space3DResetCameraMessage
    {
        public string Type { get; set; } = "resetCamera";
    }

    public class Space3DSelectLayerMessage
    {
        public string Type { get; set; } = "selectLayer";
        public string Id { get; set; } = string.Empty;
    }

    /// <summary>
    /// FrameIndex, RequestId and the canvas size default to 0 or empty until set.
    /// </summary>
    public class Space3DCaptureMessage
    {
        public string Type { get; set; } = "capture";
        public int FrameIndex { get; set; }
        public string RequestId { get; set; } = string.Empty;
        public int CanvasW { get; set; }
        public int CanvasH { get; set; }
    }

    /// <summary>
    /// Uses the names FocusDist and Blur where Camera3DData has FocusDistance and BlurAmount, and
    /// lacks AnchorPoint and HasCamera3D. Copying between the two classes therefore needs explicit
    /// field mapping.
    /// </summary>
    public class Space3DCameraPayload
    {
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double PosZ { get; set; } = 800;
        public double Pitch { get; set; }
        public double Yaw { get; set; }
        public double Roll { get; set; }
        public double ScenePitch { get; set; }
        public double SceneYaw { get; set; }
        public double SceneRoll { get; set; }
        /// <summary>
        /// Defaults to 68 rather than the 60 in Camera3DData, so two fresh instances disagree on
        /// field of view.
        /// </summary>
        public double Fov { get; set; } = 68;
        public double FocalLength { get; set; } = 50;
        public bool AutoCenter { get; set; }
        public bool DofEnabled { get; set; }
        public double FocusDist { get; set; } = 800;
        public double Blur { get; set; } = 2.8;
        public bool ChangeBlur { get; set; } = true;
        public bool ChangeLight { get; set; } = true;
        public bool IsAdjustmentSelected { get; set; }
    }
}
