using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Helpers;
using Zenvorix.Services;
using Microsoft.UI.Xaml.Media;

namespace Zenvorix.ViewModels;

/// <summary>
/// A running process line. The sample itself never changes; we refresh the
/// dynamic columns (CPU, memory, threads) in place so the list scrolls smoothly
/// instead of being rebuilt every period.
/// </summary>
public sealed partial class ProcessItem : ObservableObject
{
    /// <summary>
    /// Takes the image name and key from the sample but the path, publisher and description from
    /// the details. When there is no description, the file name without its extension is shown
    /// instead.
    /// </summary>
    public ProcessItem(ProcessSample sample, ProcessDetails details)
    {
        Key = sample.Key;
        ImageName = sample.ImageName;
        Path = details.Path;
        Publisher = details.Company;
        DisplayName = details.Description ?? System.IO.Path.GetFileNameWithoutExtension(sample.ImageName);
        IsProtected = ProcessActions.IsProtected(sample.Key.Pid, sample.ImageName);
        // Fills the CPU, memory and thread columns once at creation. Later samples reuse this same
        // row through Update.
        Update(sample);
    }

    public ProcessKey Key { get; }
    public int Pid => Key.Pid;
    public string ImageName { get; }
    public string DisplayName { get; }
    public string? Path { get; }
    public string? Publisher { get; }
    public bool IsProtected { get; }
    public bool HasPath => Path != null;

    /// <summary>
    /// A fully-legible version of the row: the non-empty names and the path,
    /// each listed once, on separate lines.
    /// </summary>
    public string Tooltip => string.Join("\n", new[] { DisplayName, ImageName, Publisher, Path }
        .Where(s => !string.IsNullOrEmpty(s)).Distinct());

    /// <summary>The file icon, once it has been loaded.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoIcon))]
    public partial ImageSource? Icon { get; set; }

    public bool HasNoIcon => Icon is null;

    [ObservableProperty] public partial double Cpu { get; private set; }
    [ObservableProperty] public partial string CpuText { get; private set; } = "";
    [ObservableProperty] public partial long Memory { get; private set; }
    [ObservableProperty] public partial string MemoryText { get; private set; } = "";
    [ObservableProperty] public partial int Threads { get; private set; }

    public void Update(ProcessSample sample)
    {
        Cpu = sample.CpuPercent;
        // Any load under 0.05 shows as a plain zero rather than a tiny decimal. For example, 0.04
        // displays as the zero percent format, while 0.05 goes through the precise format.
        CpuText = sample.CpuPercent < 0.05 ? Format.Percent(0) : Format.PercentPrecise(sample.CpuPercent);
        Memory = sample.PrivateWorkingSet;
        // Memory is the private working set in bytes, formatted with one decimal place.
        MemoryText = Format.Bytes(sample.PrivateWorkingSet, 1);
        Threads = sample.Threads;
    }
}
