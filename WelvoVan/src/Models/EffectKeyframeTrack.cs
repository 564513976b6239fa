/*
 * Keeps an effect's keyframes in an observable collection ordered by time, and blends named
 * numeric and color parameters between them. Every collection change runs a reorder check and then
 * notifies the derived properties, so callers may edit Keyframes directly. AddOrUpdate merges
 * writes within MergeTolerance of an existing keyframe. Sample and SampleColor use the ordering to
 * find the two keyframes around a time and blend them with the earlier one's easing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.ViewModels;
using Q = WelvoVan.Localization.Strings;
namespace WelvoVan.Models;
public class EffectKeyframeTrack : ObservableObject
{
    private bool _enabled = true;
    /// <summary>
    /// Window, in the same units as keyframe Time, inside which AddOrUpdate and RemoveNear treat a
    /// time as hitting an existing keyframe.
    /// </summary>
    public const double MergeTolerance = 0.02;

    private readonly ObservableCollection<EffectKeyframe> _keyframes = [];
    /// <summary>
    /// Set while SortInPlace rebuilds; its Clear and Add calls raise CollectionChanged again, and
    /// this flag stops those nested events from starting another sort.
    /// </summary>
    private bool _isSorting;

    public ObservableCollection<EffectKeyframe> Keyframes => _keyframes;

    public bool HasKeyframes => _keyframes.Count > 0;

    public bool IsAnimated => _keyframes.Count > 1;

    public double FirstKeyframeTime => _keyframes.Count > 0 ? _keyframes.Min(k => k.Time) : 0;

    public double LastKeyframeTime => _keyframes.Count > 0 ? _keyframes.Max(k => k.Time) : 0;

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value, nameof(Enabled));
    }

    public EffectKeyframeTrack()
    {
        _keyframes.CollectionChanged += OnKeyframesCollectionChanged;
    }

    private void SortInPlace()
    {
        if (_isSorting || _keyframes.Count < 2) return;
        _isSorting = true;
        try
        {
            var sorted = _keyframes.OrderBy(k => k.Time).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                // Stops at the first object out of sorted order and rebuilds once; an already
                // ordered collection is left untouched and raises no extra events.
                if (!ReferenceEquals(sorted[i], _keyframes[i]))
                {
                    _keyframes.Clear();
                    foreach (var k in sorted) _keyframes.Add(k);
                    return;
                }
            }
        }
        finally
        {
            _isSorting = false;
        }
    }

    public EffectKeyframe? KeyframeNear(double time, double tolerance = MergeTolerance)
    {
        // Returns the earliest match because the collection is ordered: with keyframes at 1.00 and
        // 1.03, a query at 1.015 hits both but gets 1.00.
        return _keyframes.FirstOrDefault(k => Math.Abs(k.Time - time) <= tolerance);
    }

    public EffectKeyframe AddOrUpdate(double time, IDictionary<string, double> values, IDictionary<string, string>? colorValues = null, string? easing = null)
    {
        // On a merge the keyframe keeps its own time and every parameter not named in values or
        // colorValues; easing changes only when a non-empty one is given.
        var existing = KeyframeNear(time);
        if (existing != null)
        {
            foreach (var kv in values)
            {
                existing.SetValue(kv.Key, kv.Value);
            }
            if (colorValues != null)
            {
                foreach (var kv in colorValues)
                {
                    existing.SetColor(kv.Key, kv.Value);
                }
            }
            if (!string.IsNullOrEmpty(easing)) existing.Easing = easing;
            return existing;
        }

        // New keyframes are clamped to time 0 or later; the first one on a track defaults to the
        // instant easing and later ones to the smooth easing.
        var kf = new EffectKeyframe
        {
            Time = Math.Max(0, time),
            Easing = easing ?? (_keyframes.Count > 0 ? Q.EasingSmooth : Q.EasingInstant)
        };
        foreach (var kv in values)
        {
            kf.SetValue(kv.Key, kv.Value);
        }
        if (colorValues != null)
        {
            foreach (var kv in colorValues)
            {
                kf.SetColor(kv.Key, kv.Value);
            }
        }
        // Inserted at its time position and not at the end, so the re-sort has nothing to move.
        var index = 0;
        while (index < _keyframes.Count && _keyframes[index].Time <= kf.Time) index++;
        _keyframes.Insert(index, kf);
        return kf;
    }

    public bool RemoveNear(double time, double tolerance = MergeTolerance)
    {
        var existing = KeyframeNear(time, tolerance);
        if (existing == null) return false;
        _keyframes.Remove(existing);
        return true;
    }

    public double Sample(double time, string paramName, double defaultValue = 0)
    {
        if (_keyframes.Count == 0) return defaultValue;
        if (_keyframes.Count == 1) return _keyframes[0].GetValue(paramName, defaultValue);

        // Times before the first or after the last keyframe hold that end's value instead of
        // extrapolating.
        if (time <= _keyframes[0].Time)
        {
            return _keyframes[0].GetValue(paramName, defaultValue);
        }
        if (time >= _keyframes[^1].Time)
        {
            return _keyframes[^1].GetValue(paramName, defaultValue);
        }

        // Finds the last keyframe whose successor is not after time: with keyframes at 0, 2 and 4
        // and time 3, start ends at 1, giving t = 0.5 before easing.
        int start = 0;
        while (start < _keyframes.Count - 1 && _keyframes[start + 1].Time <= time) start++;
        if (start >= _keyframes.Count - 1)
        {
            return _keyframes[^1].GetValue(paramName, defaultValue);
        }

        var from = _keyframes[start];
        var to = _keyframes[start + 1];
        var span = to.Time - from.Time;
        // A near-zero gap jumps to the later value instead of dividing by a tiny span.
        if (span <= 0.000001) return to.GetValue(paramName, defaultValue);

        var t = (time - from.Time) / span;
        var eased = MainViewModel.EvaluateEasing(t, from.Easing);
        var v0 = from.GetValue(paramName, defaultValue);
        var v1 = to.GetValue(paramName, defaultValue);
        return v0 + (v1 - v0) * eased;
    }

    public string SampleColor(double time, string paramName, string defaultValue = "#FFFFFF")
    {
        if (_keyframes.Count == 0) return defaultValue;
        if (_keyframes.Count == 1) return _keyframes[0].GetColor(paramName, defaultValue);

        if (time <= _keyframes[0].Time)
        {
            return _keyframes[0].GetColor(paramName, defaultValue);
        }
        if (time >= _keyframes[^1].Time)
        {
            return _keyframes[^1].GetColor(paramName, defaultValue);
        }

        int start = 0;
        while (start < _keyframes.Count - 1 && _keyframes[start + 1].Time <= time) start++;
        if (start >= _keyframes.Count - 1)
        {
            return _keyframes[^1].GetColor(paramName, defaultValue);
        }

        var from = _keyframes[start];
        var to = _keyframes[start + 1];
        
        var c0Hex = from.GetColor(paramName, defaultValue);
        var c1Hex = to.GetColor(paramName, defaultValue);
        
        if (string.IsNullOrEmpty(c0Hex) || string.IsNullOrEmpty(c1Hex))
        {
            return c0Hex ?? c1Hex ?? defaultValue;
        }

        try
        {
            // Parsing uses WPF's ColorConverter; a string it cannot read throws, and the catch
            // returns the earlier keyframe's string unchanged.
            var color0 = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c0Hex)!;
            var color1 = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c1Hex)!;
            
            var span = to.Time - from.Time;
            var t = span <= 0.000001 ? 1.0 : (time - from.Time) / span;
            var eased = MainViewModel.EvaluateEasing(t, from.Easing);
            
            // Channels blend separately, are rounded and clamped to a byte, and are written as
            // #RRGGBB: red from 0 to 255 at eased 0.5 gives 127.5, rounded to 128.
            var r = (byte)Math.Clamp(Math.Round(color0.R + (color1.R - color0.R) * eased), 0, 255);
            var g = (byte)Math.Clamp(Math.Round(color0.G + (color1.G - color0.G) * eased), 0, 255);
            var b = (byte)Math.Clamp(Math.Round(color0.B + (color1.B - color0.B) * eased), 0, 255);
            
            return $"#{r:X2}{g:X2}{b:X2}";
        }
        catch
        {
            return c0Hex;
        }
    }

    /// <summary>
    /// Clones each keyframe, so edits to the copy leave this track unchanged.
    /// </summary>
    public EffectKeyframeTrack Clone()
    {
        var clone = new EffectKeyframeTrack
        {
            Enabled = Enabled
        };
        foreach (var k in _keyframes)
        {
            clone.Keyframes.Add(k.Clone());
        }
        return clone;
    }

    private void OnKeyframesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        SortInPlace();
        OnPropertyChanged(nameof(HasKeyframes));
        OnPropertyChanged(nameof(IsAnimated));
        OnPropertyChanged(nameof(FirstKeyframeTime));
        OnPropertyChanged(nameof(LastKeyframeTime));
    }
}
