using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Zenvorix.Services.Tools;

/// <summary>Runs a console tool, reporting progress live and surfacing its output.</summary>
public static partial class ToolRunner
{
    static ToolRunner()
    {
        // CHKDSK / sfc print accents in the console code page — decode as DOS, not ANSI.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static async Task<ToolOutput> RunAsync(string file, string arguments,
        IProgress<double>? percent = null, IProgress<string>? status = null, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            WorkingDirectory = Environment.SystemDirectory,
        };

        AppLog.Info($"Outil : {file} {arguments}");
        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException($"Impossible de lancer {file}.");
        // Closing stdin gives EOF to any tool that pauses for a keypress or a Y/N answer, so it
        // does not wait forever.
        process.StandardInput.Close();

        var all = new StringBuilder();

        // Live pump on stdout: "…" + CR refreshes in place (chkdsk), "…" + LF scrolls (sfc, bcdedit).
        var reading = Task.Run(() => Pump(process.StandardOutput.BaseStream, all, percent, status));
        // Stderr is drained alongside stdout so a full pipe cannot stall the tool. It takes no
        // token, so it still finishes after a kill.
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);

        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // The tool may exit between the cancellation and the kill. That raises
            // InvalidOperationException, which is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }

        // The pump must finish before the buffer is read, or the last lines would be lost.
        await reading;
        all.Append(await errors);

        AppLog.Info($"Outil terminé : {Path.GetFileName(file)} → code {process.ExitCode} (0x{process.ExitCode:X8})");
        return new ToolOutput(process.ExitCode, all.ToString());
    }

    private static void Pump(Stream stream, StringBuilder all, IProgress<double>? percent, IProgress<string>? status)
    {
        var raw = new byte[4096];
        var buffer = new StringBuilder();
        Decoder? decoder = null;
        int read;

        while ((read = stream.Read(raw, 0, raw.Length)) > 0)
        {
            // Some tools emit UTF-16LE: many NULs in the odd bytes of the first chunk mean so,
            // otherwise the stream is in the OEM code page.
            if (decoder is null)
            {
                var nuls = 0;
                // The encoding is chosen once, from the first chunk only. With 4096 bytes read,
                // more than 1024 NULs among the 2048 odd bytes selects UTF-16LE.
                for (var i = 1; i < read; i += 2) if (raw[i] == 0) nuls++;
                var encoding = nuls > read / 4 ? Encoding.Unicode : Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                decoder = encoding.GetDecoder();
            }

            // The decoder keeps its state, so a character split across two chunks is completed on
            // the next read.
            var chars = new char[decoder.GetCharCount(raw, 0, read)];
            decoder.GetChars(raw, 0, read, chars, 0);

            foreach (var chr in chars)
            {
                // A CR+LF pair ends the line at the CR, and the LF then yields an empty line that
                // Emit drops.
                if (chr is '\n' or '\r') { Emit(buffer.ToString(), all, percent, status); buffer.Clear(); }
                else if (chr != 0) buffer.Append(chr);
            }
        }

        Emit(buffer.ToString(), all, percent, status);
    }

    private static void Emit(string raw, StringBuilder all, IProgress<double>? percent, IProgress<string>? status)
    {
        var line = raw.Trim();
        if (line.Length == 0) return;

        // Emit runs on the pump thread, so appends to the shared buffer are locked.
        lock (all) all.AppendLine(line);

        var matches = PercentPattern().Matches(line);
        // The last match wins, and a comma decimal is accepted: "12,5 %" reports 12.5.
        if (matches.Count > 0 && double.TryParse(matches[^1].Groups[1].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            percent?.Report(Math.Clamp(value, 0, 100));

        // Lines with fewer than 6 letters, such as a bare "45%", are treated as progress noise
        // rather than status.
        if (line.Count(char.IsLetter) >= 6)
            status?.Report(line.Length > 110 ? line[..110] + "…" : line);
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"(\d{1,3}(?:[.,]\d+)?)\s?(?:%|pour\s?cent|percent)", RegexOptions.IgnoreCase)]
    private static partial Regex PercentPattern();

    /// <summary>The last real status line once the tool has finished.</summary>
    public static string LastLine(string output) =>
        output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Count(char.IsLetter) >= 6) ?? "";
}


/// <summary>The product of a backend tool, ready for the screen: a verdict banner, what was found, and
/// what the user must do next.</summary>
public sealed record ToolResult(ToolSeverity Severity, string Title, string Text, ToolFollowUp FollowUp = ToolFollowUp.None);

public sealed record DriveChoice(string Letter, string Label, string MediaType)
{
    public override string ToString() => Label;
}

public sealed record RestorePointInfo(string Description, DateTime? Created);
