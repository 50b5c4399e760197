using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Zenvorix.Helpers;
using Zenvorix.Services;
using Zenvorix.Services.Uninstall;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;

namespace Zenvorix.ViewModels;

/// <summary>Un programme de la liste, avec ses colonnes déjà en forme.</summary>
public sealed partial class ProgramItem : ObservableObject
{
    [ObservableProperty]
    public partial ImageSource? Icon { get; set; }

    /// <summary>
    /// HasNoIcon is computed, so it has to be raised by hand each time Icon changes.
    /// </summary>
    partial void OnIconChanged(ImageSource? value)
    {
        HasIcon = value is not null;
        OnPropertyChanged(nameof(HasNoIcon));
    }

    [ObservableProperty]
    public partial bool HasIcon { get; set; }

    public bool HasNoIcon => !HasIcon;

    public ProgramItem(InstalledProgram program) => Program = program;

    public InstalledProgram Program { get; }
    public string Name => Program.Name;
    /// <summary>
    /// A missing publisher or date is shown as text or "—", so the columns are never empty.
    /// </summary>
    public string Publisher => Program.Publisher ?? "Éditeur inconnu";
    public string Version => Program.Version ?? "";
    public string DateText => Program.InstallDate is { } d ? d.ToString("dd/MM/yyyy") : "—";
    /// <summary>
    /// Format.Bytes gets 1, the number of decimals.
    /// </summary>
    public string SizeText => Program.SizeBytes is { } s ? Format.Bytes(s, 1) : "—";
    public bool IsStore => Program.Kind == ProgramKind.Store;
}

/// <summary>Demande de désinstallation (dialogue ou mode silencieux).</summary>
public sealed record UninstallRequest(InstalledProgram Program, IReadOnlyList<InstalledProgram> AllPrograms);

/// <summary>Message envoyé à la fin d'une passe de nettoyage (affiché en bleu dans l'en-tête).</summary>
public sealed record UninstallDoneMessage(string Text);
