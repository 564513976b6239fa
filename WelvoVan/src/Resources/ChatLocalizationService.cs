// Readable string table ChatLocalizationService: the texts that its callers use.
namespace WelvoVan.Services;

public static class ChatLocalizationService
{
    public static class StudioText
    {
        public const string ChipAdded = "Added";
        public const string AddFadeInCommand = "Add fade in";
        public const string AddFadeOutCommand = "Add fade out";
    }

    public static class Strings
    {
        public const string UnitSeconds = "s";
    }
}
