using Microsoft.Win32;

namespace Zenvorix.Services.Security;

/// <summary>Une entrée brute des classes WMI du Centre de sécurité.</summary>
public sealed record SecurityCenterEntry(
    string ClassName, string Name, string InstanceGuid, string ProductExe, uint State)
{
    /// <summary>Clé du fournisseur dans le registre du Centre de sécurité.</summary>
    public string RegistryKeyPath => @"SOFTWARE\Microsoft\Security Center\Provider\" + (ClassName switch
    {
        "FirewallProduct" => "Fw",
        "AntiSpywareProduct" => "As",
        _ => "Av",
    }) + @"\" + InstanceGuid;
}
