/*
 * Keeps the editor's effect definitions as a list of factory delegates and builds new ClipEffect
 * objects on demand. The static constructor fills the list through RefreshCatalog, which calls
 * AddDefinition once per effect. Each call stores a closure that builds a ClipEffect, clones the
 * template parameters into it and runs any setup specific to that effect. GetAllAvailableEffects
 * runs every factory, and the category filters and EffectsByCategory work on its result.
 * CreateEffect walks the factories itself, first by exact name and then through groups of aliases.
 * Registration order is the only shared state: it fixes the listing order and decides which entry
 * an alias resolves to.
 */
using System.Collections.Generic;
using System.Linq;
using q;

namespace WelvoVan.Models
{
    /// <summary>
    /// This is the single registry of effect definitions. It maps display and history names to
    /// freshly built ClipEffect instances with default parameter values.
    /// </summary>
    public static partial class ClipEffectCatalog
    {
        /// <summary>
        /// Factories are stored in registration order. Every lookup and listing walks this list in
        /// that order.
        /// </summary>
        private static readonly List<System.Func<ClipEffect>> _effectFactories = new();

        /// <summary>
        /// C# runs the field initializer above before this body, so the list exists when
        /// RefreshCatalog adds to it. The runtime runs this constructor once, before the first use
        /// of any static member, so every public method here sees a filled list.
        /// </summary>
        static ClipEffectCatalog()
        {
            // Registration only stores closures. No ClipEffect is built at this point, so building
            // and cloning parameters happens on each later read, not at start-up.
            RefreshCatalog();
        }

        /// <summary>
        /// The returned list is new on each call and holds new effects, so callers may sort, remove
        /// or edit entries without changing the catalog. The four category filters and
        /// EffectsByCategory all start from this method, so they share its order and its rebuild
        /// guard.
        /// </summary>
        public static List<ClipEffect> GetAllAvailableEffects()
        {
            // The static constructor already fills the list. This guard rebuilds it only if it was
            // found empty, so an empty catalog is never returned while definitions exist.
            if (_effectFactories.Count == 0)
            {
                // A rebuild reruns every AddDefinition call in the same order, so the entries and
                // their order match the start-up catalog.
                RefreshCatalog();
            }
            // Each call builds fresh instances in registration order. That order is the order the
            // effect lists show.
            return _effectFactories.Select(f => f()).ToList();
        }

