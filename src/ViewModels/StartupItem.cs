using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Services;
using Microsoft.UI.Xaml.Media;

namespace Zenvorix.ViewModels;

/// <summary>
/// Wraps a <see cref="StartupEntry"/> with UI state — toggle binding, icon
/// and re-enable flag. The wrapper carries the full record.
/// </summary>
public sealed partial class StartupItem : ObservableObject
{
    public StartupItem(StartupEntry entry)
    {
        Entry = entry;
        // Key is taken once from the original entry; later replacements of Entry through the
        // toggle do not recompute it.
        Key = StartupService.KeyOf(entry);
        // Sets the backing field directly so construction raises no change notification and does
        // not rebuild Entry.
        _isEnabled = entry.IsEnabled;
    }

    /// <summary>
    /// Source-of-truth record from the startup service scan. Replaced by
    /// <see cref="OnIsEnabledChanged"/> in lock-step with the UI.
    /// </summary>
    public StartupEntry Entry { get; private set; }

    /// <summary>
    /// Display name shown on the row.
    /// </summary>
    public string Name => Entry.Name;

    /// <summary>
    /// Full command line shown under the name.
    /// </summary>
    public string Command => Entry.Command;

    /// <summary>
    /// Publisher, or "Unknown publisher" when the entry has none.
    /// </summary>
    public string Publisher => Entry.Publisher ?? "Éditeur inconnu";

    /// <summary>
    /// Location of the entry, so the user can see where it lives
    /// before toggling it.
    /// </summary>
    public string Location => Entry.Location;

    /// <summary>
    /// Stable identifier <see cref="StartupService.KeyOf"/> of the underlying
    /// entry, captured at construction.
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// User-facing enabled state, defaulting from the underlying entry.
    /// </summary>
    [ObservableProperty]
    private bool _isEnabled;

    /// <summary>
    /// Icon shown on the row. Null when no icon is loaded.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoIcon))]
    public partial ImageSource? Icon { get; set; }

    /// <summary>
    /// Inverse of <see cref="Icon"/> nullity.
    /// </summary>
    public bool HasNoIcon => Icon is null;

    /// <summary>
    /// Observable flag raising change notification; nothing in this class sets it.
    /// </summary>
    [ObservableProperty]
    public partial bool ReEnabled { get; set; }

    /// <summary>
    /// Runs only when the value actually changes, through the generated setter; assigning
    /// _isEnabled directly, as the constructor does, skips it. The record is replaced rather than
    /// mutated, so any holder of the old Entry keeps the previous IsEnabled.
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        // Keep the underlying entry record in sync with the user-staged state.
        Entry = Entry with { IsEnabled = value };
    }
}
