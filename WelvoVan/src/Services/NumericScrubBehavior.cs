/*
 * Aliases the SliderBehaviors scrub attached property. The getter, setter and property field all
 * forward there, so both names share one stored value.
 */
using System.Windows;

namespace WelvoVan.Services
{
    /// <summary>
    /// <see cref="SliderBehaviors"/> icindeki scrub davranisina yonlendiren takma ad.
    /// </summary>
    public static class NumericScrubBehavior
    {
        public static bool GetEnableScrub(DependencyObject obj)
        {
            return SliderBehaviors.GetEnableScrub(obj);
        }

        public static void SetEnableScrub(DependencyObject obj, bool value)
        {
            SliderBehaviors.SetEnableScrub(obj, value);
        }

        /// <summary>
        /// Reuses the already registered DependencyProperty rather than registering a new one.
        /// </summary>
        public static readonly DependencyProperty EnableScrubProperty = SliderBehaviors.EnableScrubProperty;
    }
}
