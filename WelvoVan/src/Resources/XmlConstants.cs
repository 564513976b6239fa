// Readable string table XmlConstants: the xmeml interpolation names that its callers use.
namespace WelvoVan.Models;

public static class XmlConstants
{
    public const string BezierInterpolation = "bezier";
    public const string Constant = "constant";
    public const string EaseInInterpolation = "ease in";
    public const string EaseOutInterpolation = "ease out";
    public const string LinearInterpolation = "linear";
}
