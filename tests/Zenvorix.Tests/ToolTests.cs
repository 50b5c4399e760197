using Zenvorix.Services.Tools;

namespace Zenvorix.Tests;

public class ToolRunnerTests
{
    /// <summary>L'outil lancé est un petit script shell : ToolRunner lit sa sortie comme celle d'un outil de Windows.</summary>
    [Fact]
    public async Task RunAsync_reports_percentages_and_status_lines_and_keeps_the_exit_code()
    {
        var tool = Path.Combine(Path.GetTempPath(), "zenvorix-tool-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(tool, """
            #!/bin/sh
            printf 'Verification 12,5 %% complete.\r'
            printf 'Stage 1: 10%% then 20%%\n45%%\n'
            printf 'Overflow 150%% reached\n'
            printf 'Scan finished successfully.\nok\n'
            exit 3
            """);
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var percents = new List<double>();
        var statuses = new List<string>();

        var output = await ToolRunner.RunAsync(tool, "", new SyncProgress<double>(percents.Add), new SyncProgress<string>(statuses.Add));
        File.Delete(tool);

        Assert.Equal(3, output.ExitCode);
        Assert.Equal([12.5, 20, 45, 100], percents);
        Assert.Equal(["Verification 12,5 % complete.", "Stage 1: 10% then 20%", "Overflow 150% reached", "Scan finished successfully."], statuses);
        Assert.Equal("Scan finished successfully.", ToolRunner.LastLine(output.Text));
    }
}
