/*
 * Declares enums for the remembered delete target and the active selection panel.
 */
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

public enum DeleteTargetMemory
{
    None,
    TimelineClips,
    LayerHeader,
    MediaClip,
    Keyframes
}

public enum ActiveSelectionPanel
{
    Timeline,
    MediaPool,
    Keyframes
}
