/*
 * Adds or removes the current user's Windows Run entry, which starts this executable at sign-in.
 */
using Microsoft.Win32;

namespace FendeVik.App;

/// <summary>Windows oturumu açılınca programı başlatan kayıt (HKCU\...\Run).</summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "FendeVik";

    public static void Register()
    {
        // With no known process path nothing is written; the path is quoted so spaces in it
        // survive the command line.
        if (Environment.ProcessPath is not { } exe) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(ValueName, $"\"{exe}\"");
    }

    public static void Unregister()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing key or value is ignored, so Unregister can run any number of times.
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
