using System.Diagnostics;
using Microsoft.Win32;

namespace Diktat.Setup;

/// <summary>
/// Capture permission is policy, not something an install grants. When Windows denies
/// microphone access, the setting has to be named to the person who can change it.
/// </summary>
internal static class MicrophoneAccess
{
    private const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>
    /// Any one of the three denials blocks capture: machine policy, the user's switch, or the
    /// switch for desktop apps.
    /// </summary>
    public static bool Blocked() =>
        Value(Registry.LocalMachine, Store) == "Deny"
        || Value(Registry.CurrentUser, Store) == "Deny"
        || Value(Registry.CurrentUser, Store + @"\NonPackaged") == "Deny";

    private static string? Value(RegistryKey hive, string path)
    {
        // A missing key or a read error counts as no setting, not as a denial.
        try { using var key = hive.OpenSubKey(path); return key?.GetValue("Value") as string; }
        catch { return null; }
    }

    public static void OpenSettings() => Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true });
}
