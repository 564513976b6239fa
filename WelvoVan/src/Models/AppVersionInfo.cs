namespace WelvoVan.Models;

public static class AppVersionInfo
{
    public const string UpdateUrl = "https://updates.example/WelvoVan/latest.txt";
    public const string InstallerUrl = "https://updates.example/WelvoVan/WelvoVan_Setup.exe";
    /// <summary>The publisher's RSA public key (base64 SubjectPublicKeyInfo) that update installers are checked against. It is not held here, so every download is refused.</summary>
    public const string PublisherPublicKey = "";
    public const string CurrentVersion = "2027.3.65";
}
