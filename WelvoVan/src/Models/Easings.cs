namespace WelvoVan.Models;

/// <summary>The easing names of <see cref="TransitionKind.Easings"/> that imported keyframes map to.</summary>
public static class EasingFunctions
{
    public const string Linear = "Linear";
    public const string EaseInOut = "Ease In-Out";
    public const string EaseIn = "Ease In";
    public const string EaseOut = "Ease Out";
    public const string Hold = "Hold";
}

/// <summary>The fade easing that a saved clip starts with.</summary>
public enum TweenEasing
{
    LinearEaseIn
}
