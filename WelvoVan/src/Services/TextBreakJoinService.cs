/*
 * Splits a text graphic clip into a tree of positioned components and folds that tree back into
 * styled text runs. On an unbroken clip, Break splits the clip's runs into lines; a single line is
 * split into words, and a single word into characters. On a broken clip it splits the selected
 * component, or the first leaf, one level deeper. Each component stores a centre position, scale
 * and rotation from WPF text measurement, and children are placed along their parent's rotated
 * horizontal axis. Join bakes each child's displacement, scale and rotation into offsets on cloned
 * runs, either into its parent or, for a root-level selection, back into the clip's own text.
 * ResetLayout clears scale, rotation and run offsets and repacks every level from measured widths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WelvoVan.Models;
using TB = WelvoVan.Resources.Texts.Services.TextBreakJoinService;
using TNS = WelvoVan.Resources.Texts.Shared;

namespace WelvoVan.Services
{
    /// <summary>
    /// Breaks a text clip into nested line, word and character components and
    /// joins them back into rich-text runs.
    /// </summary>
    public static class TextBreakJoinService
    {
        /// <summary>
        /// Mirrors Break's decision so the two agree. An unbroken clip can break if it has several
        /// lines, one line with several words, or one word of at least two characters. A broken
        /// clip is judged by the selected component, or the first leaf when nothing is selected.
        /// Character components are the deepest level and never break further.
        /// </summary>
        public static bool CanBreak(GraphicClipData? g)
        {
            if (g == null || g.Kind != GraphicKind.Text) return false;

            if (!g.IsBroken)
            {
                // Whitespace-only text would yield no words, so it is refused before any
                // splitting.
                if (string.IsNullOrWhiteSpace(g.GetDisplayText())) return false;

                // SplitLines always returns at least one line, so text without breaks lands in the
                // Count == 1 branch. Example: "Hi" is one line with one word of length 2, so it
                // can break; "I" cannot.
                var lines = SplitLines(SourceRuns(g));
                if (lines.Count > 1) return true;
                if (lines.Count == 1)
                {
                    var words = SplitWords(lines[0]);
                    if (words.Count > 1) return true;
                    if (words.Count == 1)
                        return string.Concat(words[0].Runs.Select(r => r.Text)).Length > 1;
                }
                return false;
            }

            // Break and Join use this same selection fallback, so all three act on the same
            // component.
            var component = g.FindComponent(g.SelectedComponentId) ?? g.GetLeafComponents().FirstOrDefault();
            if (component == null) return false;

            // A line can break if its trimmed text is longer than one character or it holds
            // several words; a word needs at least two characters to split into characters.
            return component.Level switch
            {
                TextBreakLevel.Line => component.GetDisplayText().Trim().Length > 1 ||
                                       SplitWords(component.Runs.ToList()).Count > 1,
                TextBreakLevel.Word => component.GetDisplayText().Length > 1,
                TextBreakLevel.Character => false,
                _ => false
            };
        }

        /// <summary>
        /// Any broken text clip can be joined; which level gets joined is decided inside Join from
        /// the selection.
        /// </summary>
        public static bool CanJoin(GraphicClipData? g)
            => g != null && g.Kind == GraphicKind.Text && g.IsBroken;

        /// <summary>
        /// Returns false and leaves the clip untouched when CanBreak refuses. Otherwise it replaces
        /// either the clip's root components or the chosen component's children with freshly
        /// measured ones.
        /// </summary>
        public static bool Break(GraphicClipData? g)
        {
            if (!CanBreak(g)) return false;

            if (!g!.IsBroken)
            {
                g.EnsureTextRuns();
                // The root level is chosen by the first split that yields more than one piece:
                // lines, then words, then the characters of the lone word.
                var lines = SplitLines(SourceRuns(g));
                if (lines.Count > 1) return ReplaceRootWithLines(g, lines);

                if (lines.Count == 1)
                {
                    var words = SplitWords(lines[0]);
                    if (words.Count > 1) return ReplaceRootWithWords(g, lines[0], words);
                    if (words.Count == 1) return ReplaceRootWithCharacters(g, words[0].Runs);
                }
                return false;
            }

            // Same fallback as CanBreak, so the component checked there is the one broken here.
            var component = g.FindComponent(g.SelectedComponentId) ?? g.GetLeafComponents().FirstOrDefault();
            if (component == null) return false;

            if (component.Level == TextBreakLevel.Line)
            {
                // A line with no runs is measured and split as a single run in the clip's default
                // style.
                var sourceRuns = component.Runs.Count > 0
                    ? component.Runs.ToList()
                    : new List<TextRun> { CreateRun(component.Text, g) };
                // A line holding a single word goes straight to characters.
                if (SplitWords(sourceRuns).Count <= 1) return ReplaceComponentWithCharacters(g, component);
                return ReplaceComponentWithWords(g, component);
            }
            if (component.Level == TextBreakLevel.Word)
                return ReplaceComponentWithCharacters(g, component);

            return false;
        }

        static bool ReplaceRootWithLines(GraphicClipData g, List<List<TextRun>> lines)
        {
            // Lines are stacked top to bottom around the clip centre. Each line is as tall as
            // LineSpacing when that is set; otherwise it takes the larger of its measured height
            // and 1.15 times the font size (54 when unset). Example: three lines at font size 40
            // with measured height 53 get heights 53 and total 159, so their centres are -53, 0
            // and 53.
            var measures = lines.Select(line => MeasureLine(line, g)).ToList();
            var spacing = g.LineSpacing > 0 ? g.LineSpacing : Math.Max(1, (g.FontSize > 0 ? g.FontSize : 54) * 1.15);
            var heights = measures.Select(m => g.LineSpacing > 0 ? g.LineSpacing : Math.Max(m.Height, spacing)).ToList();
            var totalHeight = heights.Sum();
            // The widest line defines the box within which the other lines are aligned.
            var containerWidth = measures.Max(m => m.Width);

            g.BrokenComponents.Clear();
            var y = -totalHeight / 2.0;
            for (var i = 0; i < lines.Count; i++)
            {
                var lineHeight = heights[i];
                var lineWidth = measures[i].Width;
                var centerY = y + lineHeight / 2.0;
                y += lineHeight;
                var offsetX = 0.0;
                // Left alignment lines up left edges at -containerWidth/2, and Right lines up
                // right edges; any other value centres the line. Example: a container of 200 and a
                // line of 120 give offsetX -40 for Left and 40 for Right.
                if (string.Equals(g.TextAlignment, TNS.TextAlignment.Left, StringComparison.OrdinalIgnoreCase))
                    offsetX = -containerWidth / 2.0 + lineWidth / 2.0;
                else if (string.Equals(g.TextAlignment, TNS.TextAlignment.Right, StringComparison.OrdinalIgnoreCase))
                    offsetX = containerWidth / 2.0 - lineWidth / 2.0;

                var component = new TextComponent
                {
                    Id = Guid.NewGuid(),
                    ParentId = null,
                    Level = TextBreakLevel.Line,
                    OrderIndex = i,
                    Text = string.Concat(lines[i].Select(r => r.Text)),
                    PositionX = Math.Round(offsetX, 2),
                    PositionY = Math.Round(centerY, 2),
                    Scale = 1,
                    Rotation = 0,
                    TrailingSeparator = i < lines.Count - 1 ? TB.LF() : string.Empty
                };
                // These runs are already clones made by SourceRuns and SplitLines, so the line
                // owns them without sharing objects with the clip's TextRuns.
                foreach (var run in lines[i]) component.Runs.Add(run);
                g.BrokenComponents.Add(component);
            }

            // The first new component is selected so a following Break or Join acts on it.
            g.SelectedComponentId = g.BrokenComponents[0].Id;
            g.NotifyBrokenComponentsChanged();
            return true;
        }

        static bool ReplaceRootWithWords(GraphicClipData g, List<TextRun> lineRuns, List<(string Leading, List<TextRun> Runs, string Trailing)> wordGroups)
        {
            g.BrokenComponents.Clear();
            // The default of Guid? is null, so the words become root components; the zero centre,
            // unit scale and zero rotation place them directly in clip space.
            foreach (var component in BuildAbsoluteWordTokens(g, default, lineRuns, wordGroups, 0, 0, 1, 0))
                g.BrokenComponents.Add(component);
            if (g.BrokenComponents.Count == 0) return false;
            g.SelectedComponentId = g.BrokenComponents[0].Id;
            g.NotifyBrokenComponentsChanged();
            return true;
        }

        static bool ReplaceRootWithCharacters(GraphicClipData g, List<TextRun> runs)
        {
            g.BrokenComponents.Clear();
            // The characters of the lone word become root components in clip space.
            foreach (var component in BuildAbsoluteCharacterChildren(g, default, runs, 0, 0, 1, 0))
                g.BrokenComponents.Add(component);
            if (g.BrokenComponents.Count == 0) return false;
            g.SelectedComponentId = g.BrokenComponents[0].Id;
            g.NotifyBrokenComponentsChanged();
            return true;
        }

        static bool ReplaceComponentWithWords(GraphicClipData g, TextComponent component)
        {
            // Runs are cloned so the children hold separate run objects; the line keeps its own
            // runs until Join rebakes them.
            var sourceRuns = component.Runs.Count > 0
                ? component.Runs.Select(r => r.Clone()).ToList()
                : new List<TextRun> { CreateRun(component.Text, g) };
            var groups = SplitWords(sourceRuns);
            if (groups.Count == 0) return false;

            // Earlier children are discarded. The new words are positioned from the line's current
            // position, scale and rotation, so a moved or rotated line breaks in place.
            component.Children.Clear();
            foreach (var child in BuildAbsoluteWordTokens(
                g, component.Id, sourceRuns, groups, component.PositionX, component.PositionY, component.Scale, component.Rotation))
                component.Children.Add(child);
            if (component.Children.Count == 0) return false;

            // Selection moves to the first new child so the next action works at the new level.
            g.SelectedComponentId = component.Children[0].Id;
            g.NotifyBrokenComponentsChanged();
            return true;
        }

        /// <summary>
        /// Lays the word groups left to right across the full line width and converts each word's
        /// centre from the line's local axis into absolute coordinates. Leading and trailing
        /// whitespace is measured in the style of the word's first or last run, so gaps follow the
        /// surrounding text's font.
        /// </summary>
        static List<TextComponent> BuildAbsoluteWordTokens(
            GraphicClipData g, Guid? parentId, List<TextRun> runs, List<(string Leading, List<TextRun> Runs, string Trailing)> groups,
            double parentX, double parentY, double parentScale, double parentRotation)
        {
            var width = MeasureLine(runs, g).Width;
            // x walks from the left edge of the measured line, and each word's centre is x plus
            // half its width. Example: a 100-wide line "ab cd" with 40-wide words and a 20-wide
            // space gives centres -30 and 30.
            var x = -width / 2.0;
            var radians = parentRotation * Math.PI / 180.0;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            var children = new List<TextComponent>();
            for (var i = 0; i < groups.Count; i++)
            {
                var (leading, tokenRuns, trailing) = groups[i];
                if (!string.IsNullOrEmpty(leading)) x += MeasureText(leading, tokenRuns.FirstOrDefault() ?? runs[0], g);
                var tokenWidth = MeasureLine(tokenRuns, g).Width;
                var localX = x + tokenWidth / 2.0;
                x += tokenWidth;
                if (!string.IsNullOrEmpty(trailing)) x += MeasureText(trailing, tokenRuns.LastOrDefault() ?? runs[0], g);
                // Only the local X offset is rotated and scaled, because words sit on the parent's
                // horizontal axis. Example: a parent at (100, 50) with rotation 90 and scale 2
                // turns localX -30 into (100, -10).
                var absoluteX = parentX + cos * localX * parentScale;
                var absoluteY = parentY + sin * localX * parentScale;
                // Each word starts with the parent's scale and rotation, so it shares the line's
                // transform until it is edited.
                var child = new TextComponent
                {
                    Id = Guid.NewGuid(),
                    ParentId = parentId,
                    Level = TextBreakLevel.Word,
                    OrderIndex = i,
                    Text = string.Concat(tokenRuns.Select(r => r.Text)),
                    PositionX = Math.Round(absoluteX, 2),
                    PositionY = Math.Round(absoluteY, 2),
                    Scale = parentScale,
                    Rotation = parentRotation,
                    TrailingSeparator = trailing
                };
                foreach (var run in tokenRuns) child.Runs.Add(run);
                children.Add(child);
            }

            // Leading whitespace of the line is kept at the front of the first token.
            if (children.Count > 0 && !string.IsNullOrEmpty(groups[0].Leading))
            {
                // Without this, the leading whitespace would be lost on Join, which rebuilds text
                // only from runs and trailing separators. The inserted run takes the clip's
                // default style rather than the word's.
                children[0].Runs.Insert(0, CreateRun(groups[0].Leading, g));
                children[0].Text = groups[0].Leading + children[0].Text;
            }
            return children;
        }

        /// <summary>
        /// Splits a line or word into one child per character at the component's current place.
        /// Returns false when fewer than two characters result.
        /// </summary>
        static bool ReplaceComponentWithCharacters(GraphicClipData g, TextComponent component)
        {
            var sourceRuns = component.Runs.Count > 0
                ? component.Runs.Select(r => r.Clone()).ToList()
                : new List<TextRun> { CreateRun(component.Text, g) };
            component.Children.Clear();
            var children = BuildAbsoluteCharacterChildren(g, component.Id, sourceRuns, component.PositionX, component.PositionY, component.Scale, component.Rotation);
            if (children.Count <= 1) return false;
            foreach (var child in children)
                component.Children.Add(child);
            g.SelectedComponentId = component.Children[0].Id;
            g.NotifyBrokenComponentsChanged();
            return true;
        }

        static List<TextComponent> BuildAbsoluteCharacterChildren(
            GraphicClipData g, Guid? parentId, List<TextRun> sourceRuns,
            double parentX, double parentY, double parentScale, double parentRotation)
        {
            // Each character keeps a clone of its source run's style.
            var characters = new List<TextRun>();
            // Each char of a run's string, one UTF-16 code unit, becomes its own one-character
            // run; empty runs contribute nothing.
            foreach (var run in sourceRuns)
            {
                if (string.IsNullOrEmpty(run.Text)) continue;
                foreach (var c in run.Text)
                {
                    var child = run.Clone();
                    child.Text = c.ToString();
                    characters.Add(child);
                }
            }
            var children = new List<TextComponent>();
            // A single character cannot be split further, so an empty list makes the caller report
            // failure.
            if (characters.Count <= 1) return children;

            // Sequential layout logic: Calculate each character's width and space
            var measures = characters.Select(c => MeasureText(c.Text, c, g)).ToList();
            var tracking = g.Tracking;
            // Tracking is added between characters but not after the last one. Example: widths 10,
            // 12 and 10 with tracking 2 give a total of 36, a start of -18 and centres at -13, 0
            // and 13.
            var totalWidth = measures.Sum() + Math.Max(0, characters.Count - 1) * tracking;
            var startX = -totalWidth / 2.0;
            var radians = parentRotation * Math.PI / 180.0;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);

            var accumulatedX = startX;
            for (var i = 0; i < characters.Count; i++)
            {
                var w = measures[i];
                var localX = accumulatedX + w / 2.0;
                
                // Advance for next character using this character's width + tracking spacing
                accumulatedX += w + tracking;
                
                // Calculate center position of the character
                var absoluteX = parentX + cos * localX * parentScale;
                var absoluteY = parentY + sin * localX * parentScale;
                
                var child = new TextComponent
                {
                    Id = Guid.NewGuid(),
                    ParentId = parentId,
                    Level = TextBreakLevel.Character,
                    OrderIndex = i,
                    Text = characters[i].Text,
                    // Save center coordinates
                    PositionX = Math.Round(absoluteX, 2),
                    PositionY = Math.Round(absoluteY, 2),
                    Scale = parentScale,
                    Rotation = parentRotation,
                    TrailingSeparator = string.Empty
                };
                // The child owns its one-character run, which Join later clones and offsets.
                child.Runs.Add(characters[i]);
                children.Add(child);
            }
            return children;
        }

        /// <summary>
        /// Joins one level at a time. When the selected component has a parent, only that parent's
        /// children are baked into it. With no parent, the selection is at root level, so the whole
        /// tree is flattened into the clip's runs and the component list is emptied.
        /// </summary>
        public static bool Join(GraphicClipData? g)
        {
            if (!CanJoin(g)) return false;

            var selected = g!.FindComponent(g.SelectedComponentId) ?? g.GetLeafComponents().FirstOrDefault();
            var parent = selected != null ? g.FindParentComponent(selected.Id) : null;

            // Joining a deeper level bakes its children into their parent
            // component, which stays broken at its own level.
            if (parent != null)
            {
                BakeChildComponents(parent, g);
                g.SelectedComponentId = parent.Id;
                g.NotifyBrokenComponentsChanged();
                return true;
            }

            // Roots with children are baked first, so every root holds flat runs carrying its
            // children's offsets before the roots themselves are folded together.
            foreach (var component in g.BrokenComponents.Where(c => c.HasChildren))
                BakeChildComponents(component, g);

            // Ordering by OrderIndex restores reading order, and the baked runs carry each
            // component's displacement from the default layout as run offsets.
            var joined = BakeComponentsInto(
                g.BrokenComponents.OrderBy(c => c.OrderIndex).ToList(),
                g,
                out var aggregateX,
                out var aggregateY);
            g.TextRuns.Clear();
            foreach (var run in joined) g.TextRuns.Add(run);
            // UseRichText is set so that a later Break reads these offset-bearing runs through
            // SourceRuns instead of TextContent. TextContent is refreshed as their plain text.
            g.UseRichText = true;
            g.TextContent = string.Concat(g.TextRuns.Select(r => r.Text));
            g.BrokenComponents.Clear();
            // No components remain, so no selection can point into the tree.
            g.SelectedComponentId = null;
            g.NotifyBrokenComponentsChanged();
            return true;
        }

        /// <summary>
        /// Returns text to the clip's base style and default layout without joining. An unbroken
        /// clip only has its runs' font size, scale, rotation and offsets reset. A broken clip is
        /// reset at every depth and then repacked.
        /// </summary>
        public static void ResetLayout(GraphicClipData? g)
        {
            if (g == null || g.Kind != GraphicKind.Text) return;

            if (!g.IsBroken)
            {
                foreach (var run in g.TextRuns)
                {
                    run.FontSize = g.FontSize > 0 ? g.FontSize : 54;
                    run.Scale = 1;
                    run.Rotation = 0;
                    run.OffsetX = 0;
                    run.OffsetY = 0;
                }
                g.NotifyTextRunsChanged();
                return;
            }

            var fontSize = g.FontSize > 0 ? g.FontSize : 54;
            // Clearing comes first because MeasureFormatted multiplies each run's size by its
            // scale; measuring before the reset would size the layout from the old transform.
            ClearRecursive(g.BrokenComponents, fontSize);

            var root = g.BrokenComponents.OrderBy(c => c.OrderIndex).ToList();
            // Only the first root's level decides between the stacked-line layout and a single
            // centred row.
            if (root.Count > 0 && root[0].Level == TextBreakLevel.Line)
            {
                var measures = root.Select(c => MeasureLine(c.Runs.ToList(), g)).ToList();
                // Uses the same stacking and alignment rules as ReplaceRootWithLines, measured
                // from the reset runs.
                var spacing = g.LineSpacing > 0 ? g.LineSpacing : fontSize * 1.15;
                var heights = measures.Select(m => g.LineSpacing > 0 ? g.LineSpacing : Math.Max(m.Height, spacing)).ToList();
                var totalHeight = heights.Sum();
                var containerWidth = measures.Max(m => m.Width);
                var y = -totalHeight / 2.0;
                for (var i = 0; i < root.Count; i++)
                {
                    var component = root[i];
                    var lineHeight = heights[i];
                    var lineWidth = measures[i].Width;
                    component.Scale = 1;
                    component.Rotation = 0;
                    component.PositionY = Math.Round(y + lineHeight / 2.0, 2);
                    component.PositionX = string.Equals(g.TextAlignment, TNS.TextAlignment.Left, StringComparison.OrdinalIgnoreCase)
                        ? Math.Round(-containerWidth / 2.0 + lineWidth / 2.0, 2)
                        : string.Equals(g.TextAlignment, TNS.TextAlignment.Right, StringComparison.OrdinalIgnoreCase)
                            ? Math.Round(containerWidth / 2.0 - lineWidth / 2.0, 2)
                            : 0;
                    y += lineHeight;
                    // The words or characters of each line are repacked around the line's new
                    // centre.
                    if (component.HasChildren)
                        ResetSiblingLayout(component.Children.OrderBy(c => c.OrderIndex).ToList(), component.PositionX, component.PositionY, g);
                }
            }
            else ResetSiblingLayout(root, 0, 0, g);

            g.NotifyBrokenComponentsChanged();
        }

        /// <summary>
        /// Resets the transform of every component and run at all depths but leaves positions
        /// alone, since callers set positions afterwards. Every run gets the given font size, which
        /// drops any per-run sizes.
        /// </summary>
        static void ClearRecursive(IEnumerable<TextComponent> components, double fontSize)
        {
            foreach (var component in components)
            {
                component.Scale = 1;
                component.Rotation = 0;
                foreach (var run in component.Runs)
                {
                    run.FontSize = fontSize;
                    run.Scale = 1;
                    run.Rotation = 0;
                    run.OffsetX = 0;
                    run.OffsetY = 0;
                }
                if (component.HasChildren) ClearRecursive(component.Children, fontSize);
            }
        }

        /// <summary>
        /// Packs siblings left to right in one row centred on (centerX, centerY), then recurses so
        /// each level below is centred on its new parent. Widths come from the component's runs or,
        /// when it has none, its display text in the clip's default style. Example: words of 50 and
        /// 30 with a 10-wide space total 90, so their centres are centerX - 20 and centerX + 30.
        /// </summary>
        static void ResetSiblingLayout(List<TextComponent> components, double centerX, double centerY, GraphicClipData container)
        {
            if (components.Count == 0) return;

            var measures = new List<double>();
            var separatorWidths = new List<double>();
            var total = 0.0;

            for (var i = 0; i < components.Count; i++)
            {
                var sourceRuns = components[i].Runs.Count > 0
                    ? components[i].Runs.ToList()
                    : new List<TextRun> { CreateRun(components[i].GetDisplayText(), container) };
                var sourceSize = MeasureLine(sourceRuns, container);
                measures.Add(sourceSize.Width);
                total += sourceSize.Width;

                // A trailing separator adds its measured width; characters
                // without one are spaced by the container's tracking.
                var separatorWidth = i < components.Count - 1 && !string.IsNullOrEmpty(components[i].TrailingSeparator)
                    ? MeasureText(components[i].TrailingSeparator, sourceRuns.Last(), container)
                    : i < components.Count - 1 && components[i].Level == TextBreakLevel.Character ? container.Tracking : 0;
                // The last component never adds a gap, so the row is exactly as wide as its
                // content plus its inner gaps. Characters get the same tracking gap that
                // BuildAbsoluteCharacterChildren places between them.
                separatorWidths.Add(separatorWidth);
                total += separatorWidth;
            }

            var x = centerX - total / 2.0;
            for (var i = 0; i < components.Count; i++)
            {
                components[i].Scale = 1;
                components[i].Rotation = 0;
                components[i].PositionX = Math.Round(x + measures[i] / 2.0, 2);
                components[i].PositionY = Math.Round(centerY, 2);
                x += measures[i] + separatorWidths[i];

                // Children are re-packed around their parent's new centre.
                if (components[i].HasChildren)
                    ResetSiblingLayout(components[i].Children.OrderBy(c => c.OrderIndex).ToList(),
                        components[i].PositionX, components[i].PositionY, container);
            }
        }

        /// <summary>
        /// Collapses a nested component's children into its absolute layout and
        /// content. Its parent can then be baked normally without losing runs.
        /// </summary>
        static void BakeChildComponents(TextComponent component, GraphicClipData container)
        {
            if (!component.HasChildren) return;
            var descendants = component.Children.ToList();
            // Deeper levels are baked first, so each child already holds flat runs with its own
            // children's offsets before it is folded into this component.
            foreach (var descendant in descendants.Where(c => c.HasChildren))
                BakeChildComponents(descendant, container);

            var bakedRuns = BakeComponentsInto(
                descendants.OrderBy(c => c.OrderIndex).ToList(), container,
                out var aggregateX, out var aggregateY);
            // The component moves to the aggregate of its children's positions, and its runs carry
            // each child's offset from the default layout around that point. Scale and rotation
            // reset to neutral because they now live in the runs.
            component.PositionX = Math.Round(aggregateX, 2);
            component.PositionY = Math.Round(aggregateY, 2);
            component.Scale = 1;
            component.Rotation = 0;
            component.Runs.Clear();
            foreach (var run in bakedRuns) component.Runs.Add(run);
            component.Text = string.Concat(component.Runs.Select(r => r.Text));
            // Clearing the children makes the component a leaf again at its own level.
            component.Children.Clear();
        }

        /// <summary>
        /// Turns sibling components into one run list for their common parent. It recomputes where
        /// each component would sit in the default layout relative to an aggregate centre. The
        /// difference between the actual and the default position is added to the run offsets.
        /// Lines are laid out against the clip centre, so their aggregate is forced to zero; other
        /// levels use the average of their positions.
        /// </summary>
        static List<TextRun> BakeComponentsInto(List<TextComponent> components,
            GraphicClipData container, out double aggregateX, out double aggregateY)
        {
            // Example: two 10-wide characters with tracking 2 get default centres -6 and 6. At
            // positions 94 and 106 the aggregate is 100 and both deltas are 0, so an untouched row
            // gains no offset.
            aggregateX = components.Count > 0 ? components.Average(c => c.PositionX) : 0;
            aggregateY = components.Count > 0 ? components.Average(c => c.PositionY) : 0;
            var isLineRoot = components.Count > 0 && components[0].Level == TextBreakLevel.Line;

            var outputRuns = new List<TextRun>();
            var originOffsets = new List<Point>();
            if (isLineRoot)
            {
                var measures = components.Select(c => MeasureLine(c.Runs.ToList(), container)).ToList();
                // Same stacking and alignment as ReplaceRootWithLines, giving each line its
                // default centre relative to the clip.
                var spacing = container.LineSpacing > 0 ? container.LineSpacing : (container.FontSize > 0 ? container.FontSize : 54) * 1.15;
                var heights = measures.Select(m => container.LineSpacing > 0 ? container.LineSpacing : Math.Max(m.Height, spacing)).ToList();
                var totalHeight = heights.Sum();
                var maxWidth = measures.Max(m => m.Width);
                var top = -totalHeight / 2.0;
                for (var i = 0; i < components.Count; i++)
                {
                    var centerY = top + heights[i] / 2.0;
                    top += heights[i];
                    var offsetX = string.Equals(container.TextAlignment, TNS.TextAlignment.Left, StringComparison.OrdinalIgnoreCase)
                        ? -maxWidth / 2.0 + measures[i].Width / 2.0
                        : string.Equals(container.TextAlignment, TNS.TextAlignment.Right, StringComparison.OrdinalIgnoreCase)
                            ? maxWidth / 2.0 - measures[i].Width / 2.0
                            : 0;
                    originOffsets.Add(new Point(offsetX, centerY));
                }
                aggregateX = 0;
                aggregateY = 0;
            }
            else
            {
                // Same row packing as ResetSiblingLayout, centred on zero, so the origins line up
                // with a freshly reset layout.
                var widths = new List<double>();
                var spacings = new List<double>();
                var total = 0.0;
                for (var i = 0; i < components.Count; i++)
                {
                    var sourceRuns = components[i].Runs.Count > 0
                        ? components[i].Runs.ToList()
                        : new List<TextRun> { CreateRun(components[i].Text, container) };
                    var w = MeasureLine(sourceRuns, container).Width;
                    widths.Add(w);
                    total += w;
                    var spacing = i < components.Count - 1 && !string.IsNullOrEmpty(components[i].TrailingSeparator)
                        ? MeasureText(components[i].TrailingSeparator, sourceRuns.Last(), container)
                        : i < components.Count - 1 && components[i].Level == TextBreakLevel.Character ? container.Tracking : 0;
                    spacings.Add(spacing);
                    total += spacing;
                }
                var start = -total / 2.0;
                for (var i = 0; i < components.Count; i++)
                {
                    originOffsets.Add(new Point(start + widths[i] / 2.0, 0));
                    start += widths[i] + spacings[i];
                }
            }

            // Each component's displacement from its laid-out origin, its scale
            // and its rotation are folded into its runs.
            for (var i = 0; i < components.Count; i++)
            {
                var component = components[i];
                var deltaX = component.PositionX - aggregateX - originOffsets[i].X;
                var deltaY = component.PositionY - aggregateY - originOffsets[i].Y;
                // Runs are cloned so the component's own runs stay unchanged. A component without
                // runs contributes its Text in the clip's default style.
                var cloned = component.Runs.Count > 0
                    ? component.Runs.Select(r => r.Clone()).ToList()
                    : new List<TextRun> { CreateRun(component.Text, container) };
                foreach (var run in cloned)
                {
                    run.OffsetX = Math.Round(run.OffsetX + deltaX, 2);
                    run.OffsetY = Math.Round(run.OffsetY + deltaY, 2);
                    // Scale multiplies and rotation adds, so a run already transformed by an
                    // earlier bake keeps that transform beneath the component's. Values of zero or
                    // below count as 1. Example: run scale 1.5 inside a component of scale 2
                    // becomes 3.
                    run.Scale = Math.Round((run.Scale > 0 ? run.Scale : 1) *
                        (component.Scale > 0 ? component.Scale : 1), 3);
                    run.Rotation = Math.Round(run.Rotation + component.Rotation, 1);
                }

                // The separator copies the last run's style and scale but not its offsets or
                // rotation. None follows the last component, matching the layout, which adds no
                // gap after it.
                if (i < components.Count - 1 && !string.IsNullOrEmpty(component.TrailingSeparator))
                {
                    var separatorRun = cloned[^1].Clone();
                    separatorRun.Text = component.TrailingSeparator;
                    separatorRun.OffsetX = 0;
                    separatorRun.OffsetY = 0;
                    separatorRun.Rotation = 0;
                    cloned.Add(separatorRun);
                }
                outputRuns.AddRange(cloned);
            }
            return outputRuns;
        }

        /// <summary>
        /// Builds a run in the clip's base style, with ComponentDefaults and size 54 as fallbacks.
        /// It is used wherever a component or a piece of text has no runs of its own.
        /// </summary>
        static TextRun CreateRun(string text, GraphicClipData g) => new()
        {
            Text = text,
            FontFamily = string.IsNullOrWhiteSpace(g.FontFamily) ? ComponentDefaults.FontFamily : g.FontFamily,
            FontSize = g.FontSize > 0 ? g.FontSize : 54,
            FontColorHex = string.IsNullOrWhiteSpace(g.FontColorHex) ? ComponentDefaults.FontColorArgb : g.FontColorHex,
            IsBold = g.IsBold,
            IsItalic = g.IsItalic
        };

        static List<TextRun> SourceRuns(GraphicClipData g)
        {
            // Plain clips, and rich clips with no runs, become one run of TextContent, or of the
            // default text when that is null. Otherwise the runs are cloned so splitting never
            // edits the clip's own runs.
            if (!g.UseRichText || g.TextRuns.Count <= 0)
                return new List<TextRun> { CreateRun(g.TextContent ?? TB.DefaultText(), g) };
            return g.TextRuns.Select(r => r.Clone()).ToList();
        }

        static List<List<TextRun>> SplitLines(List<TextRun> runs)
        {
            // Starts with one empty line so the first run always has a line to join, and the
            // result is never empty.
            var lines = new List<List<TextRun>> { new() };
            // A run with no break extends the current line, so styled runs within a line stay
            // together. Example: runs "ab", a line break and "c", followed by a run "d", give
            // lines [ab] and [c, d].
            foreach (var run in runs)
            {
                // Every CR LF pair, CR, LF and paragraph separator starts a new line. Empty lines
                // are kept, so a blank line in the text stays a line of its own.
                var parts = (run.Text ?? string.Empty).Split(new[] { TB.CR() + TB.LF(), TB.CR(), TB.ParagraphSeparator(), TB.LF() }, StringSplitOptions.None);
                for (var i = 0; i < parts.Length; i++)
                {
                    if (i > 0) lines.Add(new List<TextRun>());
                    // Empty parts add no run, but the line boundary they caused is kept.
                    if (parts[i].Length > 0)
                    {
                        var piece = run.Clone();
                        piece.Text = parts[i];
                        lines[^1].Add(piece);
                    }
                }
            }
            return lines;
        }

        /// <summary>
        /// Splits runs into words. Whitespace before the first word is kept as
        /// that word's leading text; whitespace after a word becomes its
        /// trailing separator.
        /// </summary>
        static List<(string Leading, List<TextRun> Runs, string Trailing)> SplitWords(List<TextRun> runs)
        {
            var tokens = new List<(string Leading, List<TextRun> Runs, string Trailing)>();
            var currentRuns = new List<TextRun>();
            var leading = string.Empty;
            var trailing = string.Empty;
            var hasTrailing = false;
            // Example: "  hi there " gives ("  ", [hi], " ") and ("", [there], " "). A word split
            // across differently styled runs stays one token with several runs, because a token
            // closes only when non-whitespace follows whitespace. Empty or whitespace-only input
            // yields no tokens.
            foreach (var run in runs)
            {
                var text = run.Text ?? string.Empty;
                var index = 0;
                while (index < text.Length)
                {
                    // Each pass takes a maximal stretch of characters within the run that are
                    // either all whitespace or all non-whitespace.
                    var whitespace = char.IsWhiteSpace(text[index]);
                    var start = index;
                    while (index < text.Length && char.IsWhiteSpace(text[index]) == whitespace) index++;
                    var segment = text.Substring(start, index - start);

                    if (whitespace)
                    {
                        // Whitespace counts as leading only before the first word; after any word
                        // it becomes that word's trailing separator, so only the first token can
                        // carry leading text.
                        if (currentRuns.Count == 0 && !hasTrailing)
                            leading += segment;
                        else
                        {
                            hasTrailing = true;
                            trailing += segment;
                        }
                        continue;
                    }

                    // A word closes only when new non-whitespace text follows its trailing
                    // whitespace.
                    if (hasTrailing && currentRuns.Count > 0)
                    {
                        tokens.Add((leading, currentRuns, trailing));
                        currentRuns = new List<TextRun>();
                        leading = string.Empty;
                        trailing = string.Empty;
                        hasTrailing = false;
                    }

                    var piece = run.Clone();
                    piece.Text = segment;
                    currentRuns.Add(piece);
                }
            }
            // The last word is added even without trailing whitespace; whitespace that no word
            // follows is dropped.
            if (currentRuns.Count > 0) tokens.Add((leading, currentRuns, trailing));
            return tokens;
        }

        /// <summary>
        /// Width sums each run's width, including trailing spaces, and height is that of the
        /// tallest run. Tracking is added once between each pair of characters across all runs.
        /// Example: runs "ab" (20 wide) and "c" (10 wide) with tracking 2 give 30 + 2 × 2 = 34.
        /// Both sizes are at least 1, so empty lines still measure 1 by 1.
        /// </summary>
        static Size MeasureLine(List<TextRun> runs, GraphicClipData g)
        {
            double w = 0, h = 0;
            foreach (var run in runs)
            {
                if (string.IsNullOrEmpty(run.Text)) continue;
                var measured = MeasureFormatted(run.Text, run, g);
                w += measured.WidthIncludingTrailingWhitespace;
                if (measured.Height > h) h = measured.Height;
            }
            if (runs.Count > 0 && Math.Abs(g.Tracking) > 0.01)
            {
                var characters = runs.Sum(r => r.Text?.Length ?? 0);
                w += Math.Max(0, characters - 1) * g.Tracking;
            }
            return new Size(Math.Max(1, w), Math.Max(1, h));
        }

        /// <summary>
        /// Measures text in one run's style, including trailing whitespace so separators get their
        /// real gap; empty text measures 0.
        /// </summary>
        static double MeasureText(string text, TextRun style, GraphicClipData g)
            => string.IsNullOrEmpty(text) ? 0 : MeasureFormatted(text, style, g).WidthIncludingTrailingWhitespace;

        /// <summary>
        /// Font falls back from the run's to the clip's to the default. Size is the run's size,
        /// else the clip's, else 54, times the run's scale, and at least 1. Culture, left-to-right
        /// flow, white brush and 1 pixel per DIP are fixed, so results depend only on the text,
        /// typeface and size.
        /// </summary>
        static FormattedText MeasureFormatted(string text, TextRun style, GraphicClipData g)
        {
            var fontFamily = new FontFamily(string.IsNullOrWhiteSpace(style.FontFamily)
                ? (string.IsNullOrWhiteSpace(g.FontFamily) ? ComponentDefaults.FontFamily : g.FontFamily)
                : style.FontFamily);
            var fontSize = Math.Max(1, (style.FontSize > 0 ? style.FontSize : g.FontSize > 0 ? g.FontSize : 54) * (style.Scale > 0 ? style.Scale : 1));
            var typeface = new Typeface(fontFamily, style.IsItalic ? FontStyles.Italic : FontStyles.Normal,
                style.IsBold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.White, 1);
        }
    }
}
