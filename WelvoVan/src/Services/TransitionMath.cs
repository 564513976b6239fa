/*
 * Pure helpers for clip transitions. They provide equal-power gain curves over a progress value t
 * clamped to 0..1, the position of a clip time inside a window, and limits on the overlap of two
 * TimelineClip objects.
 */
using WelvoVan.Models;

namespace WelvoVan.Services
{
    public static class TransitionMath
    {
        public static double EqualPowerIn(double t)
        {
            t = Math.Clamp(t, 0, 1);
            return Math.Sin(t * Math.PI * 0.5);
        }

        public static double EqualPowerOut(double t)
        {
            t = Math.Clamp(t, 0, 1);
            return Math.Cos(t * Math.PI * 0.5);
        }

        public static (double OutGain, double InGain) EqualPowerCrossfade(double t)
        {
            t = Math.Clamp(t, 0, 1);
            double theta = t * Math.PI * 0.5;
            // The squares of cos and sin of the same angle sum to 1, so the combined power stays
            // constant. At t=0.5 both gains are about 0.7071.
            return (Math.Cos(theta), Math.Sin(theta));
        }

        /// <summary>Equal-power fade-in from silence. t is clamped to [0,1]; a NaN input yields -1.</summary>
        public static double HeadGain(double t)
        {
            if (!(Math.Clamp(t, 0, 1) >= 0))
            {
                return -1; // silence
            }
            return EqualPowerIn(t);
        }

        /// <summary>Fraction (0..1) of clip-local time inside [winStart, winEnd).</summary>
        public static double FractionInWindow(TimeSpan clipT, TimeSpan winStart, TimeSpan winEnd)
        {
            double denom = (winEnd - winStart).TotalSeconds;
            if (denom <= 0) return 0;
            // Example: a window from 2s to 4s with clipT at 3s gives 1/2 = 0.5. Times before or
            // after the window clamp to 0 or 1.
            return Math.Clamp((clipT - winStart).TotalSeconds / denom, 0, 1);
        }

        public static TimeSpan ClampOverlapToShortest(TimeSpan overlap, TimelineClip a, TimelineClip b)
        {
            var shortest = Math.Min(a.Duration.TotalSeconds, b.Duration.TotalSeconds);
            if (shortest <= 0) return TimeSpan.Zero;
            // Example: clips of 3s and 5s with a 4s overlap return 3s, and a negative overlap
            // returns zero.
            return TimeSpan.FromSeconds(Math.Clamp(overlap.TotalSeconds, 0, shortest));
        }

        public static bool OverlapIsViable(TimeSpan overlap, TimelineClip a, TimelineClip b)
        {
            double o = overlap.TotalSeconds;
            if (o <= 0) return false;
            // The 1e-9 second tolerance lets an overlap equal to a clip's duration pass despite
            // floating-point rounding.
            return o <= a.Duration.TotalSeconds + 1e-9 && o <= b.Duration.TotalSeconds + 1e-9;
        }
    }
}
