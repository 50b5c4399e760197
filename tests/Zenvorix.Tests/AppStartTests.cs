namespace Zenvorix.Tests;

/// <summary>Démarrage du programme : menu de l'icône, chemin du démarrage avec Windows.</summary>
public class AppStartTests
{
    /// <summary>
    /// Only ids 1 and 3 run an action. Id 0, the separator at 2 and id 4, past the last entry, must
    /// run nothing.
    /// </summary>
    [Theory]
    [InlineData(0, null)]       // menu fermé sans choix
    [InlineData(1, "ouvrir")]
    [InlineData(2, null)]       // séparateur
    [InlineData(3, "quitter")]
    [InlineData(4, null)]
    public void TrayMenuCommandRunsItsEntry(int command, string? expected)
    {
        string? ran = null;
        IReadOnlyList<TrayIcon.MenuEntry> menu = TrayIcon.BuildMenu(() => ran = "ouvrir", () => ran = "quitter");
        TrayIcon.EntryFor(menu, command)?.Run();
        Assert.Equal(expected, ran);
    }

    /// <summary>
    /// Quotes and letter case are ignored when comparing paths, and a missing registration is never
    /// current.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Apps\Zenvorix.exe", true)]
    [InlineData(@"""C:\Apps\Zenvorix.exe""", true)]
    [InlineData(@"c:\apps\ZENVORIX.EXE", true)]
    [InlineData(@"C:\Ancien\Zenvorix.exe", false)]
    [InlineData(null, false)]
    public void AutoStartKnowsWhenTheRegisteredPathIsCurrent(string? registered, bool current) =>
        Assert.Equal(current, AutoStart.PointsTo(registered, @"C:\Apps\Zenvorix.exe"));
}
