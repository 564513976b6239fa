using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.ViewModels;

namespace WelvoVan.Models
{
    /// <summary>A single keyframe within an <see cref="EffectTrack"/>: a time, its easing, and the
    /// values (and colors, for color-valued params) the effect is driven by at that time.</summary>
    public class EffectKeyframe : ObservableObject
    {
        private double time;
        private string easing = MainViewModel.EasingLinear;
        /// <summary>
        /// Parameter names match regardless of case, so "Opacity" and "opacity" are the same key.
        /// </summary>
        private Dictionary<string, double> values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> colorValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public double Time
        {
            get => time;
            set => SetProperty(ref time, value);
        }

        /// <summary>The easing toward the next keyframe. Defaults to linear, and falls back to
        /// linear when set to null or whitespace.</summary>
        public string Easing
        {
            get => easing;
            // Null or whitespace becomes linear so interpolation always gets a named easing.
            set => SetProperty(ref easing, string.IsNullOrWhiteSpace(value) ? MainViewModel.EasingLinear : value);
        }

        public Dictionary<string, double> Values
        {
            get => values;
            // Replacing the dictionary keeps whatever comparer the new one has; Clone passes a
            // case-insensitive one.
            set => SetProperty(ref values, value);
        }

        public Dictionary<string, string> ColorValues
        {
            get => colorValues;
            set => SetProperty(ref colorValues, value);
        }

        // Lookups that give back a fallback when the parameter is missing.

        public double GetValue(string paramName, double fallback = 0.0)
        {
            return Values.TryGetValue(paramName, out double val) ? val
                : Values.FirstOrDefault(kv => ClipEffect.ParamKey(kv.Key) == ClipEffect.ParamKey(paramName)) is { Key: not null } m ? m.Value : fallback;
        }

        public void SetValue(string paramName, double val)
        {
            // Overwrites an existing value for the same name instead of throwing on a duplicate.
            Values[paramName] = val;
        }

        public string GetColor(string paramName, string fallback = "#FFFFFF")
        {
            // A missing colour gives white unless the caller passes another fallback.
            return ColorValues.TryGetValue(paramName, out string val) ? val : fallback;
        }

        public void SetColor(string paramName, string hex)
        {
            ColorValues[paramName] = hex;
        }

        /// <summary>
        /// Dictionaries are copied so the clone's values can change independently of this keyframe.
        /// </summary>
        public EffectKeyframe Clone()
        {
            return new EffectKeyframe
            {
                Time = Time,
                Easing = Easing,
                Values = new Dictionary<string, double>(Values, StringComparer.OrdinalIgnoreCase),
                ColorValues = new Dictionary<string, string>(ColorValues, StringComparer.OrdinalIgnoreCase)
            };
        }
    }
}
