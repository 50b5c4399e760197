using System.Reflection;
using System.Runtime.Loader;
using Zenvorix.Services;

namespace Zenvorix.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_survive_a_reload_and_reset_to_defaults()
    {
        AppSettings settings = AppSettings.Current;
        settings.Language = "en";
        settings.CheckAppUpdates = false;
        settings.IgnoredUpdates["Contoso.App"] = "2.0";
        settings.MemoryWatch.Threshold = 70;
        settings.MemoryWatch.Action = MemoryWatchAction.Both;
        settings.Save();

        // Un second chargement, dans un contexte neuf, relit le fichier enregistré.
        object reloaded = FreshType("Zenvorix.Services.AppSettings").GetProperty("Current")!.GetValue(null)!;
        // Reflection is needed because the reloaded type comes from another load context and is
        // not the same Type as AppSettings.
        Assert.Equal("en", Read(reloaded, "Language"));
        Assert.Equal(false, Read(reloaded, "CheckAppUpdates"));
        Assert.Equal(70, Read(Read(reloaded, "MemoryWatch")!, "Threshold"));
        // The enum is compared by name for the same reason: its type differs between the two
        // contexts.
        Assert.Equal("Both", Read(Read(reloaded, "MemoryWatch")!, "Action")!.ToString());

        settings.ResetToDefaults();
        Assert.Null(settings.Language);
        Assert.True(settings.CheckAppUpdates);
        Assert.Empty(settings.IgnoredUpdates);
        Assert.Equal(MemoryWatchMode.Propose, settings.MemoryWatch.Mode);
        settings.Save();
    }

    [Fact]
    public void Deleting_local_data_resets_the_settings()
    {
        AppSettings.Current.StartupDisabledByUser.Add("Contoso");
        AppSettings.Current.Save();
        Assert.True(LocalData.Size() > 0);

        Assert.Equal(0, LocalData.DeleteAll());

        Assert.Empty(AppSettings.Current.StartupDisabledByUser);
        Assert.Equal(0, LocalData.Size());
    }

    private static object? Read(object target, string property) => target.GetType().GetProperty(property)!.GetValue(target);

    /// <summary>Le type chargé dans un contexte neuf : ses statiques repartent de zéro.</summary>
    internal static Type FreshType(string name)
    {
        // A new context is made on each call, so each call gets freshly initialised statics.
        AssemblyLoadContext context = new(name, isCollectible: true);
        // The type is looked up in the test assembly itself. throwOnError makes a wrong name fail
        // at once instead of giving null.
        return context.LoadFromAssemblyPath(typeof(SettingsTests).Assembly.Location).GetType(name, throwOnError: true)!;
    }
}

public class TestSafetyTests
{
    [Fact]
    public void Guard_does_nothing_outside_a_test_run()
    {
        Assert.False(TestSafety.Active);
        TestSafety.Guard("Vider la corbeille");
        Assert.DoesNotContain("Vider la corbeille", TestSafety.Blocked);
    }

    [Fact]
    public void Guard_records_and_refuses_under_the_monkey_lock()
    {
        Type safety;
        // The variable is set only while the fresh type is loaded and Active is read. The finally
        // clears it for the rest of the process.
        Environment.SetEnvironmentVariable("ZENVORIX_MONKEY", "1");
        try
        {
            safety = SettingsTests.FreshType("Zenvorix.Services.TestSafety");
            Assert.Equal(true, safety.GetProperty("Active")!.GetValue(null));
        }
        finally { Environment.SetEnvironmentVariable("ZENVORIX_MONKEY", null); }

        var thrown = Assert.Throws<TargetInvocationException>(() => safety.GetMethod("Guard")!.Invoke(null, ["Terminer un processus"]));
        // Reflection wraps the thrown exception, and its type is matched by name because it
        // belongs to the other context.
        Assert.Equal("TestSafetyException", thrown.InnerException!.GetType().Name);
        var blocked = (IEnumerable<string>)safety.GetProperty("Blocked")!.GetValue(null)!;
        Assert.Equal(["Terminer un processus"], blocked);
    }
}

public class LocTests
{
    [Fact]
    public void English_table_translates_strings_and_templates()
    {
        Assert.True(Loc.IsEnglish);
        Assert.Equal("Scan", Loc.T("Analyser"));
        int a = 3, b = 5;
        // Loc.F looks up the template "{0} sur {1}", so 3 and 5 fill "{0} of {1}".
        Assert.Equal("3 of 5", Loc.F($"{a} sur {b}"));
    }

    [Fact]
    public void Missing_keys_and_broken_templates_fall_back_to_french()
    {
        Assert.Equal("Texte sans traduction", Loc.T("Texte sans traduction"));
        int a = 3, b = 5;
        Assert.Equal("Il reste 3 minutes", Loc.F($"Il reste {a} minutes"));
        // La vraie table n'a pas de gabarit défectueux : on en glisse un qui cite {2} avec deux arguments.
        var table = (Dictionary<string, string>)typeof(Loc).GetField("En", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // "{2}" cannot be formatted with only two arguments, so Loc.F must return the French text
        // with the values filled in.
        table["{0} à {1} (essai)"] = "{2} to {0}";
        try
        {
            Assert.Equal("3 à 5 (essai)", Loc.F($"{a} à {b} (essai)"));
        }
        finally
        {
            // The table is static, so the test entry is removed even when the assertion fails.
            table.Remove("{0} à {1} (essai)");
        }
    }
}