        /// <summary>
        /// Every effect is built before filtering, so this call costs as much as a full listing.
        /// Where keeps the source order, so the colour list follows registration order: the basic
        /// corrections first, then the colour sliders, the tone tools and the looks such as
        /// colorize.
        /// </summary>
        public static List<ClipEffect> GetColorEffects()
        {
            // Category matching ignores case, the same way name lookups do.
            return GetAllAvailableEffects().Where(e => string.Equals(e.Category, HistoryEffectNames.Color(), System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Only Category is tested here, not SubCategory. The video list therefore mixes the
        /// Filter, Distort and Transform subcategories, for example blur, perspective and crop.
        /// </summary>
        public static List<ClipEffect> GetVideoEffects()
        {
            // The stabilizer entry uses this same category value, so it appears here with the
            // other filters, in the position where it was registered.
            return GetAllAvailableEffects().Where(e => string.Equals(e.Category, HistoryEffectNames.VideoEffect(), System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Every motion registration passes the motion name as both category and subcategory, so
        /// this list and a subcategory filter on the same name would hold the same entries.
        /// </summary>
        public static List<ClipEffect> GetMotionEffects()
        {
            // The order is slide in, slide out, shake, glitch, wiggle, pop in, pop out and strobe,
            // as registered.
            return GetAllAvailableEffects().Where(e => string.Equals(e.Category, HistoryEffectNames.Motion(), System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// The audio entries also repeat the category as their subcategory. This filter runs the
        /// same full build as the others before keeping only those entries.
        /// </summary>
        public static List<ClipEffect> GetAudioEffects()
        {
            // Reverb comes first and normalize last, following the registration order of the audio
            // block.
            return GetAllAvailableEffects().Where(e => string.Equals(e.Category, HistoryEffectNames.Audio(), System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// This is a public constant that callers can compare against. The lookup code itself uses
        /// the HistoryEffectNames value instead.
        /// </summary>
        public const string TransformationEffectName = "Transformation";

        /// <summary>
        /// The result comes from the first stage that finds an entry: first an exact,
        /// case-insensitive match on the effect name, then the alias groups, tested from top to
        /// bottom. Every branch returns a new instance. For example, an unknown name builds one
        /// effect per registration in the exact pass, matches no alias group, and ends with null.
        /// </summary>
        public static ClipEffect? CreateEffect(string name)
        {
            // This runs every factory until a name matches, so each lookup builds throwaway
            // effects. The match ignores case, so "blur" and "Blur" give the same effect. An exact
            // catalog name always wins over the alias branches below.
            var effect = _effectFactories.Select(f => f()).FirstOrDefault(e => string.Equals(e.Name, name, System.StringComparison.OrdinalIgnoreCase));
            // On this path the returned effect keeps the name as the catalog spells it, whatever
            // casing the caller used. None of the alias-specific steps below run.
            if (effect != null) return effect;

            // Older or alternate names from saved projects or history resolve to the current
            // chroma key definition. Each alias block falls through to the next one if its target
            // is missing, and the method ends with null.
            if (string.Equals(name, HistoryEffectNames.ChromaKey(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.ChromaKeyLegacyName(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.ChromaKeyAlternateName(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.ChromaKeyShortName(), System.StringComparison.OrdinalIgnoreCase))
            {
                // The search starts again from the first factory. Effects built before the chroma
                // key entry are discarded, and the walk stops at the first match.
                var catEffect = _effectFactories.Select(f => f()).FirstOrDefault(e => string.Equals(e.Name, HistoryEffectNames.ChromaKey(), System.StringComparison.OrdinalIgnoreCase));
                // The returned copy carries the catalog's chroma key name, so a project saved
                // after this load stores the current name, not the alias it was opened with.
                if (catEffect != null) return catEffect;
            }

            // A request for trim is served by the crop effect. The returned copy keeps the crop
            // name.
            if (string.Equals(name, HistoryEffectNames.Crop(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.Trim(), System.StringComparison.OrdinalIgnoreCase))
            {
                // A request under the trim name gets the crop entry's full parameter set, which
                // holds the four edges, corner radius, rotation and feather, all at their
                // defaults.
                var catEffect = _effectFactories.Select(f => f()).FirstOrDefault(e => string.Equals(e.Name, HistoryEffectNames.Crop(), System.StringComparison.OrdinalIgnoreCase));
                // If no crop entry exists, the trim request goes on through the later groups. None
                // of them list the trim name, so the method returns null.
                if (catEffect != null) return catEffect;
            }

            // The perspective 3D name belongs to this group, not to the perspective group further
            // down, so it resolves to the 3D transform entry.
            if (string.Equals(name, HistoryEffectNames.Rotate3D(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.Transform3D(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.Perspective3D(), System.StringComparison.OrdinalIgnoreCase))
            {
                // Either 3D name is accepted as the target. This keeps lookups working if the
                // catalog entry is registered under the rotate name instead of the transform name.
                var catEffect = _effectFactories.Select(f => f()).FirstOrDefault(e =>
                    string.Equals(e.Name, HistoryEffectNames.Transform3D(), System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, HistoryEffectNames.Rotate3D(), System.StringComparison.OrdinalIgnoreCase));
                // RefreshCatalog registers the transform 3D name and not the rotate name, so this
                // lookup returns the entry with the depth and three rotation parameters.
                if (catEffect != null) return catEffect;
            }

            // Both the transform and transformation names lead to the single transformation
            // definition.
            if (string.Equals(name, HistoryEffectNames.Transform(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.Transformation(), System.StringComparison.OrdinalIgnoreCase))
            {
                // The lookup compares against the HistoryEffectNames value, not the public
                // constant declared above, so it follows that method's value.
                var catEffect = _effectFactories.Select(f => f()).FirstOrDefault(e => string.Equals(e.Name, HistoryEffectNames.Transformation(), System.StringComparison.OrdinalIgnoreCase));
                // On this path the factory's visibility setup has run once and the call below runs
                // it a second time on the same copy.
                if (catEffect != null)
                {
                    // The factory already calls this. The repeat is harmless, because the
                    // visibility is derived from the parameters this copy already holds.
                    catEffect.UpdateTransformationVisibility();
                    // The copy keeps the catalog's transformation name, so both accepted spellings
                    // come back under one name.
                    return catEffect;
                }
            }

            // Old and alternate perspective names map to the current perspective entry. The name
            // the caller asked for is not kept.
            if (string.Equals(name, HistoryEffectNames.PerspectiveLegacyName(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.PerspectiveAlternateName(), System.StringComparison.OrdinalIgnoreCase))
            {
                // The result is the current perspective entry, with all of its tilt, scale,
                // corner, offset and margin parameters at their defaults.
                var catEffect = _effectFactories.Select(f => f()).FirstOrDefault(e => string.Equals(e.Name, HistoryEffectNames.Perspective(), System.StringComparison.OrdinalIgnoreCase));
                // When the perspective entry is missing, control passes to the sepia group and
                // later groups, which do not list perspective names, so the method returns null.
                if (catEffect != null) return catEffect;
            }

            // Only this group and the invert group below rename the copy they return. Every other
            // alias group returns the catalog's name.
            if (string.Equals(name, HistoryEffectNames.Sepia(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.SepiaTone(), System.StringComparison.OrdinalIgnoreCase))
            {
                // Both sepia names are catalog entries in different categories, with the same
                // single Strength parameter. This branch is reached only when the exact match
                // above failed, so it mainly serves a different casing or spelling.
                var catEffect = _effectFactories.Select(f => f()).FirstOrDefault(e =>
                    string.Equals(e.Name, HistoryEffectNames.Sepia(), System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, HistoryEffectNames.SepiaTone(), System.StringComparison.OrdinalIgnoreCase));
                // The sepia tone entry is registered in the colour block before the filter sepia,
                // so a walk from the first factory meets the sepia tone entry first.
                if (catEffect != null)
                {
                    // The copy takes the caller's spelling of the name, not the catalog's. A
                    // request under either sepia name gets back an effect named the way it was
                    // asked for, though its parameters come from whichever definition is found
                    // first.
                    catEffect.Name = name;
                    // The renamed copy is not written back to the catalog, so the next call starts
                    // from the registered name again.
                    return catEffect;
                }
            }

            // Because the mask effect has a parameter with the invert name, this group compares
            // effect names only. That parameter is never a target here.
            if (string.Equals(name, HistoryEffectNames.Invert(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.NegativeColor(), System.StringComparison.OrdinalIgnoreCase))
            {
                // The negative colour entry is registered before the filter invert. As in the
                // sepia group, the first match in registration order wins.
                var catEffect = _effectFactories.Select(f => f()).FirstOrDefault(e =>
                    string.Equals(e.Name, HistoryEffectNames.Invert(), System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, HistoryEffectNames.NegativeColor(), System.StringComparison.OrdinalIgnoreCase));
                // Both candidates have one Strength parameter from 0 to 100 that starts at 100.
                // The clip gets the same default whichever entry is picked.
                if (catEffect != null)
                {
                    // As with sepia, the returned copy keeps the requested name. The parameters
                    // come from the first matching definition in catalog order, which is the Color
                    // one.
                    catEffect.Name = name;
                    // After the rename, the copy's Category still belongs to the entry that was
                    // found, so it can carry one name under another category.
                    return catEffect;
                }
            }

            // All outline spellings map to one definition.
            if (string.Equals(name, HistoryEffectNames.OutlineLegacyName(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.Outline(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.OutlineAlternateName(), System.StringComparison.OrdinalIgnoreCase))
            {
                // All three outline spellings reach one definition, with Thickness at 25 and
                // Softness at 10 by default.
                var catEffect = _effectFactories.Select(f => f()).FirstOrDefault(e => string.Equals(e.Name, HistoryEffectNames.Outline(), System.StringComparison.OrdinalIgnoreCase));
                // The returned copy keeps the catalog's outline name, so a saved project written
                // after the lookup no longer holds the old spelling.
                if (catEffect != null) return catEffect;
            }

            // The legacy, alternate and short grain names all resolve to the grain entry.
            if (string.Equals(name, HistoryEffectNames.GrainLegacyName(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.GrainAlternateName(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.GrainShortName(), System.StringComparison.OrdinalIgnoreCase))
            {
                // The grain name itself is not in this condition. A request under it is handled
                // only by the exact match at the top.
                var catEffect = _effectFactories.Select(f => f()).FirstOrDefault(e => string.Equals(e.Name, HistoryEffectNames.Grain(), System.StringComparison.OrdinalIgnoreCase));
                // A grain effect found this way starts with Strength at 100 percent, like one
                // found by its current name.
                if (catEffect != null) return catEffect;
            }

            // The current mask name is listed here too. This is harmless because the exact match
            // above normally catches it first.
            if (string.Equals(name, HistoryEffectNames.Mask(), System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, HistoryEffectNames.MaskLegacyName(), System.StringComparison.OrdinalIgnoreCase))
            {
                // The mask lookup walks from the first factory again and stops at the mask entry,
                // near the end of the video block.
                var catEffect = _effectFactories.Select(f => f()).FirstOrDefault(e => string.Equals(e.Name, HistoryEffectNames.Mask(), System.StringComparison.OrdinalIgnoreCase));
                // The mask copy comes back with Invert off, the default mask colour, and the mask
                // data built by its factory.
                if (catEffect != null)
                {
                    // The factory has already done this once. The call is repeated with the same
                    // false argument, so both paths leave the mask in the same state.
                    catEffect.InitOrLoadMasks(false);
                    // Only this group calls the mask setup before returning. A mask found by the
                    // exact match above has had that setup only once, in its factory.
                    return catEffect;
                }
            }

            // Null means the name is neither a catalog entry nor a known alias. Callers must
            // handle this case.
            return null;
        }

        /// <summary>
        /// This is rebuilt on every read, with fresh effects each time. Grouping uses the exact
        /// Category string, so names that differ only in case would form separate groups. Unlike
        /// the filters above, this grouping does not ignore case.
        /// </summary>
        public static Dictionary<string, List<ClipEffect>> EffectsByCategory =>
            GetAllAvailableEffects()
                .GroupBy(e => e.Category)
                .ToDictionary(g => g.Key, g => g.ToList());

        /// <summary>
        /// The order of registration decides which definition wins when two entries share a name or
        /// an alias target. In the sepia and invert alias lookups, the Color entry comes first.
        /// </summary>
        private static void RefreshCatalog()
        {
            // The list is cleared first, so a rebuild never doubles the entries.
            _effectFactories.Clear();

            // Most tonal sliders are centred on 0 within ±100, so the default leaves the picture
            // unchanged.
            AddDefinition(HistoryEffectNames.Brightness(), HistoryEffectNames.Color(), HistoryEffectNames.BasicCorrection(), HistoryEffectNames.BrightnessDescription(),
                new EffectParameter { Name = HistoryEffectNames.Brightness(), DisplayName = HistoryEffectNames.Brightness(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // Contrast uses the same shape as brightness: −100 to 100 in steps of 1 gives 201
            // positions, with 0 at the centre.
            AddDefinition(HistoryEffectNames.Contrast(), HistoryEffectNames.Color(), HistoryEffectNames.BasicCorrection(), HistoryEffectNames.ContrastDescription(),
                new EffectParameter { Name = HistoryEffectNames.Contrast(), DisplayName = HistoryEffectNames.Contrast(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // Exposure has a narrower range with a finer step: −5 to 5 in steps of 0.1 gives 101
            // positions, again centred on 0.
            AddDefinition(HistoryEffectNames.Exposure(), HistoryEffectNames.Color(), HistoryEffectNames.BasicCorrection(), HistoryEffectNames.ExposureDescription(),
                new EffectParameter { Name = HistoryEffectNames.Exposure(), DisplayName = HistoryEffectNames.Exposure(), Value = 0.0, MinValue = -5.0, MaxValue = 5.0, DefaultValue = 0.0, Step = 0.1 });

            // Highlights follows the ±100 pattern. Each basic correction uses its own name for
            // both the parameter name and the display name.
            AddDefinition(HistoryEffectNames.Highlights(), HistoryEffectNames.Color(), HistoryEffectNames.BasicCorrection(), HistoryEffectNames.HighlightsDescription(),
                new EffectParameter { Name = HistoryEffectNames.Highlights(), DisplayName = HistoryEffectNames.Highlights(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // Shadows belongs to the same BasicCorrection subcategory, so these entries group
            // together when subcategories are listed.
            AddDefinition(HistoryEffectNames.Shadows(), HistoryEffectNames.Color(), HistoryEffectNames.BasicCorrection(), HistoryEffectNames.ShadowsDescription(),
                new EffectParameter { Name = HistoryEffectNames.Shadows(), DisplayName = HistoryEffectNames.Shadows(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // Whites starts at 0 in the −100 to 100 range, so a newly added effect makes no change
            // until the slider moves.
            AddDefinition(HistoryEffectNames.Whites(), HistoryEffectNames.Color(), HistoryEffectNames.BasicCorrection(), HistoryEffectNames.WhitesDescription(),
                new EffectParameter { Name = HistoryEffectNames.Whites(), DisplayName = HistoryEffectNames.Whites(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // Blacks has the same neutral default and 201-step range as the whites slider above.
            AddDefinition(HistoryEffectNames.Blacks(), HistoryEffectNames.Color(), HistoryEffectNames.BasicCorrection(), HistoryEffectNames.BlacksDescription(),
                new EffectParameter { Name = HistoryEffectNames.Blacks(), DisplayName = HistoryEffectNames.Blacks(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // Clarity is the last of the eight BasicCorrection entries, which run from brightness
            // down to this one.
            AddDefinition(HistoryEffectNames.Clarity(), HistoryEffectNames.Color(), HistoryEffectNames.BasicCorrection(), HistoryEffectNames.ClarityDescription(),
                new EffectParameter { Name = HistoryEffectNames.Clarity(), DisplayName = HistoryEffectNames.Clarity(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // Here the category and the subcategory are the same name.
            AddDefinition(HistoryEffectNames.Saturation(), HistoryEffectNames.Color(), HistoryEffectNames.Color(), HistoryEffectNames.SaturationDescription(),
                new EffectParameter { Name = HistoryEffectNames.Saturation(), DisplayName = HistoryEffectNames.Saturation(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // Vibrance shares the ±100 range and zero default of the saturation entry before it.
            AddDefinition(HistoryEffectNames.Vibrance(), HistoryEffectNames.Color(), HistoryEffectNames.Color(), HistoryEffectNames.VibranceDescription(),
                new EffectParameter { Name = HistoryEffectNames.Vibrance(), DisplayName = HistoryEffectNames.Vibrance(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // Hue is measured in degrees from −180 to 180, which gives 361 whole-degree positions
            // with 0 meaning no shift. The colorize entry reuses the parameter name with a 0–360
            // range.
            AddDefinition(HistoryEffectNames.Hue(), HistoryEffectNames.Color(), HistoryEffectNames.Color(), HistoryEffectNames.HueDescription(),
                new EffectParameter { Name = HistoryEffectNames.Hue(), DisplayName = HistoryEffectNames.Hue(), Value = 0.0, MinValue = -180.0, MaxValue = 180.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDegrees() });

            // Temperature has no unit string and uses the same 201-position range as the other
            // colour sliders.
            AddDefinition(HistoryEffectNames.Temperature(), HistoryEffectNames.Color(), HistoryEffectNames.Color(), HistoryEffectNames.TemperatureDescription(),
                new EffectParameter { Name = HistoryEffectNames.Temperature(), DisplayName = HistoryEffectNames.Temperature(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // Tint ends the Color subcategory group that starts at saturation.
            AddDefinition(HistoryEffectNames.Tint(), HistoryEffectNames.Color(), HistoryEffectNames.Color(), HistoryEffectNames.TintDescription(),
                new EffectParameter { Name = HistoryEffectNames.Tint(), DisplayName = HistoryEffectNames.Tint(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // The effect name differs from its three parameter names. Its shadow, midtone and
            // highlight balance sliders each run −100 to 100 and start at 0, in that order.
            AddDefinition(HistoryEffectNames.ColorBalance(), HistoryEffectNames.Color(), HistoryEffectNames.ToneAdjustment(), HistoryEffectNames.ColorBalanceDescription(),
                new EffectParameter { Name = HistoryEffectNames.ShadowBalance(), DisplayName = HistoryEffectNames.ShadowBalance(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.MidtoneBalance(), DisplayName = HistoryEffectNames.MidtoneBalance(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.HighlightBalance(), DisplayName = HistoryEffectNames.HighlightBalance(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // The mid point is limited to 1–99, unlike the black and white points. With the
            // defaults 0 / 50 / 100 the levels leave the image unchanged.
            AddDefinition(HistoryEffectNames.Levels(), HistoryEffectNames.Color(), HistoryEffectNames.ToneAdjustment(), HistoryEffectNames.LevelsDescription(),
                new EffectParameter { Name = HistoryEffectNames.BlackPoint(), DisplayName = HistoryEffectNames.BlackPoint(), Value = 0.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.MidPoint(), DisplayName = HistoryEffectNames.MidPoint(), Value = 50.0, MinValue = 1.0, MaxValue = 99.0, DefaultValue = 50.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.WhitePoint(), DisplayName = HistoryEffectNames.WhitePoint(), Value = 100.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0 });

            // The curve control points default to 25 / 50 / 75. Those evenly spaced points give a
            // straight, neutral curve.
            AddDefinition(HistoryEffectNames.Curves(), HistoryEffectNames.Color(), HistoryEffectNames.ToneAdjustment(), HistoryEffectNames.CurvesDescription(),
                new EffectParameter { Name = HistoryEffectNames.CurveShadows(), DisplayName = HistoryEffectNames.CurveShadows(), Value = 25.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 25.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.CurveMidtones(), DisplayName = HistoryEffectNames.CurveMidtones(), Value = 50.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.CurveHighlights(), DisplayName = HistoryEffectNames.CurveHighlights(), Value = 75.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 75.0, Step = 1.0 });

            // This colour-look sepia shares its description text with the filter sepia registered
            // later. A Strength of 100, the maximum, gives the full effect at once.
            AddDefinition(HistoryEffectNames.SepiaTone(), HistoryEffectNames.Color(), HistoryEffectNames.ColorLook(), HistoryEffectNames.SepiaDescription(),
                new EffectParameter { Name = HistoryEffectNames.Strength(), DisplayName = HistoryEffectNames.Strength(), Value = 100.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Colorize starts its hue at 180, the middle of its 0–360 range, with saturation at 50
            // percent and strength at 100 percent. Its Hue and Saturation parameters share names
            // with separate effects, but lookups compare effect names, so the two do not clash.
            AddDefinition(HistoryEffectNames.Colorize(), HistoryEffectNames.Color(), HistoryEffectNames.ColorLook(), HistoryEffectNames.ColorizeDescription(),
                new EffectParameter { Name = HistoryEffectNames.Hue(), DisplayName = HistoryEffectNames.Hue(), Value = 180.0, MinValue = 0.0, MaxValue = 360.0, DefaultValue = 180.0, Step = 1.0, Unit = HistoryEffectNames.UnitDegrees() },
                new EffectParameter { Name = HistoryEffectNames.Saturation(), DisplayName = HistoryEffectNames.Saturation(), Value = 50.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.Strength(), DisplayName = HistoryEffectNames.Strength(), Value = 100.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // The Color-category negative reuses the invert description and has the same Strength
            // setup as the filter invert further down.
            AddDefinition(HistoryEffectNames.NegativeColor(), HistoryEffectNames.Color(), HistoryEffectNames.ColorLook(), HistoryEffectNames.InvertDescription(),
                new EffectParameter { Name = HistoryEffectNames.Strength(), DisplayName = HistoryEffectNames.Strength(), Value = 100.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Softness defaults to its maximum of 15. The range parameter shows a separate label
            // rather than its internal name.
            AddDefinition(HistoryEffectNames.ChromaKey(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.ChromaKeyDescription(),
                new EffectParameter { Name = HistoryEffectNames.KeyTolerance(), DisplayName = HistoryEffectNames.KeyTolerance(), Value = 5.0, MinValue = 1.0, MaxValue = 10.0, DefaultValue = 5.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.KeySoftness(), DisplayName = HistoryEffectNames.KeySoftness(), Value = 15.0, MinValue = 1.0, MaxValue = 15.0, DefaultValue = 15.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.KeyRange(), DisplayName = HistoryEffectNames.KeyRangeLabel(), Value = 30.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 30.0, Step = 1.0, Unit = HistoryEffectNames.UnitKeyRange() },
                new EffectParameter { Name = HistoryEffectNames.SpillSuppression(), DisplayName = HistoryEffectNames.SpillSuppressionLabel(), Value = 5.0, MinValue = 0.0, MaxValue = 20.0, DefaultValue = 5.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // The filter sepia appears in the video listing, and the sepia tone entry above
            // appears in the colour listing. A user therefore sees the same look in both lists.
            AddDefinition(HistoryEffectNames.Sepia(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.SepiaDescription(),
                new EffectParameter { Name = HistoryEffectNames.Strength(), DisplayName = HistoryEffectNames.Strength(), Value = 100.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Radius starts at 1, so no setting gives a zero-size blur. The default of 15 sits low
            // in the 1–100 range.
            AddDefinition(HistoryEffectNames.Blur(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.BlurDescription(),
                new EffectParameter { Name = HistoryEffectNames.Radius(), DisplayName = HistoryEffectNames.Radius(), Value = 15.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 15.0, Step = 1.0 });

            // Glow reuses the Radius name with a smaller 1–50 range. Its Iterations parameter
            // takes the whole numbers 1 to 5 and starts at 2.
            AddDefinition(HistoryEffectNames.Glow(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.GlowDescription(),
                new EffectParameter { Name = HistoryEffectNames.Radius(), DisplayName = HistoryEffectNames.Radius(), Value = 10.0, MinValue = 1.0, MaxValue = 50.0, DefaultValue = 10.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.Iterations(), DisplayName = HistoryEffectNames.Iterations(), Value = 2.0, MinValue = 1.0, MaxValue = 5.0, DefaultValue = 2.0, Step = 1.0 });

            // Sharpen lists Strength before Radius. The radius takes the six whole values 1 to 6
            // and starts at 3.
            AddDefinition(HistoryEffectNames.Sharpen(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.SharpenDescription(),
                new EffectParameter { Name = HistoryEffectNames.Strength(), DisplayName = HistoryEffectNames.Strength(), Value = 50.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.Radius(), DisplayName = HistoryEffectNames.Radius(), Value = 3.0, MinValue = 1.0, MaxValue = 6.0, DefaultValue = 3.0, Step = 1.0 });

            // This filter invert has the same single Strength setup as the colour-look negative.
            // The alias group in CreateEffect treats the two as one.
            AddDefinition(HistoryEffectNames.Invert(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.InvertDescription(),
                new EffectParameter { Name = HistoryEffectNames.Strength(), DisplayName = HistoryEffectNames.Strength(), Value = 100.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Grain starts at full strength, 100 percent. The old, alternate and short names are
            // handled by an alias group in CreateEffect.
            AddDefinition(HistoryEffectNames.Grain(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.GrainDescription(),
                new EffectParameter { Name = HistoryEffectNames.Strength(), DisplayName = HistoryEffectNames.Strength(), Value = 100.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Vignette's Strength starts at 60 and has no unit string. Size has a floor of 10, and
            // Roundness starts halfway at 50.
            AddDefinition(HistoryEffectNames.Vignette(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.VignetteDescription(),
                new EffectParameter { Name = HistoryEffectNames.Strength(), DisplayName = HistoryEffectNames.Strength(), Value = 60.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 60.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.Size(), DisplayName = HistoryEffectNames.Size(), Value = 50.0, MinValue = 10.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.Roundness(), DisplayName = HistoryEffectNames.Roundness(), Value = 50.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0 });

            // NoiseType is an index into its Options array: its 0–1 range with a step of 1 picks
            // one of the two strings, and the default 0 picks the monochrome entry. The noise
            // Strength starts at 25 and, like the vignette one, has no unit string.
            AddDefinition(HistoryEffectNames.Noise(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.NoiseDescription(),
                new EffectParameter { Name = HistoryEffectNames.Strength(), DisplayName = HistoryEffectNames.Strength(), Value = 25.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 25.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.Size(), DisplayName = HistoryEffectNames.Size(), Value = 1.0, MinValue = 1.0, MaxValue = 10.0, DefaultValue = 1.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.NoiseType(), DisplayName = HistoryEffectNames.NoiseType(), Value = 0.0, MinValue = 0.0, MaxValue = 1.0, DefaultValue = 0.0, Step = 1.0, Options = new string[] { HistoryEffectNames.Monochrome(), HistoryEffectNames.Color() } });

            // The block size moves in steps of 2 from 2 upwards, so it stays even, for example 2,
            // 4 … 128.
            AddDefinition(HistoryEffectNames.Mosaic(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.MosaicDescription(),
                new EffectParameter { Name = HistoryEffectNames.BlockSize(), DisplayName = HistoryEffectNames.BlockSize(), Value = 16.0, MinValue = 2.0, MaxValue = 128.0, DefaultValue = 16.0, Step = 2.0 });

            // The corner parameters are percentages where 100 means unchanged, within 20–200. The
            // margin parameters only go up to 50 percent per side.
            AddDefinition(HistoryEffectNames.Perspective(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Distort(), HistoryEffectNames.PerspectiveDescription(),
                new EffectParameter { Name = HistoryEffectNames.TiltX(), DisplayName = HistoryEffectNames.TiltX(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDegrees() },
                new EffectParameter { Name = HistoryEffectNames.TiltY(), DisplayName = HistoryEffectNames.TiltY(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDegrees() },
                new EffectParameter { Name = HistoryEffectNames.Skew(), DisplayName = HistoryEffectNames.SkewLabel(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.FocalLength(), DisplayName = HistoryEffectNames.FocalLength(), Value = 50.0, MinValue = 10.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.ScaleX(), DisplayName = HistoryEffectNames.ScaleX(), Value = 100.0, MinValue = 10.0, MaxValue = 300.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.ScaleY(), DisplayName = HistoryEffectNames.ScaleY(), Value = 100.0, MinValue = 10.0, MaxValue = 300.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.CornerTopLeft(), DisplayName = HistoryEffectNames.CornerTopLeftLabel(), Value = 100.0, MinValue = 20.0, MaxValue = 200.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.CornerTopRight(), DisplayName = HistoryEffectNames.CornerTopRightLabel(), Value = 100.0, MinValue = 20.0, MaxValue = 200.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.CornerBottomLeft(), DisplayName = HistoryEffectNames.CornerBottomLeftLabel(), Value = 100.0, MinValue = 20.0, MaxValue = 200.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.CornerBottomRight(), DisplayName = HistoryEffectNames.CornerBottomRightLabel(), Value = 100.0, MinValue = 20.0, MaxValue = 200.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.OffsetLeft(), DisplayName = HistoryEffectNames.OffsetLeft(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.OffsetTop(), DisplayName = HistoryEffectNames.OffsetTop(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.OffsetRight(), DisplayName = HistoryEffectNames.OffsetRight(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.OffsetBottom(), DisplayName = HistoryEffectNames.OffsetBottom(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.MarginLeft(), DisplayName = HistoryEffectNames.MarginLeft(), Value = 0.0, MinValue = 0.0, MaxValue = 50.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.MarginTop(), DisplayName = HistoryEffectNames.MarginTop(), Value = 0.0, MinValue = 0.0, MaxValue = 50.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.MarginRight(), DisplayName = HistoryEffectNames.MarginRight(), Value = 0.0, MinValue = 0.0, MaxValue = 50.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.MarginBottom(), DisplayName = HistoryEffectNames.MarginBottom(), Value = 0.0, MinValue = 0.0, MaxValue = 50.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Lens distortion sits in the Filter subcategory, not Distort. Distortion is centred
            // on 0 within ±100, and Scale runs 50–150 with 100 as the neutral default.
            AddDefinition(HistoryEffectNames.LensDistortion(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.LensDistortionDescription(),
                new EffectParameter { Name = HistoryEffectNames.Distortion(), DisplayName = HistoryEffectNames.Distortion(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.Scale(), DisplayName = HistoryEffectNames.Scale(), Value = 100.0, MinValue = 50.0, MaxValue = 150.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Thickness starts at 1 and Softness at 0. Both carry the percent unit.
            AddDefinition(HistoryEffectNames.Outline(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.OutlineDescription(),
                new EffectParameter { Name = HistoryEffectNames.Thickness(), DisplayName = HistoryEffectNames.Thickness(), Value = 25.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 25.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.Softness(), DisplayName = HistoryEffectNames.Softness(), Value = 10.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 10.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // The single HueAngle parameter uses the same ±180 degree range as the colour Hue
            // slider, with 0 as no shift.
            AddDefinition(HistoryEffectNames.HueShift(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.HueShiftDescription(),
                new EffectParameter { Name = HistoryEffectNames.HueAngle(), DisplayName = HistoryEffectNames.HueAngle(), Value = 0.0, MinValue = -180.0, MaxValue = 180.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDegrees() });

            // The stabilizer is baked by VideoStabilizerService: shakiness and accuracy drive the
            // vidstab detect pass, smoothing and zoom its transform pass.
            AddDefinition(TimelineClip.HeroStabilizeEffectName, HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), "Steadies a shaky video clip.",
                new EffectParameter { Name = ViewModels.StabilizerParams.Shakiness, DisplayName = ViewModels.StabilizerParams.Shakiness, Value = 5.0, MinValue = 1.0, MaxValue = 10.0, DefaultValue = 5.0, Step = 1.0 },
                new EffectParameter { Name = ViewModels.StabilizerParams.Accuracy, DisplayName = ViewModels.StabilizerParams.Accuracy, Value = 15.0, MinValue = 1.0, MaxValue = 15.0, DefaultValue = 15.0, Step = 1.0 },
                new EffectParameter { Name = ViewModels.StabilizerParams.Smoothing, DisplayName = ViewModels.StabilizerParams.Smoothing, Value = 30.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 30.0, Step = 1.0 },
                new EffectParameter { Name = ViewModels.StabilizerParams.Zoom, DisplayName = ViewModels.StabilizerParams.Zoom, Value = 5.0, MinValue = 0.0, MaxValue = 20.0, DefaultValue = 5.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Only the uniform Scale is visible at first. ScaleX and ScaleY start hidden, and
            // UpdateTransformationVisibility in the factory switches between them from the lock
            // flag. The lock is stored as a 0/1 value with IsBool.
            AddDefinition(HistoryEffectNames.Transformation(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Transform(), HistoryEffectNames.TransformationDescription(),
                new EffectParameter { Name = HistoryEffectNames.PositionX(), DisplayName = HistoryEffectNames.PositionX(), Value = 0.0, MinValue = -5000.0, MaxValue = 5000.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPixels() },
                new EffectParameter { Name = HistoryEffectNames.PositionY(), DisplayName = HistoryEffectNames.PositionY(), Value = 0.0, MinValue = -5000.0, MaxValue = 5000.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPixels() },
                new EffectParameter { Name = HistoryEffectNames.LockAspectRatio(), DisplayName = HistoryEffectNames.LockAspectRatio(), Value = 1.0, MinValue = 0.0, MaxValue = 1.0, DefaultValue = 1.0, Step = 1.0, IsBool = true },
                new EffectParameter { Name = HistoryEffectNames.Scale(), DisplayName = HistoryEffectNames.Scale(), Value = 100.0, MinValue = 1.0, MaxValue = 1000.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent(), IsVisible = true },
                new EffectParameter { Name = HistoryEffectNames.ScaleX(), DisplayName = HistoryEffectNames.ScaleX(), Value = 100.0, MinValue = 1.0, MaxValue = 1000.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent(), IsVisible = false },
                new EffectParameter { Name = HistoryEffectNames.ScaleY(), DisplayName = HistoryEffectNames.ScaleY(), Value = 100.0, MinValue = 1.0, MaxValue = 1000.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent(), IsVisible = false },
                new EffectParameter { Name = HistoryEffectNames.Rotation(), DisplayName = HistoryEffectNames.Rotation(), Value = 0.0, MinValue = -3600.0, MaxValue = 3600.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDegrees() },
                new EffectParameter { Name = HistoryEffectNames.AnchorX(), DisplayName = HistoryEffectNames.AnchorX(), Value = 0.0, MinValue = -3000.0, MaxValue = 3000.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPixels() },
                new EffectParameter { Name = HistoryEffectNames.AnchorY(), DisplayName = HistoryEffectNames.AnchorY(), Value = 0.0, MinValue = -3000.0, MaxValue = 3000.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPixels() });

            // The crop edges step by 0.1 percent, which gives finer control than the whole-number
            // sliders elsewhere.
            AddDefinition(HistoryEffectNames.Crop(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Transform(), HistoryEffectNames.CropDescription(),
                new EffectParameter { Name = HistoryEffectNames.CropLeft(), DisplayName = HistoryEffectNames.CropLeft(), Value = 0.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 0.1, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.CropTop(), DisplayName = HistoryEffectNames.CropTop(), Value = 0.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 0.1, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.CropRight(), DisplayName = HistoryEffectNames.CropRight(), Value = 0.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 0.1, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.CropBottom(), DisplayName = HistoryEffectNames.CropBottom(), Value = 0.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 0.1, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.CornerRadius(), DisplayName = HistoryEffectNames.CornerRadius(), Value = 0.0, MinValue = 0.0, MaxValue = 500.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPixels() },
                new EffectParameter { Name = HistoryEffectNames.Rotation(), DisplayName = HistoryEffectNames.Rotation(), Value = 0.0, MinValue = -360.0, MaxValue = 360.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDegrees() },
                new EffectParameter { Name = HistoryEffectNames.Feather(), DisplayName = HistoryEffectNames.Feather(), Value = 0.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 0.1, Unit = HistoryEffectNames.UnitPixels() });

            // The three rotations range over ±1000 degrees, which is more than one full turn each
            // way. The X and Y rotations show separate labels, while Z shows its own name. Depth
            // is in pixels, also ±1000.
            AddDefinition(HistoryEffectNames.Transform3D(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Transform(), HistoryEffectNames.Transform3DDescription(),
                new EffectParameter { Name = HistoryEffectNames.Depth(), DisplayName = HistoryEffectNames.Depth(), Value = 0.0, MinValue = -1000.0, MaxValue = 1000.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPixels() },
                new EffectParameter { Name = HistoryEffectNames.RotationX(), DisplayName = HistoryEffectNames.RotationXLabel(), Value = 0.0, MinValue = -1000.0, MaxValue = 1000.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDegrees() },
                new EffectParameter { Name = HistoryEffectNames.RotationY(), DisplayName = HistoryEffectNames.RotationYLabel(), Value = 0.0, MinValue = -1000.0, MaxValue = 1000.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDegrees() },
                new EffectParameter { Name = HistoryEffectNames.RotationZ(), DisplayName = HistoryEffectNames.RotationZ(), Value = 0.0, MinValue = -1000.0, MaxValue = 1000.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDegrees() });

            // The strength here is a 0–1 fraction with a step of 0.01, not a percentage like most
            // other strengths.
            AddDefinition(HistoryEffectNames.Gradient(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Filter(), HistoryEffectNames.GradientDescription(),
                new EffectParameter { Name = HistoryEffectNames.Strength(), DisplayName = HistoryEffectNames.Strength(), Value = 1.0, MinValue = 0.0, MaxValue = 1.0, DefaultValue = 1.0, Step = 0.01 },
                new EffectParameter { Name = HistoryEffectNames.GradientType(), DisplayName = HistoryEffectNames.GradientType(), Value = 0.0, MinValue = 0.0, MaxValue = 1.0, DefaultValue = 0.0, Step = 1.0, Options = new string[] { HistoryEffectNames.Softness(), HistoryEffectNames.Radial() } },
                new EffectParameter { Name = HistoryEffectNames.GradientColor(), DisplayName = HistoryEffectNames.GradientColorLabel(), Value = 0.0, MinValue = 0.0, MaxValue = 0.0, DefaultValue = 0.0, Step = 0.0, ColorHex = HistoryEffectNames.DefaultGradientColor(), DefaultColorHex = HistoryEffectNames.DefaultGradientColor() });

            // The mask's Invert is a 0/1 flag that starts off. The colour parameter has zero range
            // and zero step, so its value comes from ColorHex, which starts at the default mask
            // colour.
            AddDefinition(HistoryEffectNames.Mask(), HistoryEffectNames.VideoEffect(), HistoryEffectNames.Transform(), HistoryEffectNames.MaskDescription(),
                new EffectParameter { Name = HistoryEffectNames.Invert(), DisplayName = HistoryEffectNames.Invert(), Value = 0.0, MinValue = 0.0, MaxValue = 1.0, DefaultValue = 0.0, Step = 1.0, IsBool = true },
                new EffectParameter { Name = HistoryEffectNames.MaskColor(), DisplayName = HistoryEffectNames.MaskColorLabel(), Value = 0.0, MinValue = 0.0, MaxValue = 0.0, DefaultValue = 0.0, Step = 0.0, ColorHex = HistoryEffectNames.DefaultMaskColor(), DefaultColorHex = HistoryEffectNames.DefaultMaskColor() });

            // The slide effects put easing first in their parameter lists, while the pop effects
            // put it last. The parameter order sets the display order.
            AddDefinition(HistoryEffectNames.SlideIn(), HistoryEffectNames.Motion(), HistoryEffectNames.Motion(), HistoryEffectNames.SlideInDescription(),
                CreateEasingParameter(),
                new EffectParameter { Name = HistoryEffectNames.Duration(), DisplayName = HistoryEffectNames.Duration(), Value = 30.0, MinValue = 10.0, MaxValue = 200.0, DefaultValue = 30.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.Opacity(), DisplayName = HistoryEffectNames.Opacity(), Value = 100.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.OffsetX(), DisplayName = HistoryEffectNames.OffsetX(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.OffsetY(), DisplayName = HistoryEffectNames.OffsetY(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Slide out has the same parameters as slide in, in the same order. Duration runs
            // 10–200 percent and starts at 30, and Opacity has a floor of 1, not 0.
            AddDefinition(HistoryEffectNames.SlideOut(), HistoryEffectNames.Motion(), HistoryEffectNames.Motion(), HistoryEffectNames.SlideOutDescription(),
                CreateEasingParameter(),
                new EffectParameter { Name = HistoryEffectNames.Duration(), DisplayName = HistoryEffectNames.Duration(), Value = 30.0, MinValue = 10.0, MaxValue = 200.0, DefaultValue = 30.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.Opacity(), DisplayName = HistoryEffectNames.Opacity(), Value = 100.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.OffsetX(), DisplayName = HistoryEffectNames.OffsetX(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.OffsetY(), DisplayName = HistoryEffectNames.OffsetY(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // A period of 0 is allowed. Direction is an option index, where 0 is horizontal and 1
            // is vertical.
            AddDefinition(HistoryEffectNames.Shake(), HistoryEffectNames.Motion(), HistoryEffectNames.Motion(), HistoryEffectNames.ShakeDescription(),
                new EffectParameter { Name = HistoryEffectNames.ShakeAmplitude(), DisplayName = HistoryEffectNames.ShakeAmplitude(), Value = 15.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 15.0, Step = 1.0, Unit = HistoryEffectNames.UnitPixels() },
                new EffectParameter { Name = HistoryEffectNames.ShakeFrequency(), DisplayName = HistoryEffectNames.ShakeFrequency(), Value = 40.0, MinValue = 5.0, MaxValue = 200.0, DefaultValue = 40.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.Period(), DisplayName = HistoryEffectNames.Period(), Value = 2.0, MinValue = 0.0, MaxValue = 10.0, DefaultValue = 2.0, Step = 0.1, Unit = HistoryEffectNames.UnitSeconds() },
                new EffectParameter { Name = HistoryEffectNames.Direction(), DisplayName = HistoryEffectNames.Direction(), Value = 0.0, MinValue = 0.0, MaxValue = 1.0, DefaultValue = 0.0, Step = 1.0, Options = new string[] { HistoryEffectNames.Horizontal(), HistoryEffectNames.Vertical() } },
                new EffectParameter { Name = HistoryEffectNames.Phase(), DisplayName = HistoryEffectNames.Phase(), Value = 0.0, MinValue = 0.0, MaxValue = 360.0, DefaultValue = 0.0, Step = 5.0, Unit = HistoryEffectNames.UnitDegrees() });

            // Glitch rate runs 1–20 Hz in half steps, which gives 39 positions. The offset is in
            // pixels from 0 to 60 and starts at 12.
            AddDefinition(HistoryEffectNames.Glitch(), HistoryEffectNames.Motion(), HistoryEffectNames.Motion(), HistoryEffectNames.GlitchDescription(),
                new EffectParameter { Name = HistoryEffectNames.GlitchIntensity(), DisplayName = HistoryEffectNames.GlitchIntensity(), Value = 50.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.GlitchOffset(), DisplayName = HistoryEffectNames.GlitchOffset(), Value = 12.0, MinValue = 0.0, MaxValue = 60.0, DefaultValue = 12.0, Step = 1.0, Unit = HistoryEffectNames.UnitPixels() },
                new EffectParameter { Name = HistoryEffectNames.GlitchRate(), DisplayName = HistoryEffectNames.GlitchRate(), Value = 6.0, MinValue = 1.0, MaxValue = 20.0, DefaultValue = 6.0, Step = 0.5, Unit = HistoryEffectNames.UnitHertz() },
                new EffectParameter { Name = HistoryEffectNames.GlitchAmount(), DisplayName = HistoryEffectNames.GlitchAmount(), Value = 30.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 30.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Wiggle frequency runs 1–30 Hz in half steps, which gives 59 positions. Rotation runs
            // 0–10 degrees in tenths, which gives 101 positions and starts at 1.5.
            AddDefinition(HistoryEffectNames.Wiggle(), HistoryEffectNames.Motion(), HistoryEffectNames.Motion(), HistoryEffectNames.WiggleDescription(),
                new EffectParameter { Name = HistoryEffectNames.WiggleFrequency(), DisplayName = HistoryEffectNames.WiggleFrequency(), Value = 8.0, MinValue = 1.0, MaxValue = 30.0, DefaultValue = 8.0, Step = 0.5, Unit = HistoryEffectNames.UnitHertz() },
                new EffectParameter { Name = HistoryEffectNames.WiggleAmplitude(), DisplayName = HistoryEffectNames.WiggleAmplitude(), Value = 15.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 15.0, Step = 1.0, Unit = HistoryEffectNames.UnitPixels() },
                new EffectParameter { Name = HistoryEffectNames.WiggleRotation(), DisplayName = HistoryEffectNames.WiggleRotation(), Value = 1.5, MinValue = 0.0, MaxValue = 10.0, DefaultValue = 1.5, Step = 0.1, Unit = HistoryEffectNames.UnitDegrees() },
                new EffectParameter { Name = HistoryEffectNames.WiggleScale(), DisplayName = HistoryEffectNames.WiggleScale(), Value = 8.0, MinValue = 0.0, MaxValue = 30.0, DefaultValue = 8.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Pop in takes its distance in pixels from 1 to 100, starting at 30. Its easing comes
            // last, from a new CreateEasingParameter call.
            AddDefinition(HistoryEffectNames.PopIn(), HistoryEffectNames.Motion(), HistoryEffectNames.Motion(), HistoryEffectNames.PopInDescription(),
                new EffectParameter { Name = HistoryEffectNames.Distance(), DisplayName = HistoryEffectNames.Distance(), Value = 30.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 30.0, Step = 1.0, Unit = HistoryEffectNames.UnitPixels() },
                new EffectParameter { Name = HistoryEffectNames.Opacity(), DisplayName = HistoryEffectNames.Opacity(), Value = 100.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                CreateEasingParameter());

            // Pop out has the same parameters as pop in and gets its own easing instance, so
            // changing the easing on one never changes the other.
            AddDefinition(HistoryEffectNames.PopOut(), HistoryEffectNames.Motion(), HistoryEffectNames.Motion(), HistoryEffectNames.PopOutDescription(),
                new EffectParameter { Name = HistoryEffectNames.Distance(), DisplayName = HistoryEffectNames.Distance(), Value = 30.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 30.0, Step = 1.0, Unit = HistoryEffectNames.UnitPixels() },
                new EffectParameter { Name = HistoryEffectNames.Opacity(), DisplayName = HistoryEffectNames.Opacity(), Value = 100.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                CreateEasingParameter());

            // Strobe frequency runs 0.5–30 Hz in half steps, which gives 60 positions. The flash
            // and fade times are in milliseconds, and both fades start at 0. The flash colour sets
            // IsColor, keeps a 0–1 range and carries its colour in ColorHex.
            AddDefinition(HistoryEffectNames.Strobe(), HistoryEffectNames.Motion(), HistoryEffectNames.Motion(), HistoryEffectNames.StrobeDescription(),
                new EffectParameter { Name = HistoryEffectNames.StrobeFrequency(), DisplayName = HistoryEffectNames.StrobeFrequency(), Value = 8.0, MinValue = 0.5, MaxValue = 30.0, DefaultValue = 8.0, Step = 0.5, Unit = HistoryEffectNames.UnitHertz() },
                new EffectParameter { Name = HistoryEffectNames.FlashDuration(), DisplayName = HistoryEffectNames.FlashDuration(), Value = 60.0, MinValue = 1.0, MaxValue = 1000.0, DefaultValue = 60.0, Step = 1.0, Unit = HistoryEffectNames.UnitMilliseconds() },
                new EffectParameter { Name = HistoryEffectNames.FadeInTime(), DisplayName = HistoryEffectNames.FadeInTimeLabel(), Value = 0.0, MinValue = 0.0, MaxValue = 1000.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitMilliseconds() },
                new EffectParameter { Name = HistoryEffectNames.FadeOutTime(), DisplayName = HistoryEffectNames.FadeOutTimeLabel(), Value = 0.0, MinValue = 0.0, MaxValue = 1000.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitMilliseconds() },
                new EffectParameter { Name = HistoryEffectNames.FlashOpacity(), DisplayName = HistoryEffectNames.FlashOpacity(), Value = 100.0, MinValue = 1.0, MaxValue = 100.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.FlashColor(), DisplayName = HistoryEffectNames.FlashColor(), Value = 0.0, MinValue = 0.0, MaxValue = 1.0, DefaultValue = 0.0, Step = 1.0, IsColor = true, ColorHex = HistoryEffectNames.DefaultFlashColor(), DefaultColorHex = HistoryEffectNames.DefaultFlashColor() });

            // Reverb has two percent parameters: room size starts at 50, and the mix starts at 30.
            AddDefinition(HistoryEffectNames.Reverb(), HistoryEffectNames.Audio(), HistoryEffectNames.Audio(), HistoryEffectNames.ReverbDescription(),
                new EffectParameter { Name = HistoryEffectNames.RoomSize(), DisplayName = HistoryEffectNames.RoomSize(), Value = 50.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.ReverbMix(), DisplayName = HistoryEffectNames.ReverbMix(), Value = 30.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 30.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Chorus depth and mix both start at 50 percent of their 0–100 ranges.
            AddDefinition(HistoryEffectNames.Chorus(), HistoryEffectNames.Audio(), HistoryEffectNames.Audio(), HistoryEffectNames.ChorusDescription(),
                new EffectParameter { Name = HistoryEffectNames.ChorusDepth(), DisplayName = HistoryEffectNames.ChorusDepth(), Value = 50.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.ChorusMix(), DisplayName = HistoryEffectNames.ChorusMix(), Value = 50.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Echo measures its delay in percent, not milliseconds as the Delay effect below does.
            // Its four parameters are delay, decay, mix and level, starting at 50, 50, 30 and 80.
            AddDefinition(HistoryEffectNames.Echo(), HistoryEffectNames.Audio(), HistoryEffectNames.Audio(), HistoryEffectNames.EchoDescription(),
                new EffectParameter { Name = HistoryEffectNames.EchoDelay(), DisplayName = HistoryEffectNames.EchoDelay(), Value = 50.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.EchoDecay(), DisplayName = HistoryEffectNames.EchoDecay(), Value = 50.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 50.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.EchoMix(), DisplayName = HistoryEffectNames.EchoMix(), Value = 30.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 30.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.EchoLevel(), DisplayName = HistoryEffectNames.EchoLevel(), Value = 80.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 80.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Delay time runs 0–1000 ms in steps of 10, which gives 101 positions, and starts at
            // 250. Feedback starts at 40 percent and the mix at 30.
            AddDefinition(HistoryEffectNames.Delay(), HistoryEffectNames.Audio(), HistoryEffectNames.Audio(), HistoryEffectNames.DelayDescription(),
                new EffectParameter { Name = HistoryEffectNames.DelayTime(), DisplayName = HistoryEffectNames.DelayTime(), Value = 250.0, MinValue = 0.0, MaxValue = 1000.0, DefaultValue = 250.0, Step = 10.0, Unit = HistoryEffectNames.UnitMilliseconds() },
                new EffectParameter { Name = HistoryEffectNames.DelayFeedback(), DisplayName = HistoryEffectNames.DelayFeedback(), Value = 40.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 40.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.DelayMix(), DisplayName = HistoryEffectNames.DelayMix(), Value = 30.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 30.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });

            // Semitones span ±12, one octave each way, which gives 25 positions. The fine control
            // spans ±100 with no unit string, and both start at 0, so a new pitch shift changes
            // nothing.
            AddDefinition(HistoryEffectNames.PitchShift(), HistoryEffectNames.Audio(), HistoryEffectNames.Audio(), HistoryEffectNames.PitchShiftDescription(),
                new EffectParameter { Name = HistoryEffectNames.PitchSemitones(), DisplayName = HistoryEffectNames.PitchSemitones(), Value = 0.0, MinValue = -12.0, MaxValue = 12.0, DefaultValue = 0.0, Step = 1.0 },
                new EffectParameter { Name = HistoryEffectNames.PitchFine(), DisplayName = HistoryEffectNames.PitchFine(), Value = 0.0, MinValue = -100.0, MaxValue = 100.0, DefaultValue = 0.0, Step = 1.0 });

            // The three gains run ±12 dB from a flat 0. The low frequency runs 20–500 Hz in steps
            // of 10, which gives 49 positions. The high frequency runs 2000–20000 Hz in steps of
            // 100, which gives 181 positions and starts at 4000.
            AddDefinition(HistoryEffectNames.Equalizer(), HistoryEffectNames.Audio(), HistoryEffectNames.Audio(), HistoryEffectNames.EqualizerDescription(),
                new EffectParameter { Name = HistoryEffectNames.LowGain(), DisplayName = HistoryEffectNames.LowGain(), Value = 0.0, MinValue = -12.0, MaxValue = 12.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDecibels() },
                new EffectParameter { Name = HistoryEffectNames.MidGain(), DisplayName = HistoryEffectNames.MidGain(), Value = 0.0, MinValue = -12.0, MaxValue = 12.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDecibels() },
                new EffectParameter { Name = HistoryEffectNames.HighGain(), DisplayName = HistoryEffectNames.HighGain(), Value = 0.0, MinValue = -12.0, MaxValue = 12.0, DefaultValue = 0.0, Step = 1.0, Unit = HistoryEffectNames.UnitDecibels() },
                new EffectParameter { Name = HistoryEffectNames.LowFrequency(), DisplayName = HistoryEffectNames.LowFrequency(), Value = 200.0, MinValue = 20.0, MaxValue = 500.0, DefaultValue = 200.0, Step = 10.0, Unit = HistoryEffectNames.UnitHertz() },
                new EffectParameter { Name = HistoryEffectNames.HighFrequency(), DisplayName = HistoryEffectNames.HighFrequency(), Value = 4000.0, MinValue = 2000.0, MaxValue = 20000.0, DefaultValue = 4000.0, Step = 100.0, Unit = HistoryEffectNames.UnitHertz() });

            // Normalize gain runs 0–200 percent with 100 as the neutral default, and the target
            // level starts at 80 percent.
            AddDefinition(HistoryEffectNames.Normalize(), HistoryEffectNames.Audio(), HistoryEffectNames.Audio(), HistoryEffectNames.NormalizeDescription(),
                new EffectParameter { Name = HistoryEffectNames.Gain(), DisplayName = HistoryEffectNames.Gain(), Value = 100.0, MinValue = 0.0, MaxValue = 200.0, DefaultValue = 100.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() },
                new EffectParameter { Name = HistoryEffectNames.TargetLevel(), DisplayName = HistoryEffectNames.TargetLevel(), Value = 80.0, MinValue = 0.0, MaxValue = 100.0, DefaultValue = 80.0, Step = 1.0, Unit = HistoryEffectNames.UnitPercent() });
        }

        /// <summary>
        /// A new instance is made for every definition that uses easing, so the motion effects
        /// never share one parameter object.
        /// </summary>
        private static EffectParameter CreateEasingParameter()
        {
            // The seven option strings are indexed 0 to 6, which matches MinValue 0 and MaxValue 6
            // with a step of 1. The default 0 selects the EasingLinear entry. Each call builds a
            // new Options array as well as a new parameter.
            return new EffectParameter
            {
                Name = HistoryEffectNames.Easing(),
                DisplayName = HistoryEffectNames.Easing(),
                Value = 0.0,
                MinValue = 0.0,
                MaxValue = 6.0,
                DefaultValue = 0.0,
                Step = 1.0,
                Options = new string[] { HistoryEffectNames.EasingLinear(), HistoryEffectNames.EasingIn(), HistoryEffectNames.EasingOut(), HistoryEffectNames.EasingInOut(), HistoryEffectNames.EasingBounce(), HistoryEffectNames.EasingElastic(), HistoryEffectNames.EasingBack() }
            };
        }

        /// <summary>
        /// The parameters act as templates that are cloned per instance. The name passed in also
        /// picks the special setup applied after construction.
        /// </summary>
        private static void AddDefinition(string name, string category, string subCategory, string description, params EffectParameter[] parameters)
        {
            // The catalog holds factories rather than built effects, so every call hands out
            // brand-new ClipEffect instances. Callers may mutate what they get without touching
            // the catalog or other clips.
            _effectFactories.Add(() =>
            {
                // The captured name, category, subcategory and description are copied onto each
                // new instance. The effect starts enabled and collapsed, so a newly added effect
                // applies at once with its panel closed.
                var effect = new ClipEffect
                {
                    Name = name,
                    Category = category,
                    SubCategory = subCategory,
                    Description = description,
                    IsEnabled = true,
                    IsExpanded = false
                };
                // The params array is captured once per registration and read in order, so an
                // effect's parameters appear in the order they were passed to AddDefinition.
                foreach (var parameter in parameters)
                {
                    // Each effect gets a clone of every parameter, never the template captured by
                    // the closure. If the template were shared, a slider moved on one clip would
                    // move the same setting on every clip that uses the effect, and later copies
                    // would start from that edited value.
                    effect.Parameters.Add(parameter.Clone());
                }
                // The transformation effect needs its scale visibility derived from the lock flag
                // before first use.
                if (string.Equals(name, HistoryEffectNames.Transformation(), System.StringComparison.OrdinalIgnoreCase))
                {
                    // This runs after the loop, so the cloned lock flag and scale parameters are
                    // already on the effect when their visibility is set.
                    effect.UpdateTransformationVisibility();
                }
                // The gradient stops are set up right after construction, so a new gradient effect
                // already has its stops before it is shown or saved.
                if (string.Equals(name, HistoryEffectNames.Gradient(), System.StringComparison.OrdinalIgnoreCase))
                {
                    // The gradient setup also runs after the parameters are cloned, so the
                    // gradient's type and colour parameters are present when it runs.
                    effect.InitOrLoadGradientStops();
                }
                // The mask data is set up at creation, so even the plain catalog listing holds
                // ready mask effects.
                if (string.Equals(name, HistoryEffectNames.Mask(), System.StringComparison.OrdinalIgnoreCase))
                {
                    // The false argument is passed on the factory path. The mask alias group in
                    // CreateEffect passes the same value when it repeats the call.
                    effect.InitOrLoadMasks(false);
                }
                // Each run of this closure returns an instance that no other caller holds. The
                // closure keeps only the captured arguments and the template parameters.
                return effect;
            });
        }
    }
}
