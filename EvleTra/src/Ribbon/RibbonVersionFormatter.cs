using System.Reflection;
using System.Text.RegularExpressions;

namespace EvleTra.Ribbon;

/// <summary>
/// Extracts the normalized three-part display version from an assembly for ribbon labels.
/// </summary>
public static class RibbonVersionFormatter
{
    /// <summary>
    /// Returns the assembly version formatted as <c>0.0.0</c>.
    /// </summary>
    /// <param name="assembly">The assembly being inspected.</param>
    /// <returns>The display-ready version string.</returns>
    public static string GetDisplayVersion(Assembly assembly)
    {
        // When the informational version attribute is present, it takes priority over the assembly
        // version.
        string? informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The fallback applies only when the attribute is absent. An informational version such as
        // "1.2" gives "0.0.0" below; it does not fall back to the assembly version.
        string? versionSource = informationalVersion ?? assembly.GetName().Version?.ToString() ?? "0.0.0";

        Match match = Regex.Match(versionSource, @"\d+\.\d+\.\d+");
        return match.Success ? match.Value : "0.0.0";

    }
}
