// Stand-in for the hidden string helper nuwf("…") of XmemlImportReport (decision 1 of the project notes).
// The real helper hides its text; nothing here decodes it. It hands back the hidden form unchanged.
namespace WelvoVan.Services;

public sealed partial class XmemlImportReport
{
    private static string nuwf(string s) => s;
}
