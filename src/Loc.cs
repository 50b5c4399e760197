using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Zenvorix.Services;

namespace Zenvorix;

/// <summary>
/// Localisation FR/EN légère par table de traduction. Les chaînes du code
/// restent en français (source de vérité) ; la fonction <see cref="T"/> les
/// traduit si la langue de l'interface est l'anglais. Résolution : variable
/// d'environnement ZENVORIX_LANG, réglage « Language » (réglages), puis culture
/// système.
/// </summary>
public static class Loc
{
    /// <summary>Identifiant FR.</summary>
    public const string French = "fr";

    /// <summary>Identifiant EN.</summary>
    public const string English = "en";

    /// <summary>Langue courante de l'interface.</summary>
    public static string Language { get; } = Resolve();

    /// <summary>Vrai si l'interface est en anglais.</summary>
    public static bool IsEnglish { get; } = Language == English;

    /// <summary>Table français → anglais (chargée seulement si en anglais).</summary>
    private static readonly Dictionary<string, string> En = IsEnglish ? Load() : new();

    /// <summary>
    /// Traduit une chaîne française si la langue est l'anglais. Ne lève
    /// jamais : repli = texte inchangé.
    /// </summary>
    /// <param name="french">Chaîne française source.</param>
    /// <returns>Version d'affichage localisée.</returns>
    public static string T(string french)
    {
        // A string with no entry is shown unchanged in French.
        return IsEnglish && En.TryGetValue(french, out string? english) ? english : french;
    }

    /// <summary>
    /// Traduit une chaîne interpolée : le gabarit est traduit, puis les
    /// arguments sont insérés dans la culture d'affichage. Repli : chaîne
    /// formatée comme avant.
    /// </summary>
    /// <param name="text">Interpolation C#.</param>
    /// <returns>Version d'affichage localisée.</returns>
    public static string F(System.FormattableString text)
    {
        // The lookup key is the template with numbered placeholders, so $"{n} fichiers" is looked
        // up as "{0} fichiers". The English entry must use the same indices.
        if (IsEnglish && En.TryGetValue(text.Format, out string? english))
        {
            try
            {
                // This throws FormatException when the English template is malformed or refers to
                // an index beyond the supplied arguments, for example {1} with only one argument.
                return string.Format(CultureInfo.CurrentCulture, english, text.GetArguments());
            }
            catch (FormatException)
            {
                // Gabarit de traduction défectueux : repli sur le français.
            }
        }

        // This is reached for French, for a missing key, or for a bad English template.
        return text.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Tente de traduire, avec retour indiquant si une traduction existe en
    /// anglais.
    /// </summary>
    public static bool TryTranslate(string french, out string english) =>
        En.TryGetValue(french, out english!);

    /// <summary>
    /// Résout la langue. Priorité : variable d'environnement ZENVORIX_LANG,
    /// réglage persisté choisi dans l'application, puis culture système.
    /// </summary>
    private static string Resolve()
    {
        // An environment variable that is set but holds neither "fr" nor "en" skips the saved
        // setting, because ?? only falls through on null, and resolution goes to the system
        // culture. The comparison is exact and case-sensitive.
        string? forced = System.Environment.GetEnvironmentVariable("ZENVORIX_LANG") ?? AppSettings.Current.Language;
        if (forced == French || forced == English)
        {
            return forced;
        }

        // Every system language other than French resolves to English, so "de" gives English.
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == French
            ? French : English;
    }

    /// <summary>
    /// Charge la table depuis Assets/i18n/en.json. Fichier absent ou illisible
    /// = table vide (français partout), avec trace de diagnostic.
    /// </summary>
    private static Dictionary<string, string> Load()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "i18n", "en.json");
            // A file containing the JSON literal null deserializes to null, which becomes an empty
            // table.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Error("Lecture des traductions", ex);
            return new();
        }
    }
}
