using System.Globalization;
using Zenvorix.Helpers;
using Zenvorix.Models;
using Zenvorix.Services;
using Zenvorix.ViewModels;

namespace Zenvorix.Tests;

public class MaintenancePlanTests
{
    private static readonly MaintenancePlan.Step Restore = MaintenancePlan.Steps.Single(s => s.Id == "restore");
    private static readonly MaintenancePlan.Step Clean = MaintenancePlan.Steps.Single(s => s.Id == "clean");
    private static Dictionary<string, DateTime> Done => AppSettings.Current.MaintenanceDone;

    /// <summary>Chaque test part d'un journal vide, sans étape active ni point Windows connu.</summary>
    public MaintenancePlanTests()
    {
        Done.Clear();
        MaintenancePlan.ActiveStep = null;
        MaintenancePlan.LatestRestorePoint = null;
    }

    [Fact]
    public void Marking_a_step_done_validates_it_and_resetting_clears_it()
    {
        var changes = 0;
        EventHandler count = (_, _) => changes++;
        MaintenancePlan.Changed += count;
        try
        {
            MaintenancePlan.MarkDone(Clean);
            Assert.NotNull(MaintenancePlan.DoneAt(Clean));
            Assert.Equal(2, MaintenancePlan.DoneActions(Clean));

            MaintenancePlan.Reset(Clean);
            Assert.Null(MaintenancePlan.DoneAt(Clean));
            Assert.Equal(0, MaintenancePlan.DoneActions(Clean));
            Assert.Equal(2, changes);
        }
        finally { MaintenancePlan.Changed -= count; }
    }

    [Theory]
    [InlineData(1, 20, 20)]      // la plus ancienne action fixe la date
    [InlineData(-1, 1, null)]    // une action manquante : étape à faire
    [InlineData(30, 1, null)]    // 30 jours pile : périmée
    [InlineData(29, 1, 29)]
    public void A_step_dates_from_its_oldest_action_and_expires_after_30_days(int filesDaysAgo, int registryDaysAgo, int? expectedDaysAgo)
    {
        var now = DateTime.Now;
        if (filesDaysAgo >= 0) Done["clean-files"] = now.AddDays(-filesDaysAgo);
        Done["clean-registry"] = now.AddDays(-registryDaysAgo);

        Assert.Equal(expectedDaysAgo is { } d ? now.AddDays(-d) : null, MaintenancePlan.DoneAt(Clean));
    }

    [Fact]
    public void A_windows_restore_point_counts_only_when_newer_than_the_record_and_the_last_reset()
    {
        var point = DateTime.Now.AddDays(-2);
        MaintenancePlan.LatestRestorePoint = point;
        Assert.Equal(point, MaintenancePlan.DoneAt(Restore));

        Done["restore"] = DateTime.Now.AddDays(-5);
        Assert.Equal(point, MaintenancePlan.DoneAt(Restore));

        // Le point de Windows précède la remise : il ne compte plus.
        MaintenancePlan.Reset(Restore);
        Assert.Null(MaintenancePlan.DoneAt(Restore));

        MaintenancePlan.Record("restore");
        Assert.True(MaintenancePlan.DoneAt(Restore) > point);
    }

    [Fact]
    public void The_active_step_is_validated_by_its_last_required_action_only()
    {
        List<MaintenancePlan.Step> validated = [];
        EventHandler<MaintenancePlan.Step> onValidated = (_, step) => validated.Add(step);
        MaintenancePlan.StepValidated += onValidated;
        try
        {
            MaintenancePlan.ActiveStep = Clean;
            MaintenancePlan.Record("clean-files");
            MaintenancePlan.Record("memory");
            Assert.Empty(validated);
            Assert.Same(Clean, MaintenancePlan.ActiveStep);

            MaintenancePlan.Record("clean-registry");
            Assert.Equal([Clean], validated);
            Assert.Null(MaintenancePlan.ActiveStep);
            Assert.Same(Clean, MaintenancePlan.LastValidated?.Step);

            // Marquer comme fait ne valide pas l'étape active.
            MaintenancePlan.ActiveStep = Restore;
            MaintenancePlan.MarkDone(Restore);
            Assert.Single(validated);
        }
        finally { MaintenancePlan.StepValidated -= onValidated; }
    }

    [Theory]
    [InlineData(-1, -1, false, StepState.Pending, "Step 3")]
    [InlineData(-1, -1, true, StepState.Current, "À faire maintenant")]
    [InlineData(0, -1, true, StepState.Current, "In progress · 1 of 2")]
    [InlineData(0, 0, true, StepState.Done, "Fait aujourd'hui")]
    [InlineData(1, 0, false, StepState.Done, "Fait hier")]
    [InlineData(5, 1, false, StepState.Done, "Done 5 days ago")]
    public void A_step_item_shows_its_state(int filesDaysAgo, int registryDaysAgo, bool isCurrent, StepState state, string text)
    {
        if (filesDaysAgo >= 0) Done["clean-files"] = DateTime.Now.AddDays(-filesDaysAgo);
        if (registryDaysAgo >= 0) Done["clean-registry"] = DateTime.Now.AddDays(-registryDaysAgo);
        var item = new MaintenanceStepItem(Clean, 3);

        item.Refresh(isCurrent);

        Assert.Equal(state, item.State);
        Assert.Equal(text, item.StatusText);
    }
}

public class SystemReportTests
{
    [Fact]
    public void The_report_text_lists_sections_groups_and_rows()
    {
        var report = new SystemReport(
            new SystemSummary("PC", "Windows 11", "CPU", "GPU", "16 GB", "SSD"),
            [
                new InfoSection("Processeur", "", [new InfoGroup(null!, [new InfoRow("Modèle", "Ryzen 5")])]),
                new InfoSection("Stockage", "", [new InfoGroup("Volumes", [new InfoRow("C:", "10 GB"), new InfoRow("D:", "2 GB")])]),
            ]);

        var lines = SystemInfoService.ToText(report).Split(Environment.NewLine);

        Assert.StartsWith("Zenvorix system report — ", lines[0]);
        Assert.Equal(
            ["", "== Processeur ==", "Modèle : Ryzen 5", "", "== Stockage ==", "-- Volumes", "C: : 10 GB", "D: : 2 GB", ""],
            lines[1..]);
    }
}

public class FormatTests
{
    [Theory]
    [InlineData(1023, 1, "1,023 B")]
    [InlineData(5520, 1, "5.4 KB")]
    [InlineData(1536, 0, "2 KB")]
    [InlineData(-5, 1, "0 B")]
    public void Bytes_pick_the_largest_unit(double bytes, int decimals, string expected)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, Format.Bytes(bytes, decimals));
    }

    [Theory]
    [InlineData(59, "0 min")]
    [InlineData(13 * 60 + 40, "13 min")]
    [InlineData(5 * 3600 + 3 * 60, "5 h 03 min")]
    [InlineData(2 * 86400 + 5 * 3600 + 3 * 60, "2 d 5 h 03 min")]
    public void Durations_drop_the_smaller_units(int seconds, string expected) =>
        Assert.Equal(expected, Format.Duration(TimeSpan.FromSeconds(seconds)));

    [Theory]
    [InlineData(41.6, false, "42 %")]
    [InlineData(8.26, true, "8.3 %")]
    [InlineData(42.4, true, "42 %")]
    public void Percentages_keep_a_decimal_only_below_ten_when_precise(double value, bool precise, string expected)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, precise ? Format.PercentPrecise(value) : Format.Percent(value));
    }
}
