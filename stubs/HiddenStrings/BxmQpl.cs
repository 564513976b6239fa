// Stand-in for the hidden string table Bxm.Qpl (decision 1 of the project notes).
// The real table hides its text; nothing here decodes it. Each accessor hands back its own name.
namespace Bxm;

public static class Qpl
{
    public static string Kin() => "Kin";
    public static string Kvs => "Kvs";
    public static string Vmi() => "Vmi";
    public static string Wyh() => "Wyh";
    public static string Wyi() => "Wyi";
    public static string Xxk() => "Xxk";
    public static string Xxl() => "Xxl";
    public static string Xxm() => "Xxm";
    public static string Xxn() => "Xxn";
    public static string Xxo() => "Xxo";
    public static string Xxp() => "Xxp";
    public static string Xxq() => "Xxq";
    public static string Xxr() => "Xxr";
    public static string Xxs() => "Xxs";
    public static string Xxt() => "Xxt";
    public static string Xxu() => "Xxu";
    public static string Xxv() => "Xxv";
    public static string Xxw() => "Xxw";
    public static string Xxx() => "Xxx";
    public static string Xxy() => "Xxy";
    public static string Xxz() => "Xxz";
    public static string Xyk() => "Xyk";
    public static string Xyl() => "Xyl";
    public static string Xym() => "Xym";
    public static string Xyn() => "Xyn";
    public static string Xyo() => "Xyo";
    public static string Xyp() => "Xyp";
    public static string Xyq() => "Xyq";
    public static string Xyr() => "Xyr";
    public static string Xys() => "Xys";
    public static string Xyt() => "Xyt";
    public static string Yuj() => "Yuj";
}
