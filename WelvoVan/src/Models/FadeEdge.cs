using System;

namespace WelvoVan.Models;

/// <summary>
/// Which end of a clip a fade handle belongs to; the fade counterpart of OverlapEdge.
/// </summary>
[Flags]
public enum FadeEdge
{
    None = 0,
    In = 1,
    Out = 2
}
