/*
 * Rewrites French interface text into English at runtime when Loc reports English, by walking a
 * window's visual tree and its open popups on each LayoutUpdated and swapping any string that
 * Loc.TryTranslate maps to a different value. Every property write goes through MayChange, which
 * caps rewrites per element per one-second window, so a translation that keeps triggering new
 * layout passes stops instead of looping. Untranslated TextBlock or Run text that looks French is
 * appended to a file in the log folder. TranslateNow runs one pass on demand and reports which
 * visible texts still look French.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Zenvorix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Zenvorix;

// Traduit à la volée les textes français de l'arbre visuel quand l'interface est en anglais.
public static partial class UiTranslator
{
    /// <summary>
    /// _running blocks reentry caused by the handler's own writes; _broken is set by the first
    /// exception and turns translation off for the rest of the process.
    /// </summary>
    static bool _running, _broken;
    // Budget de reecritures par element et par tranche : un resultat qui boucle atteint ~350 ecritures/s.
    const int ChangesPerWindow = 4;
    const long WindowMilliseconds = 1000;
    /// <summary>
    /// The weak table keys budgets on the element without keeping it alive, so a budget disappears
    /// along with its discarded control.
    /// </summary>
    static readonly ConditionalWeakTable<DependencyObject, Budget> Budgets = [];

    public static void Attach(Window window)
    {
        // The language check happens only once, here, so switching to English later needs another
        // call to Attach.
        if (!Loc.IsEnglish || window.Content is not FrameworkElement root) return;
        root.LayoutUpdated += (_, _) =>
        {
            // Reentrance : notre traduction modifie la propriété,
            // qui relance LayoutUpdated => boucle infinie.
            if (_running || _broken) return;
            _running = true;
            try
            {
                Translate(root);
                // Popups ouverts : menus, listes déroulantes, panneaux flottants.
                if (root.XamlRoot is { } xr)
                    foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xr))
                        if (popup.Child is { } child) Translate(child);
            }
            catch (Exception ex)
            {
                _broken = true;
                AppLog.Error("Traduction de l'affichage", ex);
            }
            finally { _running = false; }
        };
    }

    // Éléments texte d'une ComboBox remplis en code.
    public static void LocalizeItems(ComboBox combo)
    {
        if (!Loc.IsEnglish) return;
        // Only string items that have a translation are replaced, because Find returns null for
        // any other item.
        for (var i = 0; i < combo.Items.Count; i++)
            if (Find(combo.Items[i]) is { } english) combo.Items[i] = english;
    }

    // ─── Gardien : ce qui reste en français ──────────────────────────
    // Les textes non traduits sont notés dans un fichier pour compléter le dictionnaire.

    static readonly HashSet<string> Missing = [];
    static readonly HashSet<string> Seen = [];
    /// <summary>
    /// Seen avoids re-examining the same text on every layout pass, and Missing avoids writing the
    /// same text to the file twice.
    /// </summary>
    static readonly string MissingFile = Path.Combine(AppLog.Folder, "i18n-manquants.txt");

    static void Translate(DependencyObject root)
    {
        // An explicit stack walks the tree depth first without recursion; the order of visits does
        // not affect the result.
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            switch (current)
            {
                case TextBlock block:
                    TranslateTextBlock(block);
                    break;
                case TextBox box:
                    if (Find(box.PlaceholderText) is { } p && MayChange(box, p)) box.PlaceholderText = p;
                    if (Find(box.Header) is { } h && MayChange(box, h)) box.Header = h;
                    break;
                case ToggleSwitch ts:
                    if (Find(ts.Header) is { } hs && MayChange(ts, hs)) ts.Header = hs;
                    if (Find(ts.OnContent) is { } on && MayChange(ts, on)) ts.OnContent = on;
                    if (Find(ts.OffContent) is { } off && MayChange(ts, off)) ts.OffContent = off;
                    break;
                case ComboBox combo:
                    if (Find(combo.Header) is { } hc && MayChange(combo, hc)) combo.Header = hc;
                    if (Find(combo.PlaceholderText) is { } pc && MayChange(combo, pc)) combo.PlaceholderText = pc;
                    break;
                case InfoBar bar:
                    if (Find(bar.Title) is { } t && MayChange(bar, t)) bar.Title = t;
                    if (Find(bar.Message) is { } m && MayChange(bar, m)) bar.Message = m;
                    break;
                case MenuFlyoutItem item:
                    if (Find(item.Text) is { } tx && MayChange(item, tx)) item.Text = tx;
                    break;
                // Expander derives from ContentControl, so this case must come first; if its
                // header has no translation, the ContentControl case below can still translate its
                // Content.
                case Expander expander when Find(expander.Header) is { } he && MayChange(expander, he):
                    expander.Header = he;
                    break;
                // Items of selection controls and a Frame's page are excluded from Content
                // replacement.
                case ContentControl content
                    when content is not SelectorItem
                        && content is not Frame
                        // Contenu lié : le remplacer casserait la liaison.
                        && content.GetBindingExpression(ContentControl.ContentProperty) == null
                        && Find(content.Content) is { } c
                        && MayChange(content, c):
                    content.Content = c;
                    break;
            }
            var children = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < children; i++)
                stack.Push(VisualTreeHelper.GetChild(current, i));
        }
    }

    static void TranslateTextBlock(TextBlock block)
    {
        // Inlines multiples ou non-Run : chaque Run est traduit séparément pour garder la mise en forme.
        if (block.Inlines.Count > 1 || block.Inlines.Count == 1 && block.Inlines[0] is not Run)
        {
            TranslateInlines(block, block.Inlines);
            return;
        }
        var text = block.Text;
        if (string.IsNullOrEmpty(text)) return;
        if (Find(text) is { } english)
        {
            // Texte lié : ne pas écraser la liaison.
            if (block.GetBindingExpression(TextBlock.TextProperty) == null && MayChange(block, english))
                block.Text = english;
        }
        else NoteMissing(text);
    }

    // Parcourt les Run, y compris dans les Span imbriqués.
    static void TranslateInlines(TextBlock owner, InlineCollection inlines)
    {
        foreach (var inline in inlines)
            switch (inline)
            {
                // Empty runs are skipped, and every rewrite counts against the owner TextBlock's
                // budget. For example, with five translatable runs the fifth is refused in that
                // second and recorded in Throttled.
                case Run { Text.Length: > 0 } run:
                    if (Find(run.Text) is { } english)
                    {
                        if (MayChange(owner, english)) run.Text = english;
                    }
                    else NoteMissing(run.Text);
                    break;
                case Span span:
                    TranslateInlines(owner, span.Inlines);
                    break;
            }
    }

    /// <summary>
    /// Returns null for non-strings, empty strings, unknown entries, and translations identical to
    /// the source, so those are never written or counted.
    /// </summary>
    static string? Find(object? value)
        => value is string s && s.Length > 0 && Loc.TryTranslate(s, out var e)
            && !string.Equals(e, s, StringComparison.Ordinal) ? e : null;

    // Basé sur le temps : permet des réécritures légitimes quand l'utilisateur change de langue.
    sealed class Budget { public long WindowStart; public int Used; }

    // Compteurs de diagnostic des réécritures.
    internal static int Changes { get; private set; }
    internal static List<string> RecentChanges { get; } = [];
    internal static HashSet<string> Throttled { get; } = [];

    static bool MayChange(DependencyObject element, string english)
    {
        var budget = Budgets.GetOrCreateValue(element);
        var now = Environment.TickCount64;
        // A new Budget starts with WindowStart 0, so its first call resets the window. For
        // example, writes at 0, 100, 200 and 300 ms are allowed, a fifth at 400 ms is refused, and
        // after 1000 ms the count restarts.
        if (now - budget.WindowStart > WindowMilliseconds) { budget.WindowStart = now; budget.Used = 0; }
        if (budget.Used >= ChangesPerWindow)
        {
            Throttled.Add($"{element.GetType().Name} → {english}");
            return false;
        }
        budget.Used++;
        Changes++;
        // Keeps only the 40 most recent rewrites, oldest removed first.
        if (RecentChanges.Count >= 40) RecentChanges.RemoveAt(0);
        RecentChanges.Add($"{element.GetType().Name} → {english}");
        return true;
    }

    // Traduction immédiate puis relevé des textes restés en français.
    internal static (int Total, List<string> Missing) TranslateNow(DependencyObject root)
    {
        Translate(root);
        var textes = new List<string>();
        var pile = new Stack<DependencyObject>();
        pile.Push(root);
        while (pile.Count > 0)
        {
            var courant = pile.Pop();
            if (courant is TextBlock { Text.Length: > 0 } t) textes.Add(t.Text);
            // Children are pushed in reverse so they are popped in tree order, and the collected
            // texts follow the displayed order.
            for (var i = VisualTreeHelper.GetChildrenCount(courant) - 1; i >= 0; i--)
                pile.Push(VisualTreeHelper.GetChild(courant, i));
        }
        // Total counts every non-empty TextBlock, translated or not; Missing holds the distinct
        // texts that still match the French pattern.
        return (textes.Count, [.. textes.Where(x => FrenchPattern().IsMatch(x)).Distinct()]);
    }

    // Indices de texte français : accents et mots courants.
    [GeneratedRegex(@"[éèêàùçîôâûœ«»]|\b(le|la|les|des|une|est|pour|vous|votre|dans|avec|sans|aucun|aucune)\b", RegexOptions.IgnoreCase)]
    private static partial Regex FrenchPattern();

    static void NoteMissing(string text)
    {
        if (!Loc.IsEnglish) return;
        // Clearing Seen keeps memory bounded; texts seen before may then be checked again, but
        // Missing still prevents duplicate lines in the file.
        if (Seen.Count > 5000) Seen.Clear();
        // Seen.Add runs first so each text is examined once per Seen cycle; the file is capped at
        // 400 entries, and texts longer than 400 characters are skipped.
        if (!Seen.Add(text) || Missing.Count >= 400 || text.Length > 400 || !FrenchPattern().IsMatch(text) || !Missing.Add(text)) return;
        try
        {
            Directory.CreateDirectory(AppLog.Folder);
            // Line breaks are escaped so each entry takes one line; I/O and permission errors are
            // ignored, so an unwritable folder never interrupts translation.
            File.AppendAllText(MissingFile, text.ReplaceLineEndings("\\n") + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
