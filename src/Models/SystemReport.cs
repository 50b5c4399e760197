/*
 * A report pairs a six-string machine summary with its list of InfoSection cards.
 */
using System.Collections.Generic;

namespace Zenvorix.Models;

public sealed record SystemSummary(string MachineName, string OperatingSystem, string Processor, string Graphics, string Memory, string Storage);

public sealed record SystemReport(SystemSummary Summary, IReadOnlyList<InfoSection> Sections);
