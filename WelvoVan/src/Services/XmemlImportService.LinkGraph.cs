/*
 * Disjoint-set lookups that ProgressPair uses to join clipitems connected through link ids. The
 * dictionary maps each id to its parent, and a root maps to itself.
 */
namespace WelvoVan.Services;

public static partial class XmemlImportService
{
    private enum XmemlClipEdge { Crossfade, Incoming, Outgoing }

    // --- Disjoint-set helpers for grouping clip items through <linkclipref> references ---

    private static string LinkGraphFind(Dictionary<string, string> d, string id)
    {
        // Follows parents up to the root, then points every visited id straight at that root so
        // later lookups are short. An id absent from the dictionary is its own root.
        var chain = new List<string>();
        var current = id;
        while (d.TryGetValue(current, out var parent) && !string.Equals(parent, current, StringComparison.Ordinal))
        {
            chain.Add(current);
            current = parent;
        }
        foreach (var node in chain)
        {
            d[node] = current;
        }
        return current;
    }

    private static void LinkGraphUnion(Dictionary<string, string> d, string a, string b)
    {
        // Ids not seen before start as their own roots.
        if (!d.ContainsKey(a)) d[a] = a;
        if (!d.ContainsKey(b)) d[b] = b;
        var rootA = LinkGraphFind(d, a);
        var rootB = LinkGraphFind(d, b);
        if (!string.Equals(rootA, rootB, StringComparison.Ordinal))
        {
            // The second root is hung under the first. No rank is kept, so tree depth is kept
            // short only by the path compression in LinkGraphFind.
            d[rootB] = rootA;
        }
    }
}
