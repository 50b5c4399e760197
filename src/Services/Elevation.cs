using System.Security.Principal;

namespace Zenvorix.Services;

/// <summary>Droits administrateur : état courant et relance élevée.</summary>
public static partial class Elevation
{
    /// <summary>Vrai si le processus tourne avec les droits administrateur.</summary>
    public static bool IsElevated { get; } = ReadElevated();

    private static bool ReadElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
