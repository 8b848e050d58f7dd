/*
 * Decides whether expert mode is available from the build flavour, registry values under a fixed
 * subkey, and the persisted activation flag in AppSettings. Values are read from both the
 * current-user and local-machine hives, and any registry failure is treated as an absent value.
 * The installer key can also be read and cleared.
 */
using System;
using QuabeTo.Engine.Settings;
using Microsoft.Win32;

namespace QuabeTo.UI.Services;

public static class LicenseEntitlementService
{
    public const string PurchaseUrl = "https://licensing.example/tools/#ppo";
    private const string RegistrySubKey = @"Software\LanraRia\PPO";

    public static bool IsExpertActivationRequired()
    {
        // Activation is required if either hive sets RequireActivation to 1.
        return ReadRequireActivation(RegistryHive.CurrentUser) || ReadRequireActivation(RegistryHive.LocalMachine);
    }

    public static bool IsExpertUnlocked(AppSettings settings)
    {
        if (!AppFlavor.SupportsExpertMode)
            return false;

        // A missing edition does not block expert mode; any recorded edition other than Expert,
        // compared case-insensitively, does.
        var edition = GetInstallerEdition();
        if (edition is not null && !edition.Equals("Expert", StringComparison.OrdinalIgnoreCase))
            return false;

        // When activation is not required, the saved activation flag is never consulted.
        if (!IsExpertActivationRequired())
            return true;

        return settings.ExpertLicenseActivated;
    }

    public static string? GetInstallerEdition()
    {
        // The local-machine value takes precedence over the current-user value.
        return ReadStringValue(RegistryHive.LocalMachine, "InstallerEdition")
            ?? ReadStringValue(RegistryHive.CurrentUser, "InstallerEdition");
    }

    public static string? GetInstallerKey()
    {
        return ReadStringValue(RegistryHive.LocalMachine, "InstallerKey")
            ?? ReadStringValue(RegistryHive.CurrentUser, "InstallerKey");
    }

    /// <summary>
    /// Clears the installer key from both registry hives.
    /// </summary>
    public static void ClearInstallerKey()
    {
        DeleteValue(RegistryHive.LocalMachine, "InstallerKey");
        DeleteValue(RegistryHive.CurrentUser, "InstallerKey");
    }

    private static bool ReadRequireActivation(RegistryHive hive)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using var key = baseKey.OpenSubKey(RegistrySubKey);
            var value = key?.GetValue("RequireActivation");
            if (value is null)
                return false;

            // Accepts a DWORD 1 or a string that parses to 1, so "01" counts; 2, "yes" or any
            // other type gives false.
            return value switch
            {
                int i => i == 1,
                string s when int.TryParse(s, out var parsed) => parsed == 1,
                _ => false
            };
        }
        catch
        {
            return false;
        }
    }

    private static string? ReadStringValue(RegistryHive hive, string name)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using var key = baseKey.OpenSubKey(RegistrySubKey);
            // Values that are not strings, such as a DWORD, give null.
            return key?.GetValue(name) as string;
        }
        catch
        {
            return null;
        }
    }

    private static void DeleteValue(RegistryHive hive, string name)
    {
        try
        {
            // Errors such as denied write access are swallowed, so a failure in one hive does not
            // stop the other from being cleared.
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(RegistrySubKey, writable: true);
            // A missing value is not treated as an error.
            key?.DeleteValue(name, throwOnMissingValue: false);
        }
        catch
        {
        }
    }
}
