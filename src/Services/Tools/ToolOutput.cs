namespace Zenvorix.Services.Tools;

/// <summary>Sortie d'un outil : code de retour et texte.</summary>
public sealed record ToolOutput(int ExitCode, string Text);
