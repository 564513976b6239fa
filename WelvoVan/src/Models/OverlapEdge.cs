/*
 * Bit flags telling which ends of a span overlap, so values can be combined bitwise.
 */
using System;

namespace WelvoVan.Models;

[Flags]
public enum OverlapEdge
{
    None = 0,
    Start = 1,
    End = 2,
    /// <summary>
    /// Equals Start | End (1 | 2), so HasFlag(Start) and HasFlag(End) are both true for it.
    /// </summary>
    Both = 3
}
