/*
 * Checks how winget's upgrade listing is parsed into SoftwareUpdate records and how a
 * SoftwareUpdateItem row reacts to its state. The parser tests feed raw console text, with spinner
 * frames, aligned columns, a count footer and a second table of packages that need explicit
 * targeting, in English and French. The row tests check ticking, selectability and the version
 * label.
 */
using Zenvorix.Services.Updates;
using Zenvorix.ViewModels;

namespace Zenvorix.Tests;

public class WingetTableTests
{
    [Fact]
    public void English_output_with_the_explicit_targeting_table_and_cut_names()
    {
        // Rows line up under the header words; names cut with an ellipsis, a row without Source
        // and the spinner frames before the header all have to come through.
        const string output =
            "\r   - \r   \\ \r   | \r                                                                                                                        \r" +
            "Name                                        Id                                Version      Available    Source\r\n" +
            "------------------------------------------------------------------------------------------------------------------------\r\n" +
            "7-Zip 23.01 (x64)                           7zip.7zip                         23.01        24.08        winget\r\n" +
            "Microsoft Visual Studio Code Insiders (Us…  Microsoft.VisualStudioCode.Insi…  1.95.0       1.96.0       winget\r\n" +
            "Contoso Tool                                Contoso.Tool                      Unknown      2.0          winget\r\n" +
            "Sideloaded App                              Sideloaded.App                    1.0          1.1\r\n" +
            "4 upgrades available.\r\n" +
            "\r\n" +
            "The following packages have an upgrade available, but require explicit targeting for upgrade:\r\n" +
            "Name        Id               Version Available Source\r\n" +
            "-----------------------------------------------------\r\n" +
            "Discord     Discord.Discord  1.0.9   1.0.9170  winget\r\n";

        // The count footer ends the first table, and rows of the table after the
        // explicit-targeting sentence come back with the last flag true.
        var updates = WingetService.ParseUpgradeTable(output);

        Assert.Equal(
        [
            new SoftwareUpdate("7-Zip 23.01 (x64)", "7zip.7zip", "23.01", "24.08", "winget", false),
            new SoftwareUpdate("Microsoft Visual Studio Code Insiders (Us…", "Microsoft.VisualStudioCode.Insi…", "1.95.0", "1.96.0", "winget", false),
            new SoftwareUpdate("Contoso Tool", "Contoso.Tool", "Unknown", "2.0", "winget", false),
            new SoftwareUpdate("Sideloaded App", "Sideloaded.App", "1.0", "1.1", "", false),
            new SoftwareUpdate("Discord", "Discord.Discord", "1.0.9", "1.0.9170", "winget", true),
        ], updates);
    }

    [Fact]
    public void French_headers_without_source_and_only_the_announced_explicit_table()
    {
        // The opening no-match sentence is no table; only the announced explicit table yields a
        // row, read with French headers and no Source column, so Source is empty.
        const string output =
            "Aucun package installé ne correspond aux critères d'entrée.\n" +
            "\n" +
            "Les packages suivants ont une mise à niveau disponible, mais nécessitent un ciblage explicite pour la mise à niveau :\n" +
            "Nom                  ID                  Version   Disponible\n" +
            "--------------------------------------------------------------\n" +
            "Éditeur Pâtissier    Cuisine.Patissier   Inconnu   3.1.0\n" +
            "1 mises à niveau disponibles.\n";

        var update = Assert.Single(WingetService.ParseUpgradeTable(output));

        // Inconnu is kept as written in the record.
        Assert.Equal(new SoftwareUpdate("Éditeur Pâtissier", "Cuisine.Patissier", "Inconnu", "3.1.0", "", true), update);
    }
}

public class UpdateRowTests
{
    /// <summary>
    /// Running keeps the tick but locks the box, Done unticks and locks it, and Failed stays ticked
    /// and editable so it can be retried.
    /// </summary>
    [Theory]
    [InlineData(UpdateItemState.Running, true, false)]
    [InlineData(UpdateItemState.Done, false, false)]
    [InlineData(UpdateItemState.Failed, true, true)]
    public void A_finished_row_unticks_itself_and_a_failed_one_stays_ticked_for_a_retry(
        UpdateItemState state, bool selected, bool selectable)
    {
        // A row for an ordinary update starts ticked.
        var item = new SoftwareUpdateItem(new SoftwareUpdate("App", "Contoso.App", "1.0", "2.0", "winget", false));
        Assert.True(item.IsSelected);

        item.State = state;

        Assert.Equal((selected, selectable), (item.IsSelected, item.IsSelectable));
        Assert.Equal((state == UpdateItemState.Done, state == UpdateItemState.Failed), (item.IsDone, item.IsFailed));
    }

    [Fact]
    public void An_explicit_target_starts_unticked_and_an_unknown_version_shows_as_a_question_mark()
    {
        // An explicit-target update starts unticked, and the version Inconnu is shown as a
        // question mark in the label.
        var item = new SoftwareUpdateItem(new SoftwareUpdate("App", "Contoso.App", "Inconnu", "2.0", "winget", true));

        Assert.False(item.IsSelected);
        Assert.Equal("?  →  2.0", item.Versions);
    }
}
