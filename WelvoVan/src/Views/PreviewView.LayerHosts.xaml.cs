/*
 * Maps layer indexes to the preview's named XAML elements and keeps those elements in step with
 * the view model's visual layers. Indexes 0 to 9 map to fixed grids, hosts, graphic presenters and
 * copy rectangles, and higher indexes are looked up in dictionaries of dynamically created slots.
 * UpdateGraphicOverlay first grows the slot set with EnsureVisualSlots, so dynamic hosts exist
 * before GetGraphicHost is asked for them. UpdateBlendMode builds a shader effect for one layer
 * whose backdrop is the grid of the next layer index, and AttachOriginalCopies points each fixed
 * copy rectangle at its source host through a VisualBrush.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WelvoVan.Effects;
using WelvoVan.Models;
using WelvoVan.ViewModels;
using AudioVisualGraphicModel = WelvoVan.Models.GraphicClipData;
using WelvoVan.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MediaColor = System.Windows.Media.Color;
using FFmpegPixelFormat = FFmpeg.AutoGen.AVPixelFormat;
using WinDrawingBitmap = System.Drawing.Bitmap;
using WinDrawingGraphics = System.Drawing.Graphics;
using WinDrawingImage = System.Drawing.Image;
using WinDrawingSize = System.Drawing.Size;

namespace WelvoVan.Views
{
    public partial class PreviewView : UserControl
    {
        private bool HasAnyAnimatedGraphic()
        {
            // With no view model there are no layers to inspect, so nothing counts as animated.
            if (_viewModel is null)
            {
                return false;
            }

            foreach (PreviewVisualLayer layer in _viewModel.VisualLayers)
            {
                // Only active graphic layers are inspected, so an inactive layer with animated
                // text is ignored.
                if (!layer.IsActive || !layer.IsGraphic)
                {
                    continue;
                }

                // The comparison with true treats a null GraphicData the same as non-animated
                // text.
                if (layer.GraphicData?.IsAnimatedText == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the grid that backs the given visual layer (static or dynamic), giving
        /// the BlendModeEffect a stable Visual reference to sample from.
        /// </summary>
        private Grid? GetLayerGrid(int index)
        {
            return index switch
            {
                0 => VisualLayer1Grid,
                1 => VisualLayer2Grid,
                2 => VisualLayer3Grid,
                3 => VisualLayer4Grid,
                4 => VisualLayer5Grid,
                5 => VisualLayer6Grid,
                6 => VisualLayer7Grid,
                7 => VisualLayer8Grid,
                8 => VisualLayer9Grid,
                9 => VisualLayer10Grid,
                // Dynamic layers: look up the dynamic-slot dictionary. Falls through to null
                // if the slot hasn't been created yet.
                _ => _dynamicSourceHosts.TryGetValue(index, out Grid? grid) ? grid : null,
            };
        }

        /// <summary>
        /// Attaches a <see cref="VisualBrush"/> (Stretch.Fill, centered alignment) to a rendered
        /// copy so it matches the source host. No-ops if copy is not a <see cref="Rectangle"/>
        /// or source is null.
        /// </summary>
        private static void AttachOriginalCopy(FrameworkElement? copy, Visual? source)
        {
            // Beyond the documented no-ops, a copy that is some other FrameworkElement type is
            // left untouched rather than filled.
            if (copy is not Rectangle targetCopy || source is null)
            {
                return;
            }

            targetCopy.Fill = new VisualBrush(source)
            {
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };
        }

        private void AttachOriginalCopies()
        {
            // Only the ten fixed slots are covered, because GetOriginalCopy and GetSourceHost
            // return null for index 10 and up, which AttachOriginalCopy then ignores.
            for (int i = 0; i < 10; i++)
            {
                AttachOriginalCopy(GetOriginalCopy(i), GetSourceHost(i));
            }
        }

        private Rectangle? GetOriginalCopy(int index)
        {
            // Returns null for any index outside 0 to 9, with no dynamic lookup as GetLayerGrid
            // and GetGraphicHost have.
            return index switch
            {
                0 => OriginalLayer1,
                1 => OriginalLayer2,
                2 => OriginalLayer3,
                3 => OriginalLayer4,
                4 => OriginalLayer5,
                5 => OriginalLayer6,
                6 => OriginalLayer7,
                7 => OriginalLayer8,
                8 => OriginalLayer9,
                9 => OriginalLayer10,
                _ => null,
            };
        }

        private Visual? GetSourceHost(int index)
        {
            // Returns null for any index outside 0 to 9, so dynamic layers have no source host
            // here.
            return index switch
            {
                0 => VisualLayer1Host,
                1 => VisualLayer2Host,
                2 => VisualLayer3Host,
                3 => VisualLayer4Host,
                4 => VisualLayer5Host,
                5 => VisualLayer6Host,
                6 => VisualLayer7Host,
                7 => VisualLayer8Host,
                8 => VisualLayer9Host,
                9 => VisualLayer10Host,
                _ => null,
            };
        }

        private ContentPresenter? GetGraphicHost(int index)
        {
            // Indexes from 10 up are looked up in _dynamicGraphicHosts, giving null until a slot
            // for that index exists.
            return index switch
            {
                0 => VisualLayer1GraphicHost,
                1 => VisualLayer2GraphicHost,
                2 => VisualLayer3GraphicHost,
                3 => VisualLayer4GraphicHost,
                4 => VisualLayer5GraphicHost,
                5 => VisualLayer6GraphicHost,
                6 => VisualLayer7GraphicHost,
                7 => VisualLayer8GraphicHost,
                8 => VisualLayer9GraphicHost,
                9 => VisualLayer10GraphicHost,
                _ => _dynamicGraphicHosts.TryGetValue(index, out ContentPresenter? graphicHost) ? graphicHost : null,
            };
        }
        /// <summary>
        /// Applies (or removes) a <see cref="BlendModeEffect"/> on the visual layer at <paramref name="layerIndex"/>.
        /// </summary>
        /// <remarks>
        /// The backdrop sampled for the blend is the grid of the layer at layerIndex+1. When no such layer
        /// exists or its grid is not visible, a small black rectangle is used as the backdrop instead.
        /// </remarks>
        private void UpdateBlendMode(int layerIndex)
        {
            try
            {
                // Out-of-range indexes are ignored silently rather than clearing any effect.
                if (_viewModel is null || layerIndex < 0 || layerIndex >= _viewModel.VisualLayers.Count)
                {
                    return;
                }

                PreviewVisualLayer layer = _viewModel.VisualLayers[layerIndex];
                string blendMode = layer.BlendMode;
                // The match against the normal mode ignores case, and a null or empty mode is
                // treated the same way, both clearing the layer's effect.
                if (string.Equals(blendMode, PreviewVisualLayer.NormalBlendMode, StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrEmpty(blendMode))
                {
                    layer.EffectiveBlendEffect = null;
                    return;
                }

                // The backdrop comes from the next index, not the previous one. For example, with
                // 3 layers and layerIndex 2, belowIndex is 3, which fails the count check, so
                // belowGrid is null and the black backdrop is used.
                int belowIndex = layerIndex + 1;
                Grid? belowGrid = belowIndex < _viewModel.VisualLayers.Count
                    ? GetLayerGrid(belowIndex)
                    : null;

                var effect = new BlendModeEffect
                {
                    BlendModeIndex = BlendModeEffect.GetBlendModeIndex(blendMode)
                };

                // A grid that exists but is Hidden or Collapsed also falls back to the black
                // backdrop.
                if (belowGrid is not null && belowGrid.Visibility == Visibility.Visible)
                {
                    effect.Background = new VisualBrush(belowGrid);
                }
                else
                {
                    // No content below: feed a black backdrop so the shader still receives a valid input.
                    effect.Background = new VisualBrush(
                        new Rectangle
                        {
                            Width = 16,
                            Height = 16,
                            Fill = System.Windows.Media.Brushes.Black
                        });
                }

                // A new effect and brush are built on every call, replacing whatever effect the
                // layer held before.
                layer.EffectiveBlendEffect = effect;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. If the failure happens before this assignment,
                // the layer keeps its previous effect.
                AppLogger.LogError($"Failed to update blend mode on layer {layerIndex}: {ex.Message}", "PreviewView", ex);
            }
        }
        private void UpdateGraphicOverlay(bool force = false)
        {
            if (_viewModel is null)
            {
                return;
            }

            // Slots must exist before the loop, or GetGraphicHost would return null for dynamic
            // indexes and those layers would be skipped.
            EnsureVisualSlots(_viewModel.VisualLayers.Count);
            for (int i = 0; i < _viewModel.VisualLayers.Count; i++)
            {
                ContentPresenter? graphicHost = GetGraphicHost(i);
                // A layer whose host still cannot be found is skipped without rendering.
                if (graphicHost is null)
                {
                    continue;
                }

                PreviewVisualLayer visualSlot = _viewModel.VisualLayers[i];
                // Inactive or non-graphic layers pass null instead of being skipped, so their host
                // is still handed to RenderGraphicToHost together with the force flag.
                AudioVisualGraphicModel? graphicData = visualSlot.IsActive && visualSlot.IsGraphic
                    ? visualSlot.GraphicData
                    : null;

                RenderGraphicToHost(graphicHost, graphicData, visualSlot, force);
            }
        }

        private void EnsureVisualSlots(int count)
        {
            if (_viewModel is null)
            {
                return;
            }

            // Slots are created one at a time, using the current count as the next index. This
            // loop ends only if each CreateDynamicLayerSlot call adds an entry to
            // _dualBufferSlots. A count at or below the existing number of slots creates nothing.
            while (_dualBufferSlots.Count < count)
            {
                CreateDynamicLayerSlot(_dualBufferSlots.Count);
            }
        }
    }
}
