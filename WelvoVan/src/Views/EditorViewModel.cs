/*
 * Declares enums for the clip replacement mode and for mask editing, including which side or
 * corner is being handled and the current drag mode.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Services.BackgroundRemoval;
using WelvoVan.Services.RenderPipeline;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;

/// <summary>
/// Each enum in this file starts with None at value 0, so an unset value means no mode or no
/// interaction.
/// </summary>
public enum ReplaceClipMode
{
    None,
    WholeMedia,
    ClipOnly
}

public enum MaskInteractionSide
{
    None,
    Top,
    Right,
    Bottom,
    Left
}

public enum MaskInteractionCorner
{
    None,
    TopLeft,
    TopRight,
    BottomRight,
    BottomLeft
}

public enum MaskDragMode
{
    None,
    DrawNew,
    DrawFreeform,
    Move,
    SideResize,
    CornerResize,
    Rotate,
    Feather,
    FreeformMovePoint,
    FreeformCurveSide
}
