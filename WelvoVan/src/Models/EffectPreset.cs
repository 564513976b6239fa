/*
 * Models a saved effect preset and a named effect chain as plain data with display summaries.
 * EffectPreset keeps numeric and color parameter values in case-insensitive dictionaries keyed by
 * parameter name, alongside optional keyframe and deform tracks. Its summary reports a keyframe
 * count only when the preset is flagged animated and its track actually holds keyframes.
 * EffectsPackage keeps an ordered list of ClipEffect entries and summarizes them by joining their
 * names in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelvoVan.Models
{
    /// <summary>
    /// Holds a saved effect with all its parameter values.
    /// </summary>
    public class EffectPreset
    {
        // -----------------------------------------------------------------------
        // Identity
        // -----------------------------------------------------------------------

        public string Name { get; set; } = string.Empty;
        public string EffectName { get; set; } = string.Empty;
        /// <summary>
        /// The default is taken at construction, so each new instance records the current UTC time
        /// unless it is assigned later.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public bool IsAnimated { get; set; }

        // -----------------------------------------------------------------------
        // Parameter storage
        // ParameterValues[parameterName] = value
        // -----------------------------------------------------------------------

        public Dictionary<string, double> ParameterValues { get; set; }
            = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Assigning a new dictionary replaces the case-insensitive comparer with whatever comparer
        /// that dictionary uses.
        /// </summary>
        public Dictionary<string, string> ColorParameterValues { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string? KeyColorHex { get; set; }

        /// <summary>
        /// Full keyframe track for animated presets.
        /// </summary>
        public EffectKeyframeTrack? KeyframeTrack { get; set; }

        /// <summary>
        /// Deform keyframe track.
        /// </summary>
        public DeformKeyframeTrack? DeformTrack { get; set; }

        /// <summary>Number of keyframes in the track, or 0 when there is none.</summary>
        public int KeyframeCount => KeyframeTrack?.Keyframes?.Count ?? 0;

        public string SummaryText
        {
            get
            {
                // A preset flagged animated whose track is null or empty still reads as static.
                // With 1 keyframe the text is "Blur  •  1 keyframe", and with 3 it is "Blur  •  3
                // keyframes".
                if (IsAnimated && KeyframeCount > 0)
                    return $"{EffectName}  •  {KeyframeCount} keyframe{(KeyframeCount == 1 ? "" : "s")}";
                return $"{EffectName}  •  static";
            }
        }

    }

    // -----------------------------------------------------------------------
    // Effects Package
    // Represents a single named effect chain.
    // -----------------------------------------------------------------------
    public class EffectsPackage
    {
        public string Name { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public List<ClipEffect> Effects { get; set; } = new List<ClipEffect>();

        public string SummaryText
        {
            get
            {
                if (Effects.Count == 0) return "empty";
                // Names keep list order, so two effects A then B give "2 effects: A → B".
                var names = string.Join(" → ", Effects.Select(e => e.Name));
                return $"{Effects.Count} effect{(Effects.Count == 1 ? "" : "s")}: {names}";
            }
        }
    }
}
