/*
 * Hashes strings with 32-bit FNV-1a and reinterprets a value's memory as another element type, for
 * spans or references.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WelvoVan
{
    internal sealed class HashHelpers
    {
        internal static uint ComputeStringHash(string text)
        {
            uint result = 0u;
            // Null yields 0, while an empty string returns the start value unchanged.
            if (text != null)
            {
                result = 2166136261u;
                for (int i = 0; i < text.Length; i++)
                {
                    result = (text[i] ^ result) * 16777619u;
                }
            }
            return result;
        }

        internal static ReadOnlySpan<TTo> CreateReadOnlySpan<TFrom, TTo>(in TFrom buffer, int length)
        {
            // length counts TTo elements from buffer and is not checked against its real size.
            return MemoryMarshal.CreateReadOnlySpan(in Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef(in buffer)), length);
        }

        internal static ref TTo ElementAt<TFrom, TTo>(ref TFrom source, int index)
        {
            // index steps by the size of TTo, not TFrom.
            return ref Unsafe.Add(ref Unsafe.As<TFrom, TTo>(ref source), index);
        }
    }
}
