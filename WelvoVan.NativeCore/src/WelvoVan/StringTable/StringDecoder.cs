/*
 * Holds a 326-byte table from which 26 strings are recovered on demand. The static constructor
 * transforms every byte once, in place, by XOR-ing it with its own index and with 170. Each
 * accessor then reads its fixed slice as UTF-8 on first use and caches the result in
 * DecodedStrings. The slices are packed back to back, each starting where the previous one ends,
 * running from offset 0 to 326.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace WelvoVan.StringTable;

/// <summary>
/// Lazily decoded string table; each slot is decoded once and cached.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class StringDecoder
{
    /// <summary>
    /// Mutated in place by the static constructor, so after type initialization it holds the
    /// transformed bytes rather than the literal values.
    /// </summary>
    internal static byte[] EncodedBytes;
    /// <summary>
    /// One cache entry per accessor. Null means that slot has not been read yet.
    /// </summary>
    internal static string?[] DecodedStrings;

    static StringDecoder()
    {
        // The length of 26 matches the accessors, slot 0 through slot 25.
        DecodedStrings = new string?[26];
        EncodedBytes = new byte[]
        {
            228, 202, 220, 192, 216, 202, 237, 216, 198, 202, 207, 236, 207, 223, 193, 215,
            128, 155, 219, 203, 219, 222, 200, 212, 221, 221, 144, 215, 215, 222, 216, 208,
            238, 171, 160, 236, 252, 253, 227, 255, 162, 170, 206, 224, 242, 238, 242, 224,
            219, 238, 252, 240, 241, 210, 245, 229, 247, 225, 170, 177, 247, 243, 240, 181,
            153, 132, 157, 155, 141, 138, 204, 139, 131, 138, 140, 132, 130, 199, 204, 128,
            136, 137, 151, 139, 222, 153, 157, 153, 151, 144, 130, 158, 133, 132, 146, 148,
            174, 174, 191, 160, 190, 170, 236, 161, 167, 165, 180, 182, 175, 183, 161, 183,
            179, 188, 176, 173, 169, 182, 172, 184, 242, 183, 191, 166, 184, 179, 189, 165,
            10, 95, 71, 9, 76, 67, 77, 78, 73, 71, 73, 81, 6, 83, 75, 5,
            77, 83, 81, 77, 91, 92, 85, 79, 81, 95, 85, 17, 85, 91, 91, 70,
            111, 109, 105, 109, 107, 47, 120, 98, 34, 97, 108, 96, 101, 108, 98, 100,
            126, 126, 56, 109, 113, 63, 107, 117, 123, 103, 117, 102, 127, 103, 113, 121,
            15, 13, 28, 30, 7, 31, 9, 9, 13, 20, 14, 22, 15, 23, 1, 69,
            8, 18, 31, 17, 10, 95, 8, 18, 82, 31, 21, 23, 2, 0, 29, 5,
            47, 107, 36, 44, 40, 59, 108, 57, 45, 99, 50, 40, 33, 47, 48, 50,
            51, 43, 61, 121, 60, 48, 40, 41, 61, 62, 112, 37, 57, 119, 32, 58,
            218, 220, 193, 217, 203, 143, 216, 194, 210, 131, 212, 206, 134, 197, 203, 209,
            206, 212, 213, 206, 215, 207, 217, 157, 192, 218, 215, 217, 194, 192, 221, 197,
            239, 171, 253, 249, 249, 230, 252, 232, 247, 243, 227, 232, 244, 228, 232, 224,
            232, 250, 252, 240, 255, 243, 255, 244, 224, 240, 252, 244, 182, 248, 228, 240,
            132, 136, 132, 134, 141, 132
        };
        // The key includes each byte's position, so bytes cannot be moved or inserted without
        // changing every later value and every later offset. The runtime runs a static constructor
        // only once, so the transform is never applied twice.
        for (int i = 0; i < EncodedBytes.Length; i++)
            EncodedBytes[i] = (byte)(EncodedBytes[i] ^ i ^ 170);
    }

    /// <summary>
    /// Offset and length count bytes, not characters. The decoded string is stored in its slot so
    /// that later accessor calls return it without decoding again.
    /// </summary>
    private static string Decode(int slot, int offset, int length)
    {
        string value = Encoding.UTF8.GetString(EncodedBytes, offset, length);
        DecodedStrings[slot] = value;
        return value;
    }

    /// <summary>
    /// Each accessor returns the cached string if there is one, and otherwise decodes its slice.
    /// For example, slot 3 covers bytes 85 to 88, and slot 4 starts right after it at 89.
    /// </summary>
    public static string GetStringSlot0() => DecodedStrings[0] ?? Decode(0, 0, 41);
    public static string GetStringSlot1() => DecodedStrings[1] ?? Decode(1, 41, 1);
    public static string GetStringSlot2() => DecodedStrings[2] ?? Decode(2, 42, 43);
    public static string GetStringSlot3() => DecodedStrings[3] ?? Decode(3, 85, 4);
    public static string GetStringSlot4() => DecodedStrings[4] ?? Decode(4, 89, 9);
    public static string GetStringSlot5() => DecodedStrings[5] ?? Decode(5, 98, 9);
    public static string GetStringSlot6() => DecodedStrings[6] ?? Decode(6, 107, 9);
    public static string GetStringSlot7() => DecodedStrings[7] ?? Decode(7, 116, 9);
    public static string GetStringSlot8() => DecodedStrings[8] ?? Decode(8, 125, 12);
    public static string GetStringSlot9() => DecodedStrings[9] ?? Decode(9, 137, 12);
    public static string GetStringSlot10() => DecodedStrings[10] ?? Decode(10, 149, 12);
    public static string GetStringSlot11() => DecodedStrings[11] ?? Decode(11, 161, 13);
    public static string GetStringSlot12() => DecodedStrings[12] ?? Decode(12, 174, 13);
    public static string GetStringSlot13() => DecodedStrings[13] ?? Decode(13, 187, 8);
    public static string GetStringSlot14() => DecodedStrings[14] ?? Decode(14, 195, 8);
    public static string GetStringSlot15() => DecodedStrings[15] ?? Decode(15, 203, 18);
    public static string GetStringSlot16() => DecodedStrings[16] ?? Decode(16, 221, 18);
    public static string GetStringSlot17() => DecodedStrings[17] ?? Decode(17, 239, 18);
    public static string GetStringSlot18() => DecodedStrings[18] ?? Decode(18, 257, 18);
    public static string GetStringSlot19() => DecodedStrings[19] ?? Decode(19, 275, 10);
    public static string GetStringSlot20() => DecodedStrings[20] ?? Decode(20, 285, 7);
    public static string GetStringSlot21() => DecodedStrings[21] ?? Decode(21, 292, 6);
    public static string GetStringSlot22() => DecodedStrings[22] ?? Decode(22, 298, 6);
    public static string GetStringSlot23() => DecodedStrings[23] ?? Decode(23, 304, 6);
    public static string GetStringSlot24() => DecodedStrings[24] ?? Decode(24, 310, 11);
    /// <summary>
    /// The last slice, offset 321 plus length 5, ends at 326, which is the full length of the
    /// array.
    /// </summary>
    public static string GetStringSlot25() => DecodedStrings[25] ?? Decode(25, 321, 5);
}
