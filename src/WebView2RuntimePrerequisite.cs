/*
 * Looks in the registry for an installed WebView2 runtime and, when none is found, shows a native
 * error box explaining how to get it. The machine-wide key in the 64-bit registry view is tried
 * first, then the current user's key. A registry value counts only when it parses as a version
 * above 0.0.0.0.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Backend;

[SupportedOSPlatform("windows")]
internal static class WebView2RuntimePrerequisite
{
    private const string RuntimeClientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    private const string MachineRegistryPath = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + RuntimeClientGuid;
    private const string UserRegistryPath = @"Software\Microsoft\EdgeUpdate\Clients\" + RuntimeClientGuid;
    /// <summary>
    /// These flags are OR-ed into MessageBoxW's type argument to give an OK button and an error
    /// icon.
    /// </summary>
    private const uint MbOk = 0x00000000;
    private const uint MbIconError = 0x00000010;

    public static bool EnsurePresentOrNotifyUser()
    {
        if (TryGetInstalledVersion() is not null)
        {
            return true;
        }

        ShowMissingRuntimeMessage();
        return false;
    }

    private static string? TryGetInstalledVersion()
    {
        return ReadInstalledVersion(RegistryHive.LocalMachine, RegistryView.Registry64, MachineRegistryPath)
            ?? ReadInstalledVersion(RegistryHive.CurrentUser, RegistryView.Default, UserRegistryPath);
    }

    private static string? ReadInstalledVersion(RegistryHive hive, RegistryView view, string registryPath)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var runtimeKey = baseKey.OpenSubKey(registryPath);
        // runtimeKey is null when the subkey is absent, which makes version null and the method
        // return null.
        var version = runtimeKey?.GetValue("pv") as string;
        return IsInstalledVersion(version) ? version : null;
    }

    private static bool IsInstalledVersion(string? version)
    {
        return Version.TryParse(version, out var parsed) && parsed > new Version(0, 0, 0, 0);
    }

    private static void ShowMissingRuntimeMessage()
    {
        var message =
            AppMetadata.ProductName +
            " requires Microsoft Edge WebView2 Runtime to start." +
            Environment.NewLine +
            Environment.NewLine +
            "Rerun the app installer so setup can install the prerequisite, or install the Evergreen WebView2 Runtime manually.";

        // nint.Zero passes no owner window, since this check runs before any Photino window
        // exists.
        MessageBoxW(nint.Zero, message, AppMetadata.ProductName, MbOk | MbIconError);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);
}
