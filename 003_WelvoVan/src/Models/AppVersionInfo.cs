namespace WelvoVan.Models;

public static class AppVersionInfo
{
    public const string UpdateUrl = "https://updates.example/WelvoVan/latest.txt";
    public const string InstallerUrl = "https://updates.example/WelvoVan/WelvoVan_Setup.exe";
    public const string CurrentVersion = "2027.3.65";
}
