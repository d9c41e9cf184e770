/*
 * Derives the product's display name, version string and icon location from the licence product
 * id, the assembly's informational version attribute and the install folder.
 */
using System.Reflection;
using Backend.Services;

namespace Backend.Infrastructure;

public static class AppMetadata
{
    /// <summary>
    /// The licensed product id with its first letter capitalised.
    /// </summary>
    public static string ProductName { get; } =
        char.ToUpperInvariant(LicenseVerifier.SupportedProductId[0]) + LicenseVerifier.SupportedProductId[1..];

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no informational version attribute.
    /// </summary>
    public static string DisplayVersion { get; } =
        typeof(AppMetadata).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";

    public static string IconPath => Path.Combine(AppPaths.InstallRoot, "wwwroot", "icon.png");
}
