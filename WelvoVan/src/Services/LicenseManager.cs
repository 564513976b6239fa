using System;
using System.Windows;
using WelvoVan.Views;
using Microsoft.Win32;

namespace WelvoVan.Services;

/// <summary>
/// Trial and activation state live under HKEY_CURRENT_USER, so each Windows user has their own
/// install date and activation flag.
/// </summary>
public static class LicenseManager
{
    private const string RegistryKeyPath = @"SOFTWARE\WelvoVan\Settings";
    private const string InstallDateKey = "InstallDate";
    private const string ActivatedKey = "IsActivated";

    // Unlocks the full build when typed into the activation dialog.
    private static readonly string MasterActivationKey = "ACTIVATION-KEY-PLACEHOLDER";

    // Length of the free evaluation period.
    public const int TrialDays = 7;

    /// <summary>
    /// Safety switch. Kept enabled for production; set false only for local debugging so the editor
    /// always opens.
    /// </summary>
    internal static bool IsTrialEnforcementEnabled { get; set; } = true;

    /// <summary>True once the master key has been accepted (registry persists it).</summary>
    public static bool IsActivated()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            // Only the string "1" counts as activated. A missing key, a non-string value or any
            // other text reads as not activated.
            if (key?.GetValue(ActivatedKey) is string val)
            {
                return string.Equals(val, "1", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { }
        return false;
    }

    /// <summary>Whole days left in the trial, never below zero.</summary>
    public static int GetDaysRemaining()
    {
        // A clock set before the install date gives negative elapsed time. It is clamped to zero,
        // so the result never exceeds TrialDays.
        var elapsed = DateTime.Now - GetInstallDate();
        if (elapsed.TotalDays < 0)
        {
            elapsed = TimeSpan.Zero;
        }

        // Whole days are truncated. After 2.9 days, 7 - 2 = 5 remain, and from day 7 onward the
        // result is 0.
        var remaining = TrialDays - (int)elapsed.TotalDays;
        return remaining >= 0 ? remaining : 0;
    }

    public static bool IsTrialExpired()
    {
        if (!IsTrialEnforcementEnabled || IsActivated())
        {
            return false;
        }

        // This uses the same truncation as GetDaysRemaining. At 6.9 days the trial is still open,
        // and at 7.0 it has expired, when GetDaysRemaining also first returns 0.
        return (int)(DateTime.Now - GetInstallDate()).TotalDays >= TrialDays;
    }

    /// <summary>Registry-backed start of the trial (created on first run, never altered afterward).</summary>
    public static DateTime GetInstallDate()
    {
        try
        {
            // CreateSubKey opens the key or creates it. The first call therefore records the
            // install date as a side effect.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            var value = key.GetValue(InstallDateKey) as string;
            if (!string.IsNullOrEmpty(value))
            {
                // The round-trip parse reads the "O" format written below, keeping the stored
                // DateTimeKind.
                if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                {
                    return dt;
                }

                // This fallback uses the current culture for values not in the round-trip format.
                if (DateTime.TryParse(value, out var local))
                {
                    return local;
                }
            }

            // A value that is missing, empty or unparsable is replaced with the current time. An
            // unreadable date therefore restarts the trial.
            var now = DateTime.Now;
            key.SetValue(InstallDateKey, now.ToString("O"));
            return now;
        }
        catch
        {
            // Registry unavailable (sandbox, permissions). Use local time so the window still opens.
            return DateTime.Now;
        }
    }

    /// <summary>
    /// Shows the trial notice at startup. Returns true when the editor may continue.
    /// </summary>
    public static bool CheckTrialAtLaunch(Window? owner = null)
    {
        // Activated or unenforced installs skip the dialog entirely.
        if (!IsTrialEnforcementEnabled || IsActivated())
        {
            return true;
        }

        var expired = IsTrialExpired();
        var daysRemaining = GetDaysRemaining();
        var dialog = new TrialNotificationDialog(expired, daysRemaining, false);
        if (owner is not null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var result = dialog.ShowDialog();
        // Activation inside the dialog always lets the editor continue, even if the trial had
        // already expired.
        if (dialog.IsSuccessfullyActivated)
        {
            return true;
        }

        // An expired trial closes the editor whatever the dialog returned, unless activation
        // succeeded above.
        if (expired)
        {
            return false;
        }

        // While the trial is running, the dialog's own result decides. Closing it with no result
        // counts as false.
        return result.GetValueOrDefault();
    }

    /// <summary>Lets the user enter an activation key. Returns true when the editor is activated.</summary>
    public static bool ShowActivationDialog(Window? owner = null)
    {
        if (IsActivated())
        {
            AppDialog.Show(owner, "The editor is already activated.", "Activation", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        var expired = IsTrialExpired();
        var daysRemaining = GetDaysRemaining();
        // The last argument is true only while the trial is still running.
        var dialog = new TrialNotificationDialog(expired, daysRemaining, !expired);
        if (owner is not null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.ShowDialog();
        return dialog.IsSuccessfullyActivated;
    }

    public static bool TryActivate(string inputKey)
    {
        // The match is exact and case-sensitive after trimming the input. A null input never
        // matches.
        if (string.Equals(inputKey?.Trim(), MasterActivationKey, StringComparison.Ordinal))
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
                // Returns true only when the registry write succeeds. A matching key that cannot
                // be saved returns false.
                key.SetValue(ActivatedKey, "1");
                return true;
            }
            catch { }
        }

        return false;
    }

    public static void ResetActivation()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            // Passing false means a missing value is not an error, so resetting twice is harmless.
            key?.DeleteValue(ActivatedKey, false);
        }
        catch { }
    }
}
