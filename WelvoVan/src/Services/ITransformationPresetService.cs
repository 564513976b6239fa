/*
 * Declares storage for three named collections: transformation presets, effect presets and effects
 * packages. Each collection has a read-only list, a change event, a save method, and name-based
 * delete and rename methods that return bool.
 */
using System.Collections.Generic;

namespace WelvoVan.Services;

/// <summary>
/// Persists named transformation presets. See <see cref="Models.TransformationPreset"/>.
/// </summary>
public interface ITransformationPresetService
{
    IReadOnlyList<Models.TransformationPreset> Presets { get; }

    /// <summary>
    /// The event carries no arguments, so listeners must reread Presets to see the new state.
    /// </summary>
    event System.Action? Changed;

    void Save(Models.TransformationPreset preset);
    /// <summary>
    /// Presets are addressed only by name here, so the name serves as the lookup key.
    /// </summary>
    bool Delete(string name);
    bool Rename(string oldName, string newName);

    // ── Effect presets ────────────────────────────────────────────────────────

    IReadOnlyList<Models.EffectPreset> EffectPresets { get; }

    event System.Action? EffectPresetsChanged;

    void SaveEffectPreset(Models.EffectPreset preset);
    bool DeleteEffectPreset(string name);
    bool RenameEffectPreset(string oldName, string newName);

    // ── Packages ──────────────────────────────────────────────────────────────

    IReadOnlyList<Models.EffectsPackage> Packages { get; }

    event System.Action? PackagesChanged;

    void SavePackage(Models.EffectsPackage package);
    bool DeletePackage(string name);
    bool RenamePackage(string oldName, string newName);
}
