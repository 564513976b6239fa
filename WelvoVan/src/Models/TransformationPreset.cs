namespace WelvoVan.Models
{
    /// <summary>
    /// A named transformation preset - a recording of a clip's key frames.
    /// Each key holds normalised times (0-1 relative to clip length) and transform values.
    /// </summary>
    public class TransformationPreset
    {
        public string Name { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Keys are not sorted or validated here; order and TimeFraction range depend on whoever
        /// fills the list.
        /// </summary>
        public List<TransformationPresetKey> Keys { get; set; } = new();
    }

    /// <summary>
    /// A single key frame within a transformation preset.
    /// TimeFraction is 0–1 relative to the source clip length.
    /// </summary>
    public class TransformationPresetKey
    {
        /// <summary>
        /// Multiplying by the target clip length gives absolute time, e.g. 0.25 on an 8 s clip
        /// lands at 2 s.
        /// </summary>
        public double TimeFraction { get; set; }

        public double PositionX { get; set; }
        public double PositionY { get; set; }
        /// <summary>Uniform scale (applied to both X and Y).</summary>
        public double Scale { get; set; } = 1.0;
        public double Rotation { get; set; }

        /// <summary>
        /// These three rotations and the Z fields sit alongside the 2D Rotation and Position
        /// values; nothing here keeps the two sets in step.
        /// </summary>
        public double RotationX { get; set; }
        public double RotationY { get; set; }
        public double RotationZ { get; set; }
        /// <summary>
        /// Defaults to 1.0 like Scale, so a key built without setting it leaves depth unscaled.
        /// </summary>
        public double ScaleZ { get; set; } = 1.0;
        public double PositionZ { get; set; }

        /// <summary>Easing name matching <see cref="TransitionKind.Easings"/> strings.</summary>
        public string Easing { get; set; } = "Ease In-Out";

        // Crop fields
        public double CropLeft { get; set; }
        public double CropTop { get; set; }
        public double CropRight { get; set; }
        public double CropBottom { get; set; }
        public double CropCornerRadius { get; set; }
        public double CropRotation { get; set; }
        public double CropFeather { get; set; }
        /// <summary>
        /// The crop values are stored even when this is false.
        /// </summary>
        public bool HasCrop { get; set; }
    }
}
