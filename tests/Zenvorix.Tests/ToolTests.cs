/*
 * Runs small shell scripts in place of Windows repair tools and checks what the tool layer makes
 * of their output. ToolRunnerTests calls ToolRunner directly and records each percentage and
 * status line it reports. ToolVerdictTests puts a script with the tool's name first on PATH and
 * checks the severity and follow-up that ToolsService derives from the text and exit code. Each
 * script is written, marked executable, run, then removed.
 */
using Zenvorix.Services.Tools;

namespace Zenvorix.Tests;

public class ToolRunnerTests
{
    /// <summary>L'outil lancé est un petit script shell : ToolRunner lit sa sortie comme celle d'un outil de Windows.</summary>
    [Fact]
    public async Task RunAsync_reports_percentages_and_status_lines_and_keeps_the_exit_code()
    {
        var tool = Path.Combine(Path.GetTempPath(), "zenvorix-tool-" + Guid.NewGuid().ToString("N"));
        // Each printf tests one rule: a line ended by a carriage return, a comma as decimal
        // separator, two percentages on one line, a bare percentage, a value over 100, and a short
        // closing line.
        File.WriteAllText(tool, """
            #!/bin/sh
            printf 'Verification 12,5 %% complete.\r'
            printf 'Stage 1: 10%% then 20%%\n45%%\n'
            printf 'Overflow 150%% reached\n'
            printf 'Scan finished successfully.\nok\n'
            exit 3
            """);
        // The file is started directly through its shebang line, which needs the execute bit.
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var percents = new List<double>();
        var statuses = new List<string>();

        // The lists are read as soon as RunAsync returns, so each report has to be added during
        // the call.
        var output = await ToolRunner.RunAsync(tool, "", new SyncProgress<double>(percents.Add), new SyncProgress<string>(statuses.Add));
        File.Delete(tool);

        Assert.Equal(3, output.ExitCode);
        // Traced: 12,5 gives 12.5, the Stage line counts only its last value 20, the bare line
        // gives 45, and 150 is capped at 100.
        Assert.Equal([12.5, 20, 45, 100], percents);
        // The bare 45% line and the closing ok are not expected among the status lines.
        Assert.Equal(["Verification 12,5 % complete.", "Stage 1: 10% then 20%", "Overflow 150% reached", "Scan finished successfully."], statuses);
        Assert.Equal("Scan finished successfully.", ToolRunner.LastLine(output.Text));
    }
}

/// <summary>
/// Verdicts de SFC, CHKDSK et DISM : hors de Windows, le dossier système est vide et l'outil est
/// cherché dans PATH, où un script du même nom prend sa place. Les codes HRESULT de DISM
/// (0x800f081f…) ne passent pas par un code de sortie Linux (8 bits) : seuls 0 et l'échec générique
/// sont joignables.
/// </summary>
public sealed class ToolVerdictTests : IDisposable
{
    private readonly string _bin = Directory.CreateTempSubdirectory("zenvorix-bin-").FullName;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    /// <summary>
    /// Prepending the folder makes the PATH lookup find the script before any real tool of the same
    /// name.
    /// </summary>
    public ToolVerdictTests() => Environment.SetEnvironmentVariable("PATH", _bin + Path.PathSeparator + _path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(_bin, recursive: true);
    }

    [Theory]
    [InlineData("sfc", "Windows Resource Protection did not find any integrity violations.", 0, ToolSeverity.Success, ToolFollowUp.None)]
    [InlineData("sfc", "La protection des ressources Windows n'a trouvé aucune violation d'intégrité.", 0, ToolSeverity.Success, ToolFollowUp.None)]
    [InlineData("sfc", "Windows Resource Protection found corrupt files but was unable to fix some of them.\nOther files were successfully repaired.", 0, ToolSeverity.Warning, ToolFollowUp.None)]
    [InlineData("sfc", "Windows Resource Protection found corrupt files and successfully repaired them.\nRestart to finish.", 0, ToolSeverity.Success, ToolFollowUp.Restart)]
    [InlineData("sfc", "There is a system repair pending which requires reboot to complete.", 0, ToolSeverity.Warning, ToolFollowUp.Restart)]
    [InlineData("sfc", "Beginning verification phase of system scan.\nVerification 45% complete.", 0, ToolSeverity.Error, ToolFollowUp.None)]
    [InlineData("chkdsk", "", 0, ToolSeverity.Success, ToolFollowUp.None)]
    [InlineData("chkdsk", "", 1, ToolSeverity.Success, ToolFollowUp.None)]
    [InlineData("chkdsk", "", 2, ToolSeverity.Info, ToolFollowUp.None)]
    [InlineData("chkdsk", "", 3, ToolSeverity.Warning, ToolFollowUp.ScheduleDiskRepair)]
    [InlineData("dism", "The restore operation completed successfully.", 0, ToolSeverity.Success, ToolFollowUp.None)]
    [InlineData("dism", "Error: 5\nAccess is denied.", 5, ToolSeverity.Error, ToolFollowUp.None)]
    public async Task Verdicts_follow_the_tools_text_and_exit_code(string tool, string output, int exitCode, ToolSeverity severity, ToolFollowUp followUp)
    {
        var script = Path.Combine(_bin, tool + ".exe");
        // The quoted FIN delimiter makes the shell print the text as is, without expanding $ or
        // backslashes, and the exit line sets the code the verdict also reads.
        File.WriteAllText(script, $"#!/bin/sh\ncat <<'FIN'\n{output}\nFIN\nexit {exitCode}\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var percent = new SyncProgress<double>(_ => { });
        var status = new SyncProgress<string>(_ => { });

        var result = tool switch
        {
            "sfc" => await ToolsService.RepairSystemFilesAsync(percent, status),
            "chkdsk" => await ToolsService.CheckDiskAsync("C:", percent, status),
            _ => await ToolsService.RepairWindowsImageAsync(percent, status),
        };

        // Cases: chkdsk exit 0 or 1 is success, 2 is info and 3 a warning asking for a disk
        // repair; an sfc run cut off at 45% with no verdict line is an error.
        Assert.Equal((severity, followUp), (result.Severity, result.FollowUp));
        // An error must quote the tool's last line, such as Access is denied. for the DISM case.
        if (severity == ToolSeverity.Error) Assert.Contains(output.Split('\n')[^1], result.Text);
        if (tool == "chkdsk") Assert.Contains("C:", result.Title);
    }
}
