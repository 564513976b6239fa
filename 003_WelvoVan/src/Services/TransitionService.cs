namespace WelvoVan.Services
{
    public static class TransitionService
    {
        /// <summary>The transition new fades and crossfades start with.</summary>
        public const string CrossfadeId = WelvoVan.Models.TransitionKind.Fade;
    }
}

namespace WelvoVan.Models
{
    public static class TransitionRegistry
    {
        /// <summary>The easing new keys start with: the first of <see cref="TransitionKind.Easings"/>.</summary>
        public const string DefaultId = "Linear";
    }
}
