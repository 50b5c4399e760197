using System.Runtime.CompilerServices;
using Zenvorix.Services;

// Les tests partagent les réglages et le dossier de données du processus : un à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvorix.Tests;

/// <summary>
/// Prépare le processus de test avant tout initialiseur statique du code lié :
/// données dans un dossier temporaire, interface en anglais, verrou des tests lu hors test « singe ».
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "zenvorix-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Initialize()
    {
        // Un test qui recharge l'assembly dans un contexte neuf garde l'environnement déjà posé.
        if (System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(TestEnvironment).Assembly)
            != System.Runtime.Loader.AssemblyLoadContext.Default) return;
        Directory.CreateDirectory(DataRoot);
        Environment.SetEnvironmentVariable("ZENVORIX_TEST_DATA", DataRoot);
        Environment.SetEnvironmentVariable("ZENVORIX_LANG", "en");
        Environment.SetEnvironmentVariable("ZENVORIX_MONKEY", null);
        // Fige l'état du verrou (inactif) avant qu'un test ne touche à ZENVORIX_MONKEY.
        _ = TestSafety.Active;
    }
}
